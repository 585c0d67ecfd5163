using System.Runtime.CompilerServices;
using System.Buffers.Binary;
using System.IO.Compression;
using DataRecoveryPro.Core.Diagnostics;
using DataRecoveryPro.Core.Devices;
using DataRecoveryPro.Core.Scanning;

namespace DataRecoveryPro.Core.FileSystems;

/// <summary>
/// Reads data which APFS has compressed but whose size still reads as zero.
/// </summary>
/// <remarks>
/// <para>
/// A compressed file keeps an empty data stream. The header in the <c>com.apple.decmpfs</c>
/// extended attribute records the compression type and the size the content unpacks to.
/// </para>
/// <para>
/// Two ways of holding the content: a small file is stored in the attribute itself, after the
/// 16-byte header; a larger one is stored in its resource fork as a block table followed by
/// compressed blocks of up to sixty-four kilobytes of content each.
/// </para>
/// </remarks>
public static class Decmpfs
{
    /// <summary>The extended attribute that carries the header and, for the small kind, the data.</summary>
    public const string AttributeName = "com.apple.decmpfs";

    private const uint Magic = 0x636D7066;   // “cmpf”
    private const int BlockSize = 64 * 1024;

    /// <summary>The most content that is unpacked from an attribute.</summary>
    private const int MaxInlineDecoded = 16 * 1024 * 1024;

    /// <summary>Reads the header out of a decmpfs attribute: the compression type and the size the content unpacks to.</summary>
    public static (int Type, long LogicalSize, byte[] Payload)? ParseHeader(byte[] attribute)
    {
        if (attribute.Length < 16 || BinaryPrimitives.ReadUInt32LittleEndian(attribute) != Magic)
            return null;
        int type = (int)BinaryPrimitives.ReadUInt32LittleEndian(attribute.AsSpan(4));
        long size = (long)BinaryPrimitives.ReadUInt64LittleEndian(attribute.AsSpan(8));
        // A size whose top bit is set turns negative as a long and is rejected.
        if (size < 0) return null;
        return (type, size, attribute[16..]);
    }

    /// <summary>Whether a compression type is a kind this code understands.</summary>
    public static bool IsSupported(int type) => type is 1 or 3 or 4 or 7 or 8 or 9 or 11 or 12;

    /// <summary>Whether the content lives in the resource fork rather than in the attribute.</summary>
    public static bool UsesResourceFork(int type) => type is 4 or 8 or 10 or 12 or 14;

    /// <summary>Words for a type, to tell the user how a file was stored.</summary>
    public static string Describe(int type) => type switch
    {
        1 or 9 => "stored uncompressed in an attribute",
        3      => "zlib-compressed in an attribute",
        4      => "zlib-compressed in the resource fork",
        7      => "LZVN-compressed in an attribute",
        8      => "LZVN-compressed in the resource fork",
        11     => "LZFSE-compressed in an attribute",
        12     => "LZFSE-compressed in the resource fork",
        _      => $"compressed with type {type}"
    };

    /// <summary>
    /// Yields a compressed file's content in pieces of at most <paramref name="chunkSize"/> bytes,
    /// up to the file's size.
    /// </summary>
    public static IEnumerable<byte[]> Decode(ISectorReader reader, RecoverableFile file, int chunkSize)
    {
        var info = file.Compression!;
        long remaining = file.SizeInBytes;
        if (remaining <= 0) yield break;

        // Inline content becomes a single block, so both storage kinds go through the same
        // chunking loop.
        var blocks = UsesResourceFork(info.Type)
            ? ResourceForkBlocks(new ForkReader(reader, file.Extents, info.SourceLength), info.Type, remaining)
            : new[] { DecodeInline(info.Type, info.Payload, remaining) };

        foreach (var block in blocks)
        {
            int at = 0;
            while (at < block.Length && remaining > 0)
            {
                // Each piece is capped by the chunk size, the rest of the block and the rest of
                // the file. For example, a 65,536-byte block read in 40,000-byte chunks gives
                // 40,000 and then 25,536.
                int take = (int)Math.Min(Math.Min(chunkSize, block.Length - at), remaining);
                yield return block.AsSpan(at, take).ToArray();
                remaining -= take;
                // Advances by the whole chunk size, not by take; when take is smaller it is the
                // last piece of the block, so the loop ends either way.
                at += chunkSize;
            }
            // Once the file's size is reached, no further block is decoded, since the blocks are
            // produced lazily.
            if (remaining <= 0) break;
        }
    }

