namespace FidoKeyManager.Models;

/// <summary>
/// The product model of a key, told from its AAGUID and firmware.
/// </summary>
public enum DeviceType
{
    Unknown,
    PocketKey,
    PocketKeyNFC,
    PocketKeyPlus,
    PocketKeyPlus2,
    PocketKeyPlusBio
}
