using System.Buffers.Binary;
using System.Globalization;
using System.Numerics;
using System.Text;

namespace DataRecoveryPro.Core.Repair;

/// <summary>
/// The Jet/ACE (.mdb/.accdb) page format, from the public format documentation. Only what we
/// salvage needs: the header, the table definitions behind the system catalog, and the slots and
/// the null mask inside the data pages.
/// </summary>
internal sealed class AccessFormat
{
    public const string JetId = "Standard Jet DB";
    public const string AceId = "Standard ACE DB";

    /// <summary>Page 0 starts with this magic; part of the rest of its header is XOR-ed against an RC4 keystream keyed by <see cref="HeaderKey"/>.</summary>
    public static readonly byte[] Magic = { 0x00, 0x01, 0x00, 0x00 };
    public static readonly byte[] HeaderKey = { 0xC7, 0xDA, 0x39, 0x6B };
    public const int MaskedAt = 24;
    public const int EncodingKeyAt = 62;
    public const int CodePageAt = 60;

    public static AccessFormat Jet3Format { get; } = new(true);
    public static AccessFormat Jet4Format { get; } = new(false);

    // Column types - the database's own numbering.
    public const byte TypeBool = 1, TypeByte = 2, TypeInt = 3, TypeLong = 4, TypeMoney = 5, TypeFloat = 6,
        TypeDouble = 7, TypeDateTime = 8, TypeBinary = 9, TypeText = 10, TypeOle = 11, TypeMemo = 12,
        TypeGuid = 15, TypeNumeric = 16, TypeComplex = 18, TypeBigInt = 19, TypeExtDateTime = 20;

    // Slot entry bits on a data page.
    public const ushort DeletedFlag = 0x8000;
    public const ushort OverflowFlag = 0x4000;
    public const ushort OffsetMask = 0x1FFF;

    public bool Jet3 { get; }
    public int PageSize { get; }

    // Offsets, which is the whole difference between Jet3 and Jet4.
    public int RowCountOffset => Jet3 ? 8 : 12;
    public int TableRowsOffset => Jet3 ? 12 : 16;
    public int TableTypeOffset => Jet3 ? 20 : 40;
    public int VarColumnsOffset => Jet3 ? 23 : 43;
    public int ColumnsOffset => Jet3 ? 25 : 45;
    public int IndexesOffset => Jet3 ? 27 : 47;
    public int RealIndexesOffset => Jet3 ? 31 : 51;
    public int UsageMapOffset => Jet3 ? 35 : 55;
    public int FreeMapOffset => Jet3 ? 39 : 59;
    public int MaskedLength => Jet3 ? 126 : 128;
    public int ColumnsStart => Jet3 ? 43 : 63;
    public int RealIndexEntry => Jet3 ? 8 : 12;
    public int ColumnEntry => Jet3 ? 18 : 25;
    public int ColumnNumberAt => Jet3 ? 1 : 5;
    public int ColumnVarAt => Jet3 ? 3 : 7;
    public int ColumnFlagsAt => Jet3 ? 13 : 15;
    public int ColumnFixedAt => Jet3 ? 14 : 21;
    public int ColumnSizeAt => Jet3 ? 16 : 23;
    public int SortOrderAt => Jet3 ? 58 : 110;

    private AccessFormat(bool jet3)
    {
        Jet3 = jet3;
        PageSize = jet3 ? 2048 : 4096;
    }

    /// <summary>
    /// Undoes the header mask. Hands back a copy; the page passed in is left as it is.
    /// </summary>
    public byte[] UnmaskHeader(ReadOnlySpan<byte> page)
    {
        byte[] data = page[..Math.Min(page.Length, PageSize)].ToArray();
        // Pages too short for the masked range come back as a plain copy, untouched.
        if (data.Length >= MaskedAt + MaskedLength)
            Rc4(HeaderKey, data.AsSpan(MaskedAt, MaskedLength));
        return data;
    }

