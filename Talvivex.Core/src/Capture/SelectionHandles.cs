/*
 * Eight selection grips: four corners and four edge midpoints.
 */
namespace Talvivex.Capture;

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
