using System.Buffers.Binary;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;

namespace Talvivex.Platform;

/// <summary>
/// Raster and icon-resource encoding for <see cref="BrandMarkGeometry"/>'s menu mark, so every
/// icon-sized surface from these coordinates agrees.
/// </summary>
public static class BrandMark
{
    public const int DefaultSize = 16;
    public const int IconSize = 64;
    public const int MaximumIconSize = 256;

    /// <summary>The fixed 40-byte <c>BITMAPINFOHEADER</c> the bitmap section opens with.</summary>
    private const int DibHeaderSize = 40;

    /// <summary>A fresh 32-bit premultiplied-ARGB bitmap of the mark in black.</summary>
    public static Bitmap CreateBitmap(int size = DefaultSize) => CreateBitmap(size, Color.Black);

    /// <summary>A fresh 32-bit premultiplied-ARGB bitmap of the mark in pure <paramref name="ink"/>.</summary>
    public static Bitmap CreateBitmap(int size, Color ink)
    {
        // The 256 limit applies only to icon encoding; bitmaps accept any positive size.
        if (size < 1) throw new ArgumentOutOfRangeException(nameof(size));
        var coverage = BrandMarkGeometry.RenderCoverage(size);
        var premultiplied = new byte[coverage.Length * 4];
        for (var index = 0; index < coverage.Length; index++)
        {
            // Coverage is scaled by ink alpha, so half coverage (128) with opaque ink gives alpha
            // 128, and each channel is then premultiplied by that alpha.
            var alpha = coverage[index] * ink.A / 255;
            if (alpha == 0) continue;
            premultiplied[index * 4] = (byte)(ink.B * alpha / 255);
            premultiplied[index * 4 + 1] = (byte)(ink.G * alpha / 255);
            premultiplied[index * 4 + 2] = (byte)(ink.R * alpha / 255);
            premultiplied[index * 4 + 3] = (byte)alpha;
        }
        // The pixel format must match the premultiplied byte order (B, G, R, A) that CopyPixels
        // writes unchanged.
        var bitmap = new Bitmap(size, size, PixelFormat.Format32bppPArgb);
        CopyPixels(bitmap, premultiplied, size);
        return bitmap;
    }

    /// <summary>
    /// Writes a single-image ICO of the mark to <paramref name="path"/>, creating its directory as
    /// needed; returns <see langword="false"/> rather than throwing when the path or size is invalid
    /// or the write fails.
    /// </summary>
    public static bool TryWriteIcon(string path, int size = IconSize) =>
        TryWriteIcon(path, size, Color.Black);

    /// <inheritdoc cref="TryWriteIcon(string, int)"/>
    public static bool TryWriteIcon(string path, int size, Color ink)
    {
        if (string.IsNullOrWhiteSpace(path)) return false;
        // Size is checked here so IconBytes never throws from this path.
        if (size < 1 || size > MaximumIconSize) return false;
        try
        {
            var directory = Path.GetDirectoryName(Path.GetFullPath(path));
            // A bare file name has no directory part, so nothing is created and the file is
            // written to the current directory.
            if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
            File.WriteAllBytes(path, IconBytes(size, ink));
            return true;
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return false;
        }
    }

    /// <summary>
    /// A single-image ICO (type 1) at <paramref name="size"/> px: one directory entry over a 32bpp
    /// <c>BITMAPINFOHEADER</c> DIB (height doubled to cover the XOR plane and the matching AND mask).
    /// A 256-px entry is stored as 0, the format's own convention for 256.
    /// </summary>
    public static byte[] IconBytes(int size = IconSize) => IconBytes(size, Color.Black);

