/*
 * Drives page navigation for a key manager window. Static lists of NavItem entries pair each page
 * with a header, a view factory and a title, and one Selected…NavItem property per list holds the
 * current choice. Each selected-item setter either redirects through CurrentPage when the page
 * differs or stores the item and raises the visibility properties that depend on it. The
 * Set…NavItem helpers find a page in their list, select it, and record the next page and the page
 * to return to through SetTargetPage, while SetAuthen and ClearPins map a page to its PIN prompt
 * flags and PIN buffers.
 */
using FidoKeyManager.Components;
using FidoKeyManager.Fido;
using FidoKeyManager.Models;
using FidoKeyManager.Views;
using Microsoft.Win32;
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using UsbMonitor;

namespace FidoKeyManager.ViewModels
{
    public partial class MainViewModel : BaseClassPropertyChanged
    {
        private const ushort _vid = 0x072F;
        private const ushort _fidoPid = 0x00;
        private const ushort _usagePage = 0xF1D0;
        private const ushort _usage = 0x01;
        private readonly AuthenToken _authenToken;
        private readonly HidHelper _hid;
        private readonly Ctap2 _ctap2;
        private readonly PcscMonitor _pcscMonitor;

        public bool _isDarkTheme;
        private NavItem _selectedAppNavItem;
        private NavItem _selectedFactoryResetNavItem;
        private NavItem _selectedKeySlotNavItem;
        private NavItem _selectedFingerprintNavItem;
        private NavItem _selectedOtpNavItem;
        private NavItem _selectedPkiNavItem;
        /// <summary>
        /// _targetPage and _lastPage are written as a pair by SetTargetPage, and SetMainNavItem
        /// also resets _lastPage to null after selecting a main item.
        /// </summary>
        private NavItem.Pages? _targetPage;
        private NavItem.Pages? _lastPage;
        private NavItem.Pages _currentPage;
        private RelayCommand<object> _onAppNavItemClicked;
        private RelayCommand<object> _onFactoryResetNavItemClicked;
        private DeviceItem _selectedDeviceItem;
        private DeviceItem _savedDeviceItem;
        private RelayCommand<object> _minimizeButtonCommand;
        private RelayCommand<object> _exitButtonCommand;
        private RelayCommand<object> _initDeviceListCommand;
        private uint _existingResidentCredentialsCount;
        private uint _maxPossibleResidentCredentialsCount;
        private bool _needUpdateRpList;
        private bool _loadingRpList;
        private RelayCommand<object> _credMgmtDeleteButtonCommand;
        private RelayCommand<object> _credMgmtDeleteSaveButtonCommand;
        private RelayCommand<object> _credMgmtDeleteCancelButtonCommand;
        private bool _selectAllRpItems;
        private RelayCommand<object> _factoryResetBackButtonCommand;
        private RelayCommand<object> _pocketKeyResetResetButtonCommand;
        private RelayCommand<object> _pocketKeyResetCancelButtonCommand;
        private RelayCommand<object> _otpResetResetButtonCommand;
        private RelayCommand<object> _otpResetCancelButtonCommand;
        private EnrollResponse _enrollmentResponse;
        private bool _needUpdateFpList;
        private bool _loadingFpList;
        private uint _existingFingerprintsCount;
        private uint _maxTemplateFriendlyName;
        private RelayCommand<object> _fingerprintAddButtonCommand;
        private RelayCommand<object> _fingerprintEditButtonCommand;
        private RelayCommand<object> _fingerprintDeleteButtonCommand;
        private RelayCommand<object> _fingerprintAddCancelButtonCommand;
        private RelayCommand<object> _fingerprintEditSaveButtonCommand;
        private RelayCommand<object> _fingerprintEditCancelButtonCommand;
        private RelayCommand<object> _fingerprintDeleteSaveButtonCommand;
        private RelayCommand<object> _fingerprintDeleteCancelButtonCommand;
        private FpItem _selectedFpItem;
        private bool _selectAllFpItems;
        private bool _fingerprintEnrollmentStarted;
        private bool _showMessageBox;
        private bool _showResultIcon;
        private RelayCommand<object> _messageBoxCancelButtonCommand;
        private RelayCommand<object> _messageBoxOkButtonCommand;
        private bool _otpPinInputDone;
        private bool _needUpdateOtpList;
        private bool _loadingOtpList;
        private RelayCommand<object> _otpPinSaveButtonCommand;
        private RelayCommand<object> _otpPinCancelButtonCommand;
        private RelayCommand<object> _otpCopyButtonCommand;
        private RelayCommand<object> _otpAddButtonCommand;
        private RelayCommand<object> _otpEditButtonCommand;
        private RelayCommand<object> _otpDeleteButtonCommand;
        private RelayCommand<object> _otpDeleteCancelButtonCommand;
        private RelayCommand<object> _otpDeleteSaveButtonCommand;
        private RelayCommand<object> _otpAddSaveButtonCommand;
        private RelayCommand<object> _otpAddCancelButtonCommand;
        private RelayCommand<object> _otpEditSaveButtonCommand;
        private RelayCommand<object> _otpEditCancelButtonCommand;
        private DispatcherTimer _otpPasswordTimer;
        private uint _otpCounter;
        private OtpItem _selectedOtpItem;
        private bool _selectAllOtpItems;
        private bool _pinInputDone;
        private const uint _pinLengthMin = 4;
        private const uint _pinLengthMax = 63;
        private RelayCommand<object> _pinSaveButtonCommand;
        private RelayCommand<object> _pinCancelButtonCommand;
        /// <summary>
        /// Chosen by whichever list takes the AuthPocketKeyPin page: SetKeySlotNavItem sets
        /// CredentialManagement and SetFingerprintNavItem sets BioEnrollment, so one PIN page
        /// serves both flows.
        /// </summary>
        private Permission _permission;
        private bool _pkiPinInputDone;
        private bool _needUpdatePkiCertList;
        private bool _loadingPkiCertList;
        private PkiItem _savedPkiItem;
        /// <summary>
        /// SetMainNavItem sets this to Login when the PKI certificate entry of the main list is
        /// chosen.
        /// </summary>
        private PkiAuthenActions _pkiAuthenAction;
        private RelayCommand<object> _pkiPinSaveButtonCommand;
        private RelayCommand<object> _pkiPinCancelButtonCommand;
        private RelayCommand<object> _pkiCertDeleteButtonCommand;
        private RelayCommand<object> _pkiCertDeleteSaveButtonCommand;
        private RelayCommand<object> _pkiCertDeleteCancelButtonCommand;
        private RelayCommand<object> _pkiCertPasswordSaveButtonCommand;
        private RelayCommand<object> _pkiCertPasswordCancelButtonCommand;
        private RelayCommand<object> _pkiInitializationOkButtonCommand;
        private RelayCommand<object> _pkiSettingsCancelButtonCommand;
        private RelayCommand<object> _pkiCertImportOkButtonCommand;
        private RelayCommand<object> _pkiRenameOkButtonCommand;
        private RelayCommand<object> _pkiCertAddButtonCommand;
        private RelayCommand<object> _pkiTokenRenameSaveButtonCommand;
        private RelayCommand<object> _pkiTokenRenameCancelButtonCommand;
        private RelayCommand<object> _pkiSettingsLabelSaveButtonCommand;
        private RelayCommand<object> _pkiSettingsLabelCancelButtonCommand;
        private RelayCommand<object> _pkiSettingsLabelRestoreDefaultButtonCommand;
        private RelayCommand<object> _pkiSettingsSoPinSaveButtonCommand;
        private RelayCommand<object> _pkiSettingsSoPinCancelButtonCommand;
        private RelayCommand<object> _pkiSettingsSoPinRestoreDefaultButtonCommand;
        private RelayCommand<object> _pkiSettingsUserPinSaveButtonCommand;
        private RelayCommand<object> _pkiSettingsUserPinCancelButtonCommand;
        private RelayCommand<object> _pkiRetryCountButtonCommand;
        private RelayCommand<object> _pkiSettingsUserRestoreDefaultButtonCommand;
        private PkiItem _selectedPkiItem;
        private bool _selectAllPkiCertItems;
        private RelayCommand<object> _reinsertCancelButtonCommand;
        private int _tapCount;
        private bool _waitUserTouch;
        private TouchPrompt _touchPrompt;
        private RelayCommand<object> _touchCancelButtonCommand;

