using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace Talvivex.Platform;

/// <summary>Makes Win32 windows and their popup menus follow the user's light or dark app theme.</summary>
public static class DarkMode
{
    private const int DwmwaUseImmersiveDarkMode = 20;
    // uxtheme's PreferredAppMode values.
    private const int ForceDark = 2;
    private const int ForceLight = 3;

    /// <summary>Whether the user picked the dark theme for apps; light when the setting cannot be read.</summary>
    public static bool SystemDark
    {
        get
        {
            try
            {
                return Registry.GetValue(
                    @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Themes\Personalize",
                    "AppsUseLightTheme", 1) is 0;
            }
            catch (Exception exception) when (exception is System.Security.SecurityException or IOException or UnauthorizedAccessException)
            {
                return false;
            }
        }
    }

    /// <summary>
    /// Colours the window frame through DWM and sets the process's menu theme, so popup menus
    /// opened from <paramref name="hwnd"/> draw dark or light.
    /// </summary>
    public static void Apply(nint hwnd, bool dark)
    {
        if (hwnd == nint.Zero) return;
        var value = dark ? 1 : 0;
        _ = DwmSetWindowAttribute(hwnd, DwmwaUseImmersiveDarkMode, ref value, sizeof(int));
        try
        {
            // The menu theme functions are exported by ordinal only, and only from Windows 10
            // 1903 on; older systems keep light menus.
            SetPreferredAppMode(dark ? ForceDark : ForceLight);
            AllowDarkModeForWindow(hwnd, dark);
            FlushMenuThemes();
        }
        catch (Exception exception) when (exception is EntryPointNotFoundException or DllNotFoundException)
        {
        }
    }

    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(nint hwnd, int attribute, ref int value, int size);

    [DllImport("uxtheme.dll", EntryPoint = "#135")]
    private static extern int SetPreferredAppMode(int mode);

    [DllImport("uxtheme.dll", EntryPoint = "#133")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool AllowDarkModeForWindow(nint hwnd, [MarshalAs(UnmanagedType.Bool)] bool allow);

    [DllImport("uxtheme.dll", EntryPoint = "#136")]
    private static extern void FlushMenuThemes();
}
