/*
 * Holds the persisted user preferences for default token name, default PINs and retry count, and
 * mirrors them into bindable Pki* properties so that edits stay pending until saved. LoadSettings
 * starts from the Settings defaults and overrides each value with what Config returns;
 * SettingsInit then copies the result into the bindable properties. Each settings page's Save and
 * Cancel commands share one handler, which either writes the bindable values back and persists all
 * keys, or reverts the bindable values to the saved ones. The file also drives the
 * reinsert-then-factory-reset flow (select, then reset, over RunDevice) and exposes the
 * touch-prompt and message-box state the views bind to.
 */
using System;
using Windows.Win32.Foundation;
using FidoKeyManager.Components;
using FidoKeyManager.Fido;
using FidoKeyManager.Properties;

namespace FidoKeyManager.ViewModels;

/// <summary>
/// Parameterless constructor values act as fallbacks: LoadSettings builds a fresh instance first,
/// so any key that is missing or fails to parse keeps the value set here.
/// </summary>
public struct Settings
{
    public bool IsUserMode;
    public bool AppendSerialNumber;
    public uint MaxRetryCount;
    public bool UseDefaultTokenName;
    public bool UseDefaultSoPin;
    public bool UseDefaultUserPin;

    public string DefaultTokenName;
    public string DefaultSoPin;
    public string DefaultUserPin;

    public Settings()
    {
        IsUserMode = false;
        AppendSerialNumber = true;
        MaxRetryCount = 8u;
        UseDefaultTokenName = true;
        UseDefaultSoPin = true;
        UseDefaultUserPin = true;
        DefaultTokenName = "";
        DefaultSoPin = "";
        DefaultUserPin = "";
    }
}

public partial class MainViewModel : BaseClassPropertyChanged
{
    /// <summary>
    /// Leaves the settings area through ToLastPage without touching _settings or the bindable
    /// values.
    /// </summary>
    public RelayCommand<object> PkiSettingsCancelButtonCommand
    {
        get
        {
            return _pkiSettingsCancelButtonCommand ??= new RelayCommand<object>(_ => { ToLastPage(); });
        }
    }

    /// <summary>
    /// Shared by Save and Cancel: the string "Save" copies the bindable values into _settings and
    /// persists them, any other string reverts the bindable values to the last saved ones, and a
    /// non-string parameter returns before navigating at all.
    /// </summary>
    private void PkiSettingsLabelHandler(object param)
    {
        if (param is not string p)
        {
            return;
        }

        switch (p)
        {
            case "Save":
                _settings.UseDefaultTokenName = PkiUseDefaultTokenName;
                _settings.AppendSerialNumber = PkiAppendSerialNumber;
                // Reads the backing field rather than the PkiDefaultTokenName property.
                _settings.DefaultTokenName = _pkiDefaultTokenName;
                SaveSettings();
                break;
            default:
                PkiUseDefaultTokenName = _settings.UseDefaultTokenName;
                PkiAppendSerialNumber = _settings.AppendSerialNumber;
                PkiDefaultTokenName = _settings.DefaultTokenName;
                break;
        }

        ToTargetPage();
    }

    public RelayCommand<object> PkiSettingsLabelSaveButtonCommand
    {
        get
        {
            // Can execute only while the default token name is non-empty, so an empty name can
            // never be saved through this command.
            return _pkiSettingsLabelSaveButtonCommand ??= new RelayCommand<object>(PkiSettingsLabelHandler, _ => PkiDefaultTokenName.Length > 0);
        }
    }

    public RelayCommand<object> PkiSettingsLabelCancelButtonCommand
    {
        get
        {
            return _pkiSettingsLabelCancelButtonCommand ??= new RelayCommand<object>(PkiSettingsLabelHandler);
        }
    }

    public RelayCommand<object> PkiSettingsLabelRestoreDefaultButtonCommand
    {
        get
        {
            // Only changes the bindable flags; nothing reaches _settings or Config until the Save
            // command runs.
            return _pkiSettingsLabelRestoreDefaultButtonCommand ??= new RelayCommand<object>(_ =>
            {
                PkiUseDefaultTokenName = true;
                PkiAppendSerialNumber = true;
            });
        }
    }

