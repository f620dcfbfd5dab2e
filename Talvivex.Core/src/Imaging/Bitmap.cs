/*
 * Wraps a GDI+ bitmap and produces new images from it: crops, resizes, a white-flattened copy, a
 * blur and a pixelation, each returned as a separate instance the caller must dispose. Pixel work
 * goes through premultiplied 32-bit BGRA byte buffers that CopyPixels moves in and out of locked
 * bitmap memory. Blurred reads the pixels once, runs horizontal and vertical box passes between
 * two buffers, and writes the final buffer into a new bitmap. Disposal is tracked by one flag that
 * most operations check first.
 */
namespace Talvivex.Imaging;

/// <summary>
/// Owns a GDI+ bitmap reference and exposes the imaging operations the app needs.
/// </summary>
public sealed class Bitmap : IDisposable
{
    /// <summary>
    /// Owned by this instance and released in Dispose; ToGdiBitmap hands out this same object
    /// rather than a copy.
    /// </summary>
    private readonly System.Drawing.Bitmap _bitmap;
    private bool _disposed;

    public int Width { get; }

    public int Height { get; }

    public System.Drawing.Size PixelSize => new(Width, Height);

    public double AspectRatio => Height == 0 ? 0d : (double)Width / Height;

    private Bitmap(System.Drawing.Bitmap bitmap)
    {
        _bitmap = bitmap;
        // Width and Height are read once here so later calls use the cached values.
        Width = bitmap.Width;
        Height = bitmap.Height;
    }

    public static Bitmap Create(int width, int height)
    {
        if (width <= 0)
            throw new ArgumentOutOfRangeException(nameof(width));
        if (height <= 0)
            throw new ArgumentOutOfRangeException(nameof(height));

        return new Bitmap(new System.Drawing.Bitmap(width, height, System.Drawing.Imaging.PixelFormat.Format32bppPArgb));
    }

    /// <summary>
    /// Adopts an existing GDI+ bitmap. The caller transfers ownership of the handle to the returned instance.
    /// </summary>
    public static Bitmap Adopt(System.Drawing.Bitmap bitmap)
    {
        ArgumentNullException.ThrowIfNull(bitmap);
        return new Bitmap(bitmap);
    }

    public static Bitmap FromPixels(byte[] bgra, int width, int height)
    {
        ArgumentNullException.ThrowIfNull(bgra);
        // A buffer holds four bytes per pixel with no row padding, so a 10x2 image needs at least
        // 80 bytes; a longer buffer is accepted and its tail ignored.
        if (bgra.Length < width * height * 4)
            throw new ArgumentException("pixel buffer too small", nameof(bgra));

        var destination = Create(width, height);
        CopyPixels(destination._bitmap, bgra, width, height, write: true);
        return destination;
    }

    public byte[] ToBgraPixels()
    {
        var result = new byte[Width * Height * 4];
        CopyPixels(_bitmap, result, Width, Height, write: false);
        return result;
    }

    public System.Drawing.Bitmap ToGdiBitmap() => _bitmap;

    public Bitmap Clone() => new(new System.Drawing.Bitmap(_bitmap));

    public Bitmap Crop(System.Drawing.Rectangle source)
    {
        ThrowIfDisposed();
        // Intersecting with the image bounds clips an out-of-range request, so (-5, -5, 20, 20) on
        // a 10x10 image becomes (0, 0, 10, 10).
        var intersection = System.Drawing.Rectangle.Intersect(source, new System.Drawing.Rectangle(0, 0, Width, Height));
        // An empty or fully outside rectangle yields a full-size copy rather than an empty bitmap.
        if (intersection.Width < 1 || intersection.Height < 1)
            return Clone();

        return new Bitmap(_bitmap.Clone(intersection, System.Drawing.Imaging.PixelFormat.Format32bppPArgb));
    }

