using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Windows.Win32.Foundation;

namespace FidoKeyManager.Fido;

/// <summary>
/// FIDO keys on a PC/SC reader (NFCCTAP, CTAP 2.1 section 11.3) through winscard.dll: one context
/// per helper, one card connection at a time. A CTAP request goes as NFCCTAP_MSG with command
/// chaining; 61xx answers are collected with GET RESPONSE, and while the key answers 9100 the helper
/// polls with NFCCTAP_GETRESPONSE, turning waitUserTouch on when the key asks for user presence.
/// </summary>
public class PcscHelper : ICtapTransport, IDisposable
{
    private static readonly byte[] FidoAid = { 0xA0, 0x00, 0x00, 0x06, 0x47, 0x2F, 0x00, 0x01 };
    private const byte NfcCtapCla = 0x80;
    private const byte NfcCtapMsg = 0x10;
    private const byte NfcCtapGetResponse = 0x11;
    private const byte NfcCtapMsgGetResponseSupported = 0x80;
    private const int SwOk = 0x9000;
    private const int SwKeepAlive = 0x9100;
    private const int KeepAlivePollMs = 100;
    private const int ErrorRetryDelayMs = 200;

    private const uint SCARD_SCOPE_USER = 0;
    private const uint SCARD_SHARE_SHARED = 2;
    private const uint SCARD_PROTOCOL_T0 = 1;
    private const uint SCARD_PROTOCOL_T1 = 2;
    private const uint SCARD_STATE_UNAWARE = 0;
    private const uint SCARD_STATE_CHANGED = 0x0002;
    private const uint SCARD_STATE_EMPTY = 0x0010;
    private const uint SCARD_STATE_PRESENT = 0x0020;
    private const uint SCARD_E_CANCELLED = 0x80100002;
    internal const uint SCARD_E_TIMEOUT = 0x8010000A;
    private const uint SCARD_E_NO_READERS_AVAILABLE = 0x8010002E;
    private const uint INFINITE = 0xFFFFFFFF;
    private const string PnpNotification = @"\\?PnP?\Notification";

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct SCARD_READERSTATE
    {
        public string szReader;
        public IntPtr pvUserData;
        public uint dwCurrentState;
        public uint dwEventState;
        public uint cbAtr;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 36)]
        public byte[] rgbAtr;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct SCARD_IO_REQUEST
    {
        public uint dwProtocol;
        public uint cbPciLength;
    }

    [DllImport("winscard.dll")]
    private static extern uint SCardEstablishContext(uint dwScope, IntPtr pvReserved1, IntPtr pvReserved2, out IntPtr phContext);

    [DllImport("winscard.dll")]
    private static extern uint SCardReleaseContext(IntPtr hContext);

    [DllImport("winscard.dll", CharSet = CharSet.Unicode, EntryPoint = "SCardListReadersW")]
    private static extern uint SCardListReaders(IntPtr hContext, string? mszGroups, char[]? mszReaders, ref uint pcchReaders);

    [DllImport("winscard.dll", CharSet = CharSet.Unicode, EntryPoint = "SCardConnectW")]
    private static extern uint SCardConnect(IntPtr hContext, string szReader, uint dwShareMode, uint dwPreferredProtocols, out IntPtr phCard, out uint pdwActiveProtocol);

    [DllImport("winscard.dll")]
    private static extern uint SCardDisconnect(IntPtr hCard, uint dwDisposition);

    [DllImport("winscard.dll")]
    private static extern uint SCardTransmit(IntPtr hCard, ref SCARD_IO_REQUEST pioSendPci, byte[] pbSendBuffer, uint cbSendLength, IntPtr pioRecvPci, byte[] pbRecvBuffer, ref uint pcbRecvLength);

    [DllImport("winscard.dll", CharSet = CharSet.Unicode, EntryPoint = "SCardGetStatusChangeW")]
    private static extern uint SCardGetStatusChange(IntPtr hContext, uint dwTimeout, [In, Out] SCARD_READERSTATE[] rgReaderStates, uint cReaders);

    [DllImport("winscard.dll")]
    private static extern uint SCardCancel(IntPtr hContext);

    private readonly Action<bool>? _waitUserTouch;
    private IntPtr _context;
    private IntPtr _card;
    private uint _protocol;
    private volatile bool _cancelled;

    public PcscHelper(Action<bool>? waitUserTouch)
    {
        _waitUserTouch = waitUserTouch;
        try
        {
            if (SCardEstablishContext(SCARD_SCOPE_USER, IntPtr.Zero, IntPtr.Zero, out _context) != 0)
            {
                _context = IntPtr.Zero;
            }
        }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException)
        {
            _context = IntPtr.Zero;
        }
    }

    internal bool HasContext => _context != IntPtr.Zero;

    /// <summary>
    /// Connects to the card on the reader; 0 when connected, else the PC/SC error code.
    /// </summary>
    public int ConnectApdu(string pcscName)
    {
        if (!HasContext)
        {
            return unchecked((int)SCARD_E_NO_READERS_AVAILABLE);
        }

        Disconnect(0);
        var rc = SCardConnect(_context, pcscName, SCARD_SHARE_SHARED, SCARD_PROTOCOL_T0 | SCARD_PROTOCOL_T1, out _card, out _protocol);
        if (rc != 0)
        {
            _card = IntPtr.Zero;
        }

        return unchecked((int)rc);
    }

    public void Disconnect(uint disposition)
    {
        if (_card != IntPtr.Zero)
        {
            SCardDisconnect(_card, disposition);
            _card = IntPtr.Zero;
        }
    }

    /// <summary>
    /// Selects the FIDO applet.
    /// </summary>
    public WIN32_ERROR SendCmdSelect()
    {
        var err = Transmit([0x00, 0xA4, 0x04, 0x00, (byte)FidoAid.Length, .. FidoAid, 0x00], out var response);
        return err != WIN32_ERROR.NO_ERROR ? err : StatusWord(response) == SwOk ? WIN32_ERROR.NO_ERROR : WIN32_ERROR.ERROR_GEN_FAILURE;
    }

    /// <summary>
    /// Leaves the FIDO applet by selecting the card's default application (SELECT with no AID).
    /// </summary>
    public WIN32_ERROR SendCmdDeselect()
    {
        return Transmit([0x00, 0xA4, 0x04, 0x00, 0x00], out _);
    }

    /// <summary>
    /// The ATR of the card on the reader, or an empty array when there is none.
    /// </summary>
    public byte[] GetAtr(string readerName)
    {
        var states = NewState(readerName, SCARD_STATE_UNAWARE);
        if (!HasContext || SCardGetStatusChange(_context, 0, states, 1) != 0 || (states[0].dwEventState & SCARD_STATE_PRESENT) == 0)
        {
            return Array.Empty<byte>();
        }

        return states[0].rgbAtr[..(int)Math.Min(states[0].cbAtr, 36)];
    }

    /// <summary>
    /// Waits until a card is on the reader; timeout in ms, -1 for no limit. 0 when present, else
    /// the PC/SC error (SCARD_E_CANCELLED after Cancel, SCARD_E_TIMEOUT).
    /// </summary>
    public int WaitForCardPresent(string readerName, int timeout)
    {
        return WaitForState(readerName, timeout, SCARD_STATE_PRESENT);
    }

    public int WaitForCardAbsent(string readerName, int timeout)
    {
        return WaitForState(readerName, timeout, SCARD_STATE_EMPTY);
    }

    /// <summary>
    /// Ends a wait for a card or a reader and the keep-alive polling of a CTAP request.
    /// </summary>
    public void Cancel()
    {
        _cancelled = true;
        if (HasContext)
        {
            SCardCancel(_context);
        }
    }

    public void Dispose()
    {
        Disconnect(0);
        if (HasContext)
        {
            SCardReleaseContext(_context);
            _context = IntPtr.Zero;
        }
    }

    internal List<string> ListReaders()
    {
        uint length = 0;
        if (!HasContext || SCardListReaders(_context, null, null, ref length) != 0 || length == 0)
        {
            return new List<string>();
        }

        var buffer = new char[length];
        if (SCardListReaders(_context, null, buffer, ref length) != 0)
        {
            return new List<string>();
        }

        return new string(buffer, 0, (int)length).Split('\0', StringSplitOptions.RemoveEmptyEntries).ToList();
    }

    /// <summary>
    /// Waits up to timeout ms until the number of readers differs from count; 0 then, else the
    /// PC/SC error (SCARD_E_TIMEOUT when nothing changed).
    /// </summary>
    internal int WaitForReadersChange(int count, int timeout)
    {
        return Wait(NewState(PnpNotification, (uint)count << 16), (uint)timeout);
    }

    private int WaitForState(string readerName, int timeout, uint wanted)
    {
        var states = NewState(readerName, SCARD_STATE_UNAWARE);
        while (true)
        {
            var rc = Wait(states, timeout < 0 ? INFINITE : (uint)timeout);
            if (rc != 0 || (states[0].dwEventState & wanted) != 0)
            {
                return rc;
            }

            states[0].dwCurrentState = states[0].dwEventState & ~SCARD_STATE_CHANGED;
        }
    }

    /// <summary>
    /// A failure other than a cancel or timeout is held back briefly, so callers that wait again
    /// at once do not spin.
    /// </summary>
    private int Wait(SCARD_READERSTATE[] states, uint timeout)
    {
        var rc = HasContext ? SCardGetStatusChange(_context, timeout, states, (uint)states.Length) : SCARD_E_NO_READERS_AVAILABLE;
        if (rc != 0 && rc != SCARD_E_CANCELLED && rc != SCARD_E_TIMEOUT && !_cancelled)
        {
            Thread.Sleep(ErrorRetryDelayMs);
        }

        return unchecked((int)rc);
    }

    private static SCARD_READERSTATE[] NewState(string readerName, uint currentState)
    {
        return [new SCARD_READERSTATE { szReader = readerName, dwCurrentState = currentState, rgbAtr = new byte[36] }];
    }

    /// <summary>
    /// CBOR goes as NFCCTAP_MSG and answers the CTAP status and CBOR; MSG sends the APDU as given and
    /// answers with its status word; CANCEL stops the polling; INIT and WINK have nothing to do over NFC.
    /// </summary>
    WIN32_ERROR ICtapTransport.Send(uint cid, byte cmd, byte[] data, out byte[] response)
    {
        response = Array.Empty<byte>();
        switch (cmd)
        {
            case CtapHid.Cbor:
                return SendCtap(data, out response);
            case CtapHid.Msg:
                return Transmit(data, out response);
            case CtapHid.Cancel:
                Cancel();
                return WIN32_ERROR.NO_ERROR;
            default:
                return WIN32_ERROR.NO_ERROR;
        }
    }

    private WIN32_ERROR SendCtap(byte[] request, out byte[] response)
    {
        response = Array.Empty<byte>();
        _cancelled = false;
        var touch = false;
        try
        {
            var err = TransmitChained(NfcCtapCla, NfcCtapMsg, NfcCtapMsgGetResponseSupported, 0x00, request, out var answer);
            while (err == WIN32_ERROR.NO_ERROR && StatusWord(answer) == SwKeepAlive)
            {
                if (answer.Length > 2 && answer[0] == CtapHid.KeepAliveUpNeeded && !touch)
                {
                    touch = true;
                    _waitUserTouch?.Invoke(true);
                }

                Thread.Sleep(KeepAlivePollMs);
                if (_cancelled)
                {
                    return WIN32_ERROR.ERROR_OPERATION_ABORTED;
                }

                err = Transmit([NfcCtapCla, NfcCtapGetResponse, 0x00, 0x00, 0x00], out answer);
            }

            if (err != WIN32_ERROR.NO_ERROR)
            {
                return err;
            }

            if (StatusWord(answer) != SwOk)
            {
                return WIN32_ERROR.ERROR_GEN_FAILURE;
            }

            response = answer[..^2];
            return WIN32_ERROR.NO_ERROR;
        }
        finally
        {
            if (touch)
            {
                _waitUserTouch?.Invoke(false);
            }
        }
    }

    /// <summary>
    /// Short APDUs with command chaining (CLA bit 0x10 on all but the last) for data over 255 bytes.
    /// </summary>
    private WIN32_ERROR TransmitChained(byte cla, byte ins, byte p1, byte p2, byte[] data, out byte[] response)
    {
        response = Array.Empty<byte>();
        var offset = 0;
        do
        {
            var count = Math.Min(255, data.Length - offset);
            var last = offset + count == data.Length;
            byte[] apdu = [(byte)(last ? cla : cla | 0x10), ins, p1, p2, (byte)count, .. data.AsSpan(offset, count), 0x00];
            var err = Transmit(apdu, out response);
            if (err != WIN32_ERROR.NO_ERROR)
            {
                return err;
            }

            if (!last && StatusWord(response) != SwOk)
            {
                return WIN32_ERROR.ERROR_GEN_FAILURE;
            }

            offset += count;
        }
        while (offset < data.Length);

        return WIN32_ERROR.NO_ERROR;
    }

    /// <summary>
    /// One APDU; while the card answers 61xx the rest is fetched with GET RESPONSE. The answer keeps
    /// the last status word at its end.
    /// </summary>
    private WIN32_ERROR Transmit(byte[] apdu, out byte[] response)
    {
        response = Array.Empty<byte>();
        if (_card == IntPtr.Zero)
        {
            return WIN32_ERROR.ERROR_BAD_DEVICE_PATH;
        }

        var collected = new List<byte>();
        var pci = new SCARD_IO_REQUEST { dwProtocol = _protocol, cbPciLength = (uint)Marshal.SizeOf<SCARD_IO_REQUEST>() };
        var buffer = new byte[65538];
        while (true)
        {
            var length = (uint)buffer.Length;
            if (SCardTransmit(_card, ref pci, apdu, (uint)apdu.Length, IntPtr.Zero, buffer, ref length) != 0 || length < 2)
            {
                return WIN32_ERROR.ERROR_GEN_FAILURE;
            }

            collected.AddRange(buffer.AsSpan(0, (int)length - 2).ToArray());
            if (buffer[length - 2] != 0x61)
            {
                collected.Add(buffer[length - 2]);
                collected.Add(buffer[length - 1]);
                response = collected.ToArray();
                return WIN32_ERROR.NO_ERROR;
            }

            apdu = [0x00, 0xC0, 0x00, 0x00, buffer[length - 1]];
        }
    }

    private static int StatusWord(byte[] response)
    {
        return response.Length < 2 ? 0 : response[^2] << 8 | response[^1];
    }
}
