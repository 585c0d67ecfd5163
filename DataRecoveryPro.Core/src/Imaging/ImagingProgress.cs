using System;

namespace DataRecoveryPro.Core.Imaging;

/// <summary>
/// A snapshot of how an imaging run is going, raised by <see cref="SectorImager"/> periodically.
/// </summary>
/// <param name="BytesDone">Bytes read from the source so far, this pass.</param>
/// <param name="TotalBytes">Bytes the image will hold.</param>
/// <param name="UnreadableRegions">Regions given up on so far.</param>
/// <param name="BytesPerSecond">Throughput averaged over the run.</param>
/// <param name="Elapsed">Time spent imaging.</param>
/// <param name="IsVerifying">True while reading the image back to confirm it.</param>
/// <param name="IsPaused">The operator paused the run.</param>
public sealed record ImagingProgress(
    long BytesDone,
    long TotalBytes,
    int UnreadableRegions,
    double BytesPerSecond,
    TimeSpan Elapsed,
    bool IsVerifying,
    bool IsPaused,
    int Pass = 1);
