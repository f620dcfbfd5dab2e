using System.Drawing;
using Talvivex.Diagnostics;
using Talvivex.Editor;
using Talvivex.Platform;
using Talvivex.Settings;
using Talvivex.Storage;
using Talvivex.Telemetry;
using Talvivex.Utilities;
using Bitmap = Talvivex.Imaging.Bitmap;

namespace Talvivex.Capture;

/// <summary>
/// Runs a capture from start to end: freezes the displays, opens an overlay with the selection
/// view over each, and finishes with copy, save or share, or a cancel. Keeps the last copied,
/// saved or shared screenshot for the tray's "copy last". Call on the UI thread.
/// </summary>
public sealed class CaptureCoordinator : IDisposable
{
    /// <summary>Long enough for the closed overlays to have painted their last frame before the trim.</summary>
    private static readonly TimeSpan TrimDelay = TimeSpan.FromSeconds(5);

    private readonly AppSettings _settings;
    private readonly Func<ICaptureEngine> _engineFactory;
    private readonly List<(OverlayWindow Window, SelectionOverlayView View, Bitmap Frame)> _overlays = new();
    private CaptureMode _mode;
    private Bitmap? _lastScreenshot;
    private bool _disposed;

    public CaptureCoordinator(AppSettings settings, Func<ICaptureEngine> engineFactory)
    {
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(engineFactory);
        _settings = settings;
        _engineFactory = engineFactory;
    }

    /// <summary>Raised after a capture ends, however it ended.</summary>
    public event EventHandler? SessionEnded;

    public bool HasLastScreenshot => _lastScreenshot is not null;

    /// <summary>
    /// Region and window capture cover every display; screen capture the display under the
    /// pointer, wholly selected. Ignored while a capture is open.
    /// </summary>
    public void StartCapture(CaptureMode mode)
    {
        if (mode != CaptureMode.Screen)
        {
            Open(mode, Displays.All(), wholeDisplay: false);
            return;
        }
        NativeMethods.GetCursorPos(out var pointer);
        var displays = Displays.All();
        var under = displays.FirstOrDefault(display => display.Bounds.Contains(pointer.X, pointer.Y)) ?? Displays.Primary();
        Open(mode, [under], wholeDisplay: true);
    }

    /// <summary>Captures one display, wholly selected; the tray's per-display item.</summary>
    public void StartCaptureOn(DisplayInfo display)
    {
        ArgumentNullException.ThrowIfNull(display);
        Open(CaptureMode.Screen, [display], wholeDisplay: true);
    }

    /// <summary>Puts the last copied, saved or shared screenshot on the clipboard.</summary>
    public void CopyLastScreenshot()
    {
        if (_lastScreenshot is null) return;
        var copied = TryCopy(_lastScreenshot);
        Hud.Show(L10n.T(copied ? "hud.copied" : "error.copy"), copied ? HudTone.Success : HudTone.Failure);
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        End(completed: false);
        _lastScreenshot?.Dispose();
        _lastScreenshot = null;
    }

    private void Open(CaptureMode mode, IReadOnlyList<DisplayInfo> displays, bool wholeDisplay)
    {
        if (_disposed || _overlays.Count > 0) return;
        WorkingSetTrim.Cancel();
        var engine = _engineFactory();
        engine.Prepare();
        // Every display is captured before any overlay shows, so the overlays freeze the screen as
        // it was, not each other.
        var frames = new List<(DisplayInfo Display, Bitmap Frame)>();
        foreach (var display in displays)
        {
            try
            {
                if (engine.CaptureDisplay(display, _settings.IncludeCursor) is { } frame) frames.Add((display, frame));
            }
            catch (Exception exception) when (exception is not OutOfMemoryException)
            {
                AppLog.Write("capture", exception);
            }
        }
        if (frames.Count == 0)
        {
            Hud.Show(L10n.T("error.capture"), HudTone.Failure);
            // No overlay opened, so End has nothing to close; the host still hears the capture is over.
            SessionEnded?.Invoke(this, EventArgs.Empty);
            return;
        }

        _mode = mode;
        AnalyticsClient.Shared?.TrackCaptureStarted(ModeName(mode));
        var candidates = mode == CaptureMode.Window ? WindowDetector.Candidates(NativeProcess.CurrentId) : [];
        foreach (var (display, frame) in frames)
        {
            var view = new SelectionOverlayView(display, engine)
            {
                FrozenFrame = frame,
                IsWindowMode = mode == CaptureMode.Window,
                PresetSelection = wholeDisplay ? new RectangleF(0, 0, display.Bounds.Width, display.Bounds.Height) : null,
                Candidates = candidates,
            };
            view.SelectionChanged += () => ClearOthers(view);
            view.CopyRequested += () => Copy(view);
            view.SaveRequested += () => Save(view);
            view.ShareRequested += () => Share(view);
            view.Cancelled += () => End(completed: false);
            var window = new OverlayWindow(display, view, RoleFor(mode), () => view.CursorHandle);
            _overlays.Add((window, view, frame));
        }

        // The overlay under the pointer is shown last, so it takes the keyboard.
        NativeMethods.GetCursorPos(out var pointer);
        foreach (var overlay in _overlays.OrderBy(overlay => overlay.Window.Display.Bounds.Contains(pointer.X, pointer.Y)))
            overlay.Window.Show();
    }

