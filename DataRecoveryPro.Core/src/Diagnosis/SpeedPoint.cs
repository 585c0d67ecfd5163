namespace DataRecoveryPro.Core.Diagnosis;

/// <summary>The read or write speed at one place on a drive.</summary>
/// <param name="Position">Where, as a fraction of the drive's length (0 is its start).</param>
/// <param name="MegabytesPerSecond">The speed in MB/s; null where nothing could be read.</param>
public sealed record SpeedPoint(double Position, double? MegabytesPerSecond);
