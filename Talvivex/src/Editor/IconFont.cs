using Microsoft.UI.Xaml.Media;

namespace Talvivex.Editor;

/// <summary>The symbol font the glyphs are drawn with: Segoe Fluent Icons, or Segoe MDL2 Assets where it is not installed (Windows 10).</summary>
public static class IconFont
{
    private const string Fluent = "Segoe Fluent Icons";
    private const string Mdl2 = "Segoe MDL2 Assets";

    /// <summary>True when Segoe Fluent Icons is missing and Segoe MDL2 Assets stands in.</summary>
    public static bool IsFallback { get; } =
        !File.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Fonts), "SegoeIcons.ttf"));

    public static string Name => IsFallback ? Mdl2 : Fluent;

    public static FontFamily Symbol => new(Name);
}
