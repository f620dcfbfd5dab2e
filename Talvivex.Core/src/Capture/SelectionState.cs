using System.Drawing;
using Talvivex.Annotations;

namespace Talvivex.Capture;

/// <summary>The capture selection, in physical pixels relative to its display.</summary>
public sealed class SelectionState
{
    /// <summary>Where the current drag started; the corner that stays put while it runs.</summary>
    private PointF _anchor;

    /// <summary>Always normalised: a drag up or left still gives a positive width and height.</summary>
    public RectangleF Rect { get; private set; }

    /// <summary>True from the start of a drag or a set rectangle until Reset.</summary>
    public bool IsActive { get; private set; }

    /// <summary>Starts a drag at <paramref name="point"/>, with an empty selection there.</summary>
    public void BeginAt(PointF point)
    {
        _anchor = point;
        Rect = new RectangleF(point, SizeF.Empty);
        IsActive = true;
    }

    /// <summary>Spans the selection from the drag's start to <paramref name="point"/>, in any direction.</summary>
    public void UpdateTo(PointF point)
    {
        if (!IsActive) return;
        Rect = Annotation.Normalized(_anchor, point);
    }

    public void SetRect(RectangleF rect)
    {
        Rect = Annotation.Normalized(rect.Location, new PointF(rect.Right, rect.Bottom));
        _anchor = Rect.Location;
        IsActive = true;
    }

    public void Reset()
    {
        Rect = RectangleF.Empty;
        IsActive = false;
    }
}
