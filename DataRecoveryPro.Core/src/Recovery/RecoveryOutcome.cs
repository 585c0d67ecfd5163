namespace DataRecoveryPro.Core.Recovery;

/// <summary>What happened to one file's recovery.</summary>
public enum RecoveryOutcome
{
    /// <summary>The whole file was copied.</summary>
    Recovered,

    /// <summary>
    /// Only part of the file was copied - a named sector range is missing
    /// (see <see cref="RecoveryReport.MissingRanges"/>).
    /// </summary>
    Partial,

    /// <summary>Nothing was recovered; see <see cref="RecoveryReport.Failure"/>.</summary>
    Failed,

    /// <summary>Recognized but skipped (existing output, unsupported, etc.).</summary>
    Skipped,

    /// <summary>Found, and already at its place in the destination, so not written again.</summary>
    DetectedNotWritten,

    /// <summary>Not reached: the recovery was stopped before this file was written.</summary>
    Cancelled,
}
