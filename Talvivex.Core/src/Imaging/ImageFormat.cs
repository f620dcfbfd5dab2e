/*
 * Image encodings to choose between: PNG or JPEG.
 */
namespace Talvivex.Imaging;

public enum ImageFormat
{
    Png,
    Jpeg,
}
