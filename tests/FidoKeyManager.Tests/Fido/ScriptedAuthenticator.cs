/*
 * Implements the key side of Ctap2's ICtapTransport for tests. Send routes CTAPHID_MSG data to
 * OnApdu and decodes everything else as a CTAP command byte followed by a CBOR map, dispatching on
 * the command to ClientPin, Bio or CredMgmt. ClientPin derives the shared keys from the platform's
 * ECDH key with Derive, then checks encrypted PIN hashes and MACs through Mac and Crypt. Bio and
 * CredMgmt accept a request only if Authorized verifies its pinUvAuthParam against Token. Public
 * fields let a test script the answers and read back what the client sent. _rp and _cred carry
 * enumeration positions between the begin and next subcommands.
 */
using System.Security.Cryptography;
using System.Text;
using FidoKeyManager.Fido;
using PeterO.Cbor;
using Windows.Win32.Foundation;

namespace FidoKeyManager.Tests.Fido;

/// <summary>
/// The authenticator side for Ctap2's transport seam: its own P-256 key and PIN/UV protocol 1 and 2
/// crypto, checking every pinHashEnc and pinUvAuthParam it gets. Vendor APDUs go to OnApdu.
/// </summary>
internal sealed class ScriptedAuthenticator : ICtapTransport
{
    /// <summary>
    /// null means no PIN is set, so every PIN hash check fails.
    /// </summary>
    public string? Pin;
    public int Retries = 8;
    /// <summary>
    /// Handed out encrypted on a successful token request, and also used as the HMAC key that
    /// Authorized checks.
    /// </summary>
    public byte[] Token = RandomNumberGenerator.GetBytes(32);
    /// <summary>
    /// The permissions field (key 9) of the last token request, or null when the request had none
    /// (subcommand 5).
    /// </summary>
    public int? Permissions;
    public int LastPinSubCommand;
    /// <summary>
    /// When set, every CBOR command answers with only this status byte.
    /// </summary>
    public byte? FailWith;
    /// <summary>A CTAP 2.1 pre-release key: bio enrollment and credential management only as 0x40 and 0x41.</summary>
    public bool Prototype;
    public CBORObject Info = CBORObject.NewMap();
    public List<(CBORObject Rp, byte[] Hash, CBORObject[] Creds)> Rps = [];
    public byte[] TemplateId = [0x11, 0x22];
    public uint Remaining = 2;
    public List<byte[]> Apdus = [];
    /// <summary>
    /// By default an APDU gets the bare success status word 90 00.
    /// </summary>
    public Func<byte[], byte[]> OnApdu = _ => [0x90, 0x00];

    private readonly ECDiffieHellman _key = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
    private int _rp, _cred;

    public WIN32_ERROR Send(uint cid, byte cmd, byte[] data, out byte[] response)
    {
        if (cmd == CtapHid.Msg)
        {
            Apdus.Add(data);
            response = OnApdu(data);
            return WIN32_ERROR.NO_ERROR;
        }

        // Byte 0 is the CTAP command. A one-byte request such as getInfo has no CBOR body, so an
        // empty map stands in for it.
        var request = data.Length > 1 ? CBORObject.DecodeFromBytes(data[1..]) : CBORObject.NewMap();
        var (status, answer) = FailWith is { } fail ? (fail, null) : data[0] switch
        {
            0x04 => ((byte)0, Info),
            0x06 => ClientPin(request),
            0x09 when !Prototype => Bio(request),
            0x0A when !Prototype => CredMgmt(request),
            0x40 when Prototype => Bio(request),
            0x41 when Prototype => CredMgmt(request),
            _ => ((byte)0x01, (CBORObject?)null)
        };
        // The answer is the status byte followed by the canonical CBOR map, or just the status
        // byte when there is no map.
        response = [status, .. answer?.EncodeToBytes(CBOREncodeOptions.DefaultCtap2Canonical) ?? []];
        return WIN32_ERROR.NO_ERROR;
    }

