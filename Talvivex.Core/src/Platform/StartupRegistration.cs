/*
 * Manages the app's logon-start entry through two injected stores: the Run store holds the command
 * line under EntryName, and the marker store records that first launch was configured. Enabling
 * writes the quoted command line, then the marker. Disabling only deletes the entry.
 * EnableOnFirstLaunchIfNeeded checks the marker first, so once the marker exists, later launches
 * leave the setting alone.
 */
using System.Security;

namespace Talvivex.Platform;

public sealed class StartupRegistration : IStartupItem
{
    public const string EntryName = "Talvivex";
    public const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    public const string MarkerKeyPath = @"Software\Talvivex";
    public const string FirstLaunchMarkerName = "FirstLaunchConfigured";

    private readonly IStartupEntryStore _runStore;
    private readonly IStartupEntryStore _markerStore;

    public StartupRegistration(
        IStartupEntryStore runStore,
        IStartupEntryStore markerStore,
        string executablePath,
        string? arguments = null)
    {
        ArgumentNullException.ThrowIfNull(runStore);
        ArgumentNullException.ThrowIfNull(markerStore);
        if (string.IsNullOrWhiteSpace(executablePath))
            throw new ArgumentException("executable path required", nameof(executablePath));
        _runStore = runStore;
        _markerStore = markerStore;
        ExecutablePath = executablePath;
        Arguments = arguments ?? string.Empty;
    }

    public string ExecutablePath { get; }
    public string Arguments { get; }
    public string KeyPath => _runStore.KeyPath;
    public string CommandLine => StartupCommandLine.Build(ExecutablePath, Arguments);

    /// <summary>
    /// Enabled means a stored entry exists and the executable taken from it, quoted or unquoted,
    /// equals ExecutablePath ignoring case. Arguments are ignored, and an entry naming a different
    /// executable counts as disabled.
    /// </summary>
    public bool IsEnabled =>
        _runStore.TryRead(EntryName, out var stored) &&
        Matches(stored, ExecutablePath);

    /// <summary>
    /// Access, security or I/O failures while writing return false and skip the marker. Other
    /// exceptions propagate.
    /// </summary>
    public bool SetEnabled(bool enabled)
    {
        if (!enabled)
        {
            // Removing an absent value is the desired state. Do not
            // create MarkerKeyPath as a side effect of the user's
            // startup action.
            _runStore.Delete(EntryName);
            return true;
        }

        try
        {
            _runStore.Write(EntryName, CommandLine);
        }
        catch (Exception ex) when (
            ex is UnauthorizedAccessException or
                  SecurityException or
                  IOException)
        {
            return false;
        }
        MarkFirstLaunchConfigured();
        return true;
    }

    public Task<bool> SetEnabledAsync(bool enabled) =>
        Task.FromResult(SetEnabled(enabled));

    public bool EnableOnFirstLaunchIfNeeded()
    {
        // Any stored marker value, even an empty one, means first launch was already handled, so
        // nothing changes and false is returned.
        if (_markerStore.TryRead(FirstLaunchMarkerName, out _))
            return false;
        // An entry that already points at this executable is kept unchanged; only the marker is
        // recorded, and true is returned.
        if (IsEnabled)
        {
            MarkFirstLaunchConfigured();
            return true;
        }
        return SetEnabled(true);
    }

    public bool IsFirstLaunchConfigured =>
        _markerStore.TryRead(FirstLaunchMarkerName, out _);

    private void MarkFirstLaunchConfigured()
    {
        try { _markerStore.Write(FirstLaunchMarkerName, "1"); }
        catch (Exception ex) when (
            ex is UnauthorizedAccessException or
                  SecurityException or
                  IOException)
        {
            // The Run entry is the state that actually changes during
            // first launch. A failed marker only means the next launch
            // may revisit the startup setting once.
        }
    }

    /// <summary>
    /// For example, the stored value "C:\Apps\Talvivex.exe" --tray (with quotes) yields
    /// C:\Apps\Talvivex.exe, which matches c:\apps\talvivex.exe.
    /// </summary>
    private static bool Matches(string stored, string executablePath)
    {
        if (string.IsNullOrWhiteSpace(stored)) return false;
        var storedExecutable = StartupCommandLine.ExtractExecutable(stored);
        return storedExecutable.Equals(executablePath, StringComparison.OrdinalIgnoreCase);
    }
}
