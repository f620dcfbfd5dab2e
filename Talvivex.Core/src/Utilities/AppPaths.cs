namespace Talvivex.Utilities;

/// <summary>
/// Every path is recomputed on each read, and none of these properties create their folder, so
/// callers need EnsureDirectory before writing.
/// </summary>
public static class AppPaths
{
    public static string UserProfile => Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

    public static string LocalAppData => Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

    /// <summary>User Pictures folder; falls back to %USERPROFILE%\Pictures when unset.</summary>
    public static string PicturesDirectory
    {
        get
        {
            // GetFolderPath gives an empty string when the folder can't be resolved; if the
            // profile is also empty, the fallback is the relative path "Pictures".
            string pictures = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
            return string.IsNullOrEmpty(pictures)
                ? Path.Combine(UserProfile, "Pictures")
                : pictures;
        }
    }

    /// <summary>Pictures\Talvivex</summary>
    public static string DefaultSaveDirectory => Path.Combine(PicturesDirectory, "Talvivex");

    /// <summary>%LOCALAPPDATA%\Talvivex — local, non-roaming application data.</summary>
    public static string ApplicationSupportDirectory => Path.Combine(LocalAppData, "Talvivex");

    /// <summary>App settings (JSON).</summary>
    public static string SettingsFile => Path.Combine(ApplicationSupportDirectory, "settings.json");

    /// <summary>Pending events (JSON).</summary>
    public static string PendingEventsFile => Path.Combine(ApplicationSupportDirectory, "pending-events.json");

    /// <summary>Pro entitlement (JSON).</summary>
    public static string ProEntitlementFile => Path.Combine(ApplicationSupportDirectory, "pro-entitlement.json");

    public static string CrashReportsDirectory => Path.Combine(ApplicationSupportDirectory, "crashes");

    /// <summary>
    /// Creates missing parent folders and does nothing if the path already exists; unlike the
    /// delete helpers, failures throw. Returns the path for chaining.
    /// </summary>
    public static string EnsureDirectory(string path)
    {
        Directory.CreateDirectory(path);
        return path;
    }

    /// <summary>Deletes a file if it exists, ignoring I/O and access errors.</summary>
    public static void Delete(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (IOException)
        {
            // Best-effort cleanup.
        }
        catch (UnauthorizedAccessException)
        {
            // Best-effort cleanup.
        }
    }

    /// <summary>Recursively deletes a directory if it exists, ignoring I/O and access errors.</summary>
    public static void DeleteDirectory(string path)
    {
        try
        {
            if (Directory.Exists(path))
            {
                // A locked file stops deletion part way, leaving the rest of the tree in place
                // with no error reported.
                Directory.Delete(path, recursive: true);
            }
        }
        catch (IOException)
        {
            // Best-effort cleanup.
        }
        catch (UnauthorizedAccessException)
        {
            // Best-effort cleanup.
        }
    }
}
