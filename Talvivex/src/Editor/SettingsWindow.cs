/*
 * Hosts a single settings window that edits an AppSettings instance in place: a sidebar lists the
 * pages in Pages, and picking one rebuilds the right-hand content from scratch. Every page builder
 * reads current setting values when it runs, so handlers that change a setting and need the change
 * shown call Show again rather than patching controls. The static Show keeps at most one window
 * alive through _current; closing the window disposes it, which unsubscribes from settings
 * changes, and clears that slot. Language changes and system theme changes both end in
 * Show(_page), which relabels the sidebar and rebuilds the page under the new strings or brushes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Talvivex.HotKeys;
using Talvivex.Imaging;
using Talvivex.Pro;
using Talvivex.Settings;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Talvivex.Platform;
using Talvivex.Sharing;
using Talvivex.Utilities;
using Windows.ApplicationModel.DataTransfer;
using WinRT.Interop;

using AnalyticsClient = Talvivex.Telemetry.AnalyticsClient;
using AnnotationColor = Talvivex.Settings.AnnotationColor;
using AnnotationColorNames = Talvivex.Annotations.AnnotationColorNames;
using AnnotationStyle = Talvivex.Settings.AnnotationStyle;
using AnnotationTool = Talvivex.Settings.AnnotationTool;
using AppLanguage = Talvivex.Utilities.AppLanguage;
using AppLanguages = Talvivex.Utilities.AppLanguages;
using AppSettings = Talvivex.Settings.AppSettings;

namespace Talvivex.Editor;

/// <summary>
/// Settings window: a split view with a sidebar on the left and the selected page's content on the
/// right. Every toggle and picker writes straight to <see cref="AppSettings"/>.
/// </summary>
public sealed class SettingsWindow : IDisposable
{
    /// <summary>
    /// The one open window, or null. The static Show reuses it, and the Closed handler clears it
    /// only when it still points at the instance being closed.
    /// </summary>
    private static SettingsWindow? _current;

    /// <summary>
    /// Order here is the sidebar order, and Show relabels rows by index into this array, so
    /// _sidebarRows must be built in the same order. Each tag must also be a case that Show and
    /// GlyphFor expect; an unlisted tag passed to Show makes First throw.
    /// </summary>
    private static readonly (string Tag, string TitleKey)[] Pages =
    {
        ("general", "settings.sidebar.general"),
        ("capture", "settings.sidebar.capture"),
        ("saving", "settings.sidebar.saving"),
        ("sharing", "settings.sidebar.sharing"),
        ("pro", "settings.pro.section"),
        ("annotation", "settings.sidebar.annotation"),
        ("legal", "settings.legal.section")
    };

    /// <summary>
    /// Shared settings object, written directly by every control and observed through its Changed
    /// event until Dispose.
    /// </summary>
    private readonly AppSettings _settings;
    private readonly Window _window;
    private readonly Grid _root;
    private readonly Grid _host;
    /// <summary>
    /// Built once in the constructor in Pages order and never rebuilt; Show only restyles and
    /// relabels these rows.
    /// </summary>
    private readonly List<(string Tag, Border Row, TextBlock Label, FontIcon Icon)> _sidebarRows = new();
    private readonly StackPanel _sidebar;
    private readonly Border _sidebarHost;
    private readonly TextBlock _title;
    private bool _disposed;
    /// <summary>
    /// Tag of the page currently shown, so language and theme refreshes can rebuild the same page.
    /// </summary>
    private string _page = "general";
    /// <summary>
    /// Last language seen, compared in OnSettingsChanged so unrelated settings changes do not
    /// rebuild the page.
    /// </summary>
    private AppLanguage _language;

    // The sidebar is a flat list — a small icon + title per row. Every row is a fixed SidebarRowHeight
    // tall with its icon in a fixed SidebarIconColumn.
    private const double SidebarRowHeight = 32;
    private const double SidebarIconColumn = 20;
    // The label starts this far past the icon column.
    private const double SidebarIconLabelGap = 10;

    // The icons ship without the vertical offset that would put their glyphs at their bounding-box
    // centres, so each is nudged down this far to sit a touch under the icon box's middle.
    private const double SidebarIconShift = 1;

    private SettingsWindow(AppSettings settings, string page, int height)
    {
        // Refreshes the cached theme first, so every brush built below resolves against the
        // current system theme.
        EditorTheme.RefreshSystemTheme();
        _settings = settings;
        _language = settings.AppLanguage;
        // Page content goes in here; Show clears and refills it each time a page is shown.
        _host = new Grid {Padding = new Thickness(24, 12, 24, 24)};
        _title = new TextBlock
        {
            Text = L10n.T("settings.window.title"),
            FontSize = 22,
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(24, 4, 24, 12)
        };
        // Right column: the title row sizes to its text and the scrolling page host takes the
        // remaining height.
        Grid content = new()
        {
            RowDefinitions = {new RowDefinition {Height = GridLength.Auto}, new RowDefinition {Height = new GridLength(1, GridUnitType.Star)}}
        };
        content.Children.Add(_title);
        ScrollViewer scrollViewer = new()
        {
            Content = _host,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
        };
        Grid.SetRow(scrollViewer, 1);
        content.Children.Add(scrollViewer);
        // The fixed 190 width keeps the sidebar the same size whatever the label lengths in the
        // current language.
        _sidebar = new StackPanel {Spacing = 2, Padding = new Thickness(8, 12, 8, 12), Width = 190};
        foreach ((string tag, string titleKey) in Pages)
        {
            _sidebarRows.Add(BuildSidebarRow(tag, L10n.T(titleKey)));
        }

        _sidebarHost = new Border
        {
            Background = EditorTheme.Brush(EditorTheme.SidebarBackground),
            Child = _sidebar
        };
        // Two columns: the sidebar sizes to its fixed width and the content column takes the rest.
        _root = new Grid {Background = EditorTheme.Brush(EditorTheme.ContentBackground)};
        _root.ColumnDefinitions.Add(new ColumnDefinition {Width = GridLength.Auto});
        _root.ColumnDefinitions.Add(new ColumnDefinition {Width = new GridLength(1, GridUnitType.Star)});
        _root.Children.Add(_sidebarHost);
        Grid.SetColumn(content, 1);
        _root.Children.Add(content);
        _window = new Window {Content = _root, Title = L10n.T("settings.window.title")};
        // RebuildTheme runs when the watched theme changes, re-brushing the window and re-showing
        // the current page.
        EditorTheme.WatchTheme(_root, RebuildTheme);
        DisplayInfo screen = Displays.Primary();
        // The window keeps an 80-DIP margin each side on small screens. For example, a primary
        // display 1000 DIPs wide gives min(880, 840) = 840.
        int width = (int)Math.Min(880, screen.DipWidth - 160);
        // Zero or a negative height means the default 680. On a 800-DIP-tall display, 680 becomes
        // min(680, 640) = 640, so an explicit request is capped the same way.
        int requestedHeight = height > 0 ? height : 680;
        int windowHeight = (int)Math.Min(requestedHeight, screen.DipHeight - 160);
        EditorTheme.ConfigureWindow(_window, width, windowHeight, true, false, true);
        // Closing ends this instance: Dispose stops settings events, and _current is cleared only
        // if a newer window has not replaced it, so the next static Show creates a fresh window.
        _window.Closed += (_, _) =>
        {
            Dispose();
            if (ReferenceEquals(_current, this))
            {
                _current = null;
            }
        };
        // Subscribed before the first Show so a language change made while the window is open is
        // seen; Dispose removes this handler.
        _settings.Changed += OnSettingsChanged;
        Show(page);
        _window.Activate();
    }

    // Some settings (notably the app language) change behavior but have no visible control in the open window.
    // Rebuild the open pages on the UI thread without recreating the sidebar rows or resizing the window.
    private void OnSettingsChanged(object? sender, EventArgs e)
    {
        // Only a language change matters here; other settings changes reach this handler but leave
        // the page alone.
        if (_settings.AppLanguage == _language)
        {
            return;
        }
        // The cached language is updated before the dispatcher check, so if no dispatcher is
        // available this change is not retried later.
        _language = _settings.AppLanguage;
        DispatcherQueue? dispatcher = _window.DispatcherQueue;
        if (dispatcher is null)
        {
            return;
        }
        // Settings may change off the UI thread, so the rebuild is queued onto the window's
        // dispatcher rather than run in place.
        dispatcher.TryEnqueue(RefreshLanguage);
    }

    private void RefreshLanguage()
    {
        // Show relabels the sidebar and page but not the window title, so the title is redone
        // here.
        _window.Title = L10n.T("settings.window.title");
        Show(_page);
    }

    private (string Tag, Border Row, TextBlock Label, FontIcon Icon) BuildSidebarRow(string tag, string title)
    {
        // Icon sits in the row's first column; a Grid child with no column set lands in column 0.
        FontIcon icon = new()
        {
            Glyph = GlyphFor(tag),
            FontSize = 14,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            RenderTransform = new TranslateTransform {Y = SidebarIconShift}
        };
        TextBlock label = new() {Text = title, FontSize = 13, VerticalAlignment = VerticalAlignment.Center};
        // A fixed-width icon column keeps every label starting at the same x.
        Grid grid = new()
        {
            ColumnSpacing = SidebarIconLabelGap,
            MinHeight = SidebarRowHeight,
            Padding = new Thickness(SidebarIconLabelGap, 0, SidebarIconLabelGap, 0)
        };
        // Row geometry: the icon box starts 10 DIPs in from the row edge and is 20 wide, then the
        // 10-DIP column gap puts every label at 40 DIPs from the row edge.
        grid.ColumnDefinitions.Add(new ColumnDefinition {Width = new GridLength(SidebarIconColumn)});
        grid.ColumnDefinitions.Add(new ColumnDefinition {Width = new GridLength(1, GridUnitType.Star)});
        Grid.SetColumn(label, 1);
        grid.Children.Add(icon);
        grid.Children.Add(label);
        Border row = new()
        {
            CornerRadius = new CornerRadius(6),
            Background = EditorTheme.Brush(Colors.Transparent),
            Child = grid
        };
        // Each row captures its own tag, so tapping it shows that page through the instance Show.
        row.Tapped += (_, _) => Show(tag);
        // Rows are appended to the sidebar as they are built, so the visual order follows the
        // order of these calls, which is Pages order.
        _sidebar.Children.Add(row);
        return (tag, row, label, icon);
    }

    /// <summary>
    /// Tags without their own case, such as legal, get the fallback glyph.
    /// </summary>
    private static string GlyphFor(string tag) => tag switch
    {
        "general" => "\uE713",
        "capture" => "\uE722",
        "saving" => "\uE74E",
        "annotation" => "\uE70F",
        "sharing" => "\uE72D",
        "pro" => "\uE8C7",
        _ => "\uE8A5"
    };

    /// <summary>
    /// Opens the settings window, or brings the already-open one forward on <paramref name="page"/>.
    /// <paramref name="height"/> overrides the default height of a newly opened window.
    /// </summary>
    public static void Show(AppSettings settings, string page = "general", int height = 0)
    {
        // With a window already open, the page is switched and the window brought forward; height
        // is ignored because the window is not resized.
        if (_current is not null)
        {
            _current.Show(page);
            _current._window.Activate();
            return;
        }
        _current = new SettingsWindow(settings, page, height);
    }

    // Re-wash every part of the open window through the fresh brushes, then re-show the current page so
    // its controls pick up the matching control theme (they only resolve their resources on construction).
    private void RebuildTheme()
    {
        // Applied directly to the window, the root grid and the sidebar host because these live
        // outside the per-page content that Show rebuilds.
        EditorTheme.UpdateTitleBar(_window);
        _root.Background = EditorTheme.Brush(EditorTheme.ContentBackground);
        _sidebarHost.Background = EditorTheme.Brush(EditorTheme.SidebarBackground);
        Show(_page);
    }

    private void Show(string tag)
    {
        // Recorded first so later language or theme refreshes rebuild this same page.
        _page = tag;
        (string Tag, string Key) page = Pages.First(page => page.Tag == tag);
        // The page title uses the same localization key as the sidebar label for that page.
        _title.Text = L10n.T(page.Key);
        _title.Foreground = EditorTheme.Brush(EditorTheme.TextPrimary);
        // Rows and Pages are parallel; bounding by both counts keeps the index inside both lists.
        // Relabeling here is what lets a language change reach the sidebar without rebuilding its
        // rows.
        for (int i = 0; i < _sidebarRows.Count && i < Pages.Length; i++)
        {
            _sidebarRows[i].Label.Text = L10n.T(Pages[i].TitleKey);
        }
        foreach ((string Tag, Border Row, TextBlock Label, FontIcon Icon) row in _sidebarRows)
        {
            bool selected = row.Tag == tag;
            // A selected row is gray-tinted with a semibold label and a primary-coloured icon.
            row.Row.Background = EditorTheme.Brush(selected ? EditorTheme.SidebarSelectedBackground : Colors.Transparent);
            row.Label.FontWeight = selected ? FontWeights.SemiBold : FontWeights.Normal;
            row.Icon.Foreground = EditorTheme.Brush(selected ? EditorTheme.TextPrimary : EditorTheme.SecondaryText);
            // Label colour is reset every time so a theme change reaches all rows, not only the
            // selected one.
            row.Label.Foreground = EditorTheme.Brush(EditorTheme.TextPrimary);
        }
        // The previous page is discarded and a new one built from the current settings, which is
        // how edits made elsewhere reach the shown controls.
        _host.Children.Clear();
        // Tags not matched here, including general, build the General page.
        _host.Children.Add(tag switch
        {
            "capture" => BuildCapture(),
            "saving" => BuildSaving(),
            "annotation" => BuildAnnotation(),
            "sharing" => BuildSharing(),
            "pro" => BuildPro(),
            "legal" => BuildLegal(),
            _ => BuildGeneral()
        });
    }

    /// <summary>
    /// Safe to call more than once; the flag makes later calls return without unsubscribing again.
    /// It does not close the window.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        _disposed = true;
        _settings.Changed -= OnSettingsChanged;
    }

    // General
    private StackPanel BuildGeneral()
    {
        StackPanel page = new() {Spacing = 8};
        // The login switch is driven by the startup registration itself, not by a stored setting.
        page.Children.Add(SettingsRows.Card(
            SettingsRows.Row(L10n.T("settings.login.label"), null,
                SettingsRows.GuardedSwitchAsync(StartupController.IsEnabled, async enabled =>
                {
                    // The async setter reports whether the startup change took effect; on failure
                    // a warning is shown and false is returned to the switch.
                    if (await StartupController.TrySetEnabledAsync(enabled))
                    {
                        return true;
                    }
                    Alerts.Warning(L10n.T("settings.general.section"), L10n.T("error.loginItem"));
                    return false;
                })),
            SettingsRows.Row(L10n.T("settings.menuBar.label"), L10n.T("settings.menuBar.hint"),
                SettingsRows.Switch(_settings.ShowTrayIcon, value => _settings.ShowTrayIcon = value)),
            SettingsRows.Row(L10n.T("settings.analytics.label"), L10n.T("settings.analytics.hint"),
                SettingsRows.Switch(_settings.SendAnalytics,
                    value =>
                    {
                        // When the shared analytics client exists, the consent change goes through
                        // it; only when there is no client is the setting written directly.
                        AnalyticsClient? client = AnalyticsClient.Shared;
                        if (client is not null)
                        {
                            client.ApplyConsentChange(value);
                        }
                        else
                        {
                            _settings.SendAnalytics = value;
                        }
                    }))));
        // Choosing a language writes AppLanguage; if the settings object raises Changed for that
        // write, OnSettingsChanged re-renders the window in the new language.
        page.Children.Add(SettingsRows.Card(
            SettingsRows.Row(L10n.T("settings.language.label"), null,
                SettingsRows.Picker(AppLanguages.All, _settings.AppLanguage,
                    language => L10n.T(AppLanguages.DisplayKey(language)),
                    language => _settings.AppLanguage = language))));
        return page;
    }

    // Capture
    private StackPanel BuildCapture()
    {
        StackPanel page = new() {Spacing = 8};
        List<UIElement> rows = new();
        // One recorder row per capture shortcut kind, each reading and writing its binding through
        // CaptureShortcutKinds.
        foreach (CaptureShortcutKind kind in CaptureShortcutKinds.All)
        {
            rows.Add(SettingsRows.Row(
                L10n.T(CaptureShortcutKinds.SettingsLabelKey(kind), CaptureShortcutKinds.SettingsLabelFallback(kind)),
                null,
                new ShortcutRecorder(() => CaptureShortcutKinds.ShortcutIn(kind, _settings),
                    shortcut => CaptureShortcutKinds.Assign(kind, shortcut, _settings),
                    // A capture shortcut left modifier-free would swallow ordinary typing system-wide.
                    true)));
        }
        rows.Add(SettingsRows.Row(L10n.T("settings.cursor.label"), null,
            SettingsRows.Switch(_settings.IncludeCursor, value => _settings.IncludeCursor = value)));
        rows.Add(SettingsRows.Row(L10n.T("settings.shadow.label"), null,
            SettingsRows.Switch(_settings.IncludeWindowShadow, value => _settings.IncludeWindowShadow = value)));
        page.Children.Add(SettingsRows.Card(rows.ToArray()));
        page.Children.Add(new TextBlock
        {
            Text = L10n.T("settings.shortcut.hint"),
            FontSize = 11,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(4, 4, 0, 0),
            Foreground = EditorTheme.Brush(EditorTheme.SecondaryText)
        });
        // Resetting changes settings the recorders already read, so the page is rebuilt to show
        // the restored bindings.
        Button resetAll = new() {Content = L10n.T("settings.shortcuts.resetAll")};
        resetAll.Click += (_, _) =>
        {
            _settings.ResetCaptureShortcuts();
            Show("capture");
        };
        page.Children.Add(new Border {Padding = new Thickness(0, 8, 0, 0), Child = resetAll});
        return page;
    }

    // Saving
    private StackPanel BuildSaving()
    {
        StackPanel page = new() {Spacing = 8};
        // The location row's hint is the resolved save directory as read when the page is built.
        page.Children.Add(SettingsRows.Card(
            SettingsRows.Row(L10n.T("settings.format.label"), null,
                SettingsRows.Picker(ImageFormats.All, _settings.SaveFormat,
                    format => ImageFormats.LocalizedName(format),
                    format => _settings.SaveFormat = format)),
            SettingsRows.Row(L10n.T("settings.location.label"), _settings.ResolvedSaveDirectory, BuildLocationControls(), true)));
        return page;
    }

    private FrameworkElement BuildLocationControls()
    {
        StackPanel row = new() {Orientation = Orientation.Horizontal, Spacing = 8};
        Button change = new() {Content = L10n.T("settings.location.choose")};
        change.Click += async (_, _) =>
        {
            // A desktop WinUI picker needs the owning window handle before it can be shown, so it
            // is initialized with this window's handle first.
            Windows.Storage.Pickers.FolderPicker picker = new();
            WinRT.Interop.InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(_window));
            // The folder picker needs at least one entry in FileTypeFilter; the wildcard lists
            // every file type.
            picker.FileTypeFilter.Add("*");
            Windows.Storage.StorageFolder? folder = await picker.PickSingleFolderAsync();
            // A cancelled pick returns null and leaves the save directory unchanged.
            if (folder is null)
            {
                return;
            }
            _settings.CustomSaveDirectory = folder.Path;
            // Rebuilds the page so the location hint shows the newly resolved directory.
            Show("saving");
        };
        Button reveal = new() {Content = L10n.T("settings.location.reveal")};
        reveal.Click += (_, _) =>
        {
            string target = _settings.ResolvedSaveDirectory;
            // The resolved directory may not exist yet; creating it first gives the shell a folder
            // to open, and does nothing if it already exists.
            System.IO.Directory.CreateDirectory(target);
            NativeMethods.ShellExecute(IntPtr.Zero, "open", target, string.Empty, string.Empty, 1);
        };
        row.Children.Add(change);
        row.Children.Add(reveal);
        return row;
    }

    // Sharing — the defaults new sharing draws on (format, expiration).
    private StackPanel BuildSharing()
    {
        StackPanel page = new() {Spacing = 8};
        // The entitlement is read once per build, so the options and selection match the plan at
        // the time the page is shown.
        bool hasAccess = ShareCoordinator.Pro.IsPro;
        IReadOnlyList<ShareRetentionOption> options = ShareRetentionPolicy.Options(hasAccess);
        // Stored days are mapped to a value for the current plan; the expiration picker below
        // looks that value up in options with First, which throws if no option has those days.
        int retentionDays = ShareRetentionPolicy.SelectionDays(_settings.ShareExpirationDays, hasAccess);
        // The upload format label names PNG for Png and JPEG for every other format.
        page.Children.Add(SettingsRows.Card(
            SettingsRows.Row(L10n.T("settings.uploadFormat.label"), L10n.T("settings.sharing.defaults.hint"),
                SettingsRows.Picker(ImageFormats.All, _settings.UploadFormat,
                    format => L10n.T(format == ImageFormat.Png ? "settings.uploadFormat.png" : "settings.uploadFormat.jpeg"),
                    format => _settings.UploadFormat = format)),
            SettingsRows.Row(L10n.T("settings.expiration.label"), null,
                // Selection resolves by stored days.
                SettingsRows.Picker(options, options.First(option => option.Days == retentionDays),
                    option => L10n.T(option.TitleKey),
                    option => _settings.ShareExpirationDays = option.Days))));
        return page;
    }

    // Pro (plans + entitlement status) and Legal (links + version).
    private StackPanel BuildPro()
    {
        StackPanel page = new() {Spacing = 8};
        // Status is read once here; the page shows it until the next Show.
        IProEntitlementProvider provider = ShareCoordinator.Pro;
        bool isPro = provider.IsPro;

        // MARK: - Subscription and purchase controls

        StackPanel controls = new() {Orientation = Orientation.Horizontal, Spacing = 8};
        // Subscribers get a button to manage the subscription; free users get upgrade and restore
        // buttons instead.
        if (isPro)
        {
            Button manage = new() {Content = L10n.T("settings.pro.manage")};
            manage.Click += (_, _) =>
                NativeMethods.ShellExecute(IntPtr.Zero, "open", "https://account.microsoft.com/services",
                    string.Empty, string.Empty, 1);
            controls.Children.Add(manage);
        }
        else
        {
            Button upgrade = new() {Content = L10n.T("settings.pro.upgrade")};
            // The paywall opens in its own window and this page is not rebuilt when it closes.
            upgrade.Click += (_, _) => PaywallWindow.Show(provider);
            controls.Children.Add(upgrade);
            Button restore = new() {Content = L10n.T("settings.pro.restore")};
            restore.Click += async (_, _) =>
            {
                // After a restore attempt the page is rebuilt so the status and buttons follow the
                // entitlement it leaves.
                await PaywallWindow.RestoreAsync(provider);
                Show("pro");
            };
            controls.Children.Add(restore);
        }

        // MARK: - Plan and limit summary

        page.Children.Add(SettingsRows.Card(
            SettingsRows.Row(L10n.T("settings.pro.status"),
                isPro ? L10n.T("pro.status.unlocked") : L10n.T("pro.status.free"), controls),
            SettingsRows.Row(L10n.T("settings.pro.retention"), null,
                ValueText(L10n.T("settings.pro.days", ShareRetentionPolicy.ProMaximumDays))),
            SettingsRows.Row(L10n.T("settings.pro.uploads"), null,
                ValueText(L10n.T("settings.pro.megabytes", ShareUploadLimits.ProMaximumMB)))));

        page.Children.Add(new TextBlock
        {
            Text = L10n.T("settings.pro.cancelAnytime"),
            FontSize = 11,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(4, 4, 0, 0),
            Foreground = EditorTheme.Brush(EditorTheme.SecondaryText)
        });
        return page;
    }

    /// <summary>
    /// Secondary-coloured value text for read-only rows on the Pro page.
    /// </summary>
    private static TextBlock ValueText(string text) => new()
    {
        Text = text,
        FontSize = 12,
        Foreground = EditorTheme.Brush(EditorTheme.SecondaryText)
    };

    private StackPanel BuildLegal()
    {
        StackPanel page = new() {Spacing = 8};
        // Each legal row pairs a title and description with a button that opens its link.
        page.Children.Add(SettingsRows.Card(
            LegalRow("settings.legal.privacy", "settings.legal.privacyText", "https://app.example/privacy"),
            LegalRow("settings.legal.terms", "settings.legal.termsText", "https://app.example/terms"),
            LegalRow("settings.legal.eula", "settings.legal.eulaText", "https://app.example/eula"),
            LegalRow("settings.legal.feedback", "settings.legal.feedbackText", "https://app.example/feedback"),
            LegalRow("settings.legal.support", "settings.legal.supportText", "https://app.example/support")));
        page.Children.Add(new TextBlock
        {
            Text = L10n.T("settings.legal.hint"),
            FontSize = 11,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(4, 4, 0, 0),
            Foreground = EditorTheme.Brush(EditorTheme.SecondaryText)
        });
        // Version row shows the version with build and the architecture from BuildInfo.
        page.Children.Add(SettingsRows.Card(SettingsRows.Row(L10n.T("settings.legal.version"), null,
            new TextBlock {Text = $"{BuildInfo.VersionWithBuild} · {BuildInfo.Architecture}", FontSize = 12,
                Foreground = EditorTheme.Brush(EditorTheme.SecondaryText)})));
        return page;
    }

    private Border LegalRow(string titleKey, string textKey, string url)
    {
        // The link is kept in the button's Tag and read back on click.
        Button open = new() {Content = L10n.T("settings.legal.open"), Tag = url};
        open.Click += (_, _) => NativeMethods.ShellExecute(IntPtr.Zero, "open", (string)open.Tag, string.Empty, string.Empty, 1);
        return SettingsRows.Row(L10n.T(titleKey), L10n.T(textKey), open);
    }

    // Annotation — the default tool and style that annotation mode opens with.
    private StackPanel BuildAnnotation()
    {
        StackPanel page = new() {Spacing = 8};
        // Tool, colour and thickness chosen here are written straight to settings.
        page.Children.Add(SettingsRows.Card(
            SettingsRows.Row(L10n.T("settings.annotation.tool"), null,
                SettingsRows.Picker(AnnotationTools.All, _settings.AnnotationTool,
                    tool => L10n.T(AnnotationTools.LocalizedNameKey(tool)),
                    tool => _settings.AnnotationTool = tool)),
            SettingsRows.Row(L10n.T("settings.annotation.color"), null, BuildColorPicker()),
            SettingsRows.Row(L10n.T("settings.annotation.thickness"), null, BuildThicknessSlider())));
        // Tool shortcuts — a non-modifier key is fine here: tool shortcuts are matched only while
        // the editor window is active.
        page.Children.Add(SettingsRows.SectionTitle(L10n.T("help.shortcuts.section.tools")));
        page.Children.Add(new TextBlock
        {
            Text = L10n.T("settings.shortcuts.toolsHint"),
            FontSize = 11,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(4, 0, 0, 6),
            Foreground = EditorTheme.Brush(EditorTheme.SecondaryText)
        });
        page.Children.Add(BuildToolKeyRows());
        page.Children.Add(SettingsRows.SectionTitle(L10n.T("help.shortcuts.section.editor")));
        page.Children.Add(new TextBlock
        {
            Text = L10n.T("settings.shortcuts.editorHint"),
            FontSize = 11,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(4, 0, 0, 6),
            Foreground = EditorTheme.Brush(EditorTheme.SecondaryText)
        });
        page.Children.Add(BuildEditorShortcutRows());
        // One reset restores both the tool keys and the editor shortcuts, then rebuilds the page
        // so the recorders and swatches show the defaults.
        Button resetAll = new() {Content = L10n.T("settings.shortcuts.resetAll")};
        resetAll.Click += (_, _) =>
        {
            _settings.ResetToolShortcuts();
            _settings.ResetEditorShortcuts();
            Show("annotation");
        };
        page.Children.Add(new Border {Padding = new Thickness(0, 8, 0, 0), Child = resetAll});
        return page;
    }

    // Editor shortcuts, grouped like the tool shortcuts; each kind decides whether it needs a modifier.
    private FrameworkElement BuildEditorShortcutRows()
    {
        List<UIElement> rows = new();
        // Each editor shortcut kind supplies its own label, fallback label and whether a modifier
        // is required.
        foreach (HotKeys.EditorShortcutKind kind in HotKeys.EditorShortcutKinds.All)
        {
            // These labels have English fallbacks for an incomplete catalog.
            rows.Add(SettingsRows.Row(
                L10n.T(HotKeys.EditorShortcutKinds.SettingsLabelKey(kind),
                    HotKeys.EditorShortcutKinds.SettingsLabelFallback(kind)),
                null,
                new ShortcutRecorder(() => HotKeys.EditorShortcutKinds.ShortcutIn(kind, _settings),
                    shortcut => HotKeys.EditorShortcutKinds.Assign(kind, shortcut, _settings),
                    HotKeys.EditorShortcutKinds.RequiresModifier(kind))));
        }
        return SettingsRows.Card(rows.ToArray());
    }

    // One recorder row per customizable tool for the settings page.
    private FrameworkElement BuildToolKeyRows()
    {
        List<UIElement> rows = new();
        // Only tools in AnnotationTools.Customizable get a recorder; each reads and writes its key
        // through the settings methods for that tool.
        foreach (AnnotationTool tool in AnnotationTools.Customizable)
        {
            ToolKeyRecorder recorder = new(() => _settings.ToolKey(tool), key => _settings.SetToolKey(tool, key));
            rows.Add(SettingsRows.Row(L10n.T(AnnotationTools.LocalizedNameKey(tool)), null, recorder));
        }
        return SettingsRows.Card(rows.ToArray());
    }

    // One swatch per preset of the annotation color palette.
    private FrameworkElement BuildColorPicker()
    {
        StackPanel panel = new() {Orientation = Orientation.Horizontal, Spacing = 6};
        foreach (AnnotationColor preset in AnnotationColor.PresetPalette)
        {
            // Hex strings are compared ignoring case, so a stored lower-case hex still selects its
            // preset; a stored colour matching no preset shows no ring.
            bool selected = string.Equals(preset.HexString, _settings.AnnotationColorHex, StringComparison.OrdinalIgnoreCase);
            Button swatch = new()
            {
                Width = 24,
                Height = 24,
                Padding = new Thickness(0),
                // A circle, so the ring and the swatch agree.
                CornerRadius = new CornerRadius(12),
                Background = new SolidColorBrush(EditorTheme.ToColor(preset)),
                BorderThickness = new Thickness(1),
                BorderBrush = EditorTheme.Brush(EditorTheme.Hairline),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Tag = preset
            };
            ToolTipService.SetToolTip(swatch, L10n.T(AnnotationColorNames.AccessibilityName(preset)));
            // Clicking rebuilds the whole page so the ring moves to the new selection.
            swatch.Click += (_, _) =>
            {
                _settings.AnnotationColorHex = preset.HexString;
                Show("annotation");
            };
            // A strong ring concentric with the swatch marks the committed preset.
            Border ring = new()
            {
                Width = 30,
                Height = 30,
                CornerRadius = new CornerRadius(15),
                BorderThickness = new Thickness(2),
                BorderBrush = EditorTheme.Brush(EditorTheme.SelectedRing),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                IsHitTestVisible = false,
                Visibility = selected ? Visibility.Visible : Visibility.Collapsed
            };
            // Both children are centred in a 30-by-30 cell: the 24-wide swatch leaves a 3-DIP gap
            // inside the 30-wide ring, whose 2-DIP border then sits 1 DIP clear of the swatch. The
            // ring ignores hit testing, so clicks reach the swatch.
            panel.Children.Add(new Grid {Width = 30, Height = 30, Children = {ring, swatch}});
        }
        return panel;
    }

    private FrameworkElement BuildThicknessSlider()
    {
        StackPanel panel = new() {Orientation = Orientation.Horizontal, Spacing = 8};
        // Shows the stored width rounded to a whole number; for example 12.6 shows as 13.
        TextBlock value = new() {Text = ((int)Math.Round(_settings.AnnotationStrokeWidth)).ToString(), VerticalAlignment = VerticalAlignment.Center, MinWidth = 24, Foreground = EditorTheme.Brush(EditorTheme.SecondaryText)};
        // The slider runs from 2 to 60 in steps of 1.
        Slider slider = new() {Minimum = 2, Maximum = 60, Value = _settings.AnnotationStrokeWidth, StepFrequency = 1, Width = 160};
        // Unlike the other controls, the slider does not rebuild the page; its label is updated in
        // place and the width is clamped through AnnotationStyle before it is stored.
        slider.ValueChanged += (_, args) =>
        {
            value.Text = ((int)Math.Round(args.NewValue)).ToString();
            _settings.AnnotationStrokeWidth = AnnotationStyle.ClampStrokeWidth(args.NewValue);
        };
        panel.Children.Add(slider);
        panel.Children.Add(value);
        return panel;
    }
}
