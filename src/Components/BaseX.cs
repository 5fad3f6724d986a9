/*
 * Turns a Base32 or Base64 string into bytes or lowercase hex. Whitespace is stripped,
 * DetectEncoding ranks the two encodings, and ToBytesFromBaseX tries each decoder in that order
 * and returns the first result that doesn't throw. If both decoders throw, the last error goes to
 * the caller.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace FidoKeyManager.Components;

public static partial class BaseX
{
    private enum EncodingType
    {
        Base64,
        Base32
    }

    public static string ToHexFromBaseX(string input)
    {
        // BitConverter gives dash-separated uppercase pairs such as "0A-FF", so removing the
        // dashes and lowercasing yields "0aff".
        return BitConverter.ToString(ToBytesFromBaseX(input)).Replace("-", "").ToLowerInvariant();
    }

    public static byte[] ToBytesFromBaseX(string input)
    {
        ArgumentNullException.ThrowIfNull(input);
        input = input.Trim();
        if (input.Length == 0)
        {
            // Null throws, while empty or all-whitespace input returns an empty array before
            // detection runs.
            return [];
        }

        var cleanInput = BaseXRegex().Replace(input, "");
        var encodingTypes = DetectEncoding(cleanInput);
        Exception? lastException = null;
        // DetectEncoding always returns both types, so a failing first decoder still leaves the
        // second one to try.
        foreach (var type in encodingTypes)
        {
            try
            {
                if (type == EncodingType.Base64)
                {
                    return DecodeBase64Lenient(cleanInput);
                }
                if (type == EncodingType.Base32)
                {
                    return DecodeBase32(cleanInput);
                }
            }
            catch (Exception ex)
            {
                lastException = ex;
            }
        }
        throw lastException ?? new FormatException("Input is not valid Base32 or Base64.");
    }

    private static EncodingType[] DetectEncoding(string s)
    {
        // Base32 pads to a multiple of eight characters. That padding tells nothing of the case
        // or the alphabet, so it is left out of both checks.
        var body = s.Length % 8 == 0 ? s.TrimEnd('=') : s;
        // Estrai la parte "alfabetica" (senza numeri)
        var sNoDigits = new string(body.Where(c => !char.IsDigit(c)).ToArray());

        // Indicatori forti
        bool allLower = sNoDigits.All(char.IsLower);
        bool allUpper = sNoDigits.All(char.IsUpper);
        bool hasPlusSlash = s.Any(c => c == '+' || c == '/');
        bool hasZeroEightOrNine = s.Any(c => "89".Contains(c) || c == '0');

        // Base32: solo A-Z e 2-7 senza distinzione di maiuscole (niente 0/1/8/9), niente '+' '/', no '=' nel body cleaned
        var upper = body.ToUpperInvariant();
        // Base32 must use only its alphabet, ignoring case, with no 0, 8 or 9, while Base64 here
        // also needs at least one 0, 8 or 9. Example: "MZXW6===" has length 8, so body is "MZXW6";
        // it is all upper case, valid for Base32 and invalid for Base64, so Base32 is tried first.
        bool isValidBase32 = upper.All(c => "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567".Contains(c)) && !hasZeroEightOrNine;

        // Base64: caratteri AZ az 0-9 + / =
        bool isValidBase64 = s.All(c => "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789+/=".Contains(c)) && hasZeroEightOrNine;

        // Se ha '+' o '/' -> è quasi sicuramente Base64
        if (hasPlusSlash || !(allLower || allUpper) || (isValidBase64 && !isValidBase32))
        {
            // A plus or slash, mixed case, or a Base64-only match puts Base64 first.
            return [EncodingType.Base64, EncodingType.Base32];
        }
        else if ((!isValidBase64) && isValidBase32)
        {
            return [EncodingType.Base32, EncodingType.Base64];
        }

        // fallback: prova Base64 poi Base32 (First "lenient" ma più probabile)
        return [EncodingType.Base64, EncodingType.Base32];
    }

    private static byte[] DecodeBase64Lenient(string s)
    {
        s = BaseXRegex().Replace(s, "");

        if (s.Any(c => !char.IsLetterOrDigit(c) && c != '+' && c != '/' && c != '='))
        {
            throw new FormatException("Invalid characters for Base64.");
        }

        // Missing padding is restored to a multiple of four: a length of 6 gets (4 - 2) % 4 = 2
        // '=' signs, and a length of 8 gets none.
        int pad = (4 - (s.Length % 4)) % 4;
        if (pad > 0)
        {
            s += new string('=', pad);
        }

        return Convert.FromBase64String(s);
    }

    private static byte[] DecodeBase32(string input)
    {
        // Pulisci input e rimuovi padding
        if (string.IsNullOrEmpty(input)) return [];
        var s = BaseXRegex().Replace(input, "");
        // Trailing '=' is dropped and letters are upper-cased, so lowercase Base32 is accepted.
        s = s.TrimEnd('=').ToUpperInvariant();

        // Verifica caratteri validi prima di decodificare
        foreach (var ch in s)
        {
            if (!((ch >= 'A' && ch <= 'Z') || "234567".Contains(ch)))
            {
                throw new FormatException($"Invalid character '{ch}' for Base32.");
            }
        }

        var outBytes = new System.Collections.Generic.List<byte>();
        int buffer = 0, bitsInBuffer = 0;

        foreach (var ch in s)
        {
            int val = Base32CharToValue(ch);
            // Each character adds five bits. Whenever eight or more bits are held, the top eight
            // are emitted as a byte. Example: "MY" is 12 then 24, giving a buffer of 408 with 10
            // bits; 408 >> 2 = 102 is emitted, and the two leftover bits are dropped at the end.
            buffer = (buffer << 5) | val;
            bitsInBuffer += 5;
            if (bitsInBuffer >= 8)
            {
                bitsInBuffer -= 8;
                int b = (buffer >> bitsInBuffer) & 0xFF;
                outBytes.Add((byte)b);
            }
        }

        return [.. outBytes];
    }

    /// <summary>
    /// Maps A-Z to 0-25 and 2-7 to 26-31.
    /// </summary>
    private static int Base32CharToValue(char c)
    {
        if (c >= 'A' && c <= 'Z')
        {
            return c - 'A';
        }

        return c switch
        {
            '2' => 26,
            '3' => 27,
            '4' => 28,
            '5' => 29,
            '6' => 30,
            '7' => 31,
            _ => throw new FormatException($"Invalid Base32 character '{c}'.")
        };
    }

    /// <summary>
    /// Matches runs of whitespace, which each decoding step removes.
    /// </summary>
    [GeneratedRegex(@"\s+")]
    private static partial Regex BaseXRegex();
}
