using System;
using System.Security.Cryptography;
using System.Text;

namespace FidoKeyManager.Pki;

/// <summary>
/// DPAPI for the current user; the protected bytes travel as base64 text.
/// </summary>
public static class DataProtectionHelper
{
    public static string EncryptString(string plainText)
    {
        byte[] data = ProtectedData.Protect(Encoding.UTF8.GetBytes(plainText), null, DataProtectionScope.CurrentUser);
        return Convert.ToBase64String(data);
    }

    public static string DecryptString(string encryptedText)
    {
        byte[] data = ProtectedData.Unprotect(Convert.FromBase64String(encryptedText), null, DataProtectionScope.CurrentUser);
        return Encoding.UTF8.GetString(data);
    }
}
