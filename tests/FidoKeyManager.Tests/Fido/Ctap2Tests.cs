/*
 * Drives Ctap2 against a ScriptedAuthenticator that plays the key side in software, with real
 * ECDH, AES and HMAC. Each test therefore checks both what Ctap2 sends (subcommands, permissions,
 * APDU framing) and how it turns the answers and status codes into WIN32_ERROR values. Create
 * pairs a fresh authenticator with a Ctap2 using the chosen PIN/UV protocol. Login gets a token
 * with credential-management permission and returns the shared secret, which the later calls take
 * together with key.Token. The authenticator's FailWith and OnApdu fields let a test force a CTAP
 * status or a vendor APDU answer.
 */
using System.Text;
using FidoKeyManager.Fido;
using FidoKeyManager.Models;
using PeterO.Cbor;
using Windows.Win32.Foundation;
using Xunit;

namespace FidoKeyManager.Tests.Fido;

public class Ctap2Tests
{
    private static readonly byte[] Ok = [0x90, 0x00];

    private static (ScriptedAuthenticator Key, Ctap2 Ctap) Create(int protocol = 2, string? pin = "1234")
    {
        var key = new ScriptedAuthenticator { Pin = pin };
        return (key, new Ctap2(key) { PinProtocol = (PinProtocol)protocol });
    }

    private static SharedSecret Login(Ctap2 ctap)
    {
        // The correct PIN makes the authenticator hand out key.Token, so callers pass key.Token as
        // the token together with this secret.
        Assert.Equal(WIN32_ERROR.NO_ERROR, ctap.PinGetPinUvAuthTokenWithPermission("1234", Permission.CredentialManagement, "", out _, out var secret));
        return secret!;
    }

    [Theory]
    [InlineData(new[] { 2, 1 }, true, PinProtocol.Two)]
    [InlineData(new[] { 1 }, true, PinProtocol.One)]
    [InlineData(new int[0], true, PinProtocol.One)]
    [InlineData(new int[0], false, PinProtocol.Zero)]
    public void GetInfo_ParsesInfoAndSetsPinProtocol(int[] protocols, bool clientPin, PinProtocol expected)
    {
        var (key, ctap) = Create();
        key.Info = CBORObject.NewMap()
            .Add(1, CBORObject.NewArray().Add("FIDO_2_0").Add("FIDO_2_1_PRE"))
            .Add(3, Convert.FromHexString("50a45b0c80e7f944bf29f552bfa2e048"))
            .Add(4, clientPin ? CBORObject.NewMap().Add("clientPin", false).Add("bioEnroll", true) : CBORObject.NewMap())
            .Add(13, 6).Add(14, 0x10203);
        if (protocols.Length > 0)
        {
            key.Info.Add(6, CBORObject.FromObject(protocols));
        }

        Assert.Equal(WIN32_ERROR.NO_ERROR, ctap.AuthenticatorGetInfo(out var info));

        Assert.Equal(expected, ctap.PinProtocol);
        // The 16 AAGUID bytes are printed in their stored order in 8-4-4-4-12 groups, without the
        // byte swapping of System.Guid.
        Assert.Equal("50a45b0c-80e7-f944-bf29-f552bfa2e048", info.aaguid);
        Assert.Equal(new[] { "FIDO_2_0", "FIDO_2_1_PRE" }, info.versions);
        // Option values are kept as text, so the CBOR false becomes "false".
        Assert.Equal(clientPin ? "false" : null, info.options.GetValueOrDefault("clientPin"));
        Assert.Equal((6u, 0x10203ul), (info.minPinLength, info.firmwareVersion));
    }

    [Theory]
    [InlineData(1, false, 9)]
    [InlineData(2, false, 9)]
    [InlineData(1, true, 5)]
    public void GenToken_AuthenticatorChecksEncryptedPinHashAndGetsToken(int protocol, bool fido2Pre, int subCommand)
    {
        var (key, ctap) = Create(protocol);
        ctap.Fido2Pre = fido2Pre;
        var authen = new AuthenToken(ctap);

        Assert.Equal(WIN32_ERROR.NO_ERROR, authen.GenToken("1234", Permission.BioEnrollment));
        Assert.Equal(key.Token, authen.GetToken());
        Assert.Equal(subCommand, key.LastPinSubCommand);
        Assert.Equal(fido2Pre ? null : (int)Permission.BioEnrollment, key.Permissions);

        // A wrong PIN makes the authenticator answer 0x31. That must clear the stored token and
        // shared secret, and the retry count drops from 8 to 7.
        Assert.Equal(WIN32_ERROR.ERROR_INVALID_PASSWORD, authen.GenToken("4321", Permission.BioEnrollment));
        Assert.Empty(authen.GetToken());
        Assert.Null(authen.GetSharedSecret());
        Assert.Equal(WIN32_ERROR.NO_ERROR, ctap.PinGetPinRetries(out var retries));
        Assert.Equal(7, retries.retries);
    }

