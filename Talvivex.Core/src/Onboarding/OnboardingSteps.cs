namespace Talvivex.Onboarding;

/// <summary>The steps of the first-run setup window, in order.</summary>
public static class OnboardingSteps
{
    /// <summary>Every step, in the order the window walks through them.</summary>
    public static IReadOnlyList<OnboardingStep> All { get; } =
        [OnboardingStep.Welcome, OnboardingStep.Shortcut];

    /// <summary>The step at a 0-based position, or null when the position isn't one of the steps.</summary>
    public static OnboardingStep? FromIndex(int index) =>
        index >= 0 && index < All.Count ? All[index] : null;

    /// <summary>
    /// These depend on All staying non-empty.
    /// </summary>
    public static bool IsFirst(this OnboardingStep step) => step == All[0];

    public static bool IsLast(this OnboardingStep step) => step == All[^1];

    /// <summary>The "Step n of N" pill number for a step (Back/Next = 1/2, the success screen = 2/2).</summary>
    public static int DisplayIndex(this OnboardingStep step) => (int)step + 1;

    /// <summary>
    /// Next and Previous treat the enum value as the position in All, so these two must match.
    /// </summary>
    public static OnboardingStep? Next(this OnboardingStep step) => FromIndex((int)step + 1);

    public static OnboardingStep? Previous(this OnboardingStep step) => FromIndex((int)step - 1);
}
