namespace DataRecoveryPro.Core.Scanning;

public enum RecoveryConfidence
{
    /// <summary>
    /// Unknown is the zero value, while None means judged with no confidence.
    /// </summary>
    Unknown,
    Excellent,
    Good,
    Partial,
    None,

    // The same grades under the names the repairers, readers and carvers give them.
    High = Excellent,
    Verified = Excellent,
    Exact = Excellent,
    Complete = Excellent,
    Recovered = Excellent,
    Medium = Good,
    Moderate = Good,
    Likely = Good,
    Probable = Good,
    Clean = Good,
    Low = Partial,
    Weak = Partial,
    Damaged = Partial,
    Endless = Partial,
    PartlyRepaired = Partial,
    Uncertain = Unknown,
}
