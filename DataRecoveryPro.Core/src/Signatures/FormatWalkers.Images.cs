/*
 * Measures image files of many formats from their first byte, each walker returning null when its
 * signature or opening structure does not match and otherwise stepping through the format's own
 * length fields and pointers. Every walker reads through the shared Cursor by offset and keeps
 * either a running position or the furthest byte reached. Most hand that offset to Ends, or to
 * BrokeAt when a structure fails after something valid was seen. Jpeg relies on ScanData to cross
 * entropy-coded data, and Jp2 and JpegXl share Boxes.
 */
using System.Buffers.Binary;
using System.Text;

namespace DataRecoveryPro.Core.Signatures;

/// <summary>The walkers of picture formats.</summary>
public static partial class FormatWalkers
{
    /// <summary>A JPEG: its marker segments, then the entropy-coded data up to the end-of-image marker.</summary>
    public static MeasuredFile? Jpeg(Cursor c)
    {
        // The data must open with the start-of-image marker FF D8.
        if (c.Byte(0) != 0xFF || c.Byte(1) != 0xD8)
            return null;
        long at = 2;
        var segments = 0;
        while (true)
        {
            // Every segment begins with FF; a miss before any length-bearing segment means the
            // data is not taken at all, while a later miss puts the break at this offset.
            if (c.Byte(at) != 0xFF)
                return segments > 0 ? BrokeAt(at) : null;
            // Fill bytes may stand before a marker.
            while (c.Byte(at + 1) == 0xFF)
                at++;
            var marker = c.Byte(at + 1);
            // A negative marker is treated as the read running out before the marker byte.
            if (marker < 0)
                return BrokeAt(at);
            // End-of-image: the file ends just past these two marker bytes.
            if (marker == 0xD9)
                return Ends(c, at + 2);
            // Restart markers and 0x01 carry no length field, so only their two marker bytes are
            // skipped.
            if (marker is 0x01 or (>= 0xD0 and <= 0xD7))
            {
                at += 2;
                continue;
            }
            // The big-endian length counts its own two bytes but not the marker, hence the advance
            // of 2 + length: a segment at 2 with length 16 moves at to 20. A length under 2 could
            // not cover itself.
            if (c.U16(at + 2, true) is not { } length || length < 2)
                return BrokeAt(at);
            segments++;
            at += 2 + length;
            // Only start-of-scan (0xDA) is followed by entropy-coded data; other segments go
            // straight on to the next marker.
            if (marker != 0xDA)
                continue;
            // The scan's coded data runs to the first marker that is not a stuffed zero or a restart.
            at = ScanData(c, at);
            // ScanData gives -1 when no ending marker appears before the data runs out, so the
            // break is placed at the end of the readable data.
            if (at < 0)
                return BrokeAt(c.Length);
        }
    }

    /// <summary>Where the entropy-coded data beginning at <paramref name="at"/> ends: the offset of the marker that follows it, or -1.</summary>
    private static long ScanData(Cursor c, long at)
    {
        // Entropy-coded data is searched in 256 KiB windows.
        const int Step = 256 * 1024;
        while (at < c.Length)
        {
            var data = c.Read(at, Step);
            // A window of under two bytes can hold no marker pair, so the scan counts as
            // unterminated.
            if (data.Length < 2)
                return -1;
            // FF 00 is a stuffed data byte, FF D0 to D7 a restart and FF FF fill, so all three
            // stay inside the scan; any other FF pair ends it.
            for (var i = 0; i + 1 < data.Length; i++)
            {
                if (data[i] != 0xFF)
                    continue;
                var next = data[i + 1];
                if (next == 0x00 || next is >= 0xD0 and <= 0xD7 || next == 0xFF)
                    continue;
                return at + i;
            }
            // Advancing by one less than the window overlaps one byte, so an FF in a window's last
            // position is checked with its follower next time: a full window from 0 makes the next
            // read start at 262143.
            at += data.Length - 1;
        }
        return -1;
    }

