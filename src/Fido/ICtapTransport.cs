using System.Runtime.CompilerServices;
using Windows.Win32.Foundation;

[assembly: InternalsVisibleTo("FidoKeyManager.Tests")]

namespace FidoKeyManager.Fido;

/// <summary>
/// The link Ctap2 talks through: HidHelper (CTAPHID) or PcscHelper (NFCCTAP). cmd is a CTAPHID
/// command. A CBOR answer starts with the CTAP status byte; a MSG answer ends with the APDU status word.
/// </summary>
internal interface ICtapTransport
{
    WIN32_ERROR Send(uint cid, byte cmd, byte[] data, out byte[] response);
}

internal static class CtapHid
{
    public const byte Msg = 0x03;
    public const byte Init = 0x06;
    public const byte Wink = 0x08;
    public const byte Cbor = 0x10;
    public const byte Cancel = 0x11;
    public const byte KeepAlive = 0x3B;
    public const byte Error = 0x3F;

    public const uint BroadcastCid = 0xFFFFFFFF;
    public const byte KeepAliveUpNeeded = 0x02;
}
