namespace Talvivex.Platform;

/// <summary>A point in drawing space, origin top-left with y growing downward.</summary>
public readonly record struct BrandMarkPoint(double X, double Y);

/// <summary>One straight stroke of the mark.</summary>
public readonly record struct BrandMarkSegment(BrandMarkPoint Start, BrandMarkPoint End)
{
    /// <summary>Shortest distance from <c>(x, y)</c> to this segment.</summary>
    public double DistanceTo(double x, double y)
    {
        double dx = End.X - Start.X;
        double dy = End.Y - Start.Y;
        double lengthSquared = dx * dx + dy * dy;

        // Guards the division below; the epsilon test also catches lengths that underflow to zero.
        if (lengthSquared <= double.Epsilon)
        {
            // A zero-length segment is a point.
            return Math.Sqrt(Sqr(x - Start.X) + Sqr(y - Start.Y));
        }

        // t is the projection onto the line, clamped so points past either end measure to the
        // nearest endpoint, not to the infinite line.
        double t = Math.Clamp(((x - Start.X) * dx + (y - Start.Y) * dy) / lengthSquared, 0, 1);
        double nearestX = Start.X + t * dx;
        double nearestY = Start.Y + t * dy;
        return Math.Sqrt(Sqr(x - nearestX) + Sqr(y - nearestY));
    }

    private static double Sqr(double value) => value * value;
}

/// <summary>The mark placed inside one square icon.</summary>
/// <param name="Scale">Design units to pixels.</param>
/// <param name="OriginX">Pixels from the icon's left edge to the mark's x = 0.</param>
/// <param name="OriginY">Pixels from the icon's top edge to the mark's y = 0.</param>
public readonly record struct BrandMarkFit(double Scale, double OriginX, double OriginY)
{
    /// <summary>Half the border thickness: the stroke's radius, = design half-width 2.5 x scale.</summary>
    public double StrokeRadius => BrandMarkGeometry.StrokeWidth * Scale / 2;

    /// <summary>The dot's radius, = design radius 5.5 x scale.</summary>
    public double DotRadius => BrandMarkGeometry.DotRadius * Scale;

    /// <summary>The dot's centre in icon pixels.</summary>
    public BrandMarkPoint Centre => Map(BrandMarkGeometry.DotCentre, BrandMarkGeometry.DotCentre);

    /// <summary>One design point into icon pixels, flipping y onto the 64-unit design grid.</summary>
    public BrandMarkPoint Map(double designX, double designY) =>
        new(OriginX + designX * Scale, OriginY + (BrandMarkGeometry.Grid - designY) * Scale);

    /// <summary>
    /// Every mark segment mapped with <see cref="Map"/>, in <see cref="BrandMarkGeometry.Segments"/> order.
    /// </summary>
    public IReadOnlyList<BrandMarkSegment> MapSegments()
    {
        // A struct's "this" cannot be captured by a lambda, so it is copied into a local first.
        BrandMarkFit fit = this;
        return [.. BrandMarkGeometry.Segments.Select(segment => new BrandMarkSegment(fit.Map(segment.Start.X, segment.Start.Y), fit.Map(segment.End.X, segment.End.Y)))];
    }
}

/// <summary>
/// The brand mark's geometry, fitted into any icon size so every size draws the same corners and dot.
/// </summary>
public static class BrandMarkGeometry
{
    /// <summary>Side of the design grid, the whole icon in design units.</summary>
    public const double Grid = 64;

    /// <summary>Border width before fitting.</summary>
    public const double StrokeWidth = 5;

    /// <summary>Dot radius before fitting.</summary>
    public const double DotRadius = 5.5;

    /// <summary>The dot's centre, co-centred with the mark.</summary>
    public const double DotCentre = 32;

    /// <summary>The transparent margin kept around the mark, in design units.</summary>
    public const double Padding = 1.25;

    /// <summary>The near corner's outer border line.</summary>
    public const double CornerNear = 15;

    /// <summary>The near corner's inner border line.</summary>
    public const double CornerNearInner = 27;

    /// <summary>The far corner's outer border line.</summary>
    public const double CornerFar = 49;

    /// <summary>The far corner's inner border line.</summary>
    public const double CornerFarInner = 37;

    /// <summary>The mark's bounding box, outer line plus half the stroke: (15 - 2.5) .. (49 + 2.5).</summary>
    public const double MarkMin = CornerNear - StrokeWidth / 2;

    /// <summary>The mark's bounding box, outer line plus half the stroke: (15 - 2.5) .. (49 + 2.5).</summary>
    public const double MarkMax = CornerFar + StrokeWidth / 2;

    /// <summary>The mark's box side plus the padding on each side, 41.5.</summary>
    public const double FittedSpan = MarkMax - MarkMin + 2 * Padding;

    /// <summary>The fit for a square icon of <c>size</c> pixels, centring the padded mark box in it.</summary>
    public static BrandMarkFit Fit(int size)
    {
        if (size < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(size));
        }

