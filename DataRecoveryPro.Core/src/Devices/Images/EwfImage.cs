using System.Buffers.Binary;
using System.IO.Compression;
using DataRecoveryPro.Core.Diagnostics;
using DataRecoveryPro.Core.Integrity;

namespace DataRecoveryPro.Core.Devices.Images;

/// <summary>
/// An EnCase / EWF evidence image (.E01, with .E02…), stored on disk as chunks of zlib-compressed
/// or stored sectors. The reader decodes chunks as they are read, caching the most recent, so an
/// image of any size opens without being unpacked.
/// </summary>
internal sealed class EwfImage : IImageSource
{
    private static readonly byte[] Signature = [0x45, 0x56, 0x46, 0x09, 0x0D, 0x0A, 0xFF, 0x00];

    /// <summary>The largest sector this reader accepts (64 KiB).</summary>
    private const int MaxBytesPerSector = 65536;
    /// <summary>The largest chunk this reader will assemble (16 MiB); real EWF chunks are far smaller than this.</summary>
    private const int MaxChunkSize = 16 * 1024 * 1024;

    /// <summary>True when <paramref name="head"/> opens with the EVF signature (the header's first bytes, "EVF" 0x09 0D 0A FF 00).</summary>
    public static bool IsEwf(ReadOnlySpan<byte> head) => head.Length >= 8 && head[..8].SequenceEqual(Signature);

    private readonly System.IO.FileStream[] _files;
    // Where each chunk lies: its segment, its offset, its stored size and whether it is compressed.
    private readonly List<(int File, long Offset, int Size, bool Compressed)> _chunks = [];
    private readonly ChunkCache _cache;
    private readonly int _chunkSize;

    public long Length { get; }
    public string Format { get; }
    public IReadOnlyList<HashValue> StoredHashes { get; }

