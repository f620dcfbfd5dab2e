/*
 * Looks up UI strings from .strings files under a locales folder next to the application, merging
 * a shared layer with a windows layer per locale. The locale comes from LanguageProvider if it
 * returns a value, otherwise from Current, and is turned into a CultureInfo by AppLanguages. A
 * missing key falls back to the English table and then to the key itself. Parsed tables are cached
 * per locale name, compared case-insensitively, until ClearCache is called. Printf-style
 * placeholders in values are rewritten into .NET composite format before arguments are applied.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Text;

namespace Talvivex.Utilities;

public static class L10n
{
    public const string FallbackLocale = "en";
    /// <summary>
    /// These are the conversion letters ToCompositeFormat turns into a numbered placeholder; a %
    /// followed by any other character stays literal.
    /// </summary>
    private const string SupportedConversions = "@sdiufFeEgG";
    /// <summary>
    /// Layers are merged in this order, so a key in the windows file overrides the same key from
    /// the shared file.
    /// </summary>
    private static readonly string[] Layers = ["shared", "windows"];
    private static readonly ConcurrentDictionary<string, IReadOnlyDictionary<string, string>> Cache = new(StringComparer.OrdinalIgnoreCase);
    private static readonly IReadOnlyDictionary<string, string> EmptyTable = new Dictionary<string, string>(StringComparer.Ordinal);
    private static AppLanguage current = AppLanguage.System;

    public static Func<AppLanguage?>? LanguageProvider { get; set; }

    public static AppLanguage Current
    {
        get => current;
        set => current = value;
    }

    public static string ResourceDirectory =>
        Path.Combine(AppContext.BaseDirectory, "locales");

    private static string SharedDirectory =>
        Path.Combine(ResourceDirectory, "shared");

    /// <summary>
    /// A locale counts as available only if it has a file in the shared folder. The result is
    /// sorted by ordinal name and is empty when the folder is missing.
    /// </summary>
    public static string[] AvailableLocales
    {
        get
        {
            if (!Directory.Exists(SharedDirectory))
            {
                return [];
            }

            return Directory.GetFiles(SharedDirectory, "*.strings")
                .Select(Path.GetFileNameWithoutExtension)
                .OfType<string>()
                .OrderBy(name => name, StringComparer.Ordinal)
                .ToArray();
        }
    }

    public static CultureInfo Culture =>
        AppLanguages.ResolveCulture(SelectedLanguage());

    public static void ClearCache() => Cache.Clear();

    public static string T(string key)
    {
        if (string.IsNullOrEmpty(key))
        {
            return key;
        }

        // The culture's table is tried first and then the English table, so a locale that defines
        // only some keys still shows English for the rest.
        if (TableForCulture(Culture) is { } active && active.TryGetValue(key, out var value))
        {
            return value;
        }

        if (Load(FallbackLocale) is { } fallback && fallback.TryGetValue(key, out var fallbackValue))
        {
            return fallbackValue;
        }

        return key;
    }

    /// <summary>
    /// With no arguments the looked-up text is returned as is, so any % placeholders in it are not
    /// converted. With arguments, numbers are formatted using the selected Culture.
    /// </summary>
    public static string T(string key, params object[] args)
    {
        var lookup = T(key);
        return args is null || args.Length == 0
            ? lookup
            : string.Format(Culture, ToCompositeFormat(lookup), args);
    }

    /// <summary>
    /// Trailing subtags are dropped one at a time until a matching file exists. For example,
    /// "zh-Hant-TW" tries zh-Hant-TW, then zh-Hant, then zh. A name starting with '-' stops with
    /// null.
    /// </summary>
    public static string? ResolveResourceName(string? cultureName)
    {
        if (string.IsNullOrWhiteSpace(cultureName))
        {
            return null;
        }

        var candidate = cultureName;
        while (candidate.Length > 0)
        {
            if (File.Exists(Path.Combine(SharedDirectory, candidate + ".strings")))
            {
                return candidate;
            }

            var index = candidate.LastIndexOf('-');
            if (index <= 0)
            {
                return null;
            }

            candidate = candidate[..index];
        }

        return null;
    }

    public static IReadOnlyDictionary<string, string>? TableForLocale(string? locale)
    {
        var resourceName = ResolveResourceName(locale);
        return resourceName is null ? null : Load(resourceName);
    }

    public static IReadOnlyDictionary<string, string>? TableForCulture(CultureInfo culture)
    {
        // A culture with an empty name, such as the invariant culture, resolves to null here and
        // falls through to English.
        var resourceName = ResolveResourceName(culture.Name) ?? ResolveResourceName(FallbackLocale);
        return resourceName is null ? null : Load(resourceName);
    }

    /// <summary>
    /// Flags and width are skipped, and arguments are numbered in order of appearance. For example,
    /// "Saved %d of %.2f MB {x}" becomes "Saved {0} of {1:0.00} MB {{x}}". A positional form like
    /// "%1$@" is not a conversion, so its '%' is copied and scanning resumes at the next character.
    /// </summary>
    public static string ToCompositeFormat(string value)
    {
        var result = new StringBuilder(value.Length);
        var index = -1;
        var cursor = 0;

        while (cursor < value.Length)
        {
            if (value[cursor] != '%')
            {
                AppendLiteral(result, value, ref cursor);
                continue;
            }

            var specifierIndex = cursor + 1;
            while (specifierIndex < value.Length
                && "-+#0".Contains(value[specifierIndex], StringComparison.Ordinal))
            {
                specifierIndex++;
            }

            while (specifierIndex < value.Length && char.IsAsciiDigit(value[specifierIndex]))
            {
                specifierIndex++;
            }

            var precision = string.Empty;
            if (specifierIndex < value.Length && value[specifierIndex] == '.')
            {
                var precisionIndex = specifierIndex + 1;
                while (precisionIndex < value.Length && char.IsAsciiDigit(value[precisionIndex]))
                {
                    precisionIndex++;
                }

                precision = value[(specifierIndex + 1)..precisionIndex];
                specifierIndex = precisionIndex;
            }

            if (specifierIndex >= value.Length || !SupportedConversions.Contains(value[specifierIndex], StringComparison.Ordinal))
            {
                result.Append('%');
                cursor++;
                continue;
            }

            var conversion = value[specifierIndex];
            index++;
            result.Append('{').Append(index);
            var suffix = FormatSpecifierFor(conversion, precision);
            if (suffix.Length > 0)
            {
                result.Append(':').Append(suffix);
            }

            result.Append('}');
            cursor = specifierIndex + 1;
        }

        return result.ToString();
    }

    private static AppLanguage SelectedLanguage() =>
        LanguageProvider?.Invoke() ?? Current;

    private static void AppendLiteral(StringBuilder builder, string value, ref int index)
    {
        var current = value[index];
        builder.Append(current);
        // Braces are doubled so string.Format reads them as literal text instead of placeholders.
        if (current is '{' or '}')
        {
            builder.Append(current);
        }

        index++;
    }

    /// <summary>
    /// All six floating conversions get the same fixed-point custom pattern: no precision or ".0"
    /// gives "0", and ".3" gives "0.000". Other conversions get no format suffix.
    /// </summary>
    private static string FormatSpecifierFor(char conversion, string precision)
    {
        if (conversion is not ('f' or 'F' or 'e' or 'E' or 'g' or 'G'))
        {
            return string.Empty;
        }

        if (precision.Length == 0)
        {
            return "0";
        }

        var digits = int.Parse(precision, CultureInfo.InvariantCulture);
        return digits == 0 ? "0" : "0." + new string('0', digits);
    }

    private static IReadOnlyDictionary<string, string>? Load(string locale)
    {
        // Existence is checked before the cache, so a locale without a shared file is never
        // cached, and a windows-only file is never loaded.
        if (!File.Exists(Path.Combine(SharedDirectory, locale + ".strings")))
        {
            return null;
        }

        return Cache.GetOrAdd(locale, name =>
        {
            var messages = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var layer in Layers)
            {
                var path = Path.Combine(ResourceDirectory, layer, name + ".strings");
                if (!File.Exists(path))
                {
                    continue;
                }

                foreach (var (key, value) in ParseStrings(File.ReadAllText(path)))
                {
                    messages[key] = value;
                }
            }

            return messages.Count == 0 ? EmptyTable : messages;
        });
    }

    /// <summary>
    /// Each line must be exactly "key" = "value"; with single spaces around '='. Lines are split on
    /// '\n' and trimmed, so '\r' is dropped. Only the value is unescaped, and a later duplicate key
    /// replaces an earlier one.
    /// </summary>
    private static Dictionary<string, string> ParseStrings(string text)
    {
        var table = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var rawLine in text.Split('\n'))
        {
            var line = rawLine.Trim();
            if (line.Length < 6 || !line.StartsWith('"') || !line.EndsWith("\";", StringComparison.Ordinal))
            {
                continue;
            }

            var separator = line.IndexOf("\" = \"", StringComparison.Ordinal);
            if (separator < 0)
            {
                continue;
            }

            var key = line[1..separator];
            var valueStart = separator + 5;
            var value = line[valueStart..^2];
            table[key] = Unescape(value);
        }

        return table;
    }

    private static string Unescape(string value)
    {
        if (!value.Contains('\\'))
        {
            return value;
        }

        var result = new StringBuilder(value.Length);
        for (var index = 0; index < value.Length; index++)
        {
            var character = value[index];
            if (character != '\\' || index + 1 >= value.Length)
            {
                result.Append(character);
                continue;
            }

            // After a backslash, n, t and r become control characters, and any other character,
            // including a quote or backslash, is kept without the backslash. A lone backslash at
            // the end stays as it is.
            result.Append(value[++index] switch
            {
                'n' => '\n',
                't' => '\t',
                'r' => '\r',
                '"' => '"',
                '\\' => '\\',
                var escaped => escaped,
            });
        }

        return result.ToString();
    }
}