    private (byte, CBORObject?) ClientPin(CBORObject r)
    {
        // r[1] is the PIN/UV protocol and r[2] the clientPin subcommand: 1 getPinRetries, 2
        // getKeyAgreement, 3 setPIN, 4 changePIN, and 5 or 9 for a token.
        var p = r[1].AsInt32Value();
        LastPinSubCommand = r[2].AsInt32Value();
        if (LastPinSubCommand == 1)
        {
            return (0, CBORObject.NewMap().Add(3, Retries));
        }

        if (LastPinSubCommand == 2)
        {
            var q = _key.ExportParameters(false).Q;
            // COSE key: kty 2 (EC2), alg -25, crv 1 (P-256), then x and y.
            return (0, CBORObject.NewMap().Add(1, CBORObject.NewMap().Add(1, 2).Add(3, -25).Add(-1, 1).Add(-2, q.X!).Add(-3, q.Y!)));
        }

        var (hmacKey, aesKey) = Derive(p, r[3]);
        if (LastPinSubCommand is 3 or 4)
        {
            var newPinEnc = r[5].GetByteString();
            // setPIN signs newPinEnc only, while changePIN signs newPinEnc followed by pinHashEnc.
            // A bad MAC gives 0x33, and a wrong current PIN gives 0x31.
            var signed = LastPinSubCommand == 3 ? newPinEnc : [.. newPinEnc, .. r[6].GetByteString()];
            if (!Mac(p, hmacKey, signed).SequenceEqual(r[4].GetByteString()))
            {
                return (0x33, null);
            }

            if (LastPinSubCommand == 4 && !PinHashMatches(p, aesKey, r[6]))
            {
                return (0x31, null);
            }

            // The new PIN arrives padded with NULs to a block size, so the padding is trimmed
            // after decryption.
            Pin = Encoding.UTF8.GetString(Crypt(p, aesKey, newPinEnc, false)).TrimEnd('\0');
            return (0, null);
        }

        if (!PinHashMatches(p, aesKey, r[6]))
        {
            return (0x31, null);
        }

        // A missing key 9 gives null, which is how Permissions ends up null for subcommand 5.
        Permissions = r[9]?.AsInt32Value();
        return (0, CBORObject.NewMap().Add(2, Crypt(p, aesKey, Token, true)));
    }

    private (byte, CBORObject?) CredMgmt(CBORObject r)
    {
        // Subcommands are 1 metadata, 2 and 3 RP begin and next, 4 and 5 credential begin and
        // next. Only the begin and metadata calls carry a pinUvAuthParam, which covers the
        // subcommand byte followed by the encoded params.
        var sub = r[1].AsInt32Value();
        if (sub is 1 or 2 or 4 && !Authorized(r[3], r[4], [(byte)sub, .. r[2]?.EncodeToBytes(CBOREncodeOptions.DefaultCtap2Canonical) ?? []]))
        {
            return (0x33, null);
        }

        if (sub == 1)
        {
            return (0, CBORObject.NewMap().Add(1, Rps.Sum(x => x.Creds.Length)).Add(2, 10));
        }

        if (sub is 2 or 3)
        {
            if (Rps.Count == 0)
            {
                return (0x2E, null);
            }

            // A begin call resets the RP cursor, and each next call advances it, so calls must
            // come in begin-then-next order.
            _rp = sub == 2 ? 0 : _rp + 1;
            var map = CBORObject.NewMap().Add(3, Rps[_rp].Rp).Add(4, Rps[_rp].Hash);
            return (0, sub == 2 ? map.Add(5, Rps.Count) : map);
        }

        if (sub == 4)
        {
            // The credential list is chosen by the RP id hash in params key 1. Key 9 of the first
            // answer gives the total count.
            _rp = Rps.FindIndex(x => x.Hash.SequenceEqual(r[2][1].GetByteString()));
            _cred = 0;
            return (0, Rps[_rp].Creds[0].Add(9, Rps[_rp].Creds.Length));
        }

        return (0, Rps[_rp].Creds[++_cred]);
    }

