using System.Globalization;
using System.Text;
using System.Text.Json;
using Talvivex.Settings;
using Talvivex.Utilities;

namespace Talvivex.Telemetry;

/// <summary>
/// Writes an anonymized crash report when the app dies unexpectedly.
/// </summary>
/// <remarks>
/// <para>
/// A managed <c>Exception</c> escaping a thread or a background <c>Task</c> is
/// caught by the installed handlers and written as a structured report that is
/// sent on a later launch. Signal-level crashes are recorded as entries in a
/// separate log, which is uploaded the same way.
/// </para>
/// <para>Never records what was on screen, on the clipboard, or what was annotated.</para>
/// </remarks>
public sealed class CrashReporter
{
    /// <summary>Oldest reports are dropped past this count so a crash loop cannot fill the disk.</summary>
    public const int MaxReportsOnDisk = 10;

    /// <summary>Enough to diagnose a launch-time failure, no more.</summary>
    public const int MaxUploadsPerLaunch = 5;

    /// <summary>
    /// Limits on free text in a report; longer values are cut to this many characters after line
    /// breaks become spaces.
    /// </summary>
    public const int MaxReasonLength = 500;
    public const int MaxThreadLength = 200;
    /// <summary>
    /// Frames past this count are dropped from both JSON reports and signal-log entries.
    /// </summary>
    public const int MaxStackFrames = 50;
    /// <summary>
    /// Sorts chronologically under ordinal comparison, which pruning and upload order rely on.
    /// Example: 2024-03-05 14:07:09.1234 gives "20240305-140709-1234". Two reports in the same
    /// ten-thousandth of a second share a name and the later one replaces the earlier.
    /// </summary>
    public const string FileNameFormat = "yyyyMMdd-HHmmss-ffff";

    /// <summary>
    /// Separator written before each entry of the signal log. When reading the log
    /// back this is what tells entries apart.
    /// </summary>
    public const string SignalLogEntryMarker = "=== talvivex-crash\n";

    /// <summary>
    /// Log that holds signal-level crash entries, each introduced by
    /// <see cref="SignalLogEntryMarker"/>.
    /// </summary>
    public const string SignalLogFileName = "crash-signal.log";