        /// <summary>
        /// Home, PkiInitialization and About also appear in MainPkiNavItems, but as separate NavItem objects.
        /// </summary>
        private static List<NavItem> MainFidoNavItems { get; } = [
            new NavItem(NavItem.Pages.Home,             new DpiResourceString("Navigation_HomeHeader"),           () => new HomeView(),            new DpiResourceString("Navigation_HomeTitle")),
            new NavItem(NavItem.Pages.Application,      new DpiResourceString("Navigation_ApplicationHeader"),    () => new ApplicationView(),     new DpiResourceString("Navigation_ApplicationTitle")),
            new NavItem(NavItem.Pages.KeySlot,          new DpiResourceString("Navigation_KeySlotHeader"),        () => new KeySlotView(),         new DpiResourceString("Navigation_KeySlotTitle")),
            new NavItem(NavItem.Pages.Fingerprint,      new DpiResourceString("Navigation_FingerprintHeader"),    () => new FingerprintView(),     new DpiResourceString("Navigation_FingerprintTitle")),
            new NavItem(NavItem.Pages.Otp,              new DpiResourceString("Navigation_OtpHeader"),            () => new OtpView(),             new DpiResourceString("Navigation_OtpTitle")),
            new NavItem(NavItem.Pages.PkiInitialization,new DpiResourceString("Navigation_InitializationHeader"), () => new PkiInitializationView(),new DpiResourceString("Navigation_PkiTitle")),
            new NavItem(NavItem.Pages.About,            new DpiResourceString("Navigation_AboutHeader"),          () => new AboutView(),           new DpiResourceString("Navigation_AboutTitle"))
        ];