    private void PkiSettingsSoPinHandler(object param)
    {
        if (param is not string p)
        {
            return;
        }

        switch (p)
        {
            case "Save":
                _settings.UseDefaultSoPin = PkiUseDefaultSoPin;
                _settings.DefaultSoPin = _pkiDefaultSoPin;
                SaveSettings();
                break;
            default:
                PkiUseDefaultSoPin = _settings.UseDefaultSoPin;
                PkiDefaultSoPin = _settings.DefaultSoPin;
                break;
        }

        ToTargetPage();
    }

    public RelayCommand<object> PkiSettingsSoPinSaveButtonCommand
    {
        get
        {
            // Enabled only when the default SO PIN is at least _minDefaultTokenPinLen characters
            // long.
            return _pkiSettingsSoPinSaveButtonCommand ??=
                new RelayCommand<object>(PkiSettingsSoPinHandler, _ => PkiDefaultSoPin.Length >= _minDefaultTokenPinLen);
        }
    }

    public RelayCommand<object> PkiSettingsSoPinCancelButtonCommand
    {
        get
        {
            // Passing anything other than "Save" makes the shared handler discard pending SO PIN
            // edits.
            return _pkiSettingsSoPinCancelButtonCommand ??= new RelayCommand<object>(PkiSettingsSoPinHandler);
        }
    }

    public RelayCommand<object> PkiSettingsSoPinRestoreDefaultButtonCommand
    {
        get
        {
            return _pkiSettingsSoPinRestoreDefaultButtonCommand ??= new RelayCommand<object>(_ => { PkiUseDefaultSoPin = true; });
        }
    }

    private void PkiSettingsUserPinHandler(object param)
    {
        if (param is not string p)
        {
            return;
        }

        switch (p)
        {
            case "Save":
                _settings.UseDefaultUserPin = PkiUseDefaultUserPin;
                _settings.MaxRetryCount = PkiMaxRetryCount;
                _settings.DefaultUserPin = _pkiDefaultUserPin;
                SaveSettings();
                break;
            default:
                PkiUseDefaultUserPin = _settings.UseDefaultUserPin;
                PkiMaxRetryCount = _settings.MaxRetryCount;
                PkiDefaultUserPin = _settings.DefaultUserPin;
                break;
        }

        ToTargetPage();
    }

    public RelayCommand<object> PkiSettingsUserPinSaveButtonCommand
    {
        get
        {
            return _pkiSettingsUserPinSaveButtonCommand ??=
                new RelayCommand<object>(PkiSettingsUserPinHandler, _ => PkiDefaultUserPin.Length >= _minDefaultTokenPinLen);
        }
    }

    public RelayCommand<object> PkiSettingsUserPinCancelButtonCommand
    {
        get
        {
            return _pkiSettingsUserPinCancelButtonCommand ??= new RelayCommand<object>(PkiSettingsUserPinHandler);
        }
    }

    public RelayCommand<object> PkiRetryCountButtonCommand
    {
        get
        {
            // The parameter is a signed step as text; it is added to the current count and the sum
            // is kept only if it stays within 1 to 50.
            return _pkiRetryCountButtonCommand ??= new RelayCommand<object>(param =>
            {
                if (param is string s && int.TryParse(s, out var v))
                {
                    // A negative step becomes a large uint, and with unchecked arithmetic the
                    // addition wraps back down: 8 + (uint)(-1) gives 7, while 1 + (uint)(-1) gives
                    // 0, which the range check rejects.
                    var count = PkiMaxRetryCount + (uint)v;
                    switch (count)
                    {
                        case > 0 and <= 50:
                            PkiMaxRetryCount = count;
                            break;
                    }
                }
            });
        }
    }

    public RelayCommand<object> PkiSettingsUserRestoreDefaultButtonCommand
    {
        get
        {
            return _pkiSettingsUserRestoreDefaultButtonCommand ??= new RelayCommand<object>(_ =>
            {
                // Resets the retry count to _maxDefaultTokenPinRetry rather than to the Settings
                // constructor value; like the other restore commands, it stays unsaved until Save
                // runs.
                PkiMaxRetryCount = _maxDefaultTokenPinRetry;
                PkiUseDefaultUserPin = true;
            });
        }
    }