    /// <summary>
    /// Shared so every report and payload is serialized the same way.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        WriteIndented = true,
    };

    private readonly AppSettings _settings;
    private readonly HttpClient _httpClient;
    /// <summary>
    /// Called at send time only, so the identifier never lands in a file on disk.
    /// </summary>
    private readonly Func<string> _installationId;
    /// <summary>
    /// Injectable so file names, and the order they sort in, can be controlled.
    /// </summary>
    private readonly Func<DateTimeOffset> _clock;

    private readonly object _gate = new();
    private bool _installed;

    public CrashReporter(
        AppSettings settings,
        HttpClient httpClient,
        Func<string> installationId,
        string? reportsDirectory = null,
        Func<DateTimeOffset>? clock = null)
    {
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(httpClient);
        ArgumentNullException.ThrowIfNull(installationId);

        _settings = settings;
        _httpClient = httpClient;
        _installationId = installationId;
        ReportsDirectory = string.IsNullOrEmpty(reportsDirectory)
            ? AppPaths.CrashReportsDirectory
            : reportsDirectory;
        // Defaults to UTC so file names do not jump or repeat across a daylight-saving change.
        _clock = clock ?? (() => DateTimeOffset.UtcNow);
    }

    /// <summary>
    /// The process-wide reporter, assigned by the shell.
    /// </summary>
    public static CrashReporter? Shared { get; set; }

    public string ReportsDirectory { get; }

    public string SignalLogPath => Path.Combine(ReportsDirectory, SignalLogFileName);

    /// <summary>
    /// The version, operating system and architecture recorded with every report.
    /// </summary>
    public IReadOnlyDictionary<string, string> CapturedEnvironment => new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["appVersion"] = BuildInfo.Version,
        ["platform"] = "windows",
        ["osVersion"] = BuildInfo.OperatingSystemVersion,
        ["arch"] = BuildInfo.Architecture,
    };

    /// <summary>
    /// Hooks unhandled exceptions from any thread in the process, including the
    /// thread pool. Safe to call more than once.
    /// </summary>
    public void Install()
    {
        // The flag is flipped under the lock so two concurrent calls cannot both subscribe; the
        // subscription itself runs outside it.
        lock (_gate)
        {
            if (_installed)
            {
                return;
            }

            _installed = true;
        }

        AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;
        TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;
        // Creates the log at install time so it already exists when a signal-level crash needs to
        // append to it.
        EnsureSignalLog();
    }

    /// <summary>
    /// Creates the signal log with a version header when it does not exist yet.
    /// </summary>
    public void EnsureSignalLog()
    {
        try
        {
            Directory.CreateDirectory(ReportsDirectory);
            // An existing log keeps its header; writing another would be read as stray lines
            // before the first marker.
            if (File.Exists(SignalLogPath))
            {
                return;
            }

            // This header has no marker in front of it, so on upload it becomes the first split
            // piece. With no stack lines, parsing it returns null and it is skipped.
            var header = $"version={BuildInfo.Version} os={BuildInfo.OperatingSystemVersion} arch={BuildInfo.Architecture}\n";
            File.AppendAllText(SignalLogPath, header);
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// Detaches the handlers so a later instance in the same process does
    /// not route into a dead reporter.
    /// </summary>
    public void Uninstall()
    {
        lock (_gate)
        {
            if (!_installed)
            {
                return;
            }

            // Cleared before detaching, which lets Install run again afterwards.
            _installed = false;
        }

        AppDomain.CurrentDomain.UnhandledException -= OnUnhandledException;
        TaskScheduler.UnobservedTaskException -= OnUnobservedTaskException;
    }

    /// <summary>
    /// Writes a report to disk without touching the network. Does nothing while
    /// analytics is disabled.
    /// </summary>
    /// <param name="kind">
    /// <c>"exception"</c> for a managed exception captured by a handler,
    /// <c>"task"</c> for an exception that escaped a <c>Task</c>.
    /// </param>
    /// <param name="exceptionName">
    /// The exception's type name.
    /// </param>
    /// <param name="thread">
    /// Thread name only — never ids, handles or anything else that
    /// fingerprints a machine.
    /// </param>
    public void Persist(
        string kind,
        string exceptionName,
        string reason,
        IReadOnlyList<string> stack,
        string thread)
    {
        // With analytics off nothing reaches the disk, not just the network.
        if (!_settings.SendAnalytics)
        {
            return;
        }

        try
        {
            Directory.CreateDirectory(ReportsDirectory);
            // Runs before the write, so the directory holds at most MaxReportsOnDisk files once
            // this report is added.
            PruneOldReports(ReportsDirectory);

            var stamp = _clock().ToString(FileNameFormat, CultureInfo.InvariantCulture);
            var fileName = $"crash-{stamp}.json";
            var path = Path.Combine(ReportsDirectory, fileName);

            var document = new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["kind"] = kind,
                ["exceptionName"] = exceptionName,
                ["reason"] = ScrubFreeText(reason ?? string.Empty, MaxReasonLength),
                ["stack"] = string.Join('\n', (stack ?? Array.Empty<string>()).Take(MaxStackFrames)),
                ["thread"] = ScrubFreeText(thread ?? string.Empty, MaxThreadLength),
            };

            // Environment keys are written last, so they replace any field with the same name.
            foreach (var (key, value) in CapturedEnvironment)
            {
                document[key] = value;
            }

            // Write to a temporary file and rename into place so a process
            // killed mid-write leaves nothing that fails to parse.
            var temporaryPath = path + ".tmp";
            File.WriteAllText(temporaryPath, JsonSerializer.Serialize(document, SerializerOptions));
            File.Move(temporaryPath, path, overwrite: true);
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// Removes every pending report and the signal log, without sending anything.
    /// </summary>
    public void PurgePendingReports()
    {
        // Deletes every file in the directory, not only .json reports.
        foreach (var path in ListDirectory())
        {
            AppPaths.Delete(path);
        }

        AppPaths.Delete(SignalLogPath);
    }

    /// <summary>
    /// Removes CR and LF so the value cannot break the signal log's line-based format. The limit
    /// counts UTF-16 characters, so a surrogate pair can be split at the cut.
    /// </summary>
    public static string ScrubFreeText(string value, int limit)
    {
        var cleaned = value.Replace('\r', ' ').Replace('\n', ' ');
        // A value of at most the limit comes back unchanged apart from its line breaks.
        return cleaned.Length <= limit ? cleaned : cleaned[..limit];
    }

    /// <summary>
    /// Any I/O or permission failure gives an empty list, so callers see "nothing pending" rather
    /// than an exception.
    /// </summary>
    private List<string> ListDirectory()
    {
        try
        {
            return Directory.Exists(ReportsDirectory)
                ? Directory.GetFiles(ReportsDirectory).ToList()
                : new List<string>();
        }
        catch (IOException)
        {
            return new List<string>();
        }
        catch (UnauthorizedAccessException)
        {
            return new List<string>();
        }
    }

    private void OnUnhandledException(object sender, UnhandledExceptionEventArgs args)
    {
        // Only managed exceptions are recorded here.
        if (args.ExceptionObject is not Exception exception)
        {
            return;
        }

        Persist(
            kind: "exception",
            exceptionName: exception.GetType().FullName ?? exception.GetType().Name,
            reason: exception.Message,
            stack: StackLines(exception),
            thread: CurrentThreadName());
    }

    private void OnUnobservedTaskException(
        object? sender,
        UnobservedTaskExceptionEventArgs args)
    {
        // The aggregate wrapper was never thrown, so type, message and stack come from the
        // exception it carries.
        var exception = args.Exception.InnerException ?? args.Exception;
        Persist(
            kind: "task",
            exceptionName: exception.GetType().FullName ?? exception.GetType().Name,
            reason: exception.Message,
            stack: StackLines(exception),
            thread: CurrentThreadName());

        // Mark it observed so the runtime does not escalate it further.
        args.SetObserved();
    }

    private static IReadOnlyList<string> StackLines(Exception exception)
    {
        var trace = exception.StackTrace;
        if (string.IsNullOrEmpty(trace))
        {
            return Array.Empty<string>();
        }

        var lines = new List<string>();
        // Trimming also drops the '\r' left behind by CRLF line endings.
        lines.AddRange(trace.Split('\n', StringSplitOptions.RemoveEmptyEntries)
            .Select(line => line.Trim()));
        return lines;
    }

    private static string CurrentThreadName()
    {
        var managedThread = System.Threading.Thread.CurrentThread.Name;
        // Returns only the thread's name, never an id.
        return string.IsNullOrEmpty(managedThread) ? "unnamed" : managedThread!;
    }

    /// <summary>
    /// Appends one entry to the signal log: the marker, a version header, a
    /// <c>kind=… name=… reason=…</c> line, then one stack frame per line.
    /// </summary>
    public void AppendSignalEntry(string kind, string name, string reason, IReadOnlyList<string> stack)
    {
        try
        {
            Directory.CreateDirectory(ReportsDirectory);

            var entry = new StringBuilder();
            entry.Append(SignalLogEntryMarker);
            entry.Append($"version={BuildInfo.Version} os={BuildInfo.OperatingSystemVersion} arch={BuildInfo.Architecture}\n");
            // Reason is scrubbed so it stays on one line, but kind and name are written as given;
            // a space in either shifts the key=value pairs when the entry is parsed.
            entry.Append($"kind={kind} name={name} reason={ScrubFreeText(reason, MaxReasonLength)}\n");
            foreach (var frame in stack.Take(MaxStackFrames))
            {
                entry.Append(frame).Append('\n');
            }

            File.AppendAllText(SignalLogPath, entry.ToString());
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// Reads one signal-log entry.
    /// </summary>
    /// <remarks>
    /// Returns <c>null</c> for an entry with nothing after its header lines.
    /// </remarks>
    public static SignalLogInfo? ParseSignalEntry(string entry)
    {
        // Lines are expected without the leading marker, because the upload split removes it.
        var lines = entry.Split('\n').ToList();

        string? appVersion = null, osVersion = null, arch = null;
        if (lines.Count > 0 && lines[0].StartsWith("version=", StringComparison.Ordinal))
        {
            // Values are cut at spaces. A key whose '=' is at position 0 or missing is skipped.
            foreach (var pair in lines[0].Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                var equals = pair.IndexOf('=');
                if (equals <= 0)
                {
                    continue;
                }

                var key = pair[..equals];
                var value = pair[(equals + 1)..];
                switch (key)
                {
                    case "version": appVersion = value; break;
                    // The writer uses "os"; "osVersion" is accepted as well.
                    case "osVersion" or "os": osVersion = value; break;
                    case "arch": arch = value; break;
                }
            }

            lines.RemoveAt(0);
        }

        var kind = "signal";
        var name = "signal";
        var reason = string.Empty;
        if (lines.Count > 0 && lines[0].StartsWith("kind=", StringComparison.Ordinal))
        {
            // The reason is written last and may hold spaces, so it is the rest of the line.
            var fields = lines[0];
            var reasonAt = fields.IndexOf(" reason=", StringComparison.Ordinal);
            if (reasonAt >= 0)
            {
                reason = fields[(reasonAt + " reason=".Length)..];
                fields = fields[..reasonAt];
            }

            foreach (var pair in fields.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                var equals = pair.IndexOf('=');
                if (equals <= 0)
                {
                    continue;
                }

                var key = pair[..equals];
                var value = pair[(equals + 1)..];
                switch (key)
                {
                    case "kind": kind = value; break;
                    case "name": name = value; break;
                    case "reason": reason = value; break;
                }
            }

            lines.RemoveAt(0);
        }

        // Empty lines are dropped, so an entry with only header lines yields null.
        var stackLines = lines.Where(line => line.Length > 0).ToList();
        if (stackLines.Count == 0)
        {
            return null;
        }

        return new SignalLogInfo(kind, name, reason, stackLines, appVersion, osVersion, arch);
    }

    public sealed record SignalLogInfo(
        string Kind,
        string Name,
        string Reason,
        IReadOnlyList<string> StackLines,
        string? AppVersion,
        string? OsVersion,
        string? Arch);

    /// <summary>
    /// Sends the pending JSON reports and signal-log entries when analytics is enabled.
    /// </summary>
    public void UploadPendingReports()
    {
        if (!_settings.SendAnalytics)
        {
            return;
        }

        // JSON reports go first, so they use the shared endpoint before the signal log.
        var endpoint = Endpoint("api/v1/crashes");
        UploadJsonReports(endpoint);
        UploadSignalLog(endpoint);
    }

    public Uri Endpoint(string relativePath) => TelemetryEndpoint.Resolve(_settings, relativePath);

    /// <summary>
    /// Uploads the JSON reports on disk, oldest first, up to the per-launch cap.
    /// </summary>
    public void UploadJsonReports(Uri endpoint)
    {
        // Only .json files count here; .tmp leftovers and the signal log are ignored.
        var pending = ListDirectory()
            .Where(path => path.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
            .OrderBy(Path.GetFileName, StringComparer.Ordinal)
            .ToList();

        if (pending.Count == 0)
        {
            return;
        }

        var environment = CapturedEnvironment;

        // The cap counts deleted unparsable files too, so a run of broken reports uses up this
        // launch's slots.
        foreach (var path in pending.Take(MaxUploadsPerLaunch))
        {
            Dictionary<string, JsonElement>? document;
            try
            {
                document = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(File.ReadAllText(path));
            }
            catch (IOException)
            {
                document = null;
            }
            catch (JsonException)
            {
                document = null;
            }

            if (document is null)
            {
                // A report that does not parse is unsendable forever; keep
                // the disk cap honest.
                AppPaths.Delete(path);
                continue;
            }

            // Stamped at send time, never written into the file.
            var payload = new Dictionary<string, JsonElement>(document, StringComparer.Ordinal)
            {
                ["installationId"] = JsonSerializer.SerializeToElement(_installationId()),
            };

            foreach (var (key, value) in environment)
            {
                // Values already in the file win; the current environment only fills in what is
                // missing.
                if (!payload.ContainsKey(key))
                {
                    payload[key] = JsonSerializer.SerializeToElement(value);
                }
            }

            var body = JsonSerializer.Serialize(payload, SerializerOptions);
            // The file is kept when the post fails and is retried on a later launch.
            if (Post(body, endpoint))
            {
                AppPaths.Delete(path);
            }
        }
    }

    /// <summary>
    /// Uploads the entries in <c>crash-signal.log</c>, up to the per-launch cap.
    /// </summary>
    public void UploadSignalLog(Uri endpoint)
    {
        string contents;
        try
        {
            if (!File.Exists(SignalLogPath))
            {
                return;
            }

            contents = File.ReadAllText(SignalLogPath);
        }
        catch (IOException)
        {
            return;
        }
        catch (UnauthorizedAccessException)
        {
            return;
        }

        if (string.IsNullOrEmpty(contents))
        {
            return;
        }

        var entries = contents
            .Split(new[] { SignalLogEntryMarker }, StringSplitOptions.RemoveEmptyEntries)
            .Where(entry => entry.Length > 0)
            .ToList();

        // Set by any sent entry, so with null entries skipped it does not mean every entry went
        // out.
        var allSent = false;
        foreach (var entry in entries.Take(MaxUploadsPerLaunch))
        {
            var parsed = ParseSignalEntry(entry);
            if (parsed is null)
            {
                continue;
            }

            var body = EncodeSignalPayload(parsed);
            if (!Post(body, endpoint))
            {
                // Stops on the first failed post and leaves the log intact for the next launch.
                return;
            }

            allSent = true;
        }

        // A backlog larger than one launch's cap keeps the entries not yet sent for the next
        // launch; the sent ones are dropped so they do not go out again.
        if (allSent && entries.Count <= MaxUploadsPerLaunch)
        {
            AppPaths.Delete(SignalLogPath);
        }
        else if (allSent)
        {
            try
            {
                File.WriteAllText(SignalLogPath, string.Concat(entries.Skip(MaxUploadsPerLaunch).Select(entry => SignalLogEntryMarker + entry)));
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }
    }

    public bool Post(string payload, Uri endpoint)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, endpoint);
        request.Headers.TryAddWithoutValidation("X-Platform", "windows");
        request.Content = new StringContent(payload, Encoding.UTF8, "application/json");
        // Blocks the calling thread for up to 20 seconds per report.
        return TelemetryHttp.PostAsync(_httpClient, request, TimeSpan.FromSeconds(20)).GetAwaiter().GetResult();
    }

    private string EncodeSignalPayload(SignalLogInfo info)
    {
        var payload = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["kind"] = info.Kind,
            ["exceptionName"] = info.Name,
            ["reason"] = info.Reason,
            ["stack"] = string.Join('\n', info.StackLines),
            ["thread"] = string.Empty,
            ["installationId"] = _installationId(),
            ["platform"] = "windows",
        };

        if (info.AppVersion is not null)
        {
            payload["appVersion"] = info.AppVersion;
        }

        if (info.OsVersion is not null)
        {
            payload["osVersion"] = info.OsVersion;
        }

        if (info.Arch is not null)
        {
            payload["arch"] = info.Arch;
        }

        return JsonSerializer.Serialize(payload, SerializerOptions);
    }

    private void PruneOldReports(string directory)
    {
        var existing = ListDirectory();
        // Below the cap nothing is removed. At the cap, enough are removed to leave room for one
        // new file.
        if (existing.Count < MaxReportsOnDisk)
        {
            return;
        }

        // file names carry the crash time and sort chronologically
        var stale = existing
            .OrderBy(Path.GetFileName, StringComparer.Ordinal)
            .Take(existing.Count + 1 - MaxReportsOnDisk);

        foreach (var path in stale)
        {
            AppPaths.Delete(path);
        }
    }
}
