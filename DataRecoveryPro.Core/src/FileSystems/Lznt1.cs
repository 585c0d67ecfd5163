using DataRecoveryPro.Core.Devices;
using DataRecoveryPro.Core.Scanning;

namespace DataRecoveryPro.Core.FileSystems;

/// <summary>
/// Reads an NTFS compressed attribute and decompresses it.
///
/// <para>An NTFS compressed file (or an Alternate Data Stream with the compressed flag) is recorded as compression
/// units — 16 clusters by default — each stored as runs of clusters holding LZNT1 data, with the rest represented by
/// a hole the length of the decompressed unit. The original size of the file is the one thing that is not where the
/// clusters are; it comes from the attribute record and is already in
/// <see cref="RecoverableFile.SizeInBytes"/>.</para>
///
/// <para>Decompression: a unit whose data is shorter than the unit size is LZNT1-compressed; one whose data is the full
/// unit size was too small to shrink and is stored as it was. Nothing found on the disc sizes to the decompressed
/// length — the compressed unit always occupies a whole number of clusters — so every byte past
/// <see cref="RecoverableFile.SizeInBytes"/> has to be cut off.</para>
/// </summary>
public static class Lznt1
{
    public const int NtfsType = 1009;

    private const int ChunkOutput = 4096;   // What the decompressor yields at a time.

    /// <summary>
    /// Reads a compressed file's content, per compression unit. A unit that cannot be read is held to the right length
    /// and the rest carried on — a recovery is worth more in pieces.
    /// </summary>
    public static IEnumerable<byte[]> ReadFile(ISectorReader reader, RecoverableFile file, int chunkSize)
    {
        // The unit is the decompressed size of one compression unit, and each pass of the loop
        // below consumes exactly that much of the extent list.
        var unit = file.Compression.UnitSize;
        var remaining = file.SizeInBytes;

        if (unit <= 0 || remaining <= 0)
        {
            yield break;
        }

        var extents = file.Extents;
        var index = 0;
        long usedInExtent = 0;

        while (remaining > 0)
        {
            // Gather the pieces of one unit — clusters, and the holes between them.
            var pieces = new List<(long Offset, int Length)>();      // -1 for a hole.
            var need = unit;
            var compressedLength = 0;

            while (need > 0 && index < extents.Count)
            {
                var extent = extents[index];
                // A unit can end partway through an extent. usedInExtent carries the remainder
                // over to the next unit.
                var take = (int)Math.Min(need, extent.Length - usedInExtent);

                pieces.Add((extent.IsHole ? -1 : extent.Offset + usedInExtent, take));
                if (!extent.IsHole)
                {
                    compressedLength += take;
                }

                need -= take;
                usedInExtent += take;
                if (usedInExtent >= extent.Length)
                {
                    index++;
                    usedInExtent = 0;
                }
            }

            if (pieces.Count == 0)
            {
                yield break;
            }

            byte[] data;

            if (compressedLength == 0)
            {
                // All hole: a unit of zeroes.
                data = new byte[unit];
            }
            else
            {
                var raw = new byte[compressedLength];
                var at = 0;
                foreach (var (offset, length) in pieces)
                {
                    if (offset < 0)
                    {
                        continue;
                    }

                    var input = reader.Read(offset, length);
                    // A short read leaves zeroes in the rest of this piece. The position still
                    // advances by the full piece length, so later pieces stay in their place.
                    Array.Copy(input, 0, raw, at, Math.Min(input.Length, length));
                    at += length;
                }

                // Data filling the whole unit is stored uncompressed. Anything shorter is LZNT1.
                data = compressedLength >= unit ? raw : Decompress(raw, unit);
                if (data.Length < unit)
                {
                    Array.Resize(ref data, unit);         // A short unit is padded with zeroes to its full length.
                }
            }

            // Only the final unit is cut, to what is left of the declared size.
            var emit = (int)Math.Min(unit, remaining);
            for (var at = 0; at < emit; at += chunkSize)
            {
                yield return data.AsSpan(at, Math.Min(chunkSize, emit - at)).ToArray();
            }

            remaining -= emit;

            // Short of the declared length but out of extents: the rest is sparse at the end of the file, nothing to add.
            if (index >= extents.Count && need > 0)
            {
                yield break;
            }
        }
    }

