/*
 * Converts a colour held as four unit-range channels to and from hex text. HexString sends each
 * channel through Hex and adds an alpha pair only when alpha is below one. FromHex reverses this,
 * accepting six or eight digits with an optional leading '#'.
 */
using System.Globalization;

namespace Talvivex.Settings;

/// <summary>An sRGB colour as doubles in the range <c>0.0</c> ...<c>1.0</c>.</summary>
public readonly record struct AnnotationColor(double Red, double Green, double Blue, double Alpha = 1.0)
{
    /// <summary>The default annotation colour (<c>#FF3B30</c>).</summary>
    public static AnnotationColor Default => new(1.0, 0.231, 0.188);

    /// <summary>Convenient preset choices shown in the UI.</summary>
    public static IReadOnlyList<AnnotationColor> PresetPalette { get; } =
    [
        Default,
        new AnnotationColor(0.0, 0.0, 0.0),
        new AnnotationColor(1.0, 1.0, 1.0),
        new AnnotationColor(0.0, 0.478, 1.0),
        new AnnotationColor(0.2, 0.78, 0.35),
        new AnnotationColor(1.0, 0.8, 0.0),
        new AnnotationColor(1.0, 0.58, 0.0),
        new AnnotationColor(0.69, 0.32, 0.87),
    ];

    /// <summary><c>#RRGGBB</c>, or <c>#RRGGBBAA</c> when alpha is below <c>1.0</c>.</summary>
    public string HexString
    {
        get
        {
            var r = Hex(Red);
            var g = Hex(Green);
            var b = Hex(Blue);
            // Alpha values that Hex would round up to FF, such as 0.999, still get an alpha pair
            // here because the test uses the raw value.
            return Alpha >= 1.0 ? "#" + r + g + b : $"#{r}{g}{b}{Hex(Alpha)}";
        }
    }

    /// <summary>Parses <c>#RRGGBB</c>, <c>RRGGBB</c>, <c>#RRGGBBAA</c>, or <c>RRGGBBAA</c>; <c>null</c> otherwise.</summary>
    public static AnnotationColor? FromHex(string? hex)
    {
        if (string.IsNullOrWhiteSpace(hex)) return null;
        var value = hex.Trim();
        if (value.StartsWith('#')) value = value[1..];
        // Checking the length first rejects short or long input before any parsing.
        if (value.Length is not (6 or 8)) return null;
        if (!ulong.TryParse(value, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var number))
        {
            return null;
        }
        if (value.Length == 6)
        {
            // Six digits put red in the top byte, so FF3B30 yields 1.0, 59/255 ≈ 0.231 and 48/255
            // ≈ 0.188, with alpha left at its default of 1.0.
            return new AnnotationColor(
                ((number >> 16) & 0xFF) / 255.0,
                ((number >> 8) & 0xFF) / 255.0,
                (number & 0xFF) / 255.0);
        }
        // With eight digits the lowest byte is alpha, so a trailing 80 gives 128/255 ≈ 0.502.
        return new AnnotationColor(
            ((number >> 24) & 0xFF) / 255.0,
            ((number >> 16) & 0xFF) / 255.0,
            ((number >> 8) & 0xFF) / 255.0,
            (number & 0xFF) / 255.0);
    }

    internal static string Hex(double value)
    {
        // Clamping keeps the result to two digits for out-of-range channels.
        var clamped = Math.Clamp(value, 0.0, 1.0);
        // Math.Round uses banker's rounding by default, so 0.231 × 255 = 58.905 rounds to 59 and
        // gives "3B".
        return ((int)Math.Round(clamped * 255.0)).ToString("X2", CultureInfo.InvariantCulture);
    }
}
