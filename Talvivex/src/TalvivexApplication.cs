/*
 * Starts the WinUI application in one of two modes chosen from the command line: host mode, which
 * builds a hidden lifetime window and an AppHost, or demo mode, which shows one screen with sample
 * content. Both modes install a dispatcher-backed synchronization context, create the application
 * instance inside the Start callback, and defer their work through AfterStartup so the XAML
 * control resources are merged before any window appears. Shutdown stores the exit code, disposes
 * the host and exits the app. Launch returns that stored code in host mode, but always returns 0
 * in demo mode.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Talvivex.Capture;
using Talvivex.Diagnostics;
using Talvivex.Editor;
using Talvivex.Imaging;
using Talvivex.Onboarding;
using Talvivex.Platform;
using Talvivex.Settings;
using Talvivex.Storage;
using Talvivex.Utilities;
using Windows.Graphics;
using WinRT.Interop;

namespace Talvivex;

public sealed partial class TalvivexApplication : Application
{
    /// <summary>
    /// Written by Shutdown and returned by Launch only in host mode.
    /// </summary>
    static int _exitCode;
    static AppHost? _host;
    /// <summary>
    /// Holds a reference to each demo overlay window for as long as the application runs.
    /// </summary>
    static readonly List<OverlayWindow> _demoWindows = [];

    public TalvivexApplication()
    {
        InitializeComponent();
    }

    /// <summary>Runs the WinUI main loop, either for the host or for a demo screen.</summary>
    public static int Launch(string[] args)
    {
        // The argument after "--demo" picks the screen, for example "settings:capture". If nothing
        // follows, the target is "editor", which reaches ShowDemo's default branch.
        var demo = Array.IndexOf(args, "--demo");
        if (demo >= 0)
        {
            var target = demo + 1 < args.Length ? args[demo + 1] : "editor";
            Start(_ =>
            {
                // Set inside the Start callback, on the UI thread, so that awaited continuations
                // resume through that thread's dispatcher queue.
                SynchronizationContext.SetSynchronizationContext(
                    new DispatcherQueueSynchronizationContext(DispatcherQueue.GetForCurrentThread()));
                CurrentApp = new TalvivexApplication();
                CurrentApp.RunDemo(target);
            });
            return 0;
        }
        Start(_ =>
        {
            SynchronizationContext.SetSynchronizationContext(
                new DispatcherQueueSynchronizationContext(DispatcherQueue.GetForCurrentThread()));
            CurrentApp = new TalvivexApplication();
            CurrentApp.StartHost();
        });
        return _exitCode;
    }

    static TalvivexApplication? CurrentApp { get; set; }

    void StartHost()
    {
        AfterStartup(() =>
        {
            // Attached inside the deferred action, so exceptions thrown earlier in startup are
            // logged only by AfterStartup's catch.
            UnhandledException += (_, args) => Log("unhandled", args.Exception);
            CreateLifetimeWindow();
            _host = new AppHost();
            WorkingSetTrim.Schedule(TimeSpan.FromSeconds(30));
        });
    }

    Window? _lifetimeWindow;

    /// <summary>A hidden, offscreen window that is left out of the task switchers.</summary>
    void CreateLifetimeWindow()
    {
        _lifetimeWindow = new Window { Title = "Talvivex" };
        var appWindow = AppWindow.GetFromWindowId(
            Microsoft.UI.Win32Interop.GetWindowIdFromWindow(WindowNative.GetWindowHandle(_lifetimeWindow)));
        appWindow.IsShownInSwitchers = false;
        // A 1×1 size at -32000,-32000 keeps the window off every screen, and it is not activated
        // here.
        appWindow.MoveAndResize(new RectInt32(-32000, -32000, 1, 1));
    }

    void RunDemo(string target)
    {
        var settings = AppSettings.Shared;
        // The closure reads AppLanguage on each call, so later changes to the setting are picked
        // up.
        L10n.LanguageProvider = () => settings.AppLanguage;
        UnhandledException += (_, args) => Log($"unhandled {target}", args.Exception);
        AfterStartup(() =>
        {
            try
            {
                ShowDemo(target, settings);
            }
            catch (Exception exception)
            {
                Log($"sync {target}", exception);
                throw;
            }
        });
    }

    /// <summary>
    /// Queues the action on the current thread's dispatcher, so it runs once the main loop starts.
    /// Failures are logged with the stage "startup" and then rethrown.
    /// </summary>
    void AfterStartup(Action action)
    {
        DispatcherQueue.GetForCurrentThread().TryEnqueue(() =>
        {
            try
            {
                EnsureResources();
                action();
            }
            catch (Exception exception)
            {
                Log("startup", exception);
                throw;
            }
        });
    }

    bool _resourcesReady;

    void EnsureResources()
    {
        if (_resourcesReady)
            return;
        // The flag is set before the merge, so resources are merged at most once, even when the
        // merge throws.
        _resourcesReady = true;
        Resources.MergedDictionaries.Add(new XamlControlsResources());
        Resources["SymbolThemeFontFamily"] = IconFont.Symbol;
        if (IconFont.IsFallback)
            AppLog.Write($"icon font {IconFont.Name}");
    }

    static void Log(string stage, Exception exception) => AppLog.Write(stage, exception);

    static void ShowDemo(string target, AppSettings settings)
    {
        EditorTheme.UseDarkTheme();
        // Splits at the first colon only, so "onboarding:a:b" yields "onboarding" and "a:b".
        var parts = target.Split(':', 2);
        switch (parts[0])
        {
            case "settings":
                // With no page the value is "general". Its height comes from SettingsHeight: for
                // example, "capture" gives 520, and an unknown page gives 460.
                SettingsWindow.Show(settings, parts.Length > 1 ? parts[1] : "general",
                    SettingsHeight(parts.Length > 1 ? parts[1] : "general"));
                break;
            case "paywall":
                PaywallWindow.Show(ShareCoordinator.Pro);
                break;
            case "shares":
                SeedDemoShares();
                SharesWindow.Show(settings, 520);
                break;
            case "about":
                AboutWindow.Show(settings);
                break;
            case "onboarding":
                OnboardingWindow.ShowDemo(settings, parts.Length > 1 ? parts[1] : "welcome");
                break;
            default:
                ShowEditorDemo();
                break;
        }
    }

    static int SettingsHeight(string page) => page switch
    {
        "general" => 420,
        "capture" => 520,
        "sharing" => 400,
        "saving" => 420,
        "annotation" => 420,
        _ => 460
    };

    static void SeedDemoShares()
    {
        // Each of the four fixed entries is 0 to 6 days old. Its size, zoom and pan values feed
        // Thumbnail, which renders a different crop of the same test pattern.
        ShareCoordinator.UseTemporaryHistory();
        (string id, string url, int daysOld, int width, int height, double zoom, double panX, double panY)[] shares =
        [
            ("K7d2Qm1x", "https://share.example/s/K7d2Qm1x", 0, 1600, 1000, 1, 0, 0),
            ("Vt9bR4pz", "https://share.example/s/Vt9bR4pz", 1, 1600, 1000, 2.4, 0.3, 0.2),
            ("Lm3wXs6t", "https://share.example/s/Lm3wXs6t", 3, 1600, 1000, 2.4, 0.12, 0.62),
            ("Za8hNc5v", "https://share.example/s/Za8hNc5v", 6, 1600, 1000, 2, 0.02, 0.15)
        ];
        var items = new List<(string id, string url, int daysOld, byte[] thumbnail)>();
        foreach (var (id, url, daysOld, width, height, zoom, panX, panY) in shares)
            items.Add((id, url, daysOld, Thumbnail(width, height, zoom, panX, panY)));
        ShareCoordinator.SeedHistory(items);
    }

    static byte[] Thumbnail(int width, int height, double zoom, double panX, double panY)
    {
        using var sample = TestPatterns.Sample(width, height, zoom, panX, panY);
        // 1600×1000 scaled to 432×270 keeps the 1.6 aspect ratio. Both bitmaps are disposed once
        // the PNG bytes are produced.
        using var thumbnail = sample.Resized(432, 270, highQuality: true);
        return ImageEncoding.PngData(thumbnail);
    }

    static void ShowEditorDemo()
    {
        var display = Displays.Primary();
        // The view gets a clone because this frame is disposed when the method returns.
        using var frozen = TestPatterns.Sample(display.PixelWidth, display.PixelHeight, 1, 0, 0);
        // The selection starts at 15.5% and 10% of the display bounds and spans 83% in each
        // direction, so it ends at 98.5% of the width and 93% of the height.
        var view = new SelectionOverlayView(display, CaptureEngineFactory.Create())
        {
            FrozenFrame = frozen.Clone(),
            PresetSelection = new RectangleF(display.Bounds.Width * 0.155f, display.Bounds.Height * 0.1f,
                display.Bounds.Width * 0.83f, display.Bounds.Height * 0.83f),
            DemoContent = true
        };
        view.Cancelled += ShutdownDemo;
        view.CopyRequested += () =>
        {
            DemoCopy(view);
            ShutdownDemo();
        };
        // The demo shuts down only after the save has finished or its failure has been logged.
        view.SaveRequested += async () =>
        {
            await DemoSave(view);
            ShutdownDemo();
        };
        // In the demo, sharing copies the selection to the clipboard instead.
        view.ShareRequested += () =>
        {
            DemoCopy(view);
            ShutdownDemo();
        };
        var window = new OverlayWindow(display, view, OverlayWindowRole.Region, () => view.CursorHandle);
        _demoWindows.Add(window);
        window.Show();
    }

    static void DemoCopy(SelectionOverlayView view)
    {
        using var image = view.RenderedSelection();
        // With no rendered selection, nothing is copied, but the caller still shuts the demo down.
        if (image is null)
            return;
        try
        {
            ClipboardWriter.CopyImage(image);
        }
        catch (Exception exception)
        {
            AppLog.Write("copy", exception);
        }
    }

    static async Task DemoSave(SelectionOverlayView view)
    {
        using var image = view.RenderedSelection();
        if (image is null)
            return;
        var settings = AppSettings.Shared;
        // The folder and format come from the shared settings. Save errors are logged and
        // swallowed, so shutdown still follows.
        var store = new ScreenshotStore(settings.ResolvedSaveDirectory, settings.SaveFormat);
        try
        {
            await store.SaveAsync(image);
        }
        catch (Exception exception)
        {
            AppLog.Write("save", exception);
        }
    }

    static void ShutdownDemo() => Shutdown(0);

    /// <summary>Quit.</summary>
    public static void Shutdown(int exitCode = 0)
    {
        // Stored before Exit so that Launch can return it once the main loop ends.
        _exitCode = exitCode;
        DisposeHost();
        CurrentApp?.Exit();
    }

    static void DisposeHost()
    {
        // The field is cleared before Dispose, so a nested or repeated Shutdown finds null and
        // does not dispose the host again.
        var host = _host;
        _host = null;
        host?.Dispose();
    }
}
