using Talvivex.HotKeys;
using Talvivex.Onboarding;
using Talvivex.Platform;

namespace Talvivex.Core.Tests;

public sealed class HotKeysTests
{
    [Fact]
    public void DisplayStringListsModifiersInKeycapOrderThenTheKey()
    {
        var all = ShortcutModifiers.Win | ShortcutModifiers.Shift | ShortcutModifiers.Alt | ShortcutModifiers.Control;
        Assert.Equal("Ctrl+Alt+Shift+Win+D", new KeyboardShortcut(0x44, all).DisplayString);
        Assert.Equal("Ctrl+Shift+2", KeyboardShortcut.DefaultCapture.DisplayString);
        Assert.Equal("F12", new KeyboardShortcut(0x7B, ShortcutModifiers.None).DisplayString);
        Assert.Equal(string.Empty, new KeyboardShortcut(0, ShortcutModifiers.Control).DisplayString);
    }

    [Theory]
    [InlineData(0x1B, "Esc", "ESCAPE")]
    [InlineData(0x21, "PgUp", "PAGE UP")]
    [InlineData(0x2C, "PrtSc", "PRINT SCREEN")]
    [InlineData(0x2E, "Del", "DELETE")]
    [InlineData(0x20, "Space", "SPACE")]
    [InlineData(0xBD, "-", "MINUS")]
    [InlineData(0x6A, "*", "MULTIPLY")]
    [InlineData(0x37, "7", "SEVEN")]
    [InlineData(0x44, "D", "D")]
    public void TheMainKeycapShowsTheGlyphAndNameOnboardingExpects(int virtualKey, string glyph, string caption)
    {
        var main = OnboardingKeycaps.For(new KeyboardShortcut(virtualKey, ShortcutModifiers.Control)).Last();
        Assert.Equal(glyph, main.Glyph);
        Assert.Equal(caption, main.Caption);
    }

    [Fact]
    public void ShiftAloneIsNoRequiredModifier()
    {
        Assert.False(new KeyboardShortcut(0x41, ShortcutModifiers.Shift).HasRequiredModifier);
        Assert.False(new KeyboardShortcut(0x41, ShortcutModifiers.None).HasRequiredModifier);
        Assert.True(new KeyboardShortcut(0x41, ShortcutModifiers.Win).HasRequiredModifier);
    }

    [Fact]
    public void OnlyKeysThatTypeOneCharacterHaveOne()
    {
        Assert.Equal("Q", KeyboardShortcut.CharacterFor(0x51));
        Assert.Equal("3", KeyboardShortcut.CharacterFor(0x63));
        Assert.Null(KeyboardShortcut.CharacterFor(0x1B));
        Assert.Null(KeyboardShortcut.CharacterFor(0x70));
        Assert.True(KeyboardShortcut.IsModifier(0xA2));
        Assert.False(KeyboardShortcut.IsModifier(0x41));
    }

    [Fact]
    public void AShortcutSurvivesTheRoundTripThroughAHotKeyBinding()
    {
        var binding = HotKeyBinding.ForShortcut(KeyboardShortcut.DefaultCaptureWindow, CaptureShortcutKinds.Slot(CaptureShortcutKind.Window));
        Assert.Equal(KeyboardShortcut.DefaultCaptureWindow, binding.Shortcut);
        Assert.Equal(HotKeyBindings.ModifierControl | HotKeyBindings.ModifierShift | HotKeyBindings.ModifierNoRepeat, binding.Modifiers);
    }
}
