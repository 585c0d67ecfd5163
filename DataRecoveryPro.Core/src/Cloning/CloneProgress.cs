namespace DataRecoveryPro.Core.Cloning;

/// <summary>How far a clone or an exact copy has got.</summary>
/// <param name="BytesDone">Bytes copied, or read back, so far.</param>
/// <param name="BytesTotal">Bytes the whole stage covers.</param>
/// <param name="Stage">What is being done, in words for the screen.</param>
/// <param name="UnreadableRegions">Sectors that could not be read so far.</param>
/// <param name="BytesPerSecond">Throughput so far; zero while it is not yet known.</param>
/// <param name="Elapsed">Time spent on the stage.</param>
/// <param name="IsVerifying">True while the copy is read back and checked.</param>
public sealed record CloneProgress(
    long BytesDone,
    long BytesTotal,
    string Stage,
    int UnreadableRegions,
    double BytesPerSecond,
    TimeSpan Elapsed,
    bool IsVerifying);
