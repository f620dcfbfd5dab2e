/*
 * Runs a notification-area icon and its context menu, backed by a hidden window that it creates or
 * by a window the caller supplies. Menu content comes from TrayMenuBuilder, fed by the callbacks
 * object, and is rebuilt into a native popup menu before every display. A chosen command id flows
 * through Execute to one callback, each wrapped in ExceptionGuard. The window procedure turns
 * shell notifications, taskbar restarts, theme changes, hotkeys and an activation message into
 * those same paths. State such as _visible, _version4, the cached icon and the menu handle is
 * shared across these paths, and _gate guards only the menu entries and handle.
 */
using Microsoft.Win32;
using Talvivex.HotKeys;
using Talvivex.Platform;
using Talvivex.Utilities;
using System.Drawing;
using System.Runtime.InteropServices;

namespace Talvivex.Tray;

public sealed class TrayController : IDisposable
{
    /// <summary>
    /// Passed as the callback message in every Shell_NotifyIcon call, so shell mouse and keyboard
    /// events for the icon reach WindowProcedure under this id.
    /// </summary>
    private const uint TrayCallbackMessage = 0x8001;
    private const uint IconId = 1;
    private const uint TPM_NONOTIFY = 0x0080;

    private readonly TrayControllerCallbacks _callbacks;
    /// <summary>
    /// Held in a field so the delegate handed to native window creation stays reachable for as long
    /// as the window can call it.
    /// </summary>
    private readonly WindowClassInterop.WindowProcedure _windowProcedure;
    private readonly string _className;
    private readonly uint _taskbarCreated;
    private readonly uint _activateMessage;
    /// <summary>
    /// True only when this instance created the window, so Dispose destroys the window and
    /// unregisters the class only in that case.
    /// </summary>
    private readonly bool _ownsWindow;
    /// <summary>
    /// Guards _entries and _menu together, so RebuildMenu swaps both as one pair and DisplayCount
    /// and ShowContextMenu never see one without the other.
    /// </summary>
    private readonly Lock _gate = new();
    private IntPtr _menu;
    private IntPtr _icon;
    private IntPtr _window;
    private string _tooltip = string.Empty;
    private IReadOnlyList<TrayMenuEntry> _entries = [];
    private bool _visible;
    /// <summary>
    /// Records whether NIM_SETVERSION succeeded, which decides how HandleTrayCallback reads lParam.
    /// </summary>
    private bool _version4;
    private bool _disposed;

    public TrayController(TrayControllerCallbacks callbacks)
        : this(callbacks, IntPtr.Zero, messageOnly: false)
    {
    }

    public TrayController(
        TrayControllerCallbacks callbacks,
        IntPtr ownerWindow,
        bool messageOnly = false)
    {
        ArgumentNullException.ThrowIfNull(callbacks);

        _callbacks = callbacks;
        // A fresh GUID suffix gives each instance its own window class name, so two controllers in
        // one process do not collide when registering their classes.
        _className = "TalvivexTray_" + Guid.NewGuid().ToString("N");
        _windowProcedure = WindowProcedure;
        // Registered message ids are only known at run time, so WindowProcedure compares against
        // these fields instead of using switch cases; zero means registration failed.
        _taskbarCreated = WindowClassInterop.RegisterWindowMessage("TaskbarCreated");
        _activateMessage = WindowClassInterop.RegisterWindowMessage("Talvivex.Activate");

        // With a caller-supplied window, no window is created here, so WindowProcedure is not
        // attached to that window by this class.
        _ownsWindow = ownerWindow == IntPtr.Zero;
        _window = ownerWindow;
        if (_ownsWindow)
        {
            _window = WindowClassInterop.CreateWindow(_className, _windowProcedure, messageOnly);
        }

        HotKeys = new GlobalHotKeyCenter(_window);
        // Builds the entries and native menu up front, so Menu is populated even before the icon
        // is shown.
        RebuildMenu();
    }

    public GlobalHotKeyCenter HotKeys { get; }

    public IntPtr WindowHandle => _window;

    public bool HasWindow => _window != IntPtr.Zero;

    public bool IsVisible => _visible;

    public IReadOnlyList<TrayMenuEntry> Menu => _entries;

    public string Tooltip
    {
        get => _tooltip;
        set => SetTooltip(value);
    }

