using Talvivex.Core;
using Talvivex.Platform;

namespace Talvivex.Tray;

/// <summary>
/// The wiring a tray implementation owes its <see cref="TrayController"/>: every capture, navigation,
/// and external action the menu can trigger, plus the read-only callbacks it polls when the menu opens.
/// </summary>
public sealed record TrayControllerCallbacks
{
    /// <summary>Interactive region capture.</summary>
    public required Action CaptureRegion { get; init; }
    /// <summary>
    /// Whole-window capture, kept separate from region capture so the menu can offer each as its
    /// own item.
    /// </summary>
    public required Action CaptureWindow { get; init; }
    /// <summary>
    /// Full-screen capture; the per-display variant below takes an index instead.
    /// </summary>
    public required Action CaptureScreen { get; init; }
    /// <summary>Captures the display at the given monitor-enumeration index.</summary>
    public required Action<int> CaptureDisplay { get; init; }
    /// <summary>Copies the last successful capture back to the clipboard.</summary>
    public required Action CopyLastScreenshot { get; init; }

    /// <summary>
    /// Navigation actions run on the menu's own thread; the controller only invokes them and keeps
    /// no state of its own about them.
    /// </summary>
    public required Action OpenSettings { get; init; }
    public required Action OpenShares { get; init; }

    /// <summary>Initiates the Pro purchase flow.</summary>
    public required Action UpgradeToPro { get; init; }
    /// <summary>Re-checks ownership without a new purchase.</summary>
    public required Action RestorePurchases { get; init; }

    /// <summary>
    /// Legal and support pages are plain actions, so the tray decides whether each opens a browser,
    /// a window or nothing.
    /// </summary>
    public required Action OpenPrivacyPolicy { get; init; }
    public required Action OpenTermsOfService { get; init; }
    public required Action OpenEndUserLicenseAgreement { get; init; }
    public required Action OpenSupport { get; init; }
    public required Action OpenFeedback { get; init; }
    /// <summary>
    /// About and onboarding sit beside the legal pages but reopen in-app surfaces rather than
    /// external ones.
    /// </summary>
    public required Action ShowAbout { get; init; }
    /// <summary>Reopens onboarding.</summary>
    public required Action OpenOnboarding { get; init; }
    /// <summary>Whether the welcome dialog should show right now.</summary>
    public required Func<bool> ShowWelcome { get; init; }
    /// <summary>Fully exits the host process — the caller owns what that means.</summary>
    public required Action Quit { get; init; }

    /// <summary>The display list embedded under Capture Display, one row per resolved display.</summary>
    public required Func<IReadOnlyList<TrayDisplayEntry>> Displays { get; init; }
    /// <summary>Whether a last successful capture is available.</summary>
    public required Func<bool> HasLastScreenshot { get; init; }
    /// <summary>Whether Pro is currently owned.</summary>
    public required Func<bool> IsPro { get; init; }

    /// <summary>Optional display accelerator string for each menu item.</summary>
    public Func<TrayMenuId, string?>? Accelerators { get; init; }
}
