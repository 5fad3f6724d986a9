/*
 * Checks the byte frames RalnonoOtp builds for OTP slots and PINs, the display texts of OtpItem,
 * and BaseX secret decoding. Most frames begin with D9, a command byte, 00 and a length byte that
 * counts everything after it, so expected values are written as a hex header followed by the
 * encoded payload. The BaseX tests cover Base32 and Base64 input, whitespace and padding, and the
 * exceptions for bad or null secrets.
 */
using System.Text;
using FidoKeyManager.Components;
using FidoKeyManager.Fido;
using FidoKeyManager.Models;
using Xunit;

namespace FidoKeyManager.Tests;

public class OtpTests
{
    private static string Hex(byte[] b) => Convert.ToHexString(b);

    [Fact]
    public void SetSetting_FramesSlotTypeDigitsPeriodAlgorithmAndDecodedSecret()
    {
        var setting = new OtpSetting { Algorithm = HashAlgorithm.SHA256, SecretCodeBaseX = "JBFHX9CSUMMI2IFV" };
        // The header length 0x10 is 16: six slot, type and setting bytes plus the 10 decoded
        // secret bytes.
        var expected = $"D9010010 03{(byte)OtpType.TOTP:X2}01 06 03{(byte)HashAlgorithm.SHA256:X2} 48656C6C6F21DEADBEEF";
        Assert.Equal(expected.Replace(" ", ""), Hex(RalnonoOtp.CreateSetSetting(3, setting)));
    }

    [Theory]
    [InlineData(OtpType.TOTP, 60, 0x06)]
    [InlineData(OtpType.HOTP, 30, 0xFF)]
    public void SetSetting_PeriodByteIsTensOfSecondsForTotpAndFfForHotp(OtpType type, int period, byte expected)
    {
        // frame[8] is the period byte in that layout; a 60 s TOTP gives 0x06, and HOTP gives 0xFF
        // even though a period of 30 is set.
        var frame = RalnonoOtp.CreateSetSetting(1, new OtpSetting { Type = type, TimePeriod = period, SecretCodeBaseX = "MZXW6YTBOI" });
        Assert.Equal(expected, frame[8]);
    }

    [Fact]
    public void SetName_FramesSlotAndUtf8Name()
    {
        // "Mail é" is 7 UTF-8 bytes because é takes two, and adding the slot byte gives the length
        // 0x08.
        Assert.Equal("D902000802" + Hex(Encoding.UTF8.GetBytes("Mail é")), Hex(RalnonoOtp.CreateSetName(2, "Mail é")));
    }

    [Theory]
    [InlineData(0x03)]
    [InlineData(0x07)]
    [InlineData(0x09)]
    public void SlotOnlyRequests_FrameTheSlotByte(byte command)
    {
        Func<int, byte[]> build = command switch
        {
            0x03 => RalnonoOtp.CreateGetSetting,
            0x07 => RalnonoOtp.CreateClearSetting,
            _ => RalnonoOtp.CreateGetSecretCode
        };
        // Slot 12 is sent as the single byte 0C after the length 01.
        Assert.Equal($"D9{command:X2}00010C", Hex(build(12)));
    }

    [Fact]
    public void GetVerificationCode_Hotp_CarriesOnlyTheSlot()
    {
        Assert.Equal("D904000105", Hex(RalnonoOtp.CreateGetVerificationCode(5, OtpType.HOTP)));
    }

    [Fact]
    public void GetVerificationCode_Totp_AppendsBigEndianUnixTime()
    {
        var before = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var frame = RalnonoOtp.CreateGetVerificationCode(5, OtpType.TOTP);
        var after = DateTimeOffset.UtcNow.ToUnixTimeSeconds();

        Assert.Equal("D904000505", Hex(frame[..5]));
        // Rebuilds the four big-endian bytes after the header; the uint cast keeps a value with
        // the top bit set positive before it widens to long.
        long sent = (uint)(frame[5] << 24 | frame[6] << 16 | frame[7] << 8 | frame[8]);
        // The sent time must lie between the clock readings taken just before and just after the
        // call.
        Assert.InRange(sent, before, after);
    }

    [Fact]
    public void SetInitialPin_FramesRetriesTwiceThenPin()
    {
        // The length 06 counts the retry count 08, written twice, plus the four PIN bytes.
        Assert.Equal("D9000006080831323334", Hex(RalnonoOtp.CreateSetInitialPin("1234", 8)));
    }

