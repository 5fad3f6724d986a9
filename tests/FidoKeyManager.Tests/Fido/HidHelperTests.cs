/*
 * Tests HidHelper's CTAPHID framing over a fake stream. KeyStream records every report the helper
 * writes and answers reads from a queue of reports that Answer builds the way a key sends them.
 * When the queue is empty, Read throws TimeoutException, so silence from the key can be tested.
 * The first test checks how a long message is split into packets, that a report for another
 * channel is skipped and how a keep-alive is handled. The second test checks how error packets and
 * timeouts map to WIN32_ERROR values.
 */
using System.Buffers.Binary;
using FidoKeyManager.Fido;
using Windows.Win32.Foundation;

namespace FidoKeyManager.Tests.Fido;

public class HidHelperTests
{
    private const uint Cid = 0x01020304;

    /// <summary>
    /// A key on the other end of the HID stream: records the reports written, answers with the queued ones.
    /// </summary>
    private sealed class KeyStream : MemoryStream
    {
        public readonly List<byte[]> Written = [];
        public readonly Queue<byte[]> Reports = new();

        /// <summary>
        /// Each Write call is one output report, so Written holds one entry per packet.
        /// </summary>
        public override void Write(byte[] buffer, int offset, int count) => Written.Add(buffer[offset..(offset + count)]);

        public override int Read(byte[] buffer, int offset, int count)
        {
            // An empty queue stands for a key that never answers.
            var report = Reports.Count > 0 ? Reports.Dequeue() : throw new TimeoutException();
            report.CopyTo(buffer, offset);
            return report.Length;
        }

        public void Answer(uint cid, byte cmd, byte[] data)
        {
            // seq -1 is the init packet, which carries the command with the top bit set and a
            // big-endian length, so its payload starts at byte 8 (57 bytes). Each later packet
            // holds a sequence number and 59 bytes from byte 6. Byte 0 stays 0 as the report id.
            // For example, 70 bytes go out as 57 + 13. Empty data still yields one init packet,
            // because the loop runs while seq < 0.
            for (int offset = 0, seq = -1; seq < 0 || offset < data.Length; seq++)
            {
                var report = new byte[65];
                BinaryPrimitives.WriteUInt32BigEndian(report.AsSpan(1), cid);
                var header = seq < 0 ? 8 : 6;
                if (seq < 0)
                {
                    (report[5], report[6], report[7]) = ((byte)(cmd | 0x80), (byte)(data.Length >> 8), (byte)data.Length);
                }
                else
                {
                    report[5] = (byte)seq;
                }

                var count = Math.Min(data.Length - offset, 65 - header);
                Array.Copy(data, offset, report, header, count);
                offset += count;
                Reports.Enqueue(report);
            }
        }
    }

    [Fact]
    public void LongRequestAndAnswer_AreSplitIntoPacketsAndKeepAliveAsksForTouch()
    {
        var stream = new KeyStream();
        var touches = new List<bool>();
        ICtapTransport hid = new HidHelper(touches.Add, stream);
        var request = Enumerable.Range(0, 100).Select(i => (byte)i).ToArray();
        var answer = Enumerable.Range(0, 70).Select(i => (byte)(200 - i)).ToArray();
        // This answer is on another channel. It is queued first, but the response must still equal
        // the later answer, so the helper has to skip it.
        stream.Answer(0x0A0B0C0D, CtapHid.Cbor, [0x01]);
        // The keep-alive asking for user presence makes the callback get true, and the answer that
        // follows gets false.
        stream.Answer(Cid, CtapHid.KeepAlive, [CtapHid.KeepAliveUpNeeded]);
        stream.Answer(Cid, CtapHid.Cbor, answer);

        Assert.Equal(WIN32_ERROR.NO_ERROR, hid.Send(Cid, CtapHid.Cbor, request, out var response));

        Assert.Equal(answer, response);
        Assert.Equal([true, false], touches);
        Assert.Equal(2, stream.Written.Count);
        // The bytes are report id 0, the big-endian CID, the command byte 0x90 (CBOR with the top
        // bit set), then length 0 and 100.
        Assert.Equal([0x00, 0x01, 0x02, 0x03, 0x04, 0x90, 0x00, 100], stream.Written[0][..8]);
        Assert.Equal([0x01, 0x02, 0x03, 0x04, 0x00], stream.Written[1][1..6]);
        // The 100-byte request splits into 57 bytes in the init packet and 43 in continuation
        // packet 0.
        Assert.Equal(request, stream.Written[0][8..].Concat(stream.Written[1][6..49]));
    }

    [Fact]
    public void ErrorPacketAndSilence_MapToErrors()
    {
        var stream = new KeyStream();
        ICtapTransport hid = new HidHelper(_ => { }, stream);
        stream.Answer(Cid, CtapHid.Error, [0x01]);

        // An error packet with code 0x01 maps to ERROR_INVALID_PARAMETER.
        Assert.Equal(WIN32_ERROR.ERROR_INVALID_PARAMETER, hid.Send(Cid, CtapHid.Cbor, [0x04], out _));
        // The queue is now empty, so Read throws, and the helper must report ERROR_TIMEOUT.
        Assert.Equal(WIN32_ERROR.ERROR_TIMEOUT, hid.Send(Cid, CtapHid.Wink, [], out _));
    }
}
