using DataRecoveryPro.Core.Devices;

namespace DataRecoveryPro.Core.Repair.Email;

/// <summary>
/// Random access to a mail archive's bytes, read in fixed-size chunks and keeping the most recently
/// read chunks in memory.
/// </summary>
internal sealed class PstSource
{
    /// <summary>Sector-aligned.</summary>
    private const int Chunk = 64 * 1024;
    /// <summary>
    /// 128 chunks of 64 KiB keep at most 8 MiB. Eviction is by insertion order; a cache hit does
    /// not refresh a chunk.
    /// </summary>
    private const int Kept = 128;

    private readonly Func<long, int, byte[]> _read;
    private readonly Dictionary<long, byte[]> _cache = [];
    private readonly Queue<long> _order = [];

    public PstSource(Func<long, int, byte[]> read, long length)
    {
        _read = read;
        Length = Math.Max(0, length);
    }

    public long Length { get; }

    /// <summary>How many chunks could not be read in full — and so cannot be trusted.</summary>
    public int UnreadableChunks { get; private set; }

    public static PstSource Of(byte[] data)
        => new((offset, count) => offset < 0 || offset >= data.Length
            ? [] : data[(int)offset..(int)Math.Min(data.Length, offset + count)], data.Length);

    public static PstSource Of(ISectorReader reader, Scanning.RecoverableFile file)
        => new((offset, count) => Scanning.FileContent.ReadRange(reader, file, offset, count), file.SizeInBytes);

    /// <summary>
    /// The bytes at the offset — zero-filled where they could not be read, so what follows stays RIGHT
    /// rather than every page after a lost one shifting: a missing page is one message, a shifted file
    /// is all of them gone.
    /// </summary>
    public byte[] Read(long offset, int count)
    {
        var output = new byte[Math.Max(0, count)];
        if (count <= 0 || offset < 0) return output;

        int done = 0;
        while (done < count)
        {
            long at = offset + done;
            if (at >= Length) break;                       // past the drive: the file ended

            // Example: at 70000 gives chunkStart 65536 and within 4464.
            long chunkStart = at / Chunk * Chunk;
            byte[] chunk = ChunkAt(chunkStart);
            int within = (int)(at - chunkStart);
            int piece = Math.Min(count - done, Chunk - within);
            // A short chunk copies only what it has. The rest of output stays zero.
            if (within < chunk.Length)
            {
                Array.Copy(chunk, within, output, done, Math.Min(piece, chunk.Length - within));
            }
            // Advances by the full piece even after a short copy, so later bytes keep their
            // offsets.
            done += piece;
        }
        return output;
    }

    private byte[] ChunkAt(long start)
    {
        if (_cache.TryGetValue(start, out byte[]? cached)) return cached;

        int length = (int)Math.Min(Chunk, Length - start);
        byte[] data = length <= 0 ? [] : _read(start, length);
        // A short read is counted when the chunk is first cached. A chunk evicted and read again
        // may be counted again.
        if (data.Length < length) UnreadableChunks++;

        _cache[start] = data;
        _order.Enqueue(start);
        while (_order.Count > Kept) _cache.Remove(_order.Dequeue());
        return data;
    }
}
