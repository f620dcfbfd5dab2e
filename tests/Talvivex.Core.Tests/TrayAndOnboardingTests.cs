/*
 * Tests the tray menu builder and the onboarding model against real settings stored in a JSON file
 * in a temporary folder. Each test opens settings through the same file path. This lets a second
 * open act as a relaunch and read back what an earlier instance saved. The onboarding tests drive
 * the model through its steps, including the shortcut demo and a conflicting shortcut. They then
 * check the saved progress, the completion flag and the capture shortcut.
 */
using Talvivex.HotKeys;
using Talvivex.Onboarding;
using Talvivex.Platform;
using Talvivex.Settings;

namespace Talvivex.Core.Tests;

public sealed class TrayAndOnboardingTests : IDisposable
{
    private readonly TempDirectory _temp = new();

    public void Dispose() => _temp.Dispose();

    /// <summary>
    /// Every call builds a new settings object over the same file, so it sees only what earlier
    /// instances have persisted.
    /// </summary>
    private AppSettings Open() => new(new JsonFileSettingsStore(_temp.File("settings.json"), AppSettings.RegisteredDefaults));

    [Fact]
    public void TheMenuForTwoDisplaysCarriesOneIdPerDisplay()
    {
        var settings = Open();
        var menu = TrayMenuBuilder.Build(
            [new TrayDisplayEntry(1, IsPrimary: true), new TrayDisplayEntry(2, Name: "Side")],
            hasLastScreenshot: false,
            translate: key => key,
            accelerators: id => TrayMenuAccelerators.For(id, settings));

        var displays = menu.Single(entry => entry.Id == TrayMenuId.CaptureDisplay).Items;
        // Display ids follow list order from DisplayBase: the first entry gets DisplayBase and the
        // second gets DisplayBase + 1.
        Assert.Equal([TrayMenuId.DisplayBase, TrayMenuId.DisplayBase + 1], displays.Select(entry => entry.Id));
        // Display 1 has no name, so its label is built from its number, while Side keeps the name
        // it was given.
        Assert.Equal(["Display 1", "Side"], displays.Select(entry => entry.Label));
        Assert.Equal(displays[1].Id, displays[1].CommandIdFor(1));
        // With an identity translate, the first entry's label is its raw key, then a tab, then the
        // accelerator text produced from the settings.
        Assert.Equal("menu.captureScreenshot\tCtrl+Shift+2", menu[0].Label);
    }

    [Fact]
    public void OnboardingWalksToCompletionAndKeepsItsProgress()
    {
        var settings = Open();
        var model = new OnboardingModel(settings);
        Assert.Equal(OnboardingStep.Welcome, model.CurrentStep);

        model.Next();
        Assert.Equal(OnboardingStep.Shortcut, model.CurrentStep);
        Assert.False(model.CanAdvance);
        // A relaunch now resumes at the shortcut step.
        Assert.Equal(OnboardingStep.Shortcut, new OnboardingModel(Open()).CurrentStep);

        Assert.True(model.BeginShortcutDemo(settings.CaptureShortcut));
        model.ShortcutDemoFinished();
        Assert.True(model.IsShowingSuccess);

        model.Next();
        Assert.True(model.IsCompleted);
        var reopened = Open();
        Assert.True(OnboardingState.IsCompleted(reopened));
        // After completion, the saved step reads back as Welcome rather than the last step
        // reached.
        Assert.Equal(OnboardingStep.Welcome, OnboardingState.SavedStep(reopened));
    }

    [Fact]
    public void ATakenShortcutIsReplacedBySuggestionAndMustBePressedAgain()
    {
        var settings = Open();
        var alternate = new KeyboardShortcut(0x38, ShortcutModifiers.Alt | ShortcutModifiers.Shift);
        // The conflict check treats only DefaultCapture as taken and suggests alternate for it,
        // and returns null for any other shortcut.
        var model = new OnboardingModel(settings, shortcut => shortcut == KeyboardShortcut.DefaultCapture ? alternate : null);
        model.Next();

        Assert.False(model.BeginShortcutDemo(new KeyboardShortcut(0x39, ShortcutModifiers.Control)));
        Assert.True(model.BeginShortcutDemo(KeyboardShortcut.DefaultCapture));
        // Pressed, but the pending suggestion still holds Next.
        Assert.False(model.CanAdvance);

        // The secondary action accepts the suggestion and saves it to the file; the new shortcut
        // is left unverified.
        model.SecondaryAction();
        Assert.Equal(alternate, Open().CaptureShortcut);
        Assert.Null(model.SuggestedShortcut);
        Assert.False(model.ShortcutVerified);
    }

    [Fact]
    public void APreviewModelLeavesTheSettingsAlone()
    {
        var settings = Open();
        // With persist set to false the model still moves through its steps, but nothing reaches
        // the settings file.
        var model = new OnboardingModel(settings, persist: false);
        model.Next();
        model.Finish();

        Assert.False(OnboardingState.IsCompleted(Open()));
        Assert.False(Open().Has(AppSettings.Keys.OnboardingStep));
    }
}