    /// <summary>
    /// Unpacks content stored in the attribute after the 16-byte header. An unknown type or
    /// data that cannot be decoded gives an empty result.
    /// </summary>
    internal static byte[] DecodeInline(int type, byte[] payload, long size)
    {
        // This caps the allocation for inline content; a larger declared size is cut to 16 MiB
        // here.
        size = Math.Min(size, MaxInlineDecoded);
        try
        {
            return type switch
            {
                1 or 9 => payload.Length >= size ? payload[..(int)size] : payload,
                3      => Zlib(payload, (int)size),
                7      => LzvnBlock(payload, (int)size),
                11     => Lzfse(payload, (int)size),
                _      => Array.Empty<byte>()
            };
        }
        catch (InvalidDataException ex)
        {
            AuditLog.Debug("scan", $"Compressed attribute could not be decoded: {ex.Message}");
            return Array.Empty<byte>();
        }
    }

    // ------------------------------------------------------------------
    // Resource-fork storage
    // ------------------------------------------------------------------
    private static IEnumerable<byte[]> ResourceForkBlocks(ForkReader fork, int type, long size)
    {
        // The block table and the compressed blocks are both read from the fork,
        // through the file's own extent list.
        var entries = new List<(long Offset, int Length)>();

        if (type == 4)
        {
            // A big-endian data offset, then a little-endian block count and a table of
            // little-endian offset/length pairs.
            byte[] head = fork.Read(0, 16);
            if (head.Length < 16) yield break;
            // The table's position is the big-endian value plus four. The count is read at that
            // position, and the pairs follow it.
            long tableStart = BinaryPrimitives.ReadUInt32BigEndian(head) + 4;
            byte[] countBytes = fork.Read(tableStart, 4);
            if (countBytes.Length < 4) yield break;
            uint count = BinaryPrimitives.ReadUInt32LittleEndian(countBytes);
            // A real table holds about one entry per 64 KiB of content. For example, a
            // 200,000-byte file allows at most 3 + 2 = 5 entries, so a larger count is rejected
            // before anything is allocated.
            if (count > size / BlockSize + 2) yield break;
            // This bounds count * 8 below int.MaxValue whatever the file size says.
            if (count > 0x80_0000) yield break;
            byte[] table = fork.Read(tableStart + 4, (int)count * 8);
            for (int i = 0; i + 8 <= table.Length; i += 8)
            {
                // Block offsets are relative to the table's start, not to the fork's start.
                long offset = tableStart + BinaryPrimitives.ReadUInt32LittleEndian(table.AsSpan(i));
                int length = (int)BinaryPrimitives.ReadUInt32LittleEndian(table.AsSpan(i + 4));
                entries.Add((offset, length));
            }
        }
        else
        {
            // A table of little-endian block offsets; its first entry is the table's own size
            // in bytes, and each block runs to the next offset.
            byte[] first = fork.Read(0, 4);
            if (first.Length < 4) yield break;
            uint tableBytes = BinaryPrimitives.ReadUInt32LittleEndian(first);
            // The first offset is also the table's length, so it must cover at least two whole
            // four-byte entries.
            if (tableBytes < 8 || tableBytes % 4 != 0) yield break;
            if (tableBytes > 0x400_0000) yield break;  // ~ 67 million entries — far beyond any real file
            byte[] table = fork.Read(0, (int)tableBytes);
            int entriesCount = (int)tableBytes / 4;
            // Each entry pairs offset i with offset i + 1, so n offsets describe n - 1 blocks. The
            // second condition stops early if the fork ran short of the table.
            for (int i = 0; i + 1 < entriesCount && (i + 1) * 4 + 4 <= table.Length; i++)
            {
                uint start = BinaryPrimitives.ReadUInt32LittleEndian(table.AsSpan(i * 4));
                uint end   = BinaryPrimitives.ReadUInt32LittleEndian(table.AsSpan((i + 1) * 4));
                // Offsets must rise; a falling one ends the whole file.
                if (end < start) yield break;
                entries.Add((start, (int)(end - start)));
            }
        }

        long remaining = size;
        foreach (var (offset, compressedLength) in entries)
        {
            if (remaining <= 0) break;
            // Every block unpacks to 64 KiB except the last, which holds what remains of the size.
            int expected = (int)Math.Min(BlockSize, remaining);
            // An entry no larger than a full block plus a little overhead is accepted; anything
            // else ends the file instead of being read.
            if (compressedLength <= 0 || compressedLength > BlockSize + 1024) break;
            byte[] compressed = fork.Read(offset, compressedLength);
            if (compressed.Length < compressedLength) break;
            byte[] block;
            try
            {
                block = type switch
                {
                    4 => Zlib(compressed, expected),
                    8 => LzvnBlock(compressed, expected),
                    _ => Lzfse(compressed, expected)   // LZFSE in the resource fork
                };
            }
            catch (InvalidDataException ex)
            {
                AuditLog.Debug("scan", $"Compressed block at {offset:N0} could not be decoded: {ex.Message}");
                break;
            }
            // An empty block ends the stream, so that a failed decode cannot spin on later
            // entries.
            if (block.Length == 0) break;
            yield return block;
            remaining -= block.Length;
            // A block that unpacks to less than expected ends the content, even if the table has
            // more entries.
            if (block.Length < expected) break;   // a short block is the last one
        }
    }

