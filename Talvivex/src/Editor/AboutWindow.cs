using Talvivex.Imaging;
using Talvivex.Platform;
using Talvivex.Settings;
using Talvivex.Utilities;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using Windows.Storage.Streams;
using Bitmap = System.Drawing.Bitmap;
using ImageFormat = Talvivex.Imaging.ImageFormat;

namespace Talvivex.Editor;

/// <summary>
/// "About Talvivex" panel: logo, version, copyright and quick links.
/// </summary>
public sealed class AboutWindow : IDisposable {
    private const double ContentWidth = 320;
    private const double LogoSize = 76;
    /// <summary>
    /// Used as both the left padding of each link row and the side margins of each divider, so
    /// dividers line up with the label text.
    /// </summary>
    private const double RowPadding = 14;
    /// <summary>
    /// Passed as the show-command argument of ShellExecute when a link is opened.
    /// </summary>
    private const int ShowNormal = 1;

    /// <summary>
    /// The open window, or null; set by Show and cleared when that same window closes.
    /// </summary>
    private static AboutWindow? _current;

    private readonly Window _window;
    private readonly Grid _root;
    private bool _disposed;

    private AboutWindow() {
        // Refreshes the theme before BuildContent runs, so every brush it reads matches the
        // current system theme.
        EditorTheme.RefreshSystemTheme();

        _root = new Grid {
            Background = EditorTheme.Brush(EditorTheme.ContentBackground),
        };
        _root.Children.Add(BuildContent());

        _window = new Window {
            Content = _root,
            Title = L10n.T("menu.about"),
        };
        // RebuildTheme is registered against the root grid, and it replaces the root's children.
        EditorTheme.WatchTheme(_root, RebuildTheme);
        EditorTheme.ConfigureWindow(_window, 400, 460, resizable: false);
        // Clears _current only if it still refers to this instance, so a field pointing at a
        // different window is left untouched.
        _window.Closed += (_, _) => {
            Dispose();
            if (ReferenceEquals(_current, this)) {
                _current = null;
            }
        };
        _window.Activate();
    }

    /// <summary>
    /// Each brush is read once, when its element is built, so the whole content is rebuilt instead
    /// of patched; the title bar and root background are updated separately because they sit
    /// outside BuildContent.
    /// </summary>
    private void RebuildTheme() {
        EditorTheme.UpdateTitleBar(_window);
        _root.Background = EditorTheme.Brush(EditorTheme.ContentBackground);
        _root.Children.Clear();
        _root.Children.Add(BuildContent());
    }

