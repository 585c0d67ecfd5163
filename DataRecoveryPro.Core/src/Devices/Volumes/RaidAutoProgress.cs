namespace DataRecoveryPro.Core.Devices.Volumes;

/// <summary>
/// Progress for the automatic RAID analysis: the current stage, overall fraction,
/// the member being read, bytes read, candidates tested and read errors so far.
/// </summary>
public sealed record RaidAutoProgress(
    string Stage,
    double Fraction,
    string ActiveMember,
    long BytesRead,
    int CandidatesTested,
    int ReadErrors,
    string Detail);

/// <summary>A scored candidate paired with its reassembly preview.</summary>
public sealed record RaidAutoValidation(
    RaidCandidate Candidate,
    RaidPreviewResult Preview);
