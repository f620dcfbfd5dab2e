/*
 * Turns a requested share lifetime into the value sent with an upload and the option shown as
 * selected, capped by the tier's configured maximum. Zero stands for the default choice and is
 * kept in both option lists, while MaximumDays and AvailableOptions describe the free tier.
 */
using Talvivex.Generated;

namespace Talvivex.Sharing;

public static class ShareRetentionPolicy
{
    public static int FreeMaximumDays => TalvivexConfig.Sharing.FreeRetentionDays;
    public static int ProMaximumDays => TalvivexConfig.Sharing.ProRetentionDays;
    public static int MaximumDays => FreeMaximumDays;
    public static IReadOnlyList<ShareRetentionOption> AvailableOptions => FreeOptions;

    public static int MaximumDaysFor(bool isPro) => isPro ? ProMaximumDays : FreeMaximumDays;

    public static IReadOnlyList<ShareRetentionOption> Options() => Options(isPro: false);

    public static IReadOnlyList<ShareRetentionOption> Options(bool isPro)
    {
        var source = isPro ? ProOptions : FreeOptions;
        var maximum = MaximumDaysFor(isPro);
        // Zero passes regardless of the cap; any listed length above the configured tier maximum
        // is dropped.
        return source.Where(option => option.Days == 0 || option.Days <= maximum).ToArray();
    }

    public static IReadOnlyList<ShareRetentionOption> FreeOptions { get; } =
    [
        new ShareRetentionOption(0, "settings.expiration.default"),
        new ShareRetentionOption(7, "settings.expiration.7")
    ];

    public static IReadOnlyList<ShareRetentionOption> ProOptions { get; } =
    [
        new ShareRetentionOption(0, "settings.expiration.default"),
        new ShareRetentionOption(7, "settings.expiration.7"),
        new ShareRetentionOption(14, "settings.expiration.14"),
        new ShareRetentionOption(30, "settings.expiration.30"),
        new ShareRetentionOption(90, "settings.expiration.90")
    ];

    public static int? NormalizedExpirationDays(int? requested) => NormalizedExpirationDays(requested, isPro: false);

    public static int? NormalizedExpirationDays(int? requested, bool isPro)
    {
        // Null, zero and negative requests return null, meaning no explicit lifetime; larger
        // values are clamped to the tier maximum.
        if (requested is not > 0)
            return null;
        return Math.Min(requested.Value, MaximumDaysFor(isPro));
    }

    public static int SelectionDays(int? requested) => SelectionDays(requested, isPro: false);

    public static int SelectionDays(int? requested, bool isPro)
    {
        // Picks the largest offered length not above the normalized request; with a Pro cap of at
        // least 45, a request of 45 selects 30. Returns 0 when no offered length fits.
        if (NormalizedExpirationDays(requested, isPro) is not { } normalized)
            return 0;
        return Options(isPro)
            .Where(option => option.Days > 0 && option.Days <= normalized)
            .Select(option => option.Days)
            .DefaultIfEmpty(0)
            .Max();
    }
}
