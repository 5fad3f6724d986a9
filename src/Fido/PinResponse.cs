/*
 * Reads one entry from a CBOR-encoded authenticatorClientPIN response. Each public parser calls
 * Get, which decodes the whole buffer again and returns the value under one integer key, or null.
 * The parser then checks that value's type or size before it reports success.
 */
using System;
using PeterO.Cbor;

namespace FidoKeyManager.Fido;

/// <summary>
/// Parses authenticatorClientPIN responses: key 1 keyAgreement, 2 pinUvAuthToken, 3 pinRetries.
/// Each parser returns false when its key is missing or malformed.
/// </summary>
public class PinResponse
{
    public struct PinRetries
    {
        public int retries;
    }

    public static bool ParseCborPinRetries(byte[] data, out PinRetries pinRetries)
    {
        pinRetries = new PinRetries();
        var value = Get(data, 3);
        if (value == null || !value.IsNumber)
        {
            return false;
        }

        pinRetries.retries = value.AsInt32Value();
        return true;
    }

    public static bool ParseCborKeyAgreement(byte[] data, out KeyAgreement keyAgreement)
    {
        keyAgreement = new KeyAgreement();
        try
        {
            var value = Get(data, 1);
            if (value == null)
            {
                return false;
            }

            keyAgreement = KeyAgreement.FromCbor(value);
            // FromCbor can throw, and the catch below turns that into false; a key with
            // coordinates of any length other than 32 bytes also gives false.
            return keyAgreement.keyX.Length == 32 && keyAgreement.keyY.Length == 32;
        }
        catch (Exception)
        {
            return false;
        }
    }

    public static bool ParseCborPinToken(byte[] data, out byte[] pinUvAuthToken)
    {
        var value = Get(data, 2);
        // A missing key or a value that is not a byte string gives an empty array, so the length
        // check alone tells success.
        pinUvAuthToken = value?.Type == CBORType.ByteString ? value.GetByteString() : Array.Empty<byte>();
        return pinUvAuthToken.Length != 0;
    }

    private static CBORObject? Get(byte[] data, int key)
    {
        try
        {
            // Any decode failure, including input that these canonical options reject, becomes
            // null.
            var map = CBORObject.DecodeFromBytes(data, CBOREncodeOptions.DefaultCtap2Canonical);
            // Input whose top level is not a map also gives null, so callers need only one null
            // check.
            return map.Type == CBORType.Map ? map[key] : null;
        }
        catch (Exception)
        {
            return null;
        }
    }
}