        // Worked example: size 32 gives scale 32 / 41.5 ≈ 0.771, stroke radius ≈ 1.93 px, dot
        // radius ≈ 4.24 px.
        double scale = size / FittedSpan;
        // drawn always equals size up to rounding, so the first margin term is near zero and kept
        // only for centring.
        double drawn = FittedSpan * scale;
        double margin = (size - drawn) / 2 + Padding * scale;
        // Shifts design x = 12.5 (MarkMin) to sit one padding inside the icon edge; both axes use
        // the same origin because the padded box is square and centred.
        double origin = margin - MarkMin * scale;
        return new BrandMarkFit(scale, origin, origin);
    }

    /// <summary>
    /// The mark's coverage at <paramref name="size"/>: <c>size * size</c> top-down bytes, 0 outside the
    /// mark and 255 inside it, with a one-pixel soft edge around the strokes and the dot.
    /// </summary>
    public static byte[] RenderCoverage(int size)
    {
        BrandMarkFit fit = Fit(size);
        IReadOnlyList<BrandMarkSegment> segments = fit.MapSegments();
        double strokeRadius = fit.StrokeRadius;
        double dotRadius = fit.DotRadius;
        BrandMarkPoint dot = fit.Centre;

        var coverage = new byte[size * size];
        for (int row = 0; row < size; row++)
        {
            // Samples pixel centres, so a pixel is judged by the distance from its middle, not its
            // corner.
            double cy = row + 0.5;
            for (int column = 0; column < size; column++)
            {
                double cx = column + 0.5;

                double nearest = double.MaxValue;
                foreach (var segment in segments)
                {
                    nearest = Math.Min(nearest, segment.DistanceTo(cx, cy));
                    // Once at full coverage (half a pixel inside the stroke) further segments
                    // cannot raise it, so the scan stops early; nearest is then exact only up to
                    // that point, which Falloff ignores.
                    if (nearest <= strokeRadius - 0.5)
                    {
                        break;
                    }
                }

                double strokeCoverage = Falloff(nearest, strokeRadius);
                double dotCoverage = Falloff(Math.Sqrt(Sqr(cx - dot.X) + Sqr(cy - dot.Y)), dotRadius);
                // Max, not a sum, so where the dot and a stroke overlap the pixel never exceeds
                // full coverage.
                coverage[row * size + column] = Alpha(Math.Max(strokeCoverage, dotCoverage));
            }
        }

        return coverage;
    }

    /// <summary>
    /// How many <see cref="RenderCoverage"/> bytes lie above <paramref name="threshold"/> (0 counts
    /// every byte a mark draws).
    /// </summary>
    public static int CountOpaque(byte[] coverage, byte threshold = 0)
    {
        ArgumentNullException.ThrowIfNull(coverage);

        int count = 0;
        foreach (byte value in coverage)
        {
            // Strictly greater, so the default 0 counts every partly covered pixel and 255 counts
            // none.
            if (value > threshold)
            {
                count++;
            }
        }

        return count;
    }

    /// <summary>A shape at full coverage out to <c>radius - 0.5</c>, falling to zero half a pixel beyond it.</summary>
    private static double Falloff(double distance, double radius) =>
        Math.Clamp(radius + 0.5 - distance, 0, 1);

    /// <summary>
    /// Away-from-zero rounding makes coverage 0.5 give 128; the clamp keeps any overshoot within a
    /// byte.
    /// </summary>
    private static byte Alpha(double coverage) =>
        (byte)Math.Clamp(Math.Round(coverage * 255, MidpointRounding.AwayFromZero), 0, 255);

    private static double Sqr(double value) => value * value;

    /// <summary>Every stroked segment in design units: two per corner.</summary>
    public static IReadOnlyList<BrandMarkSegment> Segments { get; } =
    [
        new(new BrandMarkPoint(CornerNearInner, CornerNear), new BrandMarkPoint(CornerNear, CornerNear)),
        new(new BrandMarkPoint(CornerNear, CornerNear), new BrandMarkPoint(CornerNear, CornerNearInner)),
        new(new BrandMarkPoint(CornerFarInner, CornerNear), new BrandMarkPoint(CornerFar, CornerNear)),
        new(new BrandMarkPoint(CornerFar, CornerNear), new BrandMarkPoint(CornerFar, CornerNearInner)),
        new(new BrandMarkPoint(CornerNear, CornerFarInner), new BrandMarkPoint(CornerNear, CornerFar)),
        new(new BrandMarkPoint(CornerNear, CornerFar), new BrandMarkPoint(CornerNearInner, CornerFar)),
        new(new BrandMarkPoint(CornerFar, CornerFarInner), new BrandMarkPoint(CornerFar, CornerFar)),
        new(new BrandMarkPoint(CornerFar, CornerFar), new BrandMarkPoint(CornerFarInner, CornerFar)),
    ];
}
