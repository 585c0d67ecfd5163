namespace DataRecoveryPro.Core.Devices.Volumes;

/// <summary>
/// RAID-0: chunk c of the volume is chunk c / n of member c mod n. An absent member (null) leaves
/// its chunks unreadable.
/// </summary>
public sealed class StripedReader : AssembledReader
{
    private readonly ISectorReader?[] _members;
    private readonly long _chunk;

    public StripedReader(string label, IReadOnlyList<ISectorReader?> members, long chunkBytes, long length)
        : base(label, length, SectorSizeOf(members))
    {
        if (members.Count == 0) throw new ArgumentException("A striped set needs members.", nameof(members));
        if (chunkBytes <= 0) throw new ArgumentOutOfRangeException(nameof(chunkBytes));
        _members = members.ToArray();
        _chunk = chunkBytes;
    }

    protected override long RunLength(long offset) => _chunk - offset % _chunk;

    protected override bool ReadRun(long offset, Span<byte> destination)
    {
        long block = offset / _chunk;
        int n = _members.Length;
        // With 3 members and 64 KiB chunks, block 7 is member 1, its chunk 2.
        return ReadExact(_members[(int)(block % n)], block / n * _chunk + offset % _chunk, destination);
    }
}
