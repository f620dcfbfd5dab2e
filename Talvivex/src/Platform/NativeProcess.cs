using System.Drawing;

namespace Talvivex.Platform;

public static class NativeProcess
{
    /// <summary>This process's id, as Win32 reports window owners.</summary>
    public static uint CurrentId => (uint)Environment.ProcessId;
}

public static class RectangleFConversions
{
    public static Windows.Foundation.Rect ToRect(this RectangleF rect) => new(rect.X, rect.Y, rect.Width, rect.Height);
}
