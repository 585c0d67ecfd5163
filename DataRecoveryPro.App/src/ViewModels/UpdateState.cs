namespace DataRecoveryPro.App.ViewModels;

/// <summary>Where the software update stands.</summary>
public enum UpdateState
{
    /// <summary>Not checked yet.</summary>
    Idle,
    Checking,
    UpToDate,
    /// <summary>A newer version can be downloaded.</summary>
    Available,
    Downloading,
    /// <summary>Downloaded and verified; waiting to be installed.</summary>
    Ready,
    Installing,
    /// <summary>The update server could not be reached.</summary>
    Offline,
    Failed,
}
