namespace Talvivex.Capture;

/// <summary>
/// Corner of the selection where the bar is anchored.
/// </summary>
public enum BarCorner
{
    BottomRight,
    BottomLeft,
    TopRight,
    TopLeft,
}

public enum SelectionHandle
{
    TopLeft,
    TopMid,
    TopRight,
    MidLeft,
    MidRight,
    BottomLeft,
    BottomMid,
    BottomRight,
}