    public void ApplyVisibility(bool visible)
    {
        if (_window == IntPtr.Zero)
        {
            return;
        }

        // Repeated calls with the same value are no-ops, so a repeated NIM_ADD or NIM_DELETE is
        // never sent.
        if (visible == _visible)
        {
            return;
        }

        if (visible)
        {
            EnsureIcon();
            RebuildMenu();
            // If NIM_ADD fails, _visible stays false, so a later ApplyVisibility(true) tries
            // again.
            if (!Notify(NativeMethods.NIM_ADD))
            {
                return;
            }

            _visible = true;
            // Version 4 is set after the add, because NIM_SETVERSION applies to an icon that
            // already exists.
            _version4 = SetVersion();
            return;
        }

        if (_visible)
        {
            Notify(NativeMethods.NIM_DELETE);
        }
        _visible = false;
        _version4 = false;
    }

    public void SetTooltip(string tooltip)
    {
        // Null is stored as empty; while hidden, the value is only kept and is sent by the next
        // NIM_ADD through CreateData.
        _tooltip = tooltip ?? string.Empty;
        if (_window == IntPtr.Zero || !_visible)
        {
            return;
        }

        var data = CreateData(NativeMethods.NIF_TIP | NativeMethods.NIF_SHOWTIP);
        Notify(NativeMethods.NIM_MODIFY, data);
    }

    public void RebuildMenu()
    {
        // Display list and last-screenshot state are read through wrappers that swallow callback
        // failures, so a rebuild proceeds with an empty list or false instead of throwing.
        var entries = TrayMenuBuilder.Build(
            Displays(),
            HasLastScreenshot(),
            key => L10n.T(key),
            _callbacks.Accelerators,
            _callbacks.IsPro(),
            _callbacks.ShowWelcome());

        lock (_gate)
        {
            _entries = entries;
            // The previous native menu is destroyed before the new one is stored, so only one menu
            // handle is held at a time.
            DestroyMenu();
            _menu = CreateMenu(entries);
        }
    }

    /// <summary>
    /// Pops the context menu at the cursor.
    /// </summary>
    public void ShowContextMenu()
    {
        if (_window == IntPtr.Zero)
        {
            return;
        }

        // Rebuilt on each show, so displays, Pro state and last-screenshot availability are
        // current when the menu opens.
        RebuildMenu();
        IntPtr menu;
        lock (_gate)
        {
            menu = _menu;
        }

        if (menu == IntPtr.Zero)
        {
            return;
        }

        NativeMethods.GetCursorPos(out var point);
        // Making the window foreground before tracking lets the popup close when the user clicks
        // elsewhere, as Win32 tray menus need.
        WindowClassInterop.SetForegroundWindow(_window);
        DarkMode.Apply(_window, DarkMode.SystemDark);

        // TPM_RETURNCMD makes the call return the chosen id rather than post WM_COMMAND; zero
        // means the menu was dismissed without a choice.
        var selected = NativeMethods.TrackPopupMenuEx(
            menu,
            NativeMethods.TPM_RIGHTBUTTON | NativeMethods.TPM_RETURNCMD | TPM_NONOTIFY,
            point.X,
            point.Y,
            _window,
            IntPtr.Zero);

        WindowClassInterop.SetForegroundWindow(_window);
        if (selected == 0)
        {
            return;
        }

        Execute(unchecked((TrayMenuId)selected));
    }

