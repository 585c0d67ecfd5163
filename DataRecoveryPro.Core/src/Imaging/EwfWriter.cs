using System.Buffers;
using System.Buffers.Binary;
using System.IO;
using System.IO.Compression;
using System.Text;
using DataRecoveryPro.Core.Integrity;

namespace DataRecoveryPro.Core.Imaging;

/// <summary>
/// Writes an EWF image — the format created by <c>ewfacquire</c>, EnCase and FTK Imager,
/// read here by <see cref="EwfReader"/>.
///
/// The chunks are deflated with the zlib stream inside, stored in sections, grouped into
/// one table per 16,375 chunks. A table entry is a byte offset relative to the start of
/// its table section; an entry with bit 31 set is compressed, and a chunk that fails to
/// shrink is stored whole with its Adler-32. The input length must be known before the
/// first byte is written — the volume section records it — so the writer takes them together.
/// </summary>
internal sealed class EwfWriter : IImageWriter
{
    // 64 sectors to a chunk: 32 KiB, the size libewf and EnCase both produce.
    private const int SectorsPerChunk = 64;

    /// <summary>The most table entries one table section may hold (libewf).</summary>
    private const int MostPerTable = 16_375;

    /// <summary>A descriptor is 76 bytes: eight name, a reserved eight, then next, size and CRC.</summary>
    private const int DescriptorSize = 76;

    /// <summary>The volume section's payload: 1,052 bytes (libewf).</summary>
    private const int VolumeSize = 1052;

    /// <summary>
    /// Room kept at the end of a segment for what is written after the chunks, so that a
    /// split segment stays under its size.
    /// </summary>
    private const long Closing = 135_304;

    /// <summary>The first 8 bytes of every E01 segment: EVF, 09 0D 0A FF 00.</summary>
    private static readonly byte[] Signature = { 69, 86, 70, 9, 13, 10, 255, 0 };

    private readonly ImageLayout _layout;
    private readonly string _stem, _dir;
    private readonly long _length;
    private readonly int _sectorSize, _chunkSize;
    private readonly long _chunkCount;
    private readonly string _description;
    private readonly CompressionLevel? _level;

    /// <summary>
    /// The segments, each with the name it was opened under. Candidates for one table are
    /// compressed in parallel but written in turn, because the section chain is sequential.
    /// </summary>
    private readonly List<(FileStream Stream, string Name)> _segments = new();

    /// <summary>
    /// Every chunk: the segment it is in, where, how long, and whether it is compressed.
    /// Every 16,375th starts one of the image's tables; every one is written twice.
    /// </summary>
    private readonly List<(int Segment, long At, int Length, bool Compressed)> _chunks = new();

    private readonly List<string> _files = new();
    private long _sectionAt = -1;
    private int _sectionFirst;

    public IReadOnlyList<string> Files => _files;

    /// Candidates are taken in hand by 256 at a time before being compressed in parallel.
    private const int Batch = 256;

    /// <summary>
    /// The last chunk, filled in place as it is written. Writes are sector-sized and
    /// usually arrive in order, so nearly every chunk is reached only once and compressed
    /// whole. What no write reached stays zeros.
    /// </summary>
    private readonly byte[] _pending;
    private int _pendingFilled;
    private bool _pendingTouched;

    /// <summary>Candidates taken in hand, waiting to be compressed in a batch.</summary>
    private readonly List<byte[]> _queued = new();

    public EwfWriter(
        ImageLayout layout, string imagePath, long length, int sectorSize, string description)
    {
        _layout = layout;
        _dir = Path.GetDirectoryName(imagePath) ?? "";
        _stem = Path.GetFileNameWithoutExtension(imagePath);
        _length = length;
        _sectorSize = sectorSize is 512 or 1024 or 2048 or 4096 ? sectorSize : 512;
        _chunkSize = SectorsPerChunk * _sectorSize;

        // Chunks are dealt in whole, so a tail that doesn't fill one is short by a sector,
        // never by bytes — and the volume records the sector count that implies.
        _chunkCount = (length + _chunkSize - 1) / _chunkSize;
        _description = description;
        _level = layout.Compression switch
        {
            EwfCompression.None => null,
            EwfCompression.Best => CompressionLevel.SmallestSize,
            _ => CompressionLevel.Fastest
        };
        _pending = new byte[_chunkSize];

        OpenSegment();
    }

