/*
 * Trims the current process's working set on a one-shot timer. Schedule arms or re-arms it, and
 * Cancel disarms it. When it fires, Apply trims only if no top-level window of this process is
 * visible; otherwise it re-arms for RetryDelay and checks again. Exceptions other than
 * OutOfMemoryException are logged, not thrown.
 */
namespace Talvivex.Platform;

/// <summary>Trim after the capture UI has finished painting, so it cannot win the race and stay resident.</summary>
public static class WorkingSetTrim
{
    private static readonly TimeSpan RetryDelay = TimeSpan.FromSeconds(20);

    /// <summary>
    /// The timer starts disarmed with an infinite period, so it fires only after Schedule and only
    /// once per arming.
    /// </summary>
    private static readonly Timer _timer = new(_ => Apply(), null, Timeout.Infinite, Timeout.Infinite);

    /// <summary>
    /// A second call replaces any pending due time rather than adding another firing.
    /// </summary>
    public static void Schedule(TimeSpan delay) => _timer.Change(delay, Timeout.InfiniteTimeSpan);

    public static void Cancel() => _timer.Change(Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);

    private static void Apply()
    {
        try
        {
            if (HasVisibleWindow())
            {
                // A late overlay can outrun the first trim.
                _timer.Change(RetryDelay, Timeout.InfiniteTimeSpan);
                return;
            }

            using var process = System.Diagnostics.Process.GetCurrentProcess();
            NativeMethods.EmptyWorkingSet(process.Handle);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException) { Diagnostics.AppLog.Write("trim", ex); }
    }

    private static bool HasVisibleWindow()
    {
        var processId = NativeMethods.GetCurrentProcessId();
        var visible = false;
        // Returning false stops EnumWindows, so enumeration ends at the first visible window owned
        // by this process.
        NativeMethods.EnumWindows((window, _) =>
        {
            NativeMethods.GetWindowThreadProcessId(window, out var owner);
            if (owner != processId || !NativeMethods.IsWindowVisible(window)) return true;
            visible = true;
            return false;
        }, IntPtr.Zero);
        return visible;
    }
}
