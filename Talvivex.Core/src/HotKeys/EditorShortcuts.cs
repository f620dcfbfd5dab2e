using Talvivex.Settings;

namespace Talvivex.HotKeys;

/// <summary>The effective editor and tool shortcuts, for tooltips and for dispatching a key press.</summary>
public static class EditorShortcuts
{
    /// <summary>The single key that picks <paramref name="tool"/>, as a tooltip shows it ("P"), or null when it has none.</summary>
    public static string? ToolDisplay(AnnotationTool tool, AppSettings settings) =>
        settings.ToolKey(tool)?.ToUpperInvariant();

    public static string? DisplayString(EditorShortcutKind kind, AppSettings settings)
    {
        var shortcut = settings.EditorShortcut(kind);
        return shortcut.VirtualKey > 0 ? shortcut.DisplayString : null;
    }

    /// <summary>The editor action a key press triggers, or null when the press is no editor shortcut.</summary>
    public static EditorShortcutKind? Action(int virtualKey, ShortcutModifiers modifiers, AppSettings settings)
    {
        var pressed = new KeyboardShortcut(virtualKey, modifiers);
        foreach (var kind in EditorShortcutKinds.All)
        {
            // Assignments are kept collision-free, so at most one kind matches.
            if (settings.EditorShortcut(kind) == pressed)
                return kind;
        }
        return null;
    }
}