    /// <summary>RC4, the keystream Jet uses for the masked header.</summary>
    public static void Rc4(ReadOnlySpan<byte> key, Span<byte> data)
    {
        Span<byte> s = stackalloc byte[256];
        for (var i = 0; i < 256; i++) s[i] = (byte)i;
        int j = 0;
        for (var i = 0; i < 256; i++)
        {
            // Key scheduling. The key repeats cyclically over the 256 state bytes.
            j = (j + s[i] + key[i % key.Length]) & 0xff;
            (s[i], s[j]) = (s[j], s[i]);
        }
        int a = 0, b = 0;
        for (var i = 0; i < data.Length; i++)
        {
            a = (a + 1) & 0xff;
            b = (b + s[a]) & 0xff;
            (s[a], s[b]) = (s[b], s[a]);
            data[i] ^= s[(s[a] + s[b]) & 0xff];
        }
    }

    /// <summary>Reads the header. Invalid unless the Jet produced exactly this magic and id.</summary>
    public readonly record struct Header(bool Valid, AccessFormat Format, byte Version, bool Ace,
        uint EncodingKey, int CodePage);

    public static Header ReadHeader(ReadOnlySpan<byte> data)
    {
        // Under 32 bytes there is no room for the magic, the id, its terminator and the version
        // byte.
        if (data.Length < 32 || !data[..4].SequenceEqual(Magic)) return default;
        var id = Encoding.ASCII.GetString(data.Slice(4, 15));
        bool ace = id == AceId;
        if (id != JetId && !ace || data[19] != 0) return default;           // zero-terminated, as the docs say
        byte version = data[20];
        if (version > 0x10) return default;
        // Version 0 is the 2 KiB Jet3 layout; every other accepted version uses the 4 KiB layout.
        var format = version == 0 ? Jet3Format : Jet4Format;

        // A short buffer still yields a valid header, but with the encoding key and code page left
        // at zero, since the masked range cannot be read.
        if (data.Length < format.PageSize)
            return new Header(true, format, version, ace, 0, 0);
        var page = format.UnmaskHeader(data);
        // Both values are read from the unmasked copy; the caller's span is still masked.
        var ek = BinaryPrimitives.ReadUInt32LittleEndian(page.AsSpan(EncodingKeyAt));
        var cp = BinaryPrimitives.ReadUInt16LittleEndian(page.AsSpan(CodePageAt));
        return new Header(true, format, version, ace, ek, cp);
    }

    /// <summary>A page-0 image for a new file: right magic, right id, rest left as the page reader expects.</summary>
    public byte[] NewHeaderPage(bool ace, byte version, ReadOnlySpan<byte> keepMasked)
    {
        var page = new byte[PageSize];
        Magic.CopyTo(page, 0);
        Encoding.ASCII.GetBytes(ace ? AceId : JetId).CopyTo(page, 4);
        page[20] = version;
        if (keepMasked.Length == MaskedLength)
        {
            // The caller's bytes are copied as they are, still masked, so they must be taken from
            // the file rather than from an unmasked copy.
            keepMasked.CopyTo(page.AsSpan(MaskedAt)); // the real rest of the header
            return page;
        }
        // No readable header: a plain tail with a code page and sort order that are at least
        // plausible, masked the way the reader expects.
        var masked = new byte[MaskedLength];
        // Positions inside the masked block are header offsets less MaskedAt.
        BinaryPrimitives.WriteUInt16LittleEndian(masked.AsSpan(CodePageAt - MaskedAt), 1252);
        BinaryPrimitives.WriteUInt16LittleEndian(masked.AsSpan(SortOrderAt - MaskedAt), 0x0409);
        // RC4 only XORs with a keystream, so the same call both masks and unmasks.
        Rc4(HeaderKey, masked);
        masked.CopyTo(page, MaskedAt);
        return page;
    }

    /// <summary>True when the page carries the type the database stamped in its own first byte.</summary>
    public static bool IsPageType(ReadOnlySpan<byte> page, byte type) =>
        page.Length > 1 && page[0] == type && page[1] == 1;

