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
    void SetString(string key, string value);
    bool ContainsKey(string key);
}