    [Theory]
    [InlineData(1)]
    [InlineData(2)]
    public void SetPinThenChangePin_OnlyWithTheCurrentPin(int protocol)
    {
        // pin: null means no PIN is set yet, so PinSetPin (subcommand 3) needs no current PIN.
        var (key, ctap) = Create(protocol, pin: null);

        Assert.Equal(WIN32_ERROR.NO_ERROR, ctap.PinSetPin("1234"));
        Assert.Equal("1234", key.Pin);
        // A wrong current PIN is refused, and the stored PIN must stay unchanged.
        Assert.Equal(WIN32_ERROR.ERROR_INVALID_PASSWORD, ctap.PinChangePin("0000", "5678"));
        Assert.Equal("1234", key.Pin);
        // The non-ASCII ü checks that the new PIN is sent as UTF-8 and round-trips through the
        // padded encryption.
        Assert.Equal(WIN32_ERROR.NO_ERROR, ctap.PinChangePin("1234", "5678ü"));
        Assert.Equal("5678ü", key.Pin);
    }

    [Fact]
    public void EnumerateRpsAndCredentials_GiveRpItemsAsTheViewModelBuildsThem()
    {
        var (key, ctap) = Create();
        // Key 6 holds the user and key 7 the credential id, as in credentialManagement answers.
        static CBORObject Cred(string user, byte id) => CBORObject.NewMap()
            .Add(6, CBORObject.NewMap().Add("id", new byte[] { id }).Add("name", user))
            .Add(7, CBORObject.NewMap().Add("id", new byte[] { 0xC0, id }).Add("type", "public-key"));
        key.Rps =
        [
            (CBORObject.NewMap().Add("id", "a.example"), [0xA1], [Cred("ann", 1), Cred("al", 2)]),
            (CBORObject.NewMap().Add("id", "b.example").Add("name", "B"), [0xB2], [Cred("bob", 3)])
        ];
        var secret = Login(ctap);
        var token = key.Token;
        uint existing = 0, remaining = 0;
        var totalRps = 0;

        Assert.Equal(WIN32_ERROR.NO_ERROR, ctap.CredentialManagementGetCredsMetaData(token, secret, ref existing, ref remaining));
        Assert.Equal(WIN32_ERROR.NO_ERROR, ctap.CredentialManagementEnumerateRps(token, secret, out var rps, ref totalRps));
        var items = new List<RpItem>();
        foreach (var rp in rps)
        {
            var totalCreds = 0;
            Assert.Equal(WIN32_ERROR.NO_ERROR, ctap.CredentialManagementEnumerateCredentials(token, secret, rp.idHash, out var creds, ref totalCreds));
            items.AddRange(creds.Select(c => new RpItem(rp, c)));
        }

        // existing is the sum of all credentials (2 + 1). remaining is the fixed 10 that the
        // authenticator reports.
        Assert.Equal((3u, 10u), (existing, remaining));
        Assert.Equal(
            new[] { "a.example||A1|ann|C001", "a.example||A1|al|C002", "b.example|B|B2|bob|C003" },
            items.Select(i => $"{i.Id}|{i.Name}|{i.IdHash}|{i.UserName}|{i.CredentialId}"));
    }

    [Fact]
    public void EnumerateRps_KeyWithoutCredentialsGivesEmptyList()
    {
        var (key, ctap) = Create();
        var secret = Login(ctap);
        var total = 0;

        // With no RPs the authenticator answers 0x2E (no credentials), which Ctap2 must report as
        // success with an empty list.
        Assert.Equal(WIN32_ERROR.NO_ERROR, ctap.CredentialManagementEnumerateRps(key.Token, secret, out var rps, ref total));
        Assert.Empty(rps);
    }

    [Fact]
    public void PreReleaseKey_AfterGetInfoGetsCredentialManagementAsPrototypeCommand()
    {
        var (key, ctap) = Create();
        // A prototype key rejects commands 0x09 and 0x0A. Ctap2 can send 0x41 only after getInfo
        // has shown FIDO_2_1_PRE, so GetInfo must run first.
        key.Prototype = true;
        key.Info = CBORObject.NewMap().Add(1, CBORObject.NewArray().Add("FIDO_2_0").Add("FIDO_2_1_PRE"));
        key.Rps = [(CBORObject.NewMap().Add("id", "a.example"), [0xA1], [])];
        var total = 0;

        Assert.Equal(WIN32_ERROR.NO_ERROR, ctap.AuthenticatorGetInfo(out _));
        Assert.Equal(WIN32_ERROR.NO_ERROR, ctap.CredentialManagementEnumerateRps(key.Token, Login(ctap), out var rps, ref total));
        Assert.Equal(("a.example", 1), (rps.Single().id, total));
    }