    [Theory]
    [InlineData(0x05)]
    [InlineData(0x06)]
    public void PinRequests_FrameThePinAlone(byte command)
    {
        var frame = command == 0x05 ? RalnonoOtp.CreatePinAuthenticate("1234") : RalnonoOtp.CreateSetPin("1234");
        Assert.Equal($"D9{command:X2}000431323334", Hex(frame));
    }

    /// <summary>
    /// The limit is in UTF-8 bytes: nine é characters are 18 bytes and are rejected, while 16 ASCII
    /// digits pass and 17 fail.
    /// </summary>
    [Theory]
    [InlineData("12", true)]
    [InlineData("1234567890123456", true)]
    [InlineData("1", false)]
    [InlineData("12345678901234567", false)]
    [InlineData("ééééééééé", false)]
    public void PinBuilders_CheckUtf8ByteLength2To16(string pin, bool valid)
    {
        // Each builder is run on each PIN; for valid PINs the only check is that the PIN bytes end
        // the frame.
        Func<string, byte[]>[] builders = [p => RalnonoOtp.CreateSetInitialPin(p, 8), RalnonoOtp.CreatePinAuthenticate, RalnonoOtp.CreateSetPin];
        foreach (var build in builders)
        {
            if (valid)
            {
                Assert.EndsWith(Hex(Encoding.UTF8.GetBytes(pin)), Hex(build(pin)));
            }
            else
            {
                Assert.Throws<ArgumentException>(() => build(pin));
            }
        }
    }

    [Fact]
    public void ResetFactoryDefault_HasOwnHeaderBeforeTheKey()
    {
        var key = Convert.FromHexString("00112233445566778899AABBCCDDEEFF");
        // This frame has no D9 header: it is 20 00 00, then the key length 0x10, then the 16 key
        // bytes.
        Assert.Equal("20000010" + Hex(key), Hex(RalnonoOtp.CreateResetFactoryDefault(key)));
    }

    [Theory]
    [InlineData(OtpType.TOTP, HashAlgorithm.SHA1, "TOTP", "SHA-1")]
    [InlineData(OtpType.HOTP, HashAlgorithm.SHA512, "HOTP", "SHA-512")]
    [InlineData(OtpType.TOTP, (HashAlgorithm)99, "TOTP", "Unknown")]
    public void OtpItem_ShowsTypeAndAlgorithmNames(OtpType type, HashAlgorithm algorithm, string typeText, string algorithmText)
    {
        // An algorithm value outside the enum, here 99, shows as "Unknown".
        var item = new OtpItem(1, new OtpSetting { Type = type, Algorithm = algorithm });
        Assert.Equal((typeText, algorithmText), (item.Type, item.Algorithm));
    }

    [Theory]
    [InlineData("MY======", "66")]
    [InlineData("MZXW6YTBOI", "666F6F626172")]
    [InlineData("MZXW6YQ=", "666F6F62")]
    [InlineData("mzxw 6ytb\noi", "666F6F626172")]
    [InlineData("GEZDGNBVGY3TQOJQGEZDGNBVGY3TQOJQ", "3132333435363738393031323334353637383930")]
    public void Base32Secrets_DecodeRfc4648(string secret, string hex)
    {
        // Padding is optional, and spaces, newlines and lowercase letters are ignored, since the
        // fourth case decodes exactly like the second.
        Assert.Equal(hex, Hex(BaseX.ToBytesFromBaseX(secret)));
    }

    [Theory]
    [InlineData("Zm9vYmFy", "666F6F626172")]
    [InlineData("Zm9vYg", "666F6F62")]
    [InlineData("+/8=", "FBFF")]
    [InlineData("AA8A", "000F00")]
    public void Base64Secrets_DecodeRfc4648(string secret, string hex)
    {
        // Base64 padding is optional too, as "Zm9vYg" shows, and both '+' and '/' are accepted.
        Assert.Equal(hex, Hex(BaseX.ToBytesFromBaseX(secret)));
    }

    [Fact]
    public void ToHexFromBaseX_GivesLowercaseHex()
    {
        Assert.Equal("0102", BaseX.ToHexFromBaseX("AQI="));
    }

    [Theory]
    [InlineData("MZXW1")]
    [InlineData("ab-c")]
    [InlineData("é")]
    public void InvalidSecrets_ThrowFormatException(string secret)
    {
        Assert.Throws<FormatException>(() => BaseX.ToBytesFromBaseX(secret));
    }

    [Fact]
    public void BlankSecret_IsEmptyAndNullThrows()
    {
        // Whitespace-only input decodes to an empty array, while null throws instead of returning
        // empty.
        Assert.Empty(BaseX.ToBytesFromBaseX("  \t "));
        Assert.Throws<ArgumentNullException>(() => BaseX.ToBytesFromBaseX(null!));
    }
}
