/*
 * Models one drawn annotation on a canvas and the geometry the editor needs to work with it:
 * bounding boxes, hit testing, moving, resizing by handle and dropping it after a crop. Points
 * holds the shape. Freehand strokes use every point. Box kinds and line kinds read only the first
 * two. Text uses the first point as its baseline. Moving and resizing work on clones that have
 * their own point list, so the original is left untouched. Two helper classes map a drawing tool
 * to the kind it creates and give a color a readable name.
 */
using System.Drawing;
using Talvivex.Geometry;
using Talvivex.Settings;
using Talvivex.Utilities;

namespace Talvivex.Annotations;

public static class AnnotationColorNames
{
    /// <summary>
    /// Matches the color with == against each preset in turn and returns that preset's localized
    /// key; Default gets the red key. Any other color, including a near match, falls back to its
    /// hex string.
    /// </summary>
    public static string AccessibilityName(this AnnotationColor color) => color switch
    {
        _ when color == AnnotationColor.Default => L10n.T("editor.color.red"),
        _ when color == new AnnotationColor(0, 0, 0, 1) => L10n.T("editor.color.black"),
        _ when color == new AnnotationColor(1, 1, 1, 1) => L10n.T("editor.color.white"),
        _ when color == new AnnotationColor(0, 0.478, 1, 1) => L10n.T("editor.color.blue"),
        _ when color == new AnnotationColor(0.2, 0.78, 0.35, 1) => L10n.T("editor.color.green"),
        _ when color == new AnnotationColor(1, 0.8, 0, 1) => L10n.T("editor.color.yellow"),
        _ when color == new AnnotationColor(1, 0.58, 0, 1) => L10n.T("editor.color.orange"),
        _ when color == new AnnotationColor(0.69, 0.32, 0.87, 1) => L10n.T("editor.color.purple"),
        _ => color.HexString,
    };
}

public static class AnnotationKinds
{
    /// <summary>
    /// Crop is a tool but produces no annotation, so it throws, as does any value not listed.
    /// </summary>
    public static AnnotationKind Of(AnnotationTool tool) => tool switch
    {
        AnnotationTool.Pen => AnnotationKind.Freehand,
        AnnotationTool.Arrow => AnnotationKind.Arrow,
        AnnotationTool.Rectangle => AnnotationKind.Rectangle,
        AnnotationTool.Ellipse => AnnotationKind.Ellipse,
        AnnotationTool.Text => AnnotationKind.Text,
        AnnotationTool.Blur => AnnotationKind.Blur,
        AnnotationTool.Line => AnnotationKind.Line,
        AnnotationTool.Highlight => AnnotationKind.Highlight,
        AnnotationTool.Pixelate => AnnotationKind.Pixelate,
        AnnotationTool.Crop => throw new ArgumentOutOfRangeException(nameof(tool), "Crop is not an annotation kind"),
        _ => throw new ArgumentOutOfRangeException(nameof(tool)),
    };
}

public sealed class Annotation : IEquatable<Annotation>
{
    /// <summary>
    /// Slack in canvas units added to half the stroke width when hit testing borders, strokes and
    /// lines. Ellipses use the smaller EllipseHitTolerance instead.
    /// </summary>
    public const float HitTolerance = 4f;
    public const float EllipseHitTolerance = 3f;

    /// <summary>
    /// Equals and GetHashCode leave Id out, so annotations with different ids but the same content
    /// compare equal.
    /// </summary>
    public Guid Id { get; init; } = Guid.NewGuid();
    public AnnotationKind Kind { get; set; }
    public List<PointF> Points { get; set; }
    public AnnotationColor Color { get; set; } = AnnotationColor.Default;
    public double StrokeWidth { get; set; } = 15;
    public string Text { get; set; } = string.Empty;
    public double FontSize { get; set; } = 32;

    /// <summary>
    /// Copies the incoming points into a new list, so later changes to the caller's sequence do not
    /// reach the annotation.
    /// </summary>
    public Annotation(AnnotationKind kind, IEnumerable<PointF> points)
    {
        Kind = kind;
        Points = points.ToList();
    }

    /// <summary>
    /// Stores the list as given without copying; Clone supplies a freshly copied list.
    /// </summary>
    private Annotation(Guid id, AnnotationKind kind, List<PointF> points, AnnotationColor color,
        double strokeWidth, string text, double fontSize)
    {
        Id = id;
        Kind = kind;
        Points = points;
        Color = color;
        StrokeWidth = strokeWidth;
        Text = text;
        FontSize = fontSize;
    }

