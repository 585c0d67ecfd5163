using System.Buffers.Binary;
using System.Text;

namespace DataRecoveryPro.Core.Signatures;

/// <summary>The walkers of archives, containers, databases and programs.</summary>
public static partial class FormatWalkers
{
    /// <summary>
    /// A ZIP (and every format built on it): the end of central directory record whose
    /// directory begins where the entries end, and the comment after it.
    /// </summary>
    public static MeasuredFile? Zip(Cursor c)
    {
        if (!c.Is(0, [0x50, 0x4B, 0x03, 0x04]))
            return null;
        for (var at = c.Find([0x50, 0x4B, 0x05, 0x06], 30); at >= 0; at = c.Find([0x50, 0x4B, 0x05, 0x06], at + 1))
        {
            var record = c.Read(at, 22);
            if (record.Length < 22)
                break;
            var size = BinaryPrimitives.ReadUInt32LittleEndian(record.AsSpan(12));
            var offset = BinaryPrimitives.ReadUInt32LittleEndian(record.AsSpan(16));
            var comment = BinaryPrimitives.ReadUInt16LittleEndian(record.AsSpan(20));
            // A ZIP64 archive keeps its own locator and record before this one.
            if (offset == uint.MaxValue || size == uint.MaxValue)
            {
                if (c.Is(at - 20, [0x50, 0x4B, 0x06, 0x07]))
                    return Ends(c, at + 22 + comment);
                continue;
            }
            if ((long)offset + size == at && c.Is(offset, [0x50, 0x4B, 0x01, 0x02]) || size == 0 && offset == at)
                return Ends(c, at + 22 + comment);
        }
        // No directory: the local entries are walked as far as they hold together.
        long entry = 0;
        while (c.Is(entry, [0x50, 0x4B, 0x03, 0x04]) && c.U32(entry + 18) is { } packed && c.U16(entry + 26) is { } name
            && c.U16(entry + 28) is { } extra && c.U16(entry + 6) is { } flags && (flags & 8) == 0)
            entry += 30 + name + extra + packed;
        return BrokeAt(entry);
    }

    /// <summary>A PDF: up to the last %%EOF of its revisions, each incremental update included.</summary>
    public static MeasuredFile? Pdf(Cursor c)
    {
        if (!c.Is(0, "%PDF-"u8))
            return null;
        long end = -1;
        for (var at = c.Find("%%EOF"u8, 5); at >= 0; at = c.Find("%%EOF"u8, at + 5))
        {
            end = at + 5;
            var after = c.Read(end, 2);
            if (after.Length > 0 && after[0] == '\r') end++;
            if (after.Length > 0 && after[0] == '\n' || after.Length > 1 && after[0] == '\r' && after[1] == '\n') end++;
            // An incremental update goes on with another object or cross-reference section.
            var next = c.Read(end, 32);
            var skip = 0;
            while (skip < next.Length && next[skip] is (byte)' ' or (byte)'\r' or (byte)'\n' or (byte)'\t' or 0)
                skip++;
            var rest = next.AsSpan(skip);
            if (rest.IsEmpty || !(rest[0] is >= (byte)'0' and <= (byte)'9' || rest.StartsWith("xref"u8) || rest.StartsWith("%"u8) && !rest.StartsWith("%PDF"u8)))
                return Ends(c, end);
        }
        return end > 0 ? Ends(c, end) : BrokeAt(c.Length);
    }

    /// <summary>A RAR archive, version 4 or 5: its blocks, up to the end-of-archive block.</summary>
    public static MeasuredFile? Rar(Cursor c)
    {
        if (c.Is(0, "Rar!\x1A\x07\x01\x00"u8))
            return Rar5(c);
        if (!c.Is(0, "Rar!\x1A\x07\x00"u8))
            return null;
        long at = 7;
        while (true)
        {
            var h = c.Read(at, 11);
            if (h.Length < 7)
                return BrokeAt(at);
            var type = h[2];
            var flags = BinaryPrimitives.ReadUInt16LittleEndian(h.AsSpan(3));
            var size = BinaryPrimitives.ReadUInt16LittleEndian(h.AsSpan(5));
            if (type is < 0x72 or > 0x7B || size < 7)
                return BrokeAt(at);
            long added = (flags & 0x8000) != 0 && h.Length >= 11 ? BinaryPrimitives.ReadUInt32LittleEndian(h.AsSpan(7)) : 0;
            at += size + added;
            if (type == 0x7B)
                return Ends(c, at);
        }
    }

