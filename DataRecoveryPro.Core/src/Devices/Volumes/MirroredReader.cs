namespace DataRecoveryPro.Core.Devices.Volumes;

/// <summary>
/// RAID-1: every member holds the whole volume. Each piece is read from the first copy that gives
/// it whole, so one bad or absent copy costs nothing while another holds the bytes.
/// </summary>
public sealed class MirroredReader : AssembledReader
{
    /// <summary>Pieces are this long, so a bad spot on one copy moves only its own piece to the next copy.</summary>
    private const long Piece = 64 * 1024;

    private readonly ISectorReader?[] _copies;

    public MirroredReader(string label, IReadOnlyList<ISectorReader?> copies, long length)
        : base(label, length, SectorSizeOf(copies))
    {
        if (copies.Count == 0) throw new ArgumentException("A mirror needs at least one copy.", nameof(copies));
        _copies = copies.ToArray();
    }

    protected override long RunLength(long offset) => Piece - offset % Piece;

    protected override bool ReadRun(long offset, Span<byte> destination)
    {
        foreach (var copy in _copies)
            if (ReadExact(copy, offset, destination)) return true;
        return false;
    }
}
