using System.Drawing;
using System.Runtime.InteropServices;
using Talvivex.Core.Capture;
using Talvivex.Platform;
using Bitmap = Talvivex.Imaging.Bitmap;

namespace Talvivex.Capture;

/// <summary>Takes a picture of a display.</summary>
public interface ICaptureEngine
{
    /// <summary>What must happen on the UI thread before <see cref="CaptureDisplay"/> runs on another.</summary>
    void Prepare();

    /// <summary>The display as it looks now, in physical pixels; null when it cannot be read.</summary>
    Bitmap? CaptureDisplay(DisplayInfo display, bool includeCursor);
}

public static class CaptureEngineFactory
{
    public static ICaptureEngine Create() => new GdiCaptureEngine();
}

/// <summary>
/// Copies a display's pixels from the screen with GDI's BitBlt, layered windows included
/// (CAPTUREBLT), and draws the pointer on top when asked.
/// </summary>
public sealed class GdiCaptureEngine : ICaptureEngine
{
    /// <summary>
    /// Win32 values: the SRCCOPY raster operation and the CAPTUREBLT flag, which are OR-ed together
    /// for BitBlt.
    /// </summary>
    private const uint SrcCopy = 0x00CC0020;
    private const uint CaptureBlt = 0x40000000;
    private const uint DibRgbColors = 0;
    /// <summary>
    /// CURSOR_SHOWING in CURSORINFO.flags, and DI_NORMAL for DrawIconEx.
    /// </summary>
    private const uint CursorShowing = 0x00000001;
    private const uint DiNormal = 0x0003;
    /// <summary>
    /// GetSystemMetrics indices for the virtual screen's origin and size. The origin can be
    /// negative when a display sits left of or above the primary one.
    /// </summary>
    private const int SmXVirtualScreen = 76;
    private const int SmYVirtualScreen = 77;
    private const int SmCxVirtualScreen = 78;
    private const int SmCyVirtualScreen = 79;

    /// <summary>GDI reads the screen from any thread, so nothing has to happen first.</summary>
    public void Prepare()
    {
    }

    public Bitmap? CaptureDisplay(DisplayInfo display, bool includeCursor)
    {
        var virtualScreen = new RectangleF(
            NativeMethods.GetSystemMetrics(SmXVirtualScreen), NativeMethods.GetSystemMetrics(SmYVirtualScreen),
            NativeMethods.GetSystemMetrics(SmCxVirtualScreen), NativeMethods.GetSystemMetrics(SmCyVirtualScreen));
        var area = DisplayGeometry.NativeArea(display.Bounds, virtualScreen);

        // The DC of the whole screen. It must be returned with ReleaseDC, which the finally does.
        var screen = GetDC(nint.Zero);
        if (screen == nint.Zero) return null;
        var memory = CreateCompatibleDC(screen);
        var target = CreateCompatibleBitmap(screen, area.Width, area.Height);
        // The memory DC's own bitmap has to be selected back before the DC is deleted.
        var previous = SelectObject(memory, target);
        try
        {
            // A failed copy returns null, and the finally still frees every GDI object.
            if (!BitBlt(memory, 0, 0, area.Width, area.Height, screen, area.X, area.Y, SrcCopy | CaptureBlt)) return null;
            if (includeCursor) DrawCursor(memory, area);
            // GetDIBits needs the bitmap out of any DC. Zeroing previous stops the finally from
            // selecting it a second time.
            SelectObject(memory, previous);
            previous = nint.Zero;
            return ReadPixels(memory, target, area.Width, area.Height);
        }
        finally
        {
            if (previous != nint.Zero) SelectObject(memory, previous);
            DeleteObject(target);
            DeleteDC(memory);
            ReleaseDC(nint.Zero, screen);
        }
    }

