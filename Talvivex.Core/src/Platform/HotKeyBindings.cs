using Talvivex.HotKeys;

namespace Talvivex.Platform;

/// <summary>
/// One live global-hotkey registration.
/// Talvivex uses one Win32 id per assignable shortcut slot rather than
/// one anonymous id for an ordered queue of capture actions. This is
/// what prevents shortcuts for region, window and screen capture from
/// silently falling back to the same action.
/// </summary>
public readonly record struct HotKeyBinding(
    uint Slot,
    int Id,
    uint Modifiers,
    uint VirtualKey)
{
    /// <summary>
    /// Rebuilds the core shortcut from the stored Win32 values; MOD_NOREPEAT has no core
    /// counterpart and is dropped, so a round trip through ForShortcut and back is stable.
    /// </summary>
    public KeyboardShortcut Shortcut => new(
        (int)VirtualKey,
        CoreModifiers(Modifiers));

    /// <summary>
    /// A non-positive virtual key becomes 0 here; validity of the slot is not checked, so callers
    /// should test IsValidSlot first.
    /// </summary>
    public static HotKeyBinding ForShortcut(
        KeyboardShortcut shortcut,
        uint slot) => new(
            slot,
            HotKeyBindings.IdForSlot(slot),
            HotKeyBindings.Win32Modifiers(shortcut.Modifiers),
            HotKeyBindings.VirtualKey(shortcut.VirtualKey));

    public override string ToString() =>
        $"slot {Slot} id {Id} modifiers 0x{Modifiers:X} vk 0x{VirtualKey:X}";

    private static ShortcutModifiers CoreModifiers(
        uint modifiers)
    {
        var result = ShortcutModifiers.None;
        if ((modifiers & HotKeyBindings.ModifierAlt) != 0)
            result |= ShortcutModifiers.Alt;
        if ((modifiers & HotKeyBindings.ModifierControl) != 0)
            result |= ShortcutModifiers.Control;
        if ((modifiers & HotKeyBindings.ModifierShift) != 0)
            result |= ShortcutModifiers.Shift;
        if ((modifiers & HotKeyBindings.ModifierWin) != 0)
            result |= ShortcutModifiers.Win;
        return result;
    }
}

/// <summary>
/// Win32 modifier flags and the mapping between shortcut slots and
/// hotkey ids.
/// </summary>
public static class HotKeyBindings
{
    public const uint ModifierAlt = 0x0001;
    public const uint ModifierControl = 0x0002;
    public const uint ModifierShift = 0x0004;
    public const uint ModifierWin = 0x0008;
    /// <summary>
    /// Always ORed into registrations so holding the keys down does not fire the capture
    /// repeatedly.
    /// </summary>
    public const uint ModifierNoRepeat = 0x4000;
    /// <summary>
    /// Ids start at slot plus one, so slot 0 never produces id 0; for example slot 3 maps to id 4.
    /// </summary>
    public const uint SlotIdOffset = 1;
    /// <summary>
    /// With the offset, the largest slot gives id 0xBFFF, the last value inside the application
    /// hotkey id range of 0x0000 to 0xBFFF.
    /// </summary>
    public const uint MaximumSlot = 0xBFFF - SlotIdOffset;

    public static uint Win32Modifiers(ShortcutModifiers modifiers)
    {
        uint result = 0;
        if ((modifiers & ShortcutModifiers.Alt) != 0)
            result |= ModifierAlt;
        if ((modifiers & ShortcutModifiers.Control) != 0)
            result |= ModifierControl;
        if ((modifiers & ShortcutModifiers.Shift) != 0)
            result |= ModifierShift;
        if ((modifiers & ShortcutModifiers.Win) != 0)
            result |= ModifierWin;
        return result | ModifierNoRepeat;
    }

    public static int IdForSlot(uint slot) =>
        (int)slot + (int)SlotIdOffset;

    /// <summary>
    /// Ids below the offset map to slot 0, which IsValidSlot rejects, so stray ids never resolve to
    /// a real slot.
    /// </summary>
    public static uint SlotForId(int id) =>
        id >= (int)SlotIdOffset ? (uint)(id - (int)SlotIdOffset) : 0;

    public static uint VirtualKey(int virtualKey) =>
        virtualKey > 0 ? (uint)virtualKey : 0;

    /// <summary>
    /// Slot 0 is reserved as the "no slot" result of SlotForId.
    /// </summary>
    public static bool IsValidSlot(uint slot) =>
        slot > 0 && slot <= MaximumSlot;
}
