/*
 * Checks the CTAP2 request builders and response parsers for fingerprint enrollment and credential
 * management against fixed canonical CBOR bytes. Each request payload is one command byte followed
 * by a CTAP2-canonical CBOR map. Decode checks and strips that byte, and AssertAuthenticated
 * recomputes the HMAC-SHA256 over the sub-command prefix and the encoded params, keyed with the
 * fixed Token. Parser tests feed in hand-built CBOR and check both the returned flag and what ends
 * up in the out, ref or list arguments.
 */
using System.Security.Cryptography;
using COSE;
using FidoKeyManager.Fido;
using PeterO.Cbor;
using Xunit;

namespace FidoKeyManager.Tests;

public class FidoCborTests
{
    /// <summary>
    /// Passed as the PIN/UV auth token and also used as the HMAC key for every expected MAC; it
    /// holds the bytes 1 to 32.
    /// </summary>
    private static readonly byte[] Token = Enumerable.Range(1, 32).Select(i => (byte)i).ToArray();
    private static readonly byte[] TemplateId = [0xAB];
    /// <summary>
    /// Thirty-two bytes of 0x11; the same bytes appear inside the expected params hex for
    /// credential sub-command 4.
    /// </summary>
    private static readonly byte[] RpIdHash = Enumerable.Repeat((byte)0x11, 32).ToArray();
    private const string DeleteParams = "A102A26269644301020364747970656A7075626C69632D6B6579";
    /// <summary>
    /// Built anew for each test from a fresh P-256 key; its contents never enter the expected MAC,
    /// which is keyed only with Token.
    /// </summary>
    private readonly SharedSecret _secret;

    public FidoCborTests()
    {
        // Only the public point of this key pair is handed to SharedSecret as the peer key
        // agreement, and the private half is disposed when the constructor ends.
        using var device = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        var q = device.ExportParameters(false).Q;
        _secret = new SharedSecret(PinProtocol.Two, new KeyAgreement { type = KeyType.EC2, curve = EllipticCurve.P256, keyX = q.X!, keyY = q.Y! });
    }

    private static CBORObject Decode(byte[] payload, byte command)
    {
        // The first byte is the command, 0x09 for bio enrollment and 0x0A for credential
        // management in the calls below; only the rest is CBOR.
        Assert.Equal(command, payload[0]);
        return CBORObject.DecodeFromBytes(payload[1..], CBOREncodeOptions.DefaultCtap2Canonical);
    }

    private static byte[] Cbor(CBORObject o) => o.EncodeToBytes(CBOREncodeOptions.DefaultCtap2Canonical);

    private static void AssertAuthenticated(CBORObject map, int firstKey, string expectedParams, string signedPrefix)
    {
        // Params sit at firstKey+1, the protocol at firstKey+2 and the MAC at firstKey+3; an
        // absent params key compares as an empty string, and the MAC then covers the prefix alone.
        var paramsHex = map.ContainsKey(firstKey + 1) ? Convert.ToHexString(Cbor(map[firstKey + 1])) : "";
        Assert.Equal(expectedParams, paramsHex);
        Assert.Equal(2, map[firstKey + 2].AsInt32Value());
        // The MAC input is the hex prefix followed by the re-encoded params, so a builder that
        // encodes params non-canonically fails here even when the values match. Example: bio
        // sub-command 4 with no params signs the two bytes 01 04.
        var expectedMac = HMACSHA256.HashData(Token, Convert.FromHexString(signedPrefix + expectedParams));
        Assert.Equal(expectedMac, map[firstKey + 3].GetByteString());
    }

    [Theory]
    [InlineData(0, "09A106F5")]
    [InlineData(1, "09A201010207")]
    [InlineData(2, "09A201010203")]
    [InlineData(3, "0AA10103")]
    [InlineData(4, "0AA10105")]
    public void UnauthenticatedRequests_EncodeCanonically(int which, string expected)
    {
        // The array positions must match the InlineData 'which' values; none of these builders
        // takes a token, so the output is compared byte for byte with no MAC.
        Func<byte[]>[] builders = [BioEnrollment.CreateGetModality, BioEnrollment.CreateGetFingerprintSensorInfo,
            BioEnrollment.CreateCancelCurrentEnrollment, CredentialManagementCommand.CreateEnumerateRpsGetNextRp,
            CredentialManagementCommand.CreateEnumerateCredentialsGetNextCredential];
        Assert.Equal(expected, Convert.ToHexString(builders[which]()));
    }

