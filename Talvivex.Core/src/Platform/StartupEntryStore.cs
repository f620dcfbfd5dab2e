namespace Talvivex.Platform;

/// <summary>
/// The per-user startup value Windows reads at sign-in.
/// </summary>
public interface IStartupEntryStore
{
    /// <summary>The registry key that holds this entry, for diagnostics.</summary>
    string KeyPath { get; }

    /// <summary>False when the value is absent, not a string, or unreadable.</summary>
    bool TryRead(string name, out string value);

    /// <summary>Writes the value, creating the key when missing.</summary>
    void Write(string name, string value);

    /// <summary>Removing an absent value is not an error.</summary>
    void Delete(string name);
}

/// <summary>
/// Launch-at-login.
/// </summary>
public interface IStartupItem
{
    /// <summary>
    /// Reports the current state; SetEnabledAsync returns whether the change was applied.
    /// </summary>
    bool IsEnabled { get; }
    Task<bool> SetEnabledAsync(bool enabled);
}
