/*
 * Holds the values read from one key for display. Every property has a private setter, so after
 * construction only Update changes them, by copying from a fresh reading through reflection.
 * Bindings then get a change notice for every property, so views that still hold this object show
 * the new values.
 */
using FidoKeyManager.Components;
using FidoKeyManager.Fido;

namespace FidoKeyManager.Models;

/// <summary>
/// One key as GetInfo read it. Update copies a newer reading in place, so bindings and the
/// selection keep the same object.
/// </summary>
public class DeviceItem : BaseClassPropertyChanged
{
    public DeviceType Model { get; private set; }
    public string DeviceName { get; private set; }
    public string DevicePath { get; private set; }
    public string FirmwareVersion { get; private set; }
    public string FirmwareThd89 { get; private set; }
    public string FirmwareThm36 { get; private set; }
    public string AAGUID { get; private set; }
    /// <summary>The versions the key reports, joined by ", ".</summary>
    public string Protocol { get; private set; }
    public bool PinPresent { get; private set; }
    public bool HasCredMgmt { get; private set; }
    public bool HasFingerprint { get; private set; }
    public bool CredMgmtPreview { get; private set; }
    public int PinRetries { get; private set; }
    public uint MinPinLength { get; private set; }
    public uint Cid { get; private set; }
    public PinProtocol PinProtocol { get; private set; }
    public bool HasOtp { get; private set; }
    public bool HasPki { get; private set; }
    public string SerialNumber { get; private set; }

    /// <summary>
    /// Fido2Pre is worked out again on each read; it depends on Protocol keeping the same ", "
    /// separator that Split uses here.
    /// </summary>
    public bool Fido2Pre => Ctap2.IsFido2Pre(Protocol.Split(", "));

    public DeviceItem(DeviceType model, string deviceName, string devicePath, string firmwareVersion, string firmwareThd89,
        string firmwareThm36, string aaguid, string protocol, bool pinPresent, bool hasCredMgmt, bool hasFingerprint,
        bool credMgmtPreview, int pinRetries, uint minPinLength, uint cid, PinProtocol pinProtocol, bool hasOtp, bool hasPki,
        string serialNumber)
    {
        Model = model;
        DeviceName = deviceName;
        DevicePath = devicePath;
        FirmwareVersion = firmwareVersion;
        FirmwareThd89 = firmwareThd89;
        FirmwareThm36 = firmwareThm36;
        AAGUID = aaguid;
        Protocol = protocol;
        PinPresent = pinPresent;
        HasCredMgmt = hasCredMgmt;
        HasFingerprint = hasFingerprint;
        CredMgmtPreview = credMgmtPreview;
        PinRetries = pinRetries;
        MinPinLength = minPinLength;
        Cid = cid;
        PinProtocol = pinProtocol;
        HasOtp = hasOtp;
        HasPki = hasPki;
        SerialNumber = serialNumber;
    }

    /// <summary>
    /// Copies every value of item into this one and tells the bindings that all of them changed.
    /// </summary>
    public DeviceItem Update(DeviceItem item)
    {
        foreach (var property in typeof(DeviceItem).GetProperties())
        {
            // CanWrite is true for a private setter too, so every stored value is copied; Fido2Pre
            // has no setter and is skipped here.
            if (property.CanWrite)
            {
                property.SetValue(this, property.GetValue(item));
            }

            // This is raised for every property, including Fido2Pre, so bindings read it again
            // from the new Protocol.
            OnPropertyChanged(property.Name);
        }

        // This returns the kept instance, not item, so a caller can replace its reference with the
        // object that bindings already use.
        return this;
    }
}
