using Talvivex.HotKeys;
using Talvivex.Utilities;

namespace Talvivex.Settings;

/// <summary>Editor-shortcut reads/writes on top of the stored <c>editorShortcuts</c> JSON overrides.</summary>
public static class AppSettingsEditorShortcuts
{
    /// <summary>
    /// Returned whenever nothing valid is stored; callers must copy it before changing it, as
    /// SetEditorShortcut does.
    /// </summary>
    private static readonly Dictionary<string, Dictionary<string, int>> EmptyOverrides =
        new(StringComparer.Ordinal);

    /// <summary>Stored overrides keyed by shortcut raw value, each a <c>keyCode</c>/<c>modifiers</c> dictionary.</summary>
    public static IReadOnlyDictionary<string, Dictionary<string, int>> StoredEditorShortcutOverrides(this AppSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        var decoded = settings.GetJson<Dictionary<string, Dictionary<string, int>>>(AppSettings.Keys.EditorShortcuts);
        if (decoded is null) return EmptyOverrides;

        var overrides = new Dictionary<string, Dictionary<string, int>>(StringComparer.Ordinal);
        // Null or empty keys and null entries from hand-edited JSON are skipped, so later lookups
        // never see them.
        foreach (var (rawValue, storedValue) in decoded)
        {
            if (string.IsNullOrEmpty(rawValue) || storedValue is null) continue;
            overrides[rawValue] = storedValue;
        }
        return overrides;
    }

    /// <summary>The effective shortcut for <paramref name="kind"/>, falling back to its default.</summary>
    public static KeyboardShortcut EditorShortcut(this AppSettings settings, EditorShortcutKind kind)
    {
        ArgumentNullException.ThrowIfNull(settings);
        var overrides = settings.StoredEditorShortcutOverrides();
        // Incomplete entries missing keyCode or modifiers fall back to the default rather than
        // producing a partial shortcut.
        if (!overrides.TryGetValue(EditorShortcutKinds.RawValue(kind), out var stored)) return EditorShortcutKinds.DefaultShortcut(kind);
        if (!stored.TryGetValue("keyCode", out var keyCode)) return EditorShortcutKinds.DefaultShortcut(kind);
        if (!stored.TryGetValue("modifiers", out var modifiers)) return EditorShortcutKinds.DefaultShortcut(kind);
        return new KeyboardShortcut(keyCode, (ShortcutModifiers)(uint)modifiers);
    }

    /// <summary>
    /// Assigns <paramref name="shortcut"/> to <paramref name="kind"/>. When another shortcut already
    /// owns it, that one reverts to its own default — or inherits <paramref name="kind"/>'s previous
    /// shortcut when its default is the requested shortcut or held by a third kind.
    /// </summary>
    public static void SetEditorShortcut(this AppSettings settings, EditorShortcutKind kind, KeyboardShortcut shortcut)
    {
        ArgumentNullException.ThrowIfNull(settings);
        // The old shortcut is read before any change, so it can be handed to a displaced owner.
        var previousShortcut = settings.EditorShortcut(kind);
        var overrides = new Dictionary<string, Dictionary<string, int>>(settings.StoredEditorShortcutOverrides(), StringComparer.Ordinal);

        // At most one other shortcut can own the requested shortcut, because every write keeps the
        // full shortcut set collision-free.
        foreach (var other in EditorShortcutKinds.All)
        {
            if (other == kind) continue;
            // Only effective shortcuts are compared, so a kind still on its default can also be
            // displaced.
            if (settings.EditorShortcut(other) != shortcut) continue;
            // If any kind holds the displaced kind's default now (the displaced kind itself, when
            // that default is the requested shortcut, or a third kind), reverting it would
            // recreate a clash, so it takes the previous shortcut instead, making the two swap.
            // When the holder is the requested kind, its previous shortcut is that default anyway.
            var otherDefault = EditorShortcutKinds.DefaultShortcut(other);
            Store(EditorShortcuts.Action(otherDefault.VirtualKey, otherDefault.Modifiers, settings) is not null
                ? previousShortcut
                : otherDefault, other, overrides);
            break;
        }

        // The requested kind is written after the displaced one so both updates go into the same
        // saved dictionary.
        Store(shortcut, kind, overrides);

        // When every kind is on its default, the key is removed instead of storing an empty
        // object.
        if (overrides.Count == 0)
        {
            settings.Clear(AppSettings.Keys.EditorShortcuts);
        }
        else
        {
            settings.SetJson(AppSettings.Keys.EditorShortcuts, overrides);
        }
        // Changed is raised once for the whole swap, after both writes are stored.
        settings.PostChange();
    }

    /// <summary>Clears every stored editor-shortcut override, restoring all default assignments.</summary>
    public static void ResetEditorShortcuts(this AppSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        settings.Clear(AppSettings.Keys.EditorShortcuts);
        settings.PostChange();
    }

    /// <summary>Stores <paramref name="shortcut"/> for <paramref name="kind"/>, or drops the entry when it is the catalog default.</summary>
    private static void Store(KeyboardShortcut shortcut, EditorShortcutKind kind, Dictionary<string, Dictionary<string, int>> overrides)
    {
        // Only non-default assignments are kept, so setting a kind back to its default removes its
        // entry.
        if (shortcut == EditorShortcutKinds.DefaultShortcut(kind))
        {
            overrides.Remove(EditorShortcutKinds.RawValue(kind));
        }
        else
        {
            overrides[EditorShortcutKinds.RawValue(kind)] = new Dictionary<string, int>(StringComparer.Ordinal)
            {
                ["keyCode"] = shortcut.VirtualKey,
                ["modifiers"] = (int)(uint)shortcut.Modifiers,
            };
        }
    }
}
