using DataRecoveryPro.Core.Devices;
using DataRecoveryPro.Core.Integrity;
using DataRecoveryPro.Core.Scanning;

namespace DataRecoveryPro.Core.Cloning;

/// <summary>Tuning for an exact, sector-by-sector copy.</summary>
public sealed record ExactCopyOptions
{
    /// <summary>What happens at a sector that cannot be read.</summary>
    public UnreadableSectorPolicy OnUnreadable { get; init; } = UnreadableSectorPolicy.ZeroFill;

    /// <summary>How many more times a failing sector is read before it is given up on.</summary>
    public int Retries { get; init; } = 2;

    /// <summary>The fingerprints taken of the bytes as they pass through.</summary>
    public HashKinds Hashes { get; init; } = HashKinds.Sha256;

    /// <summary>Read the copy back afterwards and compare its hashes.</summary>
    public bool Verify { get; init; }

    /// <summary>Hold the first megabyte back and write it last.</summary>
    public bool HeadLast { get; init; } = true;

    /// <summary>Text kept with an image's record.</summary>
    public string Description { get; init; } = "";

    /// <summary>Optional. When null, the copy is not paused.</summary>
    public ScanPauseGate? Pause { get; init; }

    /// <summary>Optional. When null, the source's media stability is not monitored.</summary>
    public MediaStabilityMonitor? Stability { get; init; }
}