    /// <summary>
    /// Opens the segments of one E01 set, in order (the caller gathers every .E01/.E02/… that sits
    /// beside the first one, sorted). A multi-segment logical acquisition is one continuous image.
    /// </summary>
    public EwfImage(IReadOnlyList<string> segments)
    {
        // Every segment is opened before the walk, so a missing or locked segment fails the open
        // at once; the catch below disposes whatever did open.
        _files = [.. segments.Select(FileAt.OpenRead)];
        try
        {
            var sectorsPerChunk = 0;
            var bytesPerSector = 0;
            var sectorCount = 0L;
            var chunkCount = 0U;
            byte[]? md5 = null, sha1 = null;
            for (var i = 0; i < _files.Length; i++)
            {
                var file = _files[i];
                // Thirteen bytes are read because the section walk starts at offset 13; only the
                // first eight are compared against the signature.
                if (!IsEwf(FileAt.Read(file, 0, 13)))
                    throw new InvalidDataException($"Segment {i + 1} ({Path.GetFileName(segments[i])}) is not an EWF segment.");
                var dataRanges = new List<(long Start, long End)>();
                var tableRanges = new List<(long Offset, uint Count, long BaseOffset)>();
                var position = 13L;
                var reachedDone = false;
                // At most a million sections in one segment before the walk gives up and reads as it can —
                // no real image comes near, and the bound keeps a looped "next" chain from spinning.
                for (var step = 0; step < 1_000_000 && position + 76 <= file.Length; step++)
                {
                    // Each section starts with a 76-byte descriptor: a 16-byte type name, then the
                    // next section's offset at 16 and this section's size at 24.
                    var descriptor = FileAt.Read(file, position, 76);
                    if (descriptor.Length < 76) break;
                    var type = System.Text.Encoding.ASCII.GetString(descriptor, 0, 16).TrimEnd('\0', ' ');
                    var next = (long)BinaryPrimitives.ReadUInt64LittleEndian(descriptor.AsSpan(16));
                    var size = (long)BinaryPrimitives.ReadUInt64LittleEndian(descriptor.AsSpan(24));
                    switch (type)
                    {
                        // A "data" section gives the geometry only while none is known yet.
                        case "data" when sectorsPerChunk == 0:
                        case "volume":
                        case "disk":
                            var volume = FileAt.Read(file, position + 76, 24);
                            if (volume.Length < 24) break; // so short this is a damaged or foreign file being read anyway
                            // The volume payload holds the chunk count at 4, sectors per chunk at
                            // 8, bytes per sector at 12 and the sector count at 16, all
                            // little-endian.
                            chunkCount = BinaryPrimitives.ReadUInt32LittleEndian(volume.AsSpan(4));
                            sectorsPerChunk = (int)BinaryPrimitives.ReadUInt32LittleEndian(volume.AsSpan(8));
                            bytesPerSector = (int)BinaryPrimitives.ReadUInt32LittleEndian(volume.AsSpan(12));
                            sectorCount = (long)BinaryPrimitives.ReadUInt64LittleEndian(volume.AsSpan(16));
                            break;
                        case "sectors":
                            // The data is the section's payload beyond its descriptor; the section size
                            // counts the descriptor too.
                            dataRanges.Add((position + 76, position + Math.Max(size, 76)));
                            break;
                        case "table":
                            var tableHead = FileAt.Read(file, position + 76, 24);
                            if (tableHead.Length < 24) break;
                            // A table head gives the entry count at 0 and the base offset at 8;
                            // its 4-byte entries start right after the 24-byte head.
                            var entryCount = BinaryPrimitives.ReadUInt32LittleEndian(tableHead);
                            var baseOffset = (long)BinaryPrimitives.ReadUInt64LittleEndian(tableHead.AsSpan(8));
                            tableRanges.Add((position + 76 + 24, entryCount, baseOffset));
                            break;
                        // EWF1's two spellings of one fact: the 16-byte MD5 alone ("hash"), or that
                        // same MD5 and the image's SHA1 ("digest").
                        case "hash" when md5 is null:
                            var hash = FileAt.Read(file, position + 76, 16);
                            if (hash.Length != 16) break;
                            md5 = hash;
                            break;
                        case "digest":
                            var digests = FileAt.Read(file, position + 76, 36);
                            if (digests.Length != 36) break;
                            md5 = digests[..16];
                            sha1 = digests[16..];
                            break;
                        case "next" or "done":
                            reachedDone = true;
                            break;
                    }
                    // The walk stops on "next" or "done", and also when the next offset does not
                    // move forward, so a section that points at itself or backwards cannot loop.
                    if (reachedDone || next <= position) break;
                    position = next;
                }
                // The chunk offsets are relative to each table's own base with the top bit flagging a
                // compressed chunk; a chunk's size is the distance to the next table entry (or to the
                // end of its sectors for the last one).
                // The entries taken from all of this segment's tables together are bounded by what the
                // file can hold.
                var perSegment = file.Length / 4;
                foreach (var (tableOffset, entryCount, baseOffset) in tableRanges)
                {
                    // An entry count of zero is skipped, and so is one above 2^24, which reads as
                    // damage; the remaining tables are still read.
                    if (entryCount == 0 || entryCount > 16_777_216) continue;
                    // The chunk count is storage-sized: never pre-size a list from it, and never take
                    // more entries from a table than this segment can actually hold offsets for.
                    var count = (int)Math.Min(entryCount, perSegment);
                    // When the budget is spent, no later table in this segment can add entries.
                    if (count == 0) break;
                    var table = FileAt.Read(file, tableOffset, count * 4);
                    var used = table.Length / 4;
                    // Only the bytes actually read are charged to the budget, so a table cut short
                    // by the end of the file uses less of it.
                    perSegment -= used;
                    var offsets = new long[used];
                    var compressed = new bool[used];
                    for (var k = 0; k < used; k++)
                    {
                        var value = BinaryPrimitives.ReadUInt32LittleEndian(table.AsSpan(k * 4));
                        compressed[k] = (value & 0x8000_0000) != 0;
                        // Masking off the top bit leaves a 31-bit offset. For example, 0x8000_1000
                        // with base 0x200 gives a compressed chunk at 0x1200.
                        offsets[k] = (value & 0x7FFF_FFFF) + baseOffset;
                    }
                    for (var k = 0; k < used; k++)
                    {
                        var end = k + 1 < used ? offsets[k + 1] : EndOfSectors(dataRanges, offsets[k], file.Length);
                        // Offsets that run backwards would give a negative size, so the clamp
                        // turns it into zero rather than an invalid length.
                        var size = (int)Math.Clamp(end - offsets[k], 0, int.MaxValue);
                        _chunks.Add((i, offsets[k], size, compressed[k]));
                    }
                }
            }
            // The volume section gives the geometry; without it every offset would be a guess.
            if (sectorsPerChunk <= 0 || bytesPerSector <= 0)
                throw new InvalidDataException("The evidence file has no volume section; its geometry is unknown.");
            // Widening to long keeps the product from overflowing before it is compared; anything
            // over 16 MiB is refused here.
            if (bytesPerSector > MaxBytesPerSector || (long)sectorsPerChunk * bytesPerSector > MaxChunkSize)
                throw new InvalidDataException(
                    $"The evidence file's geometry ({sectorsPerChunk:N0} sectors of {bytesPerSector:N0} bytes per chunk) is not one an imager writes; its volume section is damaged.");
            // This bound keeps sectorCount * bytesPerSector from overflowing when Length is
            // computed.
            if (sectorCount < 0 || sectorCount > long.MaxValue / bytesPerSector)
                throw new InvalidDataException("The evidence file's sector count is damaged.");

            _chunkSize = sectorsPerChunk * bytesPerSector;
            // With 32 KiB chunks, 64 MiB / 32 KiB gives 2048, which is clamped to 64 entries;
            // chunks of 16 MiB would give 4.
            _cache = new ChunkCache(Math.Clamp(64 * 1024 * 1024 / _chunkSize, 4, 64)); // bounded near 64 MiB of decoded data
            // When the sector count is zero, the length falls back to whole chunks. For example,
            // 10 chunks of 32 KiB give 327,680 bytes.
            Length = sectorCount > 0 ? sectorCount * bytesPerSector : (long)_chunks.Count * _chunkSize;
            SectorSize = bytesPerSector;
            Format = _files.Length == 1 ? "EnCase Evidence File (E01)" : $"EnCase Evidence File (E01, {_files.Length} Segments)";
            // The sections' own MD5 and SHA1 of the source, where the imager wrote them.
            var stored = new List<HashValue>();
            // A digest that is all zeros is treated as never written and is left out.
            if (md5 is not null && md5.Any(b => b != 0))
                stored.Add(new HashValue(HashKinds.Md5, Convert.ToHexStringLower(md5)));
            if (sha1 is not null && sha1.Any(b => b != 0))
                stored.Add(new HashValue(HashKinds.Sha1, Convert.ToHexStringLower(sha1)));
            StoredHashes = stored;
            // Chunk indexes past the listed chunks decode as zeros in Decode.
            if (chunkCount > 0 && _chunks.Count < chunkCount)
                AuditLog.Warning("devices", $"The evidence file lists {_chunks.Count:N0} of its {chunkCount:N0} chunks; the rest read as zeros. A segment may be missing.");
        }
        catch
        {
            foreach (var f in _files)
                f.Dispose();
            throw;
        }
    }

