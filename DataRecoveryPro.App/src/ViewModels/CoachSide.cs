namespace DataRecoveryPro.App.ViewModels;

/// <summary>Where a coach mark stands beside the element it points at.</summary>
public enum CoachSide
{
    Right,
    Below,
}