    private static MeasuredFile? Rar5(Cursor c)
    {
        long at = 8;
        while (true)
        {
            var h = c.Read(at, 48);
            if (h.Length < 7)
                return BrokeAt(at);
            var p = 4;
            if (ReadVint(h, ref p) is not { } headerSize || headerSize is 0 or > 2 << 20)
                return BrokeAt(at);
            var body = p;
            if (ReadVint(h, ref p) is not { } type || ReadVint(h, ref p) is not { } flags || type is 0 or > 5)
                return BrokeAt(at);
            if ((flags & 1) != 0 && ReadVint(h, ref p) is null)
                return BrokeAt(at);
            long data = 0;
            if ((flags & 2) != 0)
            {
                if (ReadVint(h, ref p) is not { } d)
                    return BrokeAt(at);
                data = (long)d;
            }
            at += body + (long)headerSize + data;
            if (type == 5)
                return Ends(c, at);
        }

        static ulong? ReadVint(byte[] b, ref int p)
        {
            ulong value = 0;
            for (var shift = 0; shift < 64 && p < b.Length; shift += 7)
            {
                var x = b[p++];
                value |= (ulong)(x & 0x7F) << shift;
                if ((x & 0x80) == 0)
                    return value;
            }
            return null;
        }
    }

    /// <summary>A 7-Zip archive: its signature header names where the end header lies and how long it is.</summary>
    public static MeasuredFile? SevenZip(Cursor c)
    {
        if (!c.Is(0, [0x37, 0x7A, 0xBC, 0xAF, 0x27, 0x1C]))
            return null;
        var head = c.Read(0, 32);
        if (head.Length < 32 || Crc32(head.AsSpan(12, 20)) != BinaryPrimitives.ReadUInt32LittleEndian(head.AsSpan(8)))
            return null;
        var offset = BinaryPrimitives.ReadUInt64LittleEndian(head.AsSpan(12));
        var size = BinaryPrimitives.ReadUInt64LittleEndian(head.AsSpan(20));
        if (offset > long.MaxValue / 4 || size > int.MaxValue)
            return null;
        return Ends(c, 32 + (long)offset + (long)size);
    }

    /// <summary>An XZ stream: its footer, found by its magic, its own CRC and the header's flags.</summary>
    public static MeasuredFile? Xz(Cursor c)
    {
        var header = c.Read(0, 12);
        if (header.Length < 12 || !header.AsSpan().StartsWith((ReadOnlySpan<byte>)[0xFD, 0x37, 0x7A, 0x58, 0x5A, 0x00]))
            return null;
        for (var at = c.Find("YZ"u8, 22); at >= 0; at = c.Find("YZ"u8, at + 1))
        {
            if ((at + 2) % 4 != 0)
                continue;
            var footer = c.Read(at - 10, 12);
            if (footer.Length == 12 && footer[8] == header[6] && footer[9] == header[7]
                && Crc32(footer.AsSpan(4, 6)) == BinaryPrimitives.ReadUInt32LittleEndian(footer))
                return Ends(c, at + 2);
        }
        return BrokeAt(c.Length);
    }

