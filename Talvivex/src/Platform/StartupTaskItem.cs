/*
 * Wraps a Windows package startup task so the app can read and change whether it starts with
 * Windows. Shared lazily creates one instance for the default task id, and IsAvailable reports
 * whether the process has package identity. SetEnabledAsync always fetches the task again and
 * replaces the cached _task. IsEnabled fetches it synchronously only when nothing is cached.
 * Lookup failures give false or null instead of exceptions.
 */
using Windows.ApplicationModel;

namespace Talvivex.Platform;

/// <summary>A startup task registered with Windows startup settings.</summary>
public sealed class StartupTaskItem : IStartupItem
{
    private static StartupTaskItem? _shared;
    public const string TaskId = "TalvivexStartup";

    private readonly string _taskId;
    private Windows.ApplicationModel.StartupTask? _task;

    public StartupTaskItem(string taskId = TaskId) => _taskId = taskId;

    /// <summary>
    /// Created on first access and reused after that.
    /// </summary>
    public static StartupTaskItem Shared => _shared ??= new StartupTaskItem(TaskId);

    /// <summary>Whether startup tasks are supported in this Windows context.</summary>
    public static bool IsAvailable
    {
        get
        {
            // Throws InvalidOperationException without a package identity (unpackaged / dev run).
            try { return Package.Current != null; }
            catch (InvalidOperationException) { return false; }
            catch (System.Runtime.InteropServices.COMException) { return false; }
        }
    }

    /// <summary>
    /// True only for the state Enabled, so a failed lookup (null) or any other state reads as
    /// false.
    /// </summary>
    public bool IsEnabled => Task() is { State: Windows.ApplicationModel.StartupTaskState.Enabled };

    public async System.Threading.Tasks.Task<bool> SetEnabledAsync(bool enabled)
    {
        Windows.ApplicationModel.StartupTask? task;
        try { task = _task = await Windows.ApplicationModel.StartupTask.GetAsync(_taskId); }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or System.Runtime.InteropServices.COMException) { return false; }

        if (!enabled)
        {
            if (task.State == Windows.ApplicationModel.StartupTaskState.Disabled) return true;
            task.Disable();
            // Disabling counts as successful unless the task still reports Enabled afterwards.
            return task.State != Windows.ApplicationModel.StartupTaskState.Enabled;
        }

        if (task.State == Windows.ApplicationModel.StartupTaskState.Enabled) return true;
        // In these two states, false is returned without calling RequestEnableAsync.
        if (task.State == Windows.ApplicationModel.StartupTaskState.DisabledByUser) return false;
        if (task.State == Windows.ApplicationModel.StartupTaskState.DisabledByPolicy) return false;

        // Success means the state returned by the request is Enabled.
        var state = await task.RequestEnableAsync();
        return state == Windows.ApplicationModel.StartupTaskState.Enabled;
    }

    private Windows.ApplicationModel.StartupTask? Task()
    {
        if (_task != null) return _task;
        // Blocks the calling thread until GetAsync completes. A failed lookup returns null and
        // leaves the cache empty, so the next call tries again.
        try { _task = Windows.ApplicationModel.StartupTask.GetAsync(_taskId).AsTask().ConfigureAwait(false).GetAwaiter().GetResult(); }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or System.Runtime.InteropServices.COMException) { return null; }
        return _task;
    }

}
