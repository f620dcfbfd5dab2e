using System.Runtime.InteropServices;
using System.Text;

namespace Talvivex.Platform;

/// <summary>
/// Window-class registration, the tray's hidden window, its popup menu and the hand-off to a
/// running copy. Kept apart from <see cref="NativeMethods"/>, with no function declared in both.
/// </summary>
public static class WindowClassInterop
{
    /// <summary>Window class names of the tray's window start with this; the rest is unique per window.</summary>
    public const string TrayClassPrefix = "TalvivexTray_";

    /// <summary>The registered message a relaunch posts to the running copy's tray window.</summary>
    public const string ActivateMessageName = "Talvivex.Activate";

    private const uint MF_SEPARATOR = 0x0800;
    /// <summary>The parent that makes a window message-only.</summary>
    internal static readonly nint HwndMessage = -3;

    public delegate nint WindowProcedure(nint hWnd, uint message, nint wParam, nint lParam);

    [DllImport("user32.dll", EntryPoint = "RegisterWindowMessageW", CharSet = CharSet.Unicode)]
    public static extern uint RegisterWindowMessage(string name);

    /// <summary>
    /// Registers a window class named <paramref name="className"/> around <paramref name="procedure"/>
    /// and creates a hidden window of it: a top-level one, which also receives broadcasts such as
    /// TaskbarCreated and WM_SETTINGCHANGE, or a message-only one. Zero on failure. The caller keeps
    /// the delegate alive for as long as the window exists.
    /// </summary>
    public static nint CreateWindow(string className, WindowProcedure procedure, bool messageOnly)
    {
        ArgumentNullException.ThrowIfNull(className);
        ArgumentNullException.ThrowIfNull(procedure);
        var instance = GetModuleHandle(null);
        var windowClass = new WNDCLASSEX
        {
            Size = (uint)Marshal.SizeOf<WNDCLASSEX>(),
            Procedure = Marshal.GetFunctionPointerForDelegate(procedure),
            Instance = instance,
            ClassName = className,
        };
        if (RegisterClassEx(ref windowClass) == 0) return nint.Zero;

        var window = CreateWindowEx(0, className, "Talvivex", 0, 0, 0, 0, 0,
            messageOnly ? HwndMessage : nint.Zero, nint.Zero, instance, nint.Zero);
        if (window == nint.Zero) UnregisterClass(className, instance);
        return window;
    }

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool SetForegroundWindow(nint hwnd);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool DestroyWindow(nint hwnd);

    [DllImport("user32.dll", EntryPoint = "UnregisterClassW", CharSet = CharSet.Unicode)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool UnregisterClass(string className, nint instance);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool DestroyIcon(nint icon);

    [DllImport("user32.dll", EntryPoint = "DefWindowProcW")]
    public static extern nint DefWindowProc(nint hwnd, uint message, nint wParam, nint lParam);

    /// <summary>The low 16 bits of a message parameter.</summary>
    public static ushort LowWord(nint value) => unchecked((ushort)(long)value);

    public static bool AppendMenuSeparator(nint menu) => AppendMenu(menu, MF_SEPARATOR, nint.Zero, null);

    /// <summary>Appends a command (<paramref name="idOrSubmenu"/> is its id) or, with MF_POPUP, a submenu handle.</summary>
    public static bool AppendMenuItem(nint menu, uint flags, nint idOrSubmenu, string label) =>
        AppendMenu(menu, flags, idOrSubmenu, label);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool DestroyMenu(nint menu);

    /// <summary>
    /// Finds the running copy's tray window by its class name and posts it the activate message,
    /// which it answers by opening Settings. The tray window is a top-level one, so EnumWindows
    /// reaches it.
    /// </summary>
    public static void ActivateRunningInstance()
    {
        var message = RegisterWindowMessage(ActivateMessageName);
        if (message == 0) return;
        var target = nint.Zero;
        var name = new StringBuilder(256);
        NativeMethods.EnumWindows((window, _) =>
        {
            name.Clear();
            if (GetClassName(window, name, name.Capacity) == 0
                || !name.ToString().StartsWith(TrayClassPrefix, StringComparison.Ordinal)) return true;
            target = window;
            return false;
        }, nint.Zero);
        if (target == nint.Zero) return;

        // Lets the running copy bring its window forward; otherwise Windows keeps the focus here.
        NativeMethods.GetWindowThreadProcessId(target, out var processId);
        AllowSetForegroundWindow(processId);
        PostMessage(target, message, nint.Zero, nint.Zero);
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WNDCLASSEX
    {
        public uint Size;
        public uint Style;
        public nint Procedure;
        public int ClassExtra;
        public int WindowExtra;
        public nint Instance;
        public nint Icon;
        public nint Cursor;
        public nint Background;
        public string? MenuName;
        public string ClassName;
        public nint SmallIcon;
    }

    [DllImport("user32.dll", EntryPoint = "RegisterClassExW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern ushort RegisterClassEx(ref WNDCLASSEX windowClass);

    [DllImport("user32.dll", EntryPoint = "CreateWindowExW", CharSet = CharSet.Unicode, SetLastError = true)]
    internal static extern nint CreateWindowEx(uint extendedStyle, string className, string? windowName, uint style,
        int x, int y, int width, int height, nint parent, nint menu, nint instance, nint parameter);

    [DllImport("kernel32.dll", EntryPoint = "GetModuleHandleW", CharSet = CharSet.Unicode)]
    private static extern nint GetModuleHandle(string? moduleName);

    [DllImport("user32.dll", EntryPoint = "AppendMenuW", CharSet = CharSet.Unicode)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool AppendMenu(nint menu, uint flags, nint idOrSubmenu, string? label);

    [DllImport("user32.dll", EntryPoint = "GetClassNameW", CharSet = CharSet.Unicode)]
    private static extern int GetClassName(nint hwnd, StringBuilder className, int maximumCount);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool AllowSetForegroundWindow(uint processId);

    [DllImport("user32.dll", EntryPoint = "PostMessageW")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool PostMessage(nint hwnd, uint message, nint wParam, nint lParam);
}