    public void Execute(TrayMenuId id)
    {
        // Display items carry ids DisplayBase + index; for example, with three display items,
        // DisplayBase + 2 gives offset 2 and captures the third display, while DisplayBase + 3
        // fails the range check and falls through to the switch.
        var offset = unchecked((int)id - (int)TrayMenuId.DisplayBase);
        if (unchecked((int)id) >= (int)TrayMenuId.DisplayBase
            && offset >= 0
            && offset < DisplayCount())
        {
            ExceptionGuard.Run(_callbacks.CaptureDisplay, offset);
            return;
        }

        // Ids matching no case, including display ids that are out of range, do nothing.
        switch (id)
        {
            case TrayMenuId.CaptureRegion:
                ExceptionGuard.Run(_callbacks.CaptureRegion);
                break;
            case TrayMenuId.CaptureWindow:
                ExceptionGuard.Run(_callbacks.CaptureWindow);
                break;
            case TrayMenuId.CaptureScreen:
                ExceptionGuard.Run(_callbacks.CaptureScreen);
                break;
            case TrayMenuId.CopyLastScreenshot:
                ExceptionGuard.Run(_callbacks.CopyLastScreenshot);
                break;
            case TrayMenuId.OpenShares:
                ExceptionGuard.Run(_callbacks.OpenShares);
                break;
            case TrayMenuId.OpenSettings:
                ExceptionGuard.Run(_callbacks.OpenSettings);
                break;
            case TrayMenuId.Welcome:
                ExceptionGuard.Run(_callbacks.OpenOnboarding);
                break;
            case TrayMenuId.UpgradeToPro:
                ExceptionGuard.Run(_callbacks.UpgradeToPro);
                break;
            case TrayMenuId.RestorePurchases:
                ExceptionGuard.Run(_callbacks.RestorePurchases);
                break;
            case TrayMenuId.OpenPrivacyPolicy:
                ExceptionGuard.Run(_callbacks.OpenPrivacyPolicy);
                break;
            case TrayMenuId.OpenTermsOfService:
                ExceptionGuard.Run(_callbacks.OpenTermsOfService);
                break;
            case TrayMenuId.OpenEndUserLicenseAgreement:
                ExceptionGuard.Run(_callbacks.OpenEndUserLicenseAgreement);
                break;
            case TrayMenuId.OpenSupport:
                ExceptionGuard.Run(_callbacks.OpenSupport);
                break;
            case TrayMenuId.OpenFeedback:
                ExceptionGuard.Run(_callbacks.OpenFeedback);
                break;
            case TrayMenuId.OpenAbout:
                ExceptionGuard.Run(_callbacks.ShowAbout);
                break;
            case TrayMenuId.Quit:
                ExceptionGuard.Run(_callbacks.Quit);
                break;
        }
    }

    public void Dispose()
    {
        // A second Dispose returns here, so native handles are never released twice.
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        // Hotkeys are released first, while their window still exists.
        HotKeys.Dispose();
        // The icon is removed whoever owns the window: the shell keeps it registered until a
        // NIM_DELETE for this window and id.
        if (_window != IntPtr.Zero && _visible)
        {
            Notify(NativeMethods.NIM_DELETE);
        }
        // The class is unregistered only after its window is destroyed, since Win32 refuses to
        // unregister a class that still has windows.
        if (_window != IntPtr.Zero && _ownsWindow)
        {
            WindowClassInterop.DestroyWindow(_window);
            WindowClassInterop.UnregisterClass(_className, IntPtr.Zero);
        }
        lock (_gate)
        {
            DestroyMenu();
        }

        if (_icon != IntPtr.Zero)
        {
            WindowClassInterop.DestroyIcon(_icon);
            _icon = IntPtr.Zero;
        }

        _visible = false;
        _window = IntPtr.Zero;

        // Keeps the procedure delegate alive up to this point, after the window that used it is
        // gone.
        GC.KeepAlive(_windowProcedure);
    }

    private void RestoreAfterTaskbarRestart()
    {
        // Called when the shell announces a restarted taskbar, which drops existing icons; only an
        // icon that was visible is re-added.
        if (!_visible)
        {
            return;
        }

        // On failure the icon is marked hidden, so a later ApplyVisibility(true) can add it again.
        if (!Notify(NativeMethods.NIM_ADD))
        {
            _visible = false;
            return;
        }
        _version4 = SetVersion();
    }

    private void HandleSettingChange(IntPtr lParam)
    {
        // A null lParam carries no area name, so it is treated like a color-set change and
        // refreshes the icon too.
        var area = lParam == IntPtr.Zero ? null : Marshal.PtrToStringUni(lParam);
        if (area is not null && area != "ImmersiveColorSet")
        {
            return; // a policy/environment change — window themes only
        }

        RefreshIcon();
        DarkMode.Apply(_window, DarkMode.SystemDark);
    }

    // The tray icon is fixed-ink: dark ink on a light taskbar, light ink on a dark one.
    private void RefreshIcon()
    {
        // Dropping the cached icon forces EnsureIcon to render again with the ink colour for the
        // current theme.
        if (_icon != IntPtr.Zero)
        {
            WindowClassInterop.DestroyIcon(_icon);
            _icon = IntPtr.Zero;
        }

        if (!_visible)
        {
            return; // rebuilt for the next NIM_ADD
        }

        EnsureIcon();
        Notify(NativeMethods.NIM_MODIFY);
    }

