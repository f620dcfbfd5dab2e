using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using Talvivex.Platform;
using Talvivex.Settings;
using Windows.UI;
using Windows.UI.ViewManagement;
using WinRT.Interop;

namespace Talvivex.Editor;

/// <summary>
/// The light and dark palettes of the app's windows and overlay, and the window chrome that goes
/// with them. The palette follows the user's app theme unless the demo mode forces dark.
/// </summary>
public static class EditorTheme
{
    private const long WsSysMenu = 0x00080000;
    private static bool _forceDark;

    /// <summary>The theme the palette answers for; refreshed by <see cref="RefreshSystemTheme"/>.</summary>
    public static bool IsDark { get; private set; } = DarkMode.SystemDark;

    public static Color ContentBackground => IsDark ? Rgb(0x20, 0x20, 0x20) : Rgb(0xF9, 0xF9, 0xF9);
    public static Color SidebarBackground => IsDark ? Rgb(0x1A, 0x1A, 0x1A) : Rgb(0xF0, 0xF0, 0xF0);
    public static Color SidebarSelectedBackground => IsDark ? Rgb(0x2D, 0x2D, 0x2D) : Rgb(0xE3, 0xE3, 0xE3);
    public static Color CardBackground => IsDark ? Rgb(0x2B, 0x2B, 0x2B) : Rgb(0xFF, 0xFF, 0xFF);
    public static Color PageBackground => IsDark ? Rgb(0x1C, 0x1C, 0x1C) : Rgb(0xEC, 0xEC, 0xEC);
    public static Color Hairline => IsDark ? Color.FromArgb(0x33, 0xFF, 0xFF, 0xFF) : Color.FromArgb(0x1F, 0x00, 0x00, 0x00);
    public static Color HoverFill => IsDark ? Color.FromArgb(0x14, 0xFF, 0xFF, 0xFF) : Color.FromArgb(0x0F, 0x00, 0x00, 0x00);
    public static Color LinkText => IsDark ? Rgb(0x60, 0xCD, 0xFF) : Rgb(0x00, 0x5F, 0xB8);
    public static Color TextPrimary => IsDark ? Rgb(0xFF, 0xFF, 0xFF) : Rgb(0x1A, 0x1A, 0x1A);
    public static Color SecondaryText => IsDark ? Rgb(0xC5, 0xC5, 0xC5) : Rgb(0x5F, 0x5F, 0x5F);
    public static Color DangerText => IsDark ? Rgb(0xFF, 0x99, 0xA4) : Rgb(0xC4, 0x2B, 0x1C);
    public static Color SelectedRing => IsDark ? Rgb(0xFF, 0xFF, 0xFF) : Rgb(0x1A, 0x1A, 0x1A);
    /// <summary>The overlay's panels are dark in either theme, so their outline is too.</summary>
    public static Color PanelStroke => Color.FromArgb(0x38, 0xFF, 0xFF, 0xFF);
    public static Color Accent => IsDark ? Rgb(0x4C, 0xC2, 0xFF) : Rgb(0x00, 0x67, 0xC0);

    /// <summary>Reads the user's app theme again; the demo's forced dark stays.</summary>
    public static void RefreshSystemTheme() => IsDark = _forceDark || DarkMode.SystemDark;

    /// <summary>The demo mode shows every window dark, whatever the system says.</summary>
    public static void UseDarkTheme()
    {
        _forceDark = true;
        IsDark = true;
    }

    public static SolidColorBrush Brush(Color color) => new(color);

    public static Color ToColor(AnnotationColor color) => Color.FromArgb(
        Channel(color.Alpha), Channel(color.Red), Channel(color.Green), Channel(color.Blue));