        /// <summary>
        /// Its second entry uses the AuthPkiUserPinCert page but builds PkiCertMainView;
        /// SetMainNavItem treats that page as a user PIN login that leads on to PkiCertMain.
        /// </summary>
        private static List<NavItem> MainPkiNavItems { get; } = [
            new NavItem(NavItem.Pages.Home,             new DpiResourceString("Navigation_HomeHeader"),           () => new HomeView(),            new DpiResourceString("Navigation_HomeTitle")),
            new NavItem(NavItem.Pages.AuthPkiUserPinCert, new DpiResourceString("Navigation_PkiHeader"),          () => new PkiCertMainView(),     new DpiResourceString("Navigation_PkiTitle")),
            new NavItem(NavItem.Pages.PkiManagement,    new DpiResourceString("Management"),                      () => new PkiManagementView(),   new DpiResourceString("Navigation_PkiTitle")),
            new NavItem(NavItem.Pages.PkiInitialization,new DpiResourceString("Navigation_InitializationHeader"), () => new PkiInitializationView(),new DpiResourceString("Navigation_PkiTitle")),
            new NavItem(NavItem.Pages.About,            new DpiResourceString("Navigation_AboutHeader"),          () => new AboutView(),           new DpiResourceString("Navigation_AboutTitle"))
        ];

        /// <summary>
        /// A new list filled with the same NavItem objects as MainFidoNavItems, so changing which
        /// items this list holds leaves MainFidoNavItems as it was, while the items themselves are
        /// shared.
        /// </summary>
        public static List<NavItem> MainNavItems { get; } = [.. MainFidoNavItems];

        /// <summary>
        /// Each entry passes a lambda rather than a built view, so a view object exists only once
        /// NavItem calls the factory. SetPocketKeyPin and ChangePocketKeyPin build the same view
        /// type under different headers and titles.
        /// </summary>
        public static List<NavItem> AppNavItems { get; } = [
            new NavItem(NavItem.Pages.Application,      new DpiResourceString("Navigation_ApplicationHeader"),    () => new AppMainView(),         new DpiResourceString("Navigation_ApplicationTitle")),
            new NavItem(NavItem.Pages.FactoryReset,     new DpiResourceString("Navigation_FactoryResetHeader"),   () => new FactoryResetView(),    new DpiResourceString("Navigation_FactoryResetTitle")),
            new NavItem(NavItem.Pages.SetPocketKeyPin,    new DpiResourceString("SetPocketKeyPIN"),                   () => new PocketKeyChangePinView(), new DpiResourceString("SetPocketKeyPIN")),
            new NavItem(NavItem.Pages.ChangePocketKeyPin, new DpiResourceString("Navigation_PocketKeyChangePinHeader"), () => new PocketKeyChangePinView(), new DpiResourceString ("Navigation_PocketKeyChangePinTitle")),
            new NavItem(NavItem.Pages.ChangeOtpPin,       new DpiResourceString("Navigation_OtpChangePinHeader"),     () => new OtpChangePinView(), new DpiResourceString("Navigation_OtpChangePinTitle"))
        ];

        public static List<NavItem> FactoryResetNavItems { get; } = [
            new NavItem(NavItem.Pages.PocketKeyReset, new DpiResourceString("Navigation_PocketKeyFactoryResetHeader2"), () => new PocketKeyResetView(), new DpiResourceString("Navigation_PocketKeyFactoryResetTitle")),
            new NavItem(NavItem.Pages.OtpReset,       new DpiResourceString("Navigation_OtpFactoryResetHeader"),        () => new OtpResetView(),       new DpiResourceString("Navigation_OtpFactoryResetTitle"))
        ];

        /// <summary>
        /// AuthPocketKeyPin also appears in FingerprintNavItems as a separate NavItem object;
        /// SetKeySlotNavItem accepts it only while KeySlot is the selected main page.
        /// </summary>
        public static List<NavItem> KeySlotNavItems { get; } = [
            new NavItem(NavItem.Pages.KeySlotMain,    new DpiResourceString("Navigation_KeySlotHeader"),       () => new KeySlotMainView(),    new DpiResourceString("Navigation_KeySlotTitle")),
            new NavItem(NavItem.Pages.AuthPocketKeyPin, new DpiResourceString("Navigation_PocketKeyAuthenHeader2"), () => new PocketKeyAuthenView(), new DpiResourceString("Navigation_KeySlotTitle")),
            new NavItem(NavItem.Pages.KeySlotDelete,  new DpiResourceString("Navigation_KeySlotHeader"),       () => new KeySlotDeleteView(),  new DpiResourceString("Navigation_KeySlotTitle"))
        ];

        public static List<NavItem> FingerprintNavItems { get; } = [
            new NavItem(NavItem.Pages.FingerprintMain,      new DpiResourceString("Navigation_FingerprintHeader"), () => new FpListView(),      new DpiResourceString("Navigation_FingerprintTitle")),
            new NavItem(NavItem.Pages.AuthPocketKeyPin,       new DpiResourceString("Navigation_PocketKeyAuthenHeader2")   , () => new PocketKeyAuthenView(),   new DpiResourceString("Navigation_FingerprintTitle")),
            new NavItem(NavItem.Pages.FingerprintAdd, new DpiResourceString("Navigation_FingerprintRegistrationHeader"), () => new FingerprintRegistrationView(), new DpiResourceString("Navigation_FingerprintTitle")),
            new NavItem(NavItem.Pages.FingerprintEdit,      new DpiResourceString("Navigation_FingerprintHeader"), () => new FpEditView(),      new DpiResourceString("Navigation_FingerprintTitle")),
            new NavItem(NavItem.Pages.FingerprintDelete,    new DpiResourceString("Navigation_FingerprintHeader"), () => new FpDeleteView(),    new DpiResourceString("Navigation_FingerprintTitle"))
        ];

