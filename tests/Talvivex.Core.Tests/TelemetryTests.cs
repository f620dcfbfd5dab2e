/*
 * Tests AnalyticsClient and CrashReporter against an ApiServer that each test starts, with
 * settings pointing at its base URL and analytics consent on. Events are queued in a pending file
 * and delivered by Flush. Crash reports are written as JSON files or appended to a signal log,
 * then sent by UploadPendingReports, after which the delivered files and log are gone. The tests
 * check what the server recorded and in what order, that consent off keeps nothing, that
 * undelivered events stay pending, and that unobserved task faults are captured.
 */
using Talvivex.Settings;
using Talvivex.Telemetry;

namespace Talvivex.Core.Tests;

public sealed class TelemetryTests : IAsyncLifetime
{
    private readonly TempDirectory _temp = new();
    private ApiServer _server = null!;
    private AppSettings _settings = null!;

    public async Task InitializeAsync()
    {
        _server = await ApiServer.StartAsync();
        _settings = new AppSettings(new JsonFileSettingsStore(_temp.File("settings.json"), AppSettings.RegisteredDefaults));
        _settings.ApiBaseUrl = _server.BaseUrl;
        _settings.SendAnalytics = true;
    }

    public async Task DisposeAsync()
    {
        await _server.DisposeAsync();
        _temp.Dispose();
    }

    /// <summary>
    /// Every client shares one pending-events file and a fixed installation id.
    /// </summary>
    private AnalyticsClient Analytics() => new(_settings, _temp.File("pending-events.json"), new HttpClient(), () => "installation-1");

    [Fact]
    public void TrackedEventsReachTheServerAndLeaveNothingPending()
    {
        using var analytics = Analytics();
        analytics.TrackCaptureStarted("region");
        analytics.TrackScreenshotSaved();

        // The assertions rely on the synchronous flush having finished delivery before they read
        // the server store.
        analytics.Flush(synchronous: true);

        Assert.Equal(0, analytics.PendingCountForTesting());
        Assert.Equal([AnalyticsClient.CaptureStarted, AnalyticsClient.ScreenshotSaved],
            _server.Store.Events.Select(entry => entry.GetProperty("name").GetString()));
        Assert.Equal("region", _server.Store.Events.First().GetProperty("properties").GetProperty("mode").GetString());
    }

    [Fact]
    public void WithConsentOffNothingIsKeptOrSent()
    {
        _settings.SendAnalytics = false;
        using var analytics = Analytics();

        analytics.TrackAppStarted();
        analytics.Flush(synchronous: true);

        Assert.Equal(0, analytics.PendingCountForTesting());
        // With consent off the pending file is never created, not just left empty.
        Assert.False(File.Exists(analytics.StoragePath));
        Assert.Empty(_server.Store.Events);
    }

    [Fact]
    public async Task EventsTheServerDidNotTakeStayPendingForTheNextFlush()
    {
        using var analytics = Analytics();
        // Stopping the server first makes delivery fail; the 2 second timeout keeps the flush
        // short.
        await _server.DisposeAsync();
        analytics.TrackAppStarted();

        analytics.Flush(synchronous: true, networkTimeout: TimeSpan.FromSeconds(2));

        Assert.Equal(1, analytics.PendingCountForTesting());
        // A fresh server is started so that DisposeAsync has a live one to dispose.
        _server = await ApiServer.StartAsync();
    }

    [Fact]
    public void APersistedCrashReportIsDeliveredAndItsFileDeleted()
    {
        var reports = _temp.File("crashes");
        var reporter = new CrashReporter(_settings, new HttpClient(), () => "installation-1", reports);
        reporter.Persist("exception", "InvalidOperationException", "capture failed", ["at Capture()", "at Main()"], "main");
        // Persist writes one JSON file per report into the reports folder.
        Assert.Single(Directory.GetFiles(reports, "*.json"));

        reporter.UploadPendingReports();

        var report = Assert.Single(_server.Store.Crashes);
        Assert.Equal("InvalidOperationException", report.GetProperty("exceptionName").GetString());
        Assert.Equal("installation-1", report.GetProperty("installationId").GetString());
        Assert.Empty(Directory.GetFiles(reports, "*.json"));
    }

    [Fact]
    public void ASignalLogLongerThanOneLaunchIsSentOnceAcrossLaunches()
    {
        var reporter = new CrashReporter(_settings, new HttpClient(), () => "installation-1", _temp.File("signals"));
        reporter.EnsureSignalLog();
        // The server must get each entry exactly once and in order across the two upload calls,
        // after which the signal log is gone.
        for (var index = 0; index < CrashReporter.MaxUploadsPerLaunch; index++)
            reporter.AppendSignalEntry("signal", "SIGSEGV", $"access violation {index}", ["at Render()"]);

        reporter.UploadPendingReports();
        reporter.UploadPendingReports();

        Assert.Equal(Enumerable.Range(0, CrashReporter.MaxUploadsPerLaunch).Select(index => $"access violation {index}"),
            _server.Store.Crashes.Select(report => report.GetProperty("reason").GetString()));
        Assert.All(_server.Store.Crashes, report => Assert.Equal("SIGSEGV", report.GetProperty("exceptionName").GetString()));
        Assert.False(File.Exists(reporter.SignalLogPath));
    }

    [Fact]
    public void AnUnobservedTaskFaultIsReportedUnderItsOwnException()
    {
        var reports = _temp.File("tasks");
        var reporter = new CrashReporter(_settings, new HttpClient(), () => "installation-1", reports);
        reporter.Install();
        try
        {
            // An unobserved task fault surfaces only after the faulted task is collected and
            // finalized. Each attempt faults a task, collects and waits for finalizers, up to 10
            // tries or until a report file appears.
            for (var attempt = 0; attempt < 10 && !Directory.GetFiles(reports, "*.json").Any(); attempt++)
            {
                FaultUnobserved();
                GC.Collect();
                GC.WaitForPendingFinalizers();
            }
        }
        finally
        {
            // Uninstall runs in finally, so the installed reporter is removed even if the loop
            // throws.
            reporter.Uninstall();
        }

        reporter.UploadPendingReports();

        var report = _server.Store.Crashes.First();
        Assert.Equal("task", report.GetProperty("kind").GetString());
        Assert.Equal(typeof(TimeoutException).FullName, report.GetProperty("exceptionName").GetString());
        Assert.Equal("render timed out", report.GetProperty("reason").GetString());
    }

    /// <summary>
    /// Waiting on the continuation rather than the faulted task leaves its exception unobserved.
    /// NoInlining keeps the task out of the caller's frame so the collector can reclaim it.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static void FaultUnobserved() =>
        Task.Run(() => throw new TimeoutException("render timed out")).ContinueWith(_ => { }).Wait();
}
