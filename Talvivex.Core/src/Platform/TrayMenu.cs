namespace Talvivex.Platform;

/// <summary>
/// Stable ids the shell dispatches on for tray menu picks. Well-known
/// actions are constants; one <see cref="DisplayBase"/>-relative display
/// capture slot per attached display is reserved above the action range.
/// </summary>
public enum TrayMenuId
{
    None = 0,
    CaptureRegion = 1001,
    CaptureWindow = 1002,
    CaptureScreen = 1003,
    CaptureDisplay = 1004,
    CopyLastScreenshot = 1005,
    OpenShares = 1006,
    OpenSettings = 1007,
    OpenPrivacyPolicy = 1008,
    OpenTermsOfService = 1009,
    OpenEndUserLicenseAgreement = 1010,
    OpenSupport = 1011,
    OpenAbout = 1012,
    Quit = 1013,
    UpgradeToPro = 1014,
    RestorePurchases = 1015,
    OpenFeedback = 1016,
    Welcome = 1017,
    SupportAndLegal = 1018,
    /// <summary>
    /// The menu id for display n is DisplayBase + n, so display 0 is 1100. Ids from 1100 up are
    /// reserved for displays.
    /// </summary>
    DisplayBase = 1100,
}

public enum TrayMenuItemKind
{
    Separator,
    Command,
    Submenu
}

/// <summary>
/// Localisation keys for the tray menu labels.
/// </summary>
public static class TrayMenuKeys
{
    /// <summary>
    /// Values are lookup keys into localisation resources; renaming one breaks its translations.
    /// </summary>
    public const string CaptureScreenshot = "menu.captureScreenshot";
    public const string CaptureWindow = "menu.captureWindow";
    public const string CaptureScreen = "menu.captureScreen";
    public const string CaptureDisplay = "menu.captureDisplay";
    public const string CopyLast = "menu.copyLast";
    public const string Shares = "menu.shares";
    public const string Settings = "menu.settings";
    public const string Privacy = "menu.privacy";
    public const string Terms = "menu.terms";
    public const string Eula = "menu.eula";
    public const string Support = "menu.support";
    public const string Feedback = "menu.feedback";
    public const string SupportAndLegal = "menu.supportAndLegal";
    public const string About = "menu.about";
    public const string Quit = "menu.quit";
    public const string Welcome = "menu.welcome";
    public const string UpgradeToPro = "menu.upgradeToPro";
    public const string ProActive = "menu.proActive";
    public const string RestorePurchases = "menu.restorePurchases";
}
