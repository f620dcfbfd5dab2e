namespace Talvivex.Onboarding;

using Talvivex.HotKeys;
using Talvivex.Settings;
using Talvivex.Utilities;

/// <summary>
/// What the setup window shows and where Next/Back take it: what a step needs before Next unlocks,
/// how a taken shortcut is remembered, and when the last step has turned into the success screen.
/// </summary>
public sealed class OnboardingModel
{
    /// <summary>
    /// Read again on every access to the capture shortcut, so a shortcut changed through
    /// AssignShortcut shows up at once.
    /// </summary>
    private readonly AppSettings _settings;
    private readonly Func<KeyboardShortcut, KeyboardShortcut?> _shortcutIssue;
    private readonly bool _persist;

    /// <param name="shortcutIssue">Checks the capture shortcut and returns a suggested replacement when it can't be used; returns null when it's fine.</param>
    /// <param name="persist">Write the result (and save/clear progress) back to <paramref name="settings"/>: false for a preview window that shouldn't touch the real settings.</param>
    public OnboardingModel(AppSettings settings, Func<KeyboardShortcut, KeyboardShortcut?>? shortcutIssue = null, bool persist = true)
    {
        ArgumentNullException.ThrowIfNull(settings);
        _settings = settings;
        // With no checker given, every shortcut counts as usable and no suggestion is ever
        // offered.
        _shortcutIssue = shortcutIssue ?? (_ => null);
        _persist = persist;
        // A saved index outside the step list falls back to the welcome step, so a stale setting
        // can't leave the model on a step that doesn't exist.
        CurrentStep = OnboardingState.SavedStep(settings);
        // The capture shortcut may already be taken: check it up front when resuming at the shortcut step.
        if (CurrentStep == OnboardingStep.Shortcut)
            EvaluateShortcut();
    }

    public OnboardingStep CurrentStep { get; private set; }

    /// <summary>The celebration card shown in place of the last step once Next is pressed.</summary>
    public bool IsShowingSuccess { get; private set; }

    /// <summary>The "YOUR TURN" screen over the Try-it step, between the press and the capture opening.</summary>
    public bool IsShowingShortcutDemo { get; private set; }

    /// <summary>Finish has been pressed: the window should go away.</summary>
    public bool IsCompleted { get; private set; }

    /// <summary>The capture shortcut has been pressed once; until then Next waits.</summary>
    public bool ShortcutVerified { get; private set; }

    /// <summary>Set when the capture shortcut can't be used as it stands: the window offers this instead.</summary>
    public KeyboardShortcut? SuggestedShortcut { get; private set; }

    /// <summary>The shortcut the Try-it step teaches (the capture shortcut itself), shown big on its card.</summary>
    public KeyboardShortcut CaptureShortcut => _settings.CaptureShortcut;

    /// <summary>
    /// The success screen can't go back, because Back would leave it without clearing
    /// IsShowingSuccess.
    /// </summary>
    public bool CanGoBack => !IsShowingSuccess && !CurrentStep.IsFirst();

    /// <summary>
    /// The success screen always allows Next, which then finishes.
    /// </summary>
    public bool CanAdvance => IsShowingSuccess || StepIsDone(CurrentStep);

    /// <summary>"Step 2 of 2", whatever the current step renders as (Back/Next = 1/2, success = 2/2).</summary>
    public string StepPillText => L10n.T("onboarding.step.of", OnboardingSteps.DisplayIndex(CurrentStep), OnboardingSteps.All.Count);

    /// <summary>"Next · Try it" on the welcome step; "Finish" afterwards and on the success screen.</summary>
    public string NextButtonText => IsShowingSuccess || CurrentStep != OnboardingStep.Welcome
        ? L10n.T("onboarding.finish")
        : L10n.T("onboarding.next.shortcut");

    /// <summary>
    /// The link under the Next button. On the welcome step it's "skip"; on the Try-it step it offers
    /// the suggested shortcut, or a way to continue anyway while the shortcut isn't verified; null everywhere else.
    /// </summary>
    public string? SecondaryLinkText
    {
        get
        {
            if (IsShowingSuccess)
                return null;
            if (CurrentStep == OnboardingStep.Welcome)
                return L10n.T("onboarding.skip");
            // A pending suggestion takes priority over "continue anyway", even when the shortcut
            // has already been pressed.
            if (SuggestedShortcut is { } suggested)
                return L10n.T("onboarding.shortcut.useInstead", suggested.DisplayString);
            return !ShortcutVerified ? L10n.T("onboarding.continueAnyway") : null;
        }
    }

