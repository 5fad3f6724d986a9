/*
 * Builds authenticatorBioEnrollment requests for the fingerprint modality as byte arrays. Each
 * builder fills a CBOR map using integer keys from the Insert helpers. Authenticated builders
 * first compute pinUvAuthParam from the modality byte, the subcommand and the canonically encoded
 * subCommandParams. ToPayload then encodes the map and prefixes the Ctap2 bio enrollment command
 * byte. Callers need a pinUvAuthToken and SharedSecret, such as those from AuthenToken, for every
 * builder except the modality, sensor-info and cancel requests.
 */
using System;
using System.Collections.Generic;
using PeterO.Cbor;

namespace FidoKeyManager.Fido;

public class BioEnrollment
{
    /// <summary>
    /// Values start at 1 and count up, so EnrollBegin is 1 and GetFingerprintSensorInfo is 7. They
    /// are cast to bytes and ints on the wire, so reordering members changes the subcommand numbers
    /// that are sent.
    /// </summary>
    public enum SubCommand
    {
        EnrollBegin = 1,
        EnrollCaptureNextSample,
        CancelCurrentEnrollment,
        EnumerateEnrollments,
        SetFriendlyName,
        RemoveEnrollment,
        GetFingerprintSensorInfo
    }

    public struct SubCommandParams
    {
        public byte[] templateId;
        public string templateFriendlyName;
        public uint? timeoutMilliseconds;
    }

    /// <summary>
    /// Every field is nullable, so BioEnrollmentResponse can tell a key missing from the reply
    /// (left null) from one that was present.
    /// </summary>
    public struct Response
    {
        public uint? modality;
        public uint? fingerprintKind;
        public uint? maxCaptureSamplesRequiredForEnroll;
        public byte[] templateId;
        public LastEnrollSampleStatus? lastEnrollSampleStatus;
        public uint? remainingSamples;
        public List<TemplateInfo> templateInfos;
        public uint? maxTemplateFriendlyName;
    }

    public static byte[] CreateGetModality()
    {
        // The map holds only key 6, with no modality or subcommand, and needs no authentication.
        var map = CBORObject.NewMap();
        InsertGetModality(map);
        return ToPayload(map);
    }

    // GetFingerprintSensorInfo
    // modality = 1
    // subCommand = 7
    public static byte[] CreateGetFingerprintSensorInfo()
    {
        var map = CBORObject.NewMap();
        InsertModalityCommand(map);
        InsertSubCommand(map, SubCommand.GetFingerprintSensorInfo);
        return ToPayload(map);
    }

    // EnrollBegin
    // modality = 1
    // subCommand = 1
    public static byte[] CreateEnrollBegin(byte[] pinUvAuthToken, SharedSecret sharedSecret, uint timeout, PinProtocol pinProtocol)
    {
        var command = CBORObject.NewMap();

        // subCommandParams
        var subCommandParams = CBORObject.NewMap();
        // Key 3 inside subCommandParams carries the timeout. EnrollCaptureNextSample reuses key 1
        // for the template id, and SetFriendlyName reuses key 2 for the name.
        subCommandParams.Add(CBORObject.FromObject(3), timeout);

        // The MAC is computed over the same CBORObject that is later embedded at key 3. Both
        // encodings use the CTAP2 canonical options, so the bytes in the payload match the bytes
        // that were authenticated.
        var pinUvAuthParam = GetPinUvAuthParam(pinUvAuthToken, sharedSecret, SubCommand.EnrollBegin, subCommandParams);
        InsertModalityCommand(command);
        InsertSubCommand(command, SubCommand.EnrollBegin);
        InsertSubCommandParams(command, subCommandParams);
        InsertPinUvAuthProtocol(command, pinProtocol);
        InsertPinUvAuthParam(command, pinUvAuthParam);
        return ToPayload(command);
    }

    // EnrollCaptureNextSample
    // modality = 1
    // subCommand = 2
    public static byte[] CreateEnrollCaptureNextSample(byte[] pinUvAuthToken, SharedSecret sharedSecret, byte[] templateId, uint timeout, PinProtocol pinProtocol)
    {
        var command = CBORObject.NewMap();

        // subCommandParams
        var subCommandParams = CBORObject.NewMap();
        subCommandParams.Add(CBORObject.FromObject(1), templateId);
        subCommandParams.Add(CBORObject.FromObject(3), timeout);

        var pinUvAuthParam = GetPinUvAuthParam(pinUvAuthToken, sharedSecret, SubCommand.EnrollCaptureNextSample, subCommandParams);
        InsertModalityCommand(command);
        InsertSubCommand(command, SubCommand.EnrollCaptureNextSample);
        InsertSubCommandParams(command, subCommandParams);
        InsertPinUvAuthProtocol(command, pinProtocol);
        InsertPinUvAuthParam(command, pinUvAuthParam);
        return ToPayload(command);
    }

    // CancelCurrentEnrollment
    // modality = 1
    // subCommand = 3
    public static byte[] CreateCancelCurrentEnrollment()
    {
        // Cancel sends only modality and subcommand, with no params or auth fields.
        var command = CBORObject.NewMap();
        InsertModalityCommand(command);
        InsertSubCommand(command, SubCommand.CancelCurrentEnrollment);
        return ToPayload(command);
    }