    /// <summary>
    /// Keeps the same Id but copies the point list, so edits to the clone's points leave the
    /// original alone; TranslatedBy and Resized depend on this.
    /// </summary>
    public Annotation Clone() => new(Id, Kind, [.. Points], Color, StrokeWidth, Text, FontSize);

    public bool Equals(Annotation? other)
    {
        if (other is null) return false;
        if (ReferenceEquals(this, other)) return true;
        return Kind == other.Kind
            && Color == other.Color
            && StrokeWidth.Equals(other.StrokeWidth)
            && FontSize.Equals(other.FontSize)
            && string.Equals(Text, other.Text, StringComparison.Ordinal)
            && PointsEqual(Points, other.Points);
    }

    public override bool Equals(object? obj) => Equals(obj as Annotation);

    /// <summary>
    /// Mixes the same fields Equals compares, with points in order, so equal annotations hash
    /// alike. Points can be changed in place, and doing so changes the hash.
    /// </summary>
    public override int GetHashCode()
    {
        HashCode hash = new();
        hash.Add((int)Kind);
        hash.Add(Color);
        hash.Add(StrokeWidth);
        hash.Add(FontSize);
        hash.Add(Text, StringComparer.Ordinal);
        foreach (PointF point in Points)
        {
            hash.Add(point.X);
            hash.Add(point.Y);
        }
        return hash.ToHashCode();
    }

    private static bool PointsEqual(List<PointF> left, List<PointF> right)
    {
        if (left.Count != right.Count) return false;
        for (int index = 0; index < left.Count; index++)
        {
            if (left[index].X != right[index].X || left[index].Y != right[index].Y) return false;
        }
        return true;
    }

    /// <summary>
    /// Unions zero-size rects at each point to get the smallest box around all of them, and returns
    /// RectangleF.Empty when there are no points. For text, the rendered text box at the first
    /// point is added, because the point alone does not cover the glyphs.
    /// </summary>
    public RectangleF Bounds
    {
        get
        {
            if (Points.Count == 0) return RectangleF.Empty;
            RectangleF bounds = new(Points[0], SizeF.Empty);
            for (int index = 1; index < Points.Count; index++)
            {
                bounds = RectangleF.Union(bounds, new RectangleF(Points[index], SizeF.Empty));
            }
            if (Kind == AnnotationKind.Text)
            {
                bounds = RectangleF.Union(bounds, TextRect(Points[0]));
            }
            return bounds;
        }
    }

    private RectangleF TextRect(PointF baseline) => TextMetrics.TextRect(baseline, Text, FontSize);

    /// <summary>The annotation moved by an offset in local canvas coordinates.</summary>
    public Annotation TranslatedBy(PointF offset)
    {
        // Shifts every point by the offset on the clone, including a text baseline.
        Annotation moved = Clone();
        for (int index = 0; index < moved.Points.Count; index++)
        {
            moved.Points[index] = new PointF(moved.Points[index].X + offset.X, moved.Points[index].Y + offset.Y);
        }
        return moved;
    }

    /// <summary>
    /// The annotation clipped to a rectangle (local canvas coordinates). Geometry entirely outside the
    /// rectangle yields null — so a crop drops annotations that fell outside the cut.
    /// </summary>
    public Annotation? ClippedTo(RectangleF rect)
    {
        // Keeps the annotation only if its bounds overlap the rect by more than half a unit in
        // both width and height, and then returns this same instance unchanged. A bare touch along
        // an edge counts as outside.
        RectangleF overlap = RectangleF.Intersect(Bounds, rect);
        return overlap.Width > 0.5f && overlap.Height > 0.5f ? this : null;
    }

    /// <summary>
    /// Box kinds get four corner handles and arrows and lines get two endpoint handles. Freehand,
    /// text and highlight get none.
    /// </summary>
    public static IReadOnlyList<AnnotationResizeHandle> ResizeHandlesFor(AnnotationKind kind) => kind switch
    {
        AnnotationKind.Rectangle or AnnotationKind.Ellipse or AnnotationKind.Blur or AnnotationKind.Pixelate =>
            [AnnotationResizeHandle.TopLeft, AnnotationResizeHandle.TopRight, AnnotationResizeHandle.BottomLeft, AnnotationResizeHandle.BottomRight],
        AnnotationKind.Arrow or AnnotationKind.Line => [AnnotationResizeHandle.StartEndpoint, AnnotationResizeHandle.EndEndpoint],
        _ => Array.Empty<AnnotationResizeHandle>(),
    };

