namespace Talvivex.Settings;

/// <summary>String raw-value helpers, ordering, and UI metadata for <see cref="AnnotationTool"/>.</summary>
public static class AnnotationTools
{
    /// <summary>Drawing tools in toolbar order (the order the app exposes them).</summary>
    public static IReadOnlyList<AnnotationTool> All { get; } =
    [
        AnnotationTool.Pen,
        AnnotationTool.Arrow,
        AnnotationTool.Rectangle,
        AnnotationTool.Ellipse,
        AnnotationTool.Text,
        AnnotationTool.Blur,
        AnnotationTool.Crop,
        AnnotationTool.Line,
        AnnotationTool.Highlight,
        AnnotationTool.Pixelate,
    ];

    /// <summary>The tools that support per-tool shortcut customization.</summary>
    public static IReadOnlyList<AnnotationTool> Customizable { get; } =
    [
        AnnotationTool.Pen,
        AnnotationTool.Arrow,
        AnnotationTool.Rectangle,
        AnnotationTool.Ellipse,
        AnnotationTool.Text,
        AnnotationTool.Line,
        AnnotationTool.Highlight,
        AnnotationTool.Pixelate,
        AnnotationTool.Blur,
        AnnotationTool.Crop,
    ];

    /// <summary>
    /// Unknown enum values map to "pen", so a value outside the enum still round-trips to a tool
    /// that Parse accepts.
    /// </summary>
    public static string RawValue(this AnnotationTool tool) => tool switch
    {
        AnnotationTool.Pen => "pen",
        AnnotationTool.Arrow => "arrow",
        AnnotationTool.Rectangle => "rectangle",
        AnnotationTool.Ellipse => "ellipse",
        AnnotationTool.Text => "text",
        AnnotationTool.Blur => "blur",
        AnnotationTool.Crop => "crop",
        AnnotationTool.Line => "line",
        AnnotationTool.Highlight => "highlight",
        AnnotationTool.Pixelate => "pixelate",
        _ => "pen",
    };

    /// <summary>Tool locale key, for example <c>editor.tool.line</c>.</summary>
    public static string LocalizedNameKey(this AnnotationTool tool) => "editor.tool." + tool.RawValue();

    /// <summary>Short tool locale key, for example <c>editor.toolName.line</c>.</summary>
    public static string LocalizedShortNameKey(this AnnotationTool tool) => "editor.toolName." + tool.RawValue();

    /// <summary>Parses a tool by raw value, or <c>null</c> when unknown.</summary>
    public static AnnotationTool? Parse(string? rawValue)
    {
        // An empty or null raw value means unset and parses as null, the same as an unknown name.
        if (string.IsNullOrEmpty(rawValue)) return null;
        // Matching runs over All, so a tool missing from All can never be parsed back even if
        // RawValue names it.
        foreach (var tool in All)
        {
            // Ordinal comparison is case-sensitive: "Pen" does not parse as Pen.
            if (string.Equals(tool.RawValue(), rawValue, StringComparison.Ordinal)) return tool;
        }
        return null;
    }
}
