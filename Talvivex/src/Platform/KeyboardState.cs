using System.Runtime.InteropServices;
using Talvivex.HotKeys;

namespace Talvivex.Platform;

/// <summary>The keyboard as the calling UI thread's input queue sees it.</summary>
public static class KeyboardState
{
    private const int VkShift = 0x10;
    private const int VkControl = 0x11;
    private const int VkMenu = 0x12;
    private const int VkLeftWindows = 0x5B;
    private const int VkRightWindows = 0x5C;

    /// <summary>The modifiers held now. Caps Lock and Num Lock are toggles, not held modifiers, and are left out.</summary>
    public static ShortcutModifiers Modifiers()
    {
        var modifiers = ShortcutModifiers.None;
        if (IsDown(VkShift)) modifiers |= ShortcutModifiers.Shift;
        if (IsDown(VkControl)) modifiers |= ShortcutModifiers.Control;
        if (IsDown(VkMenu)) modifiers |= ShortcutModifiers.Alt;
        if (IsDown(VkLeftWindows) || IsDown(VkRightWindows)) modifiers |= ShortcutModifiers.Win;
        return modifiers;
    }

    public static bool IsDown(Windows.System.VirtualKey key) => IsDown((int)key);

    /// <summary>The high bit of GetKeyState is set while the key is down.</summary>
    private static bool IsDown(int virtualKey) => GetKeyState(virtualKey) < 0;

    [DllImport("user32.dll")]
    private static extern short GetKeyState(int virtualKey);
}