    [Fact]
    public void EnrollBeginThenNextSample_KeepTheTemplateAndCountDown()
    {
        // Remaining starts at 2 and the authenticator counts it down before each answer, so
        // enrollBegin reports 1 and the next sample reports 0.
        var (key, ctap) = Create(protocol: 1);
        var secret = Login(ctap);

        Assert.Equal(WIN32_ERROR.NO_ERROR, ctap.BioEnrollmentEnrollBegin(key.Token, secret, 30000, out var enroll));
        Assert.Equal((LastEnrollSampleStatus.CTAP2_ENROLL_FEEDBACK_FP_GOOD, 1u), (enroll.lastEnrollSampleStatus, enroll.remainingSamples));
        Assert.Equal(WIN32_ERROR.NO_ERROR, ctap.BioEnrollmentEnrollCaptureNextSample(key.Token, secret, 30000, ref enroll));
        // The next-sample request must carry the template id from enrollBegin. Otherwise the
        // authenticator answers 0x02.
        Assert.Equal(key.TemplateId, enroll.templateId);
        Assert.Equal(0u, enroll.remainingSamples);
    }

    [Fact]
    public void OtpGetSetting_SendsTheFrameAsVendorApduAndReadsTheAnswer()
    {
        var (key, ctap) = Create();
        // The answer bytes are type, 0x01, digit count, period byte, algorithm and name, followed
        // by status word 90 00. A period byte of 3 must come out as a TimePeriod of 30.
        key.OnApdu = _ => [(byte)OtpType.TOTP, 0x01, 8, 3, (byte)HashAlgorithm.SHA256, .. Encoding.UTF8.GetBytes("Mail"), .. Ok];

        Assert.Equal(WIN32_ERROR.NO_ERROR, ctap.RalnonoOtpGetSetting(4, out var setting));
        // The APDU wraps the frame in a 5-byte header and one trailing byte, with header byte 4
        // holding the frame length.
        Assert.Equal(RalnonoOtp.CreateGetSetting(4), key.Apdus[0][5..^1]);
        Assert.Equal(key.Apdus[0].Length - 6, (int)key.Apdus[0][4]);
        Assert.Equal((OtpType.TOTP, 8, 30, HashAlgorithm.SHA256, "Mail"), (setting.Type, setting.NumDigits, setting.TimePeriod, setting.Algorithm, setting.Name));

        // A code answer is ASCII text followed by the status word.
        key.OnApdu = _ => [.. "042133"u8, .. Ok];
        Assert.Equal(WIN32_ERROR.NO_ERROR, ctap.RalnonoOtpGetVerificationCode(4, OtpType.HOTP, out var code));
        Assert.Equal("042133", code);
    }

    [Theory]
    [InlineData(0x63C2, WIN32_ERROR.ERROR_INVALID_PASSWORD)]
    [InlineData(0x6982, WIN32_ERROR.ERROR_ACCESS_DENIED)]
    [InlineData(0x6A82, WIN32_ERROR.ERROR_APP_DATA_NOT_FOUND)]
    public void OtpStatusWord_MapsToError(int sw, WIN32_ERROR expected)
    {
        var (key, ctap) = Create();
        key.OnApdu = _ => [(byte)(sw >> 8), (byte)sw];

        Assert.Equal(expected, ctap.RalnonoOtpPinAuthenticate("1234"));
    }

    [Fact]
    public void OtpFrameTheBuilderRefuses_IsNotSent()
    {
        var (key, ctap) = Create();

        // The builder refuses a one-digit PIN, so the call fails with ERROR_INVALID_PARAMETER
        // before anything reaches the key.
        Assert.Equal(WIN32_ERROR.ERROR_INVALID_PARAMETER, ctap.RalnonoOtpSetPin("1"));
        Assert.Empty(key.Apdus);
    }

    [Theory]
    [InlineData(0x31, WIN32_ERROR.ERROR_INVALID_PASSWORD)]
    [InlineData(0x34, WIN32_ERROR.ERROR_RETRY)]
    [InlineData(0x2D, WIN32_ERROR.ERROR_OPERATION_ABORTED)]
    [InlineData(0x27, WIN32_ERROR.ERROR_ACCESS_DENIED)]
    [InlineData(0x2F, WIN32_ERROR.ERROR_TIMEOUT)]
    public void CtapStatus_MapsToError(byte status, WIN32_ERROR expected)
    {
        var (key, ctap) = Create();
        key.FailWith = status;

        Assert.Equal(expected, ctap.AuthenticatorReset());
    }

    [Theory]
    [InlineData(0x35, WIN32_ERROR.NO_ERROR)]
    [InlineData(0x31, WIN32_ERROR.NO_ERROR)]
    [InlineData(0x2D, WIN32_ERROR.ERROR_OPERATION_ABORTED)]
    public void SelectDevice_PinErrorsAfterTheTouchMeanSelected(byte status, WIN32_ERROR expected)
    {
        var (key, ctap) = Create();
        key.FailWith = status;

        Assert.Equal(expected, ctap.AuthenticatorSelectDevice());
    }
}
