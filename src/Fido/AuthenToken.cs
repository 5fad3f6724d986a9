/*
 * Holds the PIN token and shared secret for one Ctap2 device. GenToken fills both, so GetToken
 * returns an empty array and GetSharedSecret returns the default value until GenToken has run.
 */
using System;
using Windows.Win32.Foundation;

namespace FidoKeyManager.Fido;

public class AuthenToken
{
    private byte[] _token;
    private SharedSecret _sharedSecret;
    private readonly Ctap2 _ctap2;

    public AuthenToken(Ctap2 ctap2)
    {
        _token = Array.Empty<byte>();
        _ctap2 = ctap2;
    }

    public byte[] GetToken()
    {
        return _token;
    }

    public SharedSecret GetSharedSecret()
    {
        return _sharedSecret;
    }

    public WIN32_ERROR GenToken(string pin, Permission permission)
    {
        WIN32_ERROR result;
        // Fido2Pre selects the older PIN token call, which ignores the permission argument.
        // Otherwise the permission and an empty string go to the permission-based call, and that
        // call's result code is returned unchanged.
        if (_ctap2.Fido2Pre)
        {
            result = _ctap2.PinGetPinToken(pin, out _token, out _sharedSecret);
        }
        else
        {
            result = _ctap2.PinGetPinUvAuthTokenWithPermission(pin, permission, "", out _token, out _sharedSecret);
        }

        return result;
    }
}
