using System.Globalization;
using Talvivex.Imaging;
using Talvivex.Settings;

namespace Talvivex.Storage;

/// <summary>
/// A failed screenshot save, carrying the directory the attempted write targeted.
/// </summary>
public sealed class ScreenshotStoreException : Exception
{
    public ScreenshotStoreException(SaveError error, string path, Exception? inner = null)
        : base($"{error} ({path})", inner)
    {
        Error = error;
        Path = path;
    }

    public SaveError Error { get; }

    /// <summary>The directory the attempted write targeted — not the file path, which
    /// never existed.</summary>
    public string Path { get; }
}

public sealed class ScreenshotStore
{
    /// <summary>Date portion of the file. Colons are illegal in Windows names
    /// so clock-time uses dots.</summary>
    public const string FileNameFormat = "yyyy-MM-dd 'at' HH.mm.ss";

    public ScreenshotStore(
        string? directory = null,
        ImageFormat format = ImageFormat.Png)
    {
        Directory = string.IsNullOrEmpty(directory) ? AppSettings.DefaultSaveDirectory : directory;
        Format = format;
    }

    public string Directory { get; }

    /// <summary>Applied at save time, so switching formats takes effect without
    /// rebuilding the store.</summary>
    public ImageFormat Format { get; set; }

    /// <summary>
    /// The file name for a screenshot taken at a given moment, in local time
    /// unless another zone is given.
    /// </summary>
    public static string FileName(DateTimeOffset date, TimeZoneInfo? timeZone = null, ImageFormat format = ImageFormat.Png)
    {
        var zone = timeZone ?? TimeZoneInfo.Local;
        // Converts to the target zone so the name shows that zone's wall-clock time.
        var local = TimeZoneInfo.ConvertTime(date, zone);
        var stamp = local.ToString(FileNameFormat, CultureInfo.InvariantCulture);
        // Example: 2024-03-05 14:07:09 local with PNG gives "Talvivex 2024-03-05 at 14.07.09.png".
        return $"Talvivex {stamp}.{ImageFormats.FileExtension(format)}";
    }

    /// <summary>
    /// Writes the file and returns its absolute path. A name collision —
    /// two captures in the same second — gets a <c> (2)</c> suffix rather
    /// than overwriting.
    /// </summary>
    public string Save(byte[] imageData, DateTimeOffset? date = null)
    {
        ArgumentNullException.ThrowIfNull(imageData);

        var directory = Directory;
        System.IO.Directory.CreateDirectory(directory);
        return WriteUnique(imageData, directory, date ?? DateTimeOffset.Now, Format);
    }

    /// <summary>
    /// Encodes the image, then writes it on a background thread and returns its
    /// absolute path.
    /// </summary>
    public async Task<string> SaveAsync(Bitmap image, DateTimeOffset? date = null)
    {
        ArgumentNullException.ThrowIfNull(image);

        // Encoding runs before the directory is touched, so a failed encode leaves nothing behind.
        // The format is read once, so the name always matches the bytes encoded.
        var format = Format;
        var encoded = await ImageEncoding.DataAsync(image, format).ConfigureAwait(false);

        if (encoded is not { } data)
        {
            throw new ScreenshotStoreException(
                SaveError.EncodingFailed, Directory, inner: null);
        }

        return await Task.Run(
            () =>
            {
                var directory = Directory;
                System.IO.Directory.CreateDirectory(directory);
                // A format change made during encoding applies to the next save.
                return WriteUnique(data, directory, date ?? DateTimeOffset.Now, format);
            })
            .ConfigureAwait(false);
    }

    /// <summary>
    /// The existence check and the write have to be one step, or two saves
    /// finishing together in the same second can each pick the same name and
    /// overwrite one another.
    /// </summary>
    private static readonly SemaphoreSlim IoGate = new(1, 1);

    private static string WriteUnique(byte[] imageData, string directory, DateTimeOffset date, ImageFormat format)
    {
        // Synchronous wait; both Save and the background task of SaveAsync pass through this
        // single gate.
        IoGate.Wait();
        try
        {
            var baseName = FileName(date, format: format);
            var stem = System.IO.Path.GetFileNameWithoutExtension(baseName);
            var extension = System.IO.Path.GetExtension(baseName).TrimStart('.');
            var target = System.IO.Path.Combine(directory, baseName);
            // Suffixes start at 2, matching the convention where the first file has no number.
            var suffix = 2;
            // Only the gate orders writes within this process; another process writing the same
            // name between the check and the write can still cause an overwrite.
            while (File.Exists(target))
            {
                target = System.IO.Path.Combine(directory, $"{stem} ({suffix}).{extension}");
                suffix++;
            }

            File.WriteAllBytes(target, imageData);
            return target;
        }
        finally
        {
            IoGate.Release();
        }
    }
}