    /// <summary>A PNG: its chunks, each with a valid type, up to IEND.</summary>
    public static MeasuredFile? Png(Cursor c)
    {
        // The eight-byte signature must match exactly.
        if (!c.Is(0, [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A]))
            return null;
        long at = 8;
        var chunks = 0;
        while (true)
        {
            // Each chunk is a four-byte big-endian length, four type bytes, the data and a
            // four-byte CRC; if the very first length is unreadable the break is put at 0.
            if (c.U32(at, true) is not { } length || length > int.MaxValue)
                return BrokeAt(chunks > 0 ? at : 0);
            var type = c.Read(at + 4, 4);
            // Type bytes must all be ASCII letters and the first chunk must be IHDR; failing on
            // the first chunk yields null, failing later a break.
            if (!IsChunkType(type) || chunks == 0 && !type.AsSpan().SequenceEqual("IHDR"u8))
                return chunks > 0 ? BrokeAt(at) : null;
            chunks++;
            // 12 covers length, type and CRC: an IHDR of length 13 at offset 8 moves at to 33.
            at += 12 + length;
            if (type.AsSpan().SequenceEqual("IEND"u8))
                return Ends(c, at);
        }

        // Checks only that the four type bytes are letters, upper or lower case.
        static bool IsChunkType(byte[] t) => t.Length == 4 && t.All(b => b is >= (byte)'A' and <= (byte)'Z' or >= (byte)'a' and <= (byte)'z');
    }

    /// <summary>A GIF: header, colour table, then extension and image blocks up to the trailer.</summary>
    public static MeasuredFile? Gif(Cursor c)
    {
        // Only the first four bytes are checked, so both GIF versions pass.
        if (!c.Is(0, "GIF8"u8))
            return null;
        var flags = c.Byte(10);
        if (flags < 0)
            return null;
        // Header and screen descriptor take 13 bytes; with bit 7 set a global colour table of 3 ×
        // 2^(n+1) bytes follows, n being the low three bits. Flags 0xF7 give 768 bytes, so at
        // starts at 781.
        long at = 13 + ((flags & 0x80) != 0 ? 3 * (1 << ((flags & 7) + 1)) : 0);
        while (true)
        {
            switch (c.Byte(at))
            {
                case 0x3B:
                    return Ends(c, at + 1);
                // Extension introducer: it and its label byte are skipped, then its sub-blocks.
                case 0x21:
                    at = SubBlocks(c, at + 2);
                    break;
                // Image descriptor: ten bytes with its packed field at offset 9, an optional local
                // colour table sized like the global one, then one code-size byte before the
                // sub-blocks.
                case 0x2C:
                    var local = c.Byte(at + 9);
                    if (local < 0)
                        return BrokeAt(at);
                    at += 10 + ((local & 0x80) != 0 ? 3 * (1 << ((local & 7) + 1)) : 0);
                    at = SubBlocks(c, at + 1);
                    break;
                default:
                    return BrokeAt(at);
            }
            // SubBlocks returns -1 on running out of data, so the break goes to the data's end.
            if (at < 0)
                return BrokeAt(c.Length);
        }

        // Each sub-block is a size byte then that many bytes; a zero size terminates, and the
        // offset returned is just past it.
        static long SubBlocks(Cursor c, long at)
        {
            while (true)
            {
                var size = c.Byte(at);
                if (size < 0)
                    return -1;
                at += 1 + size;
                if (size == 0)
                    return at;
            }
        }
    }

    /// <summary>A bitmap: the length its file header declares.</summary>
    public static MeasuredFile? Bmp(Cursor c)
    {
        // The file size at 2 must be at least 26 and the pixel-data offset at 10 must fall inside
        // it; the length is then taken straight from that size.
        if (!c.Is(0, "BM"u8) || c.U32(2) is not { } size || c.U32(10) is not { } pixels || size < 26 || pixels >= size)
            return null;
        return Ends(c, size);
    }

