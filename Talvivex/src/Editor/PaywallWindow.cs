using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Talvivex.Diagnostics;
using Talvivex.Pro;
using Talvivex.Sharing;
using Talvivex.Utilities;

namespace Talvivex.Editor;

/// <summary>
/// The Pro offer: what Pro gives, its price, and Buy and Restore, both of which go through the
/// entitlement provider. Only the provider decides whether Pro is held.
/// </summary>
public sealed class PaywallWindow
{
    /// <summary>One paywall at a time; Show brings an open one forward.</summary>
    private static PaywallWindow? _current;

    private readonly IProEntitlementProvider _provider;
    private readonly Window _window;
    private readonly Button _buy;
    private readonly Button _restore;
    private readonly TextBlock _status;

    private PaywallWindow(IProEntitlementProvider provider)
    {
        EditorTheme.RefreshSystemTheme();
        _provider = provider;
        // If the app resources have no such style, the cast gives null and the button keeps its
        // default style.
        _buy = new Button { Content = L10n.T("settings.pro.upgrade"), Style = Application.Current.Resources["AccentButtonStyle"] as Style };
        _restore = new Button { Content = L10n.T("settings.pro.restore") };
        _status = new TextBlock { FontSize = 12, TextWrapping = TextWrapping.Wrap, Foreground = EditorTheme.Brush(EditorTheme.SecondaryText) };
        _buy.Click += async (_, _) => await PurchaseAsync();
        _restore.Click += async (_, _) => await RestoreHereAsync();

        var content = new StackPanel { Spacing = 12, Padding = new Thickness(28), VerticalAlignment = VerticalAlignment.Center };
        content.Children.Add(new TextBlock
        {
            Text = L10n.T("settings.pro.section"),
            FontSize = 22,
            FontWeight = FontWeights.SemiBold,
            Foreground = EditorTheme.Brush(EditorTheme.TextPrimary),
        });
        content.Children.Add(SettingsRows.Card(
            SettingsRows.Row(L10n.T("settings.pro.retention"), null, Value(L10n.T("settings.pro.days", ShareRetentionPolicy.ProMaximumDays))),
            SettingsRows.Row(L10n.T("settings.pro.uploads"), null, Value(L10n.T("settings.pro.megabytes", ShareUploadLimits.ProMaximumMB)))));
        content.Children.Add(new TextBlock
        {
            Text = ProPricing.PriceLine(provider.DisplayPrice),
            FontSize = 16,
            FontWeight = FontWeights.SemiBold,
            Foreground = EditorTheme.Brush(EditorTheme.TextPrimary),
        });
        content.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { _buy, _restore } });
        content.Children.Add(_status);
        content.Children.Add(new TextBlock
        {
            Text = L10n.T("settings.pro.cancelAnytime"),
            FontSize = 11,
            TextWrapping = TextWrapping.Wrap,
            Foreground = EditorTheme.Brush(EditorTheme.SecondaryText),
        });

        var root = new Grid { Background = EditorTheme.Brush(EditorTheme.ContentBackground), Children = { content } };
        _window = new Window { Content = root, Title = L10n.T("settings.pro.section") };
        // Only the title bar follows a theme flip; the content keeps the colours chosen at build
        // time.
        EditorTheme.WatchTheme(root, () => EditorTheme.UpdateTitleBar(_window));
        EditorTheme.ConfigureWindow(_window, 420, 440, resizable: false);
        _window.Closed += (_, _) =>
        {
            // The check keeps a late Closed event from an older window from clearing a newer
            // instance.
            if (ReferenceEquals(_current, this)) _current = null;
        };
        _window.Activate();
    }

    public static void Show(IProEntitlementProvider provider)
    {
        ArgumentNullException.ThrowIfNull(provider);
        if (_current is not null)
        {
            _current._window.Activate();
            return;
        }
        _current = new PaywallWindow(provider);
    }

    /// <summary>Looks for an earlier purchase and tells the user whether Pro was found.</summary>
    public static async Task RestoreAsync(IProEntitlementProvider provider)
    {
        ArgumentNullException.ThrowIfNull(provider);
        // Call on the UI thread, because Hud.Show must run there.
        var found = await RestoreFoundAsync(provider);
        Hud.Show(L10n.T(found ? "paywall.restored" : "paywall.notFound"), found ? HudTone.Success : HudTone.Failure);
    }

    private async Task PurchaseAsync()
    {
        // Both buttons stay disabled while the provider works, so a second click cannot start
        // another purchase or restore.
        SetBusy(true);
        ProEntitlement result;
        try
        {
            result = await _provider.PurchaseAsync();
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            AppLog.Write("purchase", exception);
            result = ProEntitlement.Free("failed");
        }
        SetBusy(false);
        // Pro counts only if the entitlement is active at this moment, whatever the provider
        // returned.
        if (result.IsActiveAt(DateTimeOffset.UtcNow))
        {
            Hud.Show(L10n.T("paywall.purchased"), HudTone.Success);
            // Closing raises Closed, which clears _current, so a later Show opens a new paywall.
            _window.Close();
            return;
        }
        // A cancelled purchase is the user's own choice and needs no message.
        _status.Text = result.UnavailableReason == "cancelled" ? string.Empty : L10n.T("paywall.failed");
    }

    private async Task RestoreHereAsync()
    {
        SetBusy(true);
        var found = await RestoreFoundAsync(_provider);
        SetBusy(false);
        if (found)
        {
            Hud.Show(L10n.T("paywall.restored"), HudTone.Success);
            _window.Close();
            return;
        }
        _status.Text = L10n.T("paywall.notFound");
    }

    /// <summary>
    /// A thrown error gives false, so a failed restore looks to the user like no purchase found.
    /// </summary>
    private static async Task<bool> RestoreFoundAsync(IProEntitlementProvider provider)
    {
        try
        {
            return (await provider.RestoreAsync()).IsActiveAt(DateTimeOffset.UtcNow);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            AppLog.Write("restore", exception);
            return false;
        }
    }

    private void SetBusy(bool busy)
    {
        _buy.IsEnabled = !busy;
        _restore.IsEnabled = !busy;
    }

    private static TextBlock Value(string text) => new()
    {
        Text = text,
        FontSize = 12,
        Foreground = EditorTheme.Brush(EditorTheme.SecondaryText),
    };
}
