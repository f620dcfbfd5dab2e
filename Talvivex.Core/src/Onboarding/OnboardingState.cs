namespace Talvivex.Onboarding;

using Talvivex.Settings;

/// <summary>
/// Whether first-run onboarding has already been completed, kept in the app's settings
/// (<see cref="AppSettings"/>), plus the step it was last showing so a relaunch
/// in the middle of it picks up where it left off.
/// </summary>
public static class OnboardingState
{
    public static bool IsCompleted(AppSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        // Missing means not completed, so a fresh install and a Reset both show onboarding.
        return settings.GetFlag("onboardingCompleted", false);
    }

    public static void MarkCompleted(AppSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        settings.SetFlag("onboardingCompleted", true);
        // The saved step is cleared at the same time, so a later Reset starts from the welcome
        // step.
        settings.Clear("onboardingStep");
    }

    /// <summary>The step a relaunch should resume at; the first step when none was saved.</summary>
    public static OnboardingStep SavedStep(AppSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        // A missing value reads as 0, which is the welcome step.
        return OnboardingSteps.FromIndex(settings.GetNumber("onboardingStep", 0)) ?? OnboardingStep.Welcome;
    }

    public static void SaveStep(AppSettings settings, OnboardingStep step)
    {
        ArgumentNullException.ThrowIfNull(settings);
        // Stored as the enum's number, which also serves as its index in All. Reordering All or
        // the enum values independently would resume at the wrong step.
        settings.SetNumber("onboardingStep", (int)step);
    }

    public static void Reset(AppSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        settings.Clear("onboardingCompleted");
        settings.Clear("onboardingStep");
    }
}
