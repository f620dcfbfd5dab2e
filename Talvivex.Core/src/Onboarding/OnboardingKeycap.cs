namespace Talvivex.Onboarding;

using Talvivex.HotKeys;

/// <param name="Label">Small uppercase tag above the glyph (e.g. <c>CTRL</c>, <c>KEY</c>).</param>
/// <param name="Glyph">What the cap prints (e.g. <c>Ctrl</c>, <c>D</c>).</param>
/// <param name="Caption">Uppercase word under the cap (<c>CONTROL</c>, <c>ESCAPE</c>).</param>
/// <param name="Accent">Paint the cap in the blue accent colour (the main key).</param>
public readonly record struct OnboardingKeycap(string Label, string Glyph, string Caption, bool Accent = false)
{
    /// <summary>
    /// Any glyph longer than one character counts as wide, so named keys like "Esc" or "PgUp" are
    /// wide while letters, digits and symbols are not.
    /// </summary>
    public bool IsWideGlyph => Glyph.Length > 1;
}

public static class OnboardingKeycaps
{
    /// <summary>Most caps a shortcut can show; the last ones (ending with the main key) are kept.</summary>
    public const int MaximumCount = 3;

    public static IReadOnlyList<OnboardingKeycap> For(KeyboardShortcut shortcut)
    {
        // Capacity 5 covers the four possible modifiers plus the main key, so the list never
        // regrows.
        var caps = new List<OnboardingKeycap>(capacity: 5);
        if (shortcut.Modifiers.HasFlag(ShortcutModifiers.Control))
            caps.Add(new OnboardingKeycap("CTRL", "Ctrl", "CONTROL"));
        if (shortcut.Modifiers.HasFlag(ShortcutModifiers.Alt))
            caps.Add(new OnboardingKeycap("ALT", "Alt", "ALT"));
        if (shortcut.Modifiers.HasFlag(ShortcutModifiers.Shift))
            caps.Add(new OnboardingKeycap("SHIFT", "Shift", "SHIFT"));
        if (shortcut.Modifiers.HasFlag(ShortcutModifiers.Win))
            caps.Add(new OnboardingKeycap("WIN", "Win", "WINDOWS"));

        // The main key is always added last and always accented, so trimming from the front can
        // never drop it.
        var glyph = KeyboardShortcut.KeyGlyph(shortcut.VirtualKey);
        caps.Add(new OnboardingKeycap("KEY", glyph, Caption(glyph), Accent: true));

        // Keeps the last three caps. With all four modifiers plus D, the list is Ctrl, Alt, Shift,
        // Win, D, so Ctrl and Alt are dropped and Shift, Win, D are shown.
        return caps.Count > MaximumCount ? caps.Skip(caps.Count - MaximumCount).ToList() : caps;
    }

    /// <summary>The word printed under a key glyph: letters print as themselves (<c>D</c>), named keys spell their name out.</summary>
    public static string Caption(string glyph) =>
        KeyNames.TryGetValue(glyph, out var name) ? name : glyph.ToUpperInvariant();

    /// <summary>Names for the virtual keys a shortcut's main slot prints; letters and digits print as themselves.</summary>
    private static readonly IReadOnlyDictionary<string, string> KeyNames = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["0"] = "ZERO", ["1"] = "ONE", ["2"] = "TWO", ["3"] = "THREE", ["4"] = "FOUR",
        ["5"] = "FIVE", ["6"] = "SIX", ["7"] = "SEVEN", ["8"] = "EIGHT", ["9"] = "NINE",
        ["`"] = "GRAVE", ["-"] = "MINUS", ["="] = "EQUAL", ["["] = "LEFT BRACKET", ["]"] = "RIGHT BRACKET",
        ["\\"] = "BACKSLASH", [";"] = "SEMICOLON", ["'"] = "QUOTE", [","] = "COMMA", ["."] = "PERIOD", ["/"] = "SLASH",
        ["*"] = "MULTIPLY", ["+"] = "PLUS",
        ["Space"] = "SPACE", ["Tab"] = "TAB", ["Enter"] = "ENTER", ["Esc"] = "ESCAPE", ["Backspace"] = "BACKSPACE",
        ["Del"] = "DELETE", ["Ins"] = "INSERT", ["Home"] = "HOME", ["End"] = "END", ["PgUp"] = "PAGE UP",
        ["PgDn"] = "PAGE DOWN", ["PrtSc"] = "PRINT SCREEN",
        ["Left"] = "LEFT", ["Right"] = "RIGHT", ["Up"] = "UP", ["Down"] = "DOWN",
        ["NumLock"] = "NUM LOCK", ["ScrollLock"] = "SCROLL LOCK",
    };
}
