/*
 * Draws annotations on a surface created from the base image and returns the result as a new
 * bitmap of the same size, or null when the image is empty or too large. Annotations are drawn in
 * list order, so later ones paint over earlier ones.
 */
using Talvivex.Imaging;

namespace Talvivex.Annotations;

/// <summary>
/// Renders annotations over the base image into a bitmap of the same size.
/// </summary>
public sealed class AnnotationRaster
{
    public static Bitmap? Render(
        Bitmap baseImage,
        IReadOnlyList<Annotation> annotations,
        Bitmap blurredBase)
    {
        var width = baseImage.Width;
        var height = baseImage.Height;
        if (width <= 0 || height <= 0) return null;

        // The long cast keeps the product from overflowing int. This cap can reject images whose
        // sides are both under 16384, such as 10000×6000 = 60,000,000 pixels.
        if ((long)width * height > ImageCompositorLimits.MaximumPixels)
        {
            return null;
        }

        if (width > ImageCompositorLimits.MaximumDimension
            || height > ImageCompositorLimits.MaximumDimension)
        {
            return null;
        }

        using var context = GdiAnnotationDrawingContext.Create(width, height, baseImage);
        foreach (var annotation in annotations)
        {
            AnnotationRenderer.Draw(annotation, context, height, blurredBase, baseImage);
        }
        return context.ToBitmap();
    }
}

public static class ImageCompositorLimits
{
    public const long MaximumPixels = 50_000_000L;
    public const int MaximumDimension = 16384;
}
