/*
 * Maps each AppLanguage value to a short code, a settings display key and a formatting culture
 * name. All fixes the language order, ResourceFolders is built from All, and FromRawValue turns a
 * code back into a language by scanning All. ResolveCulture turns the culture name into a
 * CultureInfo, falling back when none applies.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;

namespace Talvivex.Utilities;

/// <summary>
/// Application language codes, their settings display keys, native culture identifiers, and
/// resource folders.
/// </summary>
public static class AppLanguages
{
    /// <summary>
    /// Unknown enum values become "system". Each code must be distinct, because FromRawValue
    /// returns the first language in All whose code matches.
    /// </summary>
    public static string RawValue(this AppLanguage language) => language switch
    {
        AppLanguage.System => "system",
        AppLanguage.English => "en",
        AppLanguage.German => "de",
        AppLanguage.Spanish => "es",
        AppLanguage.French => "fr",
        AppLanguage.Bosnian => "bs",
        AppLanguage.Serbian => "sr",
        AppLanguage.SerbianCyrillic => "sr-Cyrl",
        AppLanguage.Croatian => "hr",
        _ => "system",
    };

    public static string DisplayKey(this AppLanguage language) => language switch
    {
        AppLanguage.System => "settings.language.system",
        AppLanguage.English => "settings.language.en",
        AppLanguage.German => "settings.language.de",
        AppLanguage.Spanish => "settings.language.es",
        AppLanguage.French => "settings.language.fr",
        AppLanguage.Bosnian => "settings.language.bs",
        AppLanguage.Serbian => "settings.language.sr",
        AppLanguage.SerbianCyrillic => "settings.language.sr-Cyrl",
        AppLanguage.Croatian => "settings.language.hr",
        _ => "settings.language.system",
    };

    /// <summary>
    /// A language left out of All can't be parsed back by FromRawValue and gets no resource folder.
    /// </summary>
    public static IReadOnlyList<AppLanguage> All { get; } = new ReadOnlyCollection<AppLanguage>(new[]
    {
        AppLanguage.System,
        AppLanguage.English,
        AppLanguage.German,
        AppLanguage.Spanish,
        AppLanguage.French,
        AppLanguage.Bosnian,
        AppLanguage.Serbian,
        AppLanguage.SerbianCyrillic,
        AppLanguage.Croatian,
    });

    /// <summary>
    /// Built once from All with System left out, so it holds eight codes in All's order, from "en"
    /// to "hr".
    /// </summary>
    public static IReadOnlyList<string> ResourceFolders { get; } = All
        .Where(language => language != AppLanguage.System)
        .Select(language => language.RawValue())
        .ToArray();

    /// <summary>Native culture used for number, date, currency, list, and text formatting; null follows the system culture.</summary>
    public static string? LocaleIdentifier(this AppLanguage language) => language switch
    {
        AppLanguage.System => null,
        AppLanguage.English => "en",
        AppLanguage.German => "de",
        AppLanguage.Spanish => "es",
        AppLanguage.French => "fr",
        AppLanguage.Bosnian => "bs",
        AppLanguage.Serbian => "sr-Latn",
        AppLanguage.SerbianCyrillic => "sr-Cyrl",
        AppLanguage.Croatian => "hr",
        _ => null,
    };

    public static AppLanguage FromRawValue(string? rawValue)
    {
        // Null or empty input maps to System.
        if (string.IsNullOrEmpty(rawValue))
        {
            return AppLanguage.System;
        }

        foreach (AppLanguage language in All)
        {
            // The comparison is ordinal and case-sensitive, so "EN" or "sr-cyrl" match nothing and
            // end as System.
            if (string.Equals(language.RawValue(), rawValue, StringComparison.Ordinal))
            {
                return language;
            }
        }

        return AppLanguage.System;
    }

    /// <summary>Native culture used for formatting: the language's own culture, falling back to the provided current UI culture.</summary>
    public static CultureInfo ResolveCulture(
        this AppLanguage language,
        CultureInfo? systemCulture = null)
    {
        // Serbian uses code "sr" but the culture name "sr-Latn", so these two mappings differ on
        // purpose.
        string? identifier = language.LocaleIdentifier();
        if (identifier is not null)
        {
            try
            {
                // If the culture isn't known on this machine, the caught exception sends control
                // to the fallback below.
                return CultureInfo.GetCultureInfo(identifier);
            }
            catch (CultureNotFoundException)
            {
                // Fall through to the system culture.
            }
        }

        // For example, System gives a null identifier, so the passed culture is returned, or
        // CurrentUICulture when none was passed.
        return systemCulture ?? CultureInfo.CurrentUICulture;
    }
}
