#nullable enable
using System.Collections.Generic;
using DataRecoveryPro.Core.Integrity;

namespace DataRecoveryPro.Core.Imaging;

/// <summary>
/// The final tally of an imaging run.
/// </summary>
/// <param name="ImagePath">The produced image.</param>
/// <param name="BytesWritten">Total bytes in the image.</param>
/// <param name="UnreadableRegions">Regions skipped or zero-filled because the source could not be read.</param>
/// <param name="UnreadableBytes">Total bytes covered by those regions.</param>
/// <param name="Sha256">SHA-256 of the completed image. Empty when the run did not finish.</param>
/// <param name="Cancelled">The operator cancelled the run.</param>
/// <param name="Verified">Read-back verification result; <c>null</c> when it was not run.</param>
/// <param name="Duration">Wall-clock time for the run, excluding time spent paused.</param>
/// <param name="Failure">Reason the run stopped early, when it did.</param>
/// <param name="Files">Files written: image, map, log, and chain of custody.</param>
public sealed record ImagingResult(
    string ImagePath,
    long BytesWritten,
    int UnreadableRegions,
    long UnreadableBytes,
    string Sha256,
    bool Cancelled,
    bool? Verified,
    System.TimeSpan Duration,
    string? Failure = null,
    string? MapPath = null,
    bool Resumed = false,
    IReadOnlyList<HashValue>? Hashes = null,
    IReadOnlyList<string>? Files = null)
{
    /// <summary>True when the run finished without cancellation or failure.</summary>
    public bool IsComplete => !Cancelled && Failure is null;
}