    /// <summary>Zstandard frames, one after another: each frame's blocks and its checksum.</summary>
    public static MeasuredFile? Zstd(Cursor c)
    {
        long at = 0;
        var frames = 0;
        while (true)
        {
            var magic = c.U32(at);
            if (magic is >= 0x184D2A50 and <= 0x184D2A5F && c.U32(at + 4) is { } skippable)
            {
                at += 8 + skippable;
                continue;
            }
            if (magic != 0xFD2FB528)
                break;
            var descriptor = c.Byte(at + 4);
            if (descriptor < 0 || (descriptor & 0x08) != 0)
                break;
            var single = (descriptor & 0x20) != 0;
            var dictionary = (descriptor & 3) switch { 0 => 0, 1 => 1, 2 => 2, _ => 4 };
            var content = (descriptor >> 6) switch { 0 => single ? 1 : 0, 1 => 2, 2 => 4, _ => 8 };
            var p = at + 5 + (single ? 0 : 1) + dictionary + content;
            while (true)
            {
                var block = c.Read(p, 3);
                if (block.Length < 3)
                    return BrokeAt(frames > 0 ? at : p);
                var value = block[0] | (block[1] << 8) | (block[2] << 16);
                var type = (value >> 1) & 3;
                if (type == 3)
                    return frames > 0 ? Ends(c, at) : BrokeAt(p);
                p += 3 + (type == 1 ? 1 : value >> 3);
                if ((value & 1) != 0)
                    break;
            }
            at = p + ((descriptor & 4) != 0 ? 4 : 0);
            frames++;
        }
        return frames == 0 ? null : Ends(c, at);
    }

    /// <summary>A tar archive: header and data blocks up to the two empty blocks that end it.</summary>
    public static MeasuredFile? Tar(Cursor c)
    {
        long at = 0;
        var entries = 0;
        while (true)
        {
            var block = c.Read(at, 512);
            if (block.Length < 512)
                return BrokeAt(at);
            if (block.All(b => b == 0))
            {
                if (entries == 0)
                    return null;
                at += 512;
                // The archive ends with the second of its two empty blocks.
                if (c.Read(at, 512) is { Length: 512 } second && second.All(b => b == 0))
                    at += 512;
                return Ends(c, at);
            }
            if (!TarChecksumHolds(block))
                return entries == 0 ? null : BrokeAt(at);
            long size;
            if ((block[124] & 0x80) != 0)
            {
                size = 0;
                for (var i = 125; i < 136; i++)
                    size = (size << 8) | block[i];
            }
            else
            {
                size = Octal(block.AsSpan(124, 12));
            }
            if (size < 0)
                return BrokeAt(at);
            entries++;
            at += 512 + (size + 511) / 512 * 512;
        }
    }

    /// <summary>Whether a tar header block's checksum, with its own field taken as spaces, is the one it records.</summary>
    public static bool TarChecksumHolds(byte[] header)
    {
        if (header.Length < 512)
            return false;
        long sum = 0;
        for (var i = 0; i < 512; i++)
            sum += i is >= 148 and < 156 ? (byte)' ' : header[i];
        var recorded = Octal(header.AsSpan(148, 8));
        return recorded > 0 && recorded == sum;
    }

    private static long Octal(ReadOnlySpan<byte> field)
    {
        long value = 0;
        var digits = 0;
        foreach (var b in field)
        {
            if (b is 0 or (byte)' ')
            {
                if (digits > 0) break;
                continue;
            }
            if (b is < (byte)'0' or > (byte)'7')
                return -1;
            value = value * 8 + (b - '0');
            digits++;
        }
        return digits == 0 ? -1 : value;
    }

    /// <summary>An ISO 9660 disc image: the volume space its primary volume descriptor states.</summary>
    public static MeasuredFile? Iso9660(Cursor c)
    {
        const long Descriptor = 32768;
        if (!c.Is(Descriptor, [0x01, 0x43, 0x44, 0x30, 0x30, 0x31, 0x01]) || c.U32(Descriptor + 80) is not { } blocks
            || c.U16(Descriptor + 128) is not { } block || block is not (512 or 1024 or 2048 or 4096) || blocks < 16)
            return null;
        return Ends(c, (long)blocks * block);
    }

