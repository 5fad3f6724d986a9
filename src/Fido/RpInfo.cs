/*
 * Relying-party id, name and id hash, initialised to empty strings and an empty array so a new
 * instance holds no nulls.
 */
using System;

namespace FidoKeyManager.Fido;

public class RpInfo
{
    public string id;
    public string name;
    public byte[] idHash;

    public RpInfo()
    {
        id = string.Empty;
        name = string.Empty;
        idHash = Array.Empty<byte>();
    }
}
