/*
 * Tests the geometry behind region selection. SelectionState turns a press and drag into a
 * normalised rectangle. SelectionHandleMath finds and drags resize handles and maps global window
 * rectangles into a display's local space. DisplayGeometry clamps a display to the virtual screen
 * in whole pixels. The handle tests use a shared 200 by 100 box at (100, 100).
 */
using System.Drawing;
using Talvivex.Capture;
using Talvivex.Core.Capture;

namespace Talvivex.Core.Tests;

public sealed class SelectionTests
{
    private static readonly RectangleF Box = new(100, 100, 200, 100);

    [Fact]
    public void ADragUpAndLeftGivesANormalisedSelection()
    {
        var selection = new SelectionState();
        // An update before BeginAt does not start a selection.
        selection.UpdateTo(new PointF(5, 5));
        Assert.False(selection.IsActive);

        selection.BeginAt(new PointF(300, 200));
        selection.UpdateTo(new PointF(120, 80));

        Assert.True(selection.IsActive);
        // Dragging from (300, 200) to (120, 80) gives left 120, top 80, right 300 and bottom 200,
        // whatever the drag direction.
        Assert.Equal(RectangleF.FromLTRB(120, 80, 300, 200), selection.Rect);
        selection.Reset();
        Assert.False(selection.IsActive);
        Assert.Equal(RectangleF.Empty, selection.Rect);
    }

    [Fact]
    public void HandlesAreFoundNearTheirPointsWithCornersFirst()
    {
        // With tolerance 7, (104, 97) is 4 and 3 away from the top-left corner at (100, 100).
        // (200, 203) is 3 from the bottom edge's midpoint at (200, 200).
        Assert.Equal(SelectionHandle.TopLeft, SelectionHandleMath.HandleAt(new PointF(104, 97), Box, 7));
        Assert.Equal(SelectionHandle.BottomMid, SelectionHandleMath.HandleAt(new PointF(200, 203), Box, 7));
        Assert.Equal(SelectionHandle.MidRight, SelectionHandleMath.HandleAt(new PointF(300, 150), Box, 7));
        // (150, 100) lies on the top edge but 50 from both the corner and the midpoint at 200, so
        // it matches no handle.
        Assert.Null(SelectionHandleMath.HandleAt(new PointF(150, 100), Box, 7));
        // On a selection smaller than the tolerance every handle overlaps; the corner is taken.
        Assert.Equal(SelectionHandle.TopLeft, SelectionHandleMath.HandleAt(new PointF(11, 11), new RectangleF(10, 10, 4, 4), 7));
    }

    [Fact]
    public void AHandleMovesItsOwnEdgesAndFlipsPastTheOpposite()
    {
        // TopMid moves only the top edge: the x of 999 is ignored and the top becomes 50.
        Assert.Equal(RectangleF.FromLTRB(100, 50, 300, 200), SelectionHandleMath.Resized(Box, SelectionHandle.TopMid, new PointF(999, 50)));
        Assert.Equal(RectangleF.FromLTRB(100, 100, 350, 260), SelectionHandleMath.Resized(Box, SelectionHandle.BottomRight, new PointF(350, 260)));
        // Dragging the left edge to 340, past the right edge at 300, flips it: 300 becomes the
        // left and 340 the right. The y of 0 is ignored.
        Assert.Equal(RectangleF.FromLTRB(300, 100, 340, 200), SelectionHandleMath.Resized(Box, SelectionHandle.MidLeft, new PointF(340, 0)));
    }

    [Fact]
    public void AWindowIsMadeLocalToADisplayAndCutToIt()
    {
        var second = new RectangleF(1920, 0, 1280, 1024);
        // The display starts at x 1920, so a window at 2000 becomes local x 80. A window starting
        // at 1820 is cut to the 100 pixels that lie inside the display.
        Assert.Equal(new RectangleF(80, 40, 300, 200), SelectionHandleMath.LocalRectFromGlobal(new RectangleF(2000, 40, 300, 200), second));
        Assert.Equal(new RectangleF(0, 10, 100, 50), SelectionHandleMath.LocalRectFromGlobal(new RectangleF(1820, 10, 200, 50), second));
        Assert.True(SelectionHandleMath.LocalRectFromGlobal(new RectangleF(10, 10, 200, 50), second).IsEmpty);
    }

    [Fact]
    public void TheCaptureAreaIsTheDisplayWithinTheVirtualScreen()
    {
        var virtualScreen = new RectangleF(-1280, 0, 3200, 1080);
        Assert.Equal(new Rectangle(-1280, 0, 1280, 1024), DisplayGeometry.NativeArea(new RectangleF(-1280, 0, 1280, 1024), virtualScreen));
        // The display's height of 1200 is cut to the virtual screen's 1080.
        Assert.Equal(new Rectangle(0, 0, 1920, 1080), DisplayGeometry.NativeArea(new RectangleF(0, 0, 1920, 1200), virtualScreen));
        // A display wholly outside gives one pixel inside rather than an empty capture.
        Assert.Equal(new Rectangle(1919, 0, 1, 1), DisplayGeometry.NativeArea(new RectangleF(5000, 0, 800, 600), virtualScreen));
    }
}
