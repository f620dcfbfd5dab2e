/*
 * Builds, caches and uses the share service that uploads an encoded image, copies the returned
 * link and reports the outcome through a heads-up message or a native alert. It also provides a
 * single window that lists saved share records as two-column rows of cards, each with copy, open
 * and delete actions. The coordinator's cached service is shared state: the window reads its
 * history on every refresh, deletes through it, and subscribes to the history's Changed event when
 * it opens. Refreshes triggered by that event are marshalled onto the window's dispatcher queue,
 * and closing the window unsubscribes and clears the single-instance slot.
 */
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Talvivex.Diagnostics;
using Talvivex.Platform;
using Talvivex.Sharing;
using Talvivex.Settings;
using Talvivex.Utilities;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace Talvivex.Editor;

/// <summary>The configured share service, lazily built from the settings. Used by the menu entry points.</summary>
internal static class ShareCoordinator {
    /// <summary>
    /// Null until the first read of Service, and set back to null by ResetService, so the next read
    /// builds a new service from the current settings.
    /// </summary>
    private static Talvivex.Sharing.ShareService? _service;
    /// <summary>
    /// The ??= operator builds the service only on the first read after a reset. Pro is read at
    /// that moment, so changing Pro later does not affect the provider an already cached service
    /// was built with.
    /// </summary>
    internal static ShareService Service => _service ??= new ShareService(new ShareSettings {
        ApiBaseUrl = Talvivex.Settings.AppSettings.Shared.ApiBaseUrl,
        ShareExpirationDays = ShareRetentionPolicy.NormalizedExpirationDays(Talvivex.Settings.AppSettings.Shared.ShareExpirationDays, Pro.IsPro)
    }, new ShareHistoryStore(null), pro: Pro);

    /// <summary>Drops the cached service so the next <see cref="Service"/> read rebuilds it from the current settings (the endpoint may have changed).</summary>
    internal static void ResetService() => _service = null;

    /// <summary>Demo mode: points the shared <see cref="Service"/> at a throwaway history file so real saved links stay out of the demo.</summary>
    internal static void UseTemporaryHistory() {
        var settings = Talvivex.Settings.AppSettings.Shared;
        // Replaces the cached instance outright instead of resetting it, so every later Service
        // read gets the temporary history until ResetService is called.
        _service = new ShareService(new ShareSettings {
            ApiBaseUrl = settings.ApiBaseUrl,
            ShareExpirationDays = ShareRetentionPolicy.NormalizedExpirationDays(settings.ShareExpirationDays, Pro.IsPro)
        }, new ShareHistoryStore(Path.Combine(Path.GetTempPath(), "talvivex-demo-shares.json")), pro: Pro);
    }

    /// <summary>Demo mode: fills the history with illustrative rows.</summary>
    internal static void SeedHistory(IReadOnlyList<(string Filename, string? Url, int DaysAgo, byte[] Thumb)> samples) {
        // One timestamp is taken for the whole batch so all rows are dated from the same instant.
        // For example, DaysAgo 3 gives a creation time three days back and an expiry 27 days
        // ahead, a 30-day span.
        var now = DateTimeOffset.UtcNow;
        foreach (var (filename, url, daysAgo, thumb) in samples)
            Service.History.Add(new ShareRecord(filename, url, now.AddDays(-daysAgo), now.AddDays(30 - daysAgo), ShareStatus.Uploaded, thumb));
    }

    /// <summary>Encodes the selection in the configured upload format, uploads it and copies the URL.</summary>
    internal static async void ShareSelection(Talvivex.Imaging.Bitmap image, AppSettings settings) {
        try {
            // Encoding runs before any upload. A null result ends the share with an encode error
            // and never reaches the service.
            var data = await Talvivex.Imaging.ImageEncoding.DataAsync(image, settings.UploadFormat);
            if (data == null) { Hud.Show(L10n.T("error.encode"), HudTone.Failure); return; }

            // Exceptions from encoding or sharing are caught here because an async void method
            // gives its caller nothing to await or observe them through.
            await Share(image, data, settings);
        } catch (Exception e) { AppLog.Write("share", e); Hud.Show(L10n.T("share.error.uploadFailed"), HudTone.Failure); }
    }