    /// <summary>
    /// A table definition can span several linked define pages. Returns the full bytes (first page
    /// whole, then each chained page past its 8-byte header), or null when the first page is not a
    /// definition page at all. <paramref name="chainBroken"/> is set when a link loops or points
    /// nowhere - the caller still gets whatever it read up to that point.
    /// </summary>
    public byte[]? DefinitionBytes(Func<int, ReadOnlyMemory<byte>?> page, int first, out bool chainBroken)
    {
        chainBroken = false;
        if (page(first) is not { } firstPage || !IsDefinitionStart(firstPage.Span)) return null;

        using var parts = new MemoryStream();
        parts.Write(firstPage.Span);
        // The first page counts as seen, so a link back to it ends the chain instead of looping.
        var seen = new HashSet<int> { first };
        var next = BinaryPrimitives.ReadInt32LittleEndian(firstPage.Span[4..]);
        while (next != 0)
        {
            // 2 = table-definition page
            if (seen.Count >= MaxDefinitionPages || !seen.Add(next) || page(next) is not { } p || !IsPageType(p.Span, 2))
            {
                chainBroken = true;
                break;
            }
            // Continuation pages add only their bodies, so offsets in the first page stay valid in
            // the joined bytes.
            parts.Write(p.Span[8..]);
            next = BinaryPrimitives.ReadInt32LittleEndian(p.Span[4..]);
        }
        return parts.ToArray();
    }

    /// <summary>
    /// Definition records run thousands of bytes over a real chain - a 60-field table is already
    /// several KB - so this has to be enough to let a wide table survive.
    /// </summary>
    public const int MaxDefinitionPages = 64;

    public bool IsDefinitionStart(ReadOnlySpan<byte> page)
    {
        if (page.Length < PageSize || !IsPageType(page, 2)) return false;
        int cols = BinaryPrimitives.ReadUInt16LittleEndian(page[ColumnsOffset..]);
        int varCols = BinaryPrimitives.ReadUInt16LittleEndian(page[VarColumnsOffset..]);
        int realIdx = BinaryPrimitives.ReadInt32LittleEndian(page[RealIndexesOffset..]);
        int logIdx = BinaryPrimitives.ReadInt32LittleEndian(page[IndexesOffset..]);
        byte type = page[TableTypeOffset];
        // These bounds reject pages that only carry the type byte. Every count must be
        // non-negative and plausible for the column limit.
        return cols is > 0 and <= MaxColumns && varCols <= cols
            && realIdx is >= 0 and <= 256 && logIdx is >= 0 and <= MaxColumns
            && realIdx <= logIdx + 1                // every physical index has a logical one
            && type is 0x4e or 0x53;                // 'N' normal or 'S' system
    }