    private void EnsureIcon()
    {
        if (_icon != IntPtr.Zero)
        {
            return;
        }

        // Render at the notification-area size the shell will actually display.
        _icon = LoadBrandIcon(IconSize());
    }

    private static int IconSize()
    {
        // Values below 16 become 16 and values above 256 are cut to 256; for example 20 stays 20
        // and 300 becomes 256.
        var metric = NativeMethods.GetSystemMetrics(SmallIconMetric);

        return Math.Clamp(metric < 16 ? 16 : metric, 16, 256);
    }

    private static Color TrayInk()
    {
        object? value = null;
        try
        {
            // Default 1 means a missing value reads as a light theme; if the key is missing, null
            // is returned, which also counts as light.
            value = Registry.GetValue(
                @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Themes\Personalize",
                "SystemUsesLightTheme",
                1);
        }
        catch (Exception exception) when (exception is System.Security.SecurityException or IOException or UnauthorizedAccessException)
        {
        }

        // Only an integer exactly 0 means a dark taskbar, which gives white ink; any other value
        // or type gives black.
        var systemLight = value is not int i || i != 0;

        return systemLight ? Color.Black : Color.White;
    }

    // Degrades to no custom icon rather than failing: LoadImageW returns a null handle
    // if the file is missing, and the caller already treats IntPtr.Zero as "no icon".
    private static IntPtr LoadBrandIcon(int size)
    {
        // The temp directory is per-user (well-known file path passed to LoadImage).
        var path = Path.Combine(Path.GetTempPath(), $"talvivex-tray-{size}.ico");
        // The icon is written to disk at the requested size and in the current ink, then loaded
        // from that file.
        if (!BrandMark.TryWriteIcon(path, size, TrayInk()))
        {
            return IntPtr.Zero;
        }

        try
        {
            return NativeMethods.LoadImage(
                IntPtr.Zero,
                path,
                NativeMethods.IMAGE_ICON,
                size,
                size,
                NativeMethods.LR_LOADFROMFILE);
        }
        finally
        {
            // LR_LOADFROMFILE reads the file during LoadImage, so the temp file can be deleted
            // once the handle is returned.
            try { File.Delete(path); } catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { /* leftover temp file */ }
        }
    }

    private bool Notify(uint message)
    {
        return Notify(
            message,
            CreateData(NativeMethods.NIF_ICON | NativeMethods.NIF_TIP | NativeMethods.NIF_SHOWTIP));
    }

    private bool Notify(uint message, NativeMethods.NOTIFYICONDATA data)
    {
        // NIF_MESSAGE and the callback id are added to every message, whichever flags the caller
        // chose.
        data.Flags |= NativeMethods.NIF_MESSAGE;
        data.CallbackMessage = TrayCallbackMessage;
        // CreateData never sets Icon, so EnsureIcon runs here each time; it returns at once when
        // an icon is already cached.
        if (data.Icon == IntPtr.Zero)
        {
            EnsureIcon();
        }

        data.Icon = _icon;
        return NativeMethods.Shell_NotifyIcon(message, ref data) != IntPtr.Zero;
    }

    private bool SetVersion()
    {
        var data = CreateData(0);
        data.TimeoutOrVersion = NativeMethods.NOTIFYICON_VERSION_4;
        return Notify(NativeMethods.NIM_SETVERSION, data);
    }

    private NativeMethods.NOTIFYICONDATA CreateData(uint flags)
    {
        return new NativeMethods.NOTIFYICONDATA
        {
            Size = Marshal.SizeOf<NativeMethods.NOTIFYICONDATA>(),
            Window = _window,
            Id = IconId,
            Flags = flags,
            Tip = _tooltip.Length > 127 ? _tooltip[..127] : _tooltip
        };
    }

