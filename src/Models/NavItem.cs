using System;
using FidoKeyManager.Components;

namespace FidoKeyManager.Models;

public class NavItem : BaseClassPropertyChanged
{
    /// <summary>
    /// Called on every read of Content, not once, so the text can change later; call UpdateContent
    /// afterwards so bindings read it again.
    /// </summary>
    public required Func<string> SetContent;

    public string Content => SetContent.Invoke();

    public void UpdateContent()
    {
        OnPropertyChanged("Content");
    }

    public required string IconKind { get; set; }

    public bool IsVisible
    {
        get => _isVisible;
        set
        {
            _isVisible = value;
            OnPropertyChanged("IsVisible");
        }
    }

    /// <summary>
    /// Items are visible unless hidden explicitly.
    /// </summary>
    private bool _isVisible = true;

    public bool UsePng { get; set; }

    public required Pages Page { get; set; }

    public enum Pages
    {
        Home,
        Application,

        KeySlot,
        Fingerprint,
        Otp,
        Pki,

        About,
        FactoryReset,

        PocketKeyReset,
        OtpReset,

        SetPocketKeyPin,
        ChangePocketKeyPin,
        ChangeOtpPin,
        ChangePkiSoPin,
        ChangePkiUserPin,

        AuthPocketKeyPin,
        AuthOtpPin,
        AuthPkiSoPinInitToken,
        AuthPkiSoPinUnblockUserPin,

        PkiSettings,
        AuthPkiUserPinRename,
        AuthPkiUserPinCert,
        KeySlotMain,
        KeySlotDelete,

        FingerprintMain,
        FingerprintAdd,
        FingerprintEdit,
        FingerprintDelete,

        OtpMain,
        OtpAdd,
        OtpEdit,
        OtpDelete,

        PkiInitialization,
        PkiCertMain,
        PkiManagement,
        PkiRename,
        PkiCertDelete,

        PkiSettingsLabel,
        PkiSettingsSoPin,
        PkiSettingsUserPin,

        AuthPkiCertPassword
    }
}
