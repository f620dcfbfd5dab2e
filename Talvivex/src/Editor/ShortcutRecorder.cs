using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Talvivex.HotKeys;
using Talvivex.Platform;
using Talvivex.Utilities;
using Windows.System;

namespace Talvivex.Editor;

/// <summary>
/// A button that records a key: clicked, it waits for the next key press and hands it to
/// <see cref="Record"/>. Esc or leaving the button cancels.
/// </summary>
public abstract class KeyRecorderButton : Button
{
    private bool _recording;

    protected KeyRecorderButton()
    {
        MinWidth = 120;
        Click += (_, _) => SetRecording(!_recording);
        LostFocus += (_, _) => SetRecording(false);
        // Previewed, so Space, Enter and Tab are recorded instead of clicking or moving the focus.
        PreviewKeyDown += OnPreviewKeyDown;
    }

    /// <summary>What the button shows when it is not recording.</summary>
    protected abstract string CurrentText();

    /// <summary>Takes a key press; true when it was recorded and recording is over.</summary>
    protected abstract bool Record(VirtualKey key, ShortcutModifiers modifiers);

    protected void ShowCurrent() => Content = CurrentText();

    private void SetRecording(bool recording)
    {
        _recording = recording;
        Content = recording ? L10n.T("settings.shortcut.recordHint") : CurrentText();
    }

    private void OnPreviewKeyDown(object sender, KeyRoutedEventArgs e)
    {
        if (!_recording) return;
        e.Handled = true;
        if (e.Key == VirtualKey.Escape)
        {
            SetRecording(false);
            return;
        }
        if (Record(e.Key, KeyboardState.Modifiers())) SetRecording(false);
    }
}

/// <summary>Records a keyboard shortcut: a key with its modifiers; a bare modifier is not a shortcut.</summary>
public sealed class ShortcutRecorder : KeyRecorderButton
{
    private readonly Func<KeyboardShortcut> _read;
    private readonly Action<KeyboardShortcut> _write;
    private readonly bool _requiresModifier;

    /// <param name="requiresModifier">Refuse keys without Ctrl, Alt or Win, which a global shortcut would take from ordinary typing.</param>
    public ShortcutRecorder(Func<KeyboardShortcut> read, Action<KeyboardShortcut> write, bool requiresModifier)
    {
        _read = read;
        _write = write;
        _requiresModifier = requiresModifier;
        ShowCurrent();
    }

    protected override string CurrentText() => _read().DisplayString is { Length: > 0 } text ? text : "—";

    protected override bool Record(VirtualKey key, ShortcutModifiers modifiers)
    {
        if (KeyboardShortcut.IsModifier((int)key)) return false;
        var shortcut = new KeyboardShortcut((int)key, modifiers);
        // A refused combination keeps the recorder waiting for a usable one.
        if (_requiresModifier && !shortcut.HasRequiredModifier) return false;
        _write(shortcut);
        return true;
    }
}

/// <summary>Records the single character key that picks a tool; Backspace removes it.</summary>
public sealed class ToolKeyRecorder : KeyRecorderButton
{
    private readonly Func<string?> _read;
    private readonly Action<string?> _write;

    public ToolKeyRecorder(Func<string?> read, Action<string?> write)
    {
        _read = read;
        _write = write;
        MinWidth = 64;
        ShowCurrent();
    }

    protected override string CurrentText() => _read()?.ToUpperInvariant() ?? "—";

    protected override bool Record(VirtualKey key, ShortcutModifiers modifiers)
    {
        if (key == VirtualKey.Back)
        {
            _write(null);
            return true;
        }
        // Tool keys act only without modifiers, so a key pressed with one is not taken.
        if (modifiers != ShortcutModifiers.None || KeyboardShortcut.CharacterFor((int)key) is not { } character) return false;
        _write(character.ToLowerInvariant());
        return true;
    }
}