    [Theory]
    [InlineData(1, "A103192710")]
    [InlineData(2, "A20141AB03192710")]
    [InlineData(4, "")]
    [InlineData(5, "A20141AB02655468756D62")]
    [InlineData(6, "A10141AB")]
    public void BioEnrollmentRequests_SignModalitySubCommandAndParams(int subCommand, string expectedParams)
    {
        // The default arm covers sub-command 6, remove enrollment; every call uses protocol two,
        // which is the protocol value AssertAuthenticated expects.
        var payload = subCommand switch
        {
            1 => BioEnrollment.CreateEnrollBegin(Token, _secret, 10000, PinProtocol.Two),
            2 => BioEnrollment.CreateEnrollCaptureNextSample(Token, _secret, TemplateId, 10000, PinProtocol.Two),
            4 => BioEnrollment.CreateEnumerateEnrollments(Token, _secret, PinProtocol.Two),
            5 => BioEnrollment.CreateSetFriendlyName(Token, _secret, TemplateId, "Thumb", PinProtocol.Two),
            _ => BioEnrollment.CreateRemoveEnrollment(Token, _secret, TemplateId, PinProtocol.Two)
        };
        var map = Decode(payload, 0x09);
        // Bio enrollment maps carry the modality at key 1 and the sub-command at key 2, which
        // moves the auth fields to keys 3 to 5.
        Assert.Equal((1, subCommand), (map[1].AsInt32Value(), map[2].AsInt32Value()));
        // The signed prefix is the modality byte 01 followed by the sub-command, for example
        // "0105" for set friendly name.
        AssertAuthenticated(map, 2, expectedParams, $"01{subCommand:X2}");
    }

    [Theory]
    [InlineData(1, "")]
    [InlineData(2, "")]
    [InlineData(4, "A10158201111111111111111111111111111111111111111111111111111111111111111")]
    [InlineData(6, DeleteParams)]
    public void CredentialManagementRequests_SignSubCommandAndParams(int subCommand, string expectedParams)
    {
        // The default arm covers sub-command 6, delete credential, whose expected params are
        // DeleteParams.
        var payload = subCommand switch
        {
            1 => CredentialManagementCommand.CreateGetCredsMetadata(Token, _secret, PinProtocol.Two),
            2 => CredentialManagementCommand.CreateEnumerateRpsBegin(Token, _secret, PinProtocol.Two),
            4 => CredentialManagementCommand.CreateEnumerateCredentialsBegin(Token, _secret, RpIdHash, PinProtocol.Two),
            _ => CredentialManagementCommand.CreateDeleteCredential(Token, _secret,
                new PublicKeyCredentialDescriptor { id = [1, 2, 3], type = "public-key" }, PinProtocol.Two)
        };
        var map = Decode(payload, 0x0A);
        // Credential management puts the sub-command at key 1, so the auth fields are at keys 2 to
        // 4 and the signed prefix is the sub-command byte alone.
        Assert.Equal(subCommand, map[1].AsInt32Value());
        AssertAuthenticated(map, 1, expectedParams, $"{subCommand:X2}");
    }

    [Fact]
    public void CredentialManagementRequests_GiveEmptyPayloadOnError()
    {
        // A null shared secret makes each authenticated builder return an empty array instead of
        // throwing.
        Assert.Empty(CredentialManagementCommand.CreateGetCredsMetadata(Token, null!, PinProtocol.Two));
        Assert.Empty(CredentialManagementCommand.CreateEnumerateRpsBegin(Token, null!, PinProtocol.Two));
        Assert.Empty(CredentialManagementCommand.CreateEnumerateCredentialsBegin(Token, null!, RpIdHash, PinProtocol.Two));
        Assert.Empty(CredentialManagementCommand.CreateDeleteCredential(Token, null!, new PublicKeyCredentialDescriptor(), PinProtocol.Two));
    }

    [Theory]
    [InlineData("A10101", true, 1u)]
    [InlineData("A0", false, 0u)]
    public void GetModality_NeedsKey1(string hex, bool ok, uint modality)
    {
        // An empty map yields false and leaves the out value at 0.
        Assert.Equal((ok, modality), (BioEnrollmentResponse.ParseCborGetModality(Convert.FromHexString(hex), out var m), m));
    }

    [Theory]
    [InlineData("A302010304080F", true)]
    [InlineData("A202010304", false)]
    public void FingerprintSensorInfo_NeedsKindSamplesAndNameLength(string hex, bool ok)
    {
        // The rejected input is a two-entry map, while the accepted one has three entries, read
        // back as kind 1, 4 samples and a 15-byte name limit.
        Assert.Equal(ok, BioEnrollmentResponse.ParseCborGetFingerprintSensorInfo(Convert.FromHexString(hex), out var info));
        if (ok)
        {
            Assert.Equal((1u, 4u, 15u), (info.fingerprintKind, info.maxCaptureSamplesRequiredForEnroll, info.maxTemplateFriendlyName));
        }
    }

