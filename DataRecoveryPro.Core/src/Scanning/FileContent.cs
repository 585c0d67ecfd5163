/*
 * Turns a recoverable file's description into its bytes in three ways: a stream of chunks, a head
 * for signature checks, or a byte range. ReadChunks is the central path. A known Compression type
 * goes to its container decoder, any other set Compression goes to Decmpfs, and uncompressed files
 * yield resident bytes or walk their extents. ReadHead and most compressed ReadRange cases consume
 * ReadChunks. ReadRange sends three types to their own range readers and reads native extents
 * directly. Runs supplies the extent list to both extent walks.
 */
using DataRecoveryPro.Core.Devices;
using DataRecoveryPro.Core.Encryption;
using DataRecoveryPro.Core.FileSystems;

namespace DataRecoveryPro.Core.Scanning;

/// <summary>Unified chunk reader for a recoverable file's content.</summary>
public static class FileContent
{
    /// <summary>
    /// Type tags compared with file.Compression.Type; each routes to one decoder below, and a
    /// non-null tag not listed here falls through to Decmpfs.
    /// </summary>
    private const int Lznt1Compression = 1009;
    private const int ArchiveEntryCompression = 1011;
    private const int ArchiveInflateCompression = 1008;
    private const int ZfsCompression = 1010;
    private const int SquashFsCompression = 1020;
    private const int BtrfsCompression = 1012;
    private const int EcryptfsContainer = 1162036819;

    /// <summary>
    /// Yields the file's bytes in order: compressed content is decoded through whichever
    /// codec the container used (<see cref="RecoverableFile.Compression"/>), otherwise
    /// resident content comes first, then the extent runs (allocated -> device, hole -> zeros,
    /// literal -> carried bytes), cut at <see cref="RecoverableFile.SizeInBytes"/>.
    /// </summary>
    public static IEnumerable<byte[]> ReadChunks(ISectorReader reader, RecoverableFile file, int chunkSize)
    {
        // Because this is an iterator, these checks only run when enumeration starts, not at the
        // call. A chunkSize below 1 would stop the resident and literal loops from advancing.
        ArgumentNullException.ThrowIfNull(reader);
        ArgumentNullException.ThrowIfNull(file);
        ArgumentOutOfRangeException.ThrowIfLessThan(chunkSize, 1);

        // The specific tags must be tested before the catch-all at the Decmpfs branch, or every
        // compressed file would go to Decmpfs.
        if (file.Compression is { Type: Lznt1Compression })
        {
            foreach (var chunk in Lznt1.ReadFile(reader, file, chunkSize))
            {
                yield return chunk;
            }
            yield break;
        }

        if (file.Compression is { Type: ArchiveEntryCompression })
        {
            foreach (var chunk in ArchiveVolume.DecodeEntry(reader, file, chunkSize))
            {
                yield return chunk;
            }
            yield break;
        }

        if (file.Compression is { Type: ArchiveInflateCompression })
        {
            foreach (var chunk in ArchiveVolume.Inflate(reader, file, chunkSize))
            {
                yield return chunk;
            }
            yield break;
        }

        if (file.Compression is { Type: ZfsCompression })
        {
            foreach (var chunk in ZfsVolume.ReadFile(reader, file, chunkSize))
            {
                yield return chunk;
            }
            yield break;
        }

        if (file.Compression is { Type: SquashFsCompression })
        {
            foreach (var chunk in FileSystems.SquashFsVolume.ReadFile(reader, file, chunkSize))
            {
                yield return chunk;
            }
            yield break;
        }

        if (file.Compression is { Type: BtrfsCompression })
        {
            foreach (var chunk in FileSystems.BtrfsVolume.ReadFile(reader, file, chunkSize))
            {
                yield return chunk;
            }
            yield break;
        }

        if (file.Compression is { Type: EcryptfsContainer })
        {
            foreach (var chunk in Ecryptfs.ReadFile(reader, file, chunkSize))
            {
                yield return chunk;
            }
            yield break;
        }

        // Any Compression with a type not matched above is decoded as Decmpfs.
        if (file.Compression is not null)
        {
            foreach (var chunk in Decmpfs.Decode(reader, file, chunkSize))
            {
                yield return chunk;
            }
            yield break;
        }

        // Resident bytes replace the extent walk and are not cut at SizeInBytes; for example 10
        // bytes with chunkSize 4 yield 4, 4 and 2.
        if (file.ResidentData is { Length: > 0 } resident)
        {
            for (var at = 0; at < resident.Length; at += chunkSize)
            {
                yield return resident[at..Math.Min(at + chunkSize, resident.Length)];
            }
            yield break;
        }

        // remaining caps output at SizeInBytes, so a last extent longer than the file is trimmed:
        // size 5000 with an 8192-byte extent gives take 5000.
        var remaining = file.SizeInBytes;
        foreach (var extent in Runs(file))
        {
            if (remaining <= 0)
            {
                break;
            }
            var take = Math.Min(extent.Length, remaining);
            if (extent.IsLiteral)
            {
                var literal = file.LiteralBytes(extent.LiteralIndex);
                // Yields at most take bytes of the literal; if the literal is shorter than take,
                // the output is that much shorter, yet remaining still drops by the full take.
                for (long done = 0; done < Math.Min(take, literal.Length); done += chunkSize)
                {
                    yield return literal[(int)done..(int)Math.Min(done + chunkSize, Math.Min(take, literal.Length))];
                }
                remaining -= take;
                continue;
            }
            if (extent.IsHole)
            {
                // Holes are produced as zeroed arrays without touching the device.
                while (take > 0)
                {
                    var chunk = (int)Math.Min(chunkSize, take);
                    yield return new byte[chunk];
                    take -= chunk;
                    remaining -= chunk;
                }
                continue;
            }
            var offset = extent.Offset;
            while (take > 0)
            {
                var chunk = (int)Math.Min(chunkSize, take);
                var bytes = reader.Read(offset, chunk);
                // An empty read ends the whole enumeration. A shorter read advances by what
                // arrived, and the next pass asks for the rest.
                if (bytes.Length == 0)
                {
                    yield break;
                }
                yield return bytes;
                offset += bytes.Length;
                take -= bytes.Length;
                remaining -= bytes.Length;
            }
        }
    }