    /// <summary>
    /// A TIFF or a camera RAW built on it: every image file directory, and the furthest byte any
    /// of their fields, strips, tiles or embedded previews reach.
    /// </summary>
    public static MeasuredFile? Tiff(Cursor c)
    {
        var order = c.Read(0, 2);
        // II selects little-endian and MM big-endian, and big then sets the byte order of every
        // later read.
        if (order.Length < 2 || !(order[0] == 'I' && order[1] == 'I' || order[0] == 'M' && order[1] == 'M'))
            return null;
        var big = order[0] == 'M';
        // The first directory offset, stored at 4, must not reach back into the eight-byte header.
        if (c.U32(4, big) is not { } first || first < 8)
            return null;
        long end = 8;
        var seen = new HashSet<long>();
        var pending = new Stack<long>();
        pending.Push(first);
        var directories = 0;
        // Directories are visited depth-first from a stack; seen stops loops between directories
        // pointing at each other, and the 512 cap bounds the work.
        while (pending.Count > 0 && seen.Count < 512)
        {
            var ifd = pending.Pop();
            if (ifd < 8 || !seen.Add(ifd))
                continue;
            // A directory is a two-byte entry count, 12-byte entries, then the next directory's
            // offset; counts of 0 or over 4096 are skipped.
            if (c.U16(ifd, big) is not { } count || count == 0 || count > 4096)
                continue;
            directories++;
            // Ten entries at offset 8 make the directory itself reach 8 + 2 + 120 + 4 = 134.
            end = Math.Max(end, ifd + 2 + 12L * count + 4);
            var strips = new List<long>();
            var stripSizes = new List<long>();
            long? jpegAt = null, jpegLength = null;
            var entries = c.Read(ifd + 2, 12 * count);
            for (var k = 0; k + 12 <= entries.Length; k += 12)
            {
                var e = entries.AsSpan(k, 12);
                var tag = big ? BinaryPrimitives.ReadUInt16BigEndian(e) : BinaryPrimitives.ReadUInt16LittleEndian(e);
                var type = big ? BinaryPrimitives.ReadUInt16BigEndian(e[2..]) : BinaryPrimitives.ReadUInt16LittleEndian(e[2..]);
                var n = big ? BinaryPrimitives.ReadUInt32BigEndian(e[4..]) : BinaryPrimitives.ReadUInt32LittleEndian(e[4..]);
                var value = big ? BinaryPrimitives.ReadUInt32BigEndian(e[8..]) : BinaryPrimitives.ReadUInt32LittleEndian(e[8..]);
                // Byte size of one value of the field type; unknown types give 0 and the entry is
                // skipped.
                var unit = type switch { 1 or 2 or 6 or 7 => 1, 3 or 8 => 2, 4 or 9 or 11 or 13 => 4, 5 or 10 or 12 => 8, _ => 0 };
                if (unit == 0)
                    continue;
                var bytes = unit * n;
                // Values over four bytes are stored elsewhere and value is then their offset, so
                // their end counts too; smaller values sit inline.
                if (bytes > 4)
                    end = Math.Max(end, value + bytes);
                IReadOnlyList<long> Values()
                {
                    if (n == 0 || n > 1 << 20)
                        return [];
                    if (bytes <= 4)
                        return unit == 2 && n == 2
                            ? [big ? value >> 16 : value & 0xFFFF, big ? value & 0xFFFF : value >> 16]
                            : [unit == 2 ? (big ? value >> 16 : value & 0xFFFF) : value];
                    var raw = c.Read(value, (int)Math.Min(bytes, 4 << 20));
                    var list = new List<long>();
                    for (var i = 0; i + unit <= raw.Length && list.Count < n; i += unit)
                        list.Add(unit == 2 ? (big ? BinaryPrimitives.ReadUInt16BigEndian(raw.AsSpan(i)) : BinaryPrimitives.ReadUInt16LittleEndian(raw.AsSpan(i)))
                            : (big ? BinaryPrimitives.ReadUInt32BigEndian(raw.AsSpan(i)) : BinaryPrimitives.ReadUInt32LittleEndian(raw.AsSpan(i))));
                    return list;
                }
                // Strip and tile offsets pair by index with their byte counts, 0x0201 and 0x0202
                // give an embedded JPEG's offset and length, and the last group points at further
                // directories, which are queued.
                switch (tag)
                {
                    case 0x0111 or 0x0144: strips.AddRange(Values()); break;
                    case 0x0117 or 0x0145: stripSizes.AddRange(Values()); break;
                    case 0x0201: jpegAt = value; break;
                    case 0x0202: jpegLength = value; break;
                    case 0x014A or 0x8769 or 0x8825 or 0xA005:
                        foreach (var sub in Values())
                            pending.Push(sub);
                        break;
                }
            }
            // Only index pairs with both offset and size count: offset 5000 with size 1200 lifts
            // end to at least 6200.
            for (var i = 0; i < Math.Min(strips.Count, stripSizes.Count); i++)
                end = Math.Max(end, strips[i] + stripSizes[i]);
            if (jpegAt is { } j && jpegLength is { } jl)
                end = Math.Max(end, j + jl);
            if (c.U32(ifd + 2 + 12L * count, big) is { } next && next != 0)
                pending.Push(next);
        }
        return directories == 0 ? null : Ends(c, end);
    }

