namespace DataRecoveryPro.App.ViewModels;

/// <summary>Where one step of an update stands.</summary>
public enum UpdateStepState
{
    Todo,
    /// <summary>The step running now.</summary>
    Now,
    Done,
    Failed,
}