    private IntPtr WindowProcedure(IntPtr hWnd, uint message, IntPtr wParam, IntPtr lParam)
    {
        // Registered messages are checked before the switch because their ids are not constants.
        if (_taskbarCreated != 0 && message == _taskbarCreated)
        {
            RestoreAfterTaskbarRestart();
            return IntPtr.Zero;
        }

        if (_activateMessage != 0 && message == _activateMessage)
        {
            ExceptionGuard.Run(_callbacks.OpenSettings);
            return IntPtr.Zero;
        }

        if (message == NativeMethods.WM_SETTINGCHANGE)
        {
            HandleSettingChange(lParam);
            return IntPtr.Zero;
        }

        switch (message)
        {
            case NativeMethods.WM_COMMAND:
                Execute(unchecked((TrayMenuId)(int)wParam));
                return IntPtr.Zero;
            case NativeMethods.WM_HOTKEY:
                // Hotkey messages go to GlobalHotKeyCenter, which was bound to this same window in
                // the constructor.
                HotKeys.DispatchMessage(hWnd, (int)message, wParam, lParam);
                return IntPtr.Zero;
            default:
                if (message == TrayCallbackMessage)
                {
                    HandleTrayCallback(lParam);
                    return IntPtr.Zero;
                }

                return WindowClassInterop.DefWindowProc(hWnd, message, wParam, lParam);
        }
    }

    private void HandleTrayCallback(IntPtr lParam)
    {
        // With version 4 the event code is in the low word of lParam; in the older mode lParam is
        // the mouse message itself, which also fits in the low word.
        var value = (int)WindowClassInterop.LowWord(lParam);
        if (_version4)
        {
            // WM_CONTEXTMENU, NIN_SELECT and NIN_KEYSELECT.
            if (value == NativeMethods.WM_CONTEXTMENU ||
                value == 0x0400 ||
                value == 0x0401)
            {
                ShowContextMenu();
            }

            return;
        }

        // Without version 4, either left or right button release opens the menu.
        if (value == NativeMethods.WM_RBUTTONUP || value == NativeMethods.WM_LBUTTONUP)
        {
            ShowContextMenu();
        }
    }

    private int DisplayCount()
    {
        // Counts the children of the CaptureDisplay submenu from the last rebuild, so Execute
        // checks ids against the menu the user actually saw; zero when no such entry exists.
        lock (_gate)
        {
            foreach (var entry in _entries)
            {
                if (entry.Id == TrayMenuId.CaptureDisplay)
                {
                    return entry.Items.Count;
                }
            }
        }

        return 0;
    }

    private IReadOnlyList<TrayDisplayEntry> Displays()
    {
        try
        {
            // A null result is treated as no displays.
            return _callbacks.Displays() ?? [];
        }
        catch (Exception exception) when (exception is not OutOfMemoryException and not StackOverflowException)
        {
            return [];
        }
    }

    private bool HasLastScreenshot()
    {
        try
        {
            return _callbacks.HasLastScreenshot();
        }
        catch (Exception exception) when (exception is not OutOfMemoryException and not StackOverflowException)
        {
            return false;
        }
    }

    private IntPtr CreateMenu(IReadOnlyList<TrayMenuEntry> entries)
    {
        var menu = NativeMethods.CreatePopupMenu();
        if (menu == IntPtr.Zero)
        {
            return IntPtr.Zero;
        }

        AppendEntries(menu, entries);
        return menu;
    }

    private static void AppendEntries(IntPtr menu, IReadOnlyList<TrayMenuEntry> entries)
    {
        foreach (var entry in entries)
        {
            if (entry.IsSeparator)
            {
                WindowClassInterop.AppendMenuSeparator(menu);
                continue;
            }

            if (entry.IsSubmenu)
            {
                // If the submenu cannot be created, the entry and all of its children are left
                // out.
                var submenu = NativeMethods.CreatePopupMenu();
                if (submenu != IntPtr.Zero)
                {
                    AppendEntries(submenu, entry.Items);
                    WindowClassInterop.AppendMenuItem(menu, NativeMethods.MF_POPUP, submenu, entry.Label);
                }
                continue;
            }

            var id = unchecked((int)entry.Id);
            // Disabling runs only after a successful append, looked up by command id through
            // MF_BYCOMMAND.
            if (WindowClassInterop.AppendMenuItem(menu, NativeMethods.MF_STRING, id, entry.Label) && !entry.Enabled)
            {
                NativeMethods.EnableMenuItem(menu, (uint)id, NativeMethods.MF_GRAYED | NativeMethods.MF_DISABLED | NativeMethods.MF_BYCOMMAND);
            }
        }
    }

    private void DestroyMenu()
    {
        if (_menu == IntPtr.Zero)
        {
            return;
        }

        WindowClassInterop.DestroyMenu(_menu);
        _menu = IntPtr.Zero;
    }

    private const int SmallIconMetric = 49;
}
