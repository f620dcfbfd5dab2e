namespace Talvivex.Platform;

/// <summary>
/// Win32 clipboard format ids (winuser.h) and registered format names that
/// Talvivex reads/writes.
/// </summary>
public static class ClipboardFormats
{
    /// <summary>
    /// Standard format ids; Url and Png are registered by name at runtime, so they have no fixed
    /// id.
    /// </summary>
    public const uint UnicodeText = 13u;
    public const uint Bitmap = 2u;
    public const uint Dib = 8u;
    public const uint DibV5 = 17u;

    public const string Url = "UniformResourceLocatorW";
    public const string Png = "PNG";
}