    /// <summary>
    /// Passing "" ends the wait. Every call clears the NFC tap counter and refreshes both bound
    /// reinsert properties.
    /// </summary>
    private void SetReinsertDevicePath(string devicePath)
    {
        _waitReinsertDevicePath = devicePath;
        _tapCount = 0;
        OnPropertyChanged("ReinsertString");
        OnPropertyChanged("WaitReinsertVisibility");
    }

    /// <summary>
    /// Sets the two-touch prompt and switches page before the blocking select call, so the prompt
    /// is already shown while the authenticator waits for touches.
    /// </summary>
    private WIN32_ERROR SelectDevice(string devicePath)
    {
        return RunDevice(() =>
        {
            SetTouchPrompt(TouchPrompt.TouchTwice);
            ToTargetPage();
            return _ctap2.AuthenticatorSelectDevice();
        }, devicePath);
    }

    /// <summary>
    /// Same pattern as SelectDevice, but with the single-touch prompt before the CTAP reset call.
    /// </summary>
    private WIN32_ERROR ResetDevice(string devicePath)
    {
        return RunDevice(() =>
        {
            SetTouchPrompt(TouchPrompt.TouchOnce);
            ToTargetPage();
            return _ctap2.AuthenticatorReset();
        }, devicePath);
    }

    /// <summary>
    /// Returns false when no reinsert is awaited or the arriving path is not the awaited one.
    /// Otherwise it runs the factory reset and returns true on success or when an NFC tap is only
    /// counted.
    /// </summary>
    private bool CheckReinsertDevice(string devicePath)
    {
        if (!ReinsertNeeded || !Utils.IsDevicePathEqual(devicePath, _waitReinsertDevicePath))
        {
            return false;
        }

        WIN32_ERROR ec;
        if (Utils.GetDeviceType(devicePath) == Utils.Type.Nfc)
        {
            // NFC trace: first arrival with _tapCount 0 raises it to 1 and returns true without
            // resetting; the second arrival clears the wait (which also zeroes the counter) and
            // goes straight to reset without a select step.
            if (_tapCount < 1) // touch twice
            {
                _tapCount++;
                return true;
            }

            SetReinsertDevicePath("");
            ec = WIN32_ERROR.NO_ERROR;
        }
        else
        {
            // USB path: clearing the wait and initialising run inside RunDevice, and the select
            // step (two touches) runs only if initialisation succeeded.
            ec = RunDevice(() =>
            {
                SetReinsertDevicePath("");
                return InitDevice();
            }, devicePath);

            if (ec == WIN32_ERROR.NO_ERROR)
            {
                ec = SelectDevice(devicePath);
            }
        }

        if (ec == WIN32_ERROR.NO_ERROR)
        {
            // Reset runs only when every earlier step returned NO_ERROR; a failure skips it and
            // goes to the failure message.
            ec = ResetDevice(devicePath);
        }

        switch (ec)
        {
            case WIN32_ERROR.NO_ERROR:
                AddDevice(devicePath);
                SelectDeviceByPath(devicePath);
                MessageBox(Resources.FactoryReset, Resources.ResetDeviceIsSuccessful, null, null, true, true, null);
                break;
            // Aborted or access-denied results return false without showing any message.
            case WIN32_ERROR.ERROR_OPERATION_ABORTED:
            case WIN32_ERROR.ERROR_ACCESS_DENIED:
                return false;
            default:
                // Any other error shows the failure message. The wait has already been cleared, so
                // a new reinsert is needed before another attempt.
                MessageBox(Resources.FactoryReset, Resources.ResetDeviceIsFailed, null, null, true, false, null);
                return false;
        }

        return true;
    }

    /// <summary>
    /// An empty path means no device is awaited; SetReinsertDevicePath("") is how every branch ends
    /// the wait.
    /// </summary>
    public bool ReinsertNeeded => _waitReinsertDevicePath != "";

