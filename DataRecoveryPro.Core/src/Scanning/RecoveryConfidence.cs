/*
 * Unknown is zero, so an unset confidence reads Unknown, not None.
 */
namespace DataRecoveryPro.Core.Scanning;

public enum RecoveryConfidence
{
    Unknown,
    Excellent,
    Good,
    Partial,
    None,
}
