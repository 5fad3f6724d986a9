/*
 * Editable settings for one OTP slot, defaulting to TOTP, 6 digits, a period of 30 and an empty
 * secret. Only Name raises a change notice.
 */
using FidoKeyManager.Components;
using FidoKeyManager.Fido;

namespace FidoKeyManager.Models;

public class OtpSetting : BaseClassPropertyChanged
{
    public HashAlgorithm Algorithm { get; set; }

    private string _name = "";

    public string Name
    {
        get => _name;
        set
        {
            _name = value;
            OnPropertyChanged("Name");
        }
    }

    public OtpType Type { get; set; } = OtpType.TOTP;

    public int NumDigits { get; set; } = 6;

    public int TimePeriod { get; set; } = 30;

    public string SecretCodeBaseX { get; set; } = "";
}
