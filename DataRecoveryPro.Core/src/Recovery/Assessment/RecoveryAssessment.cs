namespace DataRecoveryPro.Core.Assessment;

/// <summary>
/// The engine's judgement of the evidence a recovery rests on: a band for how it went, the
/// headline that says so, the reasons for and against, and what to do next.
/// </summary>
public sealed record RecoveryAssessment
{
    /// <summary>The band's name as a report shows it.</summary>
    public required string BandLabel { get; init; }

    /// <summary>The verdict in one sentence.</summary>
    public required string Headline { get; init; }

    /// <summary>What speaks for and against the verdict.</summary>
    public IReadOnlyList<AssessmentReason> Reasons { get; init; } = [];

    /// <summary>What the operator is advised to do next.</summary>
    public required string Recommendation { get; init; }
}
