/*
 * Onboarding steps, as two values: Welcome and Shortcut.
 */
namespace Talvivex.Onboarding;

public enum OnboardingStep
{
    Welcome,
    Shortcut,
}
