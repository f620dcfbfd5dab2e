/*
 * Fixed constants for the Pro subscription and the sharing limits. Prices is keyed by currency
 * code, and CurrencyByLocale maps a language code to one of those keys; each mapped currency, USD
 * or EUR, has an entry in Prices. RecurringPeriod is an ISO 8601 duration of one year. Sharing
 * holds the retention days for the free and Pro tiers, a 365-day expiry cap, and upload limits in
 * megabytes.
 */
namespace Talvivex.Generated;

internal static class TalvivexConfig
{
    public const string Version = "1.0.2";
    internal static class Pro
    {
        public const string StoreId = "9NXXXXXXXXXX";
        public const string InAppOfferToken = "talvivex.pro.yearly";
        public const string ReferenceCurrency = "USD";
        public const decimal ReferencePrice = 9.99m;
        public const string RecurringPeriod = "P1Y";
        public static IReadOnlyDictionary<string, decimal> Prices { get; } = new Dictionary<string, decimal>
        {
            ["USD"] = ReferencePrice,
            ["EUR"] = 9.99m,
        };
        public static IReadOnlyDictionary<string, string> CurrencyByLocale { get; } = new Dictionary<string, string>
        {
            ["en"] = "USD", // English -> USD
            ["de"] = "EUR", // German -> EUR
            ["es"] = "EUR", // Spanish -> EUR
            ["fr"] = "EUR", // French -> EUR
            ["hr"] = "EUR", // Croatian -> EUR
            ["bs"] = "EUR", // Bosnian -> EUR
            ["sr"] = "EUR", // Serbian -> EUR
            ["sr-cyrl"] = "EUR", // Serbian (Cyrillic) -> EUR
        };
    }

    internal static class Sharing
    {
        public const int FreeRetentionDays = 7;
        public const int ProRetentionDays = 90;
        public const int MaxExpiryDays = 365;
        public const int FreeUploadLimitMB = 10;
        public const int ProUploadLimitMB = 50;
    }
}
