namespace DataRecoveryPro.App;

/// <summary>Where one file stands in a recovery.</summary>
public enum RecoveryItemState
{
    Waiting,
    Copying,
    Recovered,
    /// <summary>Written, but with parts that could not be read.</summary>
    Partial,
    /// <summary>Already in the destination with the same name and size, so not copied again.</summary>
    AlreadyThere,
    Skipped,
    Failed,
}
