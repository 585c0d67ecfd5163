using System.Buffers.Binary;
using DataRecoveryPro.Core.Devices;
using DataRecoveryPro.Core.Diagnostics;
using DataRecoveryPro.Core.Scanning;

namespace DataRecoveryPro.Core.Repair.Video;

/// <summary>
/// The result of a repair: the rebuilt layout, what was done, and how sure it is.
/// </summary>
internal sealed record Outcome(
    Rebuilt Layout,
    string Note,
    RecoveryConfidence Confidence,
    IReadOnlyList<string> Reasons);

/// <summary>The repaired bytes: whatever the source still held intact, minus the holes.</summary>
internal sealed class Rebuilt
{
    /// <summary>
    /// A null Bytes marks a run of source bytes starting at At in the file's logical offsets.
    /// Non-null Bytes marks literal content, and then At is unused and stored as 0.
    /// </summary>
    private readonly List<(long At, long Length, byte[]? Bytes)> _pieces = new();
    /// <summary>
    /// Consecutive Write calls gather here and become one literal piece only when Flush runs. Any
    /// method that adds a piece must flush first, or the piece list would come out of order.
    /// </summary>
    private MemoryStream? _pending;

    /// <summary>A single repair's whole output is capped: a "file" that needs more is a
    /// damaged directory misread, and writing it out would bury the real recoveries.</summary>
    internal const int MaxPieces = 250_000;

    /// <summary>The file's reconstructed length.</summary>
    public long Length { get; private set; }

    /// <summary>Bytes the repairer had to write itself (headers, reassembled payloads) -
    /// the rest of the file is verified source data.</summary>
    public long LiteralBytes { get; private set; }

    /// <summary>True once the output is large enough that writing it out would help nobody.</summary>
    public bool Full => _pieces.Count >= MaxPieces || LiteralBytes >= 64L * 1024 * 1024;

    /// <summary>Copies <paramref name="length"/> verified bytes from source offset <paramref name="start"/>.</summary>
    public void Copy(long start, long length)
    {
        if (length <= 0)
        {
            return;
        }

        if (start < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(start));
        }

        // Pending literal bytes come before this run in the output. Flushing before the merge
        // check stops a run from merging across them.
        Flush();
        if (_pieces.Count > 0)
        {
            var last = _pieces[^1];
            // Only a source run that continues exactly where the last one ended is extended. For
            // example, (100, 50) followed by Copy(150, 20) becomes (100, 70), which keeps the
            // piece count under MaxPieces.
            if (last.Bytes is null && last.At + last.Length == start)
            {
                _pieces[^1] = (last.At, last.Length + length, null);
                Length += length;
                return;
            }
        }

