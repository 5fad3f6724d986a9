/*
 * Tracks connected security keys and manages the FIDO credentials stored on the selected one. USB
 * and smart-card callbacks hand their work to RunTask, whose exclusive scheduler runs queued work
 * one task at a time, so the shared _hid and _ctap2 objects serve one device session at a time.
 * RunDevice opens a HID or PC/SC transport, attaches it to _ctap2 for the length of an action,
 * then detaches and closes it. AddDevice, RemoveDevice and UpdateDevice keep DeviceList under
 * _deviceListLock, and GetInfo matches each device's AAGUID and internal firmware version against
 * _ralnonoDevices. When the key-slot page becomes visible with a stale list, RpList is cleared and
 * refilled by EnumerateRps under _rpListLock, and change handlers keep the select-all flag, counts
 * and empty-list prompt in step.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Data;
using FidoKeyManager.Components;
using FidoKeyManager.Fido;
using FidoKeyManager.Models;
using FidoKeyManager.Pki;
using Windows.Win32.Foundation;
using WpfUsbMonitor;

namespace FidoKeyManager.ViewModels
{
    public partial class MainViewModel : BaseClassPropertyChanged
    {
        #region Fields
        // 把 TaskScheduler.Default，改成自訂的 TaskScheduler
        ConcurrentExclusiveSchedulerPair _taskSchedulerPair = new ConcurrentExclusiveSchedulerPair(TaskScheduler.Default, 1);
        #endregion

        public MessageBoxInfo MessageBoxData { get; } = new();
        #region Core
        private bool _busy = true;
        private DebouncedTask _busyTask = new DebouncedTask();
        private readonly object _deviceListLock = new();
        private readonly ushort[] _pkiPids = { 0xB112, 0xB308 };

        /// <summary>
        /// Known models keyed by DeviceType. GetDeviceModel matches a device's AAGUID against Id,
        /// and HasPki/HasOtp compare the THD89 firmware version against the minimum versions here.
        /// Two entries share the same Id, so for those models the AAGUID alone is not enough and
        /// GetFirstMatchModel picks one by PkiMinVersion.
        /// </summary>
        private readonly Dictionary<DeviceType, DeviceProperties> _ralnonoDevices = new()
        {
            {DeviceType.PocketKey, new DeviceProperties(){
                Id = "50a45b0c-80e7-f944-bf29-f552bfa2e048",
                Name = "PocketKey", AdditionalFeatures = [],
                OtpMinVersion = "1.00.00.15", PkiMinVersion="999.99.99" }},
            {DeviceType.PocketKeyNFC, new DeviceProperties(){
                Id = "973446ca-e21c-9a9b-99f5-9b985a67af0f",
                Name = "PocketKey NFC Card", AdditionalFeatures = [],
                OtpMinVersion="1.00.00.8", PkiMinVersion="1.03.00.13" }},
            {DeviceType.PocketKeyPlus, new DeviceProperties(){
                Id = "c89e6a38-6c00-5426-5aa5-c9cbf48f0382",
                Name = "PocketKey+", AdditionalFeatures = [],
                OtpMinVersion="1.00.00.0", PkiMinVersion="999.99.99" }},
            {DeviceType.PocketKeyPlus2, new DeviceProperties(){
                Id = "c89e6a38-6c00-5426-5aa5-c9cbf48f0382",
                Name = "PocketKey+ II", AdditionalFeatures = [],
                OtpMinVersion="1.00.00.0", PkiMinVersion="1.04.00.0" }},
            {DeviceType.PocketKeyPlusBio, new DeviceProperties(){
                Id = "cb4f796c-a20a-af9e-d639-213c1ec247f3",
                Name = "PocketKey+ Bio", AdditionalFeatures = [],
                OtpMinVersion="1.00.00.0", PkiMinVersion="999.99.99" } }
        };
        #endregion

        #region Main Window
        public bool _isFidoSelected = true;
        public bool _isUserMode = true;

        private NavItem _selectedMainNavItem = MainNavItems[0];
        #endregion

        /// <summary>
        /// Order matters: _authenToken wraps the _ctap2 created just before it, and _pcscMonitor
        /// gets CardAction and ReadersAction as callbacks, which queue their work through RunTask
        /// onto the exclusive scheduler.
        /// </summary>
        public MainViewModel()
        {
            InitLanguage();
            _hid = new HidHelper(WaitUserTouchAction);
            _ctap2 = new Ctap2();
            _authenToken = new AuthenToken(_ctap2);
            _pcscMonitor = new PcscMonitor(CardAction, ReadersAction);
            SettingsInit();
            BindDeviceList();
            BindRpList();
            BindFpList();
            BindOtpList();
            BindPkiList();
            BindPkiCert();
            // Each USB monitor event reaches MonitorUSBDevice as the string form of its event
            // args.
            UsbCommand = new RelayCommand<UsbMonitor.UsbEventArgs>(args => MonitorUSBDevice(args.ToString()), null);
        }

        #region Home Page
        public ObservableCollection<DeviceItem> DeviceList { get; } = [];

        // 目前 device 的 path
        public string CurrentDevicePath { get; set; } = "";
        // 目前 device 的 name
        public string CurrentDeviceName { get; set; } = "";

        #endregion

        #region Fido Manager
        public ObservableCollection<RpItem> RpList { get; } = [];

        private readonly object _rpListLock = new();

        /// <summary>
        /// Fire-and-forget. ExclusiveScheduler runs its tasks one at a time, so every device action
        /// started here is serialized, and nothing waits for it or sees its result.
        /// </summary>
        private void RunTask(Action action)
        {
            Task.Factory.StartNew(() =>
            {
                // Pool threads are reused, so the priority is set back to Normal before each
                // action runs.
                Thread.CurrentThread.Priority = ThreadPriority.Normal;
                action();
            }, CancellationToken.None, TaskCreationOptions.None, _taskSchedulerPair.ExclusiveScheduler);
        }

        private WIN32_ERROR RunHid(Func<WIN32_ERROR> action, string devicePath)
        {
            // When the open fails, its error is returned and the action never runs.
            WIN32_ERROR lastError = _hid.HID_Open(devicePath);
            if (lastError == WIN32_ERROR.NO_ERROR)
            {
                // _ctap2 sends over whichever transport is attached. The HID handle is attached
                // only while the action runs, then detached before the device is closed.
                _ctap2.Hid = _hid;
                lastError = action();
                _ctap2.Hid = null;
                _hid.HID_Close();
            }
            return lastError;
        }

        private WIN32_ERROR RunPcsc(Func<WIN32_ERROR> action, string readerName)
        {
            // This stays the result when the reader cannot connect or the select command fails, so
            // in those cases the action is never called.
            WIN32_ERROR lastError = WIN32_ERROR.ERROR_GEN_FAILURE;
            using PcscHelper pcsc = new PcscHelper(WaitUserTouchAction);
            // ConnectApdu reports success as 0, unlike the WIN32_ERROR results used elsewhere.
            if (pcsc.ConnectApdu(pcscName: readerName) == 0)
            {
                if (pcsc.SendCmdSelect() == WIN32_ERROR.NO_ERROR)
                {
                    _ctap2.Pcsc = pcsc;
                    lastError = action();
                    _ctap2.Pcsc = null;
                    pcsc.SendCmdDeselect();
                }
                // Runs whether or not the select succeeded, so every successful connect is matched
                // by a disconnect. The using declaration then disposes the helper.
                pcsc.Disconnect(0);
            }
            return lastError;
        }

        /// <summary>
        /// A HID device path goes over HID. Any other path is treated as a PC/SC reader name.
        /// </summary>
        private WIN32_ERROR RunDevice(Func<WIN32_ERROR> action, string devicePath)
        {
            if (Utils.GetDeviceType(devicePath) == Utils.Type.Usb)
            {
                return RunHid(action, devicePath);
            }
            else
            {
                return RunPcsc(action, readerName: devicePath);
            }
        }

        /// <summary>
        /// Queued on the exclusive scheduler, then split in two: the PKI card check is deferred
        /// through _enumeratePkiListTask, and the device list is updated in this same task.
        /// </summary>
        public void CardAction(bool present, string readerName)
        {
            RunTask(() =>
            {
                // The debounced callback only queues another RunTask, so CheckPkiCards and
                // EnumeratePkiList run as a later task on the same exclusive queue, after this one
                // finishes.
                _enumeratePkiListTask.Start(TimeSpan.Zero, () =>
                {
                    RunTask(() =>
                    {
                        if (CheckPkiCards(present, readerName))
                        {
                            EnumeratePkiList();
                        }
                    });
                    return Task.CompletedTask;
                });
                if (present)
                {
                    // The card is added unless a reinsert is expected and CheckReinsertDevice
                    // returns true for this reader.
                    if (!ReinsertNeeded || !CheckReinsertDevice(readerName))
                    {
                        AddDevice(readerName);
                    }
                }
                else
                {
                    RemoveDevice(readerName);
                }
            });
        }

        /// <summary>
        /// A change in the reader list reloads the PKI library, queued behind any device work
        /// already pending.
        /// </summary>
        public void ReadersAction()
        {
            RunTask(() =>
            {
                PkiReloadLibrary(true);
            });
        }

        /// <summary>
        /// Only models listed in _ralnonoDevices with a non-empty AAGUID are added. The first
        /// device added becomes the selection. When another device is already selected, that
        /// selection is applied again.
        /// </summary>
        private void AddDevice(string devicePath)
        {
            // GetInfo and the later _ctap2 calls all run inside one open transport session for
            // this path.
            RunDevice(() =>
            {
                WIN32_ERROR lastError = GetInfo(devicePath, out DeviceItem item);
                // GetInfo's error is not checked. A failed query leaves an empty AAGUID, which the
                // next check rejects.
                if (_ralnonoDevices.ContainsKey(item.Model))
                {
                    if (item.AAGUID != "")
                    {
                        if (item.HasPki)
                        {
                            // A model number of 0xFF skips the extra step below.
                            byte modelNo = GetModelNo(item.Model);
                            if (modelNo != 0xFF)
                            {
                                // After the pause, the ATS call is made and the init handshake is
                                // run again with InitDevice's retry loop, before the item is
                                // listed.
                                Task.Delay(200).Wait();
                                _ = _ctap2.CheckAndFixAFD0XAts(modelNo);
                                _ = InitDevice();
                            }
                        }
                        // The UI thread reads DeviceList under the same lock, so adds from this
                        // background task go through it.
                        lock (_deviceListLock)
                        {
                            DeviceList.Add(item);
                        }

                        SelectedDeviceItem ??= item;
                        if (SelectedDeviceItem != item)
                        {
                            SelectFidoDevice(SelectedDeviceItem);
                        }
                    }

                }

                return lastError;
            }, devicePath);
        }

        /// <summary>
        /// In FIDO mode, removing the device saved as _savedDeviceItem sends the UI back to Home
        /// unless IndependentMainPage is set. A removed selection falls back to the first remaining
        /// device, or null when none remain, and is set on the UI dispatcher.
        /// </summary>
        private void RemoveDevice(string devicePath)
        {
            // The replacement selection is worked out inside the lock, right after the removal, so
            // DeviceList[0] is the first device still present.
            bool reselect = false;
            DeviceItem? next = null;
            lock (_deviceListLock)
            {

                DeviceItem? device = DeviceList.FirstOrDefault(item => item.DevicePath == devicePath);
                if (device != null)
                {
                    _ = DeviceList.Remove(device);
                    if (IsFidoSelected && device == _savedDeviceItem && !IndependentMainPage)
                    {
                        // Queued instead of set here, so the page change runs as a later task on
                        // the exclusive scheduler.
                        RunTask(() => CurrentPage = NavItem.Pages.Home);
                    }
                    if (SelectedDeviceItem == device)
                    {
                        reselect = true;
                        next = DeviceList.Count > 0 ? DeviceList[0] : null;
                    }
                }
            }
            // Set on the UI thread only once _deviceListLock is released, which the UI thread
            // takes to read DeviceList's changes.
            if (reselect)
                _ = AppDispatcher.Invoke(() => SelectedDeviceItem = next);
        }

        /// <summary>
        /// Refreshes one item, or every item when item is null or not in the list. With three
        /// devices and item at index 1, min=1 and max=2, so only that entry is queried; with null,
        /// min=0 and max=3.
        /// </summary>
        private void UpdateDevice(DeviceItem? item)
        {
            lock (_deviceListLock)
            {
                int index = item == null ? -1 : DeviceList.IndexOf(item);
                int min = index == -1 ? 0 : index;
                int max = index == -1 ? DeviceList.Count : (index + 1);

                for (int i = min; i < max; ++i)
                {
                    DeviceItem originalItem = DeviceList[i];
                    // RunDevice runs the action synchronously, so the lambda sees the current i.
                    // The lock is held for the whole loop, including device I/O.
                    _ = RunDevice(() =>
                    {
                        WIN32_ERROR lastError = GetInfo(originalItem.DevicePath, out DeviceItem item);
                        // An empty AAGUID means the device could not be queried, and the existing
                        // entry is left unchanged.
                        if (item.AAGUID != "")
                        {
                            _ = DeviceList[i].Update(item);
                        }
                        return lastError;
                    }, originalItem.DevicePath);
                }
            }
        }

        /// <summary>
        /// A path not in DeviceList leaves the selection as it was.
        /// </summary>
        private void SelectDeviceByPath(string devicePath)
        {
            lock (_deviceListLock)
            {
                DeviceItem? device = DeviceList.FirstOrDefault(x => x.DevicePath == devicePath);
                if (device != null)
                {
                    SelectedDeviceItem = device;
                }
            }
        }

        /// <summary>
        /// With PinProtocol.Zero the device is not asked: retries stays 0 and NO_ERROR is returned.
        /// </summary>
        private WIN32_ERROR GetRetries(out int retries)
        {
            WIN32_ERROR lastError = WIN32_ERROR.NO_ERROR;
            retries = 0;
            if (_ctap2.PinProtocol != PinProtocol.Zero)
            {
                lastError = _ctap2.PinGetPinRetries(out PinResponse.PinRetries pinRetries);
                if (lastError == WIN32_ERROR.NO_ERROR)
                {
                    retries = pinRetries.retries;
                }
            }
            return lastError;
        }

        /// <summary>
        /// Up to ten attempts with a 100 ms blocking wait after each failure, including the last.
        /// If every attempt fails, that adds about one second of waiting, and the last error is
        /// returned.
        /// </summary>
        private WIN32_ERROR InitDevice()
        {
            WIN32_ERROR lastError = WIN32_ERROR.NO_ERROR;
            for (int retry = 0; retry < 10; retry++)
            {
                // Search and init UP(User Presence) device
                lastError = _ctap2.SendCmdInit(out Ctap2.ResponseInit _);
                if (lastError == WIN32_ERROR.NO_ERROR)
                {
                    break;
                }

                Task.Delay(100).Wait();
            }
            return lastError;
        }

        private DeviceType GetFirstMatchModel(KeyValuePair<DeviceType, DeviceProperties>[] models, string version, Func<KeyValuePair<DeviceType, DeviceProperties>, string> keySelector)
        {
            DeviceType model = models.OrderBy(keySelector, VersionUtils.CompareVersions).FirstOrDefault(x => VersionUtils.CompareVersions.Compare(version, keySelector(x)) >= 0).Key;
            // When no entry matches, FirstOrDefault yields a default pair. If its key equals
            // DeviceType.Unknown, the first entry of models is used instead.
            return model != DeviceType.Unknown ? model : models[0].Key;
        }

        /// <summary>
        /// One AAGUID match gives the model directly. Several matches go through the version check
        /// only when the enum member tested below is among them. Any other case, including no
        /// match, returns Unknown.
        /// </summary>
        private DeviceType GetDeviceModel(string aaguid, string firmwareThd89)
        {
            KeyValuePair<DeviceType, DeviceProperties>[] models = [.. _ralnonoDevices.Where(x => x.Value.Id == aaguid)];
            DeviceType deviceType = DeviceType.Unknown;
            if (models.Length == 1)
            {
                deviceType = models[0].Key;
            }
            else if (models.Any(x => x.Key == DeviceType.PocketKeyPlus))
            {
                // The THD89 firmware version decides between models that share an AAGUID.
                deviceType = GetFirstMatchModel(models, firmwareThd89, x => x.Value.PkiMinVersion);
            }
            return deviceType;
        }

        private WIN32_ERROR GetInfo(string devicePath, out DeviceItem deviceItem)
        {
            WIN32_ERROR lastError;
            DeviceType model = DeviceType.Unknown;
            string name = "";
            string firmware = "";
            string firmwareTHD89 = "";
            string firmwareTHM36 = "";
            string aaguid = "";
            string versions = "";
            bool supportClientPin = false;
            bool credMgmt = false;
            bool bioEnroll = false;
            bool credMgmtPreview = false;
            int pinRetryCounter = 0;
            // These defaults are what the DeviceItem carries for any field the device does not
            // report or for any step that fails.
            uint minPinLength = _pinLengthMin;
            uint cid = 0;
            bool otp = false;
            bool pki = false;
            string serialNumber = "";
            var pinProtocol = PinProtocol.One;

            // If init fails, name and aaguid both stay empty, so the equality check at the end
            // replaces the error with ERROR_UNKNOWN_PRODUCT.
            lastError = InitDevice();
            if (lastError == WIN32_ERROR.NO_ERROR)
            {
                cid = _ctap2.Cid;
                lastError = _ctap2.AuthenticatorGetInfo(out Ctap2.Info info);
                if (lastError == WIN32_ERROR.NO_ERROR)
                {
                    pinProtocol = _ctap2.PinProtocol;
                    if (info.aaguid != null)
                    {
                        aaguid = info.aaguid;
                    }

                    if (info.versions.Count > 0)
                    {
                        versions = string.Join(", ", info.versions.ToArray());
                    }

                    if (info.firmwareVersion != 0)
                    {
                        firmware = info.firmwareVersion.ToString();
                    }

                    // Only the exact option value "true" counts as PIN support.
                    if (info.options.TryGetValue("clientPin", out string? value))
                    {
                        supportClientPin = value == "true";
                    }

                    // The option's presence alone triggers the modality query. Its error is
                    // ignored, and only modality 1 counts as fingerprint enrollment.
                    if (info.options.TryGetValue("bioEnroll", out value))
                    {
                        _ = _ctap2.BioEnrollmentGetModality(out uint modality);
                        bioEnroll = modality == 1;
                    }

                    // The standard credMgmt option takes precedence. The preview option is read
                    // only when credMgmt is absent, and it also sets credMgmtPreview.
                    if (info.options.TryGetValue("credMgmt", out value))
                    {
                        credMgmt = value == "true";
                    }
                    else if (info.options.TryGetValue("credentialMgmtPreview", out value))
                    {
                        credMgmt = value == "true";
                        credMgmtPreview = true;
                    }

                    // Without a PIN protocol, the retry counter stays 0 and the minimum PIN length
                    // keeps its default, even if the device reports one.
                    if (pinProtocol != PinProtocol.Zero)
                    {
                        _ = GetRetries(out pinRetryCounter);

                        if (info.minPinLength > 0)
                        {
                            minPinLength = info.minPinLength;
                        }
                    }

                    _ = _ctap2.GetSerialNumber(out serialNumber);
                    // An empty serial number is shown as "-".
                    serialNumber = serialNumber == "" ? "-" : serialNumber;

                    // Errors from both version reads are ignored. Whatever the reads return is
                    // passed through VersionUtils.ExtractVersion, and the THD89 result drives
                    // model, PKI and OTP detection.
                    _ = _ctap2.GetInternalFirmwareVersion(out string? versionThd89, Ctap2.Mcu.Thd89);
                    _ = _ctap2.GetInternalFirmwareVersion(out string? versionThm36, Ctap2.Mcu.Thm36);
                    firmwareTHD89 = VersionUtils.ExtractVersion(versionThd89);
                    firmwareTHM36 = VersionUtils.ExtractVersion(versionThm36);
                    // PKI and OTP support depend on both the matched model and whether the THD89
                    // version meets that model's minimums.
                    model = GetDeviceModel(aaguid, firmwareTHD89);
                    _ = _ralnonoDevices.TryGetValue(model, out DeviceProperties? properties);
                    pki = properties?.HasPki(firmwareTHD89) ?? false;
                    otp = properties?.HasOtp(firmwareTHD89) ?? false;
                    // A model missing from _ralnonoDevices leaves the name as the AAGUID, which
                    // the check below turns into ERROR_UNKNOWN_PRODUCT.
                    name = properties?.Name ?? aaguid;
                }
            }

            if (name == aaguid)
            {
                lastError = WIN32_ERROR.ERROR_UNKNOWN_PRODUCT;
            }
            deviceItem = new DeviceItem(model, name, devicePath, firmware, firmwareTHD89, firmwareTHM36, aaguid, versions, supportClientPin, credMgmt, bioEnroll, credMgmtPreview, pinRetryCounter, minPinLength, cid, pinProtocol, otp, pki, serialNumber);
            return lastError;
        }

        private void WinkDevice(string devicePath)
        {
            // The wink's error result is discarded.
            RunDevice(() => _ctap2.SendCmdWink(), devicePath);
        }

        private void UpdateResourcesCredMgmtPage()
        {
            OnPropertyChanged(nameof(PromptNoRpRecordVisibility));
        }

        /// <summary>
        /// Expects _ctap2 to already have a transport, as it does inside RunDevice's action. On
        /// success, it stores the counts and notifies the bound properties.
        /// </summary>
        private WIN32_ERROR GetCredsMetaData(byte[] token, SharedSecret sharedSecret)
        {
            uint existing = 0;
            uint remain = 0;
            WIN32_ERROR error = _ctap2.CredentialManagementGetCredsMetaData(token, sharedSecret, ref existing, ref remain);
            if (error == WIN32_ERROR.NO_ERROR)
            {
                _existingResidentCredentialsCount = existing;
                // The device reports existing and remaining slots, so the maximum is their sum.
                // For example, existing 5 and remain 20 give 25, and CredentialCountInfo shows
                // "5/25".
                _maxPossibleResidentCredentialsCount = remain + existing;
                OnPropertyChanged(nameof(CredentialCountInfo));
                OnPropertyChanged(nameof(IsSelectAllRpsEnabled));
            }
            return error;
        }

        /// <summary>
        /// Runs as a queued task after RpList has been cleared. Without a PIN token and shared
        /// secret, nothing is read, but the loading flags are still reset.
        /// </summary>
        private void EnumerateRps()
        {
            int totalRps = 0;
            Busy = true;
            var token = _authenToken.GetToken();
            var sharedSecret = _authenToken.GetSharedSecret();
            if (token.Length != 0 && sharedSecret != null)
            {
                _ = RunDevice(() =>
                {
                    _ = GetCredsMetaData(token, sharedSecret);
                    // The enumeration error is overwritten by each per-RP credential call, so the
                    // value returned is the last credential call's error.
                    WIN32_ERROR lastError = _ctap2.CredentialManagementEnumerateRps(token, sharedSecret, out List<RpInfo> rps, ref totalRps);
                    foreach (var rp in rps)
                    {
                        int totalCreds = 0;
                        lastError = _ctap2.CredentialManagementEnumerateCredentials(token, sharedSecret, rp.idHash, out List<CredentialInfo> creds, ref totalCreds);
                        foreach (CredentialInfo cred in creds)
                        {
                            var item = new RpItem(rp, cred);
                            // A credential with a blank name shows its Id instead.
                            if (item.Name.Trim() == "")
                                item.Name = item.Id;
                            lock (_rpListLock)
                            {
                                RpList.Add(item);
                            }
                        }
                    }
                    return lastError;
                }, CurrentDevicePath);
            }

            // Clears the flag KeySlotMainVisibility checks, so the list is not fetched again until
            // KeySlotAuthVisibility marks it stale.
            LoadingRpList = false;
            _needUpdateRpList = false;
            Busy = false;
        }

        /// <summary>
        /// Does not open a transport itself. Like GetCredsMetaData, it relies on _ctap2 already
        /// being attached.
        /// </summary>
        private WIN32_ERROR DeleteRpItem(RpItem rpItem)
        {
            WIN32_ERROR lastError;
            var token = _authenToken.GetToken();
            var sharedSecret = _authenToken.GetSharedSecret();
            // Without a token or shared secret, it returns ERROR_ACCESS_DENIED and sends nothing
            // to the device.
            if (token.Length == 0 || sharedSecret == null)
            {
                lastError = WIN32_ERROR.ERROR_ACCESS_DENIED;
            }
            else
            {
                //CredentialInfo.CredentialId stores hex string returned from RalnonoFido
                byte[] credId = Utils.HexToBytes(rpItem.CredentialId);
                PublicKeyCredentialDescriptor cred = new PublicKeyCredentialDescriptor
                {
                    id = credId,
                    type = rpItem.CredType
                };

                lastError = _ctap2.CredentialManagementDeleteCredential(token, sharedSecret, cred);
                // Counts are refreshed whatever the delete returned, and that refresh's own result
                // is discarded.
                _ = GetCredsMetaData(token, sharedSecret);
            }
            return lastError;
        }

        /// <summary>
        /// Adds and removes update the select-all availability and the empty-list prompt. Replace
        /// changes no flags, but its handlers are still swapped below.
        /// </summary>
        private void RpList_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
        {
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Add:
                case NotifyCollectionChangedAction.Remove:
                    OnPropertyChanged(nameof(IsSelectAllRpsEnabled));
                    OnPropertyChanged(nameof(PromptNoRpRecordVisibility));
                    break;
                case NotifyCollectionChangedAction.Replace:
                    break;
            }

            // Each item in the list is watched for IsChecked changes, and removed items stop being
            // watched.
            if (e.NewItems != null)
            {
                foreach (RpItem rpItem in e.NewItems)
                {
                    rpItem.PropertyChanged += RpItems_PropertyChanged!;
                }
            }
            if (e.OldItems != null)
            {
                foreach (RpItem rpItem in e.OldItems)
                {
                    rpItem.PropertyChanged -= RpItems_PropertyChanged!;
                }
            }
        }

        private void RpItems_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(RpItem.IsChecked))
            {
                RpItem childItem = (RpItem)sender;
                OnItemCheckedChanged(childItem);
            }
        }

        /// <summary>
        /// Writes _selectAllRpItems directly instead of using the SelectAllRpItems setter, because
        /// the setter would push the new value onto every item. Unchecking one of three checked
        /// items clears select-all and leaves the other two checked.
        /// </summary>
        private void OnItemCheckedChanged(RpItem item)
        {
            if (SelectAllRpItems)
            {
                if (!item.IsChecked)
                {
                    _selectAllRpItems = false;
                    OnPropertyChanged(nameof(SelectAllRpItems));
                }
            }
            else
            {
                // Monitor locks are re-entrant, so this also works when SelectAllRpItems already
                // holds _rpListLock on this thread while setting IsChecked.
                lock (_rpListLock)
                {
                    if (RpList.All(x => x.IsChecked == true))
                    {
                        _selectAllRpItems = true;
                        OnPropertyChanged(nameof(SelectAllRpItems));
                    }
                }
            }
        }

        /// <summary>
        /// Lets WPF read RpList under _rpListLock while EnumerateRps adds items from a background
        /// task.
        /// </summary>
        private void BindRpList()
        {
            BindingOperations.EnableCollectionSynchronization(RpList, _rpListLock);
            RpList.CollectionChanged += RpList_CollectionChanged;
        }

        public string CredentialCountInfo
        {
            get
            {
                return $"{_existingResidentCredentialsCount}/{_maxPossibleResidentCredentialsCount}";
            }
        }

        /// <summary>
        /// The empty-list prompt depends on this flag, so it is re-evaluated on every set.
        /// </summary>
        public bool LoadingRpList
        {
            get => _loadingRpList;
            set
            {
                _loadingRpList = value;
                OnPropertyChanged(nameof(PromptNoRpRecordVisibility));
            }
        }

        public bool SelectAllRpItems
        {
            get => _selectAllRpItems;

            set
            {
                // Setting the current value does nothing, and setting a new value raises no extra
                // notifications.
                if (value != _selectAllRpItems)
                {
                    _selectAllRpItems = value;
                    // Items are checked or unchecked only while the key-slot main page is current.
                    // On other pages, only the flag changes.
                    if (CurrentPage == NavItem.Pages.KeySlotMain)
                    {
                        lock (_rpListLock)
                        {
                            for (int index = 0; index < RpList.Count; ++index)
                            {
                                RpList[index].IsChecked = value;
                            }
                        }
                    }
                    OnPropertyChanged(nameof(SelectAllRpItems));
                }
            }
        }

        public bool IsSelectAllRpsEnabled
        {
            get => RpList.Count > 0;
        }

        public bool PromptNoRpRecordVisibility
        {
            get => !LoadingRpList && RpList.Count == 0;
        }

        /// <summary>
        /// The getter has side effects. While the PIN page is shown, it clears select-all,
        /// refreshes PIN states and marks RpList stale, so the next KeySlotMainVisibility read
        /// reloads it.
        /// </summary>
        public bool KeySlotAuthVisibility
        {
            get
            {
                bool visible = SelectedKeySlotNavItem?.Page == NavItem.Pages.AuthPocketKeyPin;
                if (visible)
                {
                    _selectAllRpItems = false;
                    UpdatePinStates();
                    OnPropertyChanged(nameof(SelectAllRpItems));
                    OnPropertyChanged(nameof(IsSelectAllRpsEnabled));
                    _needUpdateRpList = true;
                }
                return visible;
            }
        }

        public bool KeySlotMainVisibility
        {
            get
            {
                bool visible = SelectedKeySlotNavItem?.Page == NavItem.Pages.KeySlotMain;
                if (visible && _needUpdateRpList)
                {
                    // Set before queuing so the empty-list prompt stays hidden until EnumerateRps
                    // finishes. The clear and the enumeration run in one exclusive task.
                    LoadingRpList = true;
                    RunTask(() =>
                    {
                        lock (_rpListLock)
                        {
                            RpList.Clear();
                        }
                        EnumerateRps();
                    });
                }
                else
                {
                    // When the list is not reloaded, the count text and select-all availability
                    // are refreshed from the current values.
                    OnPropertyChanged(nameof(CredentialCountInfo));
                    OnPropertyChanged(nameof(IsSelectAllRpsEnabled));
                }
                return visible;
            }
        }

        #endregion

        #region Fingerprint
        public ObservableCollection<FpItem> FpList { get; } = [];

        /// <summary>
        /// 30 * 1000 gives 30000.
        /// </summary>
        private readonly uint _enrollmentTimeout = 30 * 1000;
        private bool _enrollmentAborted = true;
        private uint _maxPossibleFingerprintsCount = 10;
        private uint _maxCaptureSamplesRequiredForEnroll = 1;
        private uint _remainingFpSamples = 1;
        private DebouncedTask _enrollmentResultTask = new DebouncedTask();
        private FingerprintEnrollmentResult _fpResult = FingerprintEnrollmentResult.Processing;
        private readonly object _fpListLock = new();
        private string _templateFriendlyName = "";
        #endregion

        #region OTP
        private string _selectedLanguage = "EN";
        public ObservableCollection<OtpItem> OtpList { get; } = new();

        private string _currentOtpPin = "";
        private string _newOtpPin = "";
        private string _confirmOtpPin = "";
        private string _authOtpPin = "";
        private string _authOtpAdminKey = "";
        private OtpSetting _newOtpSetting = new OtpSetting();
        private readonly object _otpListLock = new();
        #endregion

        #region PIV
        private string _currentPin = "";
        private string _newPin = "";
        private string _confirmPin = "";
        private string _authPin = "";
        private RalnonoPki _ralnonoPki = new RalnonoPki();
        private readonly object _pkiListLock = new();
        private readonly object _pkiCertLock = new();
        private DebouncedTask _enumeratePkiListTask = new DebouncedTask();
        private string _currentPkiPin = "";
        private string _newPkiPin = "";
        private string _confirmPkiPin = "";
        private string _authPkiPin = "";
        private string _authPkiCertPassword = "";
        private string _certFilePath = "";
        /// <summary>
        /// Limits and defaults for PKI token names and PINs.
        /// </summary>
        private readonly uint _maxTokenNameLen = 32;
        private readonly uint _maxDefaultTokenPinRetry = 8;
        private readonly uint _minDefaultTokenPinLen = 4;
        private readonly uint _maxDefaultTokenPinLen = 20;
        private readonly string _factoryPin = "12345678";
        private List<PkiAtrStruct> _pkiAtrs = new();
        private Dictionary<string, byte[]> _pkiSavedAtrs = new();
        public ObservableCollection<PkiItem> PkiList { get; } = [];
        public DisposableObservableCollection<CertificateInfo> CertificateInfoList { get; } = new();
        private bool _pkiAppendSerialNumber = true;
        private uint _pkiMaxRetryCount = 8;
        private uint _pkiMaxSecretKey = 10;
        private bool _pkiUseDefaultTokenName = true;
        private bool _pkiUseDefaultSoPin = true;
        private bool _pkiUseDefaultUserPin = true;
        private string _pkiDefaultTokenName = "";
        private string _pkiDefaultSoPin = "";
        private string _pkiDefaultUserPin = "";
        private string _pkiTokenName = "";
        private uint _pkiAuthenRetryCount = 8;
        private string _waitReinsertDevicePath = "";
        private Settings _settings = new Settings();
        #endregion
    }
}
