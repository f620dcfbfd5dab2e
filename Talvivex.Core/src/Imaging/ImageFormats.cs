using Talvivex.Utilities;

namespace Talvivex.Imaging;

/// <summary>Stored names, file extensions and labels of the <see cref="ImageFormat"/> values.</summary>
public static class ImageFormats
{
    public static IReadOnlyList<ImageFormat> All { get; } = [ImageFormat.Png, ImageFormat.Jpeg];

    /// <summary>The format stored as <paramref name="rawValue"/>, or null for an unknown or missing one.</summary>
    public static ImageFormat? Parse(string? rawValue)
    {
        foreach (var format in All)
        {
            if (string.Equals(RawValue(format), rawValue, StringComparison.Ordinal)) return format;
        }
        return null;
    }

    /// <summary>The name a format is stored under in the settings.</summary>
    public static string RawValue(ImageFormat format) => format == ImageFormat.Jpeg ? "jpeg" : "png";

    /// <summary>The file name extension, without the dot.</summary>
    public static string FileExtension(ImageFormat format) => format == ImageFormat.Jpeg ? "jpg" : "png";

    /// <summary>The format's name as the settings pickers show it.</summary>
    public static string LocalizedName(ImageFormat format) =>
        L10n.T(format == ImageFormat.Jpeg ? "settings.uploadFormat.jpeg" : "settings.uploadFormat.png");
}
