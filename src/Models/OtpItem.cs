/*
 * A list row for one OTP slot. It exposes display strings read through its OtpSetting and keeps a
 * Password and IsChecked that raise change notices.
 */
using FidoKeyManager.Components;
using FidoKeyManager.Fido;

namespace FidoKeyManager.Models;

public class OtpItem : BaseClassPropertyChanged
{
    private string _password = "";
    private bool _isChecked;

    public int Slot { get; set; }

    public string Name => Setting.Name;

    /// <summary>
    /// Any type other than TOTP is shown as HOTP.
    /// </summary>
    public string Type => Setting.Type == OtpType.TOTP ? "TOTP" : "HOTP";

    public int NumDigits => Setting.NumDigits;

    /// <summary>
    /// Algorithms not listed here are shown as "Unknown".
    /// </summary>
    public string Algorithm => Setting.Algorithm switch
    {
        HashAlgorithm.SHA1 => "SHA-1",
        HashAlgorithm.SHA256 => "SHA-256",
        HashAlgorithm.SHA512 => "SHA-512",
        _ => "Unknown"
    };

    public string SecretCode => Setting.SecretCodeBaseX;

    public OtpSetting Setting { get; set; }

    public string Password
    {
        get => _password;
        set
        {
            _password = value;
            OnPropertyChanged("Password");
        }
    }

    public bool IsChecked
    {
        get => _isChecked;
        set
        {
            _isChecked = value;
            OnPropertyChanged("IsChecked");
        }
    }

    public OtpItem(int slot, OtpSetting setting)
    {
        Setting = setting;
        Slot = slot;
    }
}
