namespace DataRecoveryPro.Core.Devices.Volumes;

/// <summary>
/// RAID-1E: chunks rotate across the members; each chunk's primary copy sits in an even chunk slot
/// of its member and its mirror in the following odd slot of the next member.
/// </summary>
internal sealed class Raid1EShiftedReader : AssembledReader {
    private readonly ISectorReader[] _members;
    private readonly long _chunk;

    public Raid1EShiftedReader(string label, IReadOnlyList<ISectorReader> members, long chunkBytes, long length)
        : base(label, length, SectorSizeOf(members)) {
        if (members.Count < 3) throw new ArgumentException("RAID-1E needs at least 3 members.", nameof(members));
        if (chunkBytes <= 0) throw new ArgumentOutOfRangeException(nameof(chunkBytes));
        _members = members.ToArray();
        _chunk = chunkBytes;
    }

    protected override long RunLength(long offset) => _chunk - offset % _chunk;

    protected override bool ReadRun(long offset, Span<byte> destination) {
        int n = _members.Length;
        long block = offset / _chunk;
        long stripe = block / n;
        long within = offset % _chunk;
        int primary = (int)(block % n);
        // Primary copies sit in even chunk slots: stripe 1 reads slot 2, its mirror slot 3 on the
        // next member.
        if (ReadExact(_members[primary], 2 * stripe * _chunk + within, destination)) return true;
        // The mirror is the only fallback, so the chunk is unreadable when both neighbouring
        // members fail.
        return ReadExact(_members[(primary + 1) % n], (2 * stripe + 1) * _chunk + within, destination);
    }
}