    /// <summary>
    /// Decompresses one unit. Stops, without raising, at the end of the input — a unit is not always written out in
    /// full — and never produces more than <paramref name="maxOutput"/> bytes, which is what the unit decompressed to.
    /// A flag byte whose back-reference lies outside what has been written so far means the rest is not an LZNT1
    /// stream at all, and stops there.
    /// </summary>
    public static byte[] Decompress(ReadOnlySpan<byte> input, int maxOutput)
    {
        var output = new byte[maxOutput];
        var written = 0;
        var at = 0;

        while (at + 2 <= input.Length && written < maxOutput)
        {
            // The chunk header is little-endian. The low 12 bits hold the stored size minus one,
            // and bit 15 marks a compressed chunk.
            var header = input[at] | input[at + 1] << 8;
            if (header == 0)
            {
                break;                                  // End of chunks.
            }

            var chunkData = (header & 0x0FFF) + 1;
            var compressed = (header & 0x8000) != 0;

            var start = at + 2;
            var end = Math.Min(start + chunkData, input.Length);
            // The next chunk is found from the declared size even when the input ends first, so a
            // cut-off chunk ends the loop.
            at = start + chunkData;

            var chunkStart = written;
            // Each chunk decompresses to at most 4096 bytes, and back-references never reach
            // before the chunk's start.
            var chunkLimit = Math.Min(maxOutput, chunkStart + ChunkOutput);     // At most this chunk's 4096 bytes.

            if (!compressed)
            {
                var copy = Math.Min(end - start, chunkLimit - written);
                input.Slice(start, copy).CopyTo(output.AsSpan(written));
                written += copy;
                continue;
            }

            var source = start;
            var truncated = false;

            while (source < end && written < chunkLimit && !truncated)
            {
                var flags = input[source++];

                for (var bit = 0; bit < 8 && source < end && written < chunkLimit; bit++)
                {
                    if ((flags & (1 << bit)) == 0)
                    {
                        output[written++] = input[source++];
                        continue;
                    }

                    // A back-reference: the split between the offset and the length is set by how much of this chunk
                    // has been decompressed so far.
                    if (source + 1 >= end)
                    {
                        truncated = true;
                        break;
                    }

                    var token = input[source] | input[source + 1] << 8;
                    source += 2;

                    var so = written - chunkStart;
                    var lengthMask = 0xFFF;
                    var offsetShift = 12;
                    // The offset field starts at 4 bits and gains one bit each time the position
                    // in the chunk passes a power of two above 16. For example, at position 100
                    // the length takes 9 bits and the offset takes 7.
                    for (var remaining = so - 1; remaining >= 0x10; remaining >>= 1)
                    {
                        lengthMask >>= 1;
                        offsetShift--;
                    }

                    // Lengths are stored minus 3 and distances minus 1, since no match is shorter
                    // than 3 bytes or closer than 1.
                    var length = (token & lengthMask) + 3;
                    var distance = (token >> offsetShift) + 1;
                    var from = written - distance;

                    if (from < chunkStart)
                    {
                        truncated = true;
                        break;
                    }

                    // Byte by byte, because the source and the destination overlap whenever distance < length,
                    // which is how LZNT1 writes a run of the previous byte.
                    for (var i = 0; i < length && written < chunkLimit; i++)
                    {
                        output[written++] = output[from + i];
                    }
                }
            }

            if (truncated)
            {
                break;
            }
        }

        // The result is shorter than maxOutput when the input ended early. ReadFile pads such a
        // result with zeroes.
        return written == maxOutput ? output : output[..written];
    }
}
