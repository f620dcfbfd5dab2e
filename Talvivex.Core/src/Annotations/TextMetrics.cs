using System.Drawing;
using System.Drawing.Drawing2D;

namespace Talvivex.Annotations;

/// <summary>
/// Vector text geometry for annotations, shared by the editor canvas and
/// <see cref="AnnotationRaster"/>. Both measure glyph outlines through one
/// provider so that exported text stays where the editor drew it.
///
/// Ink bounds come from the glyph outlines themselves (Bounds), placed by
/// the em-relative ascent (CellAscent).
/// </summary>
public static class TextMetrics
{
    public const string FontFamily = "Segoe UI";
    public const double FontSize = 32;
    public const double EntryMinWidth = 60d;
    public const double EntryMaxWidth = 360d;
    public const float InkPadding = 4f;
    /// <summary>
    /// Offset added to the editor entry top after moving it up by the
    /// font's ascent from the click point.
    /// </summary>
    public const double EntryDrop = 8d;
    public const double EntryTextOffsetRatio = 1.0d / 12.0d;

    /// <summary>
    /// Gate protects InkCache, which is a non-thread-safe Dictionary shared by every caller.
    /// </summary>
    private static readonly Lock Gate = new();
    private static readonly Dictionary<(string Text, double Size), RectangleF> InkCache = new();
    /// <summary>
    /// Read once, lazily, because the ratio depends only on the fixed font family.
    /// </summary>
    private static readonly Lazy<double> AscentRatio = new(ReadAscentRatio);
    /// <summary>
    /// Once the cache reaches this size it is cleared completely rather than evicting entries one
    /// at a time.
    /// </summary>
    private const int InkCacheLimit = 512;

    /// <summary>Ascent of the fixed font at the given em size, in pixels.</summary>
    public static double Ascent(double fontSize) => fontSize * AscentRatio.Value;

    /// <summary>Editor entry origin for a click at the supplied point.</summary>
    public static PointF EntryOrigin(PointF anchor, double fontSize) =>
        new(anchor.X, (float)(anchor.Y - Ascent(fontSize) + EntryDrop));

    /// <summary>Padding between the entry's left edge and the glyph ink start.</summary>
    public static double EntryTextOffset(double fontSize) => fontSize * EntryTextOffsetRatio;

    /// <summary>
    /// The entry's available width: from its left edge to the right gap,
    /// clamped to a readable range.
    /// </summary>
    public static double EntryWidth(double hostWidth, double left, double gap) =>
        Math.Max(EntryMinWidth, Math.Min(EntryMaxWidth, hostWidth - left - gap));

    /// <summary>The baseline matching an editor entry's top edge.</summary>
    public static PointF Baseline(PointF entryOrigin, double fontSize) =>
        new(entryOrigin.X, entryOrigin.Y + (float)Ascent(fontSize));

    /// <summary>
    /// Ink bounds relative to the pen origin, from the glyph outlines, or
    /// empty for unsized/unrenderable text. Memoized per (text, size).
    /// </summary>
    public static RectangleF InkBounds(string text, double fontSize)
    {
        // Null, empty or non-positive sizes are not measured and not cached.
        if (string.IsNullOrEmpty(text) || fontSize <= 0) return RectangleF.Empty;
        var key = (text, fontSize);
        lock (Gate)
        {
            // The key uses the exact double size, so sizes that differ only slightly are cached
            // separately.
            if (InkCache.TryGetValue(key, out var cached)) return cached;
            var ink = MeasureInk(text, fontSize);
            if (InkCache.Count >= InkCacheLimit) InkCache.Clear();
            InkCache[key] = ink;
            return ink;
        }
    }

    /// <summary>
    /// Hit rect of a text shape: the ink bounds placed at its baseline, with
    /// image-pixel padding. A zero-size rect at the text top for
    /// unrenderable text.
    /// </summary>
    public static RectangleF TextRect(PointF baseline, string text, double fontSize)
    {
        var ink = InkBounds(text, fontSize);
        // The top is the baseline minus the ascent, the same point Baseline inverts. The ink
        // offsets are measured from the path origin, which is this top.
        var top = (float)(baseline.Y - Ascent(fontSize));
        if (ink.IsEmpty) return new RectangleF(baseline.X, top, 0, 0);
        return new RectangleF(
            baseline.X + ink.X - InkPadding,
            top + ink.Y - InkPadding,
            ink.Width + InkPadding * 2,
            ink.Height + InkPadding * 2);
    }

    private static double ReadAscentRatio()
    {
        using FontFamily family = new(FontFamily);
        var em = family.GetEmHeight(FontStyle.Regular);
        // A non-positive em height falls back to 0.75 so that Ascent still returns a usable value.
        return em <= 0 ? 0.75 : family.GetCellAscent(FontStyle.Regular) / (double)em;
    }

    private static RectangleF MeasureInk(string text, double fontSize)
    {
        using GraphicsPath path = new();
        AddOutline(path, text, fontSize, PointF.Empty);
        // Text that yields no outline, such as whitespace, measures as empty.
        return path.PointCount == 0 ? RectangleF.Empty : path.GetBounds();
    }

    /// <summary>
    /// Adds the glyph outlines of <paramref name="text"/> with their top at <paramref name="origin"/>:
    /// the geometry measured here and filled by the export, so the two always agree.
    /// </summary>
    internal static void AddOutline(GraphicsPath path, string text, double fontSize, PointF origin)
    {
        using FontFamily family = new(FontFamily);
        using StringFormat format = new(StringFormat.GenericTypographic)
        {
            // NoWrap + NoClip: measure the text as one unclipped line.
            FormatFlags = StringFormatFlags.NoWrap | StringFormatFlags.NoClip,
            Trimming = StringTrimming.None,
        };
        // The size is passed as an em size, with the same family and style as ReadAscentRatio so
        // the two agree.
        path.AddString(text, family, (int)FontStyle.Regular, (float)fontSize, origin, format);
    }
}