    public TableDefinition? ParseDefinition(Func<int, ReadOnlyMemory<byte>?> page, int first, Encoding ansi)
    {
        var d = DefinitionBytes(page, first, out var chainBroken);
        if (d is null) return null;

        int cols = BinaryPrimitives.ReadUInt16LittleEndian(d.AsSpan(ColumnsOffset));
        int varCols = BinaryPrimitives.ReadUInt16LittleEndian(d.AsSpan(VarColumnsOffset));
        int realIdx = BinaryPrimitives.ReadInt32LittleEndian(d.AsSpan(RealIndexesOffset));
        // Column records come after one entry per physical index. The long arithmetic keeps a huge
        // index count from overflowing before the bounds check.
        long o = ColumnsStart + (long)realIdx * RealIndexEntry;
        if (o + (long)cols * ColumnEntry > d.Length) return null;

        var entries = new List<(byte Type, int Number, int Var, int Fixed, int Size, bool Fixed3, byte Flags, byte Scale)>(cols);
        for (var i = 0; i < cols; i++)
        {
            var e = d.AsSpan((int)o, ColumnEntry);
            int num = Jet3 ? e[ColumnNumberAt] : BinaryPrimitives.ReadUInt16LittleEndian(e[ColumnNumberAt..]);
            entries.Add((e[0], num,
                BinaryPrimitives.ReadUInt16LittleEndian(e[ColumnVarAt..]),
                BinaryPrimitives.ReadUInt16LittleEndian(e[ColumnFixedAt..]),
                BinaryPrimitives.ReadUInt16LittleEndian(e[ColumnSizeAt..]),
                (e[ColumnFlagsAt] & 1) != 0, e[11], e[12]));
            o += ColumnEntry;
        }
        var columns = new List<Column>(cols);
        // Names are read in record order, so entries[i] and the i-th name belong together.
        for (var i = 0; i < cols; i++)                  // names come after every column record
        {
            int len;
            if (Jet3)
            {
                if (o + 1 > d.Length) return null;
                len = d[o++];
            }
            else
            {
                if (o + 2 > d.Length) return null;
                len = BinaryPrimitives.ReadUInt16LittleEndian(d.AsSpan((int)o));
                o += 2;
            }
            if (len > 256 || o + len > d.Length) return null;
            // Jet4 names are UTF-16, so an odd length loses its last byte.
            var name = Jet3 ? ansi.GetString(d, (int)o, len) : Encoding.Unicode.GetString(d, (int)o, len & ~1);
            o += len;
            var e = entries[i];
            // A number at or above MaxColumns cannot address the null mask and marks a misread
            // definition.
            if (e.Number >= MaxColumns) return null;
            columns.Add(new Column(name, e.Type, e.Number, e.Var, e.Fixed, e.Size, e.Fixed3, e.Flags, e.Scale));
        }
        // Column numbers address the bitmasks, so duplicates are a wrong read.
        if (columns.Select(c => c.Number).Distinct().Count() != columns.Count) return null;
        // Columns are ordered by number, so Crack counts fixed columns in the order the row stores
        // them.
        columns.Sort((a, b) => a.Number.CompareTo(b.Number));

        return new TableDefinition(first, columns, varCols, d[TableTypeOffset] == 0x53,
            BinaryPrimitives.ReadInt32LittleEndian(d.AsSpan(UsageMapOffset)),
            BinaryPrimitives.ReadInt32LittleEndian(d.AsSpan(FreeMapOffset)),
            BinaryPrimitives.ReadUInt32LittleEndian(d.AsSpan(TableRowsOffset)), chainBroken);
    }

    /// <summary>The most columns the reader believes a table definition or a row can carry.</summary>
    public const int MaxColumns = 512;

    public sealed record TableDefinition(int Page, IReadOnlyList<Column> Columns, int VarColumns,
        bool System, int UsageMap, int FreeMap, long RowCount, bool ChainBroken);

    public sealed record Column(string Name, byte Type, int Number, int VarIndex, int FixedOffset, int Size,
        bool Fixed, byte Precision, byte Scale);

    /// <summary>The slot table of one 4 KiB/2 KiB data page.</summary>
    public readonly record struct Slot(int Index, int Start, int Length, bool Deleted, bool Overflow);

    public int OwnerOf(ReadOnlySpan<byte> page) =>
        page.Length >= PageSize && IsPageType(page, 1)        // 1 = data page
            ? BinaryPrimitives.ReadInt32LittleEndian(page[4..])
            : -1;

    /// <summary>
    /// Every slot that points inside the page body. A slot entry whose offset leaves the body is a
    /// torn pointer, and its bytes cannot be named as a row, so nothing is invented for it.
    /// </summary>
    public List<Slot> Slots(ReadOnlySpan<byte> page)
    {
        var list = new List<Slot>();
        if (page.Length < PageSize) return list;
        var count = BinaryPrimitives.ReadUInt16LittleEndian(page[RowCountOffset..]);
        var body = RowCountOffset + 2;
        // The count must fit the two-byte entries between the body start and the page end. A
        // 4096-byte Jet4 page allows at most 2041.
        if (count > (PageSize - body) / 2) return list;
        var eod = body + 2 * count;
        var end = PageSize;
        for (var i = 0; i < count; i++)
        {
            var raw = BinaryPrimitives.ReadUInt16LittleEndian(page[(body + 2 * i)..]);
            // The deleted and overflow bits sit above the 13-bit offset, so they are masked off
            // before the position is used.
            var start = raw & OffsetMask;
            // Rows fill the page from the end backwards, so each row ends where the previous
            // slot's row starts. Slot 0 ends at the page end. With slot 0 at 4000 and slot 1 at
            // 3900, row 1 is 100 bytes long.
            if (i > 0) end = BinaryPrimitives.ReadUInt16LittleEndian(page[(body + 2 * i - 2)..]) & OffsetMask;
            // A slot pointing into the slot table, or at or past its row's end, is skipped, but
            // the other slots are still returned.
            if (start < eod || start >= end || end > PageSize) continue;
            list.Add(new Slot(i, start, end - start, (raw & DeletedFlag) != 0, (raw & OverflowFlag) != 0));
        }
        return list;
    }

