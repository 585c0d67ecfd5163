namespace DataRecoveryPro.App;

/// <summary>How the last scan ended, for the screen that follows it.</summary>
public enum ScanOutcome
{
    /// <summary>No scan has ended since the flow started over.</summary>
    None,
    /// <summary>Finished and found files.</summary>
    Completed,
    /// <summary>Stopped before the end, by the operator or by the drive going away.</summary>
    Cancelled,
    /// <summary>Finished and found nothing recoverable.</summary>
    NothingFound,
    /// <summary>Ended by an error.</summary>
    Failed,
    /// <summary>The drive could not be read even with administrator rights.</summary>
    DriveUnreadable,
    /// <summary>The drive could not be opened without administrator rights.</summary>
    PermissionDenied,
}
