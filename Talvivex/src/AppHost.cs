using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml.Controls;
using Talvivex.Capture;
using Talvivex.Editor;
using Talvivex.Diagnostics;
using Talvivex.HotKeys;
using Talvivex.Onboarding;
using Talvivex.Platform;
using Talvivex.Pro;
using Talvivex.Settings;
using Talvivex.Sharing;
using Talvivex.Tray;
using Talvivex.Utilities;
using Talvivex.Telemetry;

namespace Talvivex;

/// <summary>
/// Composition root: owns the tray icon, capture coordinator, global
/// hotkeys, and telemetry, and wires settings changes back into the live app.
/// </summary>
public sealed class AppHost : IDisposable
{
    private readonly AppSettings _settings;
    private readonly TrayController _tray;
    private readonly CaptureCoordinator _coordinator;
    private readonly CrashReporter _crashReporter;
    private readonly AnalyticsClient _analytics;
    private readonly MicrosoftStoreProEntitlementProvider _pro;
    private readonly EventHandler _proChanged;
    /// <summary>Briefly shows the tray icon at launch when
    /// ShowTrayIcon is off.</summary>
    private static readonly TimeSpan LaunchPreviewDuration = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Hotkey id reserved for the onboarding shortcut probe in
    /// <see cref="IsShortcutAvailable"/>, kept apart from the capture slots.
    /// </summary>
    private const uint OnboardingProbeSlot = 99;

    /// <summary>
    /// Maps each capture slot to the last shortcut that was warned about, so a repeated re-apply
    /// with the same failing shortcut stays quiet.
    /// </summary>
    private readonly Dictionary<uint, KeyboardShortcut> _failedShortcuts = new();
    private DispatcherQueueTimer? _launchHideTimer;
    private DispatcherQueueTimer? _onboardingTimer;
    private DispatcherQueueTimer? _captureDelayTimer;
    private readonly EventHandler _settingsChanged;
    private readonly EventHandler _sessionEnded;
    private bool _disposed;

    /// <summary>Delay before the welcome screen appears.</summary>
    private static readonly TimeSpan OnboardingDelay = TimeSpan.FromMilliseconds(500);
    /// <summary>Delay between the shortcut demo starting and the region capture.</summary>
    private static readonly TimeSpan ShortcutDemoDelay = TimeSpan.FromMilliseconds(150);
    /// <summary>Collision fallbacks for the capture shortcut in the welcome screen.</summary>
    private static readonly KeyboardShortcut[] AlternateShortcuts =
    {
        new(0x38, ShortcutModifiers.Alt | ShortcutModifiers.Shift), // 8
        new(0x37, ShortcutModifiers.Alt | ShortcutModifiers.Shift), // 7
        new(0x30, ShortcutModifiers.Alt | ShortcutModifiers.Shift), // 0
        new(0x39, ShortcutModifiers.Control | ShortcutModifiers.Alt), // 9
        new(0x38, ShortcutModifiers.Control | ShortcutModifiers.Alt), // 8
        new(0x39, ShortcutModifiers.Control | ShortcutModifiers.Shift), // 9
    };

