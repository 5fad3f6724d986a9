namespace FidoKeyManager.Components;

/// <summary>
/// A resource key whose text is read through TranslationSource on every use, so it follows the
/// language.
/// </summary>
public class DpiResourceString(string key)
{
    public string Key { get; } = key;

    public string Value => TranslationSource.Instance[Key];

    public override string ToString() => Value;
}
