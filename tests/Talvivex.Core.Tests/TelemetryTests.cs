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

    private AnalyticsClient Analytics() => new(_settings, _temp.File("pending-events.json"), new HttpClient(), () => "installation-1");

    [Fact]
    public void TrackedEventsReachTheServerAndLeaveNothingPending()
    {
        using var analytics = Analytics();
        analytics.TrackCaptureStarted("region");
        analytics.TrackScreenshotSaved();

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
        Assert.False(File.Exists(analytics.StoragePath));
        Assert.Empty(_server.Store.Events);
    }

    [Fact]
    public async Task EventsTheServerDidNotTakeStayPendingForTheNextFlush()
    {
        using var analytics = Analytics();
        await _server.DisposeAsync();
        analytics.TrackAppStarted();

        analytics.Flush(synchronous: true, networkTimeout: TimeSpan.FromSeconds(2));

        Assert.Equal(1, analytics.PendingCountForTesting());
        _server = await ApiServer.StartAsync();
    }

    [Fact]
    public void APersistedCrashReportIsDeliveredAndItsFileDeleted()
    {
        var reports = _temp.File("crashes");
        var reporter = new CrashReporter(_settings, new HttpClient(), () => "installation-1", reports);
        reporter.Persist("exception", "InvalidOperationException", "capture failed", ["at Capture()", "at Main()"], "main");
        Assert.Single(Directory.GetFiles(reports, "*.json"));

        reporter.UploadPendingReports();

        var report = Assert.Single(_server.Store.Crashes);
        Assert.Equal("InvalidOperationException", report.GetProperty("exceptionName").GetString());
        Assert.Equal("installation-1", report.GetProperty("installationId").GetString());
        Assert.Empty(Directory.GetFiles(reports, "*.json"));
    }
}
