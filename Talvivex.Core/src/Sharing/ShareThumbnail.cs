using Talvivex.Imaging;

namespace Talvivex.Sharing;

public static class ShareThumbnail
{
    public const double DefaultMaxDimension = 880;

    /// <summary>
    /// Encodes a flattened PNG preview up to maxDimension px on the longest side.
    /// Smaller captures keep their dimensions; never upscales. Returns null for an empty image.
    /// </summary>
    public static byte[]? Encode(Bitmap image, double maxDimension = DefaultMaxDimension)
    {
        if (image.Width <= 0 || image.Height <= 0)
            return null;
        int longest = Math.Max(image.Width, image.Height);
        // Scale is capped at 1.0 so small captures keep their size; for example, 1760x990 at 880
        // gives 0.5 and becomes 880x495.
        double scale = Math.Min(1.0, maxDimension / longest);
        // Math.Max(1, ...) keeps a very thin capture from rounding to zero width or height, as in
        // a 4000x1 strip.
        int w = Math.Max(1, (int)Math.Round(image.Width * scale, MidpointRounding.AwayFromZero));
        int h = Math.Max(1, (int)Math.Round(image.Height * scale, MidpointRounding.AwayFromZero));
        // Flatten transparency onto white for the preview.
        using var flat = image.FlattenedOverWhite();
        using var resized = flat.Resized(w, h, highQuality: true);
        return ImageEncoding.PngData(resized);
    }
}
