using System.Runtime.InteropServices;
using System.Text;
using Talvivex.Imaging;

namespace Talvivex.Platform;

/// <summary>Puts captures and links on the Windows clipboard in the formats other apps read.</summary>
public static class ClipboardWriter
{
    private const uint GmemMoveable = 0x0002;
    private const uint BiBitfields = 3;
    private const uint LcsSrgb = 0x73524742;
    private const uint LcsGmImages = 4;
    private const int BitmapV5HeaderSize = 124;

    /// <summary>The image as a 32-bit DIB with alpha (CF_DIBV5) and as PNG; false when the clipboard could not be written.</summary>
    public static bool CopyImage(Bitmap image)
    {
        ArgumentNullException.ThrowIfNull(image);
        var png = ImageEncoding.PngData(image);
        var dib = DibV5(image);
        return Write(
            (ClipboardFormats.DibV5, dib),
            (RegisterClipboardFormat(ClipboardFormats.Png), png));
    }

    /// <summary>The link as text and as a URL; false when the clipboard could not be opened or written.</summary>
    public static bool CopyUrl(string url)
    {
        ArgumentNullException.ThrowIfNull(url);
        var text = Encoding.Unicode.GetBytes(url + "\0");
        return Write(
            (ClipboardFormats.UnicodeText, text),
            (RegisterClipboardFormat(ClipboardFormats.Url), text));
    }

    /// <summary>
    /// A BITMAPV5HEADER with explicit masks, then the rows bottom-up with straight (not
    /// premultiplied) alpha, which is how readers of CF_DIBV5 take it.
    /// </summary>
    private static byte[] DibV5(Bitmap image)
    {
        var pixels = image.ToBgraPixels();
        var rowBytes = image.Width * 4;
        var data = new byte[BitmapV5HeaderSize + pixels.Length];
        using (var header = new BinaryWriter(new MemoryStream(data)))
        {
            header.Write(BitmapV5HeaderSize);
            header.Write(image.Width);
            header.Write(image.Height); // positive: bottom-up rows
            header.Write((short)1); // planes
            header.Write((short)32); // bits per pixel
            header.Write(BiBitfields);
            header.Write(pixels.Length);
            header.Write(0); // horizontal resolution
            header.Write(0); // vertical resolution
            header.Write(0); // colours used
            header.Write(0); // important colours
            header.Write(0x00FF0000u); // red mask
            header.Write(0x0000FF00u); // green mask
            header.Write(0x000000FFu); // blue mask
            header.Write(0xFF000000u); // alpha mask
            header.Write(LcsSrgb);
            // The endpoints, gammas and profile fields stay zero for sRGB; the intent follows them.
            header.Seek(108, SeekOrigin.Begin);
            header.Write(LcsGmImages);
        }
        for (var row = 0; row < image.Height; row++)
        {
            var source = row * rowBytes;
            var target = BitmapV5HeaderSize + (image.Height - 1 - row) * rowBytes;
            for (var offset = 0; offset < rowBytes; offset += 4)
            {
                var alpha = pixels[source + offset + 3];
                for (var channel = 0; channel < 3; channel++)
                {
                    var value = pixels[source + offset + channel];
                    data[target + offset + channel] = alpha is 0 or 255 ? value : (byte)Math.Min(255, value * 255 / alpha);
                }
                data[target + offset + 3] = alpha;
            }
        }
        return data;
    }

    /// <summary>
    /// The clipboard is opened for a message-only window made for the purpose: opened for no
    /// window, EmptyClipboard leaves it without an owner and SetClipboardData then fails.
    /// </summary>
    private static bool Write(params (uint Format, byte[] Data)[] entries)
    {
        var owner = WindowClassInterop.CreateWindowEx(0, "STATIC", null, 0, 0, 0, 0, 0,
            WindowClassInterop.HwndMessage, nint.Zero, nint.Zero, nint.Zero);
        if (owner == nint.Zero) return false;
        try
        {
            if (!OpenClipboard(owner)) return false;
            try
            {
                if (!EmptyClipboard()) return false;
                foreach (var (format, data) in entries)
                {
                    if (format == 0 || !SetData(format, data)) return false;
                }
                return true;
            }
            finally
            {
                CloseClipboard();
            }
        }
        finally
        {
            WindowClassInterop.DestroyWindow(owner);
        }
    }

    /// <summary>The clipboard owns the memory once SetClipboardData succeeds; until then it is freed here.</summary>
    private static bool SetData(uint format, byte[] data)
    {
        var memory = GlobalAlloc(GmemMoveable, (nuint)data.Length);
        if (memory == nint.Zero) return false;
        var target = GlobalLock(memory);
        if (target == nint.Zero)
        {
            GlobalFree(memory);
            return false;
        }
        Marshal.Copy(data, 0, target, data.Length);
        GlobalUnlock(memory);
        if (SetClipboardData(format, memory) != nint.Zero) return true;
        GlobalFree(memory);
        return false;
    }

    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool OpenClipboard(nint owner);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool EmptyClipboard();

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool CloseClipboard();

    [DllImport("user32.dll")]
    private static extern nint SetClipboardData(uint format, nint memory);

    [DllImport("user32.dll", EntryPoint = "RegisterClipboardFormatW", CharSet = CharSet.Unicode)]
    private static extern uint RegisterClipboardFormat(string name);

    [DllImport("kernel32.dll")]
    private static extern nint GlobalAlloc(uint flags, nuint bytes);

    [DllImport("kernel32.dll")]
    private static extern nint GlobalLock(nint memory);

    [DllImport("kernel32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GlobalUnlock(nint memory);

    [DllImport("kernel32.dll")]
    private static extern nint GlobalFree(nint memory);
}
