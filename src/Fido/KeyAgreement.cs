/*
 * Declares COSE key type, algorithm and curve numbers and a public-key class that moves between
 * these fields and a CBOR map keyed by integer COSE labels. ToCbor writes all five entries and
 * FromCbor reads them back, so a key read from a device can be inspected or sent on unchanged.
 */
using System;
using COSE;
using PeterO.Cbor;

namespace COSE
{
    public enum KeyType
    {
        OKP = 1,
        EC2 = 2
    }

    public enum Algorithm
    {
        ES256 = -7,
        EdDSA = -8,
        ECDH_ES_HKDF_256 = -25
    }

    public enum EllipticCurve
    {
        P256 = 1,
        Ed25519 = 6
    }
}

namespace FidoKeyManager.Fido
{
    /// <summary>
    /// A COSE public key: labels 1 (kty), 3 (alg), -1 (crv), -2 (x) and -3 (y).
    /// </summary>
    public class KeyAgreement
    {
        public KeyType type;
        public Algorithm algorithm;
        public EllipticCurve curve;
        public byte[] keyX = Array.Empty<byte>();
        public byte[] keyY = Array.Empty<byte>();

        internal CBORObject ToCbor()
        {
            return CBORObject.NewMap()
                .Add(1, (int)type)
                .Add(3, (int)algorithm)
                .Add(-1, (int)curve)
                .Add(-2, keyX)
                .Add(-3, keyY);
        }

        /// <summary>
        /// Each of the five labels must be present with an integer or byte-string value as
        /// expected, else reading it throws.
        /// </summary>
        internal static KeyAgreement FromCbor(CBORObject map)
        {
            return new KeyAgreement
            {
                type = (KeyType)map[1].AsInt32Value(),
                algorithm = (Algorithm)map[3].AsInt32Value(),
                curve = (EllipticCurve)map[-1].AsInt32Value(),
                keyX = map[-2].GetByteString(),
                keyY = map[-3].GetByteString()
            };
        }
    }
}