    private (byte, CBORObject?) Bio(CBORObject r)
    {
        var sub = r[2].AsInt32Value();
        // The MAC covers modality 0x01, the subcommand and the encoded params. r[3] must be
        // present, because the bio subcommands used here always send params.
        if (!Authorized(r[4], r[5], [0x01, (byte)sub, .. r[3].EncodeToBytes(CBOREncodeOptions.DefaultCtap2Canonical)]))
        {
            return (0x33, null);
        }

        if (sub == 2 && !r[3][1].GetByteString().SequenceEqual(TemplateId))
        {
            return (0x02, null);
        }

        // Key 5 is the sample status (0, a good sample) and key 6 the remaining count. Only
        // enrollBegin (1) returns the template id in key 4.
        var map = CBORObject.NewMap().Add(5, 0).Add(6, --Remaining);
        return (0, sub == 1 ? map.Add(4, TemplateId) : map);
    }

    private bool Authorized(CBORObject protocol, CBORObject param, byte[] message)
    {
        // Protocol 1 compares the first 16 bytes of the HMAC, protocol 2 all 32.
        return Mac(protocol.AsInt32Value(), Token, message).SequenceEqual(param.GetByteString());
    }

    private bool PinHashMatches(int p, byte[] aesKey, CBORObject pinHashEnc)
    {
        // pinHashEnc must decrypt to the first 16 bytes of SHA-256 over the UTF-8 PIN. Each
        // mismatch costs one retry.
        var ok = Pin != null && Crypt(p, aesKey, pinHashEnc.GetByteString(), false).SequenceEqual(SHA256.HashData(Encoding.UTF8.GetBytes(Pin))[..16]);
        Retries -= ok ? 0 : 1;
        return ok;
    }

    private (byte[] Hmac, byte[] Aes) Derive(int p, CBORObject platformKey)
    {
        // Keys -2 and -3 of the platform's COSE key are its x and y coordinates.
        using var peer = ECDiffieHellman.Create(new ECParameters
        {
            Curve = ECCurve.NamedCurves.nistP256,
            Q = new ECPoint { X = platformKey[-2].GetByteString(), Y = platformKey[-3].GetByteString() }
        });
        var z = _key.DeriveRawSecretAgreement(peer.PublicKey);
        // Protocol 1 uses SHA-256 of the raw ECDH secret as both the HMAC and the AES key.
        if (p == 1)
        {
            var k = SHA256.HashData(z);
            return (k, k);
        }

        // Protocol 2 uses HKDF-SHA-256 with 32 zero bytes as salt, and its two info strings give
        // separate HMAC and AES keys.
        byte[] Hkdf(string info) => HKDF.DeriveKey(HashAlgorithmName.SHA256, z, 32, new byte[32], Encoding.ASCII.GetBytes(info));
        return (Hkdf("CTAP2 HMAC key"), Hkdf("CTAP2 AES key"));
    }

    private static byte[] Mac(int p, byte[] key, byte[] message)
    {
        var mac = HMACSHA256.HashData(key, message);
        return p == 1 ? mac[..16] : mac;
    }

    private static byte[] Crypt(int p, byte[] key, byte[] data, bool encrypt)
    {
        using var aes = Aes.Create();
        aes.Key = key;
        if (encrypt)
        {
            var iv = p == 1 ? new byte[16] : RandomNumberGenerator.GetBytes(16);
            var ct = aes.EncryptCbc(data, iv, PaddingMode.None);
            return p == 1 ? ct : [.. iv, .. ct];
        }

        return p == 1 ? aes.DecryptCbc(data, new byte[16], PaddingMode.None) : aes.DecryptCbc(data[16..], data[..16], PaddingMode.None);
    }
}