    private static async Task Share(Talvivex.Imaging.Bitmap image, byte[] data, AppSettings settings) {
        var service = Service;
        // The cached service's settings are overwritten before every upload, so edited endpoint or
        // expiration settings apply without a ResetService. This happens only when the settings
        // object is a ShareSettings.
        if (service.Settings is ShareSettings shareSettings) {
            shareSettings.ApiBaseUrl = settings.ApiBaseUrl;
            shareSettings.ShareExpirationDays = ShareRetentionPolicy.NormalizedExpirationDays(settings.ShareExpirationDays, Pro.IsPro);
        }

        // A failed result is shown as a blocking warning. When it has no description, the error
        // kind's name is used as the body.
        var result = await service.ShareAsync(image, data);
        if (result.IsSuccess) {
            // The URL copy is reported to analytics only when it succeeds, and the message tone
            // follows the same copy result.
            var copied = ClipboardWriter.CopyUrl(result.Value.Url);
            if (copied) ShareAnalytics.TrackShareLinkCopied();

            Hud.Show(L10n.T(copied ? "hud.urlCopied" : "error.copy"), copied ? HudTone.Success : HudTone.Failure);
        } else Alerts.Warning(result.Error.AlertTitle, result.Error.ErrorDescription ?? result.Error.Kind.ToString());
    }

    /// <summary>
    /// Defaults to the free entitlement provider and is read both when the service is built and on
    /// every Share call to normalise the expiration days.
    /// </summary>
    internal static Talvivex.Pro.IProEntitlementProvider Pro { get; set; } = Talvivex.Pro.FreeProEntitlementProvider.Instance;
}

internal static class Alerts {
    // Native blocking message boxes.
    internal static void Warning(string title, string body) => Show(title, body, 0x00000000u /* MB_OK */ | 0x00000030u /* MB_ICONWARNING */);

    /// <summary>Yes/No prompt; returns true if Yes was pressed.</summary>
    internal static bool Confirm(string title, string body) =>
        NativeMethods.MessageBox(System.IntPtr.Zero, body, title, 0x00000004u /* MB_YESNO */ | 0x00000020u /* MB_ICONQUESTION */) == 6 /* IDYES */;

    /// <summary>
    /// The Win32 return value is discarded because an OK-only box has a single outcome.
    /// </summary>
    private static void Show(string title, string body, uint flags) => NativeMethods.MessageBox(System.IntPtr.Zero, body, title, flags);
}

/// <summary>Lists the user's shared screenshot links as cards with copy, open and delete actions. One window per process at a time; it re-reads the list whenever the share history changes.</summary>
public sealed class SharesWindow : IDisposable {
    /// <summary>
    /// Card layout in device-independent pixels. Each card is 286 wide: a 216-wide tile, a 10-pixel
    /// column gap, a 28-pixel action column and 16 pixels of padding on each side add up to 286.
    /// </summary>
    private const double TileWidth = 216; private const double TileHeight = 144;
    private const double CardWidth = 286;
    private const double CardGap = 20;
    private const double ActionSize = 28;
    private const double ActionGap = 6;

    /// <summary>
    /// The one open instance. Show reuses it, and the Closed handler clears it only if it still
    /// points at this window.
    /// </summary>
    private static SharesWindow? _current;

    private readonly Window _window;
    private readonly Grid _root;
    private readonly TextBlock _header;
    private readonly StackPanel _list;
    /// <summary>
    /// Kept so Dispose unsubscribes from the same store it subscribed to.
    /// </summary>
    private readonly ShareHistoryStore _history;
    private bool _disposed;