        _pieces.Add((start, length, null));
        Length += length;
    }

    /// <summary>Adds bytes the repairer writes itself - object boxes, rebuilt directory structures.</summary>
    public void Write(ReadOnlySpan<byte> bytes)
    {
        if (bytes.IsEmpty)
        {
            return;
        }

        _pending ??= new MemoryStream();
        _pending.Write(bytes);
        var appended = bytes.Length;
        Length += appended;
        LiteralBytes += appended;
    }

    /// <summary>Adds <paramref name="bytes"/> as literal content in a piece of its own.</summary>
    public void Reserve(byte[] bytes)
    {
        if (bytes.Length == 0)
        {
            return;
        }

        Flush();
        // At is 0 because literal pieces carry their own bytes. Map reads At only for source runs.
        _pieces.Add((0, bytes.Length, bytes));
        Length += bytes.Length;
        LiteralBytes += bytes.Length;
    }

    private void Flush()
    {
        if (_pending is null || _pending.Length == 0)
        {
            return;
        }

        // A copy is taken because the stream is dropped right after. The next Write then starts a
        // fresh stream, and this piece keeps its own bytes.
        var bytes = _pending.ToArray();
        _pieces.Add((0, bytes.Length, bytes));
        _pending = null;
    }

    /// <summary>
    /// Translates the piece list into the source's extent map - verified source runs stay
    /// runs, repairer-written bytes become literals, the gaps between pieces become holes.
    /// </summary>
    public (List<DataExtent> Extents, List<byte[]> Literals) Map(RecoverableFile source)
    {
        Flush();
        var extents = new List<DataExtent>();
        var literals = new List<byte[]>();
        // A file without an extent map is treated as one contiguous run at DataOffset.
        IReadOnlyList<DataExtent> source_extents = source.Extents.Count > 0
            ? source.Extents
            : new[] { new DataExtent(source.DataOffset, source.SizeInBytes) };
        // starts[i] is the logical file offset where extent i begins. For example, extents of
        // lengths 10, 30 and 5 give starts 0, 10 and 40, with a total of 45.
        var starts = new long[source_extents.Count];
        long total = 0;
        for (var i = 0; i < source_extents.Count; i++)
        {
            starts[i] = total;
            total += source_extents[i].Length;
        }

        foreach (var piece in _pieces)
        {
            if (piece.Bytes is not null)
            {
                extents.Add(DataExtent.Literal(literals.Count, piece.Bytes.Length));
                literals.Add(piece.Bytes);
                continue;
            }

            var at = piece.At;
            var left = piece.Length;

            // A miss returns the bitwise complement of the insertion point, so ~index - 1 is the
            // extent that contains at. For at = 12 with starts 0, 10 and 40, the insertion point
            // is 2 and the result is extent 1.
            var index = Array.BinarySearch(starts, at);
            if (index < 0)
            {
                index = ~index - 1;
            }

            while (left > 0 && index >= 0 && index < source_extents.Count)
            {
                var extent = source_extents[index];
                var within = at - starts[index];
                // A non-positive run means at lies past the end of this extent, so the loop moves
                // to the next one. A zero-length extent also lands here.
                var run = Math.Min(left, extent.Length - within);
                if (run <= 0)
                {
                    index++;
                    continue;
                }

                if (extent.IsLiteral)
                {
                    var bytes = source.Literals[extent.LiteralIndex];
                    var slice = new byte[run];
                    // A stored literal shorter than its extent leaves the rest of the slice as
                    // zeros. available is clamped at 0 so that Array.Copy never gets a negative
                    // count.
                    var available = Math.Max(0, Math.Min(run, bytes.Length - within));
                    if (available > 0)
                    {
                        Array.Copy(bytes, within, slice, 0, available);
                    }

                    // Literal extents are never passed through Append. Each one gets its own index
                    // into literals, so merging two of them would lose bytes.
                    extents.Add(DataExtent.Literal(literals.Count, run));
                    literals.Add(slice);
                }
                else if (extent.IsHole)
                {
                    Append(DataExtent.Hole(run), ref extents);
                }
                else
                {
                    // Within the extent, a logical offset turns into a device offset. For example,
                    // logical offset 12 in an extent that starts at logical 10 and device offset
                    // 5000 maps to device offset 5002.
                    Append(new DataExtent(extent.Offset + within, run), ref extents);
                }

                at += run;
                left -= run;
                index++;
            }

            // Anything the source does not cover at all materialises as a hole.
            if (left > 0)
            {
                Append(DataExtent.Hole(left), ref extents);
            }
        }

        return (extents, literals);
    }

    /// <summary>
    /// Merges neighbours so the map stays short: device runs whose offsets touch, and consecutive
    /// true holes. Extents of zero or negative length are dropped.
    /// </summary>
    private static void Append(DataExtent extent, ref List<DataExtent> extents)
    {
        if (extent.Length <= 0)
        {
            return;
        }

        if (extents.Count > 0)
        {
            var previous = extents[^1];
            if ((!previous.IsHole && !extent.IsHole && previous.Offset + previous.Length == extent.Offset)
                || (previous.IsHole && !previous.IsLiteral && extent.IsHole && !extent.IsLiteral))
            {
                extents[^1] = previous with { Length = previous.Length + extent.Length };
                return;
            }
        }

        extents.Add(extent);
    }
}

/// <summary>
/// Byte access to a candidate's data for the repairers - which may live in the source
/// image, or be bytes carved by an earlier stage.
/// </summary>
internal sealed class MediaReader
{
    /// <summary>
    /// Blocks are aligned to 1 MiB boundaries, so a given offset always falls in the same block.
    /// </summary>
    private const int BlockSize = 1 << 20;

    private readonly ISectorReader _reader;
    private readonly RecoverableFile _file;
    private readonly CancellationToken _cancellation;

