namespace DataRecoveryPro.Core.Devices.Volumes;

/// <summary>
/// Extents laid end to end as one volume: linear and spanned sets, LVM segments, the columns of a
/// storage space. A gap between extents, or an extent with nothing behind it, reads as zeros; the
/// coverage walk in <see cref="InheritedPartialReader"/> counts those bytes as missing.
/// </summary>
public sealed class ConcatenatedReader : AssembledReader
{
    private readonly VolumeExtent[] _extents;

    public ConcatenatedReader(string label, IReadOnlyList<VolumeExtent> extents, long length)
        : base(label, length, SectorSizeOf(extents.Select(e => e.Source)))
    {
        _extents = extents.OrderBy(e => e.LogicalStart).ToArray();
    }

    /// <summary>The extents in logical order.</summary>
    public IReadOnlyList<VolumeExtent> Extents => _extents;

    protected override long RunLength(long offset)
    {
        int i = Find(offset);
        if (i >= 0) return _extents[i].LogicalStart + _extents[i].Length - offset;
        // In a gap: up to the next extent's start, or to the end.
        var next = _extents.FirstOrDefault(e => e.LogicalStart > offset);
        return (next?.LogicalStart ?? Length) - offset;
    }

    protected override bool ReadRun(long offset, Span<byte> destination)
    {
        int i = Find(offset);
        if (i < 0 || _extents[i].Source is null)
        {
            destination.Clear();
            return true;
        }
        var e = _extents[i];
        return ReadExact(e.Source, e.SourceOffset + (offset - e.LogicalStart), destination);
    }

    /// <summary>The extent that holds <paramref name="offset"/>, or -1.</summary>
    private int Find(long offset)
    {
        int lo = 0, hi = _extents.Length - 1, found = -1;
        while (lo <= hi)
        {
            int mid = (lo + hi) / 2;
            if (_extents[mid].LogicalStart <= offset) { found = mid; lo = mid + 1; }
            else hi = mid - 1;
        }
        return found >= 0 && offset < _extents[found].LogicalStart + _extents[found].Length ? found : -1;
    }
}
