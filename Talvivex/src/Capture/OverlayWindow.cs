/*
 * Builds a borderless, always-on-top tool window that covers one display for capture selection. It
 * also subclasses the window procedure of the window and of its child windows, so a cursor
 * supplied by the caller replaces the class cursor over the client area. The constructor styles
 * and positions the window and installs the main hook. Show activates the window, takes keyboard
 * focus and hooks the children. From then on, cursor requests and mouse moves pull the foreground
 * back if another window holds it and reapply the cursor. Dispose puts back the saved window
 * procedures before it closes the window.
 */
using System.Runtime.InteropServices;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Talvivex.Platform;
using WinRT.Interop;
using static Talvivex.Platform.NativeMethods;
using static Talvivex.Platform.WindowClassInterop;

namespace Talvivex.Capture;

public sealed class OverlayWindow : IDisposable
{
    /// <summary>
    /// WM_MOUSEMOVE is handled after the original procedure has run, so focus and cursor are
    /// refreshed on every move.
    /// </summary>
    private const uint WmMouseMove = 0x0200;

    private readonly Window _window;
    private readonly Func<nint>? _cursor;
    /// <summary>
    /// Maps each hooked child handle to the window procedure it had before hooking, which is needed
    /// for forwarding and for restoring.
    /// </summary>
    private readonly Dictionary<nint, nint> _hookedChildren = [];
    /// <summary>
    /// The delegates are held in fields so the garbage collector keeps them alive while native code
    /// calls through their function pointers.
    /// </summary>
    private readonly WindowProcedure _windowProcedure;
    private readonly WindowProcedure _childProcedure;
    /// <summary>
    /// This is the procedure the window had before subclassing. Unhandled messages are forwarded to
    /// it, and Dispose puts it back.
    /// </summary>
    private readonly nint _previousProcedure;
    private bool _disposed;

    public OverlayWindow(
        DisplayInfo display,
        FrameworkElement content,
        OverlayWindowRole role,
        Func<nint>? cursor = null)
    {
        Display = display;
        Role = role;
        _cursor = cursor;
        _window = new Window { Content = content };
        var handle = WindowNative.GetWindowHandle(_window);
        // Adding WS_EX_TOOLWINDOW keeps the overlay off the taskbar and out of Alt+Tab.
        var extendedStyle = GetWindowLongPtr(handle, Talvivex.Platform.NativeMethods.GwlExStyle).ToInt64();
        _ = SetWindowLongPtr(handle, Talvivex.Platform.NativeMethods.GwlExStyle, new(
            extendedStyle | WindowStyles.WsExToolWindow));
        if (AppWindow.GetFromWindowId(Microsoft.UI.Win32Interop.GetWindowIdFromWindow(handle)).Presenter is
            OverlappedPresenter presenter)
        {
            presenter.IsAlwaysOnTop = true;
            presenter.IsResizable = false;
            presenter.IsMaximizable = false;
            presenter.IsMinimizable = false;
        }
        _window.SystemBackdrop = null;
        _window.ExtendsContentIntoTitleBar = true;
        _window.Title = "Talvivex";
        Root = content;
        Handle = handle;
        ApplyBorderlessStyle();
        PlaceOverDisplay(display);
        _windowProcedure = HandleMessage;
        _childProcedure = HandleChildMessage;
        // SetWindowLongPtr returns the procedure it replaced, and that value is kept for
        // forwarding.
        _previousProcedure = SetWindowLongPtr(
            Handle,
            Talvivex.Platform.NativeMethods.GwlWndProc,
            Marshal.GetFunctionPointerForDelegate(_windowProcedure));
    }

    public DisplayInfo Display { get; }
    public OverlayWindowRole Role { get; }
    public nint Handle { get; }
    public FrameworkElement Root { get; }

    public void Show()
    {
        // Initial presentation: take the foreground and attach child hooks so
        // the requested cursor also applies over child windows.
        _window.Activate();
        FocusOverlay();
        AttachChildHooks();
    }

    private nint HandleMessage(nint hWnd, uint message, nint wParam, nint lParam)
    {
        // A WM_SETCURSOR carries the hit-test code in the low word of lParam;
        // over the client area reassert the requested cursor instead of
        // delegating to Windows' class cursor.
        if (message == WindowMessages.WmSetCursor && LowWord(lParam) == Talvivex.Platform.NativeMethods.HtClient)
        {
            AttachChildHooks();
            ApplyCursor();
            // Returning TRUE from WM_SETCURSOR tells Windows the cursor is set and stops further
            // processing.
            return new(1);
        }

        // The cursor is applied after the original procedure runs, so it overrides any cursor that
        // default handling set during the move.
        var result = CallWindowProc(_previousProcedure, hWnd, message, wParam, lParam);
        if (message == WmMouseMove)
        {
            FocusIfNeeded();
            AttachChildHooks();
            ApplyCursor();
        }
        return result;
    }

    private nint HandleChildMessage(nint hWnd, uint message, nint wParam, nint lParam)
    {
        if (message == WindowMessages.WmSetCursor && LowWord(lParam) == Talvivex.Platform.NativeMethods.HtClient)
        {
            ApplyCursor();
            return new(1);
        }

        // A child with no recorded original procedure is forwarded to the main window's original
        // procedure instead.
        var previous = _hookedChildren.TryGetValue(
            hWnd,
            out var storedPrevious) ? storedPrevious : _previousProcedure;
        var result = CallWindowProc(previous, hWnd, message, wParam, lParam);
        if (message == WmMouseMove)
        {
            FocusIfNeeded();
            ApplyCursor();
        }
        return result;
    }

