/*
 * A navigation entry that ties a page to its header text, icon key, title and lazily built view.
 * It raises change notices for Content and IsVisible, so bound controls can refresh when they
 * change.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using FidoKeyManager.Components;

namespace FidoKeyManager.Models;

public class NavItem : BaseClassPropertyChanged
{
    private readonly Func<object> _createView;
    private object? _view;

    /// <summary>
    /// The header and title are resource keys read on every use, so both follow the language.
    /// </summary>
    [SetsRequiredMembers]
    public NavItem(Pages page, DpiResourceString header, Func<object> createView, DpiResourceString title)
    {
        Page = page;
        GetContent = () => header.Value;
        // The icon key is the enum member's name, so renaming a Pages member also changes which
        // icon is looked up.
        IconKind = page.ToString();
        _createView = createView;
        Title = title;
    }

    public DpiResourceString Title { get; }

    /// <summary>
    /// The page's view, made on first use and kept, so the page keeps its state.
    /// </summary>
    public object View => _view ??= _createView();

    /// <summary>
    /// Content calls this delegate on every read and caches nothing. The constructor points it at
    /// the header resource.
    /// </summary>
    public required Func<string> GetContent;

    public string Content => GetContent.Invoke();

    /// <summary>
    /// Content has no setter, so this is the only way to make bound controls re-read it, for
    /// example after the header's value changes.
    /// </summary>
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

    private bool _isVisible = true;

    public bool UsePng { get; set; }

    public required Pages Page { get; set; }

    /// <summary>
    /// Members are referenced by name through IconKind, so renaming one affects both navigation and
    /// icon lookup.
    /// </summary>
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