    public int SectorSize { get; }

    private static long EndOfSectors(List<(long Start, long End)> ranges, long offset, long fileLength)
    {
        foreach (var (start, end) in ranges)
            if (offset >= start && offset < end) return end;
        return fileLength;
    }

    public byte[] Read(long offset, int count)
    {
        if (offset < 0 || count <= 0 || offset >= Length) return [];
        // Clamps the request to the image end; Length has already rejected offsets at or past the
        // end.
        var n = (int)Math.Min(count, Length - offset);
        var result = new byte[n];
        var done = 0;
        while (done < n)
        {
            var position = offset + done;
            var chunk = position / _chunkSize;
            var within = (int)(position % _chunkSize);
            // A piece never crosses a chunk boundary. For example, with 32 KiB chunks, offset 30
            // KiB and a count of 8 KiB, the first piece is 2 KiB.
            var piece = Math.Min(n - done, _chunkSize - within);
            var data = _cache.GetOrAdd(chunk, Decode);
            // A decoded chunk is always _chunkSize long, so this guard only takes effect if a
            // shorter array ever comes back; the result stays zeroed past the data.
            if (within < data.Length)
                Array.Copy(data, within, result, done, Math.Min(piece, data.Length - within));
            done += piece;
        }
        return result;
    }

    /// <summary>Decodes one chunk: a stored one is a chunk's worth of bytes read as they are (zero-padded at the file's end); a compressed one is zlib-inflated to a chunk.</summary>
    private byte[] Decode(long index)
    {
        // Indexes past the chunk table read as a zeroed chunk, which matches the warning about
        // missing chunks.
        if (index >= _chunks.Count) return new byte[_chunkSize];
        var (file, offset, size, compressed) = _chunks[(int)index];
        try
        {
            if (!compressed)
            {
                // A stored chunk is read at full chunk length whatever size the table records.
                var bytes = FileAt.Read(_files[file], offset, _chunkSize);
                // A stored chunk cut short by the end of the file is padded with zeros to a whole chunk.
                return bytes.Length == _chunkSize ? bytes
                    : [.. bytes, .. new byte[_chunkSize - bytes.Length]];
            }
            // The input is capped at twice a chunk plus 64 bytes, so a damaged size cannot pull a
            // huge read into memory.
            using var inflater = new ZLibStream(new System.IO.MemoryStream(FileAt.Read(_files[file], offset, Math.Min(size, _chunkSize * 2 + 64))), CompressionMode.Decompress);
            var output = new byte[_chunkSize];
            var produced = 0;
            // Inflation stops at one chunk, and the rest of the buffer stays zero if the stream
            // ends early.
            while (produced < _chunkSize)
            {
                var n = inflater.Read(output, produced, _chunkSize - produced);
                if (n <= 0) break;
                produced += n;
            }
            return output;
        }
        catch (Exception ex) when (ex is InvalidDataException or IOException)
        {
            // One bad chunk should not fail the whole image.
            AuditLog.Warning("devices", $"Chunk {index:N0} of the evidence file could not be decoded ({ex.Message}); it reads as zeros.");
            return new byte[_chunkSize];
        }
    }

    public void Dispose()
    {
        foreach (var f in _files) f.Dispose();
    }
}
