namespace DataRecoveryPro.App;

/// <summary>How the last recovery ended, for the completion screen.</summary>
public enum RecoveryResultKind
{
    None,
    Success,
    /// <summary>Some files could not be written whole.</summary>
    Partial,
    Cancelled,
    Failed,
    /// <summary>The recovery was not started: the destination or the licence refused it.</summary>
    Refused,
}
