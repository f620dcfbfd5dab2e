using System.Security;
using Microsoft.Win32;

namespace Talvivex.Platform;

/// <summary>String values under one key of HKEY_CURRENT_USER, such as the Run key Windows reads at sign-in.</summary>
public sealed class RegistryStartupEntryStore : IStartupEntryStore
{
    /// <param name="keyPath">The key's path under HKEY_CURRENT_USER.</param>
    public RegistryStartupEntryStore(string keyPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(keyPath);
        KeyPath = keyPath;
    }

    public string KeyPath { get; }

    public bool TryRead(string name, out string value)
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(KeyPath);
            if (key?.GetValue(name) is string stored)
            {
                value = stored;
                return true;
            }
        }
        catch (Exception exception) when (exception is SecurityException or IOException or UnauthorizedAccessException)
        {
        }
        value = string.Empty;
        return false;
    }

    /// <summary>Failures throw, as StartupRegistration expects.</summary>
    public void Write(string name, string value)
    {
        using var key = Registry.CurrentUser.CreateSubKey(KeyPath, writable: true);
        key.SetValue(name, value, RegistryValueKind.String);
    }

    public void Delete(string name)
    {
        using var key = Registry.CurrentUser.OpenSubKey(KeyPath, writable: true);
        key?.DeleteValue(name, throwOnMissingValue: false);
    }
}