    /// <summary>
    /// Shown in place of the card rows when no non-expired records remain.
    /// </summary>
    private static FrameworkElement BuildEmptyState() {
        var stack = new StackPanel { Spacing = 14, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 56, 0, 0) };
        stack.Children.Add(new FontIcon { Glyph = "\uE91B", FontSize = 30, Foreground = EditorTheme.Brush(EditorTheme.SecondaryText) });
        stack.Children.Add(new TextBlock {
            Text = L10n.T("shares.empty"),
            FontSize = 12,
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 360,
            Foreground = EditorTheme.Brush(EditorTheme.SecondaryText)
        });
        return stack;
    }

    /// <summary>
    /// Brushes are resolved from the theme when the card is built, so a theme change needs the
    /// cards rebuilt, which RebuildTheme does through Refresh.
    /// </summary>
    private Border BuildCard(ShareRecord record) {
        var tile = new Border {
            Width = TileWidth,
            Height = TileHeight,
            CornerRadius = new CornerRadius(8),
            Background = EditorTheme.Brush(EditorTheme.PageBackground),
            Child = BuildThumbnail(record)
        };
        // A record flagged as expired shows expiry text in the danger colour. Otherwise it shows
        // its creation date in local time, formatted with the app's culture.
        var meta = new TextBlock {
            Text = record.IsExpired
                ? L10n.T("shares.expiredMeta")
                : L10n.T("shares.meta.created", record.CreatedAt.ToLocalTime().ToString("d MMM yyyy", L10n.Culture)),
            FontSize = 11,
            TextTrimming = TextTrimming.CharacterEllipsis,
            Foreground = EditorTheme.Brush(record.IsExpired ? EditorTheme.DangerText : EditorTheme.SecondaryText)
        };
        var column = new StackPanel { Spacing = 6 };
        column.Children.Add(tile);
        column.Children.Add(meta);
        // The top margin lines up the first action button below the top edge of the thumbnail
        // tile.
        var actions = new StackPanel { Spacing = ActionGap, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 24, 0, 0) };
        actions.Children.Add(ActionButton("\uE8C8", L10n.T("shares.copy"), null, () => Copy(record)));
        actions.Children.Add(ActionButton("\uE8A7", L10n.T("shares.open"), null, () => Open(record)));
        actions.Children.Add(ActionButton("\uE74D", L10n.T("shares.delete"), EditorTheme.DangerText, () => Delete(record)));
        // Two auto-sized columns keep the thumbnail column and the action buttons side by side at
        // their natural widths.
        var row = new Grid { ColumnSpacing = 10 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.Children.Add(column);
        Grid.SetColumn(actions, 1);
        row.Children.Add(actions);
        var border = new Border {
            Width = CardWidth,
            Padding = new Thickness(16, 14, 16, 14),
            Background = EditorTheme.Brush(EditorTheme.CardBackground),
            CornerRadius = new CornerRadius(10),
            BorderThickness = new Thickness(1),
            BorderBrush = EditorTheme.Brush(EditorTheme.Hairline),
            Child = row
        };
        // Hovering anywhere on the card shows the full link, which the card does not otherwise
        // display.
        ToolTipService.SetToolTip(border, record.Url);
        return border;
    }

    private static FrameworkElement BuildThumbnail(ShareRecord record) {
        var data = record.ThumbnailData;
        // The null-conditional comparison is false for both null and empty data, so either case
        // falls through to the placeholder icon.
        if (data?.Length > 0) {
            try {
                using var stream = new MemoryStream(data);
                var bitmap = new BitmapImage();
                bitmap.SetSource(stream.AsRandomAccessStream());
                return new Image { Source = bitmap, Stretch = Microsoft.UI.Xaml.Media.Stretch.UniformToFill };
            } catch (Exception e) when (e is not OutOfMemoryException) { AppLog.Write("share thumbnail", e); }
        }

        // Reached when there are no thumbnail bytes or decoding threw. Out-of-memory errors are
        // excluded from the catch and propagate.
        return new FontIcon { Glyph = "\uE91B", FontSize = 20, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Foreground = EditorTheme.Brush(EditorTheme.SecondaryText) };
    }

    /// <summary>
    /// A null tint uses the secondary text colour. Only the delete action passes a colour.
    /// </summary>
    private static Button ActionButton(string glyph, string tooltip, Windows.UI.Color? tint, Action action) {
        var icon = new FontIcon { Glyph = glyph, FontSize = 13, Foreground = EditorTheme.Brush(tint ?? EditorTheme.SecondaryText) };
        var button = new Button { Width = ActionSize, Height = ActionSize, Padding = new Thickness(0), CornerRadius = new CornerRadius(6), Background = EditorTheme.Brush(Colors.Transparent), BorderThickness = new Thickness(0), Content = icon };
        ToolTipService.SetToolTip(button, tooltip);
        // The handler ignores the sender and arguments, so each button runs only the closure given
        // for its record.
        button.Click += (_, _) => action();
        return button;
    }

    /// <summary>
    /// Follows the same copy, analytics and message sequence as a fresh share, but for a saved
    /// link.
    /// </summary>
    private static void Copy(ShareRecord record) {
        var copied = ClipboardWriter.CopyUrl(record.Url);
        if (copied) ShareAnalytics.TrackShareLinkCopied();

        Hud.Show(L10n.T(copied ? "hud.urlCopied" : "error.copy"), copied ? HudTone.Success : HudTone.Failure);
    }

    /// <summary>
    /// Hands the URL to the shell to open with the system's default handler. The return value is
    /// not checked.
    /// </summary>
    private static void Open(ShareRecord record) {
        NativeMethods.ShellExecute(IntPtr.Zero, "open", record.Url, string.Empty, string.Empty, 1 /* SW_SHOWNORMAL */);
    }

    /// <summary>
    /// Nothing is deleted unless the user answers Yes. After a successful delete the list is
    /// redrawn directly rather than waiting for a history event.
    /// </summary>
    private async Task Delete(ShareRecord record) {
        if (!Alerts.Confirm(L10n.T("shares.deleteConfirm.title"), L10n.T("shares.deleteConfirm.body"))) return;

        // Deletes through the currently cached service, which can differ from the history this
        // window subscribed to if the service was replaced.
        var result = await ShareCoordinator.Service.DeleteAsync(record);
        if (result.IsFailure) Alerts.Warning(result.Error.AlertTitle, result.Error.ErrorDescription ?? string.Empty);
        else {
            Refresh();
            Hud.Show(L10n.T("shares.deleted"), HudTone.Success);
        }
    }

    /// <summary>
    /// A height of zero or less means the 600-pixel default.
    /// </summary>
    private SharesWindow(int height) {
        EditorTheme.RefreshSystemTheme();
        _list = new StackPanel { Spacing = CardGap };
        _header = new TextBlock {
            Text = L10n.T("shares.window.title"),
            FontSize = 13,
            FontWeight = FontWeights.SemiBold,
            Foreground = EditorTheme.Brush(EditorTheme.SecondaryText),
            Margin = new Thickness(2, 0, 0, 2)
        };
        var column = new StackPanel { Spacing = 10, Padding = new Thickness(CardGap, 16, CardGap, CardGap) };
        column.Children.Add(_header);
        column.Children.Add(_list);

        _root = new Grid { Background = EditorTheme.Brush(EditorTheme.ContentBackground) };
        _root.Children.Add(new ScrollViewer { Content = column });
        _window = new Window { Content = _root, Title = L10n.T("shares.window.title") };
        EditorTheme.WatchTheme(_root, RebuildTheme);
        var display = Displays.Primary();
        // The window is kept at least 160 pixels smaller than the primary display. For example, a
        // 1280-wide display allows 1120, so 840 is used; a 900-wide display gives 740.
        var initialWidth = (int)Math.Min(840, display.DipWidth - 160);
        var initialHeight = (int)Math.Min(height > 0 ? height : 600, display.DipHeight - 160);
        EditorTheme.ConfigureWindow(_window, initialWidth, initialHeight, resizable: true, hideCloseButton: false, hideTitle: true, minWidth: 640, minHeight: 420);
        // Disposes first so the history subscription ends, then frees the single-instance slot
        // only if no other window has taken it.
        _window.Closed += (_, _) => { Dispose(); if (ReferenceEquals(_current, this)) _current = null; };
        // The window subscribes to whichever service is cached now and keeps that history, so
        // Dispose unsubscribes from it even if the service is replaced later.
        _history = ShareCoordinator.Service.History;
        _history.Changed += OnHistoryChanged;
        Refresh();
        _window.Activate();
    }

    /// <summary>
    /// If the window has no dispatcher queue, the refresh is silently skipped.
    /// </summary>
    private void OnHistoryChanged(object? sender, EventArgs e) {
        var queue = _window.DispatcherQueue;
        queue?.TryEnqueue(Refresh); // The store may fire from a background thread.
    }

    /// <summary>
    /// The title bar, root and header are repainted in place, and all cards are rebuilt because
    /// their brushes were fixed at creation.
    /// </summary>
    private void RebuildTheme() {
        EditorTheme.UpdateTitleBar(_window);
        _root.Background = EditorTheme.Brush(EditorTheme.ContentBackground);
        _header.Foreground = EditorTheme.Brush(EditorTheme.SecondaryText);
        Refresh();
    }

    /// <summary>Shows the shared window, or brings the already-open one to the front (Activate).</summary>
    public static void Show(AppSettings settings, int height = 0) {
        // A second call while a window is open only activates it, and the height argument is
        // ignored.
        if (_current != null) { _current._window.Activate(); return; }
        _current = new SharesWindow(height);
    }

    /// <summary>
    /// The list is cleared and rebuilt from scratch on every call, so it always matches the current
    /// history.
    /// </summary>
    private void Refresh() {
        _list.Children.Clear();
        // Reads Service.History again rather than _history, filters out records with Expired
        // status, and sorts them newest first.
        var records = ShareCoordinator.Service.History.Records
            .Where(record => record.Status != ShareStatus.Expired)
            .OrderByDescending(record => record.CreatedAt)
            .ToList();

        if (records.Count == 0) {
            _list.Children.Add(BuildEmptyState());
            return;
        }

        // Records are laid out in pairs. For example, five records give rows starting at indexes
        // 0, 2 and 4, and the last row holds a single centred card.
        for (var i = 0; i < records.Count; i += 2) {
            var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = CardGap, HorizontalAlignment = HorizontalAlignment.Center };
            row.Children.Add(BuildCard(records[i]));
            if (i + 1 < records.Count) row.Children.Add(BuildCard(records[i + 1]));
            _list.Children.Add(row);
        }
    }

    /// <summary>
    /// Safe to call more than once, since only the first call unsubscribes. It does not close the
    /// window.
    /// </summary>
    public void Dispose() {
        if (_disposed) return;
        _disposed = true;
        _history.Changed -= OnHistoryChanged;
    }
}
