using System.Globalization;

namespace Talvivex.Telemetry;

/// <summary>
/// ISO 8601 UTC timestamps for analytics events.
/// </summary>
public static class AnalyticsTimestamp
{
    public const string Pattern = "yyyy-MM-dd'T'HH:mm:ss'Z'";

    /// <summary>
    /// Second precision only, so two events with equal name and properties in the same second are
    /// indistinguishable to Matches.
    /// </summary>
    public static string Format(DateTimeOffset moment)
    {
        return moment.ToUniversalTime().ToString(Pattern, CultureInfo.InvariantCulture);
    }
}