    /// <summary>
    /// Every step other than welcome needs a verified press and no outstanding suggestion. A press
    /// before a suggestion appears still keeps Next locked.
    /// </summary>
    public bool StepIsDone(OnboardingStep step) => step switch
    {
        OnboardingStep.Welcome => true,
        _ => ShortcutVerified && SuggestedShortcut is null,
    };

    /// <summary>Moves to a step (a step pill click); leaves the success screen if it was showing.</summary>
    public void SelectStep(OnboardingStep step)
    {
        // Selecting a step doesn't reset ShortcutVerified, so returning to the Try-it step after a
        // press keeps Next unlocked.
        CurrentStep = step;
        IsShowingSuccess = false;
        if (_persist)
            OnboardingState.SaveStep(_settings, step);
        if (step == OnboardingStep.Shortcut)
            EvaluateShortcut();
    }

    public void Next()
    {
        // On the last step, Next finishes straight away without showing the success screen. The
        // success screen only appears through ShortcutDemoFinished.
        if (IsShowingSuccess || CurrentStep.IsLast())
        {
            Finish();
            return;
        }
        if (OnboardingSteps.Next(CurrentStep) is { } next)
            SelectStep(next);
    }

    public void Back()
    {
        if (OnboardingSteps.Previous(CurrentStep) is { } previous)
            SelectStep(previous);
    }

    /// <summary>Done: marks onboarding complete and asks the window to go.</summary>
    public void Finish()
    {
        if (_persist)
            OnboardingState.MarkCompleted(_settings);
        IsCompleted = true;
        // Clearing the demo flag stops a later ShortcutDemoFinished from switching to the success
        // screen after the window has been asked to close.
        IsShowingShortcutDemo = false;
    }

    /// <summary>
    /// The link under Next: "skip" on the welcome step, take the suggested shortcut instead on a
    /// step whose own won't work, or otherwise finish. Does nothing on the success screen.
    /// </summary>
    public void SecondaryAction()
    {
        if (IsShowingSuccess)
            return;
        if (CurrentStep == OnboardingStep.Welcome)
        {
            Finish();
            return;
        }
        if (SuggestedShortcut is { } suggested)
            AssignShortcut(suggested);
        else
            Finish();
    }

    /// <summary>
    /// Replaces the capture shortcut with <paramref name="shortcut"/>; it has to be pressed again
    /// before Next unlocks, and one that still won't work gets a fresh suggestion.
    /// </summary>
    public void AssignShortcut(KeyboardShortcut shortcut)
    {
        // Always writes to the settings even when persist is false, because the new shortcut has
        // to be live before it can be pressed and verified.
        CaptureShortcutKinds.Assign(CaptureShortcutKind.Region, shortcut, _settings);
        // The old verification belonged to the previous shortcut, so the new one must be pressed
        // again.
        ShortcutVerified = false;
        EvaluateShortcut();
    }

    /// <summary>Re-evaluates the Try-it step's shortcut: call this when the window switches to it.</summary>
    public void EvaluateShortcut() => SuggestedShortcut = _shortcutIssue(_settings.CaptureShortcut);

    /// <summary>
    /// The real hotkey fired: unlocks Next and, on the Try-it step, swaps in the "YOUR TURN" screen.
    /// Returns true when the press was taken and the demo screen is now showing. Does nothing
    /// (returns false) on other steps or for other shortcuts.
    /// </summary>
    public bool BeginShortcutDemo(KeyboardShortcut shortcut)
    {
        // Compared by value against the current setting, so a press of a shortcut that was
        // replaced earlier doesn't count.
        if (CurrentStep != OnboardingStep.Shortcut || shortcut != _settings.CaptureShortcut)
            return false;
        ShortcutVerified = true;
        IsShowingShortcutDemo = true;
        return true;
    }

    /// <summary>The "YOUR TURN" screen timed out: the success screen takes its place.</summary>
    public void ShortcutDemoFinished()
    {
        // Ignores a timeout that arrives after Finish or without a demo, so the success screen
        // only follows a real press.
        if (!IsShowingShortcutDemo)
            return;
        IsShowingShortcutDemo = false;
        IsShowingSuccess = true;
    }
}