        /// <summary>
        /// AuthOtpPin is the page SetMainNavItem sends the Otp entry to, and SetAuthen raises
        /// OtpPinAuthen for it.
        /// </summary>
        public static List<NavItem> OtpNavItems { get; } = [
            new NavItem(NavItem.Pages.OtpMain,      new DpiResourceString("Navigation_OtpHeader"),   () => new OtpMainView(),        new DpiResourceString("Navigation_OtpTitle")),
            new NavItem(NavItem.Pages.AuthOtpPin,   new DpiResourceString("Navigation_OtpAuthenHeader2"),  () => new OtpAuthenView(),      new DpiResourceString("Navigation_OtpTitle")),
            new NavItem(NavItem.Pages.OtpAdd,       new DpiResourceString("Navigation_OtpHeader"),   () => new OtpAddView(),         new DpiResourceString("Navigation_OtpTitle")),
            new NavItem(NavItem.Pages.OtpEdit,      new DpiResourceString("Navigation_OtpHeader"),   () => new OtpEditView(),        new DpiResourceString("Navigation_OtpTitle")),
            new NavItem(NavItem.Pages.OtpDelete,    new DpiResourceString("Navigation_OtpHeader"),   () => new OtpDeleteView(),      new DpiResourceString("Navigation_OtpTitle")),
        ];

        /// <summary>
        /// For AuthPkiSoPinInitToken, SetAuthen asks for the SO PIN only when IsBlankToken is
        /// false, while AuthPkiSoPinUnblockUserPin always asks for it.
        /// </summary>
        public static List<NavItem> PkiInitializationNavItems { get; } = [
            new NavItem(NavItem.Pages.PkiInitialization,         new DpiResourceString("Navigation_InitializationHeader"), () => new PkiInitializationMainView(),   new DpiResourceString("Navigation_PkiTitle")),
            new NavItem(NavItem.Pages.AuthPkiSoPinInitToken, new DpiResourceString("Navigation_InitializationHeader"), () => new PkiInitializeTokenView(),new DpiResourceString("Navigation_PkiTitle")),
            new NavItem(NavItem.Pages.AuthPkiSoPinUnblockUserPin, new DpiResourceString("UnblockUserPIN"),              () => new PkiUnblockUserPinView(),   new DpiResourceString("Navigation_PkiTitle")),
            new NavItem(NavItem.Pages.PkiSettings,               new DpiResourceString("Navigation_PkiSettingsHeader"),    () => new PkiSettingsView(),         new DpiResourceString("Navigation_PkiSettingsHeader"))
        ];

        /// <summary>
        /// ChangePkiUserPin and ChangePkiSoPin share one view type, and ClearPins clears the PKI
        /// PINs for both.
        /// </summary>
        public static List<NavItem> PkiManagementNavItems { get; } = [
            new NavItem(NavItem.Pages.AuthPkiUserPinRename,   new DpiResourceString("Navigation_PkiRenameHeader"),      () => new PkiRenameTokenView(),     new DpiResourceString("Navigation_PkiTokenAuthenHeader")),
            new NavItem(NavItem.Pages.ChangePkiUserPin,       new DpiResourceString("ChangeUserPIN"),                   () => new PkiChangeTokenPinView(),  new DpiResourceString("Navigation_PkiTitle")),
            new NavItem(NavItem.Pages.ChangePkiSoPin,         new DpiResourceString("ChangeSOPIN"),                     () => new PkiChangeTokenPinView(),  new DpiResourceString("Navigation_PkiTitle"))
        ];

        public static List<NavItem> PkiSettingsNavItems { get; } = [
            new NavItem(NavItem.Pages.PkiSettingsLabel,   new DpiResourceString("TokenLabelSetup"),       () => new PkiSettingsLabelView(),   new DpiResourceString("Navigation_PkiSettingsHeader")),
            new NavItem(NavItem.Pages.PkiSettingsSoPin,   new DpiResourceString("AdminSecurityPINSetup"), () => new PkiSettingsSoPinView(),   new DpiResourceString("Navigation_PkiSettingsHeader")),
            new NavItem(NavItem.Pages.PkiSettingsUserPin, new DpiResourceString("UserAccessPINSetup"),    () => new PkiSettingsUserPinView(), new DpiResourceString("Navigation_PkiSettingsHeader"))
        ];