    /// <summary>
    /// The file's opening bytes (up to <paramref name="maxBytes"/>), for signature
    /// confirmation; stops reading as soon as that many bytes have arrived.
    /// </summary>
    public static byte[] ReadHead(ISectorReader reader, RecoverableFile file, int maxBytes)
    {
        ArgumentNullException.ThrowIfNull(file);
        // Math.Min widens to long here. A zero or negative maxBytes, or an empty file, returns
        // empty.
        var limit = Math.Min(maxBytes, file.SizeInBytes);
        if (limit <= 0)
        {
            return [];
        }
        // Decoded output is collected in a stream and written only up to limit, so a decoder that
        // ends early gives a shorter head.
        if (file.Compression is not null)
        {
            using var head = new MemoryStream();
            // 1 << 20 is 1 MiB per chunk; the loop breaks once limit is reached, so later chunks
            // are never decoded.
            foreach (var chunk in ReadChunks(reader, file, 1 << 20))
            {
                head.Write(chunk, 0, (int)Math.Min(chunk.Length, limit - head.Length));
                if (head.Length >= limit)
                {
                    break;
                }
            }
            return head.ToArray();
        }
        // The native path preallocates limit bytes and trims if the chunks run out first.
        var buffer = new byte[limit];
        var filled = 0;
        foreach (var chunk in ReadChunks(reader, file, 1 << 20))
        {
            var take = (int)Math.Min(chunk.Length, limit - filled);
            Array.Copy(chunk, 0, buffer, filled, take);
            filled += take;
            if (filled >= limit)
            {
                break;
            }
        }
        return filled == buffer.Length ? buffer : buffer[..filled];
    }

