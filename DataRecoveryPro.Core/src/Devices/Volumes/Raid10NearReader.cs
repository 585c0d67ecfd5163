namespace DataRecoveryPro.Core.Devices.Volumes;

/// <summary>
/// RAID-10 with the near layout: the copies of each logical chunk occupy consecutive positions of
/// an underlying RAID-0 stripe. Mirror fallback makes one bad member readable.
/// </summary>
internal sealed class Raid10NearReader : AssembledReader {
    private readonly ISectorReader[] _members;
    private readonly long _chunk;
    private readonly int _near;

    public Raid10NearReader(string label, IReadOnlyList<ISectorReader> members, long chunkBytes,
        int nearCopies, long length)
        : base(label, length, SectorSizeOf(members)) {
        if (nearCopies < 1 || nearCopies > members.Count) throw new ArgumentOutOfRangeException(nameof(nearCopies));
        if (chunkBytes <= 0) throw new ArgumentOutOfRangeException(nameof(chunkBytes));
        _members = members.ToArray();
        _chunk = chunkBytes;
        _near = nearCopies;
    }

    protected override long RunLength(long offset) => _chunk - offset % _chunk;

    protected override bool ReadRun(long offset, Span<byte> destination) {
        long raid10Block = offset / _chunk;
        // Copies are tried in order, and the first full read wins; false only when every copy
        // fails.
        for (int copy = 0; copy < _near; copy++) {
            // Copies of one logical chunk are consecutive RAID-0 blocks; with 3 members and 2
            // copies, logical chunk 1 is blocks 2 and 3, member 2 chunk 0 and member 0 chunk 1.
            long raid0Block = raid10Block * _near + copy;
            int member = (int)(raid0Block % _members.Length);
            long memberChunk = raid0Block / _members.Length;
            if (ReadExact(_members[member], memberChunk * _chunk + offset % _chunk, destination)) {
                return true;
            }
        }
        return false;
    }
}