        /// <summary>
        /// Pages the PKI flows reach from a button, not from a list: the certificate list with its
        /// password and delete pages, and the rename page after the user PIN.
        /// </summary>
        public static List<NavItem> PkiCertNavItems { get; } = [
            new NavItem(NavItem.Pages.PkiCertMain,         new DpiResourceString("Navigation_PkiCertMainHeader"), () => new PkiCertMainView(),   new DpiResourceString("Navigation_PkiCertMainHeader")),
            new NavItem(NavItem.Pages.AuthPkiCertPassword, new DpiResourceString("Navigation_PkiAddCertHeader"),  () => new PkiAddCertView(),    new DpiResourceString("Navigation_PkiCertMainHeader")),
            new NavItem(NavItem.Pages.PkiCertDelete,       new DpiResourceString("Delete"),                       () => new PkiCertDeleteView(), new DpiResourceString("Navigation_PkiCertMainHeader")),
            new NavItem(NavItem.Pages.PkiRename,           new DpiResourceString("Navigation_PkiRenameHeader"),   () => new PkiRenameTokenView(), new DpiResourceString("Navigation_PkiTitle"))
        ];

        /// <summary>
        /// Holds the same NavItem objects as the four PKI lists, so refreshing this list covers
        /// all of them.
        /// </summary>
        public static List<NavItem> PkiNavItems { get; } = [
            .. PkiInitializationNavItems,
            .. PkiManagementNavItems,
            .. PkiSettingsNavItems,
            .. PkiCertNavItems
        ];

        /// <summary>
        /// Calls UpdateContent on every item of each list so headers and titles are read again.
        /// Among the main items, only those MainNavItems holds at the time are covered, and the PKI
        /// items are reached through PkiNavItems.
        /// </summary>
        private void UpdateNavItemsContent()
        {
            foreach (var item in MainNavItems)
                item.UpdateContent();
            foreach (var item in AppNavItems)
                item.UpdateContent();
            foreach (var item in KeySlotNavItems)
                item.UpdateContent();
            foreach (var item in FingerprintNavItems)
                item.UpdateContent();
            foreach (var item in OtpNavItems)
                item.UpdateContent();
            foreach (var item in PkiNavItems)
                item.UpdateContent();
            foreach (var item in FactoryResetNavItems)
                item.UpdateContent();
        }

        /// <summary>
        /// Null when no main item is selected, so the comparison fails and the result is false.
        /// Example: with About selected it is true, and with KeySlot selected it is false.
        /// </summary>
        public bool IndependentMainPage => new[] { NavItem.Pages.Home, NavItem.Pages.PkiInitialization, NavItem.Pages.About }
            .Any(x => x == SelectedMainNavItem?.Page);

        /// <summary>
        /// OnFidoSelectedChanged runs before the page check, so IndependentMainPage is read against
        /// its outcome. Selecting FIDO always goes to Home. Deselecting it stays put only on Home,
        /// PkiInitialization or About, and then just refreshes the title.
        /// </summary>
        public bool IsFidoSelected
        {
            get => _isFidoSelected; set
            {
                _isFidoSelected = value;

                // The change is raised before OnFidoSelectedChanged runs, so bindings see the new
                // flag before the page check below.
                OnPropertyChanged(nameof(IsFidoSelected));

                OnFidoSelectedChanged();

                // Example: clearing the flag while About is shown gives IndependentMainPage true
                // and IsFidoSelected false, so only NavigationTitle is raised; setting it from any
                // page lands on Home.
                if (!IndependentMainPage || IsFidoSelected)
                    CurrentPage = NavItem.Pages.Home;
                else
                    OnPropertyChanged(nameof(NavigationTitle));
            }
        }

        /// <summary>
        /// Every set, even with an unchanged value, writes the setting, saves it, refreshes the PKI
        /// device count and returns to Home.
        /// </summary>
        public bool IsUserMode
        {
            get => _isUserMode;
            set
            {
                _isUserMode = value;
                // Kept in _settings as well as the field so SaveSettings stores the new mode
                // straight away.
                _settings.IsUserMode = value;
                SaveSettings();

                OnPropertyChanged(nameof(IsUserMode));
                OnPkiDeviceCountChange();
                CurrentPage = NavItem.Pages.Home;
            }
        }

        /// <summary>
        /// Falls back to the dispatcher of the calling thread when Application.Current is null.
        /// </summary>
        private static Dispatcher AppDispatcher
        {
            get => Application.Current?.Dispatcher ?? Dispatcher.CurrentDispatcher;
        }

        /// <summary>
        /// Maps a device type to its model number. Example: PocketKeyPlus2 and PocketKeyPlusBio
        /// both give 3, PocketKeyNFC gives 2, and every other type gives 0xff.
        /// </summary>
        private byte GetModelNo(DeviceType type) => type switch
        {
            DeviceType.PocketKeyNFC => 2,
            DeviceType.PocketKeyPlus2 => 3,
            DeviceType.PocketKeyPlusBio => 3,
            _ => 0xff
        };

        public RelayCommand<UsbEventArgs> UsbCommand { get; private set; }
        /// <summary>
        /// The flag is stored at once, but for true the notifications go through _busyTask with a
        /// 100 ms span. For false the pending work is cancelled and the notifications are raised
        /// directly, so bindings always see the last value set.
        /// </summary>
        public bool Busy
        {
            get => _busy; set
            {
                _busy = value;

                if (_busy)
                    _busyTask.Start(TimeSpan.FromMilliseconds(100), () =>
                    {
                        OnBusyChanged();
                        return Task.CompletedTask;
                    });
                else
                {
                    _busyTask.Cancel();
                    OnBusyChanged();
                }
            }
        }

