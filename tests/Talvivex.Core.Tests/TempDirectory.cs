/*
 * Gives each test its own folder under the system temp path, named with a fresh GUID, and deletes
 * the folder and everything in it on dispose.
 */
namespace Talvivex.Core.Tests;

/// <summary>A fresh folder for one test, removed afterwards.</summary>
public sealed class TempDirectory : IDisposable
{
    public TempDirectory()
    {
        Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "talvivex-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path);
    }

    public string Path { get; }

    public string File(string name) => System.IO.Path.Combine(Path, name);

    public void Dispose()
    {
        // An IOException during cleanup is swallowed so that a file still in use cannot fail the
        // test.
        try { Directory.Delete(Path, recursive: true); } catch (IOException) { }
    }
}
