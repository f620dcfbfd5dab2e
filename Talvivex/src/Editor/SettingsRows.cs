using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Talvivex.Diagnostics;

namespace Talvivex.Editor;

/// <summary>The settings window's building blocks: cards of rows, each a title with an optional hint beside its control.</summary>
public static class SettingsRows
{
    /// <summary>A rounded card holding <paramref name="rows"/>, separated by hairlines.</summary>
    public static Border Card(params UIElement[] rows)
    {
        var stack = new StackPanel();
        for (var index = 0; index < rows.Length; index++)
        {
            if (index > 0)
                stack.Children.Add(new Border { Height = 1, Background = EditorTheme.Brush(EditorTheme.Hairline) });
            stack.Children.Add(rows[index]);
        }
        return new Border
        {
            Background = EditorTheme.Brush(EditorTheme.CardBackground),
            BorderBrush = EditorTheme.Brush(EditorTheme.Hairline),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Child = stack,
        };
    }

    /// <summary>A title and optional hint with <paramref name="control"/> on the right, or below them when <paramref name="stacked"/>.</summary>
    public static Border Row(string title, string? subtitle, FrameworkElement control, bool stacked = false)
    {
        var text = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(new TextBlock
        {
            Text = title,
            FontSize = 13,
            TextWrapping = TextWrapping.Wrap,
            Foreground = EditorTheme.Brush(EditorTheme.TextPrimary),
        });
        if (!string.IsNullOrEmpty(subtitle))
        {
            text.Children.Add(new TextBlock
            {
                Text = subtitle,
                FontSize = 11,
                TextWrapping = TextWrapping.Wrap,
                Foreground = EditorTheme.Brush(EditorTheme.SecondaryText),
            });
        }

        var grid = new Grid { ColumnSpacing = 16, RowSpacing = 8 };
        grid.Children.Add(text);
        grid.Children.Add(control);
        if (stacked)
        {
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            control.HorizontalAlignment = HorizontalAlignment.Left;
            Grid.SetRow(control, 1);
        }
        else
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            control.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(control, 1);
        }
        return new Border { Padding = new Thickness(16, 12, 16, 12), Child = grid };
    }

    public static FrameworkElement Switch(bool isOn, Action<bool> onChanged)
    {
        var toggle = new ToggleSwitch { IsOn = isOn, OnContent = string.Empty, OffContent = string.Empty, MinWidth = 0 };
        toggle.Toggled += (_, _) => onChanged(toggle.IsOn);
        return toggle;
    }

    /// <summary>
    /// A switch whose change goes through <paramref name="apply"/>, which answers whether it took
    /// effect: the switch then shows the resulting state, flipping back when the change failed.
    /// </summary>
    public static FrameworkElement GuardedSwitchAsync(bool isOn, Func<bool, Task<bool>> apply)
    {
        var toggle = new ToggleSwitch { IsOn = isOn, OnContent = string.Empty, OffContent = string.Empty, MinWidth = 0 };
        var reverting = false;
        toggle.Toggled += async (_, _) =>
        {
            // Setting IsOn below raises Toggled again; that echo is not a request.
            if (reverting) return;
            var requested = toggle.IsOn;
            toggle.IsEnabled = false;
            bool applied;
            try
            {
                applied = await apply(requested);
            }
            catch (Exception exception)
            {
                AppLog.Write("settings switch", exception);
                applied = false;
            }
            toggle.IsEnabled = true;
            if (applied) return;
            reverting = true;
            toggle.IsOn = !requested;
            reverting = false;
        };
        return toggle;
    }

    /// <summary>A drop-down over <paramref name="items"/> shown by their labels, with <paramref name="selected"/> picked.</summary>
    public static FrameworkElement Picker<T>(IReadOnlyList<T> items, T selected, Func<T, string> label, Action<T> onSelected)
    {
        var box = new ComboBox { MinWidth = 160 };
        for (var index = 0; index < items.Count; index++)
        {
            box.Items.Add(new ComboBoxItem { Content = label(items[index]) });
            if (EqualityComparer<T>.Default.Equals(items[index], selected)) box.SelectedIndex = index;
        }
        // Subscribed after the preselection, so building the picker writes nothing back.
        box.SelectionChanged += (_, _) =>
        {
            if (box.SelectedIndex >= 0 && box.SelectedIndex < items.Count) onSelected(items[box.SelectedIndex]);
        };
        return box;
    }

    public static FrameworkElement SectionTitle(string text) => new TextBlock
    {
        Text = text,
        FontSize = 14,
        FontWeight = FontWeights.SemiBold,
        Margin = new Thickness(4, 12, 0, 2),
        Foreground = EditorTheme.Brush(EditorTheme.TextPrimary),
    };
}
