using Talvivex.Diagnostics;

namespace Talvivex.Platform;

/// <summary>
/// Runs callbacks from a Win32 window procedure, a hotkey or a dispatcher tick, where an escaping
/// exception would end the process: a failure is logged through <see cref="AppLog"/> and never
/// rethrown.
/// </summary>
public static class ExceptionGuard
{
    /// <summary>A null action does nothing.</summary>
    public static void Run(Action? action) => RunLogged("callback", action);

    public static void Run<T>(Action<T>? action, T argument)
    {
        if (action is null) return;
        try
        {
            action(argument);
        }
        catch (Exception exception)
        {
            AppLog.Write("callback", exception);
        }
    }

    /// <param name="context">Names the caller in the log entry.</param>
    public static void RunLogged(string context, Action? action)
    {
        if (action is null) return;
        try
        {
            action();
        }
        catch (Exception exception)
        {
            AppLog.Write(context, exception);
        }
    }
}