    // EnumerateEnrollments
    // modality = 1
    // subCommand = 4
    public static byte[] CreateEnumerateEnrollments(byte[] pinUvAuthToken, SharedSecret sharedSecret, PinProtocol pinProtocol)
    {
        var command = CBORObject.NewMap();
        // Passing null means the MAC covers just the two header bytes, 0x01 0x04.
        var pinUvAuthParam = GetPinUvAuthParam(pinUvAuthToken, sharedSecret, SubCommand.EnumerateEnrollments, null);
        InsertModalityCommand(command);
        InsertSubCommand(command, SubCommand.EnumerateEnrollments);
        InsertPinUvAuthProtocol(command, pinProtocol);
        InsertPinUvAuthParam(command, pinUvAuthParam);
        return ToPayload(command);
    }

    // SetFriendlyName
    // modality = 1
    // subCommand = 5
    public static byte[] CreateSetFriendlyName(byte[] pinUvAuthToken, SharedSecret sharedSecret, byte[] templateId, string friendlyName, PinProtocol pinProtocol)
    {
        var command = CBORObject.NewMap();

        // subCommandParams
        var subCommandParams = CBORObject.NewMap();
        subCommandParams.Add(CBORObject.FromObject(1), templateId);
        subCommandParams.Add(CBORObject.FromObject(2), friendlyName);

        var pinUvAuthParam = GetPinUvAuthParam(pinUvAuthToken, sharedSecret, SubCommand.SetFriendlyName, subCommandParams);
        InsertModalityCommand(command);
        InsertSubCommand(command, SubCommand.SetFriendlyName);
        InsertSubCommandParams(command, subCommandParams);
        InsertPinUvAuthProtocol(command, pinProtocol);
        InsertPinUvAuthParam(command, pinUvAuthParam);
        return ToPayload(command);
    }

    // RemoveEnrollment
    // modality = 1
    // subCommand = 6
    public static byte[] CreateRemoveEnrollment(byte[] pinUvAuthToken, SharedSecret sharedSecret, byte[] templateId, PinProtocol pinProtocol)
    {
        var command = CBORObject.NewMap();

        // subCommandParams
        var subCommandParams = CBORObject.NewMap();
        subCommandParams.Add(CBORObject.FromObject(1), templateId);

        var pinUvAuthParam = GetPinUvAuthParam(pinUvAuthToken, sharedSecret, SubCommand.RemoveEnrollment, subCommandParams);
        InsertModalityCommand(command);
        InsertSubCommand(command, SubCommand.RemoveEnrollment);
        InsertSubCommandParams(command, subCommandParams);
        InsertPinUvAuthProtocol(command, pinProtocol);
        InsertPinUvAuthParam(command, pinUvAuthParam);
        return ToPayload(command);
    }

    /// <summary>
    /// The output is one byte longer than the encoding. For example, a 10-byte CBOR map becomes 11
    /// bytes, with Ctap2.AUTH_BIO_ENROLLMENT at index 0.
    /// </summary>
    private static byte[] ToPayload(CBORObject map)
    {
        var data = map.EncodeToBytes(CBOREncodeOptions.DefaultCtap2Canonical);
        var bytes = new byte[data.Length + 1];
        bytes[0] = Ctap2.AUTH_BIO_ENROLLMENT;
        Array.Copy(data, 0, bytes, 1, data.Length);
        return bytes;
    }

    /// <summary>
    /// Builds the message as modality 0x01, the subcommand byte, then the encoded params, and
    /// returns SharedSecret.Authenticate over it with the token as key. For RemoveEnrollment this
    /// is 0x01 0x06 followed by the encoding of {1: templateId}. A null params map contributes no
    /// bytes.
    /// </summary>
    private static byte[] GetPinUvAuthParam(byte[] pinUvAuthToken, SharedSecret sharedSecret, SubCommand subCommand, CBORObject paramMap)
    {
        // Null params become an empty array, so the copy below moves zero bytes.
        var encodedParams = paramMap?.EncodeToBytes(CBOREncodeOptions.DefaultCtap2Canonical) ?? Array.Empty<byte>();
        var bytes = new byte[2 + encodedParams.Length];
        bytes[0] = 0x01; // modality => Fingerprint (0x01)
        bytes[1] = (byte)subCommand;
        Array.Copy(encodedParams, 0, bytes, 2, encodedParams.Length);

        return sharedSecret.Authenticate(pinUvAuthToken, bytes);
    }

    private static void InsertModalityCommand(CBORObject map)
    {
        map.Add(CBORObject.FromObject(1), 0x01); // modality => Fingerprint (0x01)
    }

    private static void InsertSubCommand(CBORObject map, SubCommand subCmd)
    {
        map.Add(CBORObject.FromObject(2), (int)subCmd); // subCommand
    }

    private static void InsertSubCommandParams(CBORObject map, CBORObject paramMap)
    {
        map.Add(CBORObject.FromObject(3), paramMap); // subCommandParams
    }

    private static void InsertPinUvAuthProtocol(CBORObject map, PinProtocol pinProtocol)
    {
        // The pinProtocol value is converted by CBORObject.FromObject, so its CBOR form depends on
        // that conversion of the PinProtocol type.
        map.Add(CBORObject.FromObject(4), CBORObject.FromObject(pinProtocol)); // pinUvAuthProtocol
    }

    private static void InsertPinUvAuthParam(CBORObject map, byte[] pinUvAuthParam)
    {
        map.Add(CBORObject.FromObject(5), CBORObject.FromObject(pinUvAuthParam)); // pinUvAuthParam
    }

    private static void InsertGetModality(CBORObject map)
    {
        map.Add(CBORObject.FromObject(6), CBORObject.True); // getModality
    }
}
