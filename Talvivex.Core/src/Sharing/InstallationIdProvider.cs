using Talvivex.Utilities;

namespace Talvivex.Sharing;

/// <summary>
/// The anonymous id of this installation: a GUID made on first use and kept in a file, so shares,
/// telemetry and Pro proofs made from this machine stay linked without naming the user.
/// </summary>
public sealed class InstallationIdProvider
{
    private static readonly Lazy<InstallationIdProvider> SharedInstance =
        new(() => new InstallationIdProvider(Path.Combine(AppPaths.ApplicationSupportDirectory, "installation-id")));

    private readonly Lazy<string> _current;

    public InstallationIdProvider(string path)
    {
        ArgumentNullException.ThrowIfNull(path);
        // Lazy makes the first read thread-safe, since uploads read the id from background threads.
        _current = new Lazy<string>(() => LoadOrCreate(path));
    }

    public static InstallationIdProvider Shared => SharedInstance.Value;

    public string Current => _current.Value;

    private static string LoadOrCreate(string path)
    {
        try
        {
            if (File.Exists(path) && Guid.TryParse(File.ReadAllText(path).Trim(), out var stored))
                return stored.ToString("D");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // An unreadable file is replaced below.
        }

        var id = Guid.NewGuid().ToString("D");
        try
        {
            if (Path.GetDirectoryName(path) is { Length: > 0 } directory)
                AppPaths.EnsureDirectory(directory);
            File.WriteAllText(path, id);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Unsaved, the id still holds for this run.
        }
        return id;
    }
}
