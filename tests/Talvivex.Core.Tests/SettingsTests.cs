/*
 * Tests AppSettings over a JsonFileSettingsStore in a temporary settings.json. Each test opens
 * fresh instances on the same file to show that writes persist, that unwritten keys fall back to
 * RegisteredDefaults and stay out of the file, and that a malformed file reads as defaults. The
 * rest cover capture and editor shortcut assignment with swapping on conflicts, resets to
 * defaults, editor action lookup by key and modifiers, and single-character tool keys.
 */
using System.Text.Json;
using Talvivex.HotKeys;
using Talvivex.Imaging;
using Talvivex.Settings;

namespace Talvivex.Core.Tests;

public sealed class SettingsTests : IDisposable
{
    private readonly TempDirectory _temp = new();

    public void Dispose() => _temp.Dispose();

    private string SettingsFile => _temp.File("settings.json");

    /// <summary>
    /// Each call opens a new instance over the same file, so reads through it see only what an
    /// earlier instance persisted.
    /// </summary>
    private AppSettings Open() => new(new JsonFileSettingsStore(SettingsFile, AppSettings.RegisteredDefaults));

    [Fact]
    public void WrittenSettingsReachTheFileAndReadBackWithDefaultsForTheRest()
    {
        var settings = Open();
        settings.SaveFormat = ImageFormat.Jpeg;
        settings.IncludeCursor = true;
        settings.AnnotationStrokeWidth = 6.5;
        settings.CaptureWindowShortcut = new KeyboardShortcut(0x57, ShortcutModifiers.Control | ShortcutModifiers.Alt);

        var json = JsonDocument.Parse(File.ReadAllText(SettingsFile)).RootElement;
        Assert.Equal("jpeg", json.GetProperty(AppSettings.Keys.SaveFormat).GetString());
        // Only written keys reach the file; ShowTrayIcon was never set, so it is absent.
        Assert.False(json.TryGetProperty(AppSettings.Keys.ShowTrayIcon, out _));

        var reopened = Open();
        Assert.Equal(ImageFormat.Jpeg, reopened.SaveFormat);
        Assert.True(reopened.IncludeCursor);
        Assert.Equal(6.5, reopened.AnnotationStrokeWidth);
        Assert.Equal(new KeyboardShortcut(0x57, ShortcutModifiers.Control | ShortcutModifiers.Alt), reopened.CaptureWindowShortcut);
        // Never written: the registered defaults answer.
        Assert.True(reopened.ShowTrayIcon);
        Assert.Equal(KeyboardShortcut.DefaultCapture, reopened.CaptureShortcut);
        Assert.Equal(ImageFormat.Png, reopened.UploadFormat);
        // Has reports only stored keys, so a key answered by its default counts as absent.
        Assert.False(reopened.Has(AppSettings.Keys.UploadFormat));
    }

    [Fact]
    public void ClearingAKeyRemovesItFromTheFileAndTheDefaultReturns()
    {
        var settings = Open();
        settings.SaveFormat = ImageFormat.Jpeg;
        settings.Clear(AppSettings.Keys.SaveFormat);

        // Clear removes the stored key instead of writing the default, so a reopened instance sees
        // no value.
        Assert.False(Open().Has(AppSettings.Keys.SaveFormat));
        Assert.Equal(ImageFormat.Png, Open().SaveFormat);
    }

    [Fact]
    public void AMalformedFileReadsAsDefaultsAndIsReplacedOnTheNextWrite()
    {
        File.WriteAllText(SettingsFile, "{ not json");
        // Unparseable JSON does not throw on open; reads fall back to the defaults.
        var settings = Open();
        Assert.True(settings.ShowTrayIcon);

        settings.ShowTrayIcon = false;
        // The write succeeds over the broken file, and a fresh open reads it back.
        Assert.False(Open().ShowTrayIcon);
    }

    [Fact]
    public void CaptureShortcutsAssignAndReset()
    {
        var settings = Open();
        var custom = new KeyboardShortcut(0x39, ShortcutModifiers.Control | ShortcutModifiers.Alt);
        // Only the Screen slot changes; Region keeps the default capture shortcut.
        CaptureShortcutKinds.Assign(CaptureShortcutKind.Screen, custom, settings);

        Assert.Equal(custom, settings.CaptureScreenShortcut);
        // The display string puts the modifiers before the key: 0x39 with Control and Alt shows as
        // Ctrl+Alt+9.
        Assert.Equal("Ctrl+Alt+9", CaptureShortcutKinds.DisplayString(CaptureShortcutKind.Screen, settings));
        Assert.Equal(KeyboardShortcut.DefaultCapture, CaptureShortcutKinds.ShortcutIn(CaptureShortcutKind.Region, settings));

        settings.ResetCaptureShortcuts();
        Assert.Equal(KeyboardShortcut.DefaultCaptureScreen, Open().CaptureScreenShortcut);
    }

