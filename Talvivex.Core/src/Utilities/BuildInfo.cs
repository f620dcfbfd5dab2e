using System.Globalization;
using System.Runtime.InteropServices;

namespace Talvivex.Utilities;

/// <summary>
/// App version, build number, environment info, and timestamp formatting.
/// </summary>
public static class BuildInfo
{
    /// <summary>
    /// Fixed for this build, whereas Architecture and the OS properties query the running process
    /// and system on each read.
    /// </summary>
    public const string Platform = "windows";

    /// <summary>App version.</summary>
    public static string Version => "1.0.2";

    /// <summary>App build number.</summary>
    public static string Build => "1.0.2";

    /// <summary>Version followed by the build in parentheses, when the build adds information.</summary>
    public static string VersionWithBuild => FormatVersionWithBuild(Version, Build);

    /// <summary>CPU architecture for diagnostics: x64, x86, arm64 or arm.</summary>
    public static string Architecture => RuntimeInformation.ProcessArchitecture switch
    {
        System.Runtime.InteropServices.Architecture.X64 => "x64",
        System.Runtime.InteropServices.Architecture.X86 => "x86",
        System.Runtime.InteropServices.Architecture.Arm64 => "arm64",
        System.Runtime.InteropServices.Architecture.Arm => "arm",
        var other => other.ToString().ToLowerInvariant(),
    };

    /// <summary>Operating system name for diagnostics, derived from the Windows build number.</summary>
    public static string OperatingSystemName =>
        OperatingSystemNameFor(Environment.OSVersion.Version.Build);

    /// <summary>Operating system name and build number, e.g. "Windows 10 (build 19045)".</summary>
    public static string OperatingSystemVersion =>
        $"{OperatingSystemName} (build {Environment.OSVersion.Version.Build})";

    /// <summary>Returns the version alone when version and build are equivalent, otherwise
    /// the version followed by the build in parentheses.</summary>
    public static string FormatVersionWithBuild(string version, string build)
        => Significant(version) == Significant(build)
            ? version
            : $"{version} ({build})";

    /// <summary>Windows release name for an NT build number.</summary>
    public static string OperatingSystemNameFor(int build) => build switch
    {
        >= 22000 => "Windows 11",
        >= 10240 => "Windows 10",
        >= 9600 => "Windows 8.1",
        >= 9200 => "Windows 8",
        >= 7600 => "Windows 7",
        _ => "Windows",
    };

    /// <summary>Formats a timestamp using a pattern with <see cref="CultureInfo.InvariantCulture"/>.</summary>
    /// <remarks>The invariant culture contains English-language format data and never adapts to
    /// the user's calendar or region, so formatted names stay stable in English.</remarks>
    public static string FormatTimestamp(DateTimeOffset moment, string pattern)
        => moment.ToString(pattern, CultureInfo.InvariantCulture);

    /// <summary>
    /// Drops trailing ".0" parts so equivalent versions compare equal: "2.0.0" and "2.0" both give
    /// "2", so FormatVersionWithBuild("2.0.0", "2.0") returns "2.0.0" alone. Version and Build are
    /// both "1.0.2", so VersionWithBuild is "1.0.2".
    /// </summary>
    private static string Significant(string version)
    {
        string trimmed = version.Trim();
        // Loops because several ".0" parts may trail; "1.10" is kept, since only a literal ".0"
        // suffix is removed.
        while (trimmed.EndsWith(".0", StringComparison.Ordinal))
        {
            trimmed = trimmed[..^2];
        }
        // If stripping empties the string, as for ".0", the trimmed original is returned so no
        // version compares as empty.
        return trimmed.Length > 0 ? trimmed : version.Trim();
    }
}