    /// <inheritdoc cref="IconBytes(int)"/>
    public static byte[] IconBytes(int size, Color ink)
    {
        if (size < 1 || size > MaximumIconSize) throw new ArgumentOutOfRangeException(nameof(size));
        var coverage = BrandMarkGeometry.RenderCoverage(size);
        var rowStride = size * 4;
        // Each mask row is one bit per pixel padded to 32 bits; for size 16 that is (16 + 31) / 32
        // * 4 = 4 bytes.
        var maskStride = (size + 31) / 32 * 4; // 1bpp rows, each padded to a 4-byte boundary
        var xorPlane = new byte[rowStride * size];
        var andPlane = new byte[maskStride * size];
        for (var y = 0; y < size; y++)
        {
            // DIB rows run bottom-up, so grid row y (top-down) is stored at DIB row size-1-y.
            var gridRow = (size - 1 - y) * size;
            var dibRow = y * rowStride;
            var maskRow = y * maskStride;
            for (var x = 0; x < size; x++)
            {
                var alpha = coverage[gridRow + x];
                xorPlane[dibRow + x * 4] = alpha == 0 ? (byte)0 : ink.B;
                xorPlane[dibRow + x * 4 + 1] = alpha == 0 ? (byte)0 : ink.G;
                xorPlane[dibRow + x * 4 + 2] = alpha == 0 ? (byte)0 : ink.R;
                xorPlane[dibRow + x * 4 + 3] = alpha; // non-premultiplied 32bpp color
                // Pixels under half coverage are marked transparent in the AND mask for readers
                // that ignore the alpha channel.
                if (alpha < 128) andPlane[maskRow + x / 8] |= (byte)(0x80 >> (x % 8));
            }
        }
        using var stream = new MemoryStream(DibHeaderSize + 22 + xorPlane.Length + andPlane.Length);
        using var writer = new BinaryWriter(stream, System.Text.Encoding.ASCII, leaveOpen: true);
        writer.Write((ushort)0); // reserved
        writer.Write((ushort)1); // type: icon
        writer.Write((ushort)1); // image count
        // The ICO width and height bytes hold 0 for 256 because 256 does not fit in a byte.
        writer.Write((byte)(size >= MaximumIconSize ? 0 : size));
        writer.Write((byte)(size >= MaximumIconSize ? 0 : size));
        writer.Write((byte)0); // no color palette
        writer.Write((byte)0);
        writer.Write((ushort)1);
        writer.Write((ushort)32);
        // The image data size covers the header and both planes; for size 16 that is 40 + 1024 +
        // 64 = 1128 bytes.
        writer.Write((uint)(DibHeaderSize + xorPlane.Length + andPlane.Length));
        // The image data starts right after the 6-byte file header and the single 16-byte
        // directory entry.
        writer.Write((uint)(6 + 16));
        writer.Write((uint)DibHeaderSize);
        writer.Write(size);
        // The height is doubled because the DIB stacks the colour plane and the AND mask.
        writer.Write(size * 2);
        writer.Write((ushort)1);
        writer.Write((ushort)32);
        writer.Write(0u); // BI_RGB
        writer.Write((uint)xorPlane.Length);
        writer.Write(0); // x/y pixels-per-meter: none
        writer.Write(0);
        writer.Write(0u);
        writer.Write(0u);
        writer.Write(xorPlane);
        writer.Write(andPlane);
        writer.Flush();
        return stream.ToArray();
    }

    private static void CopyPixels(Bitmap target, byte[] premultiplied, int size)
    {
        var data = target.LockBits(
            new Rectangle(0, 0, size, size), ImageLockMode.WriteOnly, PixelFormat.Format32bppPArgb);
        try
        {
            // PixelFormat.Format32bppPArgb is a 4-bytes-per-pixel layout with Stride == Width * 4
            // for any width this file produces (size is always a positive whole number), so the
            // tightly-packed `premultiplied` array maps straight onto scan0 with no per-row padding
            // to consider.
            Marshal.Copy(premultiplied, 0, data.Scan0, premultiplied.Length);
        }
        finally
        {
            target.UnlockBits(data);
        }
    }
}
