namespace DataRecoveryPro.Core.Organizing.Cctv;

/// <summary>
/// One fixed block: its place, and, where the block says, what it holds.
/// </summary>
public sealed record HikvisionBlock(
    int Index,
    long Offset,
    long Length,
    HikBlockUse Use,
    int? Channel,
    int Stream,
    DateTime? Start,
    DateTime? End,
    int Recordings,
    long DataEnd,
    bool InProgress,
    bool HeaderAgrees)
{
    /// <summary>
    /// Only a stream value of exactly 3 counts as the sub-stream; every other value, including 0,
    /// reads as not a sub-stream.
    /// </summary>
    public bool IsSubStream => Stream == 3;

    /// <summary>A block known to hold camera footage.</summary>
    public bool HoldsFootage => Use == HikBlockUse.Footage;
}