    private void AttachChildHooks()
    {
        // Children are enumerated only while the dictionary is empty, so once any child is hooked,
        // later calls return at once.
        if (_hookedChildren.Count > 0)
        {
            return;
        }
        _ = EnumChildWindows(
            Handle,
            (child, _) =>
            {
                HookChild(child);
                return true;
            },
            nint.Zero);
    }

    private void HookChild(nint child)
    {
        // Skipping children that are already hooked keeps their recorded original procedure from
        // being overwritten with this overlay's own hook.
        if (child == nint.Zero || _hookedChildren.ContainsKey(child))
        {
            return;
        }
        var previous = SetWindowLongPtr(
            child,
            Talvivex.Platform.NativeMethods.GwlWndProc,
            Marshal.GetFunctionPointerForDelegate(_childProcedure));
        // A zero result is not recorded, so Dispose has nothing to restore for that child.
        if (previous != nint.Zero)
        {
            _hookedChildren[child] = previous;
        }
    }

    private void ApplyCursor()
    {
        // A missing provider or a zero handle leaves the current cursor unchanged.
        if (_cursor?.Invoke() is { } cursor && cursor != nint.Zero)
        {
            _ = SetCursor(cursor);
        }
    }

    private void FocusIfNeeded()
    {
        // Returning early when the overlay is already foreground avoids attaching thread input on
        // every mouse move.
        if (GetForegroundWindow() == Handle)
        {
            return;
        }
        FocusOverlay();
    }

    public void FocusOverlay()
    {
        TakeForeground();
        // Keyboard focus goes to the root only when it is a Control; other elements get
        // window-level focus only.
        _ = (Root as Control)?.Focus(FocusState.Programmatic);
    }

    private void ApplyBorderlessStyle()
    {
        var style = GetWindowLongPtr(Handle, Talvivex.Platform.NativeMethods.GwlStyle).ToInt64();
        // Clears the caption, the sizing frame and the minimize and maximize boxes, then sets
        // WS_POPUP, which yields a plain rectangle.
        style &= ~(WindowStyles.WsCaption | WindowStyles.WsThickFrame | WindowStyles.WsMaximizeBox | WindowStyles.WsMinimizeBox);
        style |= WindowStyles.WsPopup;
        _ = SetWindowLongPtr(
            Handle,
            Talvivex.Platform.NativeMethods.GwlStyle,
            new(style));
    }

    /// <summary>
    /// Bounds are truncated to int. SWP_NOZORDER keeps the current Z order and SWP_NOACTIVATE
    /// leaves activation to Show.
    /// </summary>
    private void PlaceOverDisplay(DisplayInfo display) =>
        SetWindowPos(
            Handle,
            0,
            (int)display.Bounds.X,
            (int)display.Bounds.Y,
            (int)display.Bounds.Width,
            (int)display.Bounds.Height,
            Talvivex.Platform.NativeMethods.SwpNoZOrder |
            Talvivex.Platform.NativeMethods.SwpNoActivate);

    private void TakeForeground()
    {
        // Capture selection is keyboard driven, so the overlay needs keyboard
        // focus. While the input queue of the current foreground thread is
        // attached, the foreground and focus requests are honoured.
        var previousForeground = GetForegroundWindow();
        var previousThread = previousForeground == nint.Zero
            ? 0
            : GetWindowThreadProcessId(previousForeground, out _);
        var currentThread = Talvivex.Platform.NativeMethods.GetCurrentThreadId();
        // Attaching happens only when a foreground window exists on another thread. For example,
        // no foreground window gives previousThread 0, so there is no attach.
        var shouldAttach = previousThread != 0 && previousThread != currentThread;
        if (shouldAttach)
        {
            _ = Talvivex.Platform.NativeMethods.AttachThreadInput(currentThread, previousThread, true);
        }
        try
        {
            _ = Talvivex.Platform.NativeMethods.BringWindowToTop(Handle);
            _ = Talvivex.Platform.WindowClassInterop.SetForegroundWindow(Handle);
            _ = Talvivex.Platform.NativeMethods.SetFocus(Handle);
        }
        finally
        {
            // Detaching in finally undoes the join even if a call throws.
            if (shouldAttach)
            {
                _ = Talvivex.Platform.NativeMethods.AttachThreadInput(currentThread, previousThread, false);
            }
        }
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        _disposed = true;
        // The procedures are restored before the window closes, so later messages are no longer
        // routed into this object's delegates.
        if (_previousProcedure != nint.Zero)
        {
            _ = SetWindowLongPtr(Handle, Talvivex.Platform.NativeMethods.GwlWndProc, _previousProcedure);
        }
        foreach (var (child, previous) in _hookedChildren)
        {
            if (previous != nint.Zero)
            {
                _ = SetWindowLongPtr(child, Talvivex.Platform.NativeMethods.GwlWndProc, previous);
            }
        }
        _hookedChildren.Clear();
        _window.Content = null;
        _window.Close();
    }
}
