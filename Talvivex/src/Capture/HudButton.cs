using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Talvivex.Editor;
using Windows.UI;

namespace Talvivex.Capture;

/// <summary>
/// A glyph button of the overlay's bars, which are dark in either theme: a square of the given
/// size, lit while selected, dimmed while disabled.
/// </summary>
public sealed class HudButton
{
    /// <summary>
    /// White at alpha 0x40, so about a quarter of the dark bar shows through.
    /// </summary>
    private static readonly Color SelectedFill = Color.FromArgb(0x40, 0xFF, 0xFF, 0xFF);
    private readonly Button _button;
    private readonly FontIcon _icon;
    private bool _isSelected;

    public HudButton(string glyph, double size)
    {
        // The glyph is half the button's size, rounded. For example, size 32 gives 16 and size 27
        // gives 14.
        _icon = new FontIcon { Glyph = glyph, FontSize = Math.Round(size * 0.5), Foreground = EditorTheme.Brush(Microsoft.UI.Colors.White) };
        _button = new Button
        {
            Width = size,
            Height = size,
            Padding = new Thickness(0),
            CornerRadius = new CornerRadius(Annotations.InPlaceSpec.ButtonCornerRadius),
            BorderThickness = new Thickness(0),
            Background = EditorTheme.Brush(Microsoft.UI.Colors.Transparent),
            Content = _icon,
        };
        // A disabled button raises no Click, so Invoked stays silent too.
        _button.Click += (_, _) => Invoked?.Invoke();
    }

    public event Action? Invoked;

    public UIElement Root => _button;

    public string? Tooltip
    {
        // Null when the tooltip is not a string.
        get => ToolTipService.GetToolTip(_button) as string;
        set => ToolTipService.SetToolTip(_button, value);
    }

    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            _isSelected = value;
            _button.Background = EditorTheme.Brush(value ? SelectedFill : Microsoft.UI.Colors.Transparent);
        }
    }

    public bool IsEnabled
    {
        get => _button.IsEnabled;
        set
        {
            _button.IsEnabled = value;
            // The glyph dims to 35% whenever the button is disabled.
            _icon.Opacity = value ? 1 : 0.35;
        }
    }

    public Color GlyphColor
    {
        // Falls back to white when the foreground is not a solid brush.
        get => (_icon.Foreground as SolidColorBrush)?.Color ?? Microsoft.UI.Colors.White;
        set => _icon.Foreground = EditorTheme.Brush(value);
    }
}
