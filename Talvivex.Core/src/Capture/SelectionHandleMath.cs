using System.Drawing;

namespace Talvivex.Capture;

/// <summary>Hit testing and dragging of the selection's eight handles.</summary>
public static class SelectionHandleMath
{
    /// <summary>Corners come first, so where a corner and an edge handle overlap on a small selection the corner wins.</summary>
    private static readonly SelectionHandle[] Order =
    [
        SelectionHandle.TopLeft, SelectionHandle.TopRight, SelectionHandle.BottomLeft, SelectionHandle.BottomRight,
        SelectionHandle.TopMid, SelectionHandle.BottomMid, SelectionHandle.MidLeft, SelectionHandle.MidRight,
    ];

    /// <summary>The handle within <paramref name="tolerance"/> of <paramref name="point"/> on each axis, or null.</summary>
    public static SelectionHandle? HandleAt(PointF point, RectangleF rect, float tolerance)
    {
        foreach (var handle in Order)
        {
            var location = Location(handle, rect);
            if (Math.Abs(point.X - location.X) <= tolerance && Math.Abs(point.Y - location.Y) <= tolerance) return handle;
        }
        return null;
    }

    /// <summary>The centre of a handle: a corner, or the middle of an edge.</summary>
    public static PointF Location(SelectionHandle handle, RectangleF rect)
    {
        var midX = rect.X + rect.Width / 2;
        var midY = rect.Y + rect.Height / 2;
        return handle switch
        {
            SelectionHandle.TopLeft => new(rect.Left, rect.Top),
            SelectionHandle.TopMid => new(midX, rect.Top),
            SelectionHandle.TopRight => new(rect.Right, rect.Top),
            SelectionHandle.MidLeft => new(rect.Left, midY),
            SelectionHandle.MidRight => new(rect.Right, midY),
            SelectionHandle.BottomLeft => new(rect.Left, rect.Bottom),
            SelectionHandle.BottomMid => new(midX, rect.Bottom),
            _ => new(rect.Right, rect.Bottom),
        };
    }

    /// <summary>
    /// <paramref name="original"/> with the handle's edges moved to <paramref name="point"/> and the
    /// opposite edges left in place; dragged past them, the rectangle flips and stays normalised.
    /// </summary>
    public static RectangleF Resized(RectangleF original, SelectionHandle handle, PointF point)
    {
        float left = original.Left, top = original.Top, right = original.Right, bottom = original.Bottom;
        if (handle is SelectionHandle.TopLeft or SelectionHandle.MidLeft or SelectionHandle.BottomLeft) left = point.X;
        if (handle is SelectionHandle.TopRight or SelectionHandle.MidRight or SelectionHandle.BottomRight) right = point.X;
        if (handle is SelectionHandle.TopLeft or SelectionHandle.TopMid or SelectionHandle.TopRight) top = point.Y;
        if (handle is SelectionHandle.BottomLeft or SelectionHandle.BottomMid or SelectionHandle.BottomRight) bottom = point.Y;
        return RectangleF.FromLTRB(Math.Min(left, right), Math.Min(top, bottom), Math.Max(left, right), Math.Max(top, bottom));
    }

    /// <summary>
    /// A desktop rectangle made relative to a display and cut to it; empty when it lies wholly
    /// elsewhere.
    /// </summary>
    public static RectangleF LocalRectFromGlobal(RectangleF global, RectangleF displayBounds)
    {
        var local = new RectangleF(global.X - displayBounds.X, global.Y - displayBounds.Y, global.Width, global.Height);
        return RectangleF.Intersect(local, new RectangleF(0, 0, displayBounds.Width, displayBounds.Height));
    }
}
