using DataRecoveryPro.Core.Devices;

namespace DataRecoveryPro.Core.Diagnosis;

/// <summary>
/// The options for one diagnosis, named rather than spelled out as
/// positional arguments.
/// </summary>
public sealed record DiagnosisOptions
{
    /// <summary>
    /// Which diagnosis the operator has asked for. The profile is what sets
    /// how long the whole thing may take.
    /// </summary>
    public DiagnosisProfile Profile { get; init; }

    /// <summary>
    /// Overrides the profile's time allowance. null keeps what the profile
    /// says.
    /// </summary>
    public TimeSpan? TimeLimit { get; init; }

    /// <summary>
    /// The read behaviours the operator chose. null leaves the defaults.
    /// </summary>
    public MediaStabilityLimits? StabilityLimits { get; init; }

    /// <summary>Progress, for an operator watching it happen.</summary>
    public IProgress<DiagnosisProgress>? Progress { get; init; }

    /// <summary>An operator's stop.</summary>
    public CancellationToken Cancellation { get; init; }

    /// <summary>
    /// How long the whole diagnosis may take: the time limit if one is set,
    /// otherwise what the profile allows.
    /// </summary>
    public TimeSpan Budget => TimeLimit ?? BudgetOf(Profile);

    /// <summary>
    /// Any profile not listed, including unknown values, gets the shortest allowance of one minute.
    /// A TimeLimit, when set, replaces this value outright.
    /// </summary>
    public static TimeSpan BudgetOf(DiagnosisProfile profile) => profile switch
    {
        DiagnosisProfile.Standard => TimeSpan.FromMinutes(2),
        DiagnosisProfile.Advanced => TimeSpan.FromMinutes(5),
        _ => TimeSpan.FromMinutes(1),
    };
}
