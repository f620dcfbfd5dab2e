/*
 * Defines the shared annotation types: an 8-bit RGBA color built from 0–1 doubles or a
 * System.Drawing color, the annotation kinds and resize handles, and the drawing surface that
 * renderers target. InPlaceSpec sizes the in-place tool bar in two steps. VerticalMode or
 * HorizontalMode turns the available length into a mode. That mode then picks the tool list
 * through VerticalToolsFor or the bar width through HorizontalWidthFor. The vertical thresholds
 * are computed from the tool lists, so editing a list moves its threshold, while the horizontal
 * widths are fixed constants.
 */
using System.Drawing;
using Talvivex.Settings;

namespace Talvivex.Annotations;

public readonly record struct AnnotationColorValue(byte R, byte G, byte B, byte A)
{
    /// <summary>
    /// Scales each 0–1 channel to 0–255, rounds half to even, then clamps. For example, 0.5 gives
    /// 127.5, which rounds to 128; 1.2 gives 306, clamped to 255; -0.1 gives -25.5, which rounds to
    /// -26 and is clamped to 0.
    /// </summary>
    public static AnnotationColorValue From(double red, double green, double blue, double alpha)
    {
        static byte Component(double value)
        {
            return (byte)Math.Clamp((int)Math.Round(value * 255d), 0, 255);
        }

        return new AnnotationColorValue(
            Component(red),
            Component(green),
            Component(blue),
            Component(alpha)
        );
    }

    /// <summary>
    /// Copies the channels as they are, with no scaling.
    /// </summary>
    public static AnnotationColorValue From(Color color) => new(color.R, color.G, color.B, color.A);
}

public enum AnnotationKind
{
    Freehand,
    Arrow,
    Rectangle,
    Ellipse,
    Text,
    Blur,
    Line,
    Highlight,
    Pixelate,
}

public enum AnnotationResizeHandle
{
    TopLeft,
    TopRight,
    BottomLeft,
    BottomRight,
    StartEndpoint,
    EndEndpoint,
}

public interface IAnnotationDrawingContext
{
    void PushState();
    void PopState();

    void SetStrokeColor(AnnotationColorValue color);
    void SetFillColor(AnnotationColorValue color);
    void SetLineWidth(double width);

    void DrawLine(PointF start, PointF end);
    void DrawPolyline(IReadOnlyList<PointF> points, bool close);
    void DrawRectangle(RectangleF rect, double cornerRadius);
    void DrawEllipse(RectangleF rect);
    void FillRectangle(RectangleF rect);
    void DrawImage(Imaging.Bitmap image, RectangleF destination, bool highQuality);
    void DrawText(string text, PointF baseline, double fontSize, AnnotationColorValue color);
}

public enum InPlaceBarMode
{
    None,
    Reduced,
    Full,
}

/// <summary>
/// Pure helpers for the in-place annotation bar geometry. The bar shrinks
/// its tool set when the available space gets tight.
/// </summary>
public static class InPlaceSpec
{
    public const double ButtonSize = 28;
    public const double Spacing = 4;
    public const double Padding = 8;
    public const double BarThickness = 44;
    public const double CornerRadius = 10;
    public const double ButtonCornerRadius = 6;
    public const double GlyphSize = 13;

    /// <summary>Widths for the full and the reduced horizontal bar.</summary>
    public const double FullHorizontalWidth = 273;
    public const double ReducedHorizontalWidth = 140;

    /// <summary>
    /// Adds the buttons, the gaps between them and the padding at both ends: 4 tools give 4×28 +
    /// 3×4 + 2×8 = 140. A count of zero or less returns 0 instead of letting the gap term go
    /// negative.
    /// </summary>
    public static double VerticalBarHeight(int toolCount)
    {
        if (toolCount <= 0) return 0;
        return toolCount * ButtonSize + (toolCount - 1) * Spacing + Padding * 2;
    }

    public static double FullVerticalHeight => VerticalBarHeight(VerticalTools.Count);
    public static double ReducedVerticalHeight => VerticalBarHeight(ReducedVerticalTools.Count);

    /// <summary>
    /// A bar is shown at the largest size that fits: Full at 300 or more, Reduced from 140,
    /// otherwise None.
    /// </summary>
    public static InPlaceBarMode VerticalMode(double height)
        => height >= FullVerticalHeight ? InPlaceBarMode.Full
           : height >= ReducedVerticalHeight ? InPlaceBarMode.Reduced
           : InPlaceBarMode.None;

    /// <summary>
    /// Unlike the vertical case, these thresholds are fixed widths and do not follow the tool
    /// lists.
    /// </summary>
    public static InPlaceBarMode HorizontalMode(double width)
        => width >= FullHorizontalWidth ? InPlaceBarMode.Full
           : width >= ReducedHorizontalWidth ? InPlaceBarMode.Reduced
           : InPlaceBarMode.None;

    /// <summary>
    /// Any mode other than Full or Reduced yields an empty list.
    /// </summary>
    public static IReadOnlyList<AnnotationTool> VerticalToolsFor(InPlaceBarMode mode)
        => mode switch
        {
            InPlaceBarMode.Full => VerticalTools,
            InPlaceBarMode.Reduced => ReducedVerticalTools,
            _ => [],
        };

    public static double HorizontalWidthFor(InPlaceBarMode mode)
        => mode switch
        {
            InPlaceBarMode.Full => FullHorizontalWidth,
            InPlaceBarMode.Reduced => ReducedHorizontalWidth,
            _ => 0,
        };

    /// <summary>
    /// Every AnnotationTool except Crop; nine entries make FullVerticalHeight 9×28 + 8×4 + 16 =
    /// 300.
    /// </summary>
    public static IReadOnlyList<AnnotationTool> VerticalTools { get; } =
    [
        AnnotationTool.Pen,
        AnnotationTool.Arrow,
        AnnotationTool.Rectangle,
        AnnotationTool.Ellipse,
        AnnotationTool.Text,
        AnnotationTool.Blur,
        AnnotationTool.Line,
        AnnotationTool.Highlight,
        AnnotationTool.Pixelate,
    ];

    /// <summary>
    /// Four entries give a ReducedVerticalHeight of 140, the same as ReducedHorizontalWidth.
    /// </summary>
    public static IReadOnlyList<AnnotationTool> ReducedVerticalTools { get; } =
    [
        AnnotationTool.Pen,
        AnnotationTool.Arrow,
        AnnotationTool.Rectangle,
        AnnotationTool.Text,
    ];
}
