/*
 * Joins the given files, in list order, into one contiguous disk: each segment records where it
 * starts in the joined disk, reads find their segment by binary search and continue across file
 * boundaries, and Dispose closes every stream.
 */
namespace DataRecoveryPro.Core.Devices.Images;

/// <summary>
/// A raw disk image – whole, or split into <c>.001</c>, <c>.002</c>, … – which must
/// behave as one seekable disk however many files it spans.
/// </summary>
internal sealed class SegmentedRawImage : IImageSource
{
    /// <summary>
    /// Ordered by Start with no gaps, because each segment starts where the previous one ended;
    /// Find depends on that order.
    /// </summary>
    private readonly (FileStream Stream, long Start, long Length, string Path)[] _segments;

    public SegmentedRawImage(IReadOnlyList<string> paths, string? format = null)
    {
        var list = new List<(FileStream, long, long, string)>();
        long at = 0;
        try
        {
            foreach (var path in paths)
            {
                var stream = FileAt.OpenRead(path);
                list.Add((stream, at, stream.Length, path));
                at += stream.Length;
            }
        }
        catch
        {
            // If any file fails to open, the streams already opened are closed before the
            // exception is rethrown.
            foreach (var s in list) s.Item1.Dispose();
            throw;
        }
        _segments = list.ToArray();
        Length = at;
        Format = format ?? (_segments.Length == 1 ? "Raw Image" : $"Raw Image ({_segments.Length} Segments)");
    }

    public long Length { get; }
    public string Format { get; }
    public IReadOnlyList<string> Paths => _segments.Select(s => s.Path).ToList();

    public byte[] Read(long offset, int count)
    {
        if (offset < 0 || count <= 0 || offset >= Length) return Array.Empty<byte>();
        int want = (int)Math.Min(count, Length - offset);
        var result = new byte[want];
        int pos = 0;
        while (pos < want)
        {
            long at = offset + pos;
            int index = Find(at);
            if (index < 0) break;
            var seg = _segments[index];
            // The read stops at the segment's end, so one spanning two files takes two passes:
            // with 100-byte segments, offset 90 and count 20 read 10 bytes, then 10.
            int n = (int)Math.Min(want - pos, seg.Start + seg.Length - at);
            int read = FileAt.ReadInto(seg.Stream, at - seg.Start, result, pos, n);
            pos += read;
            // A short read ends the loop, and the result is trimmed to the bytes actually read.
            if (read < n) break;
        }
        return pos == want ? result : result[..pos];
    }

    private int Find(long offset)
    {
        int lo = 0, hi = _segments.Length - 1;
        while (lo <= hi)
        {
            int mid = (lo + hi) / 2;
            var s = _segments[mid];
            if (offset < s.Start) hi = mid - 1;
            else if (offset >= s.Start + s.Length) lo = mid + 1;
            else return mid;
        }
        // No segment holds the offset; a zero-length segment never matches.
        return -1;
    }

    public void Dispose()
    {
        foreach (var s in _segments) s.Stream.Dispose();
    }
}
