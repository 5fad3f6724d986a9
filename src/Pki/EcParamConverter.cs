using System;
using System.Formats.Asn1;
using System.Linq;
using System.Security.Cryptography;

namespace FidoKeyManager.Pki;

public static class EcParamConverter
{
    private static readonly (string Oid, string[] Names)[] _curves =
    [
        ("1.2.840.10045.3.1.7", ["nistP256", "ECDSA_P256", "secp256r1", "prime256v1", "P-256"]),
        ("1.3.132.0.34", ["nistP384", "ECDSA_P384", "secp384r1", "P-384"]),
        ("1.3.132.0.35", ["nistP521", "ECDSA_P521", "secp521r1", "P-521"]),
    ];

    /// <summary>
    /// CKA_EC_PARAMS of a NIST curve: the DER-encoded OBJECT IDENTIFIER of the named curve, found from the
    /// Oid's value or, when that is empty, its friendly name.
    /// </summary>
    public static byte[] GetNistCurveNameBytes(Oid oid)
    {
        string? value = string.IsNullOrEmpty(oid.Value)
            ? _curves.FirstOrDefault(c => c.Names.Contains(oid.FriendlyName, StringComparer.OrdinalIgnoreCase)).Oid
            : _curves.FirstOrDefault(c => c.Oid == oid.Value).Oid;
        if (value == null)
            throw new CryptographicException($"Unsupported curve: {oid.Value ?? oid.FriendlyName}");
        var writer = new AsnWriter(AsnEncodingRules.DER);
        writer.WriteObjectIdentifier(value);
        return writer.Encode();
    }
}
