using System;
using System.Security.Cryptography;
using System.Text;
using COSE;

namespace FidoKeyManager.Fido;

/// <summary>
/// PIN/UV auth protocol 1 or 2 (CTAP 2.1, 6.5.6 and 6.5.7): an ECDH P-256 agreement with the
/// authenticator's key; AES-256-CBC encryption and HMAC-SHA-256 authentication with the derived keys.
/// </summary>
public class SharedSecret
{
    private readonly byte[] _hmacKey;
    private readonly byte[] _aesKey;

    public PinProtocol Protocol { get; }

    /// <summary>
    /// The platform's public key, sent to the authenticator as keyAgreement.
    /// </summary>
    public KeyAgreement PlatformKey { get; }

    public SharedSecret(PinProtocol protocol, KeyAgreement authenticatorKey)
    {
        Protocol = protocol == PinProtocol.Two ? PinProtocol.Two : PinProtocol.One;
        using var ecdh = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        using var peer = ECDiffieHellman.Create(new ECParameters
        {
            Curve = ECCurve.NamedCurves.nistP256,
            Q = new ECPoint { X = authenticatorKey.keyX, Y = authenticatorKey.keyY }
        });
        var z = ecdh.DeriveRawSecretAgreement(peer.PublicKey);
        if (Protocol == PinProtocol.One)
        {
            _hmacKey = _aesKey = SHA256.HashData(z);
        }
        else
        {
            var salt = new byte[32];
            _hmacKey = HKDF.DeriveKey(HashAlgorithmName.SHA256, z, 32, salt, Encoding.ASCII.GetBytes("CTAP2 HMAC key"));
            _aesKey = HKDF.DeriveKey(HashAlgorithmName.SHA256, z, 32, salt, Encoding.ASCII.GetBytes("CTAP2 AES key"));
        }

        var q = ecdh.ExportParameters(false).Q;
        PlatformKey = new KeyAgreement
        {
            type = KeyType.EC2,
            algorithm = Algorithm.ECDH_ES_HKDF_256,
            curve = EllipticCurve.P256,
            keyX = q.X!,
            keyY = q.Y!
        };
    }

    /// <summary>
    /// Protocol 1 uses a zero IV; protocol 2 a random IV that leads the result.
    /// </summary>
    public byte[] Encrypt(byte[] plaintext)
    {
        using var aes = Aes.Create();
        aes.Key = _aesKey;
        if (Protocol == PinProtocol.One)
        {
            return aes.EncryptCbc(plaintext, new byte[16], PaddingMode.None);
        }

        var iv = RandomNumberGenerator.GetBytes(16);
        return [.. iv, .. aes.EncryptCbc(plaintext, iv, PaddingMode.None)];
    }

    public byte[] Decrypt(byte[] ciphertext)
    {
        using var aes = Aes.Create();
        aes.Key = _aesKey;
        return Protocol == PinProtocol.One
            ? aes.DecryptCbc(ciphertext, new byte[16], PaddingMode.None)
            : aes.DecryptCbc(ciphertext.AsSpan(16), ciphertext.AsSpan(0, 16), PaddingMode.None);
    }

    /// <summary>
    /// HMAC-SHA-256 of message under key, cut to 16 bytes for protocol 1.
    /// </summary>
    public byte[] Authenticate(byte[] key, byte[] message)
    {
        var mac = HMACSHA256.HashData(key, message);
        return Protocol == PinProtocol.One ? mac[..16] : mac;
    }

    /// <summary>
    /// Authenticates with the shared secret itself, as setPIN and changePIN do.
    /// </summary>
    public byte[] Authenticate(byte[] message) => Authenticate(_hmacKey, message);
}
