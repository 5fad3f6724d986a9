using System;

namespace FidoKeyManager.Fido;

/// <summary>
/// PIN/UV auth protocol. None and Zero are both 0: the device has no PIN protocol.
/// </summary>
public enum PinProtocol
{
    None = 0,
    Zero = None,
    One = 1,
    Two = 2
}

/// <summary>
/// pinUvAuthToken permissions of CTAP 2.1.
/// </summary>
[Flags]
public enum Permission
{
    None = 0,
    MakeCredential = 0x01,
    GetAssertion = 0x02,
    CredentialManagement = 0x04,
    BioEnrollment = 0x08,
    LargeBlobWrite = 0x10,
    AuthenticatorConfiguration = 0x20
}

/// <summary>
/// lastEnrollSampleStatus of bioEnrollment. VENDOR_CANT_BUILD takes the value the spec leaves free.
/// </summary>
public enum LastEnrollSampleStatus : uint
{
    CTAP2_ENROLL_FEEDBACK_FP_GOOD = 0x00,
    CTAP2_ENROLL_FEEDBACK_FP_TOO_HIGH = 0x01,
    CTAP2_ENROLL_FEEDBACK_FP_TOO_LOW = 0x02,
    CTAP2_ENROLL_FEEDBACK_FP_TOO_LEFT = 0x03,
    CTAP2_ENROLL_FEEDBACK_FP_TOO_RIGHT = 0x04,
    CTAP2_ENROLL_FEEDBACK_FP_TOO_FAST = 0x05,
    CTAP2_ENROLL_FEEDBACK_FP_TOO_SLOW = 0x06,
    CTAP2_ENROLL_FEEDBACK_FP_POOR_QUALITY = 0x07,
    CTAP2_ENROLL_FEEDBACK_FP_TOO_SKEWED = 0x08,
    CTAP2_ENROLL_FEEDBACK_FP_TOO_SHORT = 0x09,
    CTAP2_ENROLL_FEEDBACK_FP_MERGE_FAILURE = 0x0A,
    CTAP2_ENROLL_FEEDBACK_FP_EXISTS = 0x0B,
    CTAP2_ENROLL_FEEDBACK_VENDOR_CANT_BUILD = 0x0C,
    CTAP2_ENROLL_FEEDBACK_NO_USER_ACTIVITY = 0x0D,
    CTAP2_ENROLL_FEEDBACK_NO_USER_PRESENCE_TRANSITION = 0x0E
}

public class TemplateInfo
{
    public byte[] templateId = [];
    public string? templateFriendlyName;
}

public struct FingerprintSensorInfo
{
    public uint fingerprintKind;
    public uint maxCaptureSamplesRequiredForEnroll;
    public uint maxTemplateFriendlyName;
}

public struct EnrollResponse
{
    public byte[] templateId;
    public LastEnrollSampleStatus lastEnrollSampleStatus;
    public uint remainingSamples;
}

/// <summary>
/// OTP slot type, sent as one byte in the OTP setting frame.
/// </summary>
public enum OtpType : byte
{
    TOTP = 0,
    HOTP = 1
}

/// <summary>
/// OTP HMAC algorithm, sent as one byte in the OTP setting frame.
/// </summary>
public enum HashAlgorithm : byte
{
    SHA1 = 0,
    SHA256 = 1,
    SHA512 = 2
}

public delegate void CardAction(bool present, string readerName);
