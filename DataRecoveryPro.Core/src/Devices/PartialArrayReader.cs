using System;
using System.Collections.Generic;
using DataRecoveryPro.Core.Devices.Volumes;
using System.Linq;

namespace DataRecoveryPro.Core.Devices;

/// <summary>An array's own bytes, where a whole member is simply absent.</summary>
/// <remarks>
/// Bytes held on a chunk with a member behind it read normally; a chunk owned by an
/// absent member reads as zeros and is counted as missing, so the image that results
/// comes with a map saying which parts of it are not part of the original.
/// </remarks>
internal sealed class PartialArrayReader : ISectorReader, IPartialCoverage
{
    private readonly ISectorReader _inner;
    private readonly long _chunk;
    private readonly Func<long, bool> _chunkPresent;

    public PartialArrayReader(ISectorReader inner, long chunkBytes,
        Func<long, bool> chunkPresent, double presentFraction, string missingText)
    {
        // A chunk size of zero would divide by zero in every read.
        if (chunkBytes <= 0) throw new ArgumentOutOfRangeException(nameof(chunkBytes));

        _inner = inner;
        _chunk = chunkBytes;
        _chunkPresent = chunkPresent;
        PresentFraction = Math.Clamp(presentFraction, 0, 1);
        MissingText = missingText;
    }

    /// <summary>The reader for a striped or parity array, whose chunks are present where
    /// the member holding them is.</summary>
    internal static PartialArrayReader ForStripes(ISectorReader inner,
        IReadOnlyList<ISectorReader?> members, long chunk, int parity,
        ParityLayout layout, string levelName)
    {
        // The presence count runs over n times dataDisks chunks. With 4 members and one parity
        // disk, that is 3 data disks and 12 chunks.
        int n = members.Count, dataDisks = n - parity;
        bool[] here = members.Select(m => m is not null).ToArray();
        long blocks = (long)n * dataDisks;

        // Without parity, chunk c sits on member c mod n. With parity, stripe c/dataDisks and
        // column c%dataDisks are placed by ParityReader.Map.
        bool mapped(long c) => parity == 0
            ? here[(int)(c % n)]
            : here[ParityReader.Map(c / dataDisks, (int)(c % dataDisks), n, parity, layout).Member];

        long missing = 0;
        for (long c = 0; c < blocks; c++) if (!mapped(c)) missing++;
        int gone = here.Count(h => !h);

        return new PartialArrayReader(inner, chunk, mapped,
            (double)(blocks - missing) / blocks,
            $"{gone} of the {n} {levelName} members are missing");
    }

    public int SectorSize => _inner.SectorSize;
    public long Length => _inner.Length;
    public string DevicePath => _inner.DevicePath + " (partial)";

    /// <summary>The share of the array's chunks actually present.</summary>
    public double PresentFraction { get; }

    public string? MissingText { get; }

    /// <summary>
    /// Bytes where the array has them, zeros at the offsets whose owner is absent.
    /// </summary>
    public byte[] Read(long offset, int count)
    {
        // Out-of-range or empty requests return an empty array, not zeros.
        if (offset < 0 || count <= 0 || offset >= Length) return [];
        // Clamps the request to the end of the array.
        int n = (int)Math.Min(count, Length - offset);
        var buffer = new byte[n];

        int at = 0;
        while (at < n)
        {
            long pos = offset + at;
            long chunk = pos / _chunk;
            bool present = _chunkPresent(chunk);
            // For example, with 65,536-byte chunks and pos 70,000, 61,072 bytes remain in the
            // chunk.
            long runEnd = _chunk - pos % _chunk; // the bytes left in this chunk
            // Keep extending while the neighbouring chunks agree, so a run of
            // consecutive missing blocks is one zero-fill, not a loop per chunk.
            while (at + runEnd < n && _chunkPresent((pos + runEnd) / _chunk) == present)
                runEnd += _chunk;
            int piece = (int)Math.Min(runEnd, n - at);

            // Absent chunks are not read; they keep the zeros the new buffer starts with.
            if (present)
            {
                var bytes = _inner.Read(pos, piece);
                // A short read from a present chunk fails the whole read. Padding it with zeros
                // would count invented bytes as present.
                if (bytes.Length < piece) return [];
                bytes.AsSpan(0, piece).CopyTo(buffer.AsSpan(at));
            }
            at += piece;
        }
        return buffer;
    }

    public long PresentBytes(long offset, long length)
    {
        if (length <= 0 || offset < 0) return 0;
        // When Length is 0 the range is not clipped.
        long end = Math.Min(offset + length, Length > 0 ? Length : offset + length);
        long present = 0;
        for (long pos = offset; pos < end; )
        {
            long chunk = pos / _chunk;
            long chunkEnd = Math.Min(end, (chunk + 1) * _chunk);
            if (_chunkPresent(chunk)) present += chunkEnd - pos;
            pos = chunkEnd;
        }
        return present;
    }
}