    /// <summary>
    /// A zlib block; one whose first byte has the low nibble 0x0F holds its content
    /// uncompressed after that byte.
    /// </summary>
    private static byte[] Zlib(byte[] data, int expected)
    {
        if (data.Length == 0) return Array.Empty<byte>();
        // Only the low nibble is tested, so any first byte ending in 0xF counts as the stored-raw
        // marker.
        if ((data[0] & 0x0F) == 0x0F)
            // Stored uncompressed after the marker byte.
            return data[1..Math.Min(data.Length, expected + 1)];

        using var input = new MemoryStream(data, writable: false);
        using var inflate = new ZLibStream(input, CompressionMode.Decompress);
        using var output = new MemoryStream(Math.Min(expected, BlockSize));
        var buffer = new byte[Math.Min(expected, BlockSize)];
        while (output.Length < expected)
        {
            // Never asks for more than is still expected, so the output stops at the expected size
            // even if the stream holds more.
            int read = inflate.Read(buffer, 0, (int)Math.Min(buffer.Length, expected - output.Length));
            // A stream that ends early gives a short result rather than an error.
            if (read <= 0) break;
            output.Write(buffer, 0, read);
        }
        return output.ToArray();
    }

    /// <summary>
    /// An LZVN block inside decmpfs. A first byte of <c>0x06</c> marks a block whose content
    /// is stored uncompressed after that byte.
    /// </summary>
    private static byte[] LzvnBlock(byte[] data, int expected)
    {
        if (data.Length == 0) return Array.Empty<byte>();
        if (data[0] == 0x06)
            // Stored uncompressed after the marker byte.
            return data[1..Math.Min(data.Length, expected + 1)];

        var output = new byte[expected];
        int produced = Lzvn.Decode(data, output);
        // A shorter result tells the caller that the data ran out before the expected size.
        return produced == expected ? output : output[..produced];
    }

