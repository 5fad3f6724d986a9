/*
 * Finds FIDO HID interfaces by vendor, product and usage, opens one as a stream and carries
 * CTAPHID messages over it. Send splits a request into an init packet and numbered continuation
 * packets under a write lock, then Receive reads packets of the same channel, skips keep-alives,
 * rebuilds the answer from its declared length and checks sequence and command. Only one stream is
 * held at a time: HID_Open closes any earlier one, and Send uses whichever stream is current when
 * it is called. Failures come back as WIN32_ERROR codes rather than exceptions.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HidSharp;
using Windows.Win32.Foundation;

namespace FidoKeyManager.Fido;

/// <summary>
/// FIDO keys over USB HID (CTAPHID, CTAP 2.1 section 11.2): 64-byte reports, an init packet (channel,
/// command | 0x80, length, 57 data bytes) then continuation packets (channel, sequence, 59 bytes).
/// A keep-alive asking for user presence turns waitUserTouch on; the answer turns it off.
/// </summary>
public class HidHelper : ICtapTransport
{
    /// <summary>
    /// Each report read or written is one byte longer than this, because the report id comes first;
    /// when writing it is left 0.
    /// </summary>
    private const int PacketSize = 64;
    /// <summary>
    /// Init packets spend 7 bytes on channel, command and length; continuation packets spend 5 on
    /// channel and sequence.
    /// </summary>
    private const int InitDataSize = PacketSize - 7;
    private const int ContDataSize = PacketSize - 5;
    /// <summary>
    /// Set only on streams opened by HID_Open; a Read that waits longer throws TimeoutException,
    /// which Send turns into ERROR_TIMEOUT.
    /// </summary>
    private const int ReadTimeoutMs = 5000;

    private readonly Action<bool> _waitUserTouch;
    /// <summary>
    /// Serializes whole messages, so a CANCEL written from another thread cannot slip its packet
    /// between the packets of a request still being written.
    /// </summary>
    private readonly object _writeLock = new();
    private Stream? _stream;

    public HidHelper(Action<bool> waitUserTouch)
    {
        _waitUserTouch = waitUserTouch;
    }

    /// <summary>
    /// Talks over an open stream of 65-byte reports (report id, then the packet).
    /// </summary>
    internal HidHelper(Action<bool> waitUserTouch, Stream stream) : this(waitUserTouch)
    {
        _stream = stream;
    }

    /// <summary>
    /// Paths of the HID interfaces with this vendor id, product id (0 = any) and usage.
    /// </summary>
    public WIN32_ERROR HID_EnumerateDevices(ushort vid, ushort pid, ushort usagePage, ushort usage, out List<string> devicePaths)
    {
        try
        {
            devicePaths = Find(vid, pid, usagePage, usage).Select(d => d.DevicePath).ToList();
            return WIN32_ERROR.NO_ERROR;
        }
        catch (Exception)
        {
            // On failure the out list is still set, just empty.
            devicePaths = new List<string>();
            return WIN32_ERROR.ERROR_GEN_FAILURE;
        }
    }

    public static bool IsValidDevice(ushort vid, ushort pid, ushort usagePage, ushort usage, string devicePath)
    {
        try
        {
            return Find(vid, pid, usagePage, usage).Any(d => string.Equals(d.DevicePath, devicePath, StringComparison.OrdinalIgnoreCase));
        }
        catch (Exception)
        {
            return false;
        }
    }

    public WIN32_ERROR HID_Open(string devicePath)
    {
        // Any earlier stream is released first, so the helper never holds two.
        HID_Close();
        try
        {
            var device = DeviceList.Local.GetHidDevices()
                .FirstOrDefault(d => string.Equals(d.DevicePath, devicePath, StringComparison.OrdinalIgnoreCase));
            if (device == null)
            {
                return WIN32_ERROR.ERROR_BAD_DEVICE_PATH;
            }

            // A device that is listed but cannot be opened is reported as ERROR_ACCESS_DENIED.
            if (!device.TryOpen(out var stream))
            {
                return WIN32_ERROR.ERROR_ACCESS_DENIED;
            }

            stream.ReadTimeout = ReadTimeoutMs;
            _stream = stream;
            return WIN32_ERROR.NO_ERROR;
        }
        catch (Exception)
        {
            return WIN32_ERROR.ERROR_GEN_FAILURE;
        }
    }

    public void HID_Close()
    {
        _stream?.Dispose();
        _stream = null;
    }

    private static IEnumerable<HidDevice> Find(ushort vid, ushort pid, ushort usagePage, ushort usage)
    {
        // The page goes into the high 16 bits and the usage into the low: page 0x0001 with usage
        // 0x0006 gives 0x00010006, the value matched against the descriptor's usages.
        var value = (uint)usagePage << 16 | usage;
        // A pid of 0 passes null, so every product of the vendor is matched.
        return DeviceList.Local.GetHidDevices(vid, pid == 0 ? null : pid)
            .Where(d => HasUsage(d, value));
    }

    private static bool HasUsage(HidDevice device, uint usage)
    {
        try
        {
            // A device whose report descriptor cannot be read counts as not matching instead of
            // failing the whole search.
            return device.GetReportDescriptor().DeviceItems.Any(item => item.Usages.ContainsValue(usage));
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// CANCEL is only written: the command it cancels reads the answer.
    /// </summary>
    WIN32_ERROR ICtapTransport.Send(uint cid, byte cmd, byte[] data, out byte[] response)
    {
        response = Array.Empty<byte>();
        // Reading the field once keeps this call on one stream even if HID_Close runs meanwhile; a
        // disposed stream then fails with ObjectDisposedException, caught below.
        var stream = _stream;
        if (stream == null)
        {
            return WIN32_ERROR.ERROR_BAD_DEVICE_PATH;
        }

        // Sequence numbers run 0 to 127, so the longest message is 57 + 128 * 59 = 7609 bytes.
        if (data.Length > InitDataSize + 128 * ContDataSize)
        {
            return WIN32_ERROR.ERROR_INVALID_PARAMETER;
        }

        try
        {
            Write(stream, cid, cmd, data);
            return cmd == CtapHid.Cancel ? WIN32_ERROR.NO_ERROR : Receive(stream, cid, cmd, out response);
        }
        catch (TimeoutException)
        {
            return WIN32_ERROR.ERROR_TIMEOUT;
        }
        catch (Exception e) when (e is IOException or ObjectDisposedException)
        {
            return WIN32_ERROR.ERROR_GEN_FAILURE;
        }
    }

    private void Write(Stream stream, uint cid, byte cmd, byte[] data)
    {
        lock (_writeLock)
        {
            var offset = 0;
            // seq -1 is the init packet, sent even for empty data; later passes send continuation
            // seq. For 100 bytes, init carries 57 and continuation 0 carries the other 43.
            for (var seq = -1; seq < 0 || offset < data.Length; seq++)
            {
                var report = new byte[PacketSize + 1];
                // Bytes 1 to 4 hold the channel big-endian, after the report id at byte 0.
                BinaryPrimitives.WriteUInt32BigEndian(report.AsSpan(1), cid);
                int header;
                if (seq < 0)
                {
                    report[5] = (byte)(cmd | 0x80);
                    report[6] = (byte)(data.Length >> 8);
                    report[7] = (byte)data.Length;
                    header = 8;
                }
                else
                {
                    report[5] = (byte)seq;
                    header = 6;
                }

                var count = Math.Min(data.Length - offset, report.Length - header);
                Array.Copy(data, offset, report, header, count);
                offset += count;
                stream.Write(report, 0, report.Length);
            }
        }
    }

    private WIN32_ERROR Receive(Stream stream, uint cid, byte cmd, out byte[] response)
    {
        response = Array.Empty<byte>();
        var touch = false;
        try
        {
            while (true)
            {
                var packet = Read(stream, cid);
                // A continuation packet here belongs to no answer being read and is dropped.
                if ((packet[4] & 0x80) == 0)
                {
                    continue;
                }

                var command = (byte)(packet[4] & 0x7F);
                if (command == CtapHid.KeepAlive)
                {
                    // packet[7] is the keep-alive status; the callback fires once per request
                    // however many keep-alives arrive.
                    if (packet[7] == CtapHid.KeepAliveUpNeeded && !touch)
                    {
                        touch = true;
                        _waitUserTouch(true);
                    }

                    continue;
                }

                // Length comes from bytes 5 and 6; up to 57 bytes are in this packet and the rest
                // follow in continuations numbered from 0.
                var data = new byte[packet[5] << 8 | packet[6]];
                var offset = Math.Min(data.Length, InitDataSize);
                Array.Copy(packet, 7, data, 0, offset);
                for (var seq = 0; offset < data.Length; seq++)
                {
                    packet = Read(stream, cid);
                    // A missing or out-of-order continuation aborts the whole message.
                    if (packet[4] != seq)
                    {
                        return WIN32_ERROR.ERROR_GEN_FAILURE;
                    }

                    var count = Math.Min(data.Length - offset, ContDataSize);
                    Array.Copy(packet, 5, data, offset, count);
                    offset += count;
                }

                if (command == CtapHid.Error)
                {
                    // The first data byte of an error packet is its status; an empty one falls
                    // back to a fixed status byte.
                    return Ctap2.StatusToError(data.Length > 0 ? data[0] : (byte)0x7F);
                }

                if (command != cmd)
                {
                    return WIN32_ERROR.ERROR_GEN_FAILURE;
                }

                response = data;
                return WIN32_ERROR.NO_ERROR;
            }
        }
        finally
        {
            // Turns the prompt off on every exit, exceptions included, but only if this request
            // turned it on.
            if (touch)
            {
                _waitUserTouch(false);
            }
        }
    }

    /// <summary>
    /// The next packet on this channel, without the report id.
    /// </summary>
    private static byte[] Read(Stream stream, uint cid)
    {
        var report = new byte[PacketSize + 1];
        while (true)
        {
            // Short reports and reports on other channels are skipped; the loop ends only on a
            // match or an exception from Read, such as a timeout.
            if (stream.Read(report, 0, report.Length) > PacketSize && BinaryPrimitives.ReadUInt32BigEndian(report.AsSpan(1)) == cid)
            {
                return report[1..(PacketSize + 1)];
            }
        }
    }
}
