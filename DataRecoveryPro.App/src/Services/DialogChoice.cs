namespace DataRecoveryPro.App.Services;

/// <summary>The button a confirmation was answered with.</summary>
public enum DialogChoice
{
    Primary,
    Secondary,
    Tertiary,
    Cancel,
}