    /// <summary>A row's own 4-byte form: a slot byte, then a 24-bit page number.</summary>
    public static (int Page, int Slot) RowPointer(ReadOnlySpan<byte> four) =>
        ((four[1] | four[2] << 8 | four[3] << 16), four[0]);

    /// <summary>
    /// Pulls the fixed and variable-length columns out of one row using the null mask and the
    /// jump table - the two places a torn row is caught rather than believed. <c>null</c> when
    /// the structure does not hold together. <c>Null</c> true means the column is past the row's
    /// column count or its null-mask bit reads zero: it has no value to give.
    /// </summary>
    public Field[]? Crack(ReadOnlySpan<byte> row, TableDefinition table)
    {
        int hdr = Jet3 ? 1 : 2;
        if (row.Length < hdr + 2) return null;
        int cols = Jet3 ? row[0] : BinaryPrimitives.ReadUInt16LittleEndian(row);
        if (cols == 0 || cols > MaxColumns) return null;
        // One null-mask bit per column, rounded up: 9 columns give 2 bytes.
        int nullMask = (cols + 7) / 8;
        int flagsEnd = row.Length - 1;
        // The row must hold the header, the null mask and at least one byte before them, or the
        // mask reads overlap the header.
        if (nullMask + hdr + 1 > row.Length) return null;
        var mask = row[(row.Length - nullMask)..];

        int varCount;
        int varPos;
        int[] offsets;
        if (Jet3)
        {
            // One byte per variable column offset, with a jump table supplying the high bits.
            varCount = row[flagsEnd - nullMask];
            // One jump-table entry per full 256 bytes before the last byte. A 600-byte row has
            // flagsEnd 599 and so 2 entries.
            int highBytes = flagsEnd / 256;
            // The variable-column count byte, then the jump table, then one offset byte per column
            // are read backwards from the null mask, so the offset table ends just before these.
            int bytesArrow = flagsEnd - nullMask - highBytes - 1;
            varPos = bytesArrow - varCount;
            if (varCount > cols || varPos < hdr) return null;
            // When the offset table itself starts below the last 256-byte boundary, that boundary
            // has no entry, so one fewer jump byte is expected.
            if (varPos / 256 < highBytes) highBytes--;      // boundary case from the docs
            offsets = new int[varCount + 1];
            int extra = 0;
            for (var v = 0; v <= varCount; v++)
            {
                var stored = row[bytesArrow - v];
                while (extra < highBytes && v == row[flagsEnd - nullMask - extra - 1]) extra++;
                offsets[v] = stored + extra * 256;
            }
        }
        else
        {
            int eod = flagsEnd - nullMask - 1;              // last variable column ends here
            if (eod < 2) return null;
            varCount = BinaryPrimitives.ReadUInt16LittleEndian(row[eod..]);
            // The offset table holds varCount + 1 two-byte entries ending at eod. With eod 100 and
            // 3 variable columns, it starts at 92.
            varPos = eod - 2 * (varCount + 1);
            if (varCount > cols || varPos < hdr) return null;
            offsets = new int[varCount + 1];
            // Entries are read backwards from eod, so offsets[0] is the one nearest the column
            // count.
            for (var v = 0; v <= varCount; v++) offsets[v] = BinaryPrimitives.ReadUInt16LittleEndian(row[(eod - 2 - 2 * v)..]);
        }

        // offsets[v] is where variable column v starts; offsets[v+1] is where it ends. All of
        // them sit between the row header and the offset table.
        for (var v = 0; v <= varCount; v++)
        {
            // An offset outside the header-to-table range or going backwards means the row is
            // torn, and the whole row is rejected rather than partly believed.
            if (offsets[v] < hdr || offsets[v] > varPos) return null;
            if (v > 0 && offsets[v] < offsets[v - 1]) return null;
        }
        // Fixed data ends where the first variable column begins. With no variable columns it runs
        // up to the offset table.
        int varEnd = varCount > 0 ? offsets[0] : varPos;

        var fields = new Field[table.Columns.Count];
        // Only the first cols - varCount fixed columns of the definition exist in this row; later
        // ones were added after it was written.
        int fix = 0, fixColumns = cols - varCount;
        for (var i = 0; i < fields.Length; i++)
        {
            var col = table.Columns[i];
            // A zero mask bit means null, and a column number beyond the row's mask is null as
            // well.
            bool nil = col.Number / 8 >= mask.Length || (mask[col.Number / 8] & (1 << (col.Number % 8))) == 0;
            if (col.Fixed && fix < fixColumns)
            {
                fix++;
                int at = col.FixedOffset + hdr;
                // A boolean takes no bytes in the fixed area, so only its mask bit is looked at.
                int len = col.Type == TypeBool ? 0 : col.Size;
                // A null fixed value may still carry stale bytes, so it has to sit inside the
                // fixed column area rather than be a hard claim on the row. A live one must fit
                // before the variable data starts.
                if (at + len > varEnd && !nil) return null;
                fields[i] = new Field(nil, at, len);
            }
            else if (!col.Fixed && col.VarIndex < varCount)
            {
                // A variable column's length is the gap to the next offset, which is why the table
                // carries one entry more than the column count.
                fields[i] = new Field(nil, offsets[col.VarIndex], offsets[col.VarIndex + 1] - offsets[col.VarIndex]);
            }
            else
            {
                // Past the row's column count: added later, so the value is gone by construction.
                fields[i] = new Field(true, 0, 0);
            }
        }
        return fields;
    }

