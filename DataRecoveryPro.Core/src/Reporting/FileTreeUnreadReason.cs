namespace DataRecoveryPro.Core.Reporting;

/// <summary>
/// Why a known-but-unreadable partition is out of reach right now, in the
/// same order <see cref="DataRecoveryPro.Core.Diagnostics.PartitionPrecheck"/>
/// itself lists them.
/// </summary>
public enum FileTreeUnreadReason : byte
{
    /// <summary>
    /// Order follows the precheck's own listing; keep them in step when either changes.
    /// </summary>
    Encrypted,
    Unsupported,
    Damaged,
}