    /// <summary>The pointer where it is, its hotspot on the spot.</summary>
    private static void DrawCursor(nint memory, Rectangle area)
    {
        // cbSize must be set before GetCursorInfo, or the call fails.
        var info = new CURSORINFO { Size = Marshal.SizeOf<CURSORINFO>() };
        // A hidden pointer, or no pointer at all, leaves the frame without one.
        if (!GetCursorInfo(ref info) || (info.Flags & CursorShowing) == 0 || info.Cursor == nint.Zero) return;
        int hotspotX = 0, hotspotY = 0;
        // If this fails, the hotspot stays 0 and the pointer image is drawn with its top-left
        // corner on the position.
        if (GetIconInfo(info.Cursor, out var icon))
        {
            hotspotX = icon.HotspotX;
            hotspotY = icon.HotspotY;
            // GetIconInfo hands over copies of the cursor's bitmaps.
            if (icon.Mask != nint.Zero) DeleteObject(icon.Mask);
            if (icon.Color != nint.Zero) DeleteObject(icon.Color);
        }
        // The position is in screen coordinates, so the area's origin is subtracted. For example,
        // a pointer at (2000, 50), an area at (1920, 0) and a hotspot of (4, 4) draw at (76, 46).
        DrawIconEx(memory, info.Position.X - area.X - hotspotX, info.Position.Y - area.Y - hotspotY,
            info.Cursor, 0, 0, 0, nint.Zero, DiNormal);
    }

    /// <summary>Top-down 32-bit rows; the screen has no alpha, so every pixel is made opaque.</summary>
    private static Bitmap? ReadPixels(nint memory, nint bitmap, int width, int height)
    {
        // A negative height asks for top-down rows. The Compression field left at 0 is BI_RGB.
        var header = new BITMAPINFOHEADER
        {
            Size = (uint)Marshal.SizeOf<BITMAPINFOHEADER>(),
            Width = width,
            Height = -height,
            Planes = 1,
            BitCount = 32,
        };
        // 4 bytes per pixel with no row padding, since 32-bit rows are always aligned. For
        // example, 1920 × 1080 takes 8,294,400 bytes.
        var pixels = new byte[width * height * 4];
        // GetDIBits returns the number of rows copied, and anything short of all of them yields
        // null.
        if (GetDIBits(memory, bitmap, 0, (uint)height, pixels, ref header, DibRgbColors) != height) return null;
        // Each pixel is B, G, R and then an unused byte, which is set to 0xFF here.
        for (var alpha = 3; alpha < pixels.Length; alpha += 4) pixels[alpha] = 0xFF;
        return Bitmap.FromPixels(pixels, width, height);
    }

    /// <summary>
    /// Field order and sizes must match the Win32 structure exactly.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct BITMAPINFOHEADER
    {
        public uint Size;
        public int Width;
        public int Height;
        public ushort Planes;
        public ushort BitCount;
        public uint Compression;
        public uint SizeImage;
        public int XPelsPerMeter;
        public int YPelsPerMeter;
        public uint ClrUsed;
        public uint ClrImportant;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct CURSORINFO
    {
        public int Size;
        public uint Flags;
        public nint Cursor;
        public NativeMethods.POINT Position;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct ICONINFO
    {
        /// <summary>
        /// Win32 BOOL is 4 bytes, not the 1-byte default for bool.
        /// </summary>
        [MarshalAs(UnmanagedType.Bool)]
        public bool IsIcon;
        public int HotspotX;
        public int HotspotY;
        public nint Mask;
        public nint Color;
    }

    [DllImport("user32.dll")]
    private static extern nint GetDC(nint hwnd);

    [DllImport("user32.dll")]
    private static extern int ReleaseDC(nint hwnd, nint deviceContext);

    [DllImport("gdi32.dll")]
    private static extern nint CreateCompatibleDC(nint deviceContext);

    [DllImport("gdi32.dll")]
    private static extern nint CreateCompatibleBitmap(nint deviceContext, int width, int height);

    [DllImport("gdi32.dll")]
    private static extern nint SelectObject(nint deviceContext, nint gdiObject);

    [DllImport("gdi32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool DeleteObject(nint gdiObject);

    [DllImport("gdi32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool DeleteDC(nint deviceContext);

    [DllImport("gdi32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool BitBlt(nint destination, int x, int y, int width, int height, nint source, int sourceX, int sourceY, uint operation);

    [DllImport("gdi32.dll")]
    private static extern int GetDIBits(nint deviceContext, nint bitmap, uint startScan, uint scanLines, byte[] bits, ref BITMAPINFOHEADER info, uint usage);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetCursorInfo(ref CURSORINFO info);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetIconInfo(nint icon, out ICONINFO info);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool DrawIconEx(nint deviceContext, int x, int y, nint icon, int width, int height, uint step, nint brush, uint flags);
}
