using DataRecoveryPro.Core.Devices;
using DataRecoveryPro.Core.Scanning;

namespace DataRecoveryPro.Core.Repair.Archives;

/// <summary>
/// Builds a recovered file — name, size, its place on the drive, and the runs it is
/// made of — as a repair streams the bytes. Copying keeps the original's runs;
/// writing anything new becomes a literal run, so nothing is held in memory twice.
/// </summary>
internal sealed class RepairedFileBuilder
{
    /// <summary>Most new bytes one repair may write into the recovered file.</summary>
    private const long LiteralBudget = 64L << 20;

    /// <summary>
    /// Read back from only when the source is compressed or resident and its bytes cannot be
    /// pointed at as runs.
    /// </summary>
    private readonly ISectorReader _reader;
    private readonly RecoverableFile _source;
    private readonly List<DataExtent> _extents = [];
    private readonly List<byte[]> _literals = [];
    private readonly MemoryStream _pending = new();

    public RepairedFileBuilder(ISectorReader reader, RecoverableFile source)
    {
        _reader = reader;
        _source = source;
    }

    public long Length { get; private set; }

    public long LiteralBytes { get; private set; }

    /// <summary>True once the new bytes would exceed the repair budget.</summary>
    public bool OverBudget => LiteralBytes > LiteralBudget;

    public void Write(ReadOnlySpan<byte> bytes)
    {
        if (bytes.IsEmpty) return;
        // Length and LiteralBytes still grow once over budget, so the reported size stays true and
        // OverBudget stays set for every later call.
        LiteralBytes += bytes.Length;
        Length += bytes.Length;
        // Past the budget the bytes are counted but dropped; the caller must check OverBudget and
        // discard the builder rather than build from it.
        if (OverBudget) return;
        _pending.Write(bytes);
    }

    /// <summary>Copies bytes already stored in the original to the same offset.</summary>
    public void Copy(long offset, long length)
    {
        if (length <= 0) return;

        if (_source.Compression is not null || _source.ResidentData is { Length: > 0 })
        {
            // Compressed or resident content has no runs on the drive to point at;
            // its bytes are read back and written as new ones.
            for (long done = 0; done < length && !OverBudget; done += 1 << 20)
            {
                // Reads in 1 MiB batches, so 2.5 MiB goes as 1 MiB, 1 MiB, 0.5 MiB and no batch
                // holds the whole range at once.
                var batch = (int)Math.Min(1 << 20, length - done);
                var part = FileContent.ReadRange(_reader, _source, offset + done, batch);
                Write(part);
                // A short read is padded with zeros so the output keeps the asked-for length and
                // later offsets stay in place.
                if (part.Length < batch)
                {
                    Write(new byte[batch - part.Length]);
                }
            }
            return;
        }

        // Pending new bytes must become their literal run before any copied run is added, or the
        // runs would fall out of order.
        Flush();
        var runs = _source.Extents.Count > 0
            ? _source.Extents
            : [new DataExtent(_source.DataOffset, _source.SizeInBytes)];
        long cursor = 0, end = offset + length;
        foreach (var extent in runs)
        {
            var extentEnd = cursor + extent.Length;
            // Runs wholly before the range only move the cursor; a run straddling the start is cut
            // by within below.
            if (extentEnd <= offset) { cursor = extentEnd; continue; }
            if (cursor >= end) break;
            var from = Math.Max(offset, cursor);
            var to = Math.Min(end, extentEnd);
            var within = from - cursor;
            var take = to - from;
            if (extent.IsLiteral)
            {
                var source = _source.Literals[extent.LiteralIndex];
                var part = new byte[take];
                // A literal shorter than its run leaves the rest of part as zeros.
                if (within < source.Length)
                {
                    source.AsSpan((int)within, (int)Math.Min(take, source.Length - within)).CopyTo(part);
                }
                Write(part);
                // Flushed at once so the copied literal keeps its own place between the runs
                // around it.
                Flush();
            }
            else if (extent.IsHole)
            {
                Add(DataExtent.Hole(take));
            }
            else
            {
                Add(new DataExtent(extent.Offset + within, take));
            }
            // Literal runs already added their length through Write; adding take again would count
            // them twice.
            Length += extent.IsLiteral ? 0 : take;
            cursor = extentEnd;
        }
        // Past the original's end (a fix can grow the recovered size), the bytes
        // simply are not there; they belong to no run. Zeros are a past-EOF result,
        // not data found.
        var coveredTo = Math.Max(0L, Math.Min(end, cursor) - offset);
        if (coveredTo < length) Write(new byte[length - coveredTo]);
    }

    /// <summary>Builds the recovered file from what was copied and written.</summary>
    public RecoverableFile Build(
        Func<int> nextId,
        string note,
        RecoveryConfidence confidence,
        IEnumerable<string> reasons,
        string? name = null)
    {
        Flush();
        // Taken before the check below; with no data run it falls back to the original's offset.
        var firstRun = _extents.FirstOrDefault(e => !e.IsHole).Offset;
        var recovered = _source with { Id = nextId() };
        recovered.Name = name ?? _source.Name;
        recovered.SizeInBytes = Length;
        recovered.DataOffset = _extents.Any(e => !e.IsHole) ? firstRun : _source.DataOffset;
        recovered.Extents = [.. _extents];
        recovered.Literals = [.. _literals];
        // The rebuilt content is real bytes now, whatever the original was made of.
        recovered.ResidentData = null;
        recovered.Compression = null;
        recovered.IsDamaged = false;
        recovered.AwaitingCheck = false;
        recovered.RepairNote = note;
        recovered.Confidence = confidence;
        recovered.ConfidenceReasons = [.. reasons.Where(r => !string.IsNullOrWhiteSpace(r))];
        return recovered;
    }

    private void Add(DataExtent extent)
    {
        if (_extents.Count > 0)
        {
            var last = _extents[^1];
            // Only drive runs that meet end to start are joined, so the file reads the same bytes
            // with fewer runs.
            if (!last.IsHole && !extent.IsHole && last.Offset + last.Length == extent.Offset)
            {
                _extents[^1] = last with { Length = last.Length + extent.Length };
                return;
            }
            // Holes are joined into one; literal runs are never joined since each points at its
            // own array.
            if (last.IsHole && extent.IsHole && !last.IsLiteral && !extent.IsLiteral)
            {
                _extents[^1] = DataExtent.Hole(last.Length + extent.Length);
                return;
            }
        }
        _extents.Add(extent);
    }

    private void Flush()
    {
        // An empty buffer adds no run, so Flush can be called freely between steps.
        if (_pending.Length == 0) return;
        _literals.Add(_pending.ToArray());
        _extents.Add(DataExtent.Literal(_literals.Count - 1, _pending.Length));
        // Reused rather than replaced; ToArray has already copied its bytes out.
        _pending.SetLength(0);
    }
}
