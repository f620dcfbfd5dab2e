using System.Drawing;
using System.Runtime.InteropServices;
using System.Text;
using Talvivex.Capture;
using Talvivex.Settings;

namespace Talvivex.Platform;

/// <summary>The top-level windows window capture can pick, as the user sees them.</summary>
public static class WindowDetector
{
    private const int DwmwaExtendedFrameBounds = 9;
    private const int DwmwaCloaked = 14;

    /// <summary>
    /// A visible, uncloaked, unminimised top-level window with an area and a title, outside
    /// <paramref name="excludedProcessId"/> (the overlay's own); null for anything else. Its bounds
    /// are the frame as drawn (DWM's extended frame), or the whole window rectangle with its
    /// shadow when the IncludeWindowShadow setting is on.
    /// </summary>
    public static WindowCandidate? Describe(nint hwnd, uint excludedProcessId)
    {
        if (hwnd == nint.Zero || !NativeMethods.IsWindowVisible(hwnd) || IsIconic(hwnd)) return null;
        NativeMethods.GetWindowThreadProcessId(hwnd, out var processId);
        if (processId == excludedProcessId) return null;
        if (DwmGetWindowAttribute(hwnd, DwmwaCloaked, out int cloaked, sizeof(int)) == 0 && cloaked != 0) return null;

        NativeMethods.RECT rect = default;
        var framed = !AppSettings.Shared.IncludeWindowShadow
            && DwmGetWindowAttribute(hwnd, DwmwaExtendedFrameBounds, out rect, Marshal.SizeOf<NativeMethods.RECT>()) == 0;
        if (!framed && !GetWindowRect(hwnd, out rect)) return null;
        if (rect.Right - rect.Left < 1 || rect.Bottom - rect.Top < 1) return null;

        var length = GetWindowTextLength(hwnd);
        if (length == 0) return null;
        var title = new StringBuilder(length + 1);
        GetWindowText(hwnd, title, title.Capacity);
        return new WindowCandidate(hwnd, RectangleF.FromLTRB(rect.Left, rect.Top, rect.Right, rect.Bottom), title.ToString());
    }

    /// <summary>Every such window, topmost first, so the first one containing a point is the one the user sees there.</summary>
    public static IReadOnlyList<WindowCandidate> Candidates(uint excludedProcessId)
    {
        var candidates = new List<WindowCandidate>();
        NativeMethods.EnumWindows((window, _) =>
        {
            if (Describe(window, excludedProcessId) is { } candidate) candidates.Add(candidate);
            return true;
        }, nint.Zero);
        return candidates;
    }

    [DllImport("dwmapi.dll")]
    private static extern int DwmGetWindowAttribute(nint hwnd, int attribute, out NativeMethods.RECT value, int size);

    [DllImport("dwmapi.dll")]
    private static extern int DwmGetWindowAttribute(nint hwnd, int attribute, out int value, int size);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetWindowRect(nint hwnd, out NativeMethods.RECT rect);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool IsIconic(nint hwnd);

    [DllImport("user32.dll", EntryPoint = "GetWindowTextLengthW")]
    private static extern int GetWindowTextLength(nint hwnd);

    [DllImport("user32.dll", EntryPoint = "GetWindowTextW", CharSet = CharSet.Unicode)]
    private static extern int GetWindowText(nint hwnd, StringBuilder text, int maximumCount);
}
