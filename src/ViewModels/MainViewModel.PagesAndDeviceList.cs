/*
 * Drives page navigation and the attached-device list for the main window. Assigning CurrentPage
 * is the central path: it runs the authentication and PIN-clearing hooks, then offers the page to
 * each section's Set*NavItem in turn until one claims it. Section setters record follow-up pages
 * through SetTargetPage, which ToTargetPage later navigates to. Visibility and title properties
 * are computed on read and refreshed by raising grouped OnPropertyChanged names. On the device
 * side, InitDeviceList and MonitorUSBDevice fill DeviceList from background tasks under
 * _deviceListLock, and SelectedDeviceItem points the shared _ctap2 object at the chosen device.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;
using FidoKeyManager.Components;
using FidoKeyManager.Fido;
using FidoKeyManager.Models;
using FidoKeyManager.Properties;
using FidoKeyManager.Views;

namespace FidoKeyManager.ViewModels;

public partial class MainViewModel : BaseClassPropertyChanged
{
    #region NavItem

    /// <summary>
    /// Claims an OTP sub-page only when it exists in OtpNavItems and the main section is already
    /// OTP. Returning false lets the CurrentPage chain offer the page to the PKI setter next.
    /// </summary>
    private bool SetOtpNavItem(NavItem.Pages? page)
    {
        if (page == null)
        {
            return false;
        }

        var navItem = OtpNavItems.FirstOrDefault(x => x.Page == page);
        if (navItem != null && SelectedMainNavItem.Page == NavItem.Pages.Otp)
        {
            SelectedOtpNavItem = navItem;
            // For an OTP PIN prompt, both OtpMain and Home are handed to SetTargetPage. Add, edit
            // and delete pages return to OtpMain once they are confirmed or cancelled.
            switch (page)
            {
                case NavItem.Pages.AuthOtpPin:
                    SetTargetPage(NavItem.Pages.OtpMain, NavItem.Pages.Home);
                    break;
                case NavItem.Pages.OtpAdd or NavItem.Pages.OtpEdit or NavItem.Pages.OtpDelete:
                    SetTargetPage(NavItem.Pages.OtpMain);
                    break;
            }

            // Raises the five OTP visibility names so that bound panels re-read them after
            // SelectedOtpNavItem changes.
            OnOtpNavItemChanged();

            return true;
        }

        return false;
    }

    private void OnOtpNavItemChanged()
    {
        OnPropertyChanged("OtpAuthVisibility");
        OnPropertyChanged("OtpAddVisibility");
        OnPropertyChanged("OtpEditVisibility");
        OnPropertyChanged("OtpDeleteVisibility");
        OnPropertyChanged("OtpMainVisibility");
    }

    /// <summary>
    /// Set-PIN and Change-PIN are exclusive: exactly one is visible, depending on IsPinPresent.
    /// Change-OTP-PIN follows the selected device's HasOtp. Other application items keep their
    /// current visibility.
    /// </summary>
    private void UpdateApplicationOptions()
    {
        foreach (var navItem in AppNavItems)
        {
            switch (navItem.Page)
            {
                case NavItem.Pages.SetPocketKeyPin:
                    navItem.IsVisible = !IsPinPresent();
                    break;
                case NavItem.Pages.ChangePocketKeyPin:
                    navItem.IsVisible = IsPinPresent();
                    break;
                case NavItem.Pages.ChangeOtpPin:
                    navItem.IsVisible = SelectedDevice.HasOtp;
                    break;
            }
        }
    }

    public NavItem SelectedPkiNavItem
    {
        get => _selectedPkiNavItem;
        // When the item's page differs from CurrentPage, the setter routes through CurrentPage and
        // returns early. CurrentPage then reaches SetPkiNavItem, which assigns the same item
        // again, and because the pages now match that second call stores it and raises
        // notifications. A null value skips the redirect and is stored directly.
        set
        {
            if (value != null && CurrentPage != value.Page)
            {
                CurrentPage = value.Page; //this then calls this setter again with the correct value

                return;
            }

            _selectedPkiNavItem = value;
            OnPropertyChanged("SelectedPkiNavItem");
            OnPkiNavItemChanged();
        }
    }

    /// <summary>
    /// Unlike the OTP setter, this one has no main-section check, so any page found in PkiNavItems
    /// is claimed. It records in _pkiAuthenAction what the later save handler should do, and where
    /// to go afterwards.
    /// </summary>
    private bool SetPkiNavItem(NavItem.Pages? page)
    {
        if (page == null)
        {
            return false;
        }

        var navItem = PkiNavItems.FirstOrDefault(x => x.Page == page);
        if (navItem != null)
        {
            SelectedPkiNavItem = navItem;
            switch (page)
            {
                case NavItem.Pages.AuthPocketKeyPin or NavItem.Pages.AuthOtpPin:
                    break;
                case NavItem.Pages.AuthPkiSoPinInitToken:
                    // For a blank token the save handler runs immediately with a dummy argument,
                    // so the SO PIN page is passed through without waiting for input.
                    if (IsBlankToken)
                    {
                        _pkiAuthenAction = PkiAuthenActions.InitBlankToken;
                        SetTargetPage(NavItem.Pages.PkiInitialization);
                        PkiPinSaveButtonHandler(new object()); //init token with no pin
                    }
                    else
                    {
                        _pkiAuthenAction = PkiAuthenActions.InitToken;
                        SetTargetPage(NavItem.Pages.PkiInitialization);
                    }

                    break;
                case NavItem.Pages.AuthPkiSoPinUnblockUserPin:
                    _pkiAuthenAction = PkiAuthenActions.UnblockUserPin;
                    SetTargetPage(NavItem.Pages.PkiInitialization);
                    break;
                case NavItem.Pages.AuthPkiCertPassword:
                    // The extension test is case-insensitive through ToLower, so "Cert.CER" also
                    // matches. Such files are saved at once with no password. Any other extension
                    // waits on the password page.
                    if (_certFilePath.ToLower().EndsWith(".cer"))
                    {
                        SetTargetPage(NavItem.Pages.PkiCertMain);
                        PkiCertPasswordSaveButtonHandler(new object());
                    }
                    else
                    {
                        SetTargetPage(NavItem.Pages.PkiCertMain);
                    }

                    break;
                case NavItem.Pages.AuthPkiUserPinRename:
                    _pkiAuthenAction = PkiAuthenActions.Login;
                    // Rename first needs a user-PIN login. Both PkiRename and PkiManagement are
                    // passed as targets.
                    SetTargetPage(NavItem.Pages.PkiRename, NavItem.Pages.PkiManagement);
                    break;
                case NavItem.Pages.PkiRename:
                    SetTargetPage(NavItem.Pages.PkiManagement); //confirm or cancel
                    break;
                case NavItem.Pages.ChangePkiSoPin or NavItem.Pages.ChangePkiUserPin:
                    _pkiAuthenAction = PkiAuthenActions.ChangePin;
                    SetTargetPage(NavItem.Pages.PkiManagement);
                    break;
                case NavItem.Pages.PkiCertDelete:
                    SetTargetPage(NavItem.Pages.PkiCertMain); //confirm or cancel
                    break;
                case NavItem.Pages.PkiSettings:
                    SetTargetPage(NavItem.Pages.PkiInitialization);
                    break;
                case NavItem.Pages.PkiSettingsLabel or NavItem.Pages.PkiSettingsSoPin or NavItem.Pages.PkiSettingsUserPin:
                    SetTargetPage(NavItem.Pages.PkiSettings);
                    break;
            }

            return true;
        }

        return false;
    }

    private void OnPkiNavItemChanged()
    {
        OnPropertyChanged("IndependentPkiPage");
        OnPropertyChanged("PkiSoChangeVisibility");
        OnPropertyChanged("PkiUnblockUserPinVisibility");
        OnPropertyChanged("PkiUserChangeVisibility");
        OnPropertyChanged("PkiCertPasswordAuthVisibility");
        OnPropertyChanged("PkiCertDeleteVisibility");
        OnPropertyChanged("PkiRenameVisibility");
        OnPropertyChanged("PkiSettingsLabelVisibility");
        OnPropertyChanged("PkiSettingsSoPinVisibility");
        OnPropertyChanged("PkiSettingsUserPinVisibility");
        OnPropertyChanged("PkiSettingsVisibility");
        OnPropertyChanged("PkiInitializationVisibility");
        OnPropertyChanged("PkiCertMainVisibility");
        OnPropertyChanged("PkiManagementVisibility");
    }

    public NavItem.Pages CurrentPage
    {
        get => _currentPage;
        set
        {
            // Order matters here. SetAuthen sees the new page, while ClearPins receives
            // CurrentPage before _currentPage is overwritten, so it gets the page being left.
            SetAuthen(value);
            ClearPins(CurrentPage);
            _currentPage = value;
            // The && chain short-circuits, so the first setter that returns true claims the page
            // and the later ones never run. Factory reset is tried only when all six return false.
            if (!SetMainNavItem(value) &&
                !SetAppNavItem(value) &&
                !SetKeySlotNavItem(value) &&
                !SetFingerprintNavItem(value) &&
                !SetOtpNavItem(value) &&
                !SetPkiNavItem(value))
            {
                SetFactoryResetNavItem(value);
            }

            // The title depends on several selected items, so it is re-raised after every
            // navigation, whichever setter handled it.
            OnPropertyChanged("NavigationTitle");
        }
    }

    /// <summary>
    /// Runs through RunTask. When no target page was recorded, nothing happens.
    /// </summary>
    private void ToTargetPage()
    {
        RunTask(() =>
        {
            if (_targetPage != null)
            {
                CurrentPage = (NavItem.Pages)_targetPage;
            }
        });
    }

    public RelayCommand<object> OnAppNavItemClicked => _onAppNavItemClicked ??= new RelayCommand<object>(param =>
    {
        CurrentPage = (NavItem.Pages)param;
    });

    public RelayCommand<object> OnFactoryResetNavItemClicked => _onFactoryResetNavItemClicked ??=
        new RelayCommand<object>((param) => { CurrentPage = (NavItem.Pages)param; });

    private void ToLastPage()
    {
        // When no last page is stored, this falls back to the enum's default value.
        CurrentPage = _lastPage ?? default;
    }

    public bool ApplicationListVisibility => SelectedAppNavItem == null;
    public bool PkiSettingsVisibility => SelectedPkiNavItem?.Page == NavItem.Pages.PkiSettings;

    /// <summary>
    /// The factory reset area requires both the Application main section and the FactoryReset
    /// application item.
    /// </summary>
    public bool FactoryResetVisibility =>
        SelectedMainNavItem?.Page == NavItem.Pages.Application && SelectedAppNavItem?.Page == NavItem.Pages.FactoryReset;

    /// <summary>
    /// The list of reset kinds shows only until one of them is picked.
    /// </summary>
    public bool FactoryResetListVisibility => FactoryResetVisibility && SelectedFactoryResetNavItem == null;
    public bool PocketKeyResetVisibility =>
        FactoryResetVisibility && SelectedFactoryResetNavItem?.Page == NavItem.Pages.PocketKeyReset;

    public bool OtpResetVisibility =>
        FactoryResetVisibility && SelectedFactoryResetNavItem?.Page == NavItem.Pages.OtpReset;

    private void UpdatePinStates()
    {
        OnPropertyChanged("HasAuthPin");
        OnPropertyChanged("HasCurrentPin");
        OnPropertyChanged("HasNewPin");
        OnPropertyChanged("HasConfirmPin");
    }

    /// <summary>
    /// Reading this property has a side effect: while a PocketKey PIN page is selected, each read
    /// re-raises the four PIN-state notifications.
    /// </summary>
    public bool ChangePocketKeyPinVisibility
    {
        get
        {
            switch (SelectedAppNavItem?.Page)
            {
                case NavItem.Pages.SetPocketKeyPin or NavItem.Pages.ChangePocketKeyPin:
                    UpdatePinStates();
                    return true;
                default:
                    return false;
            }
        }
    }

    /// <summary>
    /// Likewise, each read while the OTP PIN page is selected re-raises OtpPinAuthen.
    /// </summary>
    public bool ChangeOtpPinVisibility
    {
        get
        {
            if (SelectedAppNavItem is { Page: NavItem.Pages.ChangeOtpPin })
            {
                OnPropertyChanged("OtpPinAuthen");
                return true;
            }

            return false;
        }
    }

    /// <summary>
    /// Replaces the contents of MainNavItems with the FIDO or PKI set. The default collection view
    /// is then refreshed so bound lists re-read the swapped items. The PKI library is reloaded on a
    /// background task only when switching to PKI mode.
    /// </summary>
    public void OnFidoSelectedChanged()
    {
        MainNavItems.Clear();
        MainNavItems.AddRange(IsFidoSelected ? MainFidoNavItems : MainPkiNavItems);
        CollectionViewSource.GetDefaultView(MainNavItems).Refresh();
        OnPropertyChanged("PkiModeSwitch");
        OnPkiDeviceCountChange();
        OnDeviceCountChange();
        OnPropertyChanged("DeviceListVisibility");
        OnPropertyChanged("PkiTokenListVisibility");
        OnFactoryResetNavItemChanged();
        if (!IsFidoSelected)
        {
            RunTask(() => { PkiReloadLibrary(false); });
        }
    }

    /// <summary>
    /// The PkiInitialization tab depends only on PKI mode and not being in user mode, not on a
    /// detected token. The other main PKI tabs also need at least one token and a selected item.
    /// PkiSettings stays visible without a token, and ChangePkiSoPin is hidden in user mode.
    /// </summary>
    public void OnPkiDeviceCountChange()
    {
        var pkiDeviceDetected = PkiList.Count > 0;
        var pkiTabEnabled = !IsFidoSelected && pkiDeviceDetected && SelectedPkiItem != null;

        foreach (var navItem in MainPkiNavItems)
        {
            navItem.IsVisible = navItem.Page == NavItem.Pages.PkiInitialization
                ? !IsFidoSelected && !IsUserMode
                : pkiTabEnabled;
        }

        foreach (var navItem in PkiInitializationNavItems)
        {
            navItem.IsVisible = navItem.Page == NavItem.Pages.PkiSettings || pkiDeviceDetected;
        }

        foreach (var navItem in PkiManagementNavItems)
        {
            navItem.IsVisible = navItem.Page != NavItem.Pages.ChangePkiSoPin || !IsUserMode;
        }
    }

    public void OnDeviceCountChange()
    {
        var deviceCount = DeviceList.Count;
        // Every FIDO nav item is hidden unless FIDO mode is on, the list is non-empty and a device
        // is selected. When those hold, KeySlot, Fingerprint and Otp follow the device's
        // capability flags.
        var deviceDetected = IsFidoSelected && deviceCount > 0 && SelectedDeviceItem != null;

        foreach (var navItem in MainFidoNavItems)
        {
            if (deviceDetected)
            {
                switch (navItem.Page)
                {
                    case NavItem.Pages.Application:
                        navItem.IsVisible = true;
                        break;
                    case NavItem.Pages.KeySlot:
                        navItem.IsVisible = SelectedDevice.HasCredMgmt;
                        break;
                    case NavItem.Pages.Fingerprint:
                        navItem.IsVisible = SelectedDevice.HasFingerprint;
                        break;
                    case NavItem.Pages.Otp:
                        navItem.IsVisible = SelectedDevice.HasOtp;
                        break;
                    default:
                        navItem.IsVisible = true;
                        break;
                }
            }
            else
            {
                navItem.IsVisible = false;
            }
        }

        // The `!` assumes FactoryResetNavItems always contains an OtpReset entry. SelectedDevice
        // never returns null, so this also runs with no device selected.
        FactoryResetNavItems.FirstOrDefault(x => x.Page == NavItem.Pages.OtpReset)!.IsVisible =
            SelectedDevice.HasOtp;
    }

    public bool InsertKeyVisibility => DeviceList.Count == 0;

    /// <summary>
    /// Built from the selected main item first, then from the selected sub-item. For example, main
    /// Application with sub-item ChangeOtpPin gives Resources.ChangeOtpPIN. PKI pages use the PKI
    /// item's Content and fall back to the main item's Content. With nothing selected the title is
    /// an empty string.
    /// </summary>
    public string NavigationTitle =>
        SelectedMainNavItem?.Page switch
        {
            NavItem.Pages.Home => IsFidoSelected ? Resources.Home : Resources.SelectedToken,
            NavItem.Pages.Application => SelectedAppNavItem?.Page switch
            {
                NavItem.Pages.FactoryReset => SelectedFactoryResetNavItem?.Content ?? Resources.Reset,
                NavItem.Pages.ChangePocketKeyPin => Resources.ChangePocketKeyPIN,
                NavItem.Pages.ChangeOtpPin => Resources.ChangeOtpPIN,
                _ => Resources.Application
            },
            NavItem.Pages.FactoryReset => SelectedFactoryResetNavItem?.Content ?? Resources.FactoryReset,
            NavItem.Pages.KeySlot => SelectedKeySlotNavItem?.Content ?? Resources.KeySlot,
            NavItem.Pages.Fingerprint => SelectedFingerprintNavItem?.Content ?? Resources.Fingerprint,
            NavItem.Pages.Otp => SelectedOtpNavItem?.Content ?? Resources.OtpTool,
            NavItem.Pages.PkiInitialization or NavItem.Pages.AuthPkiUserPinCert or NavItem.Pages.PkiManagement =>
                SelectedPkiNavItem?.Content
                ?? SelectedMainNavItem.Content,
            _ => SelectedMainNavItem?.Content ?? ""
        };

    public bool DeviceListVisibility => IsFidoSelected && SelectedMainNavItem?.Page != NavItem.Pages.About;
    public bool IsHomeSelected => SelectedMainNavItem?.Page == NavItem.Pages.Home;
    public bool IsApplicationSelected => SelectedMainNavItem?.Page == NavItem.Pages.Application;
    public bool IsKeySlotSelected => SelectedMainNavItem?.Page == NavItem.Pages.KeySlot;
    public bool IsFingerprintSelected => SelectedMainNavItem?.Page == NavItem.Pages.Fingerprint;
    public bool IsOtpSelected => SelectedMainNavItem?.Page == NavItem.Pages.Otp;
    public bool IsAboutSelected => SelectedMainNavItem?.Page == NavItem.Pages.About;

    /// <summary>
    /// Replaces a null selection with a placeholder device of type Unknown, so bindings on
    /// SelectedDevice and its flags never hit null. Each call creates a new placeholder.
    /// </summary>
    private DeviceItem GetDevice(DeviceItem item)
    {
        return item ?? new DeviceItem(DeviceType.Unknown, "", "", "", "", "", "", "", false, false, false, false, 0, _pinLengthMin,
            0u, PinProtocol.None, false, false, "-");
    }

    public DeviceItem SelectedDevice => GetDevice(SelectedDeviceItem);
    public bool DeviceInfoVisibility => SelectedDeviceItem != null;

    /// <summary>
    /// Rebuilt on every read in a fixed order: OTP, PKI, FIDO2, U2F, then any extra features listed
    /// for the model in _ralnonoDevices. For example, HasOtp set and a Protocol containing "FIDO_2"
    /// and "U2F" yields ["OTP", "FIDO2", "U2F"]. FIDO2 is matched by the substring "FIDO_2" and
    /// shown without the underscore.
    /// </summary>
    public string[] ProtocolList
    {
        get
        {
            var result = new List<string>();
            if (SelectedDevice.HasOtp)
            {
                result.Add("OTP");
            }

            if (SelectedDevice.HasPki)
            {
                result.Add("PKI");
            }

            if (SelectedDevice.Protocol.Contains("FIDO_2"))
            {
                result.Add("FIDO2");
            }

            if (SelectedDevice.Protocol.Contains("U2F"))
            {
                result.Add("U2F");
            }

            if (_ralnonoDevices.TryGetValue(SelectedDevice.Model, out var device))
            {
                result.AddRange(device.AdditionalFeatures);
            }

            return result.ToArray();
        }
    }

    public DeviceItem SelectedDeviceItem
    {
        get => _selectedDeviceItem;
        // A non-null value is remembered in _savedDeviceItem and its path and name are copied.
        // Notifications are raised, _ctap2 is pointed at the device, and the device is winked on a
        // background task. Null with devices still listed only clears the field, keeping the saved
        // item and path. Null with an empty list clears all of them.
        set
        {
            _selectedDeviceItem = value;
            if (value != null)
            {
                _savedDeviceItem = value;
                CurrentDevicePath = SelectedDevice.DevicePath;
                CurrentDeviceName = SelectedDevice.DeviceName;
                OnSelectedDeviceItemChanged();
                SelectFidoDevice(value);
                RunTask(() => { WinkDevice(CurrentDevicePath); });
            }
            else if (DeviceList.Count == 0)
            {
                _savedDeviceItem = null;
                CurrentDevicePath = "";
                CurrentDeviceName = "";
                OnSelectedDeviceItemChanged();
            }
        }
    }

    /// <summary>
    /// _ctap2 is a single shared object, so later CTAP2 calls address whichever device was selected
    /// last.
    /// </summary>
    private void SelectFidoDevice(DeviceItem item)
    {
        _ctap2.Cid = item.Cid;
        _ctap2.PinProtocol = item.PinProtocol;
        _ctap2.Fido2Pre = item.Fido2Pre;
    }

    private void OnSelectedDeviceItemChanged()
    {
        OnDeviceCountChange();
        OnPropertyChanged("PinLengthHint");
        OnPropertyChanged("SelectedDeviceItem");
        OnPropertyChanged("SelectedDevice");
        OnPropertyChanged("DeviceInfoVisibility");
        OnPropertyChanged("InsertKeyVisibility");
        OnPropertyChanged("CurrentDevicePath");
        OnPropertyChanged("CurrentDeviceName");
        OnPropertyChanged("ProtocolList");
    }

    public RelayCommand<object> MinimizeButtonCommand => _minimizeButtonCommand ??= new RelayCommand<object>((_) =>
    {
        Application.Current.MainWindow!.WindowState = WindowState.Minimized;
    });

    public RelayCommand<object> ExitButtonCommand => _exitButtonCommand ??= new RelayCommand<object>((_) =>
    {
        Application.Current.MainWindow!.Close();
    });

    public RelayCommand<object> InitDeviceListCommand => _initDeviceListCommand ??= new RelayCommand<object>(param =>
    {
        // Only the exact string "Load" enumerates devices. Any other parameter, including null,
        // tears down fingerprint, PKI and the PC/SC monitor.
        if (param is string and "Load")
        {
            InitDeviceList();
        }
        else
        {
            DeinitDeviceList();
        }
    });

    #endregion

    #region HID_Device_Manager

    /// <summary>
    /// Registering _deviceListLock lets WPF accept DeviceList changes made on RunTask threads. Code
    /// that changes the list off the UI thread has to hold the same lock.
    /// </summary>
    private void BindDeviceList()
    {
        BindingOperations.EnableCollectionSynchronization(DeviceList, _deviceListLock);
    }

    private void InitDeviceList()
    {
        // Busy covers the whole reload. The PC/SC monitor is started before HID devices matching
        // the vendor, product, usage page and usage are enumerated. PKI ATRs are read last.
        RunTask(() =>
        {
            Busy = true;
            lock (_deviceListLock)
            {
                DeviceList.Clear();
            }

            _pcscMonitor.Start();
            _hid.HID_EnumerateDevices(_vid, _fidoPid, _usagePage, _usage, out var fidoDevices);
            foreach (var devPath in fidoDevices)
            {
                AddDevice(devPath);
            }

            InitPkiAtrs();
            Busy = false;
        });
    }

    private void DeinitDeviceList()
    {
        DeinitFingerprint();
        DeinitPki();
        _pcscMonitor.Dispose();
    }

    /// <summary>
    /// Returns the lowercased text after the last "Name =", skipping its six characters. For
    /// example, "...Name =ABC" gives "abc". Returns "" when the marker is absent.
    /// </summary>
    private static string GetUSBDevicePath(string usbEventString)
    {
        var nameIndex = usbEventString.LastIndexOf(@"Name =");
        if (nameIndex == -1)
        {
            return "";
        }

        return usbEventString.Substring(nameIndex + 6).ToLower();
    }

    private void MonitorUSBDevice(string usbEventString)
    {
        //This function can be invoked from a external thread, so it must be thread-safe
        //Don't use Invoke, it will cause deadlock.
        RunTask(async () =>
        {
            var devicePath = GetUSBDevicePath(usbEventString);
            // The path is extracted before this filter, but any event that is not a HID device
            // interface is dropped here.
            if (!usbEventString.Contains("DeviceInterface=HID"))
            {
                return;
            }

            // Removals are handled immediately. Arrivals wait briefly, are checked against the
            // same vendor, product and usage filter, and are added only when CheckReinsertDevice
            // returns false.
            if (usbEventString.StartsWith("RemoveComplete"))
            {
                //remove
                RemoveDevice(devicePath);
            }
            else if (usbEventString.StartsWith("Arrival"))
            {
                // add
                await Task.Delay(100); //wait some time to ensure it's ready
                if (HidHelper.IsValidDevice(_vid, _fidoPid, _usagePage, _usage, devicePath))
                {
                    if (!CheckReinsertDevice(devicePath))
                    {
                        AddDevice(devicePath);
                    }
                }
            }
        });
    }

    #endregion

    public static string AppVersion
    {
        get
        {
            var version = "";
            var appVersion = Assembly.GetExecutingAssembly().GetName().Version;
            if (appVersion != null)
            {
                version = $"{appVersion.Major}.{appVersion.Minor}.{appVersion.Build}";
            }

            return version;
        }
    }
}
