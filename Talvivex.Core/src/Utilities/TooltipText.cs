/*
 * Trims the label and the shortcut and joins them as "label - shortcut". If only one is non-empty,
 * it is returned alone, and null is returned when both are blank.
 */
namespace Talvivex.Utilities;

public static class TooltipText
{
    public static string? Build(string? label, string? shortcut)
    {
        var text = (label ?? string.Empty).Trim();
        var key = (shortcut ?? string.Empty).Trim();

        if (text.Length == 0 && key.Length == 0)
        {
            return null;
        }

        if (text.Length == 0)
        {
            return key;
        }

        if (key.Length == 0)
        {
            return text;
        }

        return $"{text} - {key}";
    }
}
