using System.Drawing;

namespace Talvivex.Capture;

/// <summary>What a capture starts with: a region to drag, a window to pick, or the screen under the cursor.</summary>
public enum CaptureMode
{
    Region,
    Window,
    Screen,
}

/// <summary>Which capture an overlay window serves.</summary>
public enum OverlayWindowRole
{
    Region,
    Window,
    Screen,
}

/// <summary>The pointer shapes the overlay shows.</summary>
public enum OverlayCursor
{
    Default,
    Cross,
    Hand,
    Move,
    SizeHorizontal,
    SizeVertical,
    Text,
}

/// <summary>A top-level window that window capture can pick; bounds in physical desktop pixels.</summary>
public sealed record WindowCandidate(nint Handle, RectangleF Bounds, string DisplayName);

/// <summary>The overlay's input layer; it exists to set the pointer shape, which XAML keeps protected.</summary>
public sealed class CursorSurface : Microsoft.UI.Xaml.Controls.Grid
{
    public void ApplyCursor(Microsoft.UI.Input.InputCursor cursor) => ProtectedCursor = cursor;
}
