using System.Globalization;
using Talvivex.Generated;

namespace Talvivex.Pro;

/// <summary>
/// The one-time Pro prices per currency, and the locale-to-currency map the paywall picks them with.
/// </summary>
/// <remarks>
/// The amounts come from the generated build configuration. A locale whose currency has no configured
/// price gets no fallback line; when Microsoft Store reports a price it wins over all of this.
/// </remarks>
public static class ProPricing
{
    /// <summary>The currency a locale falls back to when no mapping matches it.</summary>
    public static string ReferenceCurrency => "USD";

    /// <summary>Every currency that has a configured price, keyed by its ISO 4217 code.</summary>
    public static IReadOnlyDictionary<string, decimal> Prices => TalvivexConfig.Pro.Prices;

    /// <summary>
    /// The price in the currency a locale shops in, <c>null</c> when that currency has no configured
    /// price. <paramref name="locale"/> is a culture name such as <c>ru-RU</c> or <c>en-US</c>.
    /// </summary>
    public static decimal? AmountForLocale(string locale)
    {
        // CurrencyForLocale never returns null, so the lookup always has a key; a missing price
        // gives null, not the reference price.
        string currency = CurrencyForLocale(locale);
        return Prices.TryGetValue(currency, out decimal amount) ? amount : null;
    }

    /// <summary>
    /// A paywall's own price line from the configured amount, used when Microsoft Store reports no
    /// price. Empty when the locale's currency has no configured price, leaving the caller to keep its
    /// neutral fallback rather than print an amount in the wrong currency.
    /// </summary>
    public static string FallbackPriceString(CultureInfo? culture = null)
    {
        // CurrentCulture, not CurrentUICulture, so the amount is formatted and its currency picked
        // by regional settings.
        CultureInfo info = culture ?? CultureInfo.CurrentCulture;
        string currency = CurrencyForLocale(info.Name);
        if (!Prices.TryGetValue(currency, out decimal amount))
        {
            return string.Empty;
        }

        // The culture only decides layout; the symbol comes from the resolved currency, so a USD
        // price shows "$" even under a euro culture.
        return Format(amount, currency, info);
    }

    /// <summary>
    /// The line a paywall shows: Microsoft Store's own catalog price when it reports one, else the
    /// configured amount for the user's locale.
    /// </summary>
    public static string PriceLine(string? storePrice, CultureInfo? culture = null)
    {
        // A whitespace-only Store price counts as none, so a blank reply from the Store falls
        // through to the configured amount.
        if (!string.IsNullOrWhiteSpace(storePrice))
        {
            return storePrice;
        }

        return FallbackPriceString(culture);
    }

    /// <summary>
    /// Which currency a locale shops in. Matches the locale fully and then by its leading parts, so
    /// <c>ru-KZ</c> falls back to <c>ru</c>'s currency rather than straight to the reference.
    /// </summary>
    public static string CurrencyForLocale(string locale)
    {
        // Accepts both ru_RU and ru-RU and any casing, so map keys must be lower-case and
        // hyphenated. An empty locale uses the UI culture instead.
        string normalised = (string.IsNullOrWhiteSpace(locale) ? CultureInfo.CurrentUICulture.Name : locale)
            .Replace('_', '-')
            .ToLowerInvariant();

        while (normalised.Length > 0)
        {
            if (TalvivexConfig.Pro.CurrencyByLocale.TryGetValue(normalised, out string? currency))
            {
                return currency;
            }

            int separator = normalised.LastIndexOf('-');
            // Stops at a leading hyphen or no hyphen, so the loop tries e.g. "zh-hant-tw",
            // "zh-hant", "zh", then ends.
            if (separator <= 0)
            {
                break;
            }

            normalised = normalised[..separator];
        }

        // Also reached for the invariant culture, whose name is empty and skips the loop.
        return ReferenceCurrency;
    }

    /// <summary>The amount formatted as currency in the culture, with the narrow symbol where one is known.</summary>
    public static string Format(decimal amount, string currency, CultureInfo culture)
    {
        // Cloned because a culture's own NumberFormat may be read-only or shared; setting the
        // symbol on it directly could throw or leak into other formatting.
        NumberFormatInfo format = (NumberFormatInfo)culture.NumberFormat.Clone();
        // Currencies not listed keep the culture's symbol, which can belong to a different
        // currency than the one priced.
        format.CurrencySymbol = NarrowSymbols.TryGetValue(currency, out string? symbol)
            ? symbol
            : culture.NumberFormat.CurrencySymbol;
        return amount.ToString("C", format);
    }

    /// <summary>Symbols that replace the culture's own for the currencies listed here.</summary>
    private static readonly Dictionary<string, string> NarrowSymbols = new(StringComparer.Ordinal)
    {
        ["USD"] = "$",
        ["EUR"] = "€",
        ["GBP"] = "£",
        ["CAD"] = "$",
        ["AUD"] = "$",
        ["NZD"] = "$",
        ["JPY"] = "¥",
        ["CHF"] = "CHF",
    };
}
