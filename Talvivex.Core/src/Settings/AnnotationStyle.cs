namespace Talvivex.Settings;

/// <summary>Editor stroke-width clamps.</summary>
public static class AnnotationStyle
{
    public const double MinStrokeWidth = 2.0;
    public const double MaxStrokeWidth = 60.0;
    /// <summary>
    /// The default must stay between the minimum and maximum, since readers fall back to it without
    /// clamping.
    /// </summary>
    public const double DefaultStrokeWidth = 15.0;

    /// <summary>Clamps <paramref name="value"/> into <c>MinStrokeWidth</c> ...<c>MaxStrokeWidth</c>.</summary>
    public static double ClampStrokeWidth(double value) => Math.Min(Math.Max(value, MinStrokeWidth), MaxStrokeWidth);
}