    /// <summary>
    /// -1 marks an empty slot. Every cache check tests for it before comparing ranges.
    /// </summary>
    private long _blockStart = -1;
    private byte[] _block = Array.Empty<byte>();
    private long _previousStart = -1;
    private byte[] _previous = Array.Empty<byte>();

    /// <summary>Bytes available, starting at 0.</summary>
    public long Length { get; }

    /// <summary>One past the last readable byte. Starts at the candidate's recorded size;
    /// lowered when the drive returns less than was asked for.</summary>
    public long End { get; private set; }

    public MediaReader(ISectorReader reader, RecoverableFile file, CancellationToken cancellation)
    {
        _reader = reader;
        _file = file;
        _cancellation = cancellation;
        // A negative recorded size is treated as an empty file.
        Length = Math.Max(0, file.SizeInBytes);
        End = Length;
    }

    /// <summary>A reader over an in-memory buffer.</summary>
    internal static MediaReader Over(byte[] data)
    {
        var file = new RecoverableFile
        {
            Id = 0, Name = "memory", SizeInBytes = data.Length, DataOffset = 0,
            Method = DiscoveryMethod.Signature, Confidence = RecoveryConfidence.Partial,
        };
        return new MediaReader(new BytesReader(data), file, CancellationToken.None);
    }

    private sealed class BytesReader : ISectorReader
    {
        private readonly byte[] _data;

        public BytesReader(byte[] data) => _data = data;

        public int SectorSize => 512;
        public long Length => _data.Length;
        public string DevicePath => "memory";

        public byte[] Read(long offset, int count)
        {
            if (offset < 0 || count <= 0 || offset >= _data.Length)
            {
                return Array.Empty<byte>();
            }

            // Short reads model a drive returning less than was asked for, which is the case Load
            // shrinks End for.
            var available = (int)Math.Min(count, _data.Length - offset);
            return _data.AsSpan((int)offset, available).ToArray();
        }
    }

    /// <summary>The candidate.</summary>
    public RecoverableFile File => _file;

    /// <summary>Cancellation for slow tests.</summary>
    public CancellationToken Cancellation => _cancellation;

    // The two-block window: the current block and the one read before it, so a walk
    // that jumps between the file's head and its end does not re-read either.
    private bool Load(long at)
    {
        if (at < 0 || at >= End)
        {
            return false;
        }

        if (_blockStart >= 0 && at >= _blockStart && at < _blockStart + _block.Length)
        {
            return true;
        }

        if (_previousStart >= 0 && at >= _previousStart && at < _previousStart + _previous.Length)
        {
            (_blockStart, _block, _previousStart, _previous) = (_previousStart, _previous, _blockStart, _block);
            return true;
        }

        _cancellation.ThrowIfCancellationRequested();
        // Keep the old block - it may hold the file's head while this one holds its index.
        var start = at / BlockSize * BlockSize;
        // The last block is read short to what remains of Length. For example, with Length 2.5
        // MiB, the block at 2 MiB asks for 0.5 MiB.
        var count = (int)Math.Min(BlockSize, Length - start);
        var bytes = FileContent.ReadRange(_reader, _file, start, count);
        if (bytes.Length < count)
        {
            // Data the drive could not return: the container's index is usually at the
            // END, so if that part is gone the file is not "mostly fine" - it is lost,
            // and the repairers must not stamp a largest-extent guess as "good".
            End = Math.Min(End, start + bytes.Length);
        }

        (_previousStart, _previous) = (_blockStart, _block);
        (_blockStart, _block) = (start, bytes);
        // The block is cached even when it does not reach at, so data before the truncation can
        // still be read from it.
        return at < start + bytes.Length;
    }

    /// <summary>The byte at <paramref name="at"/>, or -1 past the data.</summary>
    public int Byte(long at) => Load(at) ? _block[at - _blockStart] : -1;