        /// <summary>
        /// PkiEnabled, PkiModeSwitch and IsUserMode are raised together with Busy so every control
        /// bound to them reads its state again whenever Busy changes.
        /// </summary>
        private void OnBusyChanged()
        {
            OnPropertyChanged(nameof(Busy));
            OnPropertyChanged(nameof(PkiEnabled));
            OnPropertyChanged(nameof(PkiModeSwitch));
            OnPropertyChanged(nameof(IsUserMode));
        }

        /// <summary>
        /// A null target is stored as default(NavItem.Pages), so _targetPage never holds null after
        /// this call, and a missing lastPage copies the target. Example: (KeySlotMain, Home) stores
        /// KeySlotMain and Home; (KeySlotMain) stores KeySlotMain twice; (null) stores the default
        /// value twice.
        /// </summary>
        private void SetTargetPage(NavItem.Pages? targetPage, NavItem.Pages? lastPage = default)
        {
            _targetPage = targetPage ?? default(NavItem.Pages);
            _lastPage = !lastPage.HasValue ? _targetPage : lastPage.Value;
        }

        /// <summary>
        /// value.Page is read without a null check, so value must not be null. When the page
        /// differs, the change goes through CurrentPage; the field is stored and raised only when
        /// CurrentPage already equals the page.
        /// </summary>
        public NavItem SelectedMainNavItem
        {
            get => _selectedMainNavItem;
            set
            {
                if (CurrentPage != value.Page)
                    CurrentPage = value.Page;
                else
                {
                    _selectedMainNavItem = value;
                    OnPropertyChanged(nameof(SelectedMainNavItem));
                }
            }
        }

        /// <summary>
        /// Each flag tests for different pages, so at most one is true after a call, and a page
        /// that is not a PIN page clears all five.
        /// </summary>
        private void SetAuthen(NavItem.Pages page)
        {
            PinAuthen = (page == NavItem.Pages.AuthPocketKeyPin);
            OtpPinAuthen = (page == NavItem.Pages.AuthOtpPin);
            PkiSoPinAuthen = ((page == NavItem.Pages.AuthPkiSoPinInitToken && !IsBlankToken) || page == NavItem.Pages.AuthPkiSoPinUnblockUserPin);
            PkiUserPinAuthen = (page == NavItem.Pages.AuthPkiUserPinCert || page == NavItem.Pages.AuthPkiUserPinRename);
            PkiCertPasswordAuthen = (page == NavItem.Pages.AuthPkiCertPassword);
        }

        /// <summary>
        /// Pages with no case here, and PkiSettings, whose case does nothing, leave every PIN
        /// buffer as it is.
        /// </summary>
        private void ClearPins(NavItem.Pages page)
        {
            switch (page)
            {
                case NavItem.Pages.SetPocketKeyPin:
                case NavItem.Pages.ChangePocketKeyPin:
                case NavItem.Pages.AuthPocketKeyPin:
                    ClearPocketKeyPins();
                    break;
                case NavItem.Pages.ChangeOtpPin:
                case NavItem.Pages.AuthOtpPin:
                    ClearOtpPins();
                    break;
                // On the OTP factory reset page the admin key is cleared, not the OTP PINs.
                case NavItem.Pages.OtpReset:
                    ClearOtpAdminKey();
                    break;
                case NavItem.Pages.ChangePkiSoPin:
                case NavItem.Pages.ChangePkiUserPin:
                case NavItem.Pages.AuthPkiSoPinInitToken:
                case NavItem.Pages.AuthPkiSoPinUnblockUserPin:
                case NavItem.Pages.AuthPkiUserPinRename:
                case NavItem.Pages.AuthPkiUserPinCert:
                case NavItem.Pages.AuthPkiCertPassword:
                    ClearPkiPins();
                    break;
                case NavItem.Pages.PkiSettings:
                    break;
            }
        }