    public Bitmap Resized(int width, int height, bool highQuality)
    {
        ThrowIfDisposed();
        if (width < 1)
            throw new ArgumentOutOfRangeException(nameof(width));
        if (height < 1)
            throw new ArgumentOutOfRangeException(nameof(height));
        if (width == Width && height == Height)
            return Clone();

        var result = new System.Drawing.Bitmap(width, height, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
        using (var graphics = System.Drawing.Graphics.FromImage(result))
        {
            // SourceCopy writes source pixels, alpha included, over the new bitmap instead of
            // blending them onto it.
            graphics.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;
            graphics.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
            graphics.InterpolationMode = highQuality
                ? System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic
                : System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
            // With the low-quality path, nearest-neighbour sampling and a half-pixel offset keep
            // hard block edges, which Pixelated relies on.
            graphics.PixelOffsetMode = highQuality
                ? System.Drawing.Drawing2D.PixelOffsetMode.HighQuality
                : System.Drawing.Drawing2D.PixelOffsetMode.Half;
            graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.None;
            graphics.DrawImage(_bitmap, new System.Drawing.Rectangle(0, 0, width, height), 0, 0, Width, Height, System.Drawing.GraphicsUnit.Pixel);
        }

        return new Bitmap(result);
    }

    public Bitmap FlattenedOverWhite()
    {
        ThrowIfDisposed();
        // The 24-bit target has no alpha channel, so transparency must be resolved before drawing.
        var result = new System.Drawing.Bitmap(Width, Height, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
        using (var graphics = System.Drawing.Graphics.FromImage(result))
        {
            // The white fill goes first so SourceOver composites translucent pixels onto white.
            graphics.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceOver;
            graphics.FillRectangle(System.Drawing.Brushes.White, 0, 0, Width, Height);
            graphics.DrawImageUnscaled(_bitmap, 0, 0);
        }

        return new Bitmap(result);
    }

    public Bitmap Blurred(double radius)
    {
        ThrowIfDisposed();
        var pixels = ToBgraPixels();
        // The radius is divided by three and rounded, with a floor of one: radius 10 gives a
        // half-width of 3 (a 7-pixel window), and radius 1 rounds to 0 and becomes 1 (a 3-pixel
        // window).
        var span = Math.Max(1, (int)Math.Round(radius / 3d));
        var first = pixels;
        var second = new byte[pixels.Length];

        // Three horizontal-then-vertical box passes approximate a Gaussian blur; each vertical
        // pass writes back into first, so the finished image ends up there.
        for (var pass = 0; pass < 3; pass++)
        {
            BoxBlurHorizontal(first, second, Width, Height, span);
            BoxBlurVertical(second, first, Width, Height, span);
        }

        var result = Create(Width, Height);
        CopyPixels(result._bitmap, first, Width, Height, write: true);
        return result;
    }

    public Bitmap Pixelated(int blockSize)
    {
        ThrowIfDisposed();
        if (blockSize < 1)
            blockSize = 1;

        // Integer division picks the reduced size: a 100-pixel width with block size 8 shrinks to
        // 12 columns, then stretches back to 100, so each block is about 8 pixels wide.
        var smallWidth = Math.Max(1, Width / blockSize);
        var smallHeight = Math.Max(1, Height / blockSize);
        using var small = Resized(smallWidth, smallHeight, highQuality: false);
        return small.Resized(Width, Height, highQuality: false);
    }

    /// <summary>
    /// Keeps running channel sums over a window of 2 * radius + 1 pixels per row instead of
    /// re-adding the whole window for every pixel.
    /// </summary>
    private static void BoxBlurHorizontal(byte[] source, byte[] destination, int width, int height, int radius)
    {
        var windowSize = radius * 2 + 1;
        for (var y = 0; y < height; y++)
        {
            var row = y * width;
            long sumB = 0;
            long sumG = 0;
            long sumR = 0;
            long sumA = 0;

            // Primes the sums for x = 0; samples left of the row repeat the first pixel through
            // Clamp.
            for (var sample = -radius; sample <= radius; sample++)
                Accumulate(source, row + Clamp(sample, width), 1, ref sumB, ref sumG, ref sumR, ref sumA);

            for (var x = 0; x < width; x++)
            {
                var offset = (row + x) * 4;
                destination[offset] = (byte)(sumB / windowSize);
                destination[offset + 1] = (byte)(sumG / windowSize);
                destination[offset + 2] = (byte)(sumR / windowSize);
                destination[offset + 3] = (byte)(sumA / windowSize);

                // After writing pixel x, the window slides right by adding the pixel entering at x
                // + radius + 1 and removing the one leaving at x - radius.
                Accumulate(source, row + Clamp(x + radius + 1, width), 1, ref sumB, ref sumG, ref sumR, ref sumA);
                Accumulate(source, row + Clamp(x - radius, width), -1, ref sumB, ref sumG, ref sumR, ref sumA);
            }
        }
    }

    /// <summary>
    /// Same sliding-window sum as the horizontal pass, walking each column, so pixel indices step
    /// by width.
    /// </summary>
    private static void BoxBlurVertical(byte[] source, byte[] destination, int width, int height, int radius)
    {
        var windowSize = radius * 2 + 1;
        for (var x = 0; x < width; x++)
        {
            long sumB = 0;
            long sumG = 0;
            long sumR = 0;
            long sumA = 0;

            for (var sample = -radius; sample <= radius; sample++)
                Accumulate(source, Clamp(sample, height) * width + x, 1, ref sumB, ref sumG, ref sumR, ref sumA);

            for (var y = 0; y < height; y++)
            {
                var offset = (y * width + x) * 4;
                destination[offset] = (byte)(sumB / windowSize);
                destination[offset + 1] = (byte)(sumG / windowSize);
                destination[offset + 2] = (byte)(sumR / windowSize);
                destination[offset + 3] = (byte)(sumA / windowSize);

                Accumulate(source, Clamp(y + radius + 1, height) * width + x, 1, ref sumB, ref sumG, ref sumR, ref sumA);
                Accumulate(source, Clamp(y - radius, height) * width + x, -1, ref sumB, ref sumG, ref sumR, ref sumA);
            }
        }
    }

    /// <summary>
    /// Replicates edge pixels: with limit 5, -2 maps to 0 and 6 maps to 4.
    /// </summary>
    private static int Clamp(int value, int limit)
    {
        if (value < 0)
            return 0;
        return value < limit ? value : limit - 1;
    }

    /// <summary>
    /// A sign of -1 removes a pixel from the running sums and +1 adds one.
    /// </summary>
    private static void Accumulate(byte[] source, int pixelIndex, int sign, ref long sumB, ref long sumG, ref long sumR, ref long sumA)
    {
        var offset = pixelIndex * 4;
        sumB += sign * source[offset];
        sumG += sign * source[offset + 1];
        sumR += sign * source[offset + 2];
        sumA += sign * source[offset + 3];
    }

    private static void CopyPixels(System.Drawing.Bitmap target, byte[] buffer, int width, int height, bool write)
    {
        // Locking with the premultiplied format means buffers read and written here hold
        // premultiplied BGRA.
        var data = target.LockBits(new System.Drawing.Rectangle(0, 0, width, height), write ? System.Drawing.Imaging.ImageLockMode.WriteOnly : System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
        try
        {
            var rowBytes = width * 4;
            // Rows are copied one at a time because Stride may exceed width * 4 by padding, while
            // the buffer is tightly packed.
            for (var row = 0; row < height; row++)
            {
                var source = row * rowBytes;
                if (write)
                    System.Runtime.InteropServices.Marshal.Copy(buffer, source, data.Scan0 + row * data.Stride, rowBytes);
                else
                    System.Runtime.InteropServices.Marshal.Copy(data.Scan0 + row * data.Stride, buffer, source, rowBytes);
            }
        }
        finally
        {
            // UnlockBits sits in finally so the bitmap is unlocked even if a copy throws.
            target.UnlockBits(data);
        }
    }

    private void ThrowIfDisposed()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
    }

    public void Dispose()
    {
        // Repeated Dispose calls return early, so the GDI+ bitmap is disposed only once.
        if (_disposed)
            return;

        _disposed = true;
        _bitmap.Dispose();
    }
}
