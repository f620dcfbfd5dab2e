using Talvivex.Settings;

namespace Talvivex.HotKeys;

/// <summary>Where each global capture shortcut is stored, registered and labelled.</summary>
public static class CaptureShortcutKinds
{
    public static IReadOnlyList<CaptureShortcutKind> All { get; } =
        [CaptureShortcutKind.Region, CaptureShortcutKind.Window, CaptureShortcutKind.Screen];

    public static KeyboardShortcut ShortcutIn(CaptureShortcutKind kind, AppSettings settings) => kind switch
    {
        CaptureShortcutKind.Window => settings.CaptureWindowShortcut,
        CaptureShortcutKind.Screen => settings.CaptureScreenShortcut,
        _ => settings.CaptureShortcut,
    };

    public static void Assign(CaptureShortcutKind kind, KeyboardShortcut shortcut, AppSettings settings)
    {
        switch (kind)
        {
            case CaptureShortcutKind.Window:
                settings.CaptureWindowShortcut = shortcut;
                break;
            case CaptureShortcutKind.Screen:
                settings.CaptureScreenShortcut = shortcut;
                break;
            default:
                settings.CaptureShortcut = shortcut;
                break;
        }
    }

    public static KeyboardShortcut DefaultShortcut(CaptureShortcutKind kind) => kind switch
    {
        CaptureShortcutKind.Window => KeyboardShortcut.DefaultCaptureWindow,
        CaptureShortcutKind.Screen => KeyboardShortcut.DefaultCaptureScreen,
        _ => KeyboardShortcut.DefaultCapture,
    };

    /// <summary>
    /// The hotkey slot of each kind: distinct, above 0 (which HotKeyBindings rejects) and clear of
    /// the onboarding probe's slot 99.
    /// </summary>
    public static uint Slot(CaptureShortcutKind kind) => kind switch
    {
        CaptureShortcutKind.Window => 2,
        CaptureShortcutKind.Screen => 3,
        _ => 1,
    };

    /// <summary>The settings row label shares its text with the tray menu item for the same capture.</summary>
    public static string SettingsLabelKey(CaptureShortcutKind kind) => kind switch
    {
        CaptureShortcutKind.Window => "menu.captureWindow",
        CaptureShortcutKind.Screen => "menu.captureScreen",
        _ => "menu.captureScreenshot",
    };

    public static string SettingsLabelFallback(CaptureShortcutKind kind) => kind switch
    {
        CaptureShortcutKind.Window => "Capture Window",
        CaptureShortcutKind.Screen => "Capture Screen",
        _ => "Capture Screenshot",
    };

    /// <summary>The shortcut as a menu shows it, or null when the kind has no key.</summary>
    public static string? DisplayString(CaptureShortcutKind kind, AppSettings settings)
    {
        var shortcut = ShortcutIn(kind, settings);
        return shortcut.VirtualKey > 0 ? shortcut.DisplayString : null;
    }
}
