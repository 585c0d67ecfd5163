namespace DataRecoveryPro.Core.Diagnosis;

/// <summary>
/// A checkpoint of a running diagnosis, reported through <see cref="IProgress{T}"/>.
/// <see cref="Fraction"/> is what the screen draws.
/// </summary>
public sealed record DiagnosisProgress(
    string Stage,
    double Fraction,
    TimeSpan Elapsed,
    TimeSpan Budget,
    long Reads,
    long FailedReads,
    long SlowReads);
