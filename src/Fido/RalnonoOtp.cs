/*
 * Builds raw command frames for a OTP applet. Most are the four bytes 0xD9, the command byte, 0x00
 * and the data length, followed by the data. The factory reset frame uses its own four-byte header
 * instead. The PIN builders check the UTF-8 byte length against MinPinLength and MaxPinLength and
 * throw ArgumentException when it falls outside. Slot numbers and setting fields are narrowed with
 * byte casts and are not range-checked here.
 */
using System;
using System.Collections.Generic;
using System.Text;
using FidoKeyManager.Components;
using FidoKeyManager.Models;


namespace FidoKeyManager.Fido;

public class RalnonoOtp
{
    public enum Command : byte
    {
        SetInitialPin = 0x00,
        SetSetting = 0x01,
        SetName = 0x02,
        GetSetting = 0x03,
        GetVerificationCode = 0x04,
        PinAuthenticate = 0x05,
        SetPin = 0x06,
        ClearSetting = 0x07,
        GetSecretCode = 0x09
    }

    /// <summary>
    /// The PIN limits are compared with UTF-8 byte counts, not character counts.
    /// </summary>
    public static readonly uint MinPinLength = 2;
    public static readonly uint MaxPinLength = 16;
    public static readonly uint MaxSlots = 20;
    public static readonly uint MaxNameLength = 50;

    /// <summary>
    /// Converts to UTC, takes whole seconds since the Unix epoch, keeps the low 32 bits, and
    /// returns them big-endian. A time 60 seconds after the epoch gives 00 00 00 3C on any host.
    /// </summary>
    private static byte[] GetTotpTimestampBytes(DateTime dateTime)
    {
        var dt = dateTime.Kind == DateTimeKind.Utc ? dateTime : dateTime.ToUniversalTime();
        var unixEpoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        var totalSeconds = (uint)((long)(dt - unixEpoch).TotalSeconds & 0xFFFFFFFF);

        var bytes = BitConverter.GetBytes(totalSeconds);
        if (BitConverter.IsLittleEndian)
        {
            Array.Reverse(bytes);
        }

        return bytes;
    }

    /// <summary>
    /// The length field is data.Length cast to one byte, so it describes data of up to 255 bytes.
    /// For example, CreateGetSetting(3) yields D9 03 00 01 03.
    /// </summary>
    private static byte[] CreateCommand(Command cmd, byte[] data)
    {
        var bytes = new List<byte>
        {
            0xD9,
            (byte)cmd,
            0x00,
            (byte)data.Length
        };

        bytes.AddRange(data);
        return bytes.ToArray();
    }

    /// <summary>
    /// This frame does not use CreateCommand. It appends the key after a fixed header without
    /// checking the key's length.
    /// </summary>
    public static byte[] CreateResetFactoryDefault(byte[] key)
    {
        var bytes = new List<byte>
        {
            0x20,
            0x00,
            0x00,
            0x10
        };
        bytes.AddRange(key);
        return bytes.ToArray();
    }

    /// <summary>
    /// The data is the retry count twice, then the UTF-8 PIN. For "1234" with 3 retries this gives
    /// 03 03 31 32 33 34.
    /// </summary>
    public static byte[] CreateSetInitialPin(string pin, byte maxRetries)
    {
        byte[] reqData;
        {
            var retries = maxRetries;
            var toggleRetries = maxRetries;
            var pinValue = Encoding.UTF8.GetBytes(pin);

            var index = 0;
            var data = new byte[2 + pinValue.Length];
            data[index++] = retries;
            data[index++] = toggleRetries;
            var span = new Span<byte>(pinValue);
            span.CopyTo(new Span<byte>(data).Slice(index, span.Length));
            index += span.Length;
            reqData = data;
        }

        // Subtracting the two retry bytes leaves the PIN's byte count. A PIN of nine two-byte
        // characters is 18 bytes and is rejected even though it has only nine characters.
        if (reqData.Length - 2 < MinPinLength || reqData.Length - 2 > MaxPinLength)
        {
            throw new ArgumentException($"PIN length must be between {MinPinLength} and {MaxPinLength} characters",
                nameof(pin));
        }

        return CreateCommand(Command.SetInitialPin, reqData);
    }