        /// <summary>
        /// Returns false for a null page or a page missing from MainNavItems, with no selection
        /// changed; otherwise it selects the item, clears the PKI and factory reset sub-selections,
        /// runs page-specific setup and returns true.
        /// </summary>
        private bool SetMainNavItem(NavItem.Pages? page)
        {
            if (!page.HasValue)
                return false;

            var item = MainNavItems.FirstOrDefault(x => x.Page == page);

            if (item != null)
            {
                SelectedMainNavItem = item;
                SelectedPkiNavItem = null;
                SelectedFactoryResetNavItem = null;

                switch (page)
                {
                    case NavItem.Pages.Home:
                        // Reaching Home resets both _targetPage and _lastPage to the default page
                        // before the device is refreshed.
                        SetTargetPage(null);

                        if (IsFidoSelected)
                        {
                            RunTask(() =>
                            {
                                UpdateDevice(SelectedDeviceItem);
                            });
                        }
                        break;
                    case NavItem.Pages.Application:
                        // Clearing the sub-selection takes the null path of the SelectedAppNavItem
                        // setter, which also sets Application as both target and last page.
                        SelectedAppNavItem = null;
                        UpdateApplicationOptions();
                        break;
                    case NavItem.Pages.KeySlot:
                    case NavItem.Pages.Fingerprint:
                        // SelectedMainNavItem is already set to KeySlot or Fingerprint at this
                        // point, and SetKeySlotNavItem and SetFingerprintNavItem check exactly
                        // that before accepting the AuthPocketKeyPin page.
                        RunTask(() =>
                        {
                            CurrentPage = NavItem.Pages.AuthPocketKeyPin;
                        });
                        break;
                    case NavItem.Pages.Otp:
                        RunTask(() =>
                        {
                            CurrentPage = NavItem.Pages.AuthOtpPin;
                        });
                        break;
                    case NavItem.Pages.AuthPkiUserPinCert:
                        // Marks the coming user PIN prompt as a login and sends a successful login
                        // on to PkiCertMain.
                        _pkiAuthenAction = PkiAuthenActions.Login;
                        SetTargetPage(NavItem.Pages.PkiCertMain, NavItem.Pages.Home);
                        break;
                }

                // Every main-page flag and list visibility is raised, whatever the page, since
                // choosing one main item changes the state of all the others.
                OnPropertyChanged(nameof(DeviceListVisibility));
                OnPropertyChanged(nameof(PkiTokenListVisibility));
                OnPropertyChanged(nameof(IsHomeSelected));
                OnPropertyChanged(nameof(IsApplicationSelected));
                OnPropertyChanged(nameof(IsKeySlotSelected));
                OnPropertyChanged(nameof(IsFingerprintSelected));
                OnPropertyChanged(nameof(IsOtpSelected));
                OnPropertyChanged(nameof(PkiInitializationVisibility));
                OnPropertyChanged(nameof(PkiUserChangeVisibility));
                OnPropertyChanged(nameof(PkiManagementVisibility));
                OnPropertyChanged(nameof(IsAboutSelected));

                // Runs after the switch, so it also replaces a last page set there: after the
                // AuthPkiUserPinCert case _targetPage is PkiCertMain and _lastPage is null.
                _lastPage = default;
                return true;
            }

            return false;
        }

        /// <summary>
        /// A null value, or a page equal to CurrentPage, is stored directly, and each such store
        /// sets Application as both target and last page before the app and factory reset
        /// visibilities are raised.
        /// </summary>
        public NavItem SelectedAppNavItem
        {
            get => _selectedAppNavItem;
            set
            {
                if (value != null && CurrentPage != value.Page)
                    CurrentPage = value.Page;
                else
                {
                    SetTargetPage(NavItem.Pages.Application);

                    _selectedAppNavItem = value;
                    OnPropertyChanged(nameof(SelectedAppNavItem));
                    OnAppNavItemChanged();
                }
            }
        }

        /// <summary>
        /// Also clears the factory reset selection; that null goes through the else path of its
        /// setter, which matches no case and leaves the target pages as they were.
        /// </summary>
        private bool SetAppNavItem(NavItem.Pages? page)
        {
            if (!page.HasValue)
                return false;

            var item = AppNavItems.FirstOrDefault(x => x.Page == page);

            if (item != null)
            {
                SelectedAppNavItem = item;
                SelectedFactoryResetNavItem = null;

                return true;
            }

            return false;
        }

        /// <summary>
        /// Calls OnFactoryResetNavItemChanged because the factory reset visibilities also depend on
        /// which app item is selected.
        /// </summary>
        private void OnAppNavItemChanged()
        {
            OnPropertyChanged(nameof(ApplicationListVisibility));
            OnPropertyChanged(nameof(ChangePocketKeyPinVisibility));
            OnPropertyChanged(nameof(ChangeOtpPinVisibility));
            OnFactoryResetNavItemChanged();
        }

        /// <summary>
        /// PocketKeyReset sets Home as target with FactoryReset as last page, and OtpReset sets
        /// FactoryReset for both; a null value matches no case and keeps the earlier target.
        /// </summary>
        public NavItem SelectedFactoryResetNavItem
        {
            get => _selectedFactoryResetNavItem;
            set
            {
                if (value != null && CurrentPage != value.Page)
                    CurrentPage = value.Page;
                else
                {
                    switch (value?.Page)
                    {
                        case NavItem.Pages.PocketKeyReset:
                            SetTargetPage(NavItem.Pages.Home, NavItem.Pages.FactoryReset);
                            break;
                        case NavItem.Pages.OtpReset:
                            SetTargetPage(NavItem.Pages.FactoryReset);
                            break;
                    }

                    _selectedFactoryResetNavItem = value;
                    OnPropertyChanged(nameof(SelectedFactoryResetNavItem));
                    OnFactoryResetNavItemChanged();
                }
            }
        }

        /// <summary>
        /// Returns false for a null page or a page missing from FactoryResetNavItems, and leaves
        /// the app selection as it was.
        /// </summary>
        private bool SetFactoryResetNavItem(NavItem.Pages? page)
        {
            if (!page.HasValue)
                return false;

            var item = FactoryResetNavItems.FirstOrDefault(x => x.Page == page);

            if (item != null)
            {
                SelectedFactoryResetNavItem = item;
                return true;
            }

            return false;
        }

