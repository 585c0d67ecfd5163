namespace DataRecoveryPro.Core.Cloning;

/// <summary>The outcome of a partition-by-partition clone (<see cref="DiskCloner"/>).</summary>
/// <param name="Completed">Every planned partition was copied and the tables written.</param>
/// <param name="Cancelled">The operator stopped it.</param>
/// <param name="BytesCopied">Bytes written to the target.</param>
/// <param name="TotalBytes">Bytes the plan copies.</param>
/// <param name="Failure">Why it stopped early, when it did.</param>
/// <param name="Duration">How long it took.</param>
public sealed record CloneResult(
    bool Completed,
    bool Cancelled,
    long BytesCopied,
    long TotalBytes,
    string? Failure,
    TimeSpan Duration)
{
    /// <summary>Source sectors that could not be read and were written as zeros.</summary>
    public long UnreadableRegions { get; init; }

    /// <summary>Where those zeros went on the target: byte offset and length.</summary>
    public IReadOnlyList<(long Offset, long Length)> Unreadable { get; init; } = [];

    /// <summary>Whether the target read back the same; null when it was not checked.</summary>
    public bool? Verified { get; init; }
}
