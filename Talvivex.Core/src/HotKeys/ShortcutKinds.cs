/*
 * Capture and editor shortcut actions, plus modifier keys as bit flags that combine, so Control |
 * Shift is 3.
 */
namespace Talvivex.HotKeys;

public enum CaptureShortcutKind
{
    Region,
    Window,
    Screen,
}

public enum EditorShortcutKind
{
    Undo,
    Redo,
    Copy,
    Save,
    Share,
    DeleteSelection,
    CloseOverlay,
}

[Flags]
public enum ShortcutModifiers : uint
{
    None = 0u,
    Shift = 1u,
    Control = 2u,
    Alt = 4u,
    Win = 8u,
    CapsLock = 16u,
    NumLock = 32u,
}
