namespace DataRecoveryPro.Core.Diagnosis;

/// <summary>How a write test ended.</summary>
public enum WriteTestEnd
{
    /// <summary>Every planned block was written and read back.</summary>
    Complete,

    /// <summary>The operator stopped it.</summary>
    Cancelled,

    /// <summary>The time budget ran out.</summary>
    TimeLimit,

    /// <summary>It stopped after too many failures, rather than wear the drive further.</summary>
    TooManyErrors,
}
