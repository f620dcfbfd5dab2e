/*
 * Shows a keyboard shortcut as a row of keycaps under a status pill, and lets the user record a
 * new shortcut by clicking the control and pressing keys. A click starts recording and takes
 * focus. The next non-modifier key that is pressed with a required modifier ends recording and
 * raises ShortcutChanged. Escape or losing focus cancels recording. The recorded shortcut is not
 * stored here, so the keycaps change only when the owner calls SetShortcut. Every state change
 * goes through Refresh, which rebuilds the keycap canvas and sets the pill text and dot colour.
 */
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.UI.Text;
using Talvivex.HotKeys;
using Talvivex.Platform;
using Talvivex.Utilities;
using Windows.System;
using WFontWeight = Windows.UI.Text.FontWeight;
using WFontWeights = Microsoft.UI.Text.FontWeights;

namespace Talvivex.Onboarding;

internal sealed class OnboardingKeycapsPanel : ContentControl
{
    /// <summary>
    /// Layout sizes in device-independent pixels: the root grid is PanelWidth wide, with a
    /// PillRowHeight row for the pill above a PanelHeight row for the framed keycap canvas.
    /// </summary>
    internal const double PanelWidth = 470;
    internal const double PanelHeight = 118;
    internal const double PillRowHeight = 30;
    internal const double KeycapWidth = 96;
    internal const double KeycapHeight = 84;
    internal const double KeycapGap = 22;
    internal const double PillHeight = 22;

    /// <summary>
    /// Keycaps and "+" signs are placed here at absolute Canvas positions, and the canvas is
    /// emptied and refilled on every Refresh.
    /// </summary>
    private readonly Canvas _keys = new() { Width = PanelWidth, Height = PanelHeight };
    private readonly Border _pill;
    private readonly Ellipse _pillDot;
    private readonly TextBlock _pillLabel;
    /// <summary>
    /// This is what the keycaps and the pill show. Only the constructor and SetShortcut change it;
    /// a completed recording does not.
    /// </summary>
    private KeyboardShortcut _shortcut;
    /// <summary>
    /// When several of these three flags are set, PillContent gives recording first priority, then
    /// unavailable, then verified.
    /// </summary>
    private bool _isRecording;
    private bool _isVerified;
    private bool _isUnavailable;

    internal OnboardingKeycapsPanel(KeyboardShortcut shortcut)
    {
        _shortcut = shortcut;

        _pillDot = new Ellipse { Width = 5, Height = 5, VerticalAlignment = VerticalAlignment.Center };
        _pillLabel = new TextBlock
        {
            FontSize = 11.5,
            FontWeight = WFontWeights.Medium,
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = OnboardingPalette.WhiteBrush(189)
        };
        var pillStack = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 7,
            Margin = new Thickness(12, 0, 12, 0)
        };
        pillStack.Children.Add(_pillDot);
        pillStack.Children.Add(_pillLabel);
        _pill = new Border
        {
            Height = PillHeight,
            CornerRadius = new CornerRadius(PillHeight / 2),
            Background = OnboardingPalette.WhiteBrush(0x0D),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Top,
            Child = pillStack
        };

        var frame = new Border
        {
            CornerRadius = new CornerRadius(14),
            Background = OnboardingPalette.WhiteBrush(0x09),
            BorderThickness = new Thickness(1),
            BorderBrush = OnboardingPalette.WhiteBrush(0x17),
            Child = _keys
        };

