/*
 * Keeps a slot-keyed table of hotkeys registered with Windows for one window handle, each entry
 * holding its binding, its handler and the synchronization context captured at registration.
 * Register turns a shortcut into a binding, drops any earlier registration for that slot,
 * registers with the OS, and records the entry only when that succeeds. DispatchMessage filters
 * for WM_HOTKEY on this window, maps the hotkey id back to a slot, and Run invokes the handler
 * inline or posts it to the captured context, in both cases through ExceptionGuard. A lock guards
 * the table, and OS calls are made outside it.
 */
using System.Runtime.InteropServices;
using Talvivex.Platform;

namespace Talvivex.HotKeys;

/// <summary>
/// Owns the Windows hotkeys for the app.
/// </summary>
public sealed class GlobalHotKeyCenter : IDisposable
{
    private readonly Dictionary<uint, Entry> _entries = new();
    private readonly Lock _gate = new();
    private bool _disposed;

    /// <summary>
    /// With a zero handle, Windows posts WM_HOTKEY to the registering thread's message queue
    /// instead of to a window.
    /// </summary>
    public GlobalHotKeyCenter() : this(nint.Zero) { }

    public GlobalHotKeyCenter(nint windowHandle)
    {
        WindowHandle = windowHandle;
    }

    public nint WindowHandle { get; }

    public bool Register(KeyboardShortcut shortcut, uint slot, Action handler)
    {
        return Register(shortcut, slot, handler, out _);
    }

    public bool Register(KeyboardShortcut shortcut, uint slot, Action handler, out int error) {
        ArgumentNullException.ThrowIfNull(handler);
        ObjectDisposedException.ThrowIf(_disposed, this);
        error = 0;

        // An invalid slot is rejected before any OS call, with a fixed error code, and nothing is
        // registered.
        if (!HotKeyBindings.IsValidSlot(slot)) {
            error = unchecked((int)0x80070057);
            return false;
        }

        HotKeyBinding binding = HotKeyBinding.ForShortcut(shortcut, slot);
        // The slot's previous hotkey is removed first; if the new OS registration then fails, the
        // slot stays empty and the old binding is not restored.
        Unregister(slot);

        if (!NativeMethods.RegisterHotKey(WindowHandle, binding.Id, binding.Modifiers, binding.VirtualKey)) {
            // Returns the OS error code from the failed registration.
            error = Marshal.GetLastWin32Error();
            return false;
        }

        using (_gate.EnterScope()) {
            // Captures the registering thread's context; on a thread without one it is null, and
            // Run then calls the handler inline.
            _entries[slot] = new Entry(binding, handler, SynchronizationContext.Current);
        }

        return true;
    }

    public bool Unregister(uint slot) {
        Entry entry;

        using (_gate.EnterScope()) {
            if (!_entries.Remove(slot, out entry!)) {
                return false;
            }
        }

        // The OS call happens after the lock is released; the result is true because an entry
        // existed, whatever that call returns.
        NativeMethods.UnregisterHotKey(WindowHandle, entry.Binding.Id);
        return true;
    }

    public void UnregisterAll() {
        uint[] slots;

        using (_gate.EnterScope()) {
            // Takes a snapshot of the keys and clears the table under the lock, then unregisters
            // each id derived from its slot.
            slots = _entries.Keys.ToArray();
            _entries.Clear();
        }

        foreach (uint slot in slots) {
            NativeMethods.UnregisterHotKey(WindowHandle, HotKeyBindings.IdForSlot(slot));
        }
    }

    public bool TryHandleHotKey(int hotkeyId, out Action? handler)
    {
        handler = null;
        // Non-positive ids are rejected before they are mapped to a slot.
        if (hotkeyId <= 0) { return false; }

        uint slot = HotKeyBindings.SlotForId(hotkeyId);
        using (_gate.EnterScope()) {
            if (!_entries.TryGetValue(slot, out Entry? entry)) {
                return false;
            }

            handler = entry.Handler;
            return true;
        }
    }

    /// <summary>
    /// Runs the handler registered for a hotkey id.
    /// </summary>
    public bool DispatchHotKey(int hotkeyId) {
        // Run looks the slot up again for its context, so if the slot is unregistered between the
        // two lookups the handler still runs, inline.
        if (!TryHandleHotKey(hotkeyId, out Action? handler) || handler is null) {
            return false;
        }

        Run(HotKeyBindings.SlotForId(hotkeyId), handler);
        return true;
    }

    public bool TryHandleMessage(nint hWnd, int message, nint wParam, nint lParam, out Action? handler)
    {
        handler = null;
        if (message != NativeMethods.WM_HOTKEY) {
            return false;
        }

        if (hWnd != WindowHandle) {
            return false;
        }

        return TryHandleHotKey((int)wParam, out handler);
    }

    /// <summary>
    /// Handles a HOTKEY message for this window, if one matches what we have registered.
    /// </summary>
    /// <remarks>
    /// The handler runs on the synchronization context captured when it was registered, if any.
    /// </remarks>
    public bool DispatchMessage(nint hWnd, int message, nint wParam, nint lParam)
    {
        if (message != NativeMethods.WM_HOTKEY) {
            return false;
        }

        if (hWnd != WindowHandle) {
            return false;
        }

        // For WM_HOTKEY, wParam carries the registered hotkey id.
        return DispatchHotKey((int)wParam);
    }

    public bool IsRegistered(uint slot)
    {
        using (_gate.EnterScope()) {
            return _entries.ContainsKey(slot);
        }
    }

    public HotKeyBinding? BindingFor(uint slot) {
        using (_gate.EnterScope()) {
            return _entries.TryGetValue(slot, out Entry? entry) ? entry.Binding : null;
        }
    }

    public IReadOnlyList<HotKeyBinding> Bindings {
        get {
            using (_gate.EnterScope()) {
                return [.. _entries.Values.Select(entry => entry.Binding)];
            }
        }
    }

    public void Dispose() {
        if (_disposed) {
            return;
        }

        // The flag is set before clearing, so any later Register call throws
        // ObjectDisposedException.
        _disposed = true;
        UnregisterAll();
    }

    private void Run(uint slot, Action handler) {
        SynchronizationContext? context;
        using (_gate.EnterScope()) {
            context = _entries.TryGetValue(slot, out Entry? entry) ? entry.Context : null;
        }

        if (context is null) {
            ExceptionGuard.RunLogged("hotkey", handler);
            return;
        }

        // Posting is asynchronous, so DispatchHotKey returns true before the handler has run.
        context.Post(
            _ => ExceptionGuard.RunLogged("hotkey", handler),
            null);
    }

    private sealed record Entry(
        HotKeyBinding Binding,
        Action Handler,
        SynchronizationContext? Context);
}