    public static byte[] CreateSetSetting(int slot, OtpSetting setting)
    {
        // For TOTP the period is sent in tens, so 30 becomes 3 and a period that is not a multiple
        // of 10 rounds down. HOTP sends 0xFF instead.
        var toggleIndicator = setting.Type == OtpType.TOTP ? (byte)(setting.TimePeriod / 10) : (byte)0xFF;

        var bytes = new List<byte>
        {
            (byte)slot,
            (byte)setting.Type,
            0x01,
            (byte)setting.NumDigits,
            toggleIndicator,
            (byte)setting.Algorithm
        };

        // The secret is decoded from its base-X text, and all of its bytes are appended after the
        // six fixed bytes.
        bytes.AddRange(BaseX.ToBytesFromBaseX(setting.SecretCodeBaseX));
        return CreateCommand(Command.SetSetting, bytes.ToArray());
    }

    public static byte[] CreateSetName(int slot, string name)
    {
        byte[] reqData;
        {
            var value = (byte)slot;
            var nameBytes = Encoding.UTF8.GetBytes(name);

            var index = 0;
            var data = new byte[1 + nameBytes.Length];
            data[index++] = value;
            var span = new Span<byte>(nameBytes);
            span.CopyTo(new Span<byte>(data).Slice(index, span.Length));
            index += span.Length;
            reqData = data;
        }
        return CreateCommand(Command.SetName, reqData);
    }

    public static byte[] CreateGetSetting(int slot)
    {
        var data = new[] { (byte)slot };
        return CreateCommand(Command.GetSetting, data);
    }

    public static byte[] CreateGetVerificationCode(int slot, OtpType type)
    {
        // TOTP requests carry the slot plus the current UTC timestamp (five data bytes in all).
        // HOTP requests carry only the slot byte.
        var data = type == OtpType.TOTP ? GetTotpTimestampBytes(DateTime.UtcNow) : Array.Empty<byte>();
        byte[] reqData;
        {
            var value = (byte)slot;

            var index = 0;
            var newData = new byte[1 + data.Length];
            newData[index++] = value;
            var span = new Span<byte>(data);
            span.CopyTo(new Span<byte>(newData).Slice(index, span.Length));
            index += span.Length;
            reqData = newData;
        }
        return CreateCommand(Command.GetVerificationCode, reqData);
    }

    public static byte[] CreatePinAuthenticate(string pin)
    {
        var pinValue = Encoding.UTF8.GetBytes(pin);
        if (pinValue.Length < MinPinLength || pinValue.Length > MaxPinLength)
        {
            throw new ArgumentException($"PIN length must be between {MinPinLength} and {MaxPinLength} characters",
                nameof(pin));
        }

        return CreateCommand(Command.PinAuthenticate, pinValue);
    }

    public static byte[] CreateSetPin(string pin)
    {
        var pinValue = Encoding.UTF8.GetBytes(pin);
        if (pinValue.Length < MinPinLength || pinValue.Length > MaxPinLength)
        {
            throw new ArgumentException($"PIN length must be between {MinPinLength} and {MaxPinLength} characters",
                nameof(pin));
        }

        return CreateCommand(Command.SetPin, pinValue);
    }

    public static byte[] CreateClearSetting(int slot)
    {
        var data = new[] { (byte)slot };
        return CreateCommand(Command.ClearSetting, data);
    }

    public static byte[] CreateGetSecretCode(int slot)
    {
        var data = new[] { (byte)slot };
        return CreateCommand(Command.GetSecretCode, data);
    }
}
