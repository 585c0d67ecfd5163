namespace DataRecoveryPro.Core.Devices;

/// <summary>
/// Reads a failing drive without grinding over its bad areas. Bytes the bad-sector map
/// already holds are not read again and come back as zeros. A read that fails either sets
/// an area aside at once (when skipping is on), to be mapped from its far end once
/// everything readable has been read, or is retried sector by sector so each bad sector
/// is recorded in the map.
/// </summary>
public sealed class SkippingSectorReader : ISectorReader
{
    /// <summary>How much is set aside past a failed read, so the next reads do not hit the same dead area.</summary>
    private const long SkipSpan = 4L << 20;

    private readonly object _gate = new();
    private readonly List<(long, long)> _skipped = new();

    public SkippingSectorReader(ISectorReader inner, BadSectorMap map, bool skipBadAreas)
    {
        ArgumentNullException.ThrowIfNull(inner);
        ArgumentNullException.ThrowIfNull(map);
        Inner = inner;
        Map = map;
        SkipBadAreas = skipBadAreas;
    }

    /// <summary>The reader beneath.</summary>
    public ISectorReader Inner { get; }

    /// <summary>The bad sectors known so far; failed sectors are added as they are found.</summary>
    public BadSectorMap Map { get; }

    /// <summary>Whether a failed read sets an area aside rather than retrying each sector.</summary>
    public bool SkipBadAreas { get; }

    /// <summary>The areas set aside after a failed read, [start, end), not yet mapped.</summary>
    public IReadOnlyList<(long, long)> Skipped
    {
        get { lock (_gate) return _skipped.ToList(); }
    }

    public int SectorSize => Inner.SectorSize;
    public long Length => Inner.Length;
    public string DevicePath => Inner.DevicePath;

    public byte[] Read(long offset, int count)
    {
        if (offset < 0 || count <= 0 || (Length > 0 && offset >= Length)) return [];
        if (Length > 0) count = (int)Math.Min(count, Length - offset);
        var end = offset + count;
        var result = new byte[count];

        // Known-bad and set-aside bytes stay zero; only the stretches between them are read.
        var holes = Map.BadWithin(offset, end);
        lock (_gate)
            holes.AddRange(_skipped.Where(s => s.Item1 < end && s.Item2 > offset)
                .Select(s => (Math.Max(offset, s.Item1), Math.Min(end, s.Item2))));
        var at = offset;
        foreach (var (start, stop) in BadSectorMap.Merge(holes))
        {
            if (start > at) ReadStretch(at, start, result, offset);
            at = Math.Max(at, stop);
        }
        if (at < end) ReadStretch(at, end, result, offset);
        return result;
    }

    /// <summary>Reads [start, end) into <paramref name="into"/> at its place; a failure is set aside or mapped.</summary>
    private void ReadStretch(long start, long end, byte[] into, long baseOffset)
    {
        var data = Inner.Read(start, (int)(end - start));
        if (data.Length == end - start)
        {
            data.CopyTo(into, start - baseOffset);
            return;
        }

        // What did come back is kept; the failure starts where it stopped.
        data.CopyTo(into, start - baseOffset);
        var failed = start + data.Length;
        var sector = Math.Max(1, SectorSize);
        if (SkipBadAreas)
        {
            var from = failed / sector * sector;
            var to = Length > 0 ? Math.Min(Length, from + SkipSpan) : from + SkipSpan;
            lock (_gate)
            {
                _skipped.Add((from, to));
                var merged = BadSectorMap.Merge(_skipped);
                _skipped.Clear();
                _skipped.AddRange(merged);
            }
            return;
        }

        // Without skipping, every sector of the rest is tried once, and each that fails is mapped.
        for (var s = failed / sector * sector; s < end; s += sector)
        {
            var from = Math.Max(s, failed);
            var to = Math.Min(end, s + sector);
            var one = Inner.Read(from, (int)(to - from));
            if (one.Length == to - from)
                one.CopyTo(into, from - baseOffset);
            else
                Map.AddBad(s, s + sector);
        }
    }

    /// <summary>
    /// Maps the set-aside areas from their far end back, sector by sector: each bad sector is
    /// added to <see cref="Map"/>, and each readable stretch is returned, far end first, for
    /// carving. <paramref name="progress"/> gets the share of the set-aside bytes done.
    /// </summary>
    public IEnumerable<(long Start, long End)> MapSkippedRegions(Action<double> progress, CancellationToken cancellation)
    {
        List<(long, long)> areas;
        lock (_gate) areas = _skipped.ToList();
        var total = Math.Max(1, areas.Sum(a => a.Item2 - a.Item1));
        long done = 0;
        var sector = Math.Max(1, SectorSize);

        foreach (var (start, end) in Enumerable.Reverse(areas))
        {
            long? goodEnd = null;
            for (var s = (end - 1) / sector * sector; s >= start; s -= sector)
            {
                cancellation.ThrowIfCancellationRequested();
                var from = Math.Max(start, s);
                var to = Math.Min(end, s + sector);
                var ok = Inner.Read(from, (int)(to - from)).Length == to - from;
                if (ok)
                {
                    goodEnd ??= to;
                }
                else
                {
                    Map.AddBad(from, to);
                    if (goodEnd is { } e)
                    {
                        yield return (to, e);
                        goodEnd = null;
                    }
                }
                done += to - from;
                progress(Math.Min(1.0, (double)done / total));
                if (s == 0) break;
            }
            if (goodEnd is { } last)
                yield return (start, last);
            lock (_gate) _skipped.Remove((start, end));
        }
    }
}