    public readonly record struct Field(bool Null, int Start, int Length);

    /// <summary>
    /// Reads a long value. <c>partial</c> is true when only part of it could be read, and what
    /// came back is all that could be read.
    /// </summary>
    public delegate byte[]? LongValueReader(ReadOnlySpan<byte> pointer, out bool partial);

    /// <summary>Placeholder text for a value that could not be read.</summary>
    public const string NotRecovered = "(value not recovered)";

    /// <summary>
    /// One cell as text: null for a null value, the column's value in the form its type is
    /// written in, or <see cref="NotRecovered"/> with <paramref name="lost"/> set where the row's
    /// bytes (or the long value they point to) cannot give it whole.
    /// </summary>
    public string? Value(ReadOnlySpan<byte> row, Column column, Field field, Encoding ansi,
        LongValueReader longValue, out bool lost)
    {
        lost = false;
        // A boolean's value is its null-mask bit.
        if (column.Type == TypeBool) return field.Null ? "0" : "1";
        if (field.Null) return null;

        int need = column.Type switch
        {
            TypeByte => 1, TypeInt => 2, TypeLong or TypeFloat or TypeComplex => 4,
            TypeMoney or TypeDouble or TypeDateTime or TypeBigInt => 8, TypeGuid => 16, TypeNumeric => 17,
            _ => 0,
        };
        if (field.Start < 0 || field.Length < need || field.Start + field.Length > row.Length)
        {
            lost = true;
            return NotRecovered;
        }

        var v = row.Slice(field.Start, field.Length);
        var invariant = CultureInfo.InvariantCulture;
        switch (column.Type)
        {
            case TypeByte: return v[0].ToString(invariant);
            case TypeInt: return BinaryPrimitives.ReadInt16LittleEndian(v).ToString(invariant);
            case TypeLong:
            case TypeComplex: return BinaryPrimitives.ReadInt32LittleEndian(v).ToString(invariant);
            case TypeBigInt: return BinaryPrimitives.ReadInt64LittleEndian(v).ToString(invariant);
            // Currency is a 64-bit count of ten-thousandths.
            case TypeMoney: return (BinaryPrimitives.ReadInt64LittleEndian(v) / 10000m).ToString(invariant);
            case TypeFloat: return BinaryPrimitives.ReadSingleLittleEndian(v).ToString("R", invariant);
            case TypeDouble: return BinaryPrimitives.ReadDoubleLittleEndian(v).ToString("R", invariant);
            case TypeDateTime: return Date(BinaryPrimitives.ReadDoubleLittleEndian(v));
            case TypeGuid: return new Guid(v[..16]).ToString("B");
            case TypeNumeric: return Numeric(v, column.Scale);
            case TypeText: return Text(v, ansi);
            case TypeExtDateTime: return Encoding.ASCII.GetString(v).TrimEnd('\0', ' ');
            case TypeMemo:
            case TypeOle:
            {
                var bytes = longValue(v, out var partial);
                if (bytes is null)
                {
                    lost = true;
                    return NotRecovered;
                }

                lost = partial;
                return column.Type == TypeMemo ? Text(bytes, ansi) : Hex(bytes);
            }

            default: return Hex(v);
        }
    }

