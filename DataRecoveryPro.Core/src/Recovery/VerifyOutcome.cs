namespace DataRecoveryPro.Core.Recovery;

/// <summary>What checking a recovered file found.</summary>
public enum VerifyOutcome
{
    Intact,
    Truncated,
    Damaged,
    NotChecked,
}