    public AppHost()
    {
        _settings = AppSettings.Shared;

        // L10n / ShareStrings resolve strings through delegates rather
        // than hard-coding the app language.
        L10n.LanguageProvider = () => _settings.AppLanguage;
        ShareStrings.Resolver = key => L10n.T(key);

        // The crash reporter is installed first, so failures during the rest of construction are
        // captured. Pending reports upload off the UI thread, and the result is not awaited.
        _crashReporter = new CrashReporter(_settings, new HttpClient(), installationId: () => InstallationIdProvider.Shared.Current);
        _crashReporter.Install();
        CrashReporter.Shared = _crashReporter;
        _ = Task.Run(_crashReporter.UploadPendingReports);

        // Analytics receives the crash reporter so its own failures can be reported.
        // TrackAppStarted is called only after Start.
        _analytics = new AnalyticsClient(
            _settings,
            AppPaths.PendingEventsFile,
            new HttpClient(),
            installationId: () => InstallationIdProvider.Shared.Current,
            crashReporter: _crashReporter);
        AnalyticsClient.Shared = _analytics;
        ShareAnalytics.ShareStarted = () => _analytics.TrackShareStarted();
        ShareAnalytics.ShareLinkCopied = () => _analytics.TrackShareLinkCopied();
        _analytics.Start();
        _analytics.TrackAppStarted();

        _coordinator = new CaptureCoordinator(_settings, CaptureEngineFactory.Create);
        _pro = new MicrosoftStoreProEntitlementProvider(
            () => _settings.ApiBaseUrl,
            () => InstallationIdProvider.Shared.Current);
        ShareCoordinator.Pro = _pro;

        _tray = new TrayController(new TrayControllerCallbacks
        {
            CaptureRegion = () => BeginRegionCapture(),
            CaptureWindow = () => _coordinator.StartCapture(CaptureMode.Window),
            CaptureScreen = () => _coordinator.StartCapture(CaptureMode.Screen),
            CaptureDisplay = index => _coordinator.StartCaptureOn(DisplayIndex(index)),
            CopyLastScreenshot = () => _coordinator.CopyLastScreenshot(),
            OpenSettings = () => SettingsWindow.Show(_settings),
            OpenOnboarding = () => ShowOnboarding(),
            ShowWelcome = () => !OnboardingState.IsCompleted(_settings),
            OpenShares = () => SharesWindow.Show(_settings),
            UpgradeToPro = () => PaywallWindow.Show(_pro),
            RestorePurchases = () => PaywallWindow.RestoreAsync(_pro),
            OpenPrivacyPolicy = () => OpenUrl("https://vendor.example/privacy"),
            OpenTermsOfService = () => OpenUrl("https://vendor.example/terms"),
            OpenEndUserLicenseAgreement = () => OpenUrl("https://vendor.example/eula"),
            OpenSupport = () => OpenUrl("https://vendor.example/support"),
            OpenFeedback = () => OpenUrl("https://vendor.example/feedback"),
            ShowAbout = () => AboutWindow.Show(_settings),
            Quit = QuitApplication,
            Displays = BuildDisplayEntries,
            HasLastScreenshot = () => _coordinator.HasLastScreenshot,
            IsPro = () => _pro.IsPro,
            Accelerators = id => TrayMenuAccelerators.For(id, _settings),
        });

        // Rebuild whenever Pro changes, or the menu freezes on the state
        // it was built in.
        _proChanged = (_, _) => _tray.RebuildMenu();
        _pro.Changed += _proChanged;
        // The result is not awaited. The initial refresh may use a cached entitlement, and the
        // Changed handler rebuilds the menu when it resolves.
        _ = _pro.RefreshAsync(forceRefresh: false);

        _settingsChanged = (_, _) =>
        {
            // Every settings change re-registers all hotkeys and reapplies the tray visibility,
            // whether or not those particular values changed.
            ApplyCaptureShortcuts();
            ApplyTrayVisibility();
            // Refresh the tooltip so it follows the selected interface language.
            _tray.SetTooltip(L10n.T("menu.statusTooltip"));
        };
        _settings.Changed += _settingsChanged;

        _sessionEnded = (_, _) =>
        {
            // SessionEnded can still fire after teardown, so the demo is notified only while the
            // host is live.
            if (!_disposed)
            {
                OnboardingWindow.Current?.ShortcutDemoFinished();
            }
        };
        _coordinator.SessionEnded += _sessionEnded;

        // Shortcuts are registered before onboarding is scheduled. The welcome screen's
        // availability probe then sees the app's own hotkeys as held by this app.
        ApplyCaptureShortcuts();

        StartupController.EnableOnFirstLaunchIfNeeded();
        // atLaunch makes a hidden-icon setting show the icon briefly before it hides, so the user
        // can see where the app lives.
        ApplyTrayVisibility(atLaunch: true);
        _tray.SetTooltip(L10n.T("menu.statusTooltip"));

        // Delayed by a beat so Explorer's tray icon and the taskbar button
        // have been rendered before the window reports where they are.
        ScheduleOnboarding();
    }