    /// <summary>An executable, library or driver: the furthest section or certificate, and which of the three it is.</summary>
    public static MeasuredFile? Pe(Cursor c)
    {
        if (!c.Is(0, "MZ"u8) || c.U32(0x3C) is not { } pe || pe is < 0x40 or > 0x10000 || !c.Is(pe, "PE\0\0"u8))
            return null;
        if (c.U16(pe + 6) is not { } sections || sections is 0 or > 96 || c.U16(pe + 20) is not { } optional
            || c.U16(pe + 22) is not { } characteristics || c.U16(pe + 24) is not { } magic)
            return null;
        var plus = magic == 0x20B;
        if (magic is not (0x10B or 0x20B))
            return null;
        long end = pe + 24 + optional + 40L * sections;
        for (var i = 0; i < sections; i++)
        {
            var s = pe + 24 + optional + 40L * i;
            if (c.U32(s + 16) is not { } raw || c.U32(s + 20) is not { } pointer)
                return BrokeAt(end);
            if (raw > 0)
                end = Math.Max(end, (long)pointer + raw);
        }
        // The certificate table's entry holds a file offset, not an address.
        var directories = pe + 24 + (plus ? 112 : 96);
        if (c.U32(directories + 4 * 8) is { } certificate && c.U32(directories + 4 * 8 + 4) is { } certificateSize
            && certificate > 0 && certificateSize > 0 && pe + 24 + optional > directories + 5 * 8)
            end = Math.Max(end, (long)certificate + certificateSize);
        var subsystem = c.U16(pe + 24 + 68);
        var extension = (characteristics & 0x2000) != 0 ? "dll" : subsystem == 1 ? "sys" : "exe";
        return Ends(c, end, extension);
    }

    /// <summary>
    /// An OLE compound file (DOC, XLS, PPT, MSG, MSI): its FAT, read whole, gives the last sector
    /// in use, and so the file's length.
    /// </summary>
    public static MeasuredFile? Ole(Cursor c)
    {
        if (!c.Is(0, [0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1]) || c.U16(0x1E) is not { } shift || shift is not (9 or 12)
            || c.U32(0x2C) is not { } fatSectors || fatSectors is 0 or > 1 << 20)
            return null;
        var sector = 1L << shift;
        var fat = new List<uint>();
        for (var i = 0; i < Math.Min(109, fatSectors); i++)
        {
            if (c.U32(0x4C + 4L * i) is not { } s)
                return null;
            fat.Add(s);
        }
        // The sectors of the FAT past the first 109 are listed in the DIFAT chain.
        var difat = c.U32(0x44) ?? 0xFFFFFFFE;
        var perDifat = (int)(sector / 4) - 1;
        var guard = 0;
        while (fat.Count < fatSectors && difat < 0xFFFFFFFA && guard++ < 1 << 16)
        {
            var entries = c.Read((difat + 1) * sector, (int)sector);
            if (entries.Length < sector)
                return BrokeAt((difat + 1) * sector);
            for (var k = 0; k < perDifat && fat.Count < fatSectors; k++)
                fat.Add(BinaryPrimitives.ReadUInt32LittleEndian(entries.AsSpan(4 * k)));
            difat = BinaryPrimitives.ReadUInt32LittleEndian(entries.AsSpan(4 * perDifat));
        }
        long last = -1;
        var perFat = sector / 4;
        for (var f = 0; f < fat.Count; f++)
        {
            if (fat[f] >= 0xFFFFFFFA)
                continue;
            var entries = c.Read((fat[f] + 1L) * sector, (int)sector);
            if (entries.Length < sector)
                return BrokeAt((fat[f] + 1L) * sector);
            for (var k = perFat - 1; k >= 0; k--)
            {
                if (BinaryPrimitives.ReadUInt32LittleEndian(entries.AsSpan((int)(4 * k))) != 0xFFFFFFFF)
                {
                    last = Math.Max(last, f * perFat + k);
                    break;
                }
            }
        }
        return last < 0 ? null : Ends(c, (last + 2) * sector);
    }

