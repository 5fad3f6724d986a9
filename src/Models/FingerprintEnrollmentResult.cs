namespace FidoKeyManager.Models;

/// <summary>
/// The feedback shown for the last fingerprint sample while enrolling.
/// </summary>
public enum FingerprintEnrollmentResult
{
    Processing,
    Good,
    Bad
}
