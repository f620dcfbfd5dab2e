/*
 * Looks up sharing text by key and fills in any arguments using the current culture. Lookup goes
 * to the host Resolver first, then to the built-in table, and finally falls back to the key
 * itself, so the result is never null.
 */
using System.Globalization;
using Talvivex.Utilities;

namespace Talvivex.Sharing;

/// <summary>
/// String catalog for Talvivex.Sharing. The host app can wire Resolver to its own
/// localization so sharing messages speak the same UI language; keys it does not
/// resolve fall back to the English defaults below.
/// </summary>
public static class ShareStrings
{
    public static Func<string, string>? Resolver { get; set; }

    /// <summary>
    /// With no arguments the template is returned as-is, so any placeholders in it are left
    /// untouched.
    /// </summary>
    public static string T(string key) => T(key, Array.Empty<object?>());

    public static string T(string key, params object?[]? args)
    {
        var template = Resolve(key);
        if (args is null || args.Length == 0)
            return template;
        // Arguments are formatted with the current culture through the template's composite-format
        // conversion.
        return string.Format(CultureInfo.CurrentCulture, L10n.ToCompositeFormat(template), args);
    }

    private static string Resolve(string key)
    {
        var resolved = Resolver?.Invoke(key);
        // An empty result, or the key echoed back unchanged, counts as unresolved, so a resolver
        // that returns the key for unknown entries still gets the default text.
        if (!string.IsNullOrEmpty(resolved) && resolved != key)
            return resolved;
        // A key missing from both sources is returned verbatim, so it appears in the UI as the raw
        // key.
        return Defaults.TryGetValue(key, out var value) ? value : key;
    }

    /// <summary>
    /// Ordinal comparison makes the keys case-sensitive and independent of culture.
    /// </summary>
    private static readonly Dictionary<string, string> Defaults =
        new(StringComparer.Ordinal)
        {
            ["share.error.deviceNotRecognised"] =
                "Talvivex could not confirm this PC. Open Talvivex again, or reinstall it, and try once more.",
            ["share.error.uploadFailed"] = "Couldn't upload the screenshot.",
            ["share.error.uploadFailed.title"] = "Couldn't upload the screenshot",
            ["share.error.tooLarge"] =
                "This screenshot is too large to share — the limit is %d MB. Try a smaller area or save it as JPEG.",
            ["share.error.tooLarge.title"] = "Screenshot is too large (%d MB limit)",
            ["share.error.storagePaused"] =
                "Uploads are temporarily paused because shared storage is full. Your screenshot is saved on your PC - please try again later.",
            ["share.error.network"] = "No internet connection.",
            ["share.error.serviceUnavailable"] =
                "Talvivex is upgrading its sharing service right now. Your screenshot is saved on this PC - please try again in a few minutes.",
            ["share.error.serviceUnavailable.title"] = "Sharing is temporarily unavailable",
            ["share.error.invalidResponse"] = "The server returned an invalid response.",
            ["share.error.proofUnavailable"] =
                "Talvivex couldn't confirm your Pro subscription. Open Talvivex again, or restore your purchase, and try once more.",
            ["share.error.cancelled"] = "The share was cancelled.",
            ["error.encode"] = "Couldn't encode the screenshot.",
            ["settings.expiration.default"] = "Default",
            ["settings.expiration.7"] = "7 days",
            ["settings.expiration.14"] = "14 days",
            ["settings.expiration.30"] = "30 days",
            ["settings.expiration.90"] = "90 days",
        };
}