    /// <summary>
    /// Gives <paramref name="root"/> the current theme and calls <paramref name="onChanged"/> on its
    /// UI thread each time the user's app theme flips, until the element is unloaded.
    /// </summary>
    public static void WatchTheme(FrameworkElement root, Action onChanged)
    {
        ArgumentNullException.ThrowIfNull(root);
        ArgumentNullException.ThrowIfNull(onChanged);
        var applied = IsDark;
        root.RequestedTheme = applied ? ElementTheme.Dark : ElementTheme.Light;
        var queue = root.DispatcherQueue;
        var settings = new UISettings();
        // ColorValuesChanged arrives on a background thread, and for accent changes too; only a
        // light/dark flip rebuilds.
        Windows.Foundation.TypedEventHandler<UISettings, object> handler = (_, _) => queue.TryEnqueue(() =>
        {
            RefreshSystemTheme();
            if (IsDark == applied) return;
            applied = IsDark;
            root.RequestedTheme = applied ? ElementTheme.Dark : ElementTheme.Light;
            ExceptionGuard.Run(onChanged);
        });
        settings.ColorValuesChanged += handler;
        root.Unloaded += (_, _) => settings.ColorValuesChanged -= handler;
    }

    /// <summary>
    /// Sizes <paramref name="window"/> in DIPs for its display's scale, centres it on the primary
    /// display and sets its presenter: resizable and maximizable or fixed, the close button, the
    /// title bar drawn by the content (<paramref name="hideTitle"/>), and a minimum size.
    /// </summary>
    public static void ConfigureWindow(Window window, int width, int height, bool resizable, bool hideCloseButton = false,
        bool hideTitle = false, int minWidth = 0, int minHeight = 0)
    {
        ArgumentNullException.ThrowIfNull(window);
        var handle = WindowNative.GetWindowHandle(window);
        var scale = GetDpiForWindow(handle) is var dpi and > 0 ? dpi / 96.0 : 1.0;
        var appWindow = window.AppWindow;
        if (appWindow.Presenter is OverlappedPresenter presenter)
        {
            presenter.IsResizable = resizable;
            presenter.IsMaximizable = resizable;
            presenter.IsMinimizable = true;
            if (minWidth > 0) presenter.PreferredMinimumWidth = (int)Math.Round(minWidth * scale);
            if (minHeight > 0) presenter.PreferredMinimumHeight = (int)Math.Round(minHeight * scale);
        }
        if (hideTitle) window.ExtendsContentIntoTitleBar = true;
        if (hideCloseButton)
        {
            // Without the system menu style the caption has no close, minimise or maximise button.
            var style = NativeMethods.GetWindowLongPtr(handle, NativeMethods.GwlStyle).ToInt64();
            NativeMethods.SetWindowLongPtr(handle, NativeMethods.GwlStyle, new nint(style & ~WsSysMenu));
        }

        var size = new Windows.Graphics.SizeInt32((int)Math.Round(width * scale), (int)Math.Round(height * scale));
        var area = DisplayArea.Primary.WorkArea;
        appWindow.MoveAndResize(new Windows.Graphics.RectInt32(
            area.X + Math.Max(0, (area.Width - size.Width) / 2),
            area.Y + Math.Max(0, (area.Height - size.Height) / 2),
            size.Width,
            size.Height));
        UpdateTitleBar(window);
    }

    /// <summary>Colours the frame and the caption buttons for the current theme.</summary>
    public static void UpdateTitleBar(Window window)
    {
        ArgumentNullException.ThrowIfNull(window);
        DarkMode.Apply(WindowNative.GetWindowHandle(window), IsDark);
        var titleBar = window.AppWindow.TitleBar;
        titleBar.BackgroundColor = ContentBackground;
        titleBar.InactiveBackgroundColor = ContentBackground;
        titleBar.ForegroundColor = TextPrimary;
        titleBar.ButtonBackgroundColor = Colors.Transparent;
        titleBar.ButtonInactiveBackgroundColor = Colors.Transparent;
        titleBar.ButtonForegroundColor = TextPrimary;
        titleBar.ButtonInactiveForegroundColor = SecondaryText;
        titleBar.ButtonHoverBackgroundColor = HoverFill;
        titleBar.ButtonHoverForegroundColor = TextPrimary;
    }

    private static Color Rgb(byte red, byte green, byte blue) => Color.FromArgb(0xFF, red, green, blue);

    private static byte Channel(double value) => (byte)Math.Round(Math.Clamp(value, 0, 1) * 255);

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern uint GetDpiForWindow(nint hwnd);
}