    /// <summary>
    /// The segment still being written. The header and volume sections are in the first;
    /// further segments each open with a <c>data</c> section, and a full segment closes
    /// with a <c>next</c> section.
    /// </summary>
    private FileStream Current => _segments[^1].Stream;

    private long Sectors => (_length + _sectorSize - 1) / _sectorSize;

    /// <summary>The number of bytes a chunk holds — the last one only what the source gave.</summary>
    private int ChunkLength(long index) => (int)Math.Min(_chunkSize, Sectors * _sectorSize - index * _chunkSize);

    public void Write(long offset, byte[] data)
    {
        // A chunk behind the one filling is rewritten where it lies, the one filling takes
        // the bytes in the pending buffer, and the ones before a later chunk are closed out
        // first.
        int take;
        for (int written = 0; written < data.Length; written += take)
        {
            long at = offset + written, chunk = at / _chunkSize;
            int within = (int)(at % _chunkSize);
            take = Math.Min(data.Length - written, _chunkSize - within);

            if (chunk < Next)
            {
                // Chunks still in the queue count toward Next but have no disk position yet. They
                // are flushed first so that _chunks covers the index being patched.
                WriteQueued(); // a queued chunk has to be on disk before it is patched
                Patch(chunk, within, data.AsSpan(written, take));
                continue;
            }

            // Past one or more chunks: close them out — whatever was filled becomes the
            // chunk's bytes and the rest of it zeros — including a chunk only this write
            // steps over without touching, which must still count.
            while (Next < chunk) EmitPending();

            data.AsSpan(written, take).CopyTo(_pending.AsSpan(within));
            // The filled count grows only while writes arrive back to back. A write that lands
            // ahead of the filled mark leaves the count short, so the chunk is later stored raw
            // instead of compressed, and it stays patchable.
            if (within == _pendingFilled) _pendingFilled += take;
            _pendingTouched = true;

            // A chunk that is complete is compressed and stored now — not at the end,
            // where everything finished has had to live in memory until then.
            if (_pendingFilled >= ChunkLength(chunk)) EmitPending();
        }
    }

    private long Next => _chunks.Count + _queued.Count;

    /// <summary>
    /// Closes out the chunk still filling. One filled to its length is queued to be
    /// compressed; one only partly written, or any where nothing is compressed, is
    /// stored whole as its bytes and zeros for the rest.
    /// </summary>
    private void EmitPending()
    {
        long index = Next;
        // A write past the image length would otherwise add chunks beyond the count the volume
        // section declares.
        if (index >= _chunkCount) return;
        int length = ChunkLength(index);

        // Only a chunk whose bytes are all written may be compressed. Holes stay raw so that a
        // later Patch can rewrite them in place.
        if (_pendingFilled >= length && _level is { } level)
        {
            // Straight into the batch: there are not two copies of a finished chunk.
            _queued.Add(_pending[..length]);
            // The queue holds at most 256 chunk copies, which bounds the memory held before a
            // batch is compressed and written.
            if (_queued.Count >= Batch) WriteQueued();
        }
        else
        {
            // A raw chunk has to follow the queued ones on disk, so that the order in _chunks
            // matches chunk numbers.
            WriteQueued();
            Store(_pending.AsSpan(0, length), null);
        }

        // The whole buffer is cleared, so a short or partly written chunk carries zeros where no
        // write reached.
        Array.Clear(_pending);
        _pendingFilled = 0;
        _pendingTouched = false;
    }

    /// <summary>
    /// Compresses a batch and writes it. The candidates are deflated in parallel; the
    /// sections go down in order.
    /// </summary>
    private void WriteQueued()
    {
        if (_queued.Count == 0) return;
        var level = _level!.Value;
        var packed = new byte[_queued.Count][];

        // Only the deflate step runs in parallel. Storing the results stays sequential, in queue
        // order, because every section offset depends on the one before it.
        Parallel.For(0, _queued.Count, i => packed[i] = Compress(_queued[i], level));

        for (int i = 0; i < _queued.Count; i++) Store(_queued[i], packed[i]);
        _queued.Clear();
    }

