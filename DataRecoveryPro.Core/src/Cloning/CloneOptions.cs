using DataRecoveryPro.Core.Devices;
using DataRecoveryPro.Core.Scanning;

namespace DataRecoveryPro.Core.Cloning;

/// <summary>Tuning for a clone.</summary>
public sealed record CloneOptions
{
    /// <summary>Copy only the space the file systems use.</summary>
    public bool UsedSpaceOnly { get; init; } = true;

    /// <summary>Read the target back and compare it with the source.</summary>
    public bool Verify { get; init; } = false;

    /// <summary>
    /// Optional. When null, the clone is not paused.
    /// </summary>
    public ScanPauseGate? Pause { get; init; }
    /// <summary>
    /// Optional. When null, the source's media stability is not monitored.
    /// </summary>
    public MediaStabilityMonitor? Stability { get; init; }
}