    /// <summary>Pulls everything from <paramref name="from"/> to the end of the data
    /// INTO the cache, one block at a time, with cooperative-cancellation checkpoints
    /// at each block boundary. Returns the final <see cref="End"/> - for an
    /// undamaged source that is <see cref="Length"/>; for a damaged source where
    /// the underlying reader truncates a block, <see cref="Load"/> shrinks
    /// <see cref="End"/> as it learns. Callers should use the post-call End.
    ///
    /// <para>Used by repairers that make one bounded verification pass over the
    /// whole file. Without the warm-up, each per-frame call to
    /// <see cref="Byte"/> on a non-resident field thrashes the 1 MB block.</para>
    /// </summary>
    public long ReadableEnd(long from)
    {
        // The loop stops as soon as a block cannot be loaded. It rechecks End each time, and End
        // may have shrunk during the previous Load.
        for (var start = Math.Max(0, from) / BlockSize * BlockSize; start < End; start += BlockSize)
        {
            if (!Load(Math.Max(start, from)))
            {
                break;
            }
        }

        return End;
    }

    /// <summary>True when the reading reached the end of what can be read - past it,
    /// the data is the drive's, not ours.</summary>
    public bool AtEnd(long at) => at >= 0 && !Load(at) && (at == 0 || Load(at - 1));

    /// <summary>True when the data reaches <paramref name="end"/> (nothing to read there is no run).</summary>
    public bool Has(long end) => end <= 0 || Load(end - 1);

    /// <summary>Up to <paramref name="count"/> bytes at <paramref name="at"/>.</summary>
    public byte[] Bytes(long at, int count)
    {
        if (count <= 0 || at < 0)
        {
            return Array.Empty<byte>();
        }

        // The request is capped by End as it stands now. A truncation found mid-copy ends the loop
        // early, and the shorter array is returned.
        var available = (int)Math.Min(count, Math.Max(0, End - at));
        var buffer = new byte[available];
        var copied = 0;
        while (copied < available)
        {
            var position = at + copied;
            if (!Load(position))
            {
                break;
            }

            var inBlock = (int)(position - _blockStart);
            var run = Math.Min(available - copied, _block.Length - inBlock);
            if (run <= 0)
            {
                break;
            }

            _block.AsSpan(inBlock, run).CopyTo(buffer.AsSpan(copied));
            copied += run;
        }

        // Callers must check the returned length rather than assume count bytes came back.
        return copied == available ? buffer : buffer[..copied];
    }

    /// <summary>Reads into a caller buffer; false when the data runs out first.</summary>
    public bool TryRead(long at, Span<byte> into)
    {
        // This fails on the first unreadable byte. The bytes already copied remain in into, so it
        // is partly filled.
        var copied = 0;
        while (copied < into.Length)
        {
            var position = at + copied;
            if (!Load(position))
            {
                return false;
            }

            var inBlock = (int)(position - _blockStart);
            var run = Math.Min(into.Length - copied, _block.Length - inBlock);
            if (run <= 0)
            {
                return false;
            }

            _block.AsSpan(inBlock, run).CopyTo(into[copied..]);
            copied += run;
        }

        return true;
    }

    /// <summary>The cached block for a forward scan: returns it and the index of <paramref name="at"/> within it.</summary>
    public bool Block(long at, out byte[] block, out int index)
    {
        if (!Load(at))
        {
            block = Array.Empty<byte>();
            index = 0;
            return false;
        }

        // The reference is to the live cache. Any later read on this reader may replace it, so it
        // should not be kept past the next call.
        block = _block;
        index = (int)(at - _blockStart);
        return true;
    }

    /// <summary>Index of <paramref name="value"/> in [from..to), or -1.</summary>
    public long Find(byte value, long from, long to)
    {
        var position = Math.Max(0, from);
        while (position < to)
        {
            if (!Block(position, out var block, out var index))
            {
                return -1;
            }

            // The scan is clipped to both the block's end and to. Reaching the end of the data
            // before to returns -1.
            var run = (int)Math.Min(block.Length - index, to - position);
            var found = block.AsSpan(index, run).IndexOf(value);
            if (found >= 0)
            {
                return position + found;
            }

            position += run;
        }

        return -1;
    }

    /// <summary>Index of <paramref name="pattern"/> in [from..to), or -1. Checks the first
    /// byte in bulk, then the rest - built for scanning hundreds of MB for a header.</summary>
    public long Find(ReadOnlySpan<byte> pattern, long from, long to)
    {
        if (pattern.IsEmpty)
        {
            return -1;
        }

        // Only patterns up to 64 bytes can ever match. A longer pattern skips every candidate and
        // returns -1 once the first-byte search runs out.
        Span<byte> candidate = stackalloc byte[Math.Min(pattern.Length, 64)];
        var position = from;
        while (position < to)
        {
            var first = Find(pattern[0], position, to);
            if (first < 0)
            {
                return -1;
            }

            if (pattern.Length <= candidate.Length && TryRead(first, candidate[..pattern.Length])
                && candidate[..pattern.Length].SequenceEqual(pattern))
            {
                return first;
            }

            // The search resumes one byte past the failed first byte, so overlapping matches are
            // still found.
            position = first + 1;
        }

        return -1;
    }

