/*
 * Gathers the settings for a disk imaging run into an immutable record of init-only properties,
 * each with a default, so a caller can set just the ones that differ.
 */
using DataRecoveryPro.Core.Devices;
using DataRecoveryPro.Core.Integrity;
using DataRecoveryPro.Core.Scanning;

namespace DataRecoveryPro.Core.Imaging;

/// <summary>
/// How a disk is imaged.
/// </summary>
public sealed record ImagingOptions
{
    public bool ComputeHash { get; init; } = true;

    public HashKinds Hashes { get; init; } = HashKinds.Sha256;

    /// <summary>
    /// Has no initializer, so it is false unless a caller sets it.
    /// </summary>
    public bool VerifyAfter { get; init; }

    public bool WriteInfoFile { get; init; } = true;

    public string Description { get; init; } = "";

    public ScanPauseGate? Pause { get; init; }

    public bool Resume { get; init; }

    public MediaStabilityMonitor? Stability { get; init; }

    public TimeSpan MapInterval { get; init; } = TimeSpan.FromSeconds(10);

    public ImageLayout Layout { get; init; } = ImageLayout.Default;
}
