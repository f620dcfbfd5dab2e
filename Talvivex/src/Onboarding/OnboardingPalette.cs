/*
 * Holds a fixed set of ARGB colors as shared read-only statics and builds WinUI brushes from them:
 * solid, white with a chosen opacity, a top-to-bottom linear gradient, and a centered radial glow.
 * Each brush helper returns a new brush instance on every call, while the colors themselves are
 * shared.
 */
namespace Talvivex.Onboarding;

using System;
using Microsoft.UI;
using Microsoft.UI.Xaml.Media;
using Windows.Foundation;
using Windows.UI;

internal static class OnboardingPalette
{
    internal static readonly Color Primary =
        Color.FromArgb(255, 240, 241, 242);

    internal static readonly Color Secondary =
        Color.FromArgb(255, 182, 185, 188);

    internal static readonly Color Tertiary =
        Color.FromArgb(255, 133, 135, 139);

    internal static readonly Color LinkBlue =
        Color.FromArgb(255, 118, 186, 255);

    /// <summary>
    /// Alpha 18 of 255 makes this white only about 7% opaque, so it shows as a faint line over the
    /// background.
    /// </summary>
    internal static readonly Color Hairline =
        Color.FromArgb(18, 255, 255, 255);

    internal static readonly Color ChipStroke =
        Color.FromArgb(33, 255, 255, 255);

    internal static readonly Color DotSelected =
        Color.FromArgb(255, 74, 153, 255);

    internal static readonly Color DotIdle =
        Color.FromArgb(56, 255, 255, 255);

    internal static readonly Color KeyAccent =
        Color.FromArgb(255, 92, 173, 255);

    internal static readonly Color BrandTint =
        Color.FromArgb(255, 130, 184, 255);

    internal static readonly Color ChipMarkTint =
        Color.FromArgb(255, 128, 189, 255);

    internal static readonly Color PillText =
        Color.FromArgb(255, 199, 201, 204);

    internal static readonly Color BackText =
        Color.FromArgb(255, 224, 227, 230);

    internal static readonly Color BaseTop =
        Color.FromArgb(255, 36, 39, 45);

    internal static readonly Color BaseBottom =
        Color.FromArgb(255, 29, 31, 36);

    /// <summary>
    /// Both warm colors are partly transparent, with alpha 158 and 133, so what lies beneath them
    /// still shows through.
    /// </summary>
    internal static readonly Color WarmOuter =
        Color.FromArgb(158, 103, 69, 35);

    internal static readonly Color WarmInner =
        Color.FromArgb(133, 156, 110, 54);

    internal static readonly Color CoolGlow =
        Color.FromArgb(33, 63, 130, 230);

    internal static SolidColorBrush Brush(Color color)
        => new(color);

    /// <summary>
    /// Takes a raw byte alpha from 0 to 255, while WhiteAlpha takes a fraction from 0 to 1.
    /// </summary>
    internal static SolidColorBrush WhiteBrush(byte alpha)
        => new(Color.FromArgb(alpha, 255, 255, 255));

    internal static Color WhiteAlpha(double alpha)
    {
        // Scales the fraction to a byte and clamps it first so that out-of-range input cannot wrap
        // in the cast. For example, 0.5 gives 127.5, which rounds to even as 128; 1.2 gives 306,
        // clamped to 255; and -0.1 gives 0.
        var byteAlpha = (byte)Math.Clamp(
            Math.Round(alpha * 255d),
            0,
            255);

        return Color.FromArgb(
            byteAlpha,
            255,
            255,
            255);
    }

    /// <summary>
    /// Uses relative coordinates along the horizontal center, so the top color always sits on the
    /// top edge and the bottom color on the bottom edge, whatever the brush size.
    /// </summary>
    internal static LinearGradientBrush Vertical(Color top, Color bottom)
        => new()
        {
            StartPoint = new Point(0.5, 0),
            EndPoint = new Point(0.5, 1),
            GradientStops =
            {
                new GradientStop
                {
                    Color = top,
                    Offset = 0,
                },
                new GradientStop
                {
                    Color = bottom,
                    Offset = 1,
                },
            },
        };

    internal static RadialGradientBrush Glow(Color color)
        => new()
        {
            Center = new Point(0.5, 0.5),
            GradientOrigin = new Point(0.5, 0.5),
            RadiusX = 0.5,
            RadiusY = 0.5,
            GradientStops =
            {
                new GradientStop
                {
                    Color = color,
                    Offset = 0,
                },
                new GradientStop
                {
                    Color = Color.FromArgb(0, color.R, color.G, color.B),
                    Offset = 1,
                },
            },
        };
}
