/*
 * Checks the localisation tables. Every key the code references must have English text; the keys
 * are found by scanning the repository's .cs sources for key-shaped literals and by asking enum
 * helpers for theirs. Each translation file must hold exactly the English keys, with the same %@
 * and %d placeholders in the same order. L10n must also format arguments, follow the language
 * setting and fall back to English for a system culture without its own text. The constructor pins
 * English through the static L10n.LanguageProvider and Dispose clears it, because that state is
 * shared across tests.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using Talvivex.HotKeys;
using Talvivex.Platform;
using Talvivex.Settings;
using Talvivex.Sharing;
using Talvivex.Utilities;

namespace Talvivex.Core.Tests;

public sealed partial class StringTableTests : IDisposable
{
    public StringTableTests() => L10n.LanguageProvider = () => AppLanguage.English;

    public void Dispose() => L10n.LanguageProvider = null;

    private static string RepositoryRoot()
    {
        // Walks up from the test output folder until it finds Talvivex.sln, so the source scan
        // works wherever the build output lives.
        var directory = new DirectoryInfo(AppContext.BaseDirectory);
        while (directory is not null && !File.Exists(Path.Combine(directory.FullName, "Talvivex.sln"))) directory = directory.Parent;
        return directory?.FullName ?? throw new DirectoryNotFoundException("Talvivex.sln not found above the test output.");
    }

    /// <summary>String literals shaped like interface keys, file names left out.</summary>
    [GeneratedRegex("\"((?:menu|settings|editor|onboarding|share|shares|hud|error|paywall|pro|about|help)(?:\\.[A-Za-z0-9-]+)+)\"")]
    private static partial Regex KeyLiteral();

    /// <summary>
    /// Only literals that start with a known prefix and have at least one dotted segment count.
    /// Matches ending in .json, .dll or .jpg are file names and are skipped. Keys produced by the
    /// tool, language, shortcut and retention helpers are added after the scan.
    /// </summary>
    private static IEnumerable<string> KeysTheCodeUses()
    {
        var root = RepositoryRoot();
        foreach (var file in new[] { "Talvivex/src", "Talvivex.Core/src" }.SelectMany(folder =>
                     Directory.EnumerateFiles(Path.Combine(root, folder), "*.cs", SearchOption.AllDirectories)))
        {
            foreach (Match match in KeyLiteral().Matches(File.ReadAllText(file)))
            {
                if (!Regex.IsMatch(match.Groups[1].Value, @"\.(json|dll|jpg)$")) yield return match.Groups[1].Value;
            }
        }
        foreach (var tool in AnnotationTools.All)
        {
            yield return tool.LocalizedNameKey();
            yield return tool.LocalizedShortNameKey();
        }
        foreach (var language in AppLanguages.All) yield return language.DisplayKey();
        foreach (var kind in CaptureShortcutKinds.All) yield return CaptureShortcutKinds.SettingsLabelKey(kind);
        foreach (var kind in EditorShortcutKinds.All) yield return EditorShortcutKinds.SettingsLabelKey(kind);
        foreach (var option in ShareRetentionPolicy.ProOptions) yield return option.TitleKey;
    }

    [Fact]
    public void EveryKeyTheCodeUsesHasEnglishText()
    {
        var table = L10n.TableForLocale("en");
        Assert.NotNull(table);
        // The missing keys are sorted so a failure lists them in a stable order.
        var missing = KeysTheCodeUses().Distinct().Where(key => !table.ContainsKey(key)).OrderBy(key => key).ToList();
        Assert.Empty(missing);
    }

    [Fact]
    public void TheTrayMenuCarriesEnglishLabelsAndShortcuts()
    {
        var settings = new AppSettings(new JsonFileSettingsStore(Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".json"), AppSettings.RegisteredDefaults));
        // One primary display, with a last screenshot present. Labels come through L10n.T and
        // accelerators come from the fresh settings' default shortcuts, which gives the
        // tab-separated Ctrl+Shift+2.
        var menu = TrayMenuBuilder.Build([new TrayDisplayEntry(1, IsPrimary: true)], hasLastScreenshot: true,
            key => L10n.T(key), id => TrayMenuAccelerators.For(id, settings));

        Assert.Equal("Capture Screenshot\tCtrl+Shift+2", menu[0].Label);
        Assert.Contains(menu, entry => entry.Label == "Quit Talvivex");
        Assert.Equal("Support", menu.Single(entry => entry.Id == TrayMenuId.SupportAndLegal).Items[0].Label);
    }

    [Fact]
    public void FormattedTextCarriesItsArgumentsInOrder()
    {
        Assert.Equal("90 days", L10n.T("settings.pro.days", ShareRetentionPolicy.ProMaximumDays));
        Assert.Equal("Step 2 of 2", L10n.T("onboarding.step.of", 2, 2));
        Assert.Equal("Screenshot is too large (10 MB limit)", ShareError.TooLarge(10).AlertTitle);
    }

    /// <summary>
    /// Placeholders are %@ and %d. Comparing the ordered sequences catches a translation that
    /// drops, adds or reorders them.
    /// </summary>
    [GeneratedRegex("%[@d]")]
    private static partial Regex Placeholder();

    [Theory]
    [InlineData("de")]
    [InlineData("es")]
    [InlineData("fr")]
    [InlineData("bs")]
    [InlineData("sr")]
    [InlineData("sr-Cyrl")]
    [InlineData("hr")]
    public void EachTranslationHasEveryEnglishKeyWithTheSamePlaceholders(string code)
    {
        var english = L10n.TableForLocale("en")!;
        // TableForLocale would fall back to a shorter name; the file itself must be there.
        Assert.True(File.Exists(Path.Combine(L10n.ResourceDirectory, "shared", code + ".strings")));
        var table = L10n.TableForLocale(code)!;

        // The key sets must match in both directions, not just cover English.
        Assert.Equal(english.Keys.OrderBy(key => key), table.Keys.OrderBy(key => key));
        var mismatched = english.Keys.Where(key =>
            !Placeholder().Matches(english[key]).Select(match => match.Value)
                .SequenceEqual(Placeholder().Matches(table[key]).Select(match => match.Value))).ToList();
        Assert.Empty(mismatched);
    }

    [Fact]
    public void TheChosenLanguageSpeaksAndSystemFallsBackToEnglish()
    {
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".json");
        // The language is written through one instance and read through another, so it comes from
        // the file.
        new AppSettings(new JsonFileSettingsStore(path, AppSettings.RegisteredDefaults)).AppLanguage = AppLanguage.German;
        // The app reads the language through the settings, as AppHost wires it.
        var settings = new AppSettings(new JsonFileSettingsStore(path, AppSettings.RegisteredDefaults));
        L10n.LanguageProvider = () => settings.AppLanguage;

        Assert.Equal("Talvivex beenden", L10n.T("menu.quit"));

        settings.AppLanguage = AppLanguage.System;
        var uiCulture = CultureInfo.CurrentUICulture;
        try
        {
            CultureInfo.CurrentUICulture = CultureInfo.GetCultureInfo("ja-JP");
            Assert.Equal("Quit Talvivex", L10n.T("menu.quit"));
        }
        finally
        {
            // CurrentUICulture is restored in finally so later tests on this thread do not see
            // ja-JP.
            CultureInfo.CurrentUICulture = uiCulture;
            File.Delete(path);
        }
    }
}