    /// <summary>
    /// Writes one chunk into the table being filled, as compressed or stored. A compressed
    /// chunk is kept only where it is shorter than the chunk itself.
    /// </summary>
    private void Store(ReadOnlySpan<byte> chunk, byte[]? packed)
    {
        int maxLength = chunk.Length;
        // Compressed output that is as long as the chunk or longer is dropped, and the chunk is
        // stored raw. This is also why a compressed chunk can never be patched later.
        bool compressed = packed is not null && packed.Length < maxLength;
        // A stored chunk takes four more bytes for its Adler-32. Patch and Decode both subtract
        // those four again, so the two lengths must stay in step.
        int length = compressed ? packed!.Length : maxLength + 4;

        bool fullTable = _chunks.Count - _sectionFirst >= MostPerTable
            || (_sectionAt >= 0 && Current.Length - _sectionAt > int.MaxValue);
        // The size test counts the chunk plus the room kept in reserve for the closing sections.
        // An image that is not split never moves to a new segment.
        bool fullSegment = _layout.IsSplit && Current.Length + length + Closing > _layout.SegmentBytes;

        // A table is closed when it reaches 16,375 entries, or when the segment would overflow,
        // but only if the section already holds a chunk. A section that opens empty and is closed
        // again would leave a table with no entries.
        if (_sectionAt >= 0 && (fullTable || (fullSegment && _chunks.Count > _sectionFirst)))
        {
            CloseSection();
            // This is checked again after closing, because the two table copies just written took
            // room of their own. A segment only moves on after its section is closed, so a table
            // never refers to chunks in another file.
            if (_layout.IsSplit && Current.Length + length + Closing > _layout.SegmentBytes)
                NextSegment();
        }
        if (_sectionAt < 0) OpenSection();

        long at = Current.Length;
        Current.Seek(at, SeekOrigin.Begin);
        if (compressed)
        {
            Current.Write(packed!);
        }
        else
        {
            Current.Write(chunk);

            // A stored chunk carries its Adler-32 after it.
            Span<byte> adler = stackalloc byte[4];
            BinaryPrimitives.WriteUInt32LittleEndian(adler, Adler32(chunk));
            Current.Write(adler);
        }

        _chunks.Add((_segments.Count - 1, at, length, compressed));
    }

    /// <summary>Rewrites a chunk that was already stored — a hole deferred earlier is filled in place.</summary>
    private void Patch(long index, int within, ReadOnlySpan<byte> data)
    {
        var (segment, at, length, compressed) = _chunks[(int)index];
        if (compressed) throw new InvalidOperationException(
            $"Chunk {index:N0} of the E01 was compressed whole; it is never written again.");

        int payload = length - 4;
        var stream = _segments[segment].Stream;

        // A stored chunk is read back, patched and written again with a new checksum.
        var buffer = new byte[payload];
        stream.Seek(at, SeekOrigin.Begin);
        stream.ReadExactly(buffer);
        data.CopyTo(buffer.AsSpan(within));

        stream.Seek(at, SeekOrigin.Begin);
        stream.Write(buffer);

        Span<byte> adler = stackalloc byte[4];
        BinaryPrimitives.WriteUInt32LittleEndian(adler, Adler32(buffer));
        stream.Write(adler);
    }

    /// <summary>
    /// What the image already has for [<paramref name="offset"/>, +<paramref name="count"/>), so that
    /// a hole can be filled in place. Nothing here is sequential: the chunk asked for may
    /// sit anywhere in the file behind this one, so it is read back whole and the slice
    /// taken out of it.
    /// </summary>
    public void ReadBack(long offset, byte[] buffer, int count)
    {
        WriteQueued();

        int done = 0;
        while (done < count)
        {
            long at = offset + done, chunk = at / _chunkSize;
            int within = (int)(at % _chunkSize), take = Math.Min(count - done, _chunkSize - within);

            // WriteQueued above has emptied the queue, so _chunks.Count is the chunk that is still
            // filling.
            if (chunk < _chunks.Count)
            {
                // Decode always returns a full chunk-sized buffer, so a slice past a short last
                // chunk reads as zeros.
                Decode(chunk).AsSpan(within, take).CopyTo(buffer.AsSpan(done));
            }
            else if (chunk == _chunks.Count)
            {
                _pending.AsSpan(within, take).CopyTo(buffer.AsSpan(done));
            }
            else
            {
                // Chunks not yet reached read back as zeros.
                Array.Clear(buffer, done, take);
            }
            done += take;
        }
    }