    /// <summary>Big-endian UInt16 at <paramref name="at"/>; false past the data.</summary>
    public bool U16BE(long at, out int value)
    {
        Span<byte> tmp = stackalloc byte[2];
        var ok = TryRead(at, tmp);
        value = ok ? BinaryPrimitives.ReadUInt16BigEndian(tmp) : 0;
        return ok;
    }

    /// <summary>Little-endian UInt16 at <paramref name="at"/>.</summary>
    public bool U16LE(long at, out int value)
    {
        Span<byte> tmp = stackalloc byte[2];
        var ok = TryRead(at, tmp);
        value = ok ? BinaryPrimitives.ReadUInt16LittleEndian(tmp) : 0;
        return ok;
    }

    /// <summary>Big-endian UInt32 at <paramref name="at"/>.</summary>
    public bool U32BE(long at, out long value)
    {
        Span<byte> tmp = stackalloc byte[4];
        var ok = TryRead(at, tmp);
        value = ok ? BinaryPrimitives.ReadUInt32BigEndian(tmp) : 0;
        return ok;
    }

    /// <summary>Little-endian UInt32 at <paramref name="at"/>.</summary>
    public bool U32LE(long at, out long value)
    {
        Span<byte> tmp = stackalloc byte[4];
        var ok = TryRead(at, tmp);
        value = ok ? BinaryPrimitives.ReadUInt32LittleEndian(tmp) : 0;
        return ok;
    }

    /// <summary>Little-endian UInt64 at <paramref name="at"/>.</summary>
    public bool U64LE(long at, out ulong value)
    {
        Span<byte> tmp = stackalloc byte[8];
        var ok = TryRead(at, tmp);
        value = ok ? BinaryPrimitives.ReadUInt64LittleEndian(tmp) : 0;
        return ok;
    }

    /// <summary>Four ASCII characters as written (RIFF/ISO-BMFF box names), null past the data.</summary>
    public string? FourCC(long at)
    {
        Span<byte> tmp = stackalloc byte[4];
        if (!TryRead(at, tmp))
        {
            return null;
        }

        // Each byte becomes one char directly, so 0x80 to 0xFF come out as Latin-1 characters
        // rather than being decoded as UTF-8.
        return string.Create(4, tmp.ToArray(), (Span<char> s, byte[] v) =>
        {
            for (var i = 0; i < 4; i++)
            {
                s[i] = (char)v[i];
            }
        });
    }

    /// <summary>True when the bytes at <paramref name="at"/> are <paramref name="pattern"/>.</summary>
    public bool Matches(long at, ReadOnlySpan<byte> pattern)
    {
        // Patterns longer than 64 bytes always return false.
        Span<byte> tmp = stackalloc byte[Math.Min(pattern.Length, 64)];
        if (pattern.Length > tmp.Length)
        {
            return false;
        }

        return TryRead(at, tmp[..pattern.Length]) && tmp[..pattern.Length].SequenceEqual(pattern);
    }
}

internal static class MediaRepair
{
    /// <summary>True when this repairer should test the file: a candidate with one of the
    /// given extensions, stored uncompressed and not resident, not yet repaired, at least
    /// 64 bytes long, and damaged, unsure it is whole, or not known to be Excellent.</summary>
    internal static bool Applies(RecoverableFile file, IReadOnlySet<string> extensions)
    {
        // A file with a RepairNote is the output of an earlier repair, which keeps a repaired copy
        // from being repaired again.
        return extensions.Contains(file.Extension)
            && file.Compression is null
            && file.ResidentData is null
            && file.RepairNote is null
            && file.SizeInBytes >= 64
            && (file.IsDamaged || file.AwaitingCheck || file.Confidence != RecoveryConfidence.Excellent);
    }

