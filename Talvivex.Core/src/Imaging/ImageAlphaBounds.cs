namespace Talvivex.Imaging;

/// <summary>
/// Trimming of fully-transparent borders: finding the smallest rectangle containing every
/// non-transparent pixel lets the host crop a capture down to just the content.
/// </summary>
public static class ImageAlphaBounds
{
    /// <summary>
    /// The smallest rectangle containing every pixel whose alpha is above <paramref name="threshold"/>,
    /// or null when no pixel qualifies (the image is entirely transparent).
    /// </summary>
    public static System.Drawing.Rectangle? ContentRect(Bitmap bitmap, byte threshold = 0)
    {
        var width = bitmap.Width;
        var height = bitmap.Height;
        // A zero-sized image has no content, the same result as an entirely transparent one.
        if (width < 1 || height < 1)
            return null;

        var pixels = bitmap.ToBgraPixels();
        int minX = width, maxX = -1, minY = height, maxY = -1;

        for (var y = 0; y < height; y++)
        {
            var rowStart = y * width * 4;
            for (var x = 0; x < width; x++)
            {
                var alpha = pixels[rowStart + x * 4 + 3];
                // Only alpha strictly above the threshold counts, so the default of 0 keeps any
                // pixel that isn't fully transparent.
                if (alpha <= threshold)
                    continue;
                if (x < minX) minX = x;
                if (x > maxX) maxX = x;
                if (y < minY) minY = y;
                if (y > maxY) maxY = y;
            }
        }

        // The bounds start inverted and stay that way when no pixel qualified.
        if (maxX < minX || maxY < minY)
            return null;

        // Adding 1 makes the inclusive maximum into a width or height. A single pixel at (3,4)
        // gives a rectangle of 3,4,1,1.
        return new System.Drawing.Rectangle(minX, minY, maxX - minX + 1, maxY - minY + 1);
    }

    /// <summary>
    /// A fresh bitmap of just the non-transparent content of <paramref name="bitmap"/>, with the
    /// result's <c>ContentRect</c> describing the crop that produced it. A bitmap with nothing
    /// transparent to trim, or nothing but transparent pixels, comes back as a copy covering the
    /// whole image, flagged by <c>TouchesEdge</c>.
    /// </summary>
    public static Result TrimmingTransparentBorder(Bitmap bitmap, byte threshold = 0)
    {
        var full = new System.Drawing.Rectangle(0, 0, bitmap.Width, bitmap.Height);
        var content = ContentRect(bitmap, threshold);
        // Both the all-transparent case and the nothing-to-trim case return a full copy, so the
        // caller always owns a new bitmap that must be disposed.
        if (content is null || content.Value == full)
            return new Result(bitmap.Clone(), full, TouchesEdge: true);

        return new Result(bitmap.Crop(content.Value), content.Value, TouchesEdge: false);
    }

    public sealed record Result(Bitmap Image, System.Drawing.Rectangle ContentRect, bool TouchesEdge);
}
