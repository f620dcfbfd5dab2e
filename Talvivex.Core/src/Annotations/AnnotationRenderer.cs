using System.Drawing;
using System.Runtime.CompilerServices;
using Bitmap = Talvivex.Imaging.Bitmap;

namespace Talvivex.Annotations;

/// <summary>
/// Draws one annotation through an <see cref="IAnnotationDrawingContext"/>, in image pixels with a
/// top-left origin. The editor (Win2D) and the export (GDI+) both draw through it, so a capture
/// looks the same on screen and in the file.
/// </summary>
public static class AnnotationRenderer
{
    /// <summary>Highlights are translucent whatever colour is picked; a more transparent colour is kept.</summary>
    public const double HighlightMaximumAlpha = 0.35;

    /// <summary>Side of one pixelate block, in image pixels.</summary>
    public const int PixelateBlockSize = 12;

    /// <summary>
    /// Blur and pixelate regions, kept per source image and annotation, so an unchanged region
    /// hands the same bitmap to the context on every frame: the editor keeps one GPU copy per
    /// bitmap instance, and the pixelation is not redone on each redraw.
    /// </summary>
    private static readonly ConditionalWeakTable<Bitmap, Dictionary<Guid, (Rectangle Region, Bitmap Image)>> Regions = new();

    /// <param name="imageHeight">The base image's height. Both contexts draw top-down in image pixels, so no flip needs it.</param>
    /// <param name="blurredBase">The blurred base image; only blur annotations read it, and without it they draw nothing.</param>
    public static void Draw(Annotation annotation, IAnnotationDrawingContext context, int imageHeight, Bitmap? blurredBase, Bitmap baseImage)
    {
        ArgumentNullException.ThrowIfNull(annotation);
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(baseImage);
        if (annotation.Points.Count == 0) return;

        var color = annotation.Color;
        var stroke = AnnotationColorValue.From(color.Red, color.Green, color.Blue, color.Alpha);
        var width = annotation.StrokeWidth;
        var points = annotation.Points;

        context.PushState();
        try
        {
            context.SetStrokeColor(stroke);
            context.SetFillColor(stroke);
            context.SetLineWidth(width);
            switch (annotation.Kind)
            {
                case AnnotationKind.Freehand when points.Count == 1:
                    // A ring as wide as its hole is a disc of the stroke's width.
                    context.SetLineWidth(width / 2);
                    context.DrawEllipse(new RectangleF(points[0].X - (float)width / 4, points[0].Y - (float)width / 4, (float)width / 2, (float)width / 2));
                    break;
                case AnnotationKind.Freehand:
                    context.DrawPolyline(points, close: false);
                    break;
                case AnnotationKind.Line when points.Count >= 2:
                    context.DrawLine(points[0], points[1]);
                    break;
                case AnnotationKind.Arrow when points.Count >= 2:
                    DrawArrow(context, points[0], points[1], width);
                    break;
                case AnnotationKind.Rectangle when points.Count >= 2:
                    context.DrawRectangle(Annotation.Normalized(points[0], points[1]), 0);
                    break;
                case AnnotationKind.Ellipse when points.Count >= 2:
                    context.DrawEllipse(Annotation.Normalized(points[0], points[1]));
                    break;
                case AnnotationKind.Highlight when points.Count >= 2:
                    // As wide as Annotation's hit test takes a highlight to be.
                    context.SetStrokeColor(AnnotationColorValue.From(color.Red, color.Green, color.Blue, Math.Min(color.Alpha, HighlightMaximumAlpha)));
                    context.SetLineWidth(Math.Max(width * 4, 16));
                    context.DrawLine(points[0], points[1]);
                    break;
                case AnnotationKind.Text:
                    context.DrawText(annotation.Text, points[0], annotation.FontSize, stroke);
                    break;
                case AnnotationKind.Blur when points.Count >= 2 && blurredBase is not null:
                    DrawRegion(context, annotation, blurredBase, pixelate: false);
                    break;
                case AnnotationKind.Pixelate when points.Count >= 2:
                    DrawRegion(context, annotation, baseImage, pixelate: true);
                    break;
            }
        }
        finally
        {
            context.PopState();
        }
    }

    /// <summary>A shaft to the tip and two barbs back from it, each three stroke widths long (12 px at least).</summary>
    private static void DrawArrow(IAnnotationDrawingContext context, PointF start, PointF end, double width)
    {
        context.DrawLine(start, end);
        var length = Annotation.Distance(start, end);
        if (length <= 0) return;
        var head = Math.Min(Math.Max(width * 3, 12), length);
        var angle = Math.Atan2(end.Y - start.Y, end.X - start.X);
        PointF Barb(double side) => new(
            (float)(end.X - head * Math.Cos(angle + side)),
            (float)(end.Y - head * Math.Sin(angle + side)));
        context.DrawPolyline([Barb(Math.PI / 6), end, Barb(-Math.PI / 6)], close: false);
    }

    /// <summary>Draws the part of <paramref name="source"/> under the annotation's rectangle in place, pixelated when asked.</summary>
    private static void DrawRegion(IAnnotationDrawingContext context, Annotation annotation, Bitmap source, bool pixelate)
    {
        var rect = Annotation.Normalized(annotation.Points[0], annotation.Points[1]);
        var region = Rectangle.Intersect(
            Rectangle.FromLTRB((int)Math.Floor(rect.Left), (int)Math.Floor(rect.Top), (int)Math.Ceiling(rect.Right), (int)Math.Ceiling(rect.Bottom)),
            new Rectangle(0, 0, source.Width, source.Height));
        if (region.Width < 1 || region.Height < 1) return;

        var cache = Regions.GetOrCreateValue(source);
        Bitmap image;
        lock (cache)
        {
            if (cache.TryGetValue(annotation.Id, out var entry) && entry.Region == region)
            {
                image = entry.Image;
            }
            else
            {
                entry.Image?.Dispose();
                image = source.Crop(region);
                if (pixelate)
                {
                    using var crop = image;
                    image = crop.Pixelated(PixelateBlockSize);
                }
                cache[annotation.Id] = (region, image);
            }
        }
        context.DrawImage(image, region, highQuality: false);
    }
}