        private void OnFactoryResetNavItemChanged()
        {
            OnPropertyChanged(nameof(FactoryResetListVisibility));
            OnPropertyChanged(nameof(PocketKeyResetVisibility));
            OnPropertyChanged(nameof(OtpResetVisibility));
        }

        /// <summary>
        /// Same pattern as the other sub-list setters: a different page goes through CurrentPage,
        /// while null or the current page is stored and raised.
        /// </summary>
        public NavItem SelectedKeySlotNavItem
        {
            get => _selectedKeySlotNavItem;
            set
            {
                if (value != null && CurrentPage != value.Page)
                    CurrentPage = value.Page;
                else
                {
                    _selectedKeySlotNavItem = value;
                    OnPropertyChanged(nameof(SelectedKeySlotNavItem));
                }
            }
        }

        /// <summary>
        /// A page found in the list is still refused unless KeySlot is the selected main page.
        /// SelectedMainNavItem is read without a null check, so a main item must be selected first.
        /// </summary>
        private bool SetKeySlotNavItem(NavItem.Pages? page)
        {
            if (!page.HasValue)
                return false;

            var item = KeySlotNavItems.FirstOrDefault(x => x.Page == page);

            if (item != null && SelectedMainNavItem.Page == NavItem.Pages.KeySlot)
            {
                SelectedKeySlotNavItem = item;

                switch (page)
                {
                    case NavItem.Pages.AuthPocketKeyPin:
                        // Example: KeySlot then AuthPocketKeyPin sets CredentialManagement,
                        // KeySlotMain as target and Home as last page, so a cancel can go back to
                        // Home.
                        _permission = Permission.CredentialManagement;
                        SetTargetPage(NavItem.Pages.KeySlotMain, NavItem.Pages.Home);
                        break;
                    // Delete continues to KeySlotMain for both target and last page. KeySlotMain
                    // itself matches no case and keeps the earlier target.
                    case NavItem.Pages.KeySlotDelete:
                        SetTargetPage(NavItem.Pages.KeySlotMain);
                        break;
                }

                OnKeySlotNavItemChanged();

                return true;
            }

            return false;
        }

        /// <summary>
        /// All three key slot visibilities are raised together because exactly one of the three
        /// pages is selected at a time.
        /// </summary>
        private void OnKeySlotNavItemChanged()
        {
            OnPropertyChanged(nameof(KeySlotAuthVisibility));
            OnPropertyChanged(nameof(KeySlotDeleteVisibility));
            OnPropertyChanged(nameof(KeySlotMainVisibility));
        }

        public NavItem SelectedFingerprintNavItem
        {
            get => _selectedFingerprintNavItem;
            set
            {
                if (value != null && CurrentPage != value.Page)
                    CurrentPage = value.Page;
                else
                {
                    _selectedFingerprintNavItem = value;
                    OnPropertyChanged(nameof(SelectedFingerprintNavItem));
                }
            }
        }

        private bool SetFingerprintNavItem(NavItem.Pages? page)
        {
            if (!page.HasValue)
                return false;

            var item = FingerprintNavItems.FirstOrDefault(x => x.Page == page);

            // Counterpart of the KeySlot check: AuthPocketKeyPin means BioEnrollment only while
            // Fingerprint is the main item. FingerprintAdd matches no case below and
            // keeps whatever target was set before.
            if (item != null && SelectedMainNavItem.Page == NavItem.Pages.Fingerprint)
            {
                SelectedFingerprintNavItem = item;

                switch (page)
                {
                    case NavItem.Pages.AuthPocketKeyPin:
                        _permission = Permission.BioEnrollment;
                        SetTargetPage(NavItem.Pages.FingerprintMain, NavItem.Pages.Home);
                        break;
                    // Unlike SetKeySlotNavItem, choosing the main list page itself also resets
                    // target and last page to FingerprintMain.
                    case NavItem.Pages.FingerprintMain:
                    case NavItem.Pages.FingerprintEdit:
                    case NavItem.Pages.FingerprintDelete:
                        SetTargetPage(NavItem.Pages.FingerprintMain);
                        break;
                }

                OnFingerprintNavItemChanged();

                return true;
            }

            return false;
        }

        /// <summary>
        /// All five fingerprint visibilities are raised together so the view shown follows the
        /// newly selected page.
        /// </summary>
        private void OnFingerprintNavItemChanged()
        {
            OnPropertyChanged(nameof(FingerprintAuthVisibility));
            OnPropertyChanged(nameof(FingerprintAddVisibility));
            OnPropertyChanged(nameof(FingerprintEditVisibility));
            OnPropertyChanged(nameof(FingerprintDeleteVisibility));
            OnPropertyChanged(nameof(FingerprintMainVisibility));
        }

        /// <summary>
        /// Same pattern as the other sub-list setters: a different page goes through CurrentPage,
        /// while null or the current page is stored and raised.
        /// </summary>
        public NavItem SelectedOtpNavItem
        {
            get => _selectedOtpNavItem;
            set
            {
                if (value != null && CurrentPage != value.Page)
                    CurrentPage = value.Page;
                else
                {
                    _selectedOtpNavItem = value;
                    OnPropertyChanged(nameof(SelectedOtpNavItem));
                }
            }
        }
    }
}
