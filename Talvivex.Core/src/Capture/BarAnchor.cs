/*
 * Places two bars around a selection: a horizontal bar along its top or bottom edge and a vertical
 * bar beside its left or right edge, meeting at one chosen corner. Resolve first picks a corner
 * that leaves room inside the inset bounds, then lays out both rects from it. Clamped and
 * TopLeftOriginRect are separate steps, one pulling a rect inside bounds and the other flipping
 * its origin.
 */
using System.Drawing;

namespace Talvivex.Capture;

public enum BarCorner
{
    BottomRight,
    BottomLeft,
    TopRight,
    TopLeft
}

public static class BarCornerExtensions
{
    public static bool IsRight(this BarCorner corner) => corner == BarCorner.BottomRight || corner == BarCorner.TopRight;
    public static bool IsBelow(this BarCorner corner) => corner == BarCorner.BottomRight || corner == BarCorner.BottomLeft;
}

/// <summary>
/// The chosen corner and both bar rects, in the same coordinate space as the selection passed in.
/// </summary>
public sealed record BarAnchorPlacement(BarCorner Corner, RectangleF Horizontal, RectangleF Vertical);

/// <summary>Pure corner-placement logic behind the region bars: choosing where horizontal and
/// vertical bars sit relative to a selection, clamping them on-bounds, and converting to the
/// top-left origin a window frame uses.</summary>
public static class BarAnchor
{
    public const float Gap = 8f;
    public const float EdgeInset = 4f;

    public static BarAnchorPlacement Resolve(RectangleF selection, RectangleF bounds, SizeF horizontalSize, SizeF verticalSize)
    {
        BarCorner corner = PreferredCorner(selection, bounds, horizontalSize, verticalSize);
        (RectangleF horizontal, RectangleF vertical) = Rects(selection, corner, horizontalSize, verticalSize);
        return new BarAnchorPlacement(corner, horizontal, vertical);
    }

    public static BarCorner PreferredCorner(RectangleF selection, RectangleF bounds, SizeF horizontalSize, SizeF verticalSize)
    {
        // Room is checked against bounds shrunk by EdgeInset on every side. The vertical bar's
        // width decides room to the left or right; the horizontal bar's height decides room above
        // or below.
        RectangleF b = RectangleF.Inflate(bounds, -EdgeInset, -EdgeInset);
        bool right = selection.Right + Gap + verticalSize.Width <= b.Right;
        bool left = selection.Left - Gap - verticalSize.Width >= b.Left;
        bool below = selection.Bottom + Gap + horizontalSize.Height <= b.Bottom;
        bool above = selection.Top - horizontalSize.Height - Gap >= b.Top;

        // Corners are tried in a fixed order with bottom-right first. When none fits, BottomRight
        // is returned even though it overflows.
        if (right && below) return BarCorner.BottomRight;
        if (right && above) return BarCorner.TopRight;
        if (left && below) return BarCorner.BottomLeft;
        if (left && above) return BarCorner.TopLeft;
        return BarCorner.BottomRight;
    }

    public static (RectangleF horizontal, RectangleF vertical) Rects(RectangleF selection, BarCorner corner, SizeF horizontalSize, SizeF verticalSize)
    {
        // The horizontal bar lines up with the selection's right or left edge and sits Gap past
        // its bottom or top. The vertical bar sits Gap beyond the side edge and lines up with that
        // same bottom or top. E.g. selection (100,100,200,150) with bars 120×30 and 30×100 at
        // BottomRight: horizontal at (180,258), vertical at (308,150).
        RectangleF horizontal = new(
            corner.IsRight() ? selection.Right - horizontalSize.Width : selection.Left,
            corner.IsBelow() ? selection.Bottom + Gap : selection.Top - horizontalSize.Height - Gap,
            horizontalSize.Width, horizontalSize.Height);
        RectangleF vertical = new(
            corner.IsRight() ? selection.Right + Gap : selection.Left - verticalSize.Width - Gap,
            corner.IsBelow() ? selection.Bottom - verticalSize.Height : selection.Top,
            verticalSize.Width, verticalSize.Height);
        return (horizontal, vertical);
    }

    public static RectangleF Clamped(RectangleF rect, RectangleF bounds) => new(
        ClampedOrigin(rect.Left, rect.Width, bounds.Left, bounds.Right),
        ClampedOrigin(rect.Top, rect.Height, bounds.Top, bounds.Bottom),
        rect.Width, rect.Height);

    public static float ClampedOrigin(float value, float length, float minBound, float maxBound)
    {
        // Keeps the origin between minBound+inset and maxBound−length−inset. If the rect is longer
        // than that room, max collapses to min and the rect pins to the low edge. E.g. bounds
        // 0..100, length 50, value 80: the range is 4..46, so the result is 46.
        float min = minBound + EdgeInset;
        float max = Math.Max(min, maxBound - length - EdgeInset);
        return Math.Min(Math.Max(value, min), max);
    }

    /// <summary>`rect`, given in the bounds' bottom-left coordinate space, re-expressed in
    /// top-left coordinates — what a window frame on a flipped AppKit screen expects.</summary>
    public static RectangleF TopLeftOriginRect(RectangleF rect, RectangleF bounds) =>
        new(rect.Left, bounds.Bottom - rect.Bottom, rect.Width, rect.Height);
}
