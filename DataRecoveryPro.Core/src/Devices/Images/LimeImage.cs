using System.Buffers.Binary;
using DataRecoveryPro.Core.Diagnostics;

namespace DataRecoveryPro.Core.Devices.Images;

/// <summary>
/// A LiME memory image: range records, each a 32-byte header (magic 0x4C694D45, version 1, the
/// first and last physical addresses) followed by its bytes, with gaps between ranges — opened as
/// one source whose reads at a physical address are that address's bytes, absent spans reading as
/// zeros. A compressed AVML image is recognised by its own magic.
/// </summary>
internal sealed class LimeImage : IImageSource
{
    internal const uint Magic = 0x4C694D45; // "EMiL", little-endian
    internal const uint AvmlMagic = 0x4C4D5641; // "AVML", little-endian
    private const int HeaderSize = 32;

    public static bool IsLime(ReadOnlySpan<byte> head) =>
        head.Length >= HeaderSize && BinaryPrimitives.ReadUInt32LittleEndian(head) == Magic;

    public static bool IsCompressedAvml(ReadOnlySpan<byte> head) =>
        head.Length >= HeaderSize && BinaryPrimitives.ReadUInt32LittleEndian(head) == AvmlMagic;

    private readonly System.IO.FileStream _file;
    // One record: its physical start address, its file offset, and its length.
    private readonly (long Start, long FileOffset, long Length)[] _ranges;

    /// <summary>Reads the record headers walking the file; refuses (<see cref="ImageRefusedException"/>) when none parses or one is damaged.</summary>
    public LimeImage(string path)
    {
        _file = FileAt.OpenRead(path);
        try
        {
            var ranges = new List<(long Start, long FileOffset, long Length)>();
            var position = 0L;
            var fileLength = _file.Length;
            var previousEnd = -1L;
            while (fileLength - position >= HeaderSize)
            {
                var header = FileAt.Read(_file, position, HeaderSize).AsSpan();
                // A non-matching header ends the walk quietly; the leftover bytes are counted as
                // TrailingBytes.
                if (BinaryPrimitives.ReadUInt32LittleEndian(header) != Magic) break;
                var version = BinaryPrimitives.ReadUInt32LittleEndian(header[4..]);
                if (version != 1)
                    throw new ImageRefusedException($"This LiME memory image uses format version {version}, which is not read here (version 1 is).");
                var start = BinaryPrimitives.ReadUInt64LittleEndian(header[8..]);
                var end = BinaryPrimitives.ReadUInt64LittleEndian(header[16..]);
                // The upper bound keeps end - start + 1 and the later long casts from overflowing.
                if (end < start || end >= 0x7FFF_FFFF_FFFF_FFFFul)
                    throw new ImageRefusedException($"This LiME memory image is damaged: range {ranges.Count + 1} ends (0x{end:X}) before it starts (0x{start:X}).");
                // Ranges run in ascending physical order with gaps between them (the kernel's own
                // ranges); an overlap is a damaged record that would make reads whichever range came last.
                if ((long)start <= previousEnd)
                    throw new ImageRefusedException($"This LiME memory image is damaged: range {ranges.Count + 1} (0x{start:X}) overlaps the range before it.");
                var declared = (long)(end - start) + 1;
                // The length is capped by what the file still holds, so a record declaring more
                // than the file cannot push reads past its end.
                var length = Math.Min(declared, fileLength - position - HeaderSize);
                // A partial final record (a capture cut off mid-write) reads back what it has.
                if (length < declared) Truncated = true;
                ranges.Add(((long)start, position + HeaderSize, length));
                previousEnd = (long)start + length - 1;
                position += HeaderSize + length;
            }
            if (ranges.Count == 0)
                throw new ImageRefusedException("This file starts like a LiME memory image but holds no memory range.");
            _ranges = [.. ranges];
            TrailingBytes = fileLength - position;
            // Length runs to the end of the last captured range; the gaps before it read as zeros.
            Length = _ranges[^1].Start + _ranges[^1].Length;
            CapturedBytes = _ranges.Sum(r => r.Length);
            Format = _ranges.Length == 1 ? "LiME Memory Image" : $"LiME Memory Image ({_ranges.Length} Ranges)";
        }
        catch
        {
            _file.Dispose();
            throw;
        }
    }

    public long Length { get; }
    public string Format { get; }

    /// <summary>The bytes captured across all ranges (the span Length covers also includes the gaps).</summary>
    public long CapturedBytes { get; }

    /// <summary>The captured ranges: their start physical address and byte length, in ascending order.</summary>
    public IReadOnlyList<(long Start, long Length)> Ranges => _ranges.Select(r => (r.Start, r.Length)).ToList();

    /// <summary>True when the last record was cut off before its declared end — what is there still reads back.</summary>
    public bool Truncated { get; }

    /// <summary>Bytes trailing the last record that do not start another record.</summary>
    public long TrailingBytes { get; }

    public byte[] Read(long offset, int count)
    {
        if (offset < 0 || count <= 0 || offset >= Length) return [];
        var n = (int)Math.Min(count, Length - offset);
        var result = new byte[n];
        // Find the first range touching the request by binary search — an acquisition can write
        // many ranges, so scanning every range on every read is real work.
        var low = 0;
        var high = _ranges.Length - 1;
        var first = _ranges.Length;
        while (low <= high)
        {
            // The unsigned shift keeps low + high from going negative on overflow.
            var mid = (low + high) >>> 1;
            // This finds the lowest range whose end lies past the offset; since ranges ascend and
            // never overlap, the ranges before it end at or before the offset.
            if (_ranges[mid].Start + _ranges[mid].Length > offset) { first = mid; high = mid - 1; }
            else low = mid + 1;
        }
        for (var i = first; i < _ranges.Length; i++)
        {
            var (start, fileOffset, length) = _ranges[i];
            if (start >= offset + n) break;
            var from = Math.Max(start, offset);
            var to = Math.Min(start + length, offset + n);
            // Gaps are never written, so they stay zero in the result. A short file read leaves
            // its tail zero as well.
            FileAt.ReadInto(_file, fileOffset + (from - start), result, (int)(from - offset), (int)(to - from));
        }
        return result;
    }

    public void Dispose() => _file.Dispose();
}
