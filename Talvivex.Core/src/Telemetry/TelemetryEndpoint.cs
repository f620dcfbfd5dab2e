using Talvivex.Settings;

namespace Talvivex.Telemetry;

/// <summary>
/// Joins the configured API base URL with an endpoint path.
/// </summary>
/// <remarks>
/// A trailing slash on the base URL is dropped before the path is appended.
/// </remarks>
internal static class TelemetryEndpoint
{
    internal static Uri Resolve(AppSettings settings, string relativePath) =>
        new(settings.ApiBaseUrl.ToString().TrimEnd('/') + "/" + relativePath);
}