    private byte[] Decode(long index)
    {
        var (segment, at, length, compressed) = _chunks[(int)index];
        var stream = _segments[segment].Stream;
        var packed = new byte[compressed ? length : length - 4];

        stream.Seek(at, SeekOrigin.Begin);
        stream.ReadExactly(packed);

        var bytes = new byte[_chunkSize];
        if (!compressed) { packed.CopyTo(bytes, 0); return bytes; }

        using var inflate = new ZLibStream(new MemoryStream(packed), CompressionMode.Decompress);
        int read = 0, n;
        while (read < bytes.Length && (n = inflate.Read(bytes, read, bytes.Length - read)) > 0) read += n;
        return bytes;
    }

    private void OpenSegment()
    {
        int number = _segments.Count + 1;
        var name = Path.Combine(_dir, _stem + "." +
            Devices.Images.SegmentNames.EwfExtension('E', number, true));
        var stream = new FileStream(
            ImageWriters.Working(name), FileMode.Create, FileAccess.ReadWrite, FileShare.Read, 1024 * 1024);
        _segments.Add((stream, name));
        _files.Add(name);

        // 13 bytes: signature, a start-of-fields byte, and the segment number.
        var signature = new byte[13];
        Signature.CopyTo(signature, 0);
        // Segment numbers are written as 16 bits.
        signature[8] = 1;
        BinaryPrimitives.WriteUInt16LittleEndian(signature.AsSpan(9), (ushort)number);
        stream.Write(signature);

        if (number == 1)
        {
            Section("header", Compress(Encoding.ASCII.GetBytes(HeaderText()), CompressionLevel.Optimal));
            Section("volume", Volume());
        }
        else
        {
            // Every segment after the first opens with a data section, a copy of the volume.
            Section("data", Volume());
        }
    }

    /// <summary>Ends the segment being written with a next section and opens the one that follows.</summary>
    private void NextSegment()
    {
        LastSection("next");
        OpenSegment();
    }

    private void OpenSection()
    {
        _sectionAt = Current.Length;
        _sectionFirst = _chunks.Count;
        Current.Seek(_sectionAt, SeekOrigin.Begin);
        // A zeroed descriptor holds the place. It can only be filled in at close, once the
        // section's end is known.
        Current.Write(new byte[DescriptorSize]); // the descriptor is back-patched at CloseSection
    }

    private void CloseSection()
    {
        // This does nothing when no section is open, for example when Finish closes an image with
        // no chunks.
        if (_sectionAt < 0) return;
        long end = Current.Length;

        Current.Seek(_sectionAt, SeekOrigin.Begin);
        // The sectors descriptor's next field is its own end, where the table written next begins.
        Current.Write(Descriptor("sectors", end, end - _sectionAt));

        // The table that indexes the sections just written. Each entry is a relative
        // offset with bit 31 set where the chunk was compressed; the table is built in a
        // buffer and written down once.
        int count = _chunks.Count - _sectionFirst;
        // The layout is a 24-byte header with the count at 0, the base offset at 8 and an Adler-32
        // of the first 20 bytes at 20, then 4 bytes per entry, then an Adler-32 over the entries.
        // For example, 16,375 entries take 24 + 65,500 + 4 = 65,528 bytes.
        var table = new byte[24 + count * 4 + 4];
        BinaryPrimitives.WriteUInt32LittleEndian(table, (uint)count);
        BinaryPrimitives.WriteUInt64LittleEndian(table.AsSpan(8), (ulong)_sectionAt);
        BinaryPrimitives.WriteUInt32LittleEndian(table.AsSpan(20),
            Adler32(table.AsSpan(0, 20)));

        for (int i = 0; i < count; i++)
        {
            var (_, at, _, compressed) = _chunks[_sectionFirst + i];
            // The offset is relative to the table's section start and must fit in 31 bits, since
            // bit 31 is the compressed flag. Stored chunks keep their Adler-32 inside the span the
            // entry points at.
            uint entry = (uint)(at - _sectionAt) | (compressed ? 0x8000_0000u : 0);
            BinaryPrimitives.WriteUInt32LittleEndian(table.AsSpan(24 + i * 4), entry);
        }
        BinaryPrimitives.WriteUInt32LittleEndian(table.AsSpan(24 + count * 4),
            Adler32(table.AsSpan(24, count * 4)));

        Section("table", table);
        // Both copies carry the same base offset, the start of the sectors section, not their own
        // position.
        Section("table2", table); // the same table written again, for a damaged one

        _sectionAt = -1;
    }

