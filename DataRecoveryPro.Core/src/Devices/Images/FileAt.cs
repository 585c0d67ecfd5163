using DataRecoveryPro.Core.Integrity;

namespace DataRecoveryPro.Core.Devices.Images;

/// <summary>One read-only file, as every disk image that lives in one seeks it — one helper, not one copy per format.</summary>
internal static class FileAt
{
    /// <summary>Opens an image file for random reads, tolerating a writer still holding it open.</summary>
    public static System.IO.FileStream OpenRead(string path) =>
        new(path, System.IO.FileMode.Open, System.IO.FileAccess.Read,
            System.IO.FileShare.Read | System.IO.FileShare.Write | System.IO.FileShare.Delete,
            64 * 1024, System.IO.FileOptions.RandomAccess);

    /// <summary>
    /// The bytes actually present at an offset — seek again after every read, since streams are shared:
    /// a relative seek off Position would re-read whatever another read left behind.
    /// </summary>
    public static byte[] Read(System.IO.FileStream stream, long offset, int count)
    {
        if (offset < 0 || count <= 0) return [];
        long available;
        // The length is read under the stream lock, matching the lock that ReadInto takes.
        lock (stream) available = stream.Length - offset;
        if (available <= 0) return [];
        // The count is cut to what exists, so the buffer never exceeds the file and the usual
        // result is exact-sized.
        count = (int)Math.Min(count, available);
        var buffer = new byte[count];
        var total = ReadInto(stream, offset, buffer, 0, count);
        // A short read returns a trimmed copy, so callers can use Length as the count of bytes
        // that actually arrived.
        return total == count ? buffer : buffer[..total];
    }

    /// <summary>
    /// Reads into an existing buffer and returns how many bytes arrived, under the same lock as
    /// <see cref="Read"/>; the buffer past a short read is left as it was.
    /// </summary>
    public static int ReadInto(System.IO.FileStream stream, long offset, byte[] buffer, int index, int count)
    {
        if (offset < 0 || count <= 0) return 0;
        lock (stream)
        {
            // Seek and read happen under one lock so two threads sharing a stream cannot
            // interleave a seek with another's read.
            stream.Seek(offset, SeekOrigin.Begin);
            var total = 0;
            while (total < count)
            {
                var n = stream.Read(buffer, index + total, count - total);
                if (n <= 0) break;
                total += n;
            }
            return total;
        }
    }
}

/// <summary>Reads a parent image's bytes at an offset into a buffer — what a differencing disk's unwritten blocks fall back to.</summary>
internal static class ParentAt
{
    /// <summary>A null parent is the empty-disk case — the buffer was already zeroed.</summary>
    public static void Read(IImageSource? parent, long offset, byte[] buffer, int index, int count)
    {
        // A null parent or a zero count leaves the buffer untouched.
        if (parent is null || count <= 0) return;
        var part = parent.Read(offset, count);
        // A parent shorter than asked leaves the rest of the buffer as it was.
        Array.Copy(part, 0, buffer, index, Math.Min(part.Length, count));
    }
}

/// <summary>
/// A small least-recently-used cache of decoded chunks: reads that come back to a chunk find it
/// decoded, and two readers racing for the same chunk waste one decode, never the cache. The
/// capacity, in chunks, is the caller's to choose.
/// </summary>
internal sealed class ChunkCache
{
    private int _capacity;
    private readonly Dictionary<long, LinkedListNode<(long Key, byte[] Data)>> _map;
    private readonly LinkedList<(long Key, byte[] Data)> _order;
    private readonly System.Threading.Lock _gate;

    public ChunkCache(int capacity)
    {
        _capacity = capacity;
        _map = [];
        _order = [];
        _gate = new System.Threading.Lock();
    }

    /// <summary>Returns the chunk at the key, decoding and caching it on a miss.</summary>
    public byte[] GetOrAdd(long key, Func<long, byte[]> decode)
    {
        lock (_gate)
        {
            // On a hit, the node moves to the front, so the last node is always the one used least
            // recently.
            if (_map.TryGetValue(key, out var existing))
            {
                _order.Remove(existing);
                _order.AddFirst(existing);
                return existing.Value.Data;
            }
        }
        var data = decode(key); // outside the lock: decoding is slow and chunks are independent
        lock (_gate)
        {
            // The first insertion wins; the duplicate decode is returned to its caller but not
            // stored.
            if (_map.ContainsKey(key)) return data; // a concurrent reader decoded it first
            _map[key] = _order.AddFirst((key, data));
            // At most one entry is evicted per insert, which keeps the count at capacity.
            if (_map.Count > _capacity)
            {
                var last = _order.Last!;
                _order.RemoveLast();
                _map.Remove(last.Value.Key);
            }
        }
        return data;
    }
}
