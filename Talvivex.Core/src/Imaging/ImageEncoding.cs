using System.Runtime.InteropServices;
using GdiImageFormat = System.Drawing.Imaging.ImageFormat;

namespace Talvivex.Imaging;

/// <summary>Encodes captures as PNG or JPEG bytes.</summary>
public static class ImageEncoding
{
    /// <summary>JPEG quality, 0-100: high enough that text in a capture stays crisp.</summary>
    public const long JpegQuality = 90;

    public static byte[] PngData(Bitmap image)
    {
        ArgumentNullException.ThrowIfNull(image);
        using var stream = new MemoryStream();
        Save(image.ToGdiBitmap(), stream, ImageFormat.Png);
        return stream.ToArray();
    }

    /// <summary>
    /// Encodes <paramref name="image"/> off the calling thread; null when it cannot be encoded.
    /// JPEG has no alpha, so transparent parts are flattened onto white first.
    /// </summary>
    public static Task<byte[]?> DataAsync(Bitmap image, ImageFormat format)
    {
        ArgumentNullException.ThrowIfNull(image);
        return Task.Run<byte[]?>(() =>
        {
            try
            {
                if (format != ImageFormat.Jpeg) return PngData(image);
                using var flat = image.FlattenedOverWhite();
                using var stream = new MemoryStream();
                Save(flat.ToGdiBitmap(), stream, ImageFormat.Jpeg);
                return stream.ToArray();
            }
            catch (Exception ex) when (ex is ExternalException or ArgumentException or InvalidOperationException or ObjectDisposedException)
            {
                return null;
            }
        });
    }

    /// <summary>Writes <paramref name="bitmap"/> to <paramref name="stream"/> in <paramref name="format"/>.</summary>
    public static void Save(System.Drawing.Bitmap bitmap, Stream stream, ImageFormat format)
    {
        ArgumentNullException.ThrowIfNull(bitmap);
        ArgumentNullException.ThrowIfNull(stream);
        if (format != ImageFormat.Jpeg)
        {
            bitmap.Save(stream, GdiImageFormat.Png);
            return;
        }
        var codec = System.Drawing.Imaging.ImageCodecInfo.GetImageEncoders()
            .First(encoder => encoder.FormatID == GdiImageFormat.Jpeg.Guid);
        using var parameters = new System.Drawing.Imaging.EncoderParameters(1);
        parameters.Param[0] = new System.Drawing.Imaging.EncoderParameter(System.Drawing.Imaging.Encoder.Quality, JpegQuality);
        bitmap.Save(stream, codec, parameters);
    }
}