    public bool WaitReinsertVisibility => ReinsertNeeded;

    /// <summary>
    /// Shows the reinsert text only for an awaited USB device; an awaited NFC device, and the state
    /// with no wait, both produce the tap-twice text.
    /// </summary>
    public string ReinsertString => ReinsertNeeded && Utils.GetDeviceType(_waitReinsertDevicePath) == Utils.Type.Usb ? Resources.PleaseReinsertThePocketKey : Resources.TapYourPocketKeyTwiceOnYourReader;

    public RelayCommand<object> ReinsertCancelButtonCommand
    {
        get
        {
            return _reinsertCancelButtonCommand ??= new RelayCommand<object>(_ => { SetReinsertDevicePath(""); });
        }
    }

    /// <summary>
    /// Must run before the settings pages are used, because the Cancel handlers revert the bindable
    /// values from _settings.
    /// </summary>
    private void SettingsInit()
    {
        LoadSettings();
        IsUserMode = _settings.IsUserMode;
        PkiAppendSerialNumber = _settings.AppendSerialNumber;
        PkiMaxRetryCount = _settings.MaxRetryCount;
        PkiUseDefaultTokenName = _settings.UseDefaultTokenName;
        PkiUseDefaultSoPin = _settings.UseDefaultSoPin;
        PkiUseDefaultUserPin = _settings.UseDefaultUserPin;
        PkiDefaultTokenName = _settings.DefaultTokenName;
        PkiDefaultSoPin = _settings.DefaultSoPin;
        PkiDefaultUserPin = _settings.DefaultUserPin;
    }

    private void LoadSettings()
    {
        // Starting from a new instance makes the constructor values the fallback for every boolean
        // and numeric key that fails TryParse.
        _settings = new Settings();
        if (bool.TryParse(Config.Load("IsUserMode"), out var isUserMode))
        {
            _settings.IsUserMode = isUserMode;
        }

        if (bool.TryParse(Config.Load("AppendSerialNumber"), out var appendSerialNumber))
        {
            _settings.AppendSerialNumber = appendSerialNumber;
        }

        if (uint.TryParse(Config.Load("MaxRetryCount"), out var maxRetryCount))
        {
            _settings.MaxRetryCount = maxRetryCount;
        }

        if (bool.TryParse(Config.Load("UseDefaultTokenName"), out var useDefaultTokenName))
        {
            _settings.UseDefaultTokenName = useDefaultTokenName;
        }

        if (bool.TryParse(Config.Load("UseDefaultSoPin"), out var useDefaultSoPin))
        {
            _settings.UseDefaultSoPin = useDefaultSoPin;
        }

        if (bool.TryParse(Config.Load("UseDefaultUserPin"), out var useDefaultUserPin))
        {
            _settings.UseDefaultUserPin = useDefaultUserPin;
        }

        // The three strings are taken as Config returns them, with no parsing or fallback to the
        // constructor's empty strings.
        _settings.DefaultTokenName = Config.Load("DefaultTokenName");
        _settings.DefaultSoPin = Config.Load("DefaultSoPin");
        _settings.DefaultUserPin = Config.Load("DefaultUserPin");
    }

    /// <summary>
    /// Writes every key on each save, even when only one page changed. bool.ToString yields
    /// "True"/"False", which bool.TryParse in LoadSettings reads back.
    /// </summary>
    private void SaveSettings()
    {
        Config.Save("IsUserMode", _settings.IsUserMode.ToString());
        Config.Save("AppendSerialNumber", _settings.AppendSerialNumber.ToString());
        Config.Save("MaxRetryCount", _settings.MaxRetryCount.ToString());
        Config.Save("UseDefaultTokenName", _settings.UseDefaultTokenName.ToString());
        Config.Save("UseDefaultSoPin", _settings.UseDefaultSoPin.ToString());
        Config.Save("UseDefaultUserPin", _settings.UseDefaultUserPin.ToString());
        Config.Save("DefaultTokenName", _settings.DefaultTokenName);
        Config.Save("DefaultSoPin", _settings.DefaultSoPin);
        Config.Save("DefaultUserPin", _settings.DefaultUserPin);
    }

