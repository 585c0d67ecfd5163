namespace DataRecoveryPro.Core.Diagnosis;

/// <summary>
/// Which diagnosis the operator asked for. The profile sets how long it may take and how
/// much of the drive is read (<see cref="DiagnosisOptions.BudgetOf"/>, <see cref="SurfaceCheck.PlanOf"/>).
/// </summary>
public enum DiagnosisProfile
{
    /// <summary>About a minute: a few spread reads and the health report.</summary>
    Quick,

    /// <summary>About two minutes: speed at 8 places and thousands of timed reads.</summary>
    Standard,

    /// <summary>About five minutes: speed at 16 places, then spread reads for the rest.</summary>
    Advanced,

    /// <summary>Only whether the drive answers: its health is not read a second time.</summary>
    Communication,
}
