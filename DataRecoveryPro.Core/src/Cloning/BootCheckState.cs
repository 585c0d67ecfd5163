namespace DataRecoveryPro.Core.Cloning;

/// <summary>How one finding about a disk's boot records reads.</summary>
public enum BootCheckState
{
    /// <summary>As it should be.</summary>
    Good,

    /// <summary>Worth knowing, neither good nor bad.</summary>
    Info,

    /// <summary>Not as it should be, but the disk may still start.</summary>
    Warning,

    /// <summary>Wrong: the disk will not start this way.</summary>
    Bad,
}
