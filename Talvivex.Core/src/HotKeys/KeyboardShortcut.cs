using System.Globalization;

namespace Talvivex.HotKeys;

/// <summary>
/// A key and its modifiers, as stored in the settings and registered with the system. The key is a
/// Windows virtual-key code; 0 means no key is assigned.
/// </summary>
public readonly record struct KeyboardShortcut(int VirtualKey, ShortcutModifiers Modifiers)
{
    /// <summary>The region capture shortcut a fresh install starts with.</summary>
    public static KeyboardShortcut DefaultCapture { get; } = new(0x32, ShortcutModifiers.Control | ShortcutModifiers.Shift);

    /// <summary>The window capture shortcut a fresh install starts with.</summary>
    public static KeyboardShortcut DefaultCaptureWindow { get; } = new(0x33, ShortcutModifiers.Control | ShortcutModifiers.Shift);

    /// <summary>The screen capture shortcut a fresh install starts with.</summary>
    public static KeyboardShortcut DefaultCaptureScreen { get; } = new(0x34, ShortcutModifiers.Control | ShortcutModifiers.Shift);

    /// <summary>
    /// Shift alone does not count: Shift with a letter is ordinary typing, which a global shortcut
    /// would swallow.
    /// </summary>
    public bool HasRequiredModifier =>
        (Modifiers & (ShortcutModifiers.Control | ShortcutModifiers.Alt | ShortcutModifiers.Win)) != 0;

    /// <summary>
    /// "Ctrl+Shift+2": the modifiers in the order the keycaps show them, then the key. Empty when
    /// no key is assigned.
    /// </summary>
    public string DisplayString
    {
        get
        {
            if (VirtualKey <= 0)
                return string.Empty;
            var parts = new List<string>(5);
            if (Modifiers.HasFlag(ShortcutModifiers.Control)) parts.Add("Ctrl");
            if (Modifiers.HasFlag(ShortcutModifiers.Alt)) parts.Add("Alt");
            if (Modifiers.HasFlag(ShortcutModifiers.Shift)) parts.Add("Shift");
            if (Modifiers.HasFlag(ShortcutModifiers.Win)) parts.Add("Win");
            parts.Add(KeyGlyph(VirtualKey));
            return string.Join("+", parts);
        }
    }

    public override string ToString() => DisplayString;

    /// <summary>
    /// What a keycap prints for a virtual key: letters and digits as themselves, punctuation as its
    /// character, other keys by the short names the onboarding keycaps spell out ("Esc", "PgUp").
    /// </summary>
    public static string KeyGlyph(int virtualKey)
    {
        if (virtualKey is >= 0x30 and <= 0x39 or >= 0x41 and <= 0x5A)
            return ((char)virtualKey).ToString();
        // Number-pad digits print the digit they type.
        if (virtualKey is >= 0x60 and <= 0x69)
            return ((char)('0' + virtualKey - 0x60)).ToString();
        if (virtualKey is >= 0x70 and <= 0x87)
            return "F" + (virtualKey - 0x6F).ToString(CultureInfo.InvariantCulture);
        return NamedKeys.TryGetValue(virtualKey, out var name)
            ? name
            : "#" + virtualKey.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>The character a key types without modifiers (upper case for letters), or null for a key that types none.</summary>
    public static string? CharacterFor(int virtualKey)
    {
        if (virtualKey <= 0)
            return null;
        var glyph = KeyGlyph(virtualKey);
        // Named keys ("Esc", "F1") and unknown ones ("#255") are longer than one character.
        return glyph.Length == 1 ? glyph : null;
    }

    /// <summary>True for Shift, Ctrl, Alt and the Windows keys, on either side.</summary>
    public static bool IsModifier(int virtualKey) =>
        virtualKey is 0x10 or 0x11 or 0x12 or 0x5B or 0x5C or >= 0xA0 and <= 0xA5;

    private static readonly IReadOnlyDictionary<int, string> NamedKeys = new Dictionary<int, string>
    {
        [0x08] = "Backspace", [0x09] = "Tab", [0x0D] = "Enter", [0x1B] = "Esc", [0x20] = "Space",
        [0x21] = "PgUp", [0x22] = "PgDn", [0x23] = "End", [0x24] = "Home",
        [0x25] = "Left", [0x26] = "Up", [0x27] = "Right", [0x28] = "Down",
        [0x2C] = "PrtSc", [0x2D] = "Ins", [0x2E] = "Del",
        [0x6A] = "*", [0x6B] = "+", [0x6D] = "-", [0x6E] = ".", [0x6F] = "/",
        [0x90] = "NumLock", [0x91] = "ScrollLock",
        [0xBA] = ";", [0xBB] = "=", [0xBC] = ",", [0xBD] = "-", [0xBE] = ".", [0xBF] = "/",
        [0xC0] = "`", [0xDB] = "[", [0xDC] = "\\", [0xDD] = "]", [0xDE] = "'",
    };
}
