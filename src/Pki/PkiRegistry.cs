using Microsoft.Win32;
using System;
using System.Collections.Generic;

namespace FidoKeyManager.Pki;

public static class PkiRegistry
{
    private const string SmartCardsKey = @"SOFTWARE\Microsoft\Cryptography\Calais\SmartCards\";

    /// <summary>
    /// The values (such as ATR and ATRMask) of a card in the Windows smart card database, by value name;
    /// empty when the card is not registered.
    /// </summary>
    public static Dictionary<string, object> ReadAllValues(string cardName)
    {
        var values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        using RegistryKey? key = Registry.LocalMachine.OpenSubKey(SmartCardsKey + cardName);
        if (key == null)
            return values;
        foreach (string name in key.GetValueNames())
        {
            if (key.GetValue(name) is object value)
                values[name] = value;
        }
        return values;
    }
}