    /// <summary>The point a resize handle sits at.</summary>
    public PointF LocationOf(AnnotationResizeHandle handle) => handle switch
    {
        AnnotationResizeHandle.StartEndpoint => Points[0],
        AnnotationResizeHandle.EndEndpoint => Points[^1],
        AnnotationResizeHandle.TopLeft => new PointF(Bounds.Left, Bounds.Top),
        AnnotationResizeHandle.TopRight => new PointF(Bounds.Right, Bounds.Top),
        AnnotationResizeHandle.BottomLeft => new PointF(Bounds.Left, Bounds.Bottom),
        _ => new PointF(Bounds.Right, Bounds.Bottom),
    };

    /// <summary>A copy of this annotation with one handle dragged to a new point.</summary>
    public Annotation Resized(AnnotationResizeHandle handle, PointF point)
    {
        Annotation resized = Clone();
        switch (handle)
        {
            case AnnotationResizeHandle.StartEndpoint:
                // Endpoint handles move only the first or last point; the other points stay as
                // they are.
                resized.Points[0] = point;
                break;
            case AnnotationResizeHandle.EndEndpoint:
                resized.Points[^1] = point;
                break;
            default:
                RectangleF bounds = Bounds;
                // A corner drag keeps the opposite corner fixed and replaces the points with that
                // anchor and the dragged point. E.g. bounds (10,20,30,40) with TopLeft dragged to
                // (5,5): the anchor is (40,60) and the points become [(40,60),(5,5)], which
                // NormalizedRect reads as (5,5,35,55). Dragging past the anchor flips the box
                // rather than failing.
                PointF anchor = handle switch
                {
                    AnnotationResizeHandle.TopLeft => new PointF(bounds.Right, bounds.Bottom),
                    AnnotationResizeHandle.TopRight => new PointF(bounds.Left, bounds.Bottom),
                    AnnotationResizeHandle.BottomLeft => new PointF(bounds.Right, bounds.Top),
                    _ => new PointF(bounds.Left, bounds.Top),
                };
                resized.Points = new List<PointF> { anchor, point };
                break;
        }
        return resized;
    }

    /// <summary>
    /// Highlights are hit-tested as four times wider, with a floor of 16. Width 15 gives 60; width
    /// 2 gives 16.
    /// </summary>
    private double EffectiveStrokeWidth => Kind == AnnotationKind.Highlight
        ? Math.Max(StrokeWidth * 4, 16)
        : StrokeWidth;

    /// <summary>
    /// Box kinds take their rect from the first two points only; fewer than two points gives
    /// RectangleF.Empty.
    /// </summary>
    private RectangleF NormalizedRect => Points.Count < 2 ? RectangleF.Empty : Normalized(Points[0], Points[1]);

    /// <summary>
    /// Orders two opposite corners into a rect with non-negative size, whichever way the drag went.
    /// </summary>
    public static RectangleF Normalized(PointF first, PointF second) =>
        new(Math.Min(first.X, second.X), Math.Min(first.Y, second.Y), Math.Abs(first.X - second.X), Math.Abs(first.Y - second.Y));

    /// <summary>
    /// Text, blur and pixelate hit anywhere inside their area. Rectangles and ellipses hit only on
    /// a band around the outline. Freehand, arrows, lines and highlights hit by distance to the
    /// stroke. Unlisted kinds never hit.
    /// </summary>
    public bool Contains(PointF point) => Kind switch
    {
        AnnotationKind.Text => ContainsText(point),
        AnnotationKind.Blur or AnnotationKind.Pixelate => ContainsBox(point),
        AnnotationKind.Rectangle => ContainsRectangleBorder(point),
        AnnotationKind.Ellipse => ContainsEllipse(point),
        AnnotationKind.Freehand => ContainsPenStroke(point),
        AnnotationKind.Arrow or AnnotationKind.Line or AnnotationKind.Highlight => ContainsLineSegment(point),
        _ => false,
    };