    /// <summary>A selection started on one display clears any other.</summary>
    private void ClearOthers(SelectionOverlayView active)
    {
        foreach (var (_, view, _) in _overlays)
        {
            if (ReferenceEquals(view, active) || view.SelectionRect is { Width: <= 0, Height: <= 0 }) continue;
            view.Teardown();
            view.Invalidate();
        }
    }

    private void Copy(SelectionOverlayView view)
    {
        using var image = view.RenderedSelection();
        if (image is null) return;
        var copied = TryCopy(image);
        if (copied)
        {
            KeepLast(image);
            AnalyticsClient.Shared?.TrackScreenshotCopied();
        }
        End(completed: true);
        Hud.Show(L10n.T(copied ? "hud.copied" : "error.copy"), copied ? HudTone.Success : HudTone.Failure);
    }

    private async void Save(SelectionOverlayView view)
    {
        using var image = view.RenderedSelection();
        if (image is null) return;
        KeepLast(image);
        End(completed: true);
        try
        {
            var path = await new ScreenshotStore(_settings.ResolvedSaveDirectory, _settings.SaveFormat).SaveAsync(image);
            AnalyticsClient.Shared?.TrackScreenshotSaved();
            Hud.Show(L10n.T("hud.saved", path), HudTone.Success);
        }
        // Nothing may escape an async void method, so any failure of the save is reported here.
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            AppLog.Write("save", exception);
            Hud.Show(L10n.T("error.save"), HudTone.Failure);
        }
    }

    private void Share(SelectionOverlayView view)
    {
        // The share runs on after the overlay has closed and owns the image until it is done.
        var image = view.RenderedSelection();
        if (image is null) return;
        KeepLast(image);
        End(completed: true);
        ShareCoordinator.ShareSelection(image, _settings);
    }

    /// <summary>Closes every overlay and its frozen frame, then tells the host the capture is over.</summary>
    private void End(bool completed)
    {
        if (_overlays.Count == 0) return;
        var overlays = _overlays.ToList();
        _overlays.Clear();
        foreach (var (window, view, frame) in overlays)
        {
            view.Dispose();
            window.Dispose();
            frame.Dispose();
        }
        var mode = ModeName(_mode);
        if (completed) AnalyticsClient.Shared?.TrackCaptureCompleted(mode);
        else AnalyticsClient.Shared?.TrackCaptureAbandoned(mode);
        WorkingSetTrim.Schedule(TrimDelay);
        SessionEnded?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>A copy, because the caller disposes or hands on its image.</summary>
    private void KeepLast(Bitmap image)
    {
        _lastScreenshot?.Dispose();
        _lastScreenshot = image.Clone();
    }

    private static bool TryCopy(Bitmap image)
    {
        try
        {
            return ClipboardWriter.CopyImage(image);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            AppLog.Write("copy", exception);
            return false;
        }
    }

    private static string ModeName(CaptureMode mode) => mode switch
    {
        CaptureMode.Window => "window",
        CaptureMode.Screen => "screen",
        _ => "region",
    };

    private static OverlayWindowRole RoleFor(CaptureMode mode) => mode switch
    {
        CaptureMode.Window => OverlayWindowRole.Window,
        CaptureMode.Screen => OverlayWindowRole.Screen,
        _ => OverlayWindowRole.Region,
    };
}