    /// <summary>
    /// Bindable state for a dialog: each setter raises its own change notification.
    /// </summary>
    public class MessageBoxInfo : BaseClassPropertyChanged
    {
        private string _title = string.Empty;

        public string Title
        {
            get => _title;
            set
            {
                _title = value;
                OnPropertyChanged("Title");
            }
        }

        private string _message = string.Empty;

        public string Message
        {
            get => _message;
            set
            {
                _message = value;
                OnPropertyChanged("Message");
            }
        }

        private bool _result;

        public bool Result
        {
            get => _result;
            set
            {
                _result = value;
                OnPropertyChanged("Result");
            }
        }

        private string _ok = string.Empty;

        public string Ok
        {
            get => _ok;
            set
            {
                _ok = value;
                OnPropertyChanged("Ok");
            }
        }

        /// <summary>
        /// A null Cancel hides the cancel button; the Cancel setter also notifies HasCancelButton
        /// so the view refreshes both.
        /// </summary>
        public bool HasCancelButton => Cancel != null;

        private string _cancel;

        public string Cancel
        {
            get
            {
                return _cancel;
            }
            set
            {
                _cancel = value;
                OnPropertyChanged("Cancel");
                OnPropertyChanged("HasCancelButton");
            }
        }

        /// <summary>
        /// Plain field with no change notification; setting it does not update the view.
        /// </summary>
        public Action<bool> Callback;
    }

    public enum TouchPrompt
    {
        /// <summary>
        /// Chooses which touch text TouchPromptText returns: TouchTwice for select, TouchOnce for
        /// reset.
        /// </summary>
        TouchOnce = 0,
        TouchTwice = 1
    }

    public enum PkiAuthenActions
    {
        None = 0,
        InitToken = 1,
        InitBlankToken = 2,
        UnblockUserPin = 3,
        Login = 4,
        ChangePin = 5
    }

    public struct PkiAtrStruct
    {
        public byte[] atr;
        public byte[] atrMask;
    }

    public class DeviceProperties
    {
        public string Id = "";
        public string Name = "";
        public string PkiMinVersion = "";
        public string OtpMinVersion = "";

        public string[] AdditionalFeatures = [];

        /// <summary>
        /// True when VersionUtils.CompareVersions.Compare returns zero or a positive value for the
        /// given version against PkiMinVersion.
        /// </summary>
        public bool HasPki(string version)
        {
            return VersionUtils.CompareVersions.Compare(version, PkiMinVersion) >= 0;
        }

        /// <summary>
        /// Same comparison as HasPki, made against OtpMinVersion.
        /// </summary>
        public bool HasOtp(string version)
        {
            return VersionUtils.CompareVersions.Compare(version, OtpMinVersion) >= 0;
        }
    }

    public RelayCommand<object> TouchCancelButtonCommand
    {
        get
        {
            return _touchCancelButtonCommand ??= new RelayCommand<object>(_ =>
            {
                // Sends a cancel command through _ctap2, which can end a pending touch wait.
                _ctap2.SendCmdCancel();
            });
        }
    }

    /// <summary>
    /// Raises TouchPromptText so the bound text follows the new prompt kind.
    /// </summary>
    private void SetTouchPrompt(TouchPrompt touchPrompt)
    {
        _touchPrompt = touchPrompt;
        OnPropertyChanged("TouchPromptText");
    }

    public bool WaitUserTouch
    {
        get => _waitUserTouch;
        set
        {
            _waitUserTouch = value;
            OnPropertyChanged("WaitUserTouch");
        }
    }

    public string TouchPromptText => _touchPrompt == TouchPrompt.TouchTwice ? Resources.TouchYourPocketKeyTwiceWithin10Seconds : Resources.TouchYourPocketKey;

    /// <summary>
    /// Routes through the WaitUserTouch setter so the bound view gets a change notification.
    /// </summary>
    public void WaitUserTouchAction(bool waitUserTouch)
    {
        WaitUserTouch = waitUserTouch;
    }
}
