using System.Drawing;

namespace Talvivex.Core.Capture;

/// <summary>Capture-area geometry.</summary>
public static class DisplayGeometry
{
    /// <summary>
    /// The rect to capture for a display: its physical bounds intersected with its virtual bounds,
    /// both rounded to whole units. When the intersection is degenerate, falls back to a 1×1 rect at
    /// the physical origin clamped into the virtual rect.
    /// </summary>
    public static Rectangle NativeArea(RectangleF physicalBounds, RectangleF virtualBounds)
    {
        Rectangle virtualRect = Rectangle.Round(virtualBounds);
        Rectangle physicalRect = Rectangle.Round(physicalBounds);
        // Both rects are rounded before intersecting, so the capture area is always in whole
        // units.
        Rectangle intersection = Rectangle.Intersect(physicalRect, virtualRect);
        if (intersection.Width >= 1 && intersection.Height >= 1)
        {
            return intersection;
        }
        // The upper clamp limit is held at or above Left so an empty virtual rect still yields a
        // valid range, and the 1×1 fallback stays inside it where it can.
        int x = Math.Clamp(physicalRect.X, virtualRect.Left, Math.Max(virtualRect.Left, virtualRect.Right - 1));
        int y = Math.Clamp(physicalRect.Y, virtualRect.Top, Math.Max(virtualRect.Top, virtualRect.Bottom - 1));
        return new Rectangle(x, y, 1, 1);
    }
}
