namespace DataRecoveryPro.App.Services;

/// <summary>What an update check found.</summary>
public enum UpdateCheckOutcome
{
    UpToDate,
    UpdateAvailable,
    /// <summary>The update server could not be reached.</summary>
    Offline,
    /// <summary>The server answered, but not with anything usable.</summary>
    Failed,
}
