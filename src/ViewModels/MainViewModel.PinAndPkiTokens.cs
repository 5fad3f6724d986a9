/*
 * Part of the main view model that drives three device workflows: renaming and clearing OTP slots,
 * setting, changing or authenticating the FIDO PIN, and managing PKI tokens with their certificate
 * lists. Device work is wrapped in RunTask and RunDevice against CurrentDevicePath. A success
 * usually flags data for refresh and calls ToTargetPage, while a failure shows a MessageBox and
 * stays on the page. Each PIN property setter recomputes a shared input-done flag, and the Save
 * commands use that flag as their canExecute. PkiList and CertificateInfoList are shared with the
 * UI through WPF collection synchronization, so every writer must hold _pkiListLock or
 * _pkiCertLock.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;
using Windows.Win32.Foundation;
using FidoKeyManager.Components;
using FidoKeyManager.Fido;
using FidoKeyManager.Models;
using FidoKeyManager.Pki;

namespace FidoKeyManager.ViewModels
{
    public partial class MainViewModel : Components.BaseClassPropertyChanged
    {
        // OTP
        public RelayCommand<object> OtpAddSaveButtonCommand
        {
            // The command is built on first access and cached in its backing field. Save is
            // enabled only while both the slot name and the secret text are non-empty.
            get => _otpAddSaveButtonCommand ??= new RelayCommand<object>(
                execute: OtpAddHandler,
                canExecute: _ => NewOtpSetting.Name.Length > 0 &&
                                 NewOtpSetting.SecretCodeBaseX.Length > 0);
        }

        public RelayCommand<object> OtpAddCancelButtonCommand
        {
            get => _otpAddCancelButtonCommand ??= new RelayCommand<object>(
                execute: _ => ToLastPage());
        }

        /// <summary>
        /// Renames the selected OTP slot on the current device and does nothing when no slot is
        /// selected. On success it flags the OTP list for refresh and navigates on. On failure it
        /// shows the rename error and leaves the page open.
        /// </summary>
        void OtpEditHandler(object param)
        {
            RunTask(() => {
                if (SelectedOtpItem == null)
                {
                    return;
                }

                // The slot number is copied into a local before the device call, so the lambda
                // uses this value even if SelectedOtpItem changes meanwhile.
                int slot = SelectedOtpItem.Slot;
                WIN32_ERROR ret = RunDevice(() => {
                    return _ctap2.RalnonoOtpSetName(slot, NewOtpSetting.Name);
                }, CurrentDevicePath);

                if (ret == WIN32_ERROR.NO_ERROR)
                {
                    _needUpdateOtpList = true;
                    ToTargetPage();
                }
                else
                {
                    MessageBox(Properties.Resources.RenameSlot, Properties.Resources.RenameSlotFailed);
                }
            });
        }

        public RelayCommand<object> OtpEditSaveButtonCommand
        {
            get => _otpEditSaveButtonCommand ??= new RelayCommand<object>(
                execute: OtpEditHandler,
                canExecute: _ => NewOtpSetting.Name.Length > 0);
        }

        public RelayCommand<object> OtpEditCancelButtonCommand
        {
            get => _otpEditCancelButtonCommand ??= new RelayCommand<object>(
                execute: _ => ToLastPage());
        }

        WIN32_ERROR DeleteOtpItem(OtpItem item)
        {
            return _ctap2.RalnonoOtpClearSetting(item.Slot);
        }

        /// <summary>
        /// Clears every checked OTP slot on the device and removes each cleared item from OtpList.
        /// It navigates on only if every deletion succeeded.
        /// </summary>
        void OtpDeleteSaveHandler(object param)
        {
            RunTask(() => {
                var ret = RunDevice(() => {
                    var r = WIN32_ERROR.NO_ERROR;

                    // Walks backwards so that RemoveAt(i) never shifts an item that has not been
                    // visited yet. For example, with four items where 1 and 3 are checked, index 3
                    // is removed first and item 1 keeps its index.
                    for (int i = OtpList.Count - 1; i >= 0; i--)
                    {
                        if (OtpList[i].IsChecked)
                        {
                            r = DeleteOtpItem(OtpList[i]);
                            // Stops at the first device error. Items cleared before the error are
                            // already gone from OtpList, the failing item and any checked items at
                            // lower indexes stay, and r carries the error out to the message
                            // branch.
                            if (r != WIN32_ERROR.NO_ERROR) break;
                            // Removal takes _otpListLock, the same lock the Delete command's
                            // canExecute takes when it scans for checked items.
                            lock (_otpListLock)
                            {
                                OtpList.RemoveAt(i);
                            }
                        }
                    }

                    return r;
                }, CurrentDevicePath);

                if (ret == WIN32_ERROR.NO_ERROR)
                {
                    _needUpdateOtpList = true;
                    ToTargetPage();
                }
                else
                {
                    MessageBox(Properties.Resources.Delete, Properties.Resources.OTPSlotDeletionFailed);
                }
            });
        }

        public RelayCommand<object> OtpDeleteSaveButtonCommand
        {
            get => _otpDeleteSaveButtonCommand ??= new RelayCommand<object>(
                execute: OtpDeleteSaveHandler,
                canExecute: _ => {
                    // The lock keeps this check from running while items are being removed.
                    lock (_otpListLock)
                    {
                        return OtpList.Any((p) => p.IsChecked);
                    }
                });
        }

        public RelayCommand<object> OtpDeleteCancelButtonCommand
        {
            get => _otpDeleteCancelButtonCommand ??= new RelayCommand<object>(
                execute: _ => ToLastPage());
        }

        // PIN authentication
        void UpdateResourcesPinPage()
        {
            // Raises PinLengthHint again so bound views re-read its text, which is rebuilt from
            // resources on each get.
            OnPropertyChanged(nameof(PinLengthHint));
        }

        bool IsPinPresent()
        {
            return SelectedDevice.PinPresent;
        }

        bool IsPinSupported()
        {
            // A PinProtocol of 0 is treated as the device having no PIN support.
            return SelectedDevice.PinProtocol != 0;
        }

        uint GetPinLengthMin()
        {
            return SelectedDevice.MinPinLength;
        }

        /// <summary>
        /// Decides whether enough text is entered to enable PIN Save, checking lengths only. In
        /// authentication mode with a PIN on the device, only AuthPin is needed. In every other
        /// case NewPin and ConfirmPin are needed, plus CurrentPin when a PIN already exists.
        /// Authentication mode on a device without a PIN therefore asks for a new PIN, which
        /// matches ValidatePinAuthentication.
        /// </summary>
        bool CheckPinInputDone()
        {
            if (PinAuthen && IsPinPresent())
            {
                return AuthPin.Length > 0;
            }
            else
            {
                if (IsPinPresent() && CurrentPin.Length == 0)
                    return false;

                if (NewPin.Length == 0 || ConfirmPin.Length == 0)
                    return false;
            }

            return true;
        }

        WIN32_ERROR SetPin()
        {
            return RunDevice(() => {
                return _ctap2.PinSetPin(NewPin);
            }, CurrentDevicePath);
        }

        WIN32_ERROR ChangePin()
        {
            return RunDevice(() => {
                return _ctap2.PinChangePin(CurrentPin, NewPin);
            }, CurrentDevicePath);
        }

        WIN32_ERROR AuthenPin(Permission permission)
        {
            return RunDevice(() => {
                return _authenToken.GenToken(AuthPin, permission);
            }, CurrentDevicePath);
        }

        /// <summary>
        /// With a PIN present, this only checks that AuthPin's length lies in [minLen,
        /// _pinLengthMax]; the caller does the real device authentication afterwards. Without a
        /// PIN, it first sets one through ValidatePinChange and then copies NewPin into AuthPin, so
        /// the later AuthenPin call uses the PIN just written.
        /// </summary>
        bool ValidatePinAuthentication(out string outMessage)
        {
            uint minLen = GetPinLengthMin();
            if (IsPinPresent())
            {
                if (AuthPin.Length < minLen || AuthPin.Length > _pinLengthMax)
                {
                    // The resource text is split on '_' into three pieces, and the min and max
                    // numbers go between them. With minLen 4 the words are piece0, "4", piece1,
                    // the max, piece2. The resource needs at least two underscores, or indexing
                    // throws.
                    string[] pinText = Properties.Resources.PINLengthMustBe_To_Characters.Split('_');
                    outMessage = Components.Utils.JoinWords([pinText[0], minLen.ToString(), pinText[1], _pinLengthMax.ToString(), pinText[2]]);
                    return false;
                }
                else
                {
                    outMessage = "";
                    return true;
                }
            }
            else
            {
                var valid = ValidatePinChange(out outMessage);
                if (valid)
                {
                    // The AuthPin setter also recomputes _pinInputDone.
                    AuthPin = NewPin;
                }
                return valid;
            }
        }

        /// <summary>
        /// Runs local checks first: both lengths must be in range and both entries must match. It
        /// then calls ChangePin when a PIN exists or SetPin when none does, and returns true only
        /// for NO_ERROR. When a PIN exists, any device failure is reported as a wrong original PIN.
        /// </summary>
        bool ValidatePinChange(out string outMessage)
        {
            bool isPinPresent = IsPinPresent();
            uint minLen = GetPinLengthMin();

            WIN32_ERROR ret;
            // Both bounds are inclusive. With minLen 4, a 3-character PIN is rejected and a
            // 4-character PIN passes. NewPin and ConfirmPin are each checked.
            if (NewPin.Length < minLen || NewPin.Length > _pinLengthMax || ConfirmPin.Length < minLen || ConfirmPin.Length > _pinLengthMax)
            {
                string[] pinText = Properties.Resources.PINLengthMustBe_To_Characters.Split('_');
                outMessage = Components.Utils.JoinWords([pinText[0], minLen.ToString(), pinText[1], _pinLengthMax.ToString(), pinText[2]]);
                ret = WIN32_ERROR.ERROR_INVALID_PASSWORD;
            }
            else if (NewPin != ConfirmPin)
            {
                outMessage = Properties.Resources.PINsDoNotMatch;
                ret = WIN32_ERROR.ERROR_INVALID_PASSWORD;
            }
            else
            {
                if (isPinPresent)
                {
                    ret = ChangePin();
                }
                else
                {
                    ret = SetPin();
                }

                if (ret == WIN32_ERROR.NO_ERROR)
                {
                    outMessage = Properties.Resources.NewPINIsSet;
                }
                else
                {
                    outMessage = isPinPresent ? Properties.Resources.OriginalPINIsWrong : Properties.Resources.SetPINFailed;
                }
            }

            // ERROR_INVALID_PASSWORD above only marks a local rejection; callers see nothing
            // beyond this boolean and outMessage.
            return ret == WIN32_ERROR.NO_ERROR;
        }

        /// <summary>
        /// When pin has leading or trailing whitespace, this removes its last character and returns
        /// false. For example, "1234 " becomes "1234". Null or empty input returns true unchanged.
        /// </summary>
        public static bool ValidatePinValue(ref string pin)
        {
            if (!string.IsNullOrEmpty(pin) && pin.Length != pin.Trim().Length)
            {
                pin = pin.Substring(0, pin.Length - 1);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Each setter recomputes _pinInputDone. With all four fields empty, every branch of
        /// CheckPinInputDone returns false, so Save ends up disabled.
        /// </summary>
        void ClearPocketKeyPins()
        {
            AuthPin = "";
            CurrentPin = "";
            NewPin = "";
            ConfirmPin = "";
        }

        /// <summary>
        /// Built like the error message, but from a two-piece resource: "min piece0 max piece1".
        /// The minimum comes from the selected device and the maximum from _pinLengthMax.
        /// </summary>
        public string PinLengthHint
        {
            get
            {
                var len = GetPinLengthMin().ToString();

                string[] pinText = Properties.Resources.To_Characters.Split('_');
                return Components.Utils.JoinWords([len, pinText[0], _pinLengthMax.ToString(), pinText[1]]);
            }
        }

        /// <summary>
        /// This setter and the three PIN setters below it store the value and then recompute
        /// _pinInputDone, which is the only canExecute input of PinSaveButtonCommand, before
        /// raising change notification.
        /// </summary>
        public string CurrentPin
        {
            get => _currentPin;
            set
            {
                _currentPin = value;
                _pinInputDone = CheckPinInputDone();
                OnPropertyChanged(nameof(CurrentPin));
            }
        }

        public string NewPin
        {
            get => _newPin;
            set
            {
                _newPin = value;
                _pinInputDone = CheckPinInputDone();
                OnPropertyChanged(nameof(NewPin));
            }
        }

        public string ConfirmPin
        {
            get => _confirmPin;
            set
            {
                _confirmPin = value;
                _pinInputDone = CheckPinInputDone();
                OnPropertyChanged(nameof(ConfirmPin));
            }
        }

        public string AuthPin
        {
            get => _authPin;
            set
            {
                _authPin = value;
                _pinInputDone = CheckPinInputDone();
                OnPropertyChanged(nameof(AuthPin));
            }
        }

        /// <summary>
        /// This auto-property raises no change notification itself, so the Has* flags below are not
        /// re-announced by this setter.
        /// </summary>
        public bool PinAuthen { get; set; }

        /// <summary>
        /// Together, the four Has* flags choose which PIN boxes are shown, mirroring
        /// CheckPinInputDone. Authentication with an existing PIN shows only AuthPin. Otherwise New
        /// and Confirm are shown, and Current is added when a PIN exists and the mode is set or
        /// change.
        /// </summary>
        public bool HasCurrentPin
        {
            get => !PinAuthen && IsPinPresent();
        }

        public bool HasNewPin
        {
            get => !PinAuthen || !IsPinPresent();
        }

        public bool HasConfirmPin
        {
            get => !PinAuthen || !IsPinPresent();
        }

        public bool HasAuthPin
        {
            get => PinAuthen && IsPinPresent();
        }

        /// <summary>
        /// Validates the input for the active mode. In authentication mode it then requests a token
        /// with _permission, refreshes the selected device in every outcome, and navigates on only
        /// on success.
        /// </summary>
        void PinSaveButtonHandler(object param)
        {
            RunTask(() =>
            {
                bool valid;
                string message;
                // Message box title
                string msgTitle = PinAuthen ? Properties.Resources.PINAuthentication : Properties.Resources.PINSetChange;

                if (PinAuthen)
                {
                    valid = ValidatePinAuthentication(out message);
                }
                else
                {
                    valid = ValidatePinChange(out message);
                }

                // A box appears for any validation failure and for every set or change outcome.
                // Successful authentication validation shows nothing yet, because the device
                // authentication result follows.
                if (!valid || !PinAuthen)
                {
                    MessageBox(msgTitle, message, null, null, true, valid, null);
                }

                if (valid && PinAuthen)
                {
                    // ERROR_RETRY gets its own message asking for reinsertion, and any other error
                    // is shown as a wrong PIN. Success leaves authentication mode by clearing
                    // PinAuthen.
                    var ret = AuthenPin(_permission);
                    valid = ret == WIN32_ERROR.NO_ERROR;
                    if (valid)
                    {
                        PinAuthen = false;
                    }
                    else
                    {
                        if (ret == WIN32_ERROR.ERROR_RETRY)
                        {
                            MessageBox(msgTitle, Properties.Resources.WrongPINPleaseReinsertToRetry);
                        }
                        else
                        {
                            MessageBox(msgTitle, Properties.Resources.WrongPIN);
                        }
                    }
                }

                // Runs in every outcome, before the navigation decision.
                UpdateDevice(SelectedDeviceItem);

                if (valid)
                {
                    ToTargetPage();
                }
            });
        }

        public RelayCommand<object> PinSaveButtonCommand
        {
            get => _pinSaveButtonCommand ??= new RelayCommand<object>(
                execute: PinSaveButtonHandler,
                canExecute: _ => _pinInputDone);
        }

        public RelayCommand<object> PinCancelButtonCommand
        {
            get => _pinCancelButtonCommand ??= new RelayCommand<object>(
                execute: _ => ToLastPage());
        }

        // PKI authentication
        void UpdateResourcesPkiPage()
        {
            OnPropertyChanged(nameof(PkiPinLengthHint));
            OnPropertyChanged(nameof(PkiTokenNameLengthHint));
            OnPropertyChanged(nameof(PkiDefaultPinLengthHint));
        }
    
        /// <summary>
        /// The certificate list is disposed under _pkiCertLock so a concurrent writer cannot be
        /// adding items at the same time.
        /// </summary>
        void DeinitPki()
        {
            _enumeratePkiListTask.Dispose();
            _ralnonoPki.Dispose();
            lock (_pkiCertLock)
            {
                CertificateInfoList.Dispose();
            }
        }

        void BindPkiList()
        {
            // Lets PkiList be changed off the UI thread as long as writers hold _pkiListLock, as
            // EnumeratePkiList does.
            BindingOperations.EnableCollectionSynchronization(PkiList, _pkiListLock);
        }

        public bool IndependentPkiPage
        {
            // True when the selected PKI navigation page is one of the four settings pages.
            // EnumeratePkiList checks this before jumping to Home.
            get => new Models.NavItem.Pages[] { Models.NavItem.Pages.PkiSettings, Models.NavItem.Pages.PkiSettingsLabel, Models.NavItem.Pages.PkiSettingsSoPin, Models.NavItem.Pages.PkiSettingsUserPin }.Any((x) => x == SelectedPkiNavItem?.Page);
        }

        void BindPkiCert()
        {
            // since items in collection needs later background update, create binding to sync
            // access to the collection between threads
            BindingOperations.EnableCollectionSynchronization(CertificateInfoList, _pkiCertLock);
            CertificateInfoList.CollectionChanged += PkiCertList_CollectionChanged;
        }

        /// <summary>
        /// Can only clear the select-all flag, never set it. When the flag is true, it becomes
        /// "list non-empty and every item selected". For example, removing the last certificate
        /// turns it false, and so does adding an unselected one.
        /// </summary>
        void UpdateSelectAllPkiCertItems()
        {
            if (_selectAllPkiCertItems)
            {
                _selectAllPkiCertItems = CertificateInfoList.Count > 0 && !CertificateInfoList.Any(x => !x.IsCertificateSelected);
                OnPropertyChanged(nameof(SelectAllPkiCertItems));
            }
        }

        /// <summary>
        /// Adds and removes refresh the select-all state and the enabled and empty-prompt bindings.
        /// Any change that carries new or old items also hooks or unhooks the per-item handler, so
        /// checkbox changes keep reaching OnPkiCertItemCheckedChanged.
        /// </summary>
        void PkiCertList_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Add:
                case NotifyCollectionChangedAction.Remove:
                    {
                        UpdateSelectAllPkiCertItems();
                        OnPropertyChanged(nameof(IsSelectAllPkiCertsEnabled));
                        OnPropertyChanged(nameof(PromptNoPkiCertRecordVisibility));
                        break;
                    }
            }

            if (e.NewItems != null)
            {
                foreach (CertificateInfo cert in e.NewItems)
                {
                    cert.PropertyChanged += PkiCertItems_PropertyChanged;
                }
            }

            if (e.OldItems != null)
            {
                foreach (CertificateInfo cert in e.OldItems)
                {
                    cert.PropertyChanged -= PkiCertItems_PropertyChanged;
                }
            }
        }

        void PkiCertItems_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only checkbox changes matter here; other property changes on a certificate are
            // ignored.
            if (e.PropertyName == nameof(CertificateInfo.IsCertificateSelected))
            {
                var item = (CertificateInfo)sender;
                OnPkiCertItemCheckedChanged(item);
            }
        }

        /// <summary>
        /// Keeps select-all consistent with the item checkboxes: unchecking any item clears it, and
        /// checking the last unchecked item sets it. It writes the field directly rather than the
        /// property setter, so doing this never re-applies the value to every item.
        /// </summary>
        void OnPkiCertItemCheckedChanged(CertificateInfo item)
        {
            if (SelectAllPkiCertItems)
            {
                if (!item.IsCertificateSelected)
                {
                    _selectAllPkiCertItems = false;
                    OnPropertyChanged(nameof(SelectAllPkiCertItems));
                }
            }
            else
            {
                lock (_pkiCertLock)
                {
                    if (CertificateInfoList.All((x) => x.IsCertificateSelected))
                    {
                        _selectAllPkiCertItems = true;
                        OnPropertyChanged(nameof(SelectAllPkiCertItems));
                    }
                }
            }
        }

        /// <summary>
        /// Keeps the first slot seen for each serial number. Each existing PkiList item whose
        /// serial is found with a different slot id is moved to the new slot, and other items are
        /// left untouched. For example, a token seen at slot 1 and now at slot 3 is updated to slot
        /// 3. The caller holds _pkiListLock.
        /// </summary>
        void RefreshPkiList(List<RalnonoPki.PSlot> pSlots)
        {
            Dictionary<string, RalnonoPki.PSlot> d = new();
            foreach (var st in pSlots)
            {
                if (!d.ContainsKey(st.SerialNumber))
                {
                    d[st.SerialNumber] = st;
                }
            }

            for (int i = 0; i < PkiList.Count; i++)
            {
                if (d.TryGetValue(PkiList[i].SerialNumber, out var s))
                {
                    if (s.Slot.SlotId != PkiList[i].Slot.SlotId)
                    {
                        PkiList[i].Update(s.Slot);
                    }
                }
            }
        }

        /// <summary>
        /// Merges a fresh token enumeration into PkiList under _pkiListLock in three steps: remove
        /// tokens whose serial disappeared, move changed slot ids, then append new tokens that are
        /// valid. The item is keyed by serial number, so it keeps its identity across slot changes.
        /// </summary>
        void EnumeratePkiList()
        {
            Busy = true;
            var list = _ralnonoPki.EnumerateTokens();
            
            PkiItem? selected;
            lock (_pkiListLock)
            {
                // serial numbers in the new list
                HashSet<string> newPkiSerialNumbers = new(list.Select(x => x.SerialNumber));
                // remove missing tokens
                for (int i = PkiList.Count - 1; i >= 0; i--)
                {
                    if (!newPkiSerialNumbers.Contains(PkiList[i].SerialNumber))
                    {
                        PkiList.RemoveAt(i);
                    }
                }

                // refresh
                RefreshPkiList(list);

                // serial numbers in the current list
                HashSet<string> oldPkiSerialNumbers = new(PkiList.Select(x => x.SerialNumber));
                // add new
                foreach (var t in list)
                {
                    if (!oldPkiSerialNumbers.Contains(t.SerialNumber))
                    {
                        PkiItem item = new(t.Slot);
                        if (item.IsValid)
                        {
                            PkiList.Add(item);
                            // Recording the serial number here stops a second token with the same
                            // serial in the enumeration from adding a duplicate entry.
                            oldPkiSerialNumbers.Add(t.SerialNumber);
                        }
                    }
                }

                var oldSelected = PkiList.FirstOrDefault(x => x.SerialNumber == _savedPkiItem?.SerialNumber);
                // Returns to Home when PKI mode is active, the last saved token is no longer
                // listed, and neither independent page is open.
                if (!IsFidoSelected && oldSelected == null && !IndependentMainPage && !IndependentPkiPage)
                {
                    RunTask(() => CurrentPage = Models.NavItem.Pages.Home);
                }
                // The selection is taken from the list as just rebuilt, under the lock.
                selected = oldSelected ?? (PkiList.Count > 0 ? PkiList[0] : null);
            }
            // Set on the UI thread only once _pkiListLock is released: the UI thread takes that
            // lock to read PkiList's changes, so waiting for it while holding the lock deadlocks.
            AppDispatcher.Invoke(() => SelectedPkiItem = selected);
            Busy = false;
        }

        void PkiReloadLibrary(bool updatePkiList)
        {
            // re-attempt initialization
            _ralnonoPki.ReloadLibrary();
            // update token list if requested
            if (updatePkiList)
            {
                // Enumeration is scheduled through _enumeratePkiListTask with a 500 ms delay
                // instead of running right after the reload.
                _enumeratePkiListTask.Start(TimeSpan.FromMilliseconds(500), () => {
                    RunTask(EnumeratePkiList);
                    return Task.CompletedTask;
                });
            }
        }

        /// <summary>
        /// Re-reads the selected token from its own slot and resyncs PkiTokenName with the
        /// refreshed label. Does nothing when no token is selected.
        /// </summary>
        void PkiUpdateSelectedItem()
        {
            var selectedItem = SelectedPkiItem;
            if (selectedItem == null) return;
            SelectedPkiItem?.Update(selectedItem.Slot);
            PkiTokenName = SelectedPkiItem?.Label ?? "";
        }

        /// <summary>
        /// Initializes the selected token from the default name, PINs and limits. The same min/max
        /// default PIN lengths are passed for both PIN pairs, and the optional pin is passed
        /// straight through. No selection or any library failure maps to
        /// ERROR_GENERIC_COMMAND_FAILED, and on success the selected item is refreshed.
        /// </summary>
        WIN32_ERROR PkiInitToken(string? pin = null)
        {
            bool valid = false;

            Busy = true;
            var item = SelectedPkiItem;
            if (item != null)
            {
                valid = RalnonoPki.InitBlankToken(item.Slot, PkiDefaultTokenName, PkiDefaultUserPin, PkiDefaultSoPin, PkiAppendSerialNumber, PkiMaxRetryCount, _minDefaultTokenPinLen, _maxDefaultTokenPinLen, _minDefaultTokenPinLen, _maxDefaultTokenPinLen, PkiMaxSecretKey, pin);
                if (valid)
                {
                    PkiUpdateSelectedItem();
                }
            }
            Busy = false;

            return valid ? WIN32_ERROR.NO_ERROR : WIN32_ERROR.ERROR_GENERIC_COMMAND_FAILED;
        }

        WIN32_ERROR PkiUnblockUserPin()
        {
            bool valid = false;

            // A failed authentication is returned unchanged, before Busy is touched.
            var ret = PkiPinAuthenticate();
            if (ret != WIN32_ERROR.NO_ERROR)
            {
                return ret;
            }

            Busy = true;
            if (SelectedPkiItem != null)
            {
                Busy = true;
                valid = _ralnonoPki.UnblockUserPin(AuthPkiPin, NewPkiPin);
                Busy = false;
            }
            Busy = false;

            return valid ? WIN32_ERROR.NO_ERROR : WIN32_ERROR.ERROR_GENERIC_COMMAND_FAILED;
        }

        /// <summary>
        /// Opens the selected token without logging in, reads its certificates, and closes the
        /// session without logging out, then appends them under _pkiCertLock. The loading and
        /// needs-update flags are cleared even when no token is selected or the open fails.
        /// </summary>
        void EnumerateCertificates()
        {
            Busy = true;
            if (SelectedPkiItem != null && PkiOpen(login: false))
            {
                var certs = _ralnonoPki.EnumerateCertificates();
                PkiClose(logout: false);

                lock (_pkiCertLock)
                {
                    foreach (var info in certs)
                    {
                        var item = new CertificateInfo(info.CkaId, info.Cert);
                        CertificateInfoList.Add(item);
                    }
                }
            }

            _needUpdatePkiCertList = false;
            LoadingPkiCertList = false;
            Busy = false;
        }

        bool CheckUnblockPinInputDone()
        {
            return AuthPkiPin.Length > 0 && NewPkiPin.Length > 0 && ConfirmPkiPin.Length > 0;
        }

        /// <summary>
        /// The unblock page needs the authenticating PIN plus both new-PIN entries. SO or user
        /// authentication needs only AuthPkiPin. Otherwise this is a PIN change and needs current,
        /// new and confirm.
        /// </summary>
        bool CheckPkiPinInputDone()
        {
            if (SelectedPkiNavItem?.Page == Models.NavItem.Pages.AuthPkiSoPinUnblockUserPin)
            {
                return CheckUnblockPinInputDone();
            }
            else if (PkiSoPinAuthen || PkiUserPinAuthen)
            {
                return AuthPkiPin.Length > 0;
            }
            // change pin
            else
            {
                if (CurrentPkiPin.Length == 0)
                    return false;

                if (NewPkiPin.Length == 0 || ConfirmPkiPin.Length == 0)
                    return false;
            }
            return true;
        }

        bool CheckPkiPasswordInputDone()
        {
            // Accepts 1 to 255 characters, so a 256-character password disables the action.
            return AuthPkiCertPassword.Length > 0 && AuthPkiCertPassword.Length < 256;
        }

        /// <summary>
        /// PKI actions are available only when no operation is running and the PKCS#11 library has
        /// loaded.
        /// </summary>
        public bool PkiEnabled => !Busy && _ralnonoPki.Pkcs11LibraryReady;
        public bool PkiModeSwitch => !IsFidoSelected && !Busy;

        /// <summary>
        /// Assigning null does not overwrite _savedPkiItem, so EnumeratePkiList can restore the
        /// last token by serial after it reappears. PkiTokenName is synced from the label, and the
        /// title, hint and device-count bindings are refreshed.
        /// </summary>
        public PkiItem? SelectedPkiItem
        {
            get => _selectedPkiItem;
            set
            {
                _selectedPkiItem = value;
                if (value != null)
                {
                    _savedPkiItem = value;
                }

                // update PkiTokenName
                PkiTokenName = SelectedPkiItem?.Label ?? "";

                OnPropertyChanged(nameof(SelectedPkiItem));
                OnPropertyChanged(nameof(NavigationTitle));
                OnPropertyChanged(nameof(PkiPinLengthHint));
                OnPkiDeviceCountChange();
            }
        }

        public bool SelectAllPkiCertItems
        {
            get => _selectAllPkiCertItems;
            set
            {
                if (value != _selectAllPkiCertItems)
                {
                    // The field is updated before items are changed, so each item's checkbox
                    // callback sees the new state and does not flip it back. The lock is
                    // re-entered on the same thread by that callback. Items are only rewritten
                    // while the certificate main page is showing.
                    _selectAllPkiCertItems = value;
                    switch (CurrentPage)
                    {
                        case Models.NavItem.Pages.PkiCertMain:
                            {
                                // 'All' is toggled by the 'Select all' control
                                lock (_pkiCertLock)
                                {
                                    for (int i = 0; i < CertificateInfoList.Count; i++)
                                    {
                                        CertificateInfoList[i].IsCertificateSelected = value;
                                    }
                                }
                                break;
                            }
                    }

                    OnPropertyChanged(nameof(SelectAllPkiCertItems));
                }
            }
        }

        public bool IsSelectAllPkiCertsEnabled => CertificateInfoList.Count > 0;

        /// <summary>
        /// The empty-list prompt stays hidden while a load is in progress, and LoadingPkiCertList's
        /// setter re-raises it.
        /// </summary>
        public bool PromptNoPkiCertRecordVisibility => !LoadingPkiCertList && CertificateInfoList.Count == 0;
        public bool PkiCertDeleteVisibility => SelectedPkiNavItem?.Page == Models.NavItem.Pages.PkiCertDelete;
        public bool PkiRenameVisibility => SelectedPkiNavItem?.Page == Models.NavItem.Pages.PkiRename;
        public bool PkiSettingsLabelVisibility => SelectedPkiNavItem?.Page == Models.NavItem.Pages.PkiSettingsLabel;
        public bool PkiSettingsSoPinVisibility => SelectedPkiNavItem?.Page == Models.NavItem.Pages.PkiSettingsSoPin;
        public bool PkiSettingsUserPinVisibility => SelectedPkiNavItem?.Page == Models.NavItem.Pages.PkiSettingsUserPin;

        public bool LoadingPkiCertList
        {
            get => _loadingPkiCertList;
            set
            {
                _loadingPkiCertList = value;
                OnPropertyChanged(nameof(PromptNoPkiCertRecordVisibility));
            }
        }

        public string CurrentPkiPin
        {
            get => _currentPkiPin;
            set
            {
                _currentPkiPin = value;
                _pkiPinInputDone = CheckPkiPinInputDone();
                OnPropertyChanged(nameof(CurrentPkiPin));
            }
        }

        public string NewPkiPin
        {
            get => _newPkiPin;
            set
            {
                _newPkiPin = value;
                _pkiPinInputDone = CheckPkiPinInputDone();
                OnPropertyChanged(nameof(NewPkiPin));
            }
        }

        public string ConfirmPkiPin
        {
            get => _confirmPkiPin;
            set
            {
                _confirmPkiPin = value;
                _pkiPinInputDone = CheckPkiPinInputDone();
                OnPropertyChanged(nameof(ConfirmPkiPin));
            }
        }

        public string AuthPkiPin
        {
            get => _authPkiPin;
            set
            {
                _authPkiPin = value;
                _pkiPinInputDone = CheckPkiPinInputDone();
                OnPropertyChanged(nameof(AuthPkiPin));
            }
        }

        public string AuthPkiCertPassword
        {
            get => _authPkiCertPassword;
            set
            {
                _authPkiCertPassword = value;
                // The certificate password shares _pkiPinInputDone with the PKI PIN fields, so
                // whichever field was set last decides the flag.
                _pkiPinInputDone = CheckPkiPasswordInputDone();
                OnPropertyChanged(nameof(AuthPkiCertPassword));
            }
        }

        public bool PkiSoPinAuthen { get; set; }
        public bool PkiUserPinAuthen { get; set; }
        public bool PkiCertPasswordAuthen { get; set; }

        /// <summary>
        /// Shows "0 piece0 0 piece1" when no token is selected. Otherwise it uses the token's own
        /// PIN length limits.
        /// </summary>
        public string PkiPinLengthHint
        {
            get
            {
                string[] pinText = Properties.Resources.To_Characters.Split('_');

                ulong minLen = 0;
                ulong maxLen = 0;
                if (SelectedPkiItem != null)
                {
                    minLen = SelectedPkiItem.MinPinLen;
                    maxLen = SelectedPkiItem.MaxPinLen;
                }
                return Components.Utils.JoinWords([minLen.ToString(), pinText[0], maxLen.ToString(), pinText[1]]);
            }
        }

        public bool IsBlankToken
        {
            // A MaxPinLen of 0 marks a blank token. With no selection, null compares unequal to 0,
            // so the result is false.
            get => SelectedPkiItem?.MaxPinLen == 0;
        }

        public bool PkiAppendSerialNumber
        {
            get => _pkiAppendSerialNumber;
            set
            {
                _pkiAppendSerialNumber = value;
                OnPropertyChanged(nameof(PkiAppendSerialNumber));
            }
        }

        public uint PkiMaxRetryCount
        {
            get => _pkiMaxRetryCount;
            set
            {
                _pkiMaxRetryCount = value;
                OnPropertyChanged(nameof(PkiMaxRetryCount));
            }
        }

        public uint PkiMaxSecretKey
        {
            get => _pkiMaxSecretKey;
            set
            {
                _pkiMaxSecretKey = value;
                OnPropertyChanged(nameof(PkiMaxSecretKey));
            }
        }

        public bool PkiUseDefaultTokenName
        {
            get => _pkiUseDefaultTokenName;
            set 
            {
                _pkiUseDefaultTokenName = value;
                OnPropertyChanged(nameof(PkiUseDefaultTokenName));
                // Any toggle, on or off, clears PkiDefaultTokenName.
                PkiDefaultTokenName = "";
            }
        }
    }
}
