namespace Talvivex.Settings;

/// <summary>
/// Single-key tool shortcuts on top of the stored <c>toolShortcuts</c> JSON overrides, kept the way
/// <see cref="AppSettingsEditorShortcuts"/> keeps editor shortcuts: only keys that differ from a
/// tool's default are stored.
/// </summary>
public static class AppSettingsToolShortcuts
{
    /// <summary>The key each tool starts with, lower case.</summary>
    public static string DefaultKey(AnnotationTool tool) => tool switch
    {
        AnnotationTool.Pen => "p",
        AnnotationTool.Arrow => "a",
        AnnotationTool.Rectangle => "r",
        AnnotationTool.Ellipse => "e",
        AnnotationTool.Text => "t",
        AnnotationTool.Blur => "b",
        AnnotationTool.Crop => "c",
        AnnotationTool.Line => "l",
        AnnotationTool.Highlight => "h",
        _ => "x",
    };

    /// <summary>The tool whose key is <paramref name="character"/>, or null when no tool has it.</summary>
    public static AnnotationTool? ToolForKeyCharacter(AppSettings settings, string character)
    {
        ArgumentNullException.ThrowIfNull(settings);
        foreach (var tool in AnnotationTools.Customizable)
        {
            if (string.Equals(settings.ToolKey(tool), character, StringComparison.OrdinalIgnoreCase))
                return tool;
        }
        return null;
    }

    /// <summary>The effective key of <paramref name="tool"/>, or null when it was cleared.</summary>
    public static string? ToolKey(this AppSettings settings, AnnotationTool tool)
    {
        ArgumentNullException.ThrowIfNull(settings);
        // A stored empty string means the user removed the key.
        if (!StoredOverrides(settings).TryGetValue(tool.RawValue(), out var stored))
            return DefaultKey(tool);
        return stored.Length == 0 ? null : stored;
    }

    /// <summary>
    /// Gives <paramref name="tool"/> the key <paramref name="key"/> (null clears it). A tool that
    /// already has that key takes <paramref name="tool"/>'s previous key, so no two tools share one.
    /// </summary>
    public static void SetToolKey(this AppSettings settings, AnnotationTool tool, string? key)
    {
        ArgumentNullException.ThrowIfNull(settings);
        var normalized = string.IsNullOrEmpty(key) ? null : key.ToLowerInvariant();
        var previous = settings.ToolKey(tool);
        var overrides = StoredOverrides(settings);

        if (normalized is not null)
        {
            foreach (var other in AnnotationTools.Customizable)
            {
                if (other == tool || settings.ToolKey(other) != normalized) continue;
                Store(other, previous, overrides);
                break;
            }
        }
        Store(tool, normalized, overrides);

        if (overrides.Count == 0)
            settings.Clear(AppSettings.Keys.ToolShortcuts);
        else
            settings.SetJson(AppSettings.Keys.ToolShortcuts, overrides);
        settings.PostChange();
    }

    /// <summary>Clears every stored tool key, restoring all defaults.</summary>
    public static void ResetToolShortcuts(this AppSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        settings.Clear(AppSettings.Keys.ToolShortcuts);
        settings.PostChange();
    }

    private static Dictionary<string, string> StoredOverrides(AppSettings settings)
    {
        var decoded = settings.GetJson<Dictionary<string, string>>(AppSettings.Keys.ToolShortcuts);
        var overrides = new Dictionary<string, string>(StringComparer.Ordinal);
        // Null entries from hand-edited JSON are skipped, as the editor shortcuts skip them.
        foreach (var (rawValue, stored) in decoded ?? [])
        {
            if (!string.IsNullOrEmpty(rawValue) && stored is not null)
                overrides[rawValue] = stored;
        }
        return overrides;
    }

    private static void Store(AnnotationTool tool, string? key, Dictionary<string, string> overrides)
    {
        if (key == DefaultKey(tool))
            overrides.Remove(tool.RawValue());
        else
            overrides[tool.RawValue()] = key ?? string.Empty;
    }
}
