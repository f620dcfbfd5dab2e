using System.Threading;
using Talvivex.HotKeys;
using Talvivex.Platform;

namespace Talvivex;

/// <summary>
/// WinUI application bootstrap. A custom entry point that reacts to a relaunch
/// by handing off to the running process instead of starting a second tray icon.
/// </summary>
public static class Program
{
    [STAThread]
    public static int Main(string[] args)
    {
        // The demo mode skips the single-instance mutex, so it can run next to a normal copy and
        // next to other demo copies.
        var demoMode = System.Array.IndexOf(args, "--demo") >= 0;

        Mutex? singleInstance = null;
        if (!demoMode)
        {
            // Local\ keeps the mutex per user session so two users on the same
            // machine can each run their own copy.
            singleInstance = new Mutex(initiallyOwned: true, "Local\\Talvivex.SingleInstance", out var isNew);
            // When isNew is false, another process in this session already holds the mutex.
            // Initial ownership was not granted, so the handle is only closed and never released.
            if (!isNew)
            {
                singleInstance.Dispose();
                // Hand off to the running copy and exit.
                WindowClassInterop.ActivateRunningInstance();
                return 0;
            }
        }

        // The COM wrappers must be registered before any WinRT object is created, which means
        // before Launch.
        WinRT.ComWrappersSupport.InitializeComWrappers();
        var exitCode = TalvivexApplication.Launch(args);
        // The mutex is released only after the message loop returns. This keeps a relaunch during
        // shutdown handing off instead of starting a second copy.
        singleInstance?.ReleaseMutex();
        singleInstance?.Dispose();
        return exitCode;
    }
}