    /// <summary>
    /// Writes a section's descriptor, naming the section after it in the next field, then
    /// its payload.
    /// </summary>
    private void Section(string type, ReadOnlySpan<byte> data)
    {
        long at = Current.Length;
        long next = at + DescriptorSize + data.Length;

        Current.Seek(at, SeekOrigin.Begin);
        Current.Write(Descriptor(type, next, DescriptorSize + data.Length));
        Current.Write(data);
    }

    /// <summary>Writes the last section of a segment — one whose next field points at itself.</summary>
    private void LastSection(string type)
    {
        long at = Current.Length;
        Current.Seek(at, SeekOrigin.Begin);
        // The size is the descriptor alone. A next field equal to its own offset marks the end of
        // the section chain.
        Current.Write(Descriptor(type, at, DescriptorSize));
    }

    private static byte[] Descriptor(string type, long next, long size)
    {
        var descriptor = new byte[DescriptorSize];
        // Type names longer than 16 bytes would overrun into the next field. All the names used
        // here fit in 16.
        Encoding.ASCII.GetBytes(type).CopyTo(descriptor, 0);
        BinaryPrimitives.WriteUInt64LittleEndian(descriptor.AsSpan(16), (ulong)next);
        BinaryPrimitives.WriteUInt64LittleEndian(descriptor.AsSpan(24), (ulong)size);
        BinaryPrimitives.WriteUInt32LittleEndian(descriptor.AsSpan(72),
            Adler32(descriptor.AsSpan(0, 72)));
        return descriptor;
    }

    private byte[] Volume()
    {
        var volume = new byte[VolumeSize];
        volume[0] = 1; // media type
        BinaryPrimitives.WriteUInt32LittleEndian(volume.AsSpan(4), (uint)_chunkCount);
        BinaryPrimitives.WriteUInt32LittleEndian(volume.AsSpan(8), SectorsPerChunk);
        BinaryPrimitives.WriteUInt32LittleEndian(volume.AsSpan(12), (uint)_sectorSize);
        BinaryPrimitives.WriteUInt64LittleEndian(volume.AsSpan(16), (ulong)Sectors);
        // The volume section has a fixed 1,052-byte layout. The Adler-32 covers the first 1,048
        // bytes and is written last.
        BinaryPrimitives.WriteUInt32LittleEndian(volume.AsSpan(36), 1);
        volume[52] = (byte)_layout.Compression;
        BinaryPrimitives.WriteUInt32LittleEndian(volume.AsSpan(56), SectorsPerChunk);
        Guid.NewGuid().ToByteArray().CopyTo(volume, 64);

        // The volume carries its own Adler-32 in its last four bytes.
        BinaryPrimitives.WriteUInt32LittleEndian(volume.AsSpan(1048),
            Adler32(volume.AsSpan(0, 1048)));
        return volume;
    }

    /// <summary>
    /// The header section: the examiner's details, keyed by the letters the EWF header
    /// spec names. Tab-separated, as EnCase's and libewf's parsers expect.
    /// </summary>
    private string HeaderText()
    {
        // Tabs and newlines are field and line separators in the header, so they are replaced by
        // spaces in user text.
        static string Clean(string s) => s.Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' ').Trim();

        var now = DateTime.Now;
        string stamp = $"{now.Year} {now.Month} {now.Day} {now.Hour} {now.Minute} {now.Second}";
        string version = typeof(EwfWriter).Assembly.GetName().Version?.ToString(3) ?? "1.0";
        string compression = _layout.Compression switch
        {
            EwfCompression.None => "n",
            EwfCompression.Best => "b",
            _ => "f" // 'f' is the "fast compression" method libewf and EnCase use
        };