    /// <summary>An SQLite database: its page size times the page count its header keeps.</summary>
    public static MeasuredFile? Sqlite(Cursor c)
    {
        if (!c.Is(0, "SQLite format 3\0"u8) || c.U16(16, true) is not { } raw)
            return null;
        var page = raw == 1 ? 65536 : raw;
        if (page < 512 || (page & (page - 1)) != 0)
            return null;
        // The page count is valid only while the change counter matches the version-valid-for number.
        if (c.U32(28, true) is not { } pages || pages == 0 || c.U32(24, true) != c.U32(92, true))
            return null;
        return Ends(c, pages * page);
    }

    /// <summary>An Outlook store (PST or OST): the end of file its root structure records.</summary>
    public static MeasuredFile? Pst(Cursor c)
    {
        if (!c.Is(0, "!BDN"u8) || c.U16(10) is not { } version)
            return null;
        long end = version >= 23 ? (long)(c.U64(184) ?? 0) : version is 14 or 15 ? c.U32(168) ?? 0 : 0;
        var extension = c.Byte(9) == 'O' ? "ost" : null;
        return end < 512 ? null : Ends(c, end, extension);
    }

    /// <summary>A OneNote section: the length its revision store header expects.</summary>
    public static MeasuredFile? OneNote(Cursor c)
    {
        if (c.Read(0, 16).Length < 16)
            return null;
        var length = (long)(c.U64(196) ?? 0);
        if (length < 1024)
            length = c.U32(100) ?? 0;
        return length < 1024 ? null : Ends(c, length);
    }

    /// <summary>A compiled HTML help file: the file size its header section records.</summary>
    public static MeasuredFile? Chm(Cursor c)
    {
        if (!c.Is(0, "ITSF"u8) || c.U64(0x38) is not { } section || section > int.MaxValue || c.U32((long)section) != 0x01FE
            || c.U64((long)section + 8) is not { } size || size < 0x60)
            return null;
        return Ends(c, (long)size);
    }

    /// <summary>A Blender file: its blocks, up to the ENDB block.</summary>
    public static MeasuredFile? Blend(Cursor c)
    {
        var head = c.Read(0, 12);
        if (head.Length < 12 || !head.AsSpan().StartsWith("BLENDER"u8) || head[7] is not ((byte)'_' or (byte)'-') || head[8] is not ((byte)'v' or (byte)'V'))
            return null;
        var pointer = head[7] == '_' ? 4 : 8;
        var big = head[8] == 'V';
        long at = 12;
        while (true)
        {
            var code = c.Read(at, 4);
            if (!IsFourCc(code.Select(b => b == 0 ? (byte)' ' : b).ToArray()) || c.U32(at + 4, big) is not { } length || length > int.MaxValue)
                return BrokeAt(at);
            at += 4 + 4 + pointer + 4 + 4 + length;
            if (code.AsSpan().SequenceEqual("ENDB"u8))
                return Ends(c, at);
        }
    }

    private static readonly byte[] FbxFooterMagic = [0xF8, 0x5A, 0x8C, 0x6A, 0xDE, 0xF5, 0xD9, 0x7E, 0xEC, 0xE9, 0x0C, 0xE3, 0x75, 0x8F, 0x29, 0x0B];

    /// <summary>A binary FBX: its top-level nodes, up to the empty node that ends them, then its footer.</summary>
    public static MeasuredFile? Fbx(Cursor c)
    {
        if (!c.Is(0, "Kaydara FBX Binary  \0"u8) || c.U32(23) is not { } version)
            return null;
        var wide = version >= 7500;
        long at = 27;
        var nodes = 0;
        while (true)
        {
            long end = wide ? (long)(c.U64(at) ?? ulong.MaxValue >> 1) : c.U32(at) ?? uint.MaxValue;
            if (end == 0)
            {
                at += wide ? 25 : 13;
                break;
            }
            if (end <= at || end > c.Length + (1L << 32))
                return nodes == 0 ? null : BrokeAt(at);
            nodes++;
            at = end;
        }
        var magic = c.Find(FbxFooterMagic, at, at + 512);
        return magic < 0 ? BrokeAt(at) : Ends(c, magic + 16);
    }
}
