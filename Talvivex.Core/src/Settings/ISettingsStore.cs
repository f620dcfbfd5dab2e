namespace Talvivex.Settings;

/// <summary>
/// String key-value persistence.
/// </summary>
public interface ISettingsStore
{
    /// <summary>
    /// Returns false when the key is absent, in which case value must not be used.
    /// </summary>
    bool TryGetString(string key, out string value);
    /// <summary>
    /// A null value removes the key.
    /// </summary>
    void SetString(string key, string? value);
    bool ContainsKey(string key);
}