    /// <summary>
    /// Runs a rebuild over the file and returns the repaired copy, or nothing when the
    /// repair failed, produced no data, or was refused.
    /// </summary>
    internal static IReadOnlyList<RecoverableFile> Run(
        IFileRepairer repairer,
        ISectorReader reader,
        RecoverableFile file,
        Func<int> nextId,
        CancellationToken cancellation,
        Func<MediaReader, Outcome?> rebuild)
    {
        ArgumentNullException.ThrowIfNull(reader);
        ArgumentNullException.ThrowIfNull(file);
        if (file.SizeInBytes <= 0 || file.Compression is not null || file.ResidentData is not null)
        {
            return Array.Empty<RecoverableFile>();
        }

        Outcome? outcome;
        try
        {
            outcome = rebuild(new MediaReader(reader, file, cancellation));
        }
        catch (Exception exception) when (exception is ArgumentException or IndexOutOfRangeException
                                              or OverflowException or InvalidDataException
                                              or EndOfStreamException or InvalidOperationException
                                              && exception is not ObjectDisposedException)
        {
            AuditLog.Debug("repair", $"{repairer.Name}: '{file.Name}' could not be repaired: {exception.GetType().Name}: {exception.Message}");
            return Array.Empty<RecoverableFile>();
        }

        if (outcome is null)
        {
            return Array.Empty<RecoverableFile>();
        }

        var rebuilt = outcome.Layout;
        if (rebuilt.Length <= 0)
        {
            return Array.Empty<RecoverableFile>();
        }

        // A rebuild whose length is overwhelmingly source bytes is cheap to map and
        // write. One whose output is mostly its own bytes - a repairer rebuilding a
        // damaged directory - is not, and is refused outright.
        if (rebuilt.LiteralBytes > 64L * 1024 * 1024)
        {
            AuditLog.Info("repair", $"{repairer.Name}: '{file.Name}' would need {rebuilt.LiteralBytes:N0} bytes written of its own; not repaired.");
            return Array.Empty<RecoverableFile>();
        }

        var (extents, literals) = rebuilt.Map(file);
        AuditLog.Info("repair", $"{repairer.Name}: '{file.Name}' at byte {file.DataOffset:N0}: {outcome.Note} ({rebuilt.Length:N0} bytes).");

        // The copy gets a new Id and keeps the source's other fields. The damage flags are cleared
        // because the repairer's Confidence replaces them.
        var repaired = file with
        {
            Id = nextId(),
            SizeInBytes = rebuilt.Length,
            Extents = extents,
            Literals = literals,
            RepairNote = outcome.Note,
            IsDamaged = false,
            AwaitingCheck = false,
            Confidence = outcome.Confidence,
        };
        // Empty reasons are dropped, and the found-at location is always added last.
        repaired.ConfidenceReasons =
        [
            .. outcome.Reasons.Where(r => !string.IsNullOrEmpty(r)),
            $"Found at byte {file.DataOffset:N0} (0x{file.DataOffset:X}) of the drive.",
        ];

        return new[] { repaired };
    }

    /// <summary>Maps how much of a file can be proven into a confidence.</summary>
    internal static RecoveryConfidence Grade(bool whole)
        => whole ? RecoveryConfidence.Good : RecoveryConfidence.Partial;

    /// <summary>Bytes as a person writes them.</summary>
    internal static string Size(long bytes)
        => bytes < 1024 * 1024 ? bytes < 1024 ? $"{bytes:N0} bytes" : $"{bytes / 1024.0:0.#} KB"
            : bytes < 1024L * 1024 * 1024 ? $"{bytes / (1024.0 * 1024):0.#} MB" : $"{bytes / (1024.0 * 1024 * 1024):0.##} GB";

    /// <summary>A duration as a person reads it ("1 h 12 min").</summary>
    internal static string Duration(double seconds)
    {
        if (double.IsNaN(seconds) || seconds < 0)
        {
            return "an unknown length";
        }

        if (seconds < 60)
        {
            return $"{seconds:0.#} s";
        }

        // The value is clamped below the TimeSpan range, so a very large input cannot make
        // FromSeconds throw.
        var span = TimeSpan.FromSeconds(Math.Min(seconds, TimeSpan.MaxValue.TotalSeconds - 1));
        return span.TotalHours >= 1 ? $"{(int)span.TotalHours} h {span.Minutes} min" : $"{span.Minutes} min {span.Seconds} s";
    }
}
