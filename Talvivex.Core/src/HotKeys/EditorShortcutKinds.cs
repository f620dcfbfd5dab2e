using Talvivex.Settings;

namespace Talvivex.HotKeys;

/// <summary>Defaults, storage names and labels of the shortcuts that act inside the editor.</summary>
public static class EditorShortcutKinds
{
    public static IReadOnlyList<EditorShortcutKind> All { get; } =
    [
        EditorShortcutKind.Undo,
        EditorShortcutKind.Redo,
        EditorShortcutKind.Copy,
        EditorShortcutKind.Save,
        EditorShortcutKind.Share,
        EditorShortcutKind.DeleteSelection,
        EditorShortcutKind.CloseOverlay,
    ];

    /// <summary>The key of the kind's entry in the stored <c>editorShortcuts</c> overrides.</summary>
    public static string RawValue(EditorShortcutKind kind) => kind switch
    {
        EditorShortcutKind.Undo => "undo",
        EditorShortcutKind.Redo => "redo",
        EditorShortcutKind.Copy => "copy",
        EditorShortcutKind.Save => "save",
        EditorShortcutKind.Share => "share",
        EditorShortcutKind.DeleteSelection => "delete",
        _ => "close",
    };

    public static KeyboardShortcut DefaultShortcut(EditorShortcutKind kind) => kind switch
    {
        EditorShortcutKind.Undo => new(0x5A, ShortcutModifiers.Control), // Ctrl+Z
        EditorShortcutKind.Redo => new(0x5A, ShortcutModifiers.Control | ShortcutModifiers.Shift), // Ctrl+Shift+Z
        EditorShortcutKind.Copy => new(0x43, ShortcutModifiers.Control), // Ctrl+C
        EditorShortcutKind.Save => new(0x53, ShortcutModifiers.Control), // Ctrl+S
        EditorShortcutKind.Share => new(0x0D, ShortcutModifiers.Control), // Ctrl+Enter
        EditorShortcutKind.DeleteSelection => new(0x2E, ShortcutModifiers.None), // Del
        _ => new(0x1B, ShortcutModifiers.None), // Esc
    };

    /// <summary>The editor's own tooltip keys label the settings rows too.</summary>
    public static string SettingsLabelKey(EditorShortcutKind kind) => "editor." + RawValue(kind);

    public static string SettingsLabelFallback(EditorShortcutKind kind) => kind switch
    {
        EditorShortcutKind.Undo => "Undo",
        EditorShortcutKind.Redo => "Redo",
        EditorShortcutKind.Copy => "Copy",
        EditorShortcutKind.Save => "Save",
        EditorShortcutKind.Share => "Share",
        EditorShortcutKind.DeleteSelection => "Delete selection",
        _ => "Close",
    };

    public static KeyboardShortcut ShortcutIn(EditorShortcutKind kind, AppSettings settings) => settings.EditorShortcut(kind);

    public static void Assign(EditorShortcutKind kind, KeyboardShortcut shortcut, AppSettings settings) =>
        settings.SetEditorShortcut(kind, shortcut);

    /// <summary>
    /// Delete and close act on plain keys; the others need a modifier, or they would take the
    /// single keys that pick tools.
    /// </summary>
    public static bool RequiresModifier(EditorShortcutKind kind) =>
        kind is not (EditorShortcutKind.DeleteSelection or EditorShortcutKind.CloseOverlay);
}
