/*
 * Shared lookup for localized strings: the indexer returns the resource for the current UI
 * culture, or the key itself when there is none.
 */
using FidoKeyManager.Properties;
using System.ComponentModel;
using System.Globalization;
using System.Resources;

namespace FidoKeyManager.Components;

public class TranslationSource : INotifyPropertyChanged
{
    public static TranslationSource Instance { get; } = new TranslationSource();

    private readonly ResourceManager _resManager = Resources.ResourceManager;

    public string this[string key] =>
        _resManager?.GetString(key, CultureInfo.CurrentUICulture) ?? key;

    public void Refresh()
    {
        // "Item[]" is the name WPF bindings use for an indexer, so every indexer binding re-reads
        // its text.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item[]"));
    }

    public event PropertyChangedEventHandler? PropertyChanged;
}