    public static string Date(double oa)
    {
        // Values outside the range an OLE date can hold are given back as the raw number.
        if (double.IsNaN(oa) || oa < -657434 || oa > 2958465) return oa.ToString("R", CultureInfo.InvariantCulture);
        // The range check above keeps this call within the values FromOADate accepts.
        var dt = DateTime.FromOADate(oa);
        // A value with no time part prints as a plain date.
        if (dt.TimeOfDay == TimeSpan.Zero) return dt.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        return dt.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// A sign byte, then a 128-bit value as four little-endian 32-bit words, most significant word first.
    /// </summary>
    public static string Numeric(ReadOnlySpan<byte> v, byte scale)
    {
        var bytes = new byte[16];
        for (var word = 0; word < 4; word++)
            for (var b = 0; b < 4; b++) bytes[word * 4 + b] = v[1 + word * 4 + (3 - b)];
        var big = new BigInteger(bytes, isUnsigned: true, isBigEndian: true);
        var s = big.ToString(CultureInfo.InvariantCulture);
        // Scale is capped at 28 whatever the stored byte holds.
        if (scale > 28) scale = 28;
        if (scale > 0)
        {
            // Padding leaves a digit before the point: "5" with scale 2 becomes "005", then
            // "0.05".
            s = s.PadLeft(scale + 1, '0');
            s = s[..^scale] + "." + s[^scale..];
        }
        // A zero value is never given a minus sign, even if the sign bit is set.
        return (v[0] & 0x80) != 0 && big != 0 ? "-" + s : s;
    }

    /// <summary>Text is UTF-16LE in ACE and the code-page byte string in Jet3.</summary>
    public string Text(ReadOnlySpan<byte> v, Encoding ansi)
    {
        if (Jet3) return ansi.GetString(v);
        // ACE text is UTF-16LE, unless it starts with 0xFF 0xFE: then it is compressed, and a zero
        // byte toggles between 1-byte and 2-byte characters.
        if (v.Length >= 2 && v[0] == 0xff && v[1] == 0xfe)
        {
            var sb = new StringBuilder(v.Length);
            var narrow = true;
            for (var i = 2; i < v.Length;)
            {
                // Each zero byte flips the mode and is itself dropped. The text starts in 1-byte
                // mode.
                if (v[i] == 0) { narrow = !narrow; i++; continue; }
                if (narrow) { sb.Append((char)v[i++]); continue; }
                // A lone trailing byte in 2-byte mode is dropped.
                if (i + 1 >= v.Length) break;
                sb.Append((char)(v[i] | v[i + 1] << 8));
                i += 2;
            }
            return sb.ToString();
        }
        // An odd length loses its last byte, as UTF-16 needs pairs.
        return Encoding.Unicode.GetString(v[..(v.Length & ~1)]);
    }

    /// <summary>Binary, GUID and OLE come through as 0x followed by upper-case hex.</summary>
    public static string Hex(ReadOnlySpan<byte> v) => v.Length == 0 ? "" : "0x" + Convert.ToHexString(v);
}