    /// <summary>
    /// <paramref name="count"/> bytes starting at <paramref name="offset"/>, reading only the
    /// extents covering the range (native files) or only the covering chunks (compressed
    /// files) instead of materializing the whole file. Empty when wholly past EOF.
    /// </summary>
    public static byte[] ReadRange(ISectorReader reader, RecoverableFile file, long offset, int count)
    {
        ArgumentNullException.ThrowIfNull(reader);
        ArgumentNullException.ThrowIfNull(file);
        if (offset < 0 || count <= 0 || offset >= file.SizeInBytes)
        {
            return [];
        }
        // Clips the request to the file end: size 100, offset 90, count 50 gives count 10.
        count = (int)Math.Min(count, file.SizeInBytes - offset);

        if (file.Compression is { Type: ZfsCompression })
        {
            return ZfsVolume.ReadRange(reader, file, offset, count);
        }

        if (file.Compression is { Type: SquashFsCompression })
        {
            return FileSystems.SquashFsVolume.ReadRange(reader, file, offset, count);
        }

        if (file.Compression is { Type: BtrfsCompression })
        {
            return FileSystems.BtrfsVolume.ReadRange(reader, file, offset, count);
        }

        if (file.Compression is not null)
        {
            // Other compressed types are decoded from the start and skipped up to offset.
            using var window = new MemoryStream();
            long position = 0;
            foreach (var chunk in ReadChunks(reader, file, 1 << 20))
            {
                // from is how many bytes of this chunk lie before offset. With offset 1.5 MiB, the
                // first 1 MiB chunk gets from = 1.5 MiB and is skipped. The second gets from = 0.5
                // MiB and is copied from there.
                var from = Math.Max(0, offset - position);
                position += chunk.Length;
                if (from >= chunk.Length)
                {
                    continue;
                }
                window.Write(chunk, (int)from, (int)Math.Min(chunk.Length - from, count - window.Length));
                if (window.Length >= count)
                {
                    break;
                }
            }
            return window.ToArray();
        }

        if (file.ResidentData is { Length: > 0 } resident)
        {
            // Resident data is sliced without padding; an offset past it gives empty.
            return offset < resident.Length
                ? resident[(int)offset..(int)Math.Min(resident.Length, offset + count)]
                : [];
        }

        // The buffer starts zeroed, so holes only advance filled. offset + filled is the next file
        // position needed, and start is the file position of the current extent.
        var buffer = new byte[count];
        var filled = 0;
        long start = 0;
        foreach (var extent in Runs(file))
        {
            var end = start + extent.Length;
            // Extents ending at or before the needed position are skipped.
            if (end <= offset + filled)
            {
                start = end;
                continue;
            }
            // Example: 4096-byte extents and offset 5000. The first is skipped because its end of
            // 4096 is at most 5000. The second has start 4096, so intoExtent is 904.
            var intoExtent = offset + filled - start;
            var take = (int)Math.Min(extent.Length - intoExtent, count - filled);
            if (extent.IsLiteral)
            {
                var literal = file.LiteralBytes(extent.LiteralIndex);
                // A literal shorter than its extent copies what it has, leaves zeros for the rest,
                // and still advances filled by take.
                var copy = (int)Math.Max(0, Math.Min(take, literal.Length - intoExtent));
                Array.Copy(literal, Math.Min(intoExtent, literal.Length), buffer, filled, copy);
                filled += take;
            }
            else if (extent.IsHole)
            {
                filled += take;
            }
            else
            {
                var bytes = reader.Read(extent.Offset + intoExtent, take);
                Array.Copy(bytes, 0, buffer, filled, bytes.Length);
                filled += bytes.Length;
                // A short device read stops the walk; the result is trimmed to what was filled.
                if (bytes.Length < take)
                {
                    break;
                }
            }
            start = end;
            if (filled >= count)
            {
                break;
            }
        }
        return filled == buffer.Length ? buffer : buffer[..filled];
    }

    /// <summary>
    /// With no recorded extents, the file is treated as one run of SizeInBytes bytes at DataOffset.
    /// </summary>
    private static IEnumerable<DataExtent> Runs(RecoverableFile file) =>
        file.Extents.Count > 0
            ? file.Extents
            : [new DataExtent(file.DataOffset, file.SizeInBytes)];
}