    /// <summary>An icon: the furthest image its directory points at.</summary>
    public static MeasuredFile? Ico(Cursor c)
    {
        // Reserved zero, type 1 or 2 and 1 to 256 entries; the 16-byte entries follow a 6-byte
        // header.
        if (c.U16(0) != 0 || c.U16(2) is not (1 or 2) || c.U16(4) is not { } count || count is 0 or > 256)
            return null;
        long end = 6 + 16L * count;
        for (var i = 0; i < count; i++)
        {
            // One entry with zero size or an offset inside the directory rejects the whole file.
            if (c.U32(6 + 16L * i + 8) is not { } size || c.U32(6 + 16L * i + 12) is not { } offset || size == 0 || offset < 6 + 16L * count)
                return null;
            // Entries at 1000 with 500 bytes and at 2000 with 300 bytes give end 2300.
            end = Math.Max(end, (long)offset + size);
        }
        return Ends(c, end);
    }

    /// <summary>A Photoshop document: its five sections, the last sized from its compression.</summary>
    public static MeasuredFile? Psd(Cursor c)
    {
        if (!c.Is(0, "8BPS"u8) || c.U16(4, true) is not { } version || version is not (1 or 2))
            return null;
        // Version 2 widens the layer section length to eight bytes and the RLE row counts to four.
        var psb = version == 2;
        if (c.U16(12, true) is not { } channels || c.U32(14, true) is not { } height || c.U32(18, true) is not { } width
            || c.U16(22, true) is not { } depth || channels is 0 or > 56)
            return null;
        // Colour mode, image resources and layer sections each begin with their own length and are
        // skipped in turn.
        long at = 26;
        if (c.U32(at, true) is not { } colour) return null;
        at += 4 + colour;
        if (c.U32(at, true) is not { } resources) return BrokeAt(at);
        at += 4 + resources;
        if (psb)
        {
            if (c.U64(at, true) is not { } layers) return BrokeAt(at);
            at += 8 + (long)layers;
        }
        else
        {
            if (c.U32(at, true) is not { } layers) return BrokeAt(at);
            at += 4 + layers;
        }
        if (c.U16(at, true) is not { } compression) return BrokeAt(at);
        at += 2;
        // Image data holds one row per channel per line of height.
        var rows = (long)height * channels;
        switch (compression)
        {
            case 0:
                // Raw data: height 100, width 200, three channels at depth 8 give 300 rows of 200
                // bytes, 60000 bytes after the compression field.
                return Ends(c, at + rows * ((width * depth + 7) / 8));
            // RLE: a table of compressed byte counts, one per row, precedes the data, and the file
            // ends after the table plus their sum.
            case 1:
                var unit = psb ? 4 : 2;
                var table = c.Read(at, (int)Math.Min(rows * unit, int.MaxValue));
                if (table.Length < rows * unit)
                    return BrokeAt(at);
                long data = 0;
                for (var i = 0; i < table.Length; i += unit)
                    data += psb ? BinaryPrimitives.ReadUInt32BigEndian(table.AsSpan(i)) : BinaryPrimitives.ReadUInt16BigEndian(table.AsSpan(i));
                return Ends(c, at + rows * unit + data);
            default:
                // Zip-compressed image data carries no length of its own.
                return BrokeAt(at);
        }
    }

