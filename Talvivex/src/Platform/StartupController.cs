using System.Security;

namespace Talvivex.Platform;

/// <summary>
/// Start at login for the settings and the start-up: the packaged startup task when the app has a
/// package identity, otherwise the user's Run key.
/// </summary>
public static class StartupController
{
    private static readonly Lazy<StartupRegistration> Registration = new(() => new StartupRegistration(
        new RegistryStartupEntryStore(StartupRegistration.RunKeyPath),
        new RegistryStartupEntryStore(StartupRegistration.MarkerKeyPath),
        ExecutablePath));

    private static readonly Lazy<StartupItemRouter> Router = new(() => new StartupItemRouter(
        StartupTaskItem.IsAvailable,
        StartupTaskItem.Shared,
        Registration.Value));

    private static string ExecutablePath =>
        Environment.ProcessPath ?? Path.Combine(AppContext.BaseDirectory, "Talvivex.exe");

    /// <summary>
    /// Where development checkouts live, so a build run from one is never registered to start at
    /// login even when it sits inside an install root.
    /// </summary>
    private static IReadOnlyList<string> DevelopmentRoots =>
        [Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "source")];

    /// <summary>Both startup items read their state without throwing: a value that cannot be read counts as off.</summary>
    public static bool IsEnabled => Router.Value.Current.IsEnabled;

    /// <summary>Whether the change took effect; a refused or failed change answers false.</summary>
    public static async Task<bool> TrySetEnabledAsync(bool enabled)
    {
        try
        {
            return await Router.Value.Current.SetEnabledAsync(enabled);
        }
        catch (Exception exception) when (exception is SecurityException or IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>
    /// Turns start at login on once, at the first launch of an installed copy; after that the
    /// user's choice stands. A packaged app leaves it to the user, and a copy run from a build
    /// folder is never registered.
    /// </summary>
    public static void EnableOnFirstLaunchIfNeeded()
    {
        if (!Router.Value.AutoEnablesOnFirstLaunch) return;
        var environment = Environment.GetEnvironmentVariables()
            .Cast<System.Collections.DictionaryEntry>()
            .ToDictionary(entry => (string)entry.Key, entry => entry.Value as string ?? string.Empty, StringComparer.OrdinalIgnoreCase);
        if (!StartupInstallLocation.IsInstalled(ExecutablePath, StartupInstallLocation.ProgramRoots(environment), DevelopmentRoots)) return;
        Registration.Value.EnableOnFirstLaunchIfNeeded();
    }
}