    [Fact]
    public void Enrollment_BeginNeedsAllFieldsAndNextSampleNeedsStatusAndRemaining()
    {
        var enroll = new EnrollResponse();
        // Each input map lacks a field the parser requires, so both calls return false.
        Assert.False(BioEnrollmentResponse.ParseCborEnrollBegin(Convert.FromHexString("A205000604"), out _));
        Assert.False(BioEnrollmentResponse.ParseCborEnrollCaptureNextSample(Convert.FromHexString("A10503"), ref enroll));
    }

    [Fact]
    public void EnumerateEnrollments_RefillsOnlyWhenKey7IsPresent()
    {
        var list = new List<TemplateInfo> { new() };
        // A failed parse leaves the list unchanged, so it still holds its one placeholder entry.
        Assert.False(BioEnrollmentResponse.ParseCborEnumerateEnrollments(Convert.FromHexString("A0"), list));
        Assert.Single(list);

        var data = CBORObject.NewMap().Add(7, CBORObject.NewArray()
            .Add(CBORObject.NewMap().Add(1, new byte[] { 1 }).Add(2, "Left"))
            .Add(CBORObject.NewMap().Add(1, new byte[] { 2 })));
        // A successful parse replaces the list contents: the placeholder is gone and exactly two
        // templates remain. The second has a null friendly name because its key 2 is missing.
        Assert.True(BioEnrollmentResponse.ParseCborEnumerateEnrollments(Cbor(data), list));
        Assert.Equal(new[] { ("01", (string?)"Left"), ("02", null) }, list.Select(t => (Convert.ToHexString(t.templateId), t.templateFriendlyName)));
    }

    [Theory]
    [InlineData("A10105")]
    [InlineData("A201200214")]
    [InlineData("FF")]
    public void GetCredsMetaData_FailsWithoutBothValidCounts(string hex)
    {
        // The counts are passed by ref and start at zero; the cases are a one-entry map, a
        // two-entry map and a lone 0xFF byte, and none of them parses.
        uint existing = 0, remaining = 0;
        Assert.False(CredentialManagementResponse.ParseCborGetCredsMetaData(Convert.FromHexString(hex), ref existing, ref remaining));
    }

    [Fact]
    public void EnumerateRps_TotalZeroAddsNothing()
    {
        var map = CBORObject.NewMap().Add(3, CBORObject.NewMap().Add("id", "example.com")).Add(4, RpIdHash).Add(5, 0);
        var list = new List<RpInfo>();
        // Total starts at 5, so the assertion proves the parser overwrote it with the response's
        // 0. The rp and hash present in the map are still not added.
        int total = 5;
        Assert.True(CredentialManagementResponse.ParseCborEnumerateRps(Cbor(map), list, ref total));
        Assert.Equal((0, 0), (total, list.Count));
    }

    [Fact]
    public void EnumerateCredentials_ReadsDisplayNamePublicKeyTotalAndCredProtect()
    {
        // Key 8 holds a COSE key with kty 2, alg -7, crv 1 and one-byte x and y, which the parser
        // maps to EC2, ES256 and P-256.
        var map = CBORObject.NewMap()
            .Add(6, CBORObject.NewMap().Add("displayName", "Ann"))
            .Add(8, CBORObject.NewMap().Add(1, 2).Add(3, -7).Add(-1, 1).Add(-2, new byte[] { 4 }).Add(-3, new byte[] { 5 }))
            .Add(9, 3)
            .Add(10, 2);
        var list = new List<CredentialInfo>();
        int total = 0;

        Assert.True(CredentialManagementResponse.ParseCborEnumerateCredentials(Cbor(map), list, ref total));
        var c = Assert.Single(list);
        Assert.Equal((3, 2), (total, c.credProtect));
        Assert.Equal("Ann", c.userEntity.displayName);
        Assert.Equal((KeyType.EC2, Algorithm.ES256, EllipticCurve.P256, "04", "05"),
            (c.keyAgreement.type, c.keyAgreement.algorithm, c.keyAgreement.curve, Convert.ToHexString(c.keyAgreement.keyX), Convert.ToHexString(c.keyAgreement.keyY)));

        // A map header announcing one entry with only its key present is truncated CBOR; the parse
        // fails and the list keeps its one credential.
        Assert.False(CredentialManagementResponse.ParseCborEnumerateCredentials([0xA1, 0x06], list, ref total));
        Assert.Single(list);
    }
}