    /// <summary>A Fujifilm RAW: the furthest of its embedded preview, metadata and sensor data.</summary>
    public static MeasuredFile? Raf(Cursor c)
    {
        if (!c.Is(0, "FUJIFILMCCD-RAW"u8))
            return null;
        long end = 0;
        // Three offset and length pairs: the JPEG preview, the metadata and the CFA data.
        for (var k = 0; k < 3; k++)
        {
            // Offsets sit at 84, 92 and 100 with lengths four bytes after each; zero pairs are
            // ignored, unreadable ones reject the file.
            if (c.U32(84 + 8L * k, true) is not { } offset || c.U32(88 + 8L * k, true) is not { } length)
                return null;
            if (offset > 0 && length > 0)
                end = Math.Max(end, (long)offset + length);
        }
        // An end within the first 160 bytes is not taken.
        return end <= 160 ? null : Ends(c, end);
    }

    /// <summary>A Minolta RAW: its MRM block, then the sensor data its PRD block sizes.</summary>
    public static MeasuredFile? Mrw(Cursor c)
    {
        if (!c.Is(0, [0x00, 0x4D, 0x52, 0x4D]) || c.U32(4, true) is not { } header || header < 8)
            return null;
        long at = 8;
        long? data = null;
        while (at < 8 + header)
        {
            var tag = c.Read(at, 4);
            if (tag.Length < 4 || c.U32(at + 4, true) is not { } size)
                return null;
            // PRD body fields size the sensor data: 1000 rows × 1500 columns at 12 bits give
            // 2,250,000 bytes; a zero or unreadable depth leaves data unset.
            if (tag.AsSpan().SequenceEqual("\0PRD"u8) && c.U16(at + 8 + 8, true) is { } rows && c.U16(at + 8 + 10, true) is { } columns
                && c.Byte(at + 8 + 17) is var bits and > 0)
                data = (long)rows * columns * bits / 8;
            at += 8 + size;
        }
        // Sensor data follows the block list directly; without a PRD block the file is not taken.
        return data is { } d ? Ends(c, 8 + header + d) : null;
    }

    /// <summary>A JPEG 2000 file: its boxes, up to the end of the contiguous codestream.</summary>
    public static MeasuredFile? Jp2(Cursor c) => Boxes(c, "jP  "u8, "jp2c"u8, null);

    /// <summary>A JPEG XL container: its boxes, up to the last codestream box.</summary>
    public static MeasuredFile? JpegXl(Cursor c) => Boxes(c, "JXL "u8, "jxlc"u8, "jxlp"u8);

    /// <summary>
    /// ISO-style boxes from the start, the first of type <paramref name="first"/>; the file ends
    /// after the box that carries the codestream, or where the boxes stop.
    /// </summary>
    private static MeasuredFile? Boxes(Cursor c, ReadOnlySpan<byte> first, ReadOnlySpan<byte> stream, ReadOnlySpan<byte> part)
    {
        if (!c.Is(4, first))
            return null;
        long at = 0;
        var streamEnd = -1L;
        while (true)
        {
            if (c.U32(at, true) is not { } small)
                break;
            var type = c.Read(at + 4, 4);
            if (!IsFourCc(type))
                break;
            long size = small;
            // Size 1 means a 64-bit size follows the type, size 0 that the box runs to the end of
            // the data.
            if (small == 1)
            {
                if (c.U64(at + 8, true) is not { } large || large < 16) break;
                size = (long)large;
            }
            else if (small == 0)
            {
                // A box open to the end is accepted only as the codestream or a codestream part,
                // measured as all readable data.
                return type.AsSpan().SequenceEqual(stream) || type.AsSpan().SequenceEqual(part)
                    ? new MeasuredFile(c.Length, false) : BrokeAt(at);
            }
            else if (small < 8)
            {
                break;
            }
            at += size;
            if (type.AsSpan().SequenceEqual(stream) || !part.IsEmpty && type.AsSpan().SequenceEqual(part))
                streamEnd = at;
        }
        // Boxes after the codestream count while within the data: a codestream ending at 5000
        // followed by boxes reaching 5200 gives 5200, while a walk claiming past the data is cut
        // at its length.
        return streamEnd > 0 ? Ends(c, Math.Max(streamEnd, Math.Min(at, c.Length))) : BrokeAt(at);
    }
}