    private FrameworkElement BuildContent() {
        StackPanel stack = new() {
            Spacing = 0,
            MaxWidth = ContentWidth,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };

        // The logo is rendered again on each build, so its colour follows the current theme.
        Microsoft.UI.Xaml.Controls.Image logo = new() {
            Width = LogoSize,
            Height = LogoSize,
            Source = BrandMarkImage(),
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        stack.Children.Add(logo);

        // The Pro state is read on every build, so a rebuild also picks up a change in it.
        stack.Children.Add(new TextBlock {
            Text = ShareCoordinator.Pro.IsPro ? "Talvivex Pro" : "Talvivex",
            FontSize = 26,
            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            TextAlignment = TextAlignment.Center,
            Foreground = EditorTheme.Brush(EditorTheme.TextPrimary),
            Margin = new Thickness(0, 16, 0, 0),
        });

        // The credits line exists only in the Pro layout, so the version line's top margin sits
        // under it or under the title.
        if (ShareCoordinator.Pro.IsPro) {
            stack.Children.Add(new TextBlock {
                Text = L10n.T("about.proCredits"),
                FontSize = 12,
                TextAlignment = TextAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
                Foreground = EditorTheme.Brush(EditorTheme.SecondaryText),
                Margin = new Thickness(0, 6, 0, 0),
            });
        }

        stack.Children.Add(new TextBlock {
            Text = $"{L10n.T("settings.legal.version")} {BuildInfo.VersionWithBuild}",
            FontSize = 13,
            TextAlignment = TextAlignment.Center,
            Foreground = EditorTheme.Brush(EditorTheme.SecondaryText),
            Margin = new Thickness(0, 4, 0, 0),
        });

        stack.Children.Add(new TextBlock {
            Text = $"{BuildInfo.Architecture} · {BuildInfo.OperatingSystemVersion}",
            FontSize = 11,
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            Foreground = EditorTheme.Brush(EditorTheme.SecondaryText),
            Margin = new Thickness(0, 2, 0, 0),
        });

        stack.Children.Add(BuildLinkCard());

        stack.Children.Add(new TextBlock {
            Text = "Copyright © 2026 Example Studio. All rights reserved.",
            FontSize = 11,
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            Foreground = EditorTheme.Brush(EditorTheme.SecondaryText),
            Margin = new Thickness(0, 18, 0, 0),
        });

        // The padding surrounds the centred stack, whose width is capped at ContentWidth.
        return new Border {
            Padding = new Thickness(28, 28, 28, 24),
            Child = stack,
        };
    }

    /// <summary>
    /// Builds one row per label/address pair with a divider before every row except the first, so
    /// the four pairs give four rows and three dividers inside a rounded, bordered card.
    /// </summary>
    private Border BuildLinkCard() {
        (string Label, string Url)[] items = [
            (L10n.T("menu.privacy"), "https://screenshots.example/privacy"),
            (L10n.T("menu.terms"), "https://screenshots.example/terms"),
            (L10n.T("menu.support"), "https://screenshots.example/support"),
            (L10n.T("menu.feedback"), "https://screenshots.example/feedback"),
        ];

        StackPanel rows = new() { Spacing = 0 };
        for (int index = 0; index < items.Length; index++) {
            if (index > 0) {
                rows.Children.Add(Divider());
            }

            rows.Children.Add(LinkRow(items[index].Label, items[index].Url));
        }

        return new Border {
            Background = EditorTheme.Brush(EditorTheme.CardBackground),
            CornerRadius = new CornerRadius(10),
            BorderThickness = new Thickness(1),
            BorderBrush = EditorTheme.Brush(EditorTheme.Hairline),
            Margin = new Thickness(0, 20, 0, 0),
            Child = rows,
        };
    }

    /// <summary>
    /// The row is a two-column grid: the label takes the star column and is cut with an ellipsis
    /// when too long, and the chevron sits in the auto-sized second column.
    /// </summary>
    private Border LinkRow(string label, string url) {
        TextBlock labelBlock = new() {
            Text = label,
            FontSize = 13,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
            Foreground = EditorTheme.Brush(EditorTheme.LinkText),
        };
        FontIcon chevron = new() {
            Glyph = "\uE8A7",
            FontSize = 12,
            Foreground = EditorTheme.Brush(EditorTheme.SecondaryText),
            VerticalAlignment = VerticalAlignment.Center,
        };

        Grid row = new() {
            ColumnSpacing = 10,
            Padding = new Thickness(RowPadding, 11, 12, 11),
        };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.Children.Add(labelBlock);
        Grid.SetColumn(chevron, 1);
        row.Children.Add(chevron);

        // A transparent brush rather than no background lets the whole rounded area receive
        // pointer input and gives the hover fill a base to return to.
        Border host = new() {
            CornerRadius = new CornerRadius(9),
            Background = EditorTheme.Brush(Colors.Transparent),
            Child = row,
        };

        host.PointerEntered += (_, _) => host.Background = EditorTheme.Brush(EditorTheme.HoverFill);
        host.PointerExited += (_, _) => host.Background = EditorTheme.Brush(Colors.Transparent);
        // Each lambda captures its own url, so every row opens its own address with the "open"
        // verb.
        host.Tapped += (_, _) => NativeMethods.ShellExecute(0, "open", url, string.Empty, string.Empty, ShowNormal);

        return host;
    }

    private static Border Divider() {
        return new Border {
            Height = 1,
            Background = EditorTheme.Brush(EditorTheme.Hairline),
            Margin = new Thickness(RowPadding, 0, RowPadding, 0),
        };
    }

    /// <summary>
    /// Renders the mark at 256 pixels, white on a dark theme and black otherwise, encodes it as PNG
    /// into memory, and rewinds the stream so SetSource reads from the first byte.
    /// </summary>
    private static ImageSource BrandMarkImage() {
        using Bitmap bitmap = BrandMark.CreateBitmap(256, EditorTheme.IsDark ? Color.White : Color.Black);
        using MemoryStream stream = new();
        ImageEncoding.Save(bitmap, stream, ImageFormat.Png);
        stream.Position = 0;

        BitmapImage image = new();
        image.SetSource(stream.AsRandomAccessStream());
        return image;
    }

    public static void Show(AppSettings settings) {
        // A second request only brings the existing window to the front.
        if (_current is not null) {
            _current._window.Activate();
            return;
        }

        _current = new AboutWindow();
    }

    /// <summary>
    /// Repeated calls return early once the flag is set.
    /// </summary>
    public void Dispose() {
        if (_disposed) {
            return;
        }

        _disposed = true;
    }
}