    private bool ContainsText(PointF point) => Points.Count > 0 && TextRect(Points[0]).Contains(point);

    private bool ContainsBox(PointF point) => Points.Count >= 2 && NormalizedRect.Contains(point);

    private bool ContainsRectangleBorder(PointF point)
    {
        if (Points.Count < 2) return false;
        RectangleF rect = NormalizedRect;
        if (rect.Width < 0 || rect.Height < 0) return false;
        // The band reaches margin on both sides of the outline; width 15 gives 7.5+4=11.5. If the
        // rect is thinner than twice the margin, the shrunk inner rect has negative size and
        // contains nothing, so the whole outer area counts as a hit.
        float margin = (float)(EffectiveStrokeWidth / 2 + HitTolerance);
        RectangleF outer = RectangleF.Inflate(rect, margin, margin);
        RectangleF inner = RectangleF.Inflate(rect, -margin, -margin);
        return outer.Contains(point) && !inner.Contains(point);
    }

    private bool ContainsEllipse(PointF point)
    {
        if (Points.Count < 2) return false;
        RectangleF rect = NormalizedRect;
        double tolerance = EffectiveStrokeWidth / 2 + EllipseHitTolerance;
        // Radii are floored at 0.5 so a flat ellipse does not divide by zero.
        float rx = Math.Max(rect.Width / 2, 0.5f);
        float ry = Math.Max(rect.Height / 2, 0.5f);
        float normalizedX = (point.X - rect.MidX()) / rx;
        float normalizedY = (point.Y - rect.MidY()) / ry;
        double distance = Math.Sqrt(normalizedX * normalizedX + normalizedY * normalizedY);
        // distance is 1 on the outline, below 1 inside and above 1 outside. Points far off are
        // rejected early; for the rest, the radial error is scaled to canvas units by the smaller
        // radius. E.g. rect 100×60 with width 15 gives tolerance 10.5; a point 55 right of centre
        // has distance 1.1 and error 0.1×30=3, which is a hit.
        if (distance < 0.3 || distance > 1.7) return false;
        return Math.Abs(distance - 1) * Math.Min(rx, ry) <= tolerance;
    }

    private bool ContainsPenStroke(PointF point)
    {
        if (Points.Count < 1) return false;
        float threshold = (float)(EffectiveStrokeWidth / 2 + HitTolerance);
        // A single-point stroke is a dot, tested by plain distance to that point.
        if (Points.Count == 1) return Distance(point, Points[0]) <= threshold;
        for (int index = 0; index < Points.Count - 1; index++)
        {
            if (Distance(point, Points[index], Points[index + 1]) <= threshold) return true;
        }
        return false;
    }

    /// <summary>
    /// Arrows, lines and highlights are tested against the segment between their first two points
    /// only.
    /// </summary>
    private bool ContainsLineSegment(PointF point)
    {
        if (Points.Count < 2) return false;
        float threshold = (float)(EffectiveStrokeWidth / 2 + HitTolerance);
        return Distance(point, Points[0], Points[1]) <= threshold;
    }

    /// <summary>
    /// Projects the point onto the segment and clamps t to 0..1, so a point past either end
    /// measures to that end. E.g. segment (0,0)-(10,0) and point (15,3): t=1.5 clamps to 1, the
    /// nearest spot is (10,0) and the result is about 5.83. A zero-length segment falls back to the
    /// distance from its start.
    /// </summary>
    public static float Distance(PointF point, PointF first, PointF second)
    {
        float dx = second.X - first.X;
        float dy = second.Y - first.Y;
        float px = point.X - first.X;
        float py = point.Y - first.Y;
        float lengthSquared = dx * dx + dy * dy;
        if (lengthSquared == 0) return (float)Math.Sqrt(px * px + py * py);
        float t = Math.Clamp((px * dx + py * dy) / lengthSquared, 0f, 1f);
        float nearestX = first.X + t * dx;
        float nearestY = first.Y + t * dy;
        float offsetX = point.X - nearestX;
        float offsetY = point.Y - nearestY;
        return (float)Math.Sqrt(offsetX * offsetX + offsetY * offsetY);
    }

    public static float Distance(PointF point, PointF target)
    {
        return (float)Math.Sqrt(Math.Pow(point.X - target.X, 2) + Math.Pow(point.Y - target.Y, 2));
    }
}