    /// <summary>
    /// Shows or hides the tray icon per settings. At launch with the icon
    /// turned off, it is shown for <see cref="LaunchPreviewDuration"/> and
    /// then hidden.
    /// </summary>
    private void ApplyTrayVisibility(bool atLaunch = false)
    {
        if (_settings.ShowTrayIcon)
        {
            // Stopping the timer keeps a pending launch preview from hiding an icon that the user
            // has just turned on.
            _launchHideTimer?.Stop();
            _tray.ApplyVisibility(visible: true);
            return;
        }

        if (!atLaunch)
        {
            // Toggled off while running: hide and cancel any preview timer so
            // it can't hide the icon again later.
            _launchHideTimer?.Stop();
            _tray.ApplyVisibility(visible: false);
            return;
        }

        _tray.ApplyVisibility(visible: true);
        (_launchHideTimer ??= CreateLaunchHideTimer()).Stop();
        _launchHideTimer.Start();
    }

    private DispatcherQueueTimer CreateLaunchHideTimer()
    {
        var timer = DispatcherQueue.GetForCurrentThread().CreateTimer();
        timer.Interval = LaunchPreviewDuration;
        timer.IsRepeating = false;
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            // The setting is checked again at tick time, because the user may have turned the icon
            // on during the preview.
            if (!_settings.ShowTrayIcon)
            {
                _tray.ApplyVisibility(visible: false);
            }
        };
        return timer;
    }

    private void ScheduleOnboarding()
    {
        // Completed onboarding never reopens automatically. The tray's OpenOnboarding item calls
        // ShowOnboarding directly.
        if (OnboardingState.IsCompleted(_settings))
        {
            return;
        }

        (_onboardingTimer ??= CreateOnboardingTimer()).Stop();
        _onboardingTimer.Start();
    }

    private DispatcherQueueTimer CreateOnboardingTimer()
    {
        var timer = DispatcherQueue.GetForCurrentThread().CreateTimer();
        timer.Interval = OnboardingDelay;
        timer.IsRepeating = false;
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            ShowOnboarding();
        };
        return timer;
    }

    private void ShowOnboarding()
    {
        OnboardingWindow.Show(
            settings: _settings,
            // Offers a free alternative when the configured capture shortcut
            // is already taken.
            alternateFor: AlternateShortcutFor,
            menuRefresh: RefreshTrayMenu,
            suppressInitialProStatusRefresh: true);
    }

    /// <summary>
    /// Rebuilds the tray menu in place. A no-op once the host is tearing down.
    /// </summary>
    private void RefreshTrayMenu()
    {
        if (_disposed)
        {
            return;
        }

        _tray.RebuildMenu();
    }

    /// <summary>
    /// Capture entry shared by the tray item and the capture hotkey. While the
    /// welcome screen runs its shortcut demo, the capture is started after a
    /// short delay; otherwise it starts right away.
    /// </summary>
    private void BeginRegionCapture()
    {
        var demo = OnboardingWindow.Current;
        // A null current window and a false return both mean no demo is running, so the capture
        // starts at once.
        if (demo?.BeginShortcutDemo(_settings.CaptureShortcut) != true)
        {
            _coordinator.StartCapture(CaptureMode.Region);
            return;
        }

        DelayCapture();
    }

    /// <summary>
    /// Holds the capture back one beat so <c>BeginShortcutDemo</c> can paint
    /// before capture's synchronous dispatcher work starts.
    /// </summary>
    private void DelayCapture()
    {
        var queue = DispatcherQueue.GetForCurrentThread();
        // Without a dispatcher queue on this thread the capture is dropped rather than started
        // without the delay.
        if (queue is null)
        {
            return;
        }

        // Cancel an earlier pending capture rather than stacking two.
        (_captureDelayTimer ??= CreateCaptureDelayTimer(queue)).Stop();
        _captureDelayTimer.Start();
    }

    private DispatcherQueueTimer CreateCaptureDelayTimer(DispatcherQueue queue)
    {
        var timer = queue.CreateTimer();
        timer.Interval = ShortcutDemoDelay;
        timer.IsRepeating = false;
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            // The guard keeps a capture failure from escaping the timer tick onto the dispatcher.
            ExceptionGuard.Run(() => _coordinator.StartCapture(CaptureMode.Region));
        };
        return timer;
    }

    /// <summary>
    /// An <see cref="AlternateShortcuts"/> entry that is available right now,
    /// or <c>null</c> when the offered shortcut is free or nothing on the list
    /// is.
    /// </summary>
    private KeyboardShortcut? AlternateShortcutFor(KeyboardShortcut shortcut)
    {
        // Returning null for a free shortcut tells the caller to keep the configured one.
        if (IsShortcutAvailable(shortcut))
        {
            return null;
        }

        foreach (var candidate in AlternateShortcuts)
        {
            // The offered shortcut is skipped, because it is already known to be taken.
            if (candidate != shortcut && IsShortcutAvailable(candidate))
            {
                return candidate;
            }
        }

        return null;
    }

    /// <summary>
    /// Whether <paramref name="shortcut"/> can be registered right now, checked
    /// by briefly registering it in the probe slot.
    /// </summary>
    private bool IsShortcutAvailable(KeyboardShortcut shortcut)
    {
        // Already held by one of our own capture kinds counts as available.
        if (CaptureShortcutKinds.All.Any(kind =>
                CaptureShortcutKinds.ShortcutIn(kind, _settings) == shortcut
                && _tray.HotKeys.IsRegistered(CaptureShortcutKinds.Slot(kind))))
        {
            return true;
        }

        // The slot is cleared first, so a leftover probe registration cannot make Register fail
        // and report a free shortcut as taken.
        _tray.HotKeys.Unregister(OnboardingProbeSlot);
        var free = _tray.HotKeys.Register(
            shortcut,
            OnboardingProbeSlot,
            () => { });
        // The probe is released at once, so the shortcut stays free for the real capture slot.
        _tray.HotKeys.Unregister(OnboardingProbeSlot);
        return free;
    }

    /// <summary>Screens to list in the tray.</summary>
    private static IReadOnlyList<TrayDisplayEntry> BuildDisplayEntries()
    {
        var all = Displays.All();
        var entries = new List<TrayDisplayEntry>(all.Count);
        for (var i = 0; i < all.Count; i++)
        {
            // The entries are numbered from 1 for display, while DisplayIndex takes a 0-based
            // index in the same order.
            entries.Add(new TrayDisplayEntry(i + 1, all[i].IsPrimary, null));
        }
        return entries;
    }

    /// <summary>The <paramref name="index"/>th screen in the same order the tray listed them.</summary>
    private static DisplayInfo DisplayIndex(int index)
    {
        var all = Displays.All();
        // An out-of-range index, such as one left over after a monitor was unplugged, falls back
        // to the primary screen.
        return index >= 0 && index < all.Count ? all[index] : Displays.Primary();
    }

    private Action DispatcherFor(CaptureShortcutKind kind) => kind switch
    {
        CaptureShortcutKind.Region => () => BeginRegionCapture(),
        CaptureShortcutKind.Window => () => _coordinator.StartCapture(CaptureMode.Window),
        CaptureShortcutKind.Screen => () => _coordinator.StartCapture(CaptureMode.Screen),
        _ => () => _coordinator.StartCapture(CaptureMode.Region),
    };

    private void ApplyCaptureShortcuts()
    {
        // All hotkeys are cleared first. Because every kind is then re-registered from the current
        // settings, a removed or changed shortcut never lingers.
        _tray.HotKeys.UnregisterAll();
        foreach (var kind in CaptureShortcutKinds.All)
        {
            var shortcut = CaptureShortcutKinds.ShortcutIn(kind, _settings);
            // Both members of a clashing pair are left unregistered, so neither kind silently
            // wins.
            if (Conflicts(kind, shortcut))
            {
                // A shortcut shared with another capture kind stays unregistered.
                ReportShortcutFailure(kind, shortcut);
                continue;
            }

            if (_tray.HotKeys.Register(shortcut, CaptureShortcutKinds.Slot(kind), DispatcherFor(kind), out var error))
            {
                // On success the slot's warning record is cleared, so a later failure of the same
                // shortcut warns again.
                _failedShortcuts.Remove(CaptureShortcutKinds.Slot(kind));
            }
            else
            {
                ReportShortcutFailure(kind, shortcut, error);
            }
        }
    }

    /// <summary>
    /// Whether another capture kind is set to the same shortcut.
    /// </summary>
    private bool Conflicts(CaptureShortcutKind kind, KeyboardShortcut shortcut)
        => CaptureShortcutKinds.All.Any(
            other => other != kind && CaptureShortcutKinds.ShortcutIn(other, _settings) == shortcut);

    /// <summary>
    /// Logs a shortcut that could not be registered on every re-apply, and
    /// warns once per distinct shortcut per slot, unless onboarding is
    /// explaining the shortcut.
    /// </summary>
    private void ReportShortcutFailure(CaptureShortcutKind kind, KeyboardShortcut shortcut, int? error = null)
    {
        AppLog.Write(error is null
            ? $"hotkey {kind} {shortcut.DisplayString} not registered (conflict)"
            : $"hotkey {kind} {shortcut.DisplayString} not registered (error {error})");

        // The failure is logged every time, but the warning dialog is shown only for a new
        // shortcut in this slot.
        if (_failedShortcuts.TryGetValue(CaptureShortcutKinds.Slot(kind), out var warned)
            && warned == shortcut)
        {
            return;
        }

        // The failure is recorded even when onboarding suppresses the dialog. The same shortcut
        // then stays quiet after onboarding too.
        _failedShortcuts[CaptureShortcutKinds.Slot(kind)] = shortcut;
        if (OnboardingExplainsShortcut())
        {
            return;
        }

        Editor.Alerts.Warning(L10n.T("error.shortcutRegister.title"), L10n.T("error.shortcutRegister.body"));
    }

    /// <summary>
    /// True while onboarding is not completed or the welcome screen is still
    /// open; the warning stays quiet then.
    /// </summary>
    private bool OnboardingExplainsShortcut()
        => !OnboardingState.IsCompleted(_settings) || OnboardingWindow.Current is not null;

    private static void OpenUrl(string url)
    {
        NativeMethods.ShellExecute(nint.Zero, "open", url, string.Empty, string.Empty, NativeMethods.SW_SHOWNORMAL);
    }

    /// <summary>
    /// Leaves the message loop so <c>TalvivexApplication.Launch</c> returns and
    /// the process exits. Dispatched rather than called inline because the
    /// tray menu drives this.
    /// </summary>
    private static void QuitApplication()
    {
        var queue = DispatcherQueue.GetForCurrentThread();
        // If there is no queue or the enqueue fails, Shutdown runs inline, so quitting always
        // proceeds.
        if (queue is null || !queue.TryEnqueue(() => TalvivexApplication.Shutdown()))
        {
            TalvivexApplication.Shutdown();
        }
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // The flag is set first, so handlers that are still running, such as SessionEnded and the
        // menu refresh, become no-ops.
        _disposed = true;
        // Events are detached before the tray and coordinator are disposed, so no callback reaches
        // a disposed object.
        _settings.Changed -= _settingsChanged;
        _pro.Changed -= _proChanged;
        _coordinator.SessionEnded -= _sessionEnded;
        _launchHideTimer?.Stop();
        _launchHideTimer = null;
        _onboardingTimer?.Stop();
        _onboardingTimer = null;
        _captureDelayTimer?.Stop();
        _captureDelayTimer = null;
        _tray.HotKeys.UnregisterAll();
        _tray.Dispose();
        _coordinator.Dispose();
        ShareAnalytics.ShareStarted = null;
        ShareAnalytics.ShareLinkCopied = null;
        // A shared static is cleared only if it still points to this instance, so it never clears
        // one that another host has set.
        if (AnalyticsClient.Shared == _analytics)
        {
            AnalyticsClient.Shared = null;
        }
        _analytics.Stop();
        _analytics.Dispose();
        if (CrashReporter.Shared == _crashReporter)
        {
            CrashReporter.Shared = null;
        }
        _crashReporter.Uninstall();
    }
}
