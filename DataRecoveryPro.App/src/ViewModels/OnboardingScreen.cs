namespace DataRecoveryPro.App.ViewModels;

/// <summary>The onboarding screen shown, or none.</summary>
public enum OnboardingScreen
{
    None,
    Welcome,
    Tour,
    Activate,
}
