namespace Talvivex.Platform;

/// <summary>
/// Decides whether the running executable lives in a protected install
/// location (Program Files / LocalAppData\Programs) as opposed to a
/// development checkout.
///
/// This gates the first-launch auto-enable of auto-start: enabling
/// startup registers the executable's full path, so it must not be
/// flipped on while Talvivex is being run from a build/publish folder —
/// that would make every developer's machine start their in-progress
/// build at logon.
///
/// Path logic only; the caller supplies environment values and the
/// production development-root table. Tests can inject both without
/// mutating process-global state.
/// </summary>
public static class StartupInstallLocation
{
    /// <summary>
    /// Candidate install roots derived from the given environment
    /// variable values. Every populated root is returned in every
    /// process architecture, so a 32-bit host running on 64-bit
    /// Windows still recognises Program Files.
    /// </summary>
    public static IReadOnlyList<string> ProgramRoots(
        IReadOnlyDictionary<string, string> environment)
    {
        ArgumentNullException.ThrowIfNull(environment);

        var roots = new List<string>();
        foreach (var name in new[] { "ProgramFiles", "ProgramFiles(x86)", "ProgramW6432" })
        {
            var value = Value(environment, name);
            if (!string.IsNullOrWhiteSpace(value)) roots.Add(value);
        }
        // Combined before the emptiness check; with no LOCALAPPDATA this is just "Programs" and is
        // discarded by the next line.
        var localAppData = Path.Combine(Value(environment, "LOCALAPPDATA"), "Programs");
        if (!string.IsNullOrWhiteSpace(Value(environment, "LOCALAPPDATA")))
            roots.Add(localAppData);

        // A bare "C:" gets a separator so the root becomes C:\Program Files, not the
        // drive-relative C:Program Files.
        var systemDrive = Value(environment, "SystemDrive").Trim();
        if (systemDrive.Length > 0)
        {
            if (!systemDrive.EndsWith(Path.DirectorySeparatorChar))
                systemDrive += Path.DirectorySeparatorChar;
            roots.Add(Path.Combine(systemDrive, "Program Files"));
        }

        // Duplicates are common, since ProgramFiles, ProgramW6432 and the SystemDrive root often
        // name the same folder.
        return [.. roots.Distinct(StringComparer.OrdinalIgnoreCase)];
    }

    public static bool IsInstalled(
        string executablePath,
        IReadOnlyList<string> programRoots,
        IReadOnlyList<string> developmentRoots)
    {
        if (string.IsNullOrWhiteSpace(executablePath)) return false;
        var directory = Path.GetDirectoryName(Path.GetFullPath(executablePath));
        if (string.IsNullOrEmpty(directory)) return false;

        // Development roots are checked first, so a checkout nested inside an install root still
        // counts as not installed.
        foreach (var root in developmentRoots)
            if (IsUnder(directory, root)) return false;
        foreach (var root in programRoots)
            if (IsUnder(directory, root)) return true;
        return false;
    }

    public static bool IsUnder(string directory, string root)
    {
        if (string.IsNullOrWhiteSpace(root)) return false;
        string full;
        try { full = Path.GetFullPath(root); }
        catch (Exception ex) when (
            ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return false;
        }
        // Windows paths are case-insensitive; elsewhere an exact match is required.
        var comparison = OperatingSystem.IsWindows()
            ? StringComparison.OrdinalIgnoreCase
            : StringComparison.Ordinal;
        // Trailing separators are trimmed before appending one, so C:\Apps and C:\Apps\ both match
        // C:\Apps\x but not C:\AppsOld.
        if (directory.Equals(full, comparison)) return true;
        return directory.StartsWith(
            full.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                + Path.DirectorySeparatorChar,
            comparison);
    }

    private static string Value(
        IReadOnlyDictionary<string, string> environment,
        string name)
    {
        return environment.TryGetValue(name, out var value)
            ? value ?? string.Empty
            : string.Empty;
    }
}
