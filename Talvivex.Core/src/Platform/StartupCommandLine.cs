namespace Talvivex.Platform;

/// <summary>
/// Builds and inspects the command line written to the user Run key
/// (HKCU\...\CurrentVersion\Run). Pure string logic — no registry
/// access — so it stays unit-testable off Windows.
///
/// The executable is always quoted: the paths here can contain
/// spaces, so an unquoted value would be split by the shell at
/// logon and the app would never start.
/// </summary>
public static class StartupCommandLine
{
    public static string Build(string executablePath, string? arguments = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(executablePath);
        // The path is trimmed before quoting, so "C:\A B\v.exe " is stored as "\"C:\A B\v.exe\"".
        var exe = "\"" + executablePath.Trim() + "\"";
        var args = arguments?.Trim();
        return string.IsNullOrEmpty(args) ? exe : exe + " " + args;
    }

    /// <summary>
    /// Pulls the executable path back out of a registry value, handling
    /// both a quoted path and a legacy unquoted one.
    /// </summary>
    public static string ExtractExecutable(string commandLine)
    {
        if (string.IsNullOrWhiteSpace(commandLine)) return string.Empty;
        var trimmed = commandLine.Trim();
        if (trimmed.StartsWith('"'))
        {
            var closing = trimmed.IndexOf('"', 1);
            // An unterminated or empty quote falls back to stripping the quote characters, for
            // example "\"\"" gives an empty path.
            return closing > 1 ? trimmed[1..closing] : trimmed.Trim('"');
        }
        var space = trimmed.IndexOf(' ');
        // An unquoted value is cut at the first space, so a legacy path with spaces yields only
        // its first segment.
        return space >= 0 ? trimmed[..space] : trimmed;
    }
}
