/*
 * Records usage events while analytics consent is on, keeps them as a JSON list in a file, and
 * posts them in batches to a telemetry endpoint. Every read-modify-write of that file runs as one
 * step on a single chained task held in _queue, so tracking, flushing and purging never
 * interleave, and Drain blocks until the steps queued so far have finished. Track appends to the
 * store, and a 30-second timer started by Start or the first Track enqueues flushes. A flush
 * deletes rows only after the post succeeds, and turning consent off stops the timer and empties
 * the store.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Talvivex.Settings;

namespace Talvivex.Telemetry;

public sealed class AnalyticsClient : IDisposable
{
    /// <summary>
    /// The store is capped at 200 events, dropping the oldest first, and each post carries at most
    /// the 50 oldest, so a full store needs four accepted flushes to empty.
    /// </summary>
    public const int MaxPendingEvents = 200;
    public const int MaxBatchEvents = 50;
    public const int FlushIntervalSeconds = 30;

    public const string AppStarted = "app_started";
    public const string CaptureStarted = "capture_started";
    public const string CaptureCompleted = "capture_completed";
    public const string CaptureAbandoned = "capture_abandoned";
    public const string ScreenshotCopied = "screenshot_copied";
    public const string ScreenshotSaved = "screenshot_saved";
    public const string ShareStarted = "share_started";
    public const string ShareLinkCopied = "share_link_copied";
    public const string ConsentChanged = "consent_changed";


    private static readonly JsonSerializerOptions SerializerOptions = new() { WriteIndented = false };
    private readonly AppSettings _settings;
    private readonly string _storagePath;
    private readonly HttpClient _httpClient;
    /// <summary>
    /// This is invoked on every flush, so the identifier is read at send time rather than fixed at
    /// construction.
    /// </summary>
    private readonly Func<string> _installationId;
    private readonly CrashReporter? _crashReporter;
    /// <summary>
    /// This is injectable so the timestamps that Matches compares can be made deterministic; it
    /// defaults to UTC now.
    /// </summary>
    private readonly Func<DateTimeOffset> _clock;

    private System.Threading.Timer? _timer;
    private bool _disposed;
    private readonly object _gate = new();
    /// <summary>
    /// This is the tail of the serial work chain; each Enqueue replaces it under _gate with a
    /// continuation of the previous tail.
    /// </summary>
    private Task _queue = Task.CompletedTask;

    public AnalyticsClient(AppSettings settings, string storagePath, HttpClient httpClient, Func<string> installationId,
        CrashReporter? crashReporter = null, Func<DateTimeOffset>? clock = null)
    {
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(httpClient);
        ArgumentNullException.ThrowIfNull(installationId);
        _settings = settings;
        _storagePath = storagePath;
        _httpClient = httpClient;
        _installationId = installationId;
        _crashReporter = crashReporter;
        _clock = clock ?? (() => DateTimeOffset.UtcNow);
    }

    public static AnalyticsClient? Shared { get; set; }

    public bool IsEnabled => _settings.SendAnalytics;

    public TimeSpan FlushInterval => TimeSpan.FromSeconds(FlushIntervalSeconds);

    public string StoragePath => _storagePath ?? string.Empty;

    /// <summary>
    /// When consent is off this does nothing, so the timer only exists while analytics is enabled.
    /// </summary>
    public void Start()
    {
        if (!IsEnabled)
        {
            return;
        }

        EnsureFlushTimer();
    }

    /// <summary>
    /// The timer is stopped before the final flush is queued, so no tick can add a second flush
    /// after it; the flush itself is not waited for.
    /// </summary>
    public void Stop()
    {
        StopTimer();
        Flush(synchronous: false);
    }

    /// <summary>
    /// The setting is written before anything else, so the Track and Start calls that follow see
    /// the new consent value.
    /// </summary>
    public void ApplyConsentChange(bool enabled)
    {
        var wasEnabled = IsEnabled;
        _settings.SendAnalytics = enabled;

        if (enabled)
        {
            TrackConsentChanged(true);
            Start();
            return;
        }

        // Turning off something that was already off returns early and leaves the store and crash
        // reports untouched.
        if (!wasEnabled)
        {
            return;
        }

        TrackConsentChanged(false);
        StopTimer();
        // This runs synchronously, so when the method returns the queued steps have finished and
        // the store file holds an empty list.
        PurgePending(synchronous: true);
        _crashReporter?.PurgePendingReports();
    }

    /// <summary>
    /// The synchronous form waits for the queued steps and then writes an empty list directly on
    /// the caller's thread. The asynchronous form queues the empty write behind them, so steps
    /// already queued still run first.
    /// </summary>
    public void PurgePending(bool synchronous = true)
    {
        if (synchronous)
        {
            Drain();
            Save([]);
        }
        else
        {
            Enqueue(() =>
            {
                Save([]);
                return Task.CompletedTask;
            });
        }
    }

    /// <summary>
    /// A null or empty name, or consent being off, drops the call without touching the store.
    /// </summary>
    public void Track(string name, IReadOnlyDictionary<string, string>? properties = null)
    {
        if (string.IsNullOrEmpty(name))
        {
            return;
        }

        if (!IsEnabled)
        {
            return;
        }

        EnsureFlushTimer();
        // The time and a copy of the properties are taken on the caller's thread. The queued step
        // may run later, and a caller changing its dictionary afterwards must not alter the
        // recorded event.
        var timestamp = _clock();
        var payload = properties is null
            ? null
            : new Dictionary<string, string>(properties, StringComparer.Ordinal);

        Enqueue(() =>
        {
            var pending = LoadPending();
            pending.Add(AnalyticsPendingEvent.Create(name, timestamp, payload));

            // For example, with 200 rows stored, the new row makes 201, so RemoveRange(0, 1)
            // removes the single oldest row.
            if (pending.Count > MaxPendingEvents)
            {
                pending.RemoveRange(0, pending.Count - MaxPendingEvents);
            }

            Save(pending);
            return Task.CompletedTask;
        });
    }

    public void TrackAppStarted() => Track(AppStarted);

    public void TrackCaptureStarted(string mode) => TrackWithMode(CaptureStarted, mode);

    public void TrackCaptureCompleted(string mode) => TrackWithMode(CaptureCompleted, mode);

    public void TrackCaptureAbandoned(string mode) => TrackWithMode(CaptureAbandoned, mode);

    public void TrackScreenshotCopied() => Track(ScreenshotCopied);

    public void TrackScreenshotSaved() => Track(ScreenshotSaved);

    public void TrackShareStarted() => Track(ShareStarted);

    public void TrackShareLinkCopied() => Track(ShareLinkCopied);

    public void TrackConsentChanged(bool enabled) => Track(ConsentChanged, new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["enabled"] = enabled ? "true" : "false",
    });

    /// <summary>
    /// Flush runs only when consent is on, and the network timeout defaults to 15 seconds. With
    /// synchronous set, the caller blocks until this flush and everything queued before it have
    /// run.
    /// </summary>
    public void Flush(bool synchronous = false, TimeSpan? networkTimeout = null)
    {
        if (!IsEnabled)
        {
            return;
        }

        var timeout = networkTimeout ?? TimeSpan.FromSeconds(15);
        Enqueue(() => FlushCoreAsync(timeout));

        if (synchronous)
        {
            Drain();
        }
    }

    // Test seam: read the persisted queue after the background writers have drained.
    public int PendingCountForTesting()
    {
        Drain();
        return LoadPending().Count;
    }

    public IReadOnlyList<AnalyticsPendingEvent> PendingForTesting()
    {
        Drain();
        return LoadPending();
    }

    /// <summary>
    /// Every analytics event name.
    /// </summary>
    public static IReadOnlyList<string> RequiredEventNames { get; } =
    [
        AppStarted,
        CaptureStarted,
        CaptureCompleted,
        CaptureAbandoned,
        ScreenshotCopied,
        ScreenshotSaved,
        ShareStarted,
        ShareLinkCopied,
        ConsentChanged,
    ];

    /// <summary>
    /// Disposing is idempotent and does not flush. It disposes the HttpClient it was given, so that
    /// instance must not be used elsewhere afterwards.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        StopTimer();
        _httpClient.Dispose();
    }

    /// <summary>
    /// A null mode is recorded as an empty string so the stored properties never hold a null value.
    /// </summary>
    private void TrackWithMode(string name, string mode) => Track(name, new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["mode"] = mode ?? string.Empty,
    });

    public Uri EventsEndpoint() => Endpoint("api/v1/events");

    public Uri Endpoint(string relativePath) => TelemetryEndpoint.Resolve(_settings, relativePath);

    /// <summary>
    /// The check and the creation happen under _gate, so concurrent Track calls create only one
    /// timer. The first tick fires one interval after creation, not immediately.
    /// </summary>
    private void EnsureFlushTimer()
    {
        lock (_gate)
        {
            if (_timer is not null)
            {
                return;
            }

            _timer = new System.Threading.Timer(_ => Flush(synchronous: false), null, FlushInterval, FlushInterval);
        }
    }

    private void StopTimer()
    {
        lock (_gate)
        {
            _timer?.Dispose();
            _timer = null;
        }
    }

    /// <summary>
    /// TaskContinuationOptions.None runs the continuation even when the previous step faulted, so
    /// one failing step does not stop the ones behind it. Unwrap makes the next step wait for the
    /// whole async work, not just for the delegate to return its Task.
    /// </summary>
    private void Enqueue(Func<Task> work)
    {
        lock (_gate)
        {
            _queue = _queue.ContinueWith(_ => work(), CancellationToken.None, TaskContinuationOptions.None, TaskScheduler.Default).Unwrap();
        }
    }

    /// <summary>
    /// Only the tail captured at call time is awaited, so work queued after this point may still be
    /// running on return. The call blocks the caller's thread.
    /// </summary>
    private void Drain()
    {
        Task snapshot;
        lock (_gate)
        {
            snapshot = _queue;
        }

        try
        {
            snapshot.GetAwaiter().GetResult();
        }
        catch (Exception)
        {
            // The queue absorbs its own failures; a faulted write must not cascade into callers.
        }
    }

    private async Task FlushCoreAsync(TimeSpan networkTimeout)
    {
        var pending = LoadPending();
        if (pending.Count == 0)
        {
            return;
        }

        // Appending happens at the end and trimming at the front, so Take picks the oldest rows.
        // For example, with 120 stored, 50 are sent now and 70 remain for later flushes.
        var batch = pending.Take(MaxBatchEvents).ToList();
        using var request = new HttpRequestMessage(HttpMethod.Post, EventsEndpoint());
        request.Headers.Add("X-App-Version", Talvivex.Utilities.BuildInfo.Version);
        request.Headers.Add("X-Platform", "windows");
        request.Content = new StringContent(EncodeBatch(batch), Encoding.UTF8, "application/json");

        // When the post fails, the store is left as it was, so the same rows are sent again on a
        // later flush.
        if (!await TelemetryHttp.PostAsync(_httpClient, request, networkTimeout).ConfigureAwait(false))
        {
            return;
        }

        // Accepted: drop the rows we sent, keeping anything recorded while the request was in flight.
        var current = LoadPending();
        // Each sent row removes at most one matching stored row. Rows already trimmed away while
        // the request was in flight find no match and are skipped.
        foreach (var sent in batch)
        {
            var index = current.FindIndex(candidate => Matches(candidate, sent));
            if (index >= 0)
            {
                current.RemoveAt(index);
            }
        }

        Save(current);
    }

    // Records carry no per-event identifier, so a field-for-field match decides which rows to drop.
    private static bool Matches(AnalyticsPendingEvent left, AnalyticsPendingEvent right)
    {
        if (!string.Equals(left.Name, right.Name, StringComparison.Ordinal))
        {
            return false;
        }

        if (!string.Equals(left.Timestamp, right.Timestamp, StringComparison.Ordinal))
        {
            return false;
        }

        if (left.Properties.Count != right.Properties.Count)
        {
            return false;
        }

        foreach (var (key, value) in left.Properties)
        {
            if (!right.Properties.TryGetValue(key, out var other))
            {
                return false;
            }

            if (!string.Equals(value, other, StringComparison.Ordinal))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// The JSON body has the form {"installationId": ..., "events": [{"name", "ts", "properties"},
    /// ...]}, with the key names spelled out here rather than taken from the record.
    /// </summary>
    private string EncodeBatch(IReadOnlyList<AnalyticsPendingEvent> batch)
    {
        var payload = new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            ["installationId"] = _installationId(),
            ["events"] = batch.Select(entry => new Dictionary<string, object?>(StringComparer.Ordinal)
            {
                ["name"] = entry.Name,
                ["ts"] = entry.Timestamp,
                ["properties"] = entry.Properties,
            }).ToArray(),
        };

        return JsonSerializer.Serialize(payload, SerializerOptions);
    }

    /// <summary>
    /// An unset path always yields an empty list, so without storage nothing is ever kept or sent.
    /// </summary>
    private List<AnalyticsPendingEvent> LoadPending()
    {
        if (string.IsNullOrEmpty(_storagePath))
        {
            return [];
        }

        try
        {
            if (!File.Exists(_storagePath))
            {
                return [];
            }

            var content = File.ReadAllText(_storagePath);
            if (string.IsNullOrWhiteSpace(content))
            {
                return [];
            }

            // If the JSON is malformed, an empty list comes back, and the next Save overwrites the
            // unreadable content.
            return JsonSerializer.Deserialize<List<AnalyticsPendingEvent>>(content) ?? [];
        }
        catch (IOException)
        {
            // Unreadable store: start empty and let the next write replace it.
            return [];
        }
        catch (UnauthorizedAccessException)
        {
            return [];
        }
        catch (JsonException)
        {
            return [];
        }
    }

    /// <summary>
    /// The JSON is written to a sibling .tmp file and then moved over the store, so a write
    /// interrupted partway leaves the previous file in place instead of a truncated one.
    /// </summary>
    private void Save(List<AnalyticsPendingEvent> events)
    {
        if (string.IsNullOrEmpty(_storagePath))
        {
            return;
        }

        try
        {
            var directory = Path.GetDirectoryName(_storagePath);
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }

            var json = JsonSerializer.Serialize(events, SerializerOptions);
            var temp = _storagePath + ".tmp";
            File.WriteAllText(temp, json);
            File.Move(temp, _storagePath, overwrite: true);
        }
        catch (IOException)
        {
            // Best effort: a full disk or locked file must not break capture or the UI.
        }
        catch (UnauthorizedAccessException)
        {
        }
    }
}

// C# positional properties serialise under their parameter names, so the wire shape must be
// declared explicitly.
public sealed record AnalyticsPendingEvent(
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("ts")] string Timestamp,
    [property: JsonPropertyName("properties")] Dictionary<string, string> Properties)
{
    /// <summary>
    /// The timestamp is stored already formatted to whole seconds in UTC. Null properties become an
    /// empty dictionary, so events built here always have a non-null Properties.
    /// </summary>
    public static AnalyticsPendingEvent Create(string name, DateTimeOffset timestamp, IReadOnlyDictionary<string, string>? properties)
    {
        return new AnalyticsPendingEvent(
            name,
            AnalyticsTimestamp.Format(timestamp),
            ToDictionary(properties));
    }

    /// <summary>
    /// The copy uses ordinal keys, so a source dictionary with a case-insensitive comparer is not
    /// carried over.
    /// </summary>
    private static Dictionary<string, string> ToDictionary(IReadOnlyDictionary<string, string>? properties)
    {
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        if (properties is null)
        {
            return result;
        }

        foreach (var (key, value) in properties)
        {
            result[key] = value;
        }

        return result;
    }
}
