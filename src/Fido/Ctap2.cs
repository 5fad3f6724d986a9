/*
 * Talks to a security key in CTAP 2 and in vendor APDUs over whichever link is attached: Hid
 * first, then Pcsc, then the transport given to the internal constructor. A CTAP request is a
 * command byte plus canonical CBOR; Payload builds it, it goes through Exchange and SendCbor to
 * Send, and StatusToError maps the status byte. Vendor commands are APDUs that SendVendor builds,
 * and StatusWordToError maps their status word. SendCmdInit sets Cid, and AuthenticatorGetInfo
 * sets PinProtocol and Fido2Pre, which choose the protocol number in PIN requests and the command
 * bytes for bio and credential management. PIN work starts with a fresh key agreement, and the
 * token-taking commands expect the token and SharedSecret that GetPinToken returns together.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using FidoKeyManager.Models;
using PeterO.Cbor;
using Windows.Win32.Foundation;

namespace FidoKeyManager.Fido;

/// <summary>
/// CTAP 2.1 client over the Hid or Pcsc link that the caller attaches for one action. Every command
/// returns NO_ERROR or the WIN32_ERROR its CTAP status or APDU status word maps to.
/// </summary>
public class Ctap2
{
    /// <summary>
    /// Payload puts one of these bytes in front of the CBOR map of each CTAP2 request.
    /// </summary>
    public const byte AUTH_MAKE_CREDENTIAL = 0x01;
    public const byte AUTH_GET_INFO = 0x04;
    public const byte AUTH_CLIENT_PIN = 0x06;
    public const byte AUTH_RESET = 0x07;
    public const byte AUTH_BIO_ENROLLMENT = 0x09;
    public const byte AUTH_CREDENTIAL_MANAGEMENT = 0x0A;
    public const byte AUTH_SELECTION = 0x0B;
    /// <summary>The prototype commands a CTAP 2.1 pre-release key (Fido2Pre) takes in place of 0x09 and 0x0A.</summary>
    public const byte AUTH_BIO_ENROLLMENT_PRE = 0x40;
    public const byte AUTH_CREDENTIAL_MANAGEMENT_PRE = 0x41;

    /// <summary>
    /// Status bytes that some methods read before StatusToError sees them, because in those places
    /// they mean success or an empty result rather than an error.
    /// </summary>
    private const byte CTAP2_ERR_INVALID_OPTION = 0x2C;
    private const byte CTAP2_ERR_PIN_INVALID = 0x31;
    private const byte CTAP2_ERR_PIN_NOT_SET = 0x35;

    /// <summary>
    /// subCommand values, which ClientPinMap sends under map key 2.
    /// </summary>
    private enum ClientPin
    {
        GetPinRetries = 0x01,
        GetKeyAgreement = 0x02,
        SetPin = 0x03,
        ChangePin = 0x04,
        GetPinToken = 0x05,
        GetPinUvAuthTokenUsingPinWithPermissions = 0x09
    }

    /// <summary>
    /// The vendor commands have no public specification. Each is one APDU: CLA, INS, P1 = the
    /// command, P2 = its argument, then the data; it goes in CTAPHID_MSG over USB and straight to
    /// the selected applet over NFC, and its answer ends with the status word. An OTP command's data
    /// is the frame RalnonoOtp builds. The GetSetting answer mirrors the SetSetting data after the
    /// slot (type, 01, digits, period / 10, algorithm) with the UTF-8 name in place of the secret; the
    /// verification code, serial number and firmware version come back as ASCII text, the
    /// fingerprint count as two bytes (enrolled, maximum).
    /// </summary>
    private static class Vendor
    {
        public const byte Cla = 0x80;
        public const byte Ins = 0x70;
        /// <summary>
        /// Vendor command numbers, which SendVendor sends as P1.
        /// </summary>
        public const byte SerialNumber = 0x01;
        public const byte FirmwareVersion = 0x02;
        public const byte FingerprintCount = 0x03;
        public const byte AtsCheck = 0x04;
        public const byte Otp = 0x05;
    }

    /// <summary>
    /// The byte value goes in P2 of the FirmwareVersion vendor command.
    /// </summary>
    public enum Mcu : byte
    {
        Thd89 = 0,
        Thm36 = 1
    }

    /// <summary>
    /// Fields of the CTAPHID_INIT answer, in the order SendCmdInit reads them; nonce is the one
    /// this client sent.
    /// </summary>
    public class ResponseInit
    {
        public byte[] nonce = Array.Empty<byte>();
        public uint cid;
        public byte protocolVersion;
        public byte majorDeviceVersion;
        public byte minorDeviceVersion;
        public byte buildDeviceVersion;
        public byte capabilities;
    }

    /// <summary>
    /// The parts of the getInfo map that ParseInfo keeps; it skips any other key.
    /// </summary>
    public class Info
    {
        public List<string> versions = new();
        public string? aaguid;
        public Dictionary<string, string> options = new();
        public List<uint> pinUvAuthProtocols = new();
        public uint minPinLength;
        public ulong firmwareVersion;
    }

    /// <summary>
    /// Used only when neither Hid nor Pcsc is set; the internal constructor supplies it.
    /// </summary>
    private readonly ICtapTransport? _transport;

    public Ctap2()
    {
    }

    internal Ctap2(ICtapTransport transport)
    {
        _transport = transport;
    }

    /// <summary>
    /// Set by SendCmdInit and passed as the channel to every Send.
    /// </summary>
    public uint Cid { get; set; }
    /// <summary>
    /// PinProtocol and Fido2Pre are set by AuthenticatorGetInfo, so it has to run before PIN, bio
    /// and credential commands for them to match the key; until then AuthProtocol gives One unless
    /// Two is set, and the standard command bytes go out.
    /// </summary>
    public PinProtocol PinProtocol { get; set; }
    public bool Fido2Pre { get; set; }
    /// <summary>
    /// The caller attaches one link per action; Hid wins when both are set.
    /// </summary>
    public HidHelper? Hid { get; set; }
    public PcscHelper? Pcsc { get; set; }

    /// <summary>
    /// The cast gives the ?? chain a common type, since HidHelper and PcscHelper are different
    /// classes.
    /// </summary>
    private ICtapTransport? Transport => (ICtapTransport?)Hid ?? Pcsc ?? _transport;

    /// <summary>
    /// Every value but Two, Zero included, sends 1, so every ClientPIN request carries 1 or 2.
    /// </summary>
    private PinProtocol AuthProtocol => PinProtocol == PinProtocol.Two ? PinProtocol.Two : PinProtocol.One;

    #region CTAPHID
    /// <summary>
    /// Allocates a channel and keeps it in Cid. NFC has no channels, so there it does nothing.
    /// </summary>
    public WIN32_ERROR SendCmdInit(out ResponseInit response)
    {
        response = new ResponseInit();
        // PC/SC has no CTAPHID channels, so the response stays empty and Cid keeps its value.
        if (Pcsc != null)
        {
            return WIN32_ERROR.NO_ERROR;
        }

        // Eight random bytes, which the answer must echo.
        var nonce = RandomNumberGenerator.GetBytes(8);
        // INIT goes out on the broadcast channel, because no channel exists yet.
        var err = Send(CtapHid.BroadcastCid, CtapHid.Init, nonce, out var data);
        if (err != WIN32_ERROR.NO_ERROR)
        {
            return err;
        }

        // The answer holds the nonce (8 bytes), the channel id (4, big endian) and then protocol,
        // major, minor, build and capabilities at bytes 12 to 16, 17 in all. A shorter answer, or
        // one that echoes another nonce such as a reply to another client on the broadcast
        // channel, fails.
        if (data.Length < 17 || !data.AsSpan(0, 8).SequenceEqual(nonce))
        {
            return WIN32_ERROR.ERROR_GEN_FAILURE;
        }

        response.nonce = nonce;
        response.cid = BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(8));
        response.protocolVersion = data[12];
        response.majorDeviceVersion = data[13];
        response.minorDeviceVersion = data[14];
        response.buildDeviceVersion = data[15];
        response.capabilities = data[16];
        // Every later Send uses this channel.
        Cid = response.cid;
        return WIN32_ERROR.NO_ERROR;
    }

    public WIN32_ERROR SendCmdWink()
    {
        return Send(Cid, CtapHid.Wink, Array.Empty<byte>(), out _);
    }

    /// <summary>
    /// Called from another thread while a command waits for the user; nothing to do with no link.
    /// </summary>
    public WIN32_ERROR SendCmdCancel()
    {
        // Send would give ERROR_GEN_FAILURE when there is no link, so a cancel with nothing
        // attached is counted as done.
        return Transport == null ? WIN32_ERROR.NO_ERROR : Send(Cid, CtapHid.Cancel, Array.Empty<byte>(), out _);
    }
    #endregion

    #region Authenticator
    /// <summary>
    /// Also sets PinProtocol: Two when the device lists it, else One when it lists One or has a
    /// clientPin option, else Zero.
    /// </summary>
    public WIN32_ERROR AuthenticatorGetInfo(out Info info)
    {
        info = new Info();
        var err = SendCbor(AUTH_GET_INFO, null, out var data);
        if (err != WIN32_ERROR.NO_ERROR)
        {
            return err;
        }

        // A malformed map fails here and leaves PinProtocol and Fido2Pre as they were.
        if (!ParseInfo(data, info))
        {
            return WIN32_ERROR.ERROR_GEN_FAILURE;
        }

        // Example: protocols [2, 1] give Two. An empty list with options {clientPin: false} gives
        // One, because only the option's presence is tested, not its value.
        PinProtocol = info.pinUvAuthProtocols.Contains(2) ? PinProtocol.Two
            : info.pinUvAuthProtocols.Contains(1) || info.options.ContainsKey("clientPin") ? PinProtocol.One
            : PinProtocol.Zero;
        Fido2Pre = IsFido2Pre(info.versions);
        return WIN32_ERROR.NO_ERROR;
    }

    /// <summary>A CTAP 2.1 pre-release key lists FIDO_2_1_PRE and not FIDO_2_1.</summary>
    public static bool IsFido2Pre(ICollection<string> versions)
    {
        return versions.Contains("FIDO_2_1_PRE") && !versions.Contains("FIDO_2_1");
    }

    public WIN32_ERROR AuthenticatorReset()
    {
        return SendCbor(AUTH_RESET, null, out _);
    }

    public WIN32_ERROR AuthenticatorSelection()
    {
        return SendCbor(AUTH_SELECTION, null, out _);
    }

    /// <summary>
    /// CTAP 2.0 touch-to-select: makeCredential with an empty pinAuth makes the key wait for a touch
    /// and then answer PIN_NOT_SET or PIN_INVALID, both of which mean it was touched.
    /// </summary>
    public WIN32_ERROR AuthenticatorSelectDevice()
    {
        // Map keys: 1 clientDataHash (32 zero bytes), 2 rp, 3 user, 4 one parameter with alg -7
        // (ES256), 8 a zero-length pinAuth, 9 the protocol. The values only need to be well
        // formed.
        var map = CBORObject.NewMap()
            .Add(1, new byte[32])
            .Add(2, CBORObject.NewMap().Add("id", ".dummy"))
            .Add(3, CBORObject.NewMap().Add("id", new byte[] { 0 }).Add("name", "dummy"))
            .Add(4, CBORObject.NewArray().Add(CBORObject.NewMap().Add("alg", -7).Add("type", "public-key")))
            .Add(8, Array.Empty<byte>())
            .Add(9, (int)AuthProtocol);
        // Exchange rather than SendCbor, because the two PIN statuses must be seen before
        // StatusToError turns them into errors.
        var err = Exchange(Payload(AUTH_MAKE_CREDENTIAL, map), out var status, out _);
        if (err != WIN32_ERROR.NO_ERROR)
        {
            return err;
        }

        // Any other status goes through StatusToError, so a plain success also gives NO_ERROR.
        return status is CTAP2_ERR_PIN_NOT_SET or CTAP2_ERR_PIN_INVALID ? WIN32_ERROR.NO_ERROR : StatusToError(status);
    }
    #endregion

    #region ClientPIN
    public WIN32_ERROR PinGetPinRetries(out PinResponse.PinRetries pinRetries)
    {
        pinRetries = new PinResponse.PinRetries();
        // The answer is parsed only when the send succeeded; a failed send keeps its own error.
        var err = SendCbor(AUTH_CLIENT_PIN, ClientPinMap(ClientPin.GetPinRetries), out var data);
        if (err == WIN32_ERROR.NO_ERROR && !PinResponse.ParseCborPinRetries(data, out pinRetries))
        {
            err = WIN32_ERROR.ERROR_GEN_FAILURE;
        }

        return err;
    }

    public WIN32_ERROR PinSetPin(string newPin)
    {
        return SendNewPin(null, newPin);
    }

    public WIN32_ERROR PinChangePin(string currentPin, string newPin)
    {
        return SendNewPin(currentPin, newPin);
    }

    /// <summary>
    /// setPIN without a current PIN, changePIN with one; the shared secret authenticates newPinEnc
    /// followed by pinHashEnc.
    /// </summary>
    private WIN32_ERROR SendNewPin(string? currentPin, string newPin)
    {
        // The new PIN is checked before any traffic, so an empty or too long PIN costs no key
        // agreement.
        if (!PadPin(newPin, out var padded))
        {
            return WIN32_ERROR.ERROR_INVALID_PASSWORD;
        }

        // Each call makes a new key agreement; no secret is kept between calls.
        var err = CreateSharedSecret(out var secret);
        if (err != WIN32_ERROR.NO_ERROR)
        {
            return err;
        }

        var newPinEnc = secret!.Encrypt(padded);
        // For setPIN, pinHashEnc is empty, so the authenticated bytes are newPinEnc alone.
        var pinHashEnc = currentPin == null ? Array.Empty<byte>() : secret.Encrypt(PinHash(currentPin));
        // Keys 3 keyAgreement, 4 pinAuth, 5 newPinEnc, 6 pinHashEnc; canonical encoding sorts
        // them, whatever order they are added in.
        var map = ClientPinMap(currentPin == null ? ClientPin.SetPin : ClientPin.ChangePin)
            .Add(3, secret.PlatformKey.ToCbor())
            .Add(4, secret.Authenticate([.. newPinEnc, .. pinHashEnc]))
            .Add(5, newPinEnc);
        if (currentPin != null)
        {
            map.Add(6, pinHashEnc);
        }

        return SendCbor(AUTH_CLIENT_PIN, map, out _);
    }

    /// <summary>
    /// getPinToken of CTAP 2.0 keys. On failure the token is empty and the shared secret null.
    /// </summary>
    public WIN32_ERROR PinGetPinToken(string pin, out byte[] token, out SharedSecret? sharedSecret)
    {
        return GetPinToken(pin, null, null, out token, out sharedSecret);
    }

    /// <summary>
    /// An empty rpId is left out of the request.
    /// </summary>
    public WIN32_ERROR PinGetPinUvAuthTokenWithPermission(string pin, Permission permission, string rpId, out byte[] token, out SharedSecret? sharedSecret)
    {
        return GetPinToken(pin, permission, rpId, out token, out sharedSecret);
    }

    private WIN32_ERROR GetPinToken(string pin, Permission? permission, string? rpId, out byte[] token, out SharedSecret? sharedSecret)
    {
        // Both outputs start empty, so every early return leaves them empty.
        token = Array.Empty<byte>();
        sharedSecret = null;
        var err = CreateSharedSecret(out var secret);
        if (err != WIN32_ERROR.NO_ERROR)
        {
            return err;
        }

        // Without a permission this is getPinToken (0x05). With one it is subcommand 0x09, with
        // permissions under key 9 and, when given, rpId under key 10.
        var map = ClientPinMap(permission == null ? ClientPin.GetPinToken : ClientPin.GetPinUvAuthTokenUsingPinWithPermissions)
            .Add(3, secret!.PlatformKey.ToCbor())
            .Add(6, secret.Encrypt(PinHash(pin)));
        if (permission != null)
        {
            map.Add(9, (int)permission.Value);
        }

        if (!string.IsNullOrEmpty(rpId))
        {
            map.Add(10, rpId);
        }

        err = SendCbor(AUTH_CLIENT_PIN, map, out var data);
        if (err != WIN32_ERROR.NO_ERROR)
        {
            return err;
        }

        // Decryption uses the same secret that encrypted the PIN hash, and any exception from
        // parsing or decryption becomes ERROR_GEN_FAILURE.
        try
        {
            if (!PinResponse.ParseCborPinToken(data, out var encrypted))
            {
                return WIN32_ERROR.ERROR_GEN_FAILURE;
            }

            token = secret.Decrypt(encrypted);
        }
        catch (Exception)
        {
            return WIN32_ERROR.ERROR_GEN_FAILURE;
        }

        // The secret is handed out only together with a token. The token-taking commands read the
        // protocol from this secret.
        sharedSecret = secret;
        return WIN32_ERROR.NO_ERROR;
    }

    private WIN32_ERROR CreateSharedSecret(out SharedSecret? secret)
    {
        secret = null;
        // The key's answer is parsed into its agreement key, which SharedSecret combines with a
        // platform key.
        var err = SendCbor(AUTH_CLIENT_PIN, ClientPinMap(ClientPin.GetKeyAgreement), out var data);
        if (err != WIN32_ERROR.NO_ERROR)
        {
            return err;
        }

        // A CryptographicException, from parsing or from SharedSecret, gives ERROR_GEN_FAILURE;
        // other exceptions are not caught here.
        try
        {
            if (!PinResponse.ParseCborKeyAgreement(data, out var key))
            {
                return WIN32_ERROR.ERROR_GEN_FAILURE;
            }

            secret = new SharedSecret(AuthProtocol, key);
            return WIN32_ERROR.NO_ERROR;
        }
        catch (CryptographicException)
        {
            return WIN32_ERROR.ERROR_GEN_FAILURE;
        }
    }

    private CBORObject ClientPinMap(ClientPin subCommand)
    {
        // Every ClientPIN map starts with pinUvAuthProtocol under key 1 and subCommand under key
        // 2.
        return CBORObject.NewMap().Add(1, (int)AuthProtocol).Add(2, (int)subCommand);
    }

    private static byte[] PinHash(string pin)
    {
        // The first 16 bytes of SHA-256 over the UTF-8 PIN, which is the PIN hash the ClientPIN
        // protocol uses.
        return SHA256.HashData(Encoding.UTF8.GetBytes(pin))[..16];
    }

    /// <summary>
    /// The PIN in UTF-8, at most 63 bytes, padded with zeros to 64.
    /// </summary>
    private static bool PadPin(string pin, out byte[] padded)
    {
        padded = new byte[64];
        var bytes = Encoding.UTF8.GetBytes(pin);
        // The limit counts bytes, not characters: 63 ASCII characters pass, while a character that
        // needs several UTF-8 bytes counts several. Example: "1234" gives 4 bytes followed by 60
        // zeros.
        if (bytes.Length == 0 || bytes.Length > 63)
        {
            return false;
        }

        bytes.CopyTo(padded, 0);
        return true;
    }
    #endregion

    #region Credential management
    public WIN32_ERROR CredentialManagementGetCredsMetaData(byte[] token, SharedSecret sharedSecret, ref uint existingResidentCredentialsCount, ref uint maxPossibleRemainingResidentCredentialsCount)
    {
        // The protocol comes from the secret the token was made with, not from PinProtocol.
        var err = SendCbor(CredentialManagementCommand.CreateGetCredsMetadata(token, sharedSecret, sharedSecret.Protocol), out var data);
        if (err == WIN32_ERROR.NO_ERROR && !CredentialManagementResponse.ParseCborGetCredsMetaData(data, ref existingResidentCredentialsCount, ref maxPossibleRemainingResidentCredentialsCount))
        {
            err = WIN32_ERROR.ERROR_GEN_FAILURE;
        }

        return err;
    }

    /// <summary>
    /// A key without credentials answers NO_CREDENTIALS, which gives an empty list and NO_ERROR.
    /// </summary>
    public WIN32_ERROR CredentialManagementEnumerateRps(byte[] token, SharedSecret sharedSecret, out List<RpInfo> rpInfos, ref int totalRps)
    {
        // Lambdas cannot capture out or ref parameters, so locals carry the list and the total,
        // and the total is written back after the loop.
        var list = rpInfos = new List<RpInfo>();
        var total = totalRps;
        var err = Enumerate(
            CredentialManagementCommand.CreateEnumerateRpsBegin(token, sharedSecret, sharedSecret.Protocol),
            CredentialManagementCommand.CreateEnumerateRpsGetNextRp,
            data => CredentialManagementResponse.ParseCborEnumerateRps(data, list, ref total),
            () => total);
        totalRps = total;
        return err;
    }

    public WIN32_ERROR CredentialManagementEnumerateCredentials(byte[] token, SharedSecret sharedSecret, byte[] rpIdHash, out List<CredentialInfo> credentialInfos, ref int totalCredentials)
    {
        var list = credentialInfos = new List<CredentialInfo>();
        var total = totalCredentials;
        var err = Enumerate(
            CredentialManagementCommand.CreateEnumerateCredentialsBegin(token, sharedSecret, rpIdHash, sharedSecret.Protocol),
            CredentialManagementCommand.CreateEnumerateCredentialsGetNextCredential,
            data => CredentialManagementResponse.ParseCborEnumerateCredentials(data, list, ref total),
            () => total);
        totalCredentials = total;
        return err;
    }

    /// <summary>
    /// Sends the begin command, then the get-next command until the total the first answer gave.
    /// </summary>
    private WIN32_ERROR Enumerate(byte[] begin, Func<byte[]> next, Func<byte[], bool> parse, Func<int> total)
    {
        // Status 0x22 or 0x2E, which StatusToError maps to ERROR_APP_DATA_NOT_FOUND, ends with
        // NO_ERROR and nothing parsed.
        var err = SendCbor(begin, out var data);
        if (err == WIN32_ERROR.ERROR_APP_DATA_NOT_FOUND)
        {
            return WIN32_ERROR.NO_ERROR;
        }

        // i counts the parsed answers. total() is read again after each parse because the first
        // answer sets it. Example: total 3 gives begin, next, next, three parses, then a stop at i
        // = 3; a total of 0 or 1 stops after the first parse.
        for (var i = 1; err == WIN32_ERROR.NO_ERROR; i++)
        {
            if (!parse(data))
            {
                return WIN32_ERROR.ERROR_GEN_FAILURE;
            }

            if (i >= total())
            {
                break;
            }

            // A failed get-next ends the loop and its error is returned; the answers parsed so far
            // stay in the list.
            err = SendCbor(next(), out data);
        }

        return err;
    }

    public WIN32_ERROR CredentialManagementDeleteCredential(byte[] token, SharedSecret sharedSecret, PublicKeyCredentialDescriptor credential)
    {
        return SendCbor(CredentialManagementCommand.CreateDeleteCredential(token, sharedSecret, credential, sharedSecret.Protocol), out _);
    }
    #endregion

    #region Bio enrollment
    public WIN32_ERROR BioEnrollmentGetModality(out uint modality)
    {
        modality = 0;
        // Each of these bio methods returns the send's error as it is, and gives ERROR_GEN_FAILURE
        // only when the command succeeded but its answer did not parse.
        var err = SendCbor(BioEnrollment.CreateGetModality(), out var data);
        return err == WIN32_ERROR.NO_ERROR && !BioEnrollmentResponse.ParseCborGetModality(data, out modality) ? WIN32_ERROR.ERROR_GEN_FAILURE : err;
    }

    public WIN32_ERROR BioEnrollmentGetFingerprintSensorInfo(out FingerprintSensorInfo fingerprintSensorInfo)
    {
        fingerprintSensorInfo = new FingerprintSensorInfo();
        var err = SendCbor(BioEnrollment.CreateGetFingerprintSensorInfo(), out var data);
        return err == WIN32_ERROR.NO_ERROR && !BioEnrollmentResponse.ParseCborGetFingerprintSensorInfo(data, out fingerprintSensorInfo) ? WIN32_ERROR.ERROR_GEN_FAILURE : err;
    }

    public WIN32_ERROR BioEnrollmentEnrollBegin(byte[] token, SharedSecret sharedSecret, uint timeoutMilliseconds, out EnrollResponse enrollResponse)
    {
        enrollResponse = new EnrollResponse();
        var err = SendCbor(BioEnrollment.CreateEnrollBegin(token, sharedSecret, timeoutMilliseconds, sharedSecret.Protocol), out var data);
        return err == WIN32_ERROR.NO_ERROR && !BioEnrollmentResponse.ParseCborEnrollBegin(data, out enrollResponse) ? WIN32_ERROR.ERROR_GEN_FAILURE : err;
    }

    /// <summary>
    /// Captures into the template enrollResponse holds from EnrollBegin, and updates its status and
    /// remaining samples.
    /// </summary>
    public WIN32_ERROR BioEnrollmentEnrollCaptureNextSample(byte[] token, SharedSecret sharedSecret, uint timeoutMilliseconds, ref EnrollResponse enrollResponse)
    {
        // The templateId from EnrollBegin names the template, and the same enrollResponse is
        // updated in place.
        var err = SendCbor(BioEnrollment.CreateEnrollCaptureNextSample(token, sharedSecret, enrollResponse.templateId, timeoutMilliseconds, sharedSecret.Protocol), out var data);
        return err == WIN32_ERROR.NO_ERROR && !BioEnrollmentResponse.ParseCborEnrollCaptureNextSample(data, ref enrollResponse) ? WIN32_ERROR.ERROR_GEN_FAILURE : err;
    }

    public WIN32_ERROR BioEnrollmentCancelCurrentEnrollment()
    {
        return SendCbor(BioEnrollment.CreateCancelCurrentEnrollment(), out _);
    }

    /// <summary>
    /// A key without fingerprints answers INVALID_OPTION, which gives an empty list and NO_ERROR.
    /// </summary>
    public WIN32_ERROR BioEnrollmentEnumerateEnrollments(byte[] token, SharedSecret sharedSecret, out List<TemplateInfo> templateInfos)
    {
        templateInfos = new List<TemplateInfo>();
        // Exchange, not SendCbor, so INVALID_OPTION is recognised before StatusToError would map
        // it to ERROR_INVALID_PARAMETER.
        var err = Exchange(BioEnrollment.CreateEnumerateEnrollments(token, sharedSecret, sharedSecret.Protocol), out var status, out var data);
        if (err != WIN32_ERROR.NO_ERROR || status == CTAP2_ERR_INVALID_OPTION)
        {
            return err;
        }

        err = StatusToError(status);
        return err == WIN32_ERROR.NO_ERROR && !BioEnrollmentResponse.ParseCborEnumerateEnrollments(data, templateInfos) ? WIN32_ERROR.ERROR_GEN_FAILURE : err;
    }

    public WIN32_ERROR BioEnrollmentSetFriendlyName(byte[] token, SharedSecret sharedSecret, TemplateInfo templateInfo)
    {
        // A null friendly name is sent as an empty string.
        return SendCbor(BioEnrollment.CreateSetFriendlyName(token, sharedSecret, templateInfo.templateId, templateInfo.templateFriendlyName ?? "", sharedSecret.Protocol), out _);
    }

    public WIN32_ERROR BioEnrollmentRemoveEnrollment(byte[] token, SharedSecret sharedSecret, TemplateInfo templateInfo)
    {
        return SendCbor(BioEnrollment.CreateRemoveEnrollment(token, sharedSecret, templateInfo.templateId, sharedSecret.Protocol), out _);
    }

    public WIN32_ERROR BioEnrollmentGetCount(out uint existingFingerprints, out uint maxFingerprints)
    {
        existingFingerprints = maxFingerprints = 0;
        // The vendor command goes with P2 0 and no data. The answer's first two bytes are the
        // enrolled count and the maximum, and any further bytes are ignored.
        var err = SendVendor(Vendor.FingerprintCount, 0, Array.Empty<byte>(), out var answer);
        if (err == WIN32_ERROR.NO_ERROR)
        {
            if (answer.Length < 2)
            {
                return WIN32_ERROR.ERROR_GEN_FAILURE;
            }

            existingFingerprints = answer[0];
            maxFingerprints = answer[1];
        }

        return err;
    }
    #endregion

    #region Vendor
    public WIN32_ERROR GetSerialNumber(out string serialNumber)
    {
        var err = SendVendor(Vendor.SerialNumber, 0, Array.Empty<byte>(), out var answer);
        // The ASCII answer without trailing NULs and spaces, or empty on any error.
        serialNumber = err == WIN32_ERROR.NO_ERROR ? Text(answer) : "";
        return err;
    }

    public WIN32_ERROR GetInternalFirmwareVersion(out string? firmwareVersion, Mcu mcu)
    {
        // mcu goes in P2; firmwareVersion is null, not empty, on error.
        var err = SendVendor(Vendor.FirmwareVersion, (byte)mcu, Array.Empty<byte>(), out var answer);
        firmwareVersion = err == WIN32_ERROR.NO_ERROR ? Text(answer) : null;
        return err;
    }

    /// <summary>
    /// The key checks the ATS it sends for the given model number and corrects it when it differs.
    /// </summary>
    public WIN32_ERROR CheckAndFixAFD0XAts(byte modelNo)
    {
        // modelNo goes in P2; no data is sent and the answer is ignored.
        return SendVendor(Vendor.AtsCheck, modelNo, Array.Empty<byte>(), out _);
    }

    public WIN32_ERROR RalnonoOtpResetFactoryDefault(byte[] key)
    {
        // A key of any length other than 16 bytes is refused before a frame is built.
        return key.Length != 16 ? WIN32_ERROR.ERROR_INVALID_PARAMETER : SendOtp(() => RalnonoOtp.CreateResetFactoryDefault(key), out _);
    }

    public WIN32_ERROR RalnonoOtpSetSetting(int slot, OtpSetting setting)
    {
        return SendOtp(() => RalnonoOtp.CreateSetSetting(slot, setting), out _);
    }

    public WIN32_ERROR RalnonoOtpSetName(int slot, string name)
    {
        return SendOtp(() => RalnonoOtp.CreateSetName(slot, name), out _);
    }

    public WIN32_ERROR RalnonoOtpGetSetting(int slot, out OtpSetting setting)
    {
        setting = new OtpSetting();
        var err = SendOtp(() => RalnonoOtp.CreateGetSetting(slot), out var answer);
        if (err != WIN32_ERROR.NO_ERROR)
        {
            return err;
        }

        // The answer needs at least the five bytes type, 01, digits, period and algorithm;
        // answer[1] is never read.
        if (answer.Length < 5)
        {
            return WIN32_ERROR.ERROR_GEN_FAILURE;
        }

        setting.Type = (OtpType)answer[0];
        setting.NumDigits = answer[2];
        if (setting.Type == OtpType.TOTP)
        {
            // Example: a byte of 3 gives 30. For other types TimePeriod keeps whatever OtpSetting
            // starts with.
            setting.TimePeriod = answer[3] * 10;
        }

        setting.Algorithm = (HashAlgorithm)answer[4];
        // Everything after byte 5 is the name, so an answer of exactly 5 bytes gives an empty
        // name.
        setting.Name = Encoding.UTF8.GetString(answer, 5, answer.Length - 5);
        return WIN32_ERROR.NO_ERROR;
    }

    public WIN32_ERROR RalnonoOtpGetVerificationCode(int slot, OtpType type, out string code)
    {
        var err = SendOtp(() => RalnonoOtp.CreateGetVerificationCode(slot, type), out var answer);
        code = err == WIN32_ERROR.NO_ERROR ? Text(answer) : "";
        return err;
    }

    public WIN32_ERROR RalnonoOtpPinAuthenticate(string pin)
    {
        return SendOtp(() => RalnonoOtp.CreatePinAuthenticate(pin), out _);
    }

    public WIN32_ERROR RalnonoOtpSetPin(string pin)
    {
        return SendOtp(() => RalnonoOtp.CreateSetPin(pin), out _);
    }

    public WIN32_ERROR RalnonoOtpClearSetting(int slot)
    {
        return SendOtp(() => RalnonoOtp.CreateClearSetting(slot), out _);
    }

    /// <summary>
    /// A frame the builder refuses (PIN length, secret encoding) gives ERROR_INVALID_PARAMETER.
    /// </summary>
    private WIN32_ERROR SendOtp(Func<byte[]> frame, out byte[] answer)
    {
        answer = Array.Empty<byte>();
        byte[] bytes;
        try
        {
            // The frame is built inside the try, so an exception from the builder becomes
            // ERROR_INVALID_PARAMETER instead of escaping.
            bytes = frame();
        }
        catch (Exception)
        {
            return WIN32_ERROR.ERROR_INVALID_PARAMETER;
        }

        return SendVendor(Vendor.Otp, 0, bytes, out answer);
    }

    private WIN32_ERROR SendVendor(byte command, byte argument, byte[] data, out byte[] answer)
    {
        answer = Array.Empty<byte>();
        // Three APDU forms. With no data: header, then Le 00. With up to 255 bytes: a one-byte Lc,
        // the data, then Le 00. With more: extended Lc 00 HH LL, the data, then Le 00 00. Example:
        // 300 bytes give Lc 00 01 2C.
        byte[] apdu = data.Length == 0 ? [Vendor.Cla, Vendor.Ins, command, argument, 0x00]
            : data.Length <= 255 ? [Vendor.Cla, Vendor.Ins, command, argument, (byte)data.Length, .. data, 0x00]
            : [Vendor.Cla, Vendor.Ins, command, argument, 0x00, (byte)(data.Length >> 8), (byte)data.Length, .. data, 0x00, 0x00];
        // The APDU rides in CTAPHID_MSG on the current channel; the transport carries it on from
        // there.
        var err = Send(Cid, CtapHid.Msg, apdu, out var response);
        if (err != WIN32_ERROR.NO_ERROR)
        {
            return err;
        }

        if (response.Length < 2)
        {
            return WIN32_ERROR.ERROR_GEN_FAILURE;
        }

        // The data without the status word is set even when the status word maps to an error.
        answer = response[..^2];
        // Example: an answer ending in 63 C2 gives 0x63C2, which is ERROR_INVALID_PASSWORD.
        return StatusWordToError(response[^2] << 8 | response[^1]);
    }

    private static string Text(byte[] answer)
    {
        // Trailing NULs and spaces are trimmed, and the ASCII decoder turns bytes above 0x7F into
        // '?'.
        return Encoding.ASCII.GetString(answer).TrimEnd('\0', ' ');
    }
    #endregion

    #region Transport
    private WIN32_ERROR Send(uint cid, byte cmd, byte[] data, out byte[] response)
    {
        response = Array.Empty<byte>();
        var transport = Transport;
        // With no link this gives ERROR_GEN_FAILURE instead of throwing.
        return transport == null ? WIN32_ERROR.ERROR_GEN_FAILURE : transport.Send(cid, cmd, data, out response);
    }

    /// <summary>
    /// Sends a CTAP2 request (command byte, then CBOR) and splits the answer into its status and data.
    /// The builders give an empty request when they fail. A pre-release key gets bio enrollment and
    /// credential management under their prototype command bytes.
    /// </summary>
    private WIN32_ERROR Exchange(byte[] request, out byte status, out byte[] data)
    {
        status = 0;
        data = Array.Empty<byte>();
        // An empty request is a failure of the builder and is not sent.
        if (request.Length == 0)
        {
            return WIN32_ERROR.ERROR_INVALID_PARAMETER;
        }

        // Only the first byte changes. Example: 0x0A becomes 0x41, with the same CBOR after it.
        if (Fido2Pre && request[0] is AUTH_BIO_ENROLLMENT or AUTH_CREDENTIAL_MANAGEMENT)
        {
            request = [request[0] == AUTH_BIO_ENROLLMENT ? AUTH_BIO_ENROLLMENT_PRE : AUTH_CREDENTIAL_MANAGEMENT_PRE, .. request[1..]];
        }

        var err = Send(Cid, CtapHid.Cbor, request, out var response);
        if (err != WIN32_ERROR.NO_ERROR)
        {
            return err;
        }

        // An answer must hold at least the status byte.
        if (response.Length == 0)
        {
            return WIN32_ERROR.ERROR_GEN_FAILURE;
        }

        status = response[0];
        // data may be empty, as it is for commands that answer with a status alone.
        data = response[1..];
        return WIN32_ERROR.NO_ERROR;
    }

    private WIN32_ERROR SendCbor(byte[] request, out byte[] data)
    {
        var err = Exchange(request, out var status, out data);
        return err != WIN32_ERROR.NO_ERROR ? err : StatusToError(status);
    }

    private WIN32_ERROR SendCbor(byte command, CBORObject? map, out byte[] data)
    {
        return SendCbor(Payload(command, map), out data);
    }

    private static byte[] Payload(byte command, CBORObject? map)
    {
        // A null map gives the one-byte request that getInfo, reset and selection send.
        return [command, .. map?.EncodeToBytes(CBOREncodeOptions.DefaultCtap2Canonical) ?? Array.Empty<byte>()];
    }

    /// <summary>
    /// CTAP status codes (CTAP1 codes also come in CTAPHID_ERROR) to the errors MainViewModel tells
    /// apart: a wrong PIN, PIN auth blocked until the key is reinserted, a cancel, a denial, a timeout.
    /// </summary>
    internal static WIN32_ERROR StatusToError(byte status)
    {
        // Codes not listed fall to ERROR_GENERIC_COMMAND_FAILED. Example: 0x31 gives
        // ERROR_INVALID_PASSWORD, and 0x22 or 0x2E give ERROR_APP_DATA_NOT_FOUND, which Enumerate
        // reads as an empty list.
        return status switch
        {
            0x00 => WIN32_ERROR.NO_ERROR,
            0x05 or 0x2F or 0x3A => WIN32_ERROR.ERROR_TIMEOUT,
            0x2D => WIN32_ERROR.ERROR_OPERATION_ABORTED,
            0x27 => WIN32_ERROR.ERROR_ACCESS_DENIED,
            0x31 or 0x33 or 0x37 or 0x3F => WIN32_ERROR.ERROR_INVALID_PASSWORD,
            0x34 => WIN32_ERROR.ERROR_RETRY,
            0x30 or 0x32 or 0x35 or 0x36 or 0x3C or 0x40 => WIN32_ERROR.ERROR_NOT_AUTHENTICATED,
            0x19 => WIN32_ERROR.ERROR_ALREADY_EXISTS,
            0x22 or 0x2E => WIN32_ERROR.ERROR_APP_DATA_NOT_FOUND,
            0x01 or 0x02 or 0x03 or 0x11 or 0x12 or 0x14 or 0x2B or 0x2C or 0x3E => WIN32_ERROR.ERROR_INVALID_PARAMETER,
            _ => WIN32_ERROR.ERROR_GENERIC_COMMAND_FAILED
        };
    }

    private static WIN32_ERROR StatusWordToError(int sw)
    {
        // 0x6300 and every word from 0x63C0 to 0x63CF give ERROR_INVALID_PASSWORD; words not
        // listed give ERROR_GENERIC_COMMAND_FAILED.
        return sw switch
        {
            0x9000 => WIN32_ERROR.NO_ERROR,
            0x6300 or (>= 0x63C0 and <= 0x63CF) => WIN32_ERROR.ERROR_INVALID_PASSWORD,
            0x6982 or 0x6983 or 0x6985 => WIN32_ERROR.ERROR_ACCESS_DENIED,
            0x6A82 or 0x6A88 => WIN32_ERROR.ERROR_APP_DATA_NOT_FOUND,
            0x6700 or 0x6A80 or 0x6B00 => WIN32_ERROR.ERROR_INVALID_PARAMETER,
            _ => WIN32_ERROR.ERROR_GENERIC_COMMAND_FAILED
        };
    }

    private static bool ParseInfo(byte[] data, Info info)
    {
        try
        {
            var map = CBORObject.DecodeFromBytes(data, CBOREncodeOptions.DefaultCtap2Canonical);
            foreach (var pair in map.Entries)
            {
                var value = pair.Value;
                // Keys are matched by the text of the CBOR key, so integer key 1 matches "1".
                switch (pair.Key.ToString())
                {
                    case "1":
                        info.versions = value.Values.Select(v => v.AsString()).ToList();
                        break;
                    case "3":
                        // 16 bytes give 32 hex digits, which are printed in the 8-4-4-4-12 form of
                        // a UUID; any other length stays plain hex.
                        var hex = Convert.ToHexString(value.GetByteString()).ToLowerInvariant();
                        info.aaguid = hex.Length == 32 ? $"{hex[..8]}-{hex[8..12]}-{hex[12..16]}-{hex[16..20]}-{hex[20..]}" : hex;
                        break;
                    case "4":
                        foreach (var option in value.Entries)
                        {
                            // ToString of a CBOR boolean gives "true" or "false".
                            info.options[option.Key.AsString()] = option.Value.ToString();
                        }
                        break;
                    case "6":
                        // The conversion is checked: a negative or oversized number throws, and
                        // ParseInfo returns false.
                        info.pinUvAuthProtocols = value.Values.Select(v => v.AsNumber().ToUInt32Checked()).ToList();
                        break;
                    case "13":
                        info.minPinLength = value.AsNumber().ToUInt32Checked();
                        break;
                    case "14":
                        info.firmwareVersion = value.AsNumber().ToUInt64Checked();
                        break;
                }
            }

            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }
    #endregion
}