        var root = new Grid { Width = PanelWidth, Height = PillRowHeight + PanelHeight };
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(PillRowHeight) });
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(PanelHeight) });
        root.Children.Add(_pill);
        Grid.SetRow(frame, 1);
        root.Children.Add(frame);

        Content = root;
        HorizontalContentAlignment = HorizontalAlignment.Stretch;
        VerticalContentAlignment = VerticalAlignment.Stretch;
        Padding = new Thickness(0);
        // A transparent brush, unlike a null background, lets pointer presses on empty parts of
        // the control reach OnPointerPressed.
        Background = OnboardingPalette.Brush(Windows.UI.Color.FromArgb(0, 0, 0, 0));
        // The control must be a tab stop to take keyboard focus, and BeginRecording needs focus so
        // that KeyDown reaches OnKeyDown.
        IsTabStop = true;
        UseSystemFocusVisuals = false;
        HorizontalAlignment = HorizontalAlignment.Center;
        AutomationProperties.SetName(this, L10n.T("settings.shortcut.label"));
        AutomationProperties.SetHelpText(this, L10n.T("settings.shortcut.recordHint"));

        PointerPressed += OnPointerPressed;
        KeyDown += OnKeyDown;
        // Losing focus cancels recording without raising ShortcutChanged.
        LostFocus += (_, _) => EndRecording();
        // This call comes last so the initial shortcut is drawn after the pill and canvas exist.
        Refresh();
    }

    /// <summary>
    /// Raised with the newly recorded shortcut. Recording is already off by then, so a handler that
    /// calls SetShortcut redraws with the normal pill.
    /// </summary>
    internal event Action<KeyboardShortcut>? ShortcutChanged;

    internal void SetShortcut(KeyboardShortcut shortcut)
    {
        // An equal shortcut changes nothing. A different one clears the verified flag, so the pill
        // falls back to its default label until SetVerified(true) is called.
        if (shortcut == _shortcut) return;
        _shortcut = shortcut;
        _isVerified = false;
        Refresh();
    }

    internal void SetVerified(bool verified)
    {
        // Refresh runs only on a real change, which also applies to SetUnavailable.
        if (_isVerified == verified) return;
        _isVerified = verified;
        Refresh();
    }

    internal void SetUnavailable(bool unavailable)
    {
        if (_isUnavailable == unavailable) return;
        _isUnavailable = unavailable;
        Refresh();
    }

    private void OnPointerPressed(object sender, PointerRoutedEventArgs e)
    {
        // Marking the press handled stops it from routing on to parent elements.
        e.Handled = true;
        BeginRecording();
    }

    private void BeginRecording()
    {
        _isRecording = true;
        Focus(FocusState.Programmatic);
        Refresh();
    }

    private void EndRecording()
    {
        // This guard keeps a focus loss outside recording from rebuilding the canvas.
        if (!_isRecording) return;
        _isRecording = false;
        Refresh();
    }

    private void OnKeyDown(object sender, KeyRoutedEventArgs e)
    {
        // Outside recording, keys pass through unhandled. During recording every key is marked
        // handled, including modifiers and rejected combinations.
        if (!_isRecording) return;
        e.Handled = true;
        if (e.Key == VirtualKey.Escape) { EndRecording(); return; }
        var keyCode = (int)e.Key;
        // A modifier on its own keeps recording open. For example, pressing Ctrl and then K is
        // recorded only when K is pressed.
        if (KeyboardShortcut.IsModifier(keyCode)) return;
        // Modifiers are read from the live keyboard state at the time of the key press. A
        // combination without the required modifier is dropped, and recording continues.
        var shortcut = new KeyboardShortcut(keyCode, KeyboardState.Modifiers());
        if (!shortcut.HasRequiredModifier) return;
        // The flag is cleared before the event is raised, so any Refresh the handler triggers
        // already shows the non-recording pill.
        _isRecording = false;
        ShortcutChanged?.Invoke(shortcut);
        Refresh();
    }

    private void Refresh()
    {
        var capsData = OnboardingKeycaps.For(_shortcut);
        // The row width is the keycaps plus a gap between each pair, and it is centred in the
        // panel. Two keycaps take 2×96 + 22 = 214, so startX = (470 − 214) / 2 = 128. Three take
        // 332, so startX = 69. With zero keycaps the width is 0 and nothing is drawn.
        var keycapsWidth = capsData.Count * KeycapWidth + Math.Max(capsData.Count - 1, 0) * KeycapGap;
        var startX = (PanelWidth - keycapsWidth) / 2;
        _keys.Children.Clear();

        var x = startX;
        for (var i = 0; i < capsData.Count; i++)
        {
            var cap = BuildKeycap(capsData[i]);
            Canvas.SetLeft(cap, x);
            // Every keycap is centred vertically: (118 − 84) / 2 = 17.
            Canvas.SetTop(cap, (PanelHeight - KeycapHeight) / 2);
            _keys.Children.Add(cap);
            x += KeycapWidth;

            // A "+" goes only between neighbours, never after the last keycap.
            if (i < capsData.Count - 1)
            {
                var plus = new TextBlock
                {
                    Text = "+",
                    FontSize = 15,
                    Foreground = OnboardingPalette.WhiteBrush(71)
                };
                // The "+" sits near the middle of the gap. Moving x past the gap starts the next
                // keycap 22 beyond the previous one's right edge.
                Canvas.SetLeft(plus, (x + KeycapGap / 2) - 5);
                Canvas.SetTop(plus, PanelHeight / 2 - 13);
                _keys.Children.Add(plus);
                x += KeycapGap;
            }
        }

        // The pill is updated after the canvas, from the same flags and shortcut.
        var (text, color) = PillContent();
        _pillLabel.Text = text;
        _pillDot.Fill = OnboardingPalette.Brush(color);
    }

    private (string Text, Windows.UI.Color Color) PillContent()
    {
        // The display string fills the placeholder in the unavailable and default labels.
        var display = _shortcut.DisplayString;
        if (_isRecording)
            return (L10n.T("onboarding.shortcut.recording"), Windows.UI.Color.FromArgb(255, 0xFF, 0xB8, 0x4D));
        if (_isUnavailable)
            return (L10n.T("onboarding.shortcut.taken", display), Windows.UI.Color.FromArgb(255, 0xFF, 0x9E, 0x4D));
        if (_isVerified)
            return (L10n.T("onboarding.shortcut.verified"),
                    Windows.UI.Color.FromArgb(255, 0x34, 0xC7, 0x59));
        return (L10n.T("onboarding.shortcut.pill", display), OnboardingPalette.KeyAccent);
    }

    /// <summary>
    /// Builds one KeycapWidth × KeycapHeight keycap: a label at the top left, a dot at the top
    /// right, the glyph in the centre and a caption at the bottom. An accent keycap colours the dot
    /// and glyph with KeyAccent and gets a brighter border. A wide glyph drops from size 25 to 19.
    /// </summary>
    private static Border BuildKeycap(OnboardingKeycap keycap)
    {
        var accent = keycap.Accent;
        var inner = new Grid();
        inner.Children.Add(new TextBlock
        {
            Text = keycap.Label,
            FontSize = 8.5,
            FontWeight = WFontWeights.SemiBold,
            CharacterSpacing = 60,
            Foreground = OnboardingPalette.WhiteBrush(107),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(11, 7, 0, 0)
        });
        inner.Children.Add(new Ellipse
        {
            Width = 4.5,
            Height = 4.5,
            Fill = accent ? OnboardingPalette.Brush(OnboardingPalette.KeyAccent) : OnboardingPalette.WhiteBrush(56),
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 8, 11, 0)
        });
        inner.Children.Add(new TextBlock
        {
            Text = keycap.Glyph,
            FontSize = keycap.IsWideGlyph ? 19 : 25,
            FontWeight = WFontWeights.Medium,
            Foreground = accent ? OnboardingPalette.Brush(OnboardingPalette.KeyAccent) : OnboardingPalette.WhiteBrush(235),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 2, 0, 0)
        });
        inner.Children.Add(new TextBlock
        {
            Text = keycap.Caption,
            FontSize = 8.5,
            FontWeight = WFontWeights.SemiBold,
            CharacterSpacing = 80,
            Foreground = OnboardingPalette.WhiteBrush(107),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(0, 0, 0, 7)
        });

        return new Border
        {
            Width = KeycapWidth,
            Height = KeycapHeight,
            CornerRadius = new CornerRadius(11),
            BorderThickness = new Thickness(1),
            BorderBrush = OnboardingPalette.WhiteBrush(accent ? (byte)0x38 : (byte)0x21),
            Background = OnboardingPalette.Vertical(
                Windows.UI.Color.FromArgb(255, 0x35, 0x3A, 0x40),
                Windows.UI.Color.FromArgb(255, 0x21, 0x24, 0x28)),
            Child = inner
        };
    }
}