        // The key line and the value line must keep the same order and count, 11 fields each.
        return "1\nmain\nc\tn\ta\te\tt\tav\tov\tm\tu\tp\tr\n" + string.Join('\t',
            Clean(_layout.CaseNumber),        // c
            Clean(_layout.EvidenceNumber),    // n
            Clean(_description),              // a
            Clean(_layout.Examiner),          // e
            Clean(_layout.Notes),             // t
            "DRE Pro " + version,             // av
            "Windows",                        // ov
            stamp,                            // m — acquisition
            stamp,                            // u — verification
            "0",                              // p — password
            compression                       // r
        ) + "\n\n";
    }

    /// <summary>Closes the image: an error section (if anything could not be read), then digest, hash and done.</summary>
    public void Finish(
        IReadOnlyList<HashValue>? hashes,
        IReadOnlyList<(long Offset, long Length)> unreadable,
        Func<string, string>? nameOf = null)
    {
        // The data sections are complete before these are; their tables are what follow.
        if (_pendingTouched) EmitPending();
        WriteQueued();
        CloseSection();

        // An image of a disk with bad sectors records the sectors it is missing.
        if (unreadable.Count > 0)
        {
            // At most 1,048,576 ranges are written.
            var ranges = unreadable.Take(1024 * 1024).ToList(); // the list's own cap
            // The payload is a 520-byte head, with the count at 0 and an Adler-32 of its first 516
            // bytes at 516, then 8 bytes per range, then an Adler-32 over the ranges.
            var payload = new byte[520 + ranges.Count * 8 + 4];
            BinaryPrimitives.WriteUInt32LittleEndian(payload, (uint)ranges.Count);
            BinaryPrimitives.WriteUInt32LittleEndian(payload.AsSpan(516), Adler32(payload.AsSpan(0, 516)));

            for (int i = 0; i < ranges.Count; i++)
            {
                long first = ranges[i].Offset / _sectorSize;
                // The last sector is rounded up, so a range that covers part of a sector marks the
                // whole sector.
                long last = (ranges[i].Offset + ranges[i].Length + _sectorSize - 1) / _sectorSize;
                BinaryPrimitives.WriteUInt32LittleEndian(
                    payload.AsSpan(520 + i * 8), (uint)Math.Min(first, uint.MaxValue));
                BinaryPrimitives.WriteUInt32LittleEndian(
                    payload.AsSpan(524 + i * 8), (uint)Math.Min(last - first, uint.MaxValue));
            }
            BinaryPrimitives.WriteUInt32LittleEndian(
                payload.AsSpan(520 + ranges.Count * 8), Adler32(payload.AsSpan(520, ranges.Count * 8)));

            Section("error2", payload);
        }

        // The stored digests are what EnCase matches a recalculated hash against: the
        // digest section holds the MD5 and the SHA-1, the hash section the MD5 alone.
        // SHA-256 is not written.
        byte[] md5 = Hex(hashes, HashKinds.Md5, 16);
        byte[] sha1 = Hex(hashes, HashKinds.Sha1, 20);

        // Without any hashes, neither the digest section nor the hash section is written.
        if (hashes is { Count: > 0 })
        {
            var digest = new byte[80];
            md5.CopyTo(digest, 0);
            sha1.CopyTo(digest, 16);
            BinaryPrimitives.WriteUInt32LittleEndian(digest.AsSpan(76),
                Adler32(digest.AsSpan(0, 76)));
            Section("digest", digest);

            var hash = new byte[36];
            md5.CopyTo(hash, 0);
            BinaryPrimitives.WriteUInt32LittleEndian(hash.AsSpan(32),
                Adler32(hash.AsSpan(0, 32)));
            Section("hash", hash);
        }

        LastSection("done");
    }

    private static byte[] Hex(IReadOnlyList<HashValue>? hashes, HashKinds kind, int size)
    {
        var value = hashes?.FirstOrDefault(h => h.Kind == kind);
        // A missing hash is written as zeros of its full length, so the offsets in the digest stay
        // fixed.
        return value is null ? new byte[size] : Convert.FromHexString(value.Hex);
    }

    public void Flush()
    {
        WriteQueued(); // queued chunks go down before the flush
        foreach (var (stream, _) in _segments) stream.Flush(flushToDisk: true);
    }

    public void Dispose()
    {
        foreach (var (stream, _) in _segments) stream.Dispose();
    }

    private static byte[] Compress(ReadOnlySpan<byte> data, CompressionLevel level)
    {
        var output = new MemoryStream(data.Length / 2 + 64);
        using (var deflate = new ZLibStream(output, level, leaveOpen: true))
            deflate.Write(data);
        return output.ToArray();
    }

    /// <summary>Adler-32, the checksum section descriptors carry.</summary>
    internal static uint Adler32(ReadOnlySpan<byte> data)
    {
        const uint Prime = 65521;
        uint low = 1, high = 0;
        while (data.Length > 0)
        {
            // 5552 is the longest run of bytes whose sums cannot overflow a 32-bit accumulator
            // before the modulo, so the reduction runs once per block instead of once per byte.
            int take = Math.Min(data.Length, 5552);
            var block = data[..take];
            for (int i = 0; i < block.Length; i++) { low += block[i]; high += low; }
            low %= Prime;
            high %= Prime;
            data = data[take..];
        }
        return (high << 16) | low;
    }
}
