/*
 * Builds the tray menu as a flat list in a fixed order: the capture commands and display submenu,
 * copy-last, shares and settings, an optional welcome item, the purchase commands, a
 * support-and-legal submenu, then about and quit. The shared separator sits between groups. Each
 * label goes through translate, and each command label also goes through the optional accelerators
 * callback.
 */
namespace Talvivex.Platform;

/// <summary>
/// Pure construction of the about-to-show tray menu contents. The
/// Windows tray wrapper supplies the translation, accelerators and
/// display snapshot it already owns, then renders the returned
/// structure into a concrete Forms context menu.
/// </summary>
public static class TrayMenuBuilder
{
    public static IReadOnlyList<TrayMenuEntry> Build(
        IReadOnlyList<TrayDisplayEntry> displays,
        bool hasLastScreenshot,
        Func<string, string> translate,
        Func<TrayMenuId, string?>? accelerators = null,
        bool isPro = false,
        bool showWelcome = false)
    {
        // accelerators may be null; labels then carry no shortcut text.
        ArgumentNullException.ThrowIfNull(displays);
        ArgumentNullException.ThrowIfNull(translate);

        // Copy-last is built directly rather than through Command so that its enabled flag follows
        // hasLastScreenshot. Without a screenshot, the entry is disabled.
        var entries = new List<TrayMenuEntry>
        {
            Command(TrayMenuId.CaptureRegion, "menu.captureScreenshot", translate, accelerators),
            Command(TrayMenuId.CaptureWindow, "menu.captureWindow", translate, accelerators),
            Command(TrayMenuId.CaptureScreen, "menu.captureScreen", translate, accelerators),
            DisplaySubmenu(displays, translate),
            TrayMenuEntry.Separator,
            new TrayMenuEntry(
                TrayMenuItemKind.Command,
                TrayMenuId.CopyLastScreenshot,
                WithAccelerator(
                    translate("menu.copyLast"),
                    TrayMenuId.CopyLastScreenshot,
                    accelerators),
                hasLastScreenshot),
            TrayMenuEntry.Separator,
            Command(TrayMenuId.OpenShares, "menu.shares", translate, accelerators),
            Command(TrayMenuId.OpenSettings, "menu.settings", translate, accelerators),
        };

        // The welcome item goes after settings and before the purchase separator, only when
        // showWelcome is true.
        if (showWelcome)
            entries.Add(Command(TrayMenuId.Welcome, "menu.welcome", translate, accelerators));
        entries.Add(TrayMenuEntry.Separator);
        // For Pro users the upgrade entry keeps its id but switches to the active label and is
        // disabled; for example, isPro true gives key menu.proActive with Enabled false.
        entries.Add(Command(
            TrayMenuId.UpgradeToPro,
            isPro ? "menu.proActive" : "menu.upgradeToPro",
            translate,
            accelerators,
            enabled: !isPro));
        // Restore purchases is added whatever the value of isPro.
        entries.Add(Command(
            TrayMenuId.RestorePurchases,
            "menu.restorePurchases",
            translate,
            accelerators));

        entries.Add(TrayMenuEntry.Separator);
        entries.Add(SupportAndLegalSubmenu(translate, accelerators));

        entries.Add(TrayMenuEntry.Separator);
        entries.Add(Command(TrayMenuId.OpenAbout, "menu.about", translate, accelerators));
        entries.Add(Command(TrayMenuId.Quit, "menu.quit", translate, accelerators));
        return entries;
    }

    /// <summary>
    /// Children run support and feedback, then a separator, then the three legal documents. The
    /// submenu's own label gets no accelerator.
    /// </summary>
    private static TrayMenuEntry SupportAndLegalSubmenu(
        Func<string, string> translate,
        Func<TrayMenuId, string?>? accelerators)
    {
        var children = new List<TrayMenuEntry>
        {
            Command(TrayMenuId.OpenSupport, "menu.support", translate, accelerators),
            Command(TrayMenuId.OpenFeedback, "menu.feedback", translate, accelerators),
            TrayMenuEntry.Separator,
            Command(TrayMenuId.OpenPrivacyPolicy, "menu.privacy", translate, accelerators),
            Command(TrayMenuId.OpenTermsOfService, "menu.terms", translate, accelerators),
            Command(
                TrayMenuId.OpenEndUserLicenseAgreement,
                "menu.eula",
                translate,
                accelerators),
        };

        return new TrayMenuEntry(
            TrayMenuItemKind.Submenu,
            TrayMenuId.SupportAndLegal,
            translate("menu.supportAndLegal"),
            Children: children);
    }

    private static TrayMenuEntry Command(
        TrayMenuId id,
        string key,
        Func<string, string> translate,
        Func<TrayMenuId, string?>? accelerators,
        bool enabled = true) => new(
            TrayMenuItemKind.Command,
            id,
            WithAccelerator(translate(key), id, accelerators),
            enabled);

    /// <summary>
    /// A shortcut is appended after a tab; for example, label "Capture window" with shortcut
    /// Ctrl+Shift+W becomes the label, a tab character, then Ctrl+Shift+W. A null or empty shortcut
    /// leaves the label unchanged.
    /// </summary>
    private static string WithAccelerator(
        string label,
        TrayMenuId id,
        Func<TrayMenuId, string?>? accelerators)
    {
        var shortcut = accelerators?.Invoke(id);
        return string.IsNullOrEmpty(shortcut) ? label : $"{label}\t{shortcut}";
    }

    /// <summary>
    /// Each display gets id DisplayBase plus its list position, not its Index property, so the
    /// third display gets DisplayBase + 2. Display labels are not translated, and an empty list
    /// yields an empty submenu.
    /// </summary>
    private static TrayMenuEntry DisplaySubmenu(
        IReadOnlyList<TrayDisplayEntry> displays,
        Func<string, string> translate)
    {
        var children = new List<TrayMenuEntry>(displays.Count);
        for (var index = 0; index < displays.Count; index++)
        {
            var display = displays[index];
            children.Add(new TrayMenuEntry(
                TrayMenuItemKind.Command,
                TrayMenuId.DisplayBase + index,
                display.Label));
        }

        return new TrayMenuEntry(
            TrayMenuItemKind.Submenu,
            TrayMenuId.CaptureDisplay,
            translate("menu.captureDisplay"),
            Children: children);
    }
}