    /// <summary>
    /// An LZFSE block inside decmpfs. Raw blocks (<c>bvx-</c>) and LZVN blocks (<c>bvxn</c>)
    /// are handled; entropy-coded blocks (<c>bvx1</c>/<c>bvx2</c>) are not, and the output
    /// ends where one is met. A first byte of <c>0xFF</c> marks content stored uncompressed.
    /// </summary>
    private static byte[] Lzfse(byte[] data, int expected)
    {
        if (data.Length == 0) return Array.Empty<byte>();
        if (data[0] == 0xFF)
            // Stored uncompressed after the marker byte.
            return data[1..Math.Min(data.Length, expected + 1)];

        var output = new MemoryStream(expected);
        int at = 0;
        while (at + 4 <= data.Length && output.Length < expected)
        {
            uint magic = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(at));
            switch (magic)
            {
                case 0x24787662: return output.ToArray();                         // bvx$ end of stream
                case 0x2d787662:                                                  // bvx- stored raw
                    if (at + 8 > data.Length) return output.ToArray();
                    int rawLength = (int)BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(at + 4));
                    // The length is checked against the bytes left after the eight-byte header, so
                    // that Write cannot read past the array.
                    if (rawLength < 0 || rawLength > data.Length - at - 8)
                        throw new InvalidDataException("LZFSE: raw block runs past the end.");
                    output.Write(data, at + 8, rawLength);
                    at += 8 + rawLength;
                    break;
                case 0x6e787662:                                                  // bvxn LZVN-packed
                {
                    if (at + 12 > data.Length) return output.ToArray();
                    int decodedSize  = (int)BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(at + 4));
                    int payloadBytes = (int)BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(at + 8));
                    if (decodedSize < 0 || payloadBytes < 0 || payloadBytes > data.Length - at - 12)
                        throw new InvalidDataException("LZFSE: LZVN block runs past the end.");
                    // Each LZVN block is capped at what the output still needs, so the total never
                    // passes the expected size.
                    var block = new byte[Math.Min(decodedSize, expected - (int)output.Length)];
                    int produced = Lzvn.Decode(data.AsSpan(at + 12, payloadBytes), block);
                    output.Write(block, 0, produced);
                    at += 12 + payloadBytes;
                    // A block that decodes short is treated as the end, and whatever has been
                    // gathered is returned.
                    if (produced < decodedSize) return output.ToArray();
                    break;
                }
                case 0x31787662 or 0x32787662:                                    // bvx1 / bvx2 entropy-coded
                    AuditLog.Debug("scan", "LZFSE entropy-coded block met; it is not decoded by this version.");
                    return output.ToArray();
                default:
                    throw new InvalidDataException($"LZFSE: unknown block magic 0x{magic:X8}.");
            }
        }
        return output.ToArray();
    }

    // ------------------------------------------------------------------
    // Reading the resource fork's own bytes, crossing its extents
    // ------------------------------------------------------------------
    private sealed class ForkReader(ISectorReader reader,
                                    IReadOnlyList<DataExtent> extents,
                                    long length)
    {
        /// <summary>Reads up to <paramref name="count"/> bytes of the fork, zero-filling a hole.</summary>
        public byte[] Read(long position, int count)
        {
            // A read at or past the fork's length, or of nothing, returns empty. Callers treat a
            // short result as the end.
            if (position < 0 || count <= 0 || position >= length) return Array.Empty<byte>();
            count = (int)Math.Min(count, length - position);

            var result = new byte[count];
            int filled = 0;
            long cursor = 0;
            foreach (var extent in extents)
            {
                if (filled >= count) break;
                // The cursor tracks the fork offset at which each extent starts, so extents are
                // taken in list order as consecutive pieces of the fork.
                long extentEnd = cursor + extent.Length;
                long want = position + filled;
                if (want < extentEnd)
                {
                    int take = (int)Math.Min(count - filled, extentEnd - want);
                    // A hole is left as the zeros of the new array, yet still counts as filled.
                    if (!extent.IsHole)
                    {
                        byte[] got = reader.Read(extent.Offset + (want - cursor), take);
                        if (got.Length < take)
                        {
                            Array.Copy(got, 0, result, filled, got.Length);
                            // A short device read ends the result at the last byte actually read,
                            // so later extents are not stitched on after a gap.
                            return result[..(filled + got.Length)];
                        }
                        Array.Copy(got, 0, result, filled, take);
                    }
                    filled += take;
                }
                cursor = extentEnd;
            }
            return filled == count ? result : result[..filled];
        }
    }
}