    [Fact]
    public void CaptureKindsHaveDistinctSlotsThatRegistrationAccepts()
    {
        var slots = CaptureShortcutKinds.All.Select(CaptureShortcutKinds.Slot).ToList();
        // A distinct count equal to the total means no two capture kinds share a slot.
        Assert.Equal(slots.Count, slots.Distinct().Count());
        Assert.All(slots, slot => Assert.True(Platform.HotKeyBindings.IsValidSlot(slot) && slot != 99));
    }

    [Fact]
    public void AnEditorShortcutTakenFromAnotherKindSwapsTheTwo()
    {
        var settings = Open();
        var undo = settings.EditorShortcut(EditorShortcutKind.Undo);
        var copy = settings.EditorShortcut(EditorShortcutKind.Copy);

        // Giving Undo the shortcut that Copy holds swaps the two, instead of binding both kinds to
        // it or leaving Copy with none.
        EditorShortcutKinds.Assign(EditorShortcutKind.Undo, copy, settings);

        var reopened = Open();
        Assert.Equal(copy, reopened.EditorShortcut(EditorShortcutKind.Undo));
        Assert.Equal(undo, reopened.EditorShortcut(EditorShortcutKind.Copy));
        // Action resolves against the reopened settings, so both directions resolve only if the
        // swap was persisted.
        Assert.Equal(EditorShortcutKind.Undo, EditorShortcuts.Action(copy.VirtualKey, copy.Modifiers, reopened));
        Assert.Equal(EditorShortcutKind.Copy, EditorShortcuts.Action(undo.VirtualKey, undo.Modifiers, reopened));

        // Copy's default is now Undo's, so Copy displaced from another key takes Save's old one.
        var save = settings.EditorShortcut(EditorShortcutKind.Save);
        EditorShortcutKinds.Assign(EditorShortcutKind.Save, undo, settings);
        Assert.Equal(save, Open().EditorShortcut(EditorShortcutKind.Copy));
    }

    [Fact]
    public void EditorActionsFollowTheDefaultsAndIgnoreOtherKeys()
    {
        var settings = Open();
        Assert.Equal(EditorShortcutKind.CloseOverlay, EditorShortcuts.Action(0x1B, ShortcutModifiers.None, settings));
        Assert.Equal(EditorShortcutKind.Redo, EditorShortcuts.Action(0x5A, ShortcutModifiers.Control | ShortcutModifiers.Shift, settings));
        // The same key without modifiers matches no action, so a match needs the modifiers too.
        Assert.Null(EditorShortcuts.Action(0x5A, ShortcutModifiers.None, settings));
        Assert.Equal("Ctrl+S", EditorShortcuts.DisplayString(EditorShortcutKind.Save, settings));

        settings.SetEditorShortcut(EditorShortcutKind.Save, new KeyboardShortcut(0x53, ShortcutModifiers.Control | ShortcutModifiers.Alt));
        // Reset after a custom value brings back DefaultShortcut for Save, as a reopened instance
        // shows.
        settings.ResetEditorShortcuts();
        Assert.Equal(EditorShortcutKinds.DefaultShortcut(EditorShortcutKind.Save), Open().EditorShortcut(EditorShortcutKind.Save));
    }

    [Fact]
    public void AToolKeyPicksItsTool()
    {
        var settings = Open();
        Assert.Equal(AnnotationTool.Rectangle, AppSettingsToolShortcuts.ToolForKeyCharacter(settings, "r"));

        settings.SetToolKey(AnnotationTool.Ellipse, "Q");

        var reopened = Open();
        // The stored "Q" matches the character "q", while the key keeps the case it was set with
        // for display.
        Assert.Equal(AnnotationTool.Ellipse, AppSettingsToolShortcuts.ToolForKeyCharacter(reopened, "q"));
        Assert.Equal("Q", EditorShortcuts.ToolDisplay(AnnotationTool.Ellipse, reopened));
        Assert.Null(AppSettingsToolShortcuts.ToolForKeyCharacter(reopened, "e"));
    }

    [Fact]
    public void ATakenToolKeySwapsAndAClearedKeyPicksNothing()
    {
        var settings = Open();
        // Giving Arrow the key r, which Rectangle holds, swaps them: Rectangle takes Arrow's
        // previous key, a.
        settings.SetToolKey(AnnotationTool.Arrow, "r");
        Assert.Equal("r", settings.ToolKey(AnnotationTool.Arrow));
        Assert.Equal("a", settings.ToolKey(AnnotationTool.Rectangle));

        // A null key clears the tool's binding. This is persisted and leaves the tool without a
        // display string.
        settings.SetToolKey(AnnotationTool.Text, null);
        Assert.Null(Open().ToolKey(AnnotationTool.Text));
        Assert.Null(EditorShortcuts.ToolDisplay(AnnotationTool.Text, settings));

        settings.ResetToolShortcuts();
        Assert.Equal(AnnotationTool.Text, AppSettingsToolShortcuts.ToolForKeyCharacter(Open(), "t"));
        // ResetToolShortcuts removes the stored key entirely rather than writing the defaults
        // back.
        Assert.False(Open().Has(AppSettings.Keys.ToolShortcuts));
    }
}
