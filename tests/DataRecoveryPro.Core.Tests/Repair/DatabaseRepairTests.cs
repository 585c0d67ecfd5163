/*
 * Builds a small SQLite file by hand, damages it, hands it to FileRepairers.TryRepair over a
 * TestFiles.Drive, and reads the repaired file back with a b-tree reader of its own. Database,
 * Leaf, Cell, Record and Varint write the file: a header, page 1 as the sqlite_schema root, and a
 * data leaf holding the Fruit rows. Rows and ReadVarint read it back. The reader starts at page 1
 * to find the fruit table's root page number, then follows that page to its rows. Both tests share
 * PageSize and Fruit, so the rows they expect are the rows that were written.
 */
using System.Buffers.Binary;
using System.Text;
using DataRecoveryPro.Core.Repair;

namespace DataRecoveryPro.Core.Tests.Repair;

/// <summary>
/// A SQLite database whose file header was wiped, handed to <see cref="FileRepairers.TryRepair"/>:
/// the rows of its table come back in a database with a sound header, readable page by page.
/// </summary>
public sealed class DatabaseRepairTests
{
    /// <summary>
    /// Written into the header at offset 16 and used as the stride of every page, both when
    /// building the file and when reading it back.
    /// </summary>
    private const int PageSize = 1024;

    /// <summary>
    /// The ids become rowids. The names are compared after sorting, so the tests never rely on the
    /// order in which rows come back.
    /// </summary>
    private static readonly (long Id, string Name)[] Fruit = [(1, "apple"), (2, "banana"), (3, "cherry"), (4, "damson")];

    [Fact]
    public void A_database_with_its_header_wiped_comes_back_with_its_rows()
    {
        var database = Database();
        // Zeroes the whole 100-byte database header, magic string included; page 1's b-tree header
        // starts at offset 100, so it survives.
        Array.Clear(database, 0, 100);

        var drive = new TestFiles.Drive(database);
        // The id factory returns 2, 3, … on successive calls.
        var id = 1;
        var made = FileRepairers.TryRepair(drive, TestFiles.Found("notes.sqlite", database.Length), () => ++id, CancellationToken.None);

        // Exactly one made file may carry a database extension; Single fails on none or on more
        // than one.
        var repaired = made.Single(f => f.Extension is "sqlite" or "db");
        var bytes = TestFiles.Content(drive, repaired);
        Assert.Equal("SQLite format 3\0"u8.ToArray(), bytes[..16]);
        // A stored page size of 1 stands for 65536 in the SQLite format; any other value is the
        // size itself.
        var pageSize = BinaryPrimitives.ReadUInt16BigEndian(bytes.AsSpan(16)) is var p && p == 1 ? 65536 : p;

        // Schema rows hold type, name, tbl_name, rootpage and sql at indexes 0 to 4.
        var schema = Rows(bytes, pageSize, 1);
        var table = schema.Single(r => (string)r[0]! == "table" && (string)r[1]! == "fruit");
        Assert.Contains("CREATE TABLE fruit", (string)table[4]!);
        // The rootpage value comes back from Rows as a long, since Rows decodes integer serials
        // into long.
        var rows = Rows(bytes, pageSize, (long)table[3]!);
        Assert.Equal(Fruit.Select(f => f.Name), rows.Select(r => (string)r[1]!).Order());
    }

    [Fact]
    public void A_cut_database_whose_one_table_has_a_long_definition_is_rebuilt_with_a_sound_first_page()
    {
        // The definition, with its many columns, leaves the schema row too long for page 1.
        var sql = $"CREATE TABLE fruit(id INTEGER PRIMARY KEY, name TEXT, {string.Join(", ", Enumerable.Range(1, 66).Select(i => $"note{i:00} TEXT"))})";
        // The definition here is 911 characters, so the schema cell is longer than the 924 bytes
        // left on page 1 and Database builds three pages.
        var database = Database(sql);
        // The header counts a fourth page that the file lost, so the database is rebuilt.
        BinaryPrimitives.WriteUInt32BigEndian(database.AsSpan(28), 4);

        var drive = new TestFiles.Drive(database);
        var id = 1;
        var made = FileRepairers.TryRepair(drive, TestFiles.Found("notes.sqlite", database.Length), () => ++id, CancellationToken.None);

        var bytes = TestFiles.Content(drive, made.Single(f => f.Extension is "sqlite" or "db"));
        // Unlike the first test, this one reads the size as stored, with no mapping of 1 to 65536.
        var pageSize = BinaryPrimitives.ReadUInt16BigEndian(bytes.AsSpan(16));
        var table = Rows(bytes, pageSize, 1).Single(r => (string)r[1]! == "fruit");
        // The whole definition must come back character for character, not just the table's name.
        Assert.Equal(sql, (string)table[4]!);
        Assert.Equal(Fruit.Select(f => f.Name), Rows(bytes, pageSize, (long)table[3]!).Select(r => (string)r[1]!).Order());
    }

    // ---------------------------------------------------------------- a database written by hand

    private static byte[] Database(string sql = "CREATE TABLE fruit(id INTEGER PRIMARY KEY, name TEXT)")
    {
        // A schema row too long for the first page goes to a leaf of its own on page 3, under an
        // interior first page with no cells, as SQLite itself lays it out.
        var schema = Cell(1, Record("table", "fruit", "fruit", 2L, sql));
        // A leaf header takes 8 bytes and each cell pointer takes 2, hence the 10. Page 1 loses
        // 100 bytes to the file header, leaving 924. The default schema cell fits, so two pages
        // are used; the long definition does not, so three are used.
        var pages = schema.Length + 10 <= PageSize - 100 ? 2 : 3;
        var file = new byte[pages * PageSize];
        "SQLite format 3\0"u8.CopyTo(file);
        BinaryPrimitives.WriteUInt16BigEndian(file.AsSpan(16), PageSize);
        // File format write and read versions, then the embedded payload fractions 64, 32 and 32,
        // which the format fixes at these values. Byte 20, reserved space, stays zero.
        file[18] = 1; file[19] = 1; file[21] = 64; file[22] = 32; file[23] = 32;
        // File change counter; offset 92 is later set to the same 1, so the header's in-header
        // size counts as valid.
        BinaryPrimitives.WriteUInt32BigEndian(file.AsSpan(24), 1);
        BinaryPrimitives.WriteUInt32BigEndian(file.AsSpan(28), (uint)pages);
        // Schema cookie at 40, schema format 4 at 44, and text encoding 1 (UTF-8) at 56.
        BinaryPrimitives.WriteUInt32BigEndian(file.AsSpan(40), 1);
        BinaryPrimitives.WriteUInt32BigEndian(file.AsSpan(44), 4);
        BinaryPrimitives.WriteUInt32BigEndian(file.AsSpan(56), 1);
        BinaryPrimitives.WriteUInt32BigEndian(file.AsSpan(92), 1);
        // The SQLite version-number field.
        BinaryPrimitives.WriteUInt32BigEndian(file.AsSpan(96), 3045000);

        if (pages == 2) Leaf(file.AsSpan(0, PageSize), 100, [schema]);
        else
        {
            // Page 1 becomes an interior table page with zero cells. Its content start equals
            // PageSize, meaning an empty content area, and its right-most child pointer at 108
            // names page 3.
            file[100] = 0x05;
            BinaryPrimitives.WriteUInt16BigEndian(file.AsSpan(105), PageSize);
            BinaryPrimitives.WriteUInt32BigEndian(file.AsSpan(108), 3);
            // Page 3 is the third 1024-byte slice of the file; it holds the schema leaf.
            Leaf(file.AsSpan(2 * PageSize, PageSize), 0, [schema]);
        }
        // Page 2 is the fruit table's root, matching rootpage 2 in the schema record. The id
        // column is stored as NULL because an INTEGER PRIMARY KEY column takes its value from the
        // rowid.
        Leaf(file.AsSpan(PageSize, PageSize), 0, [.. Fruit.Select(f => Cell(f.Id, Record(null, f.Name)))]);
        return file;
    }

    /// <summary>
    /// Lays out a table leaf: type 0x0D, cell count at +3, the pointer array at +8, and cells
    /// packed downward from the page's end. Offsets are relative to the page start, even when the
    /// header sits at 100 on page 1. Cells must fit in the page; nothing spills to overflow pages.
    /// For example, apple's 10-byte cell lands at 1014.
    /// </summary>
    private static void Leaf(Span<byte> page, int header, byte[][] cells)
    {
        page[header] = 0x0D;
        BinaryPrimitives.WriteUInt16BigEndian(page[(header + 3)..], (ushort)cells.Length);
        var content = page.Length;
        for (var i = 0; i < cells.Length; i++)
        {
            content -= cells[i].Length;
            cells[i].CopyTo(page[content..]);
            BinaryPrimitives.WriteUInt16BigEndian(page[(header + 8 + 2 * i)..], (ushort)content);
        }

        // Content start is the lowest cell's offset; free-block and fragment counts stay zero from
        // the new array.
        BinaryPrimitives.WriteUInt16BigEndian(page[(header + 5)..], (ushort)content);
    }

    /// <summary>
    /// Table leaf cell: payload length, then rowid, both as varints, then the record.
    /// </summary>
    private static byte[] Cell(long rowId, byte[] record) => [.. Varint(record.Length), .. Varint(rowId), .. record];

    /// <summary>
    /// The header size is a single byte counting itself, so the serial types must stay under 127
    /// bytes. Null becomes serial 0; a long becomes serial 1, of which only the low byte is stored;
    /// a string becomes serial 13+2n. Any other value type is skipped. For example, Record(null,
    /// "apple") gives [3, 0, 23, 'a','p','p','l','e'].
    /// </summary>
    private static byte[] Record(params object?[] values)
    {
        var types = new List<byte>();
        var body = new List<byte>();
        foreach (var value in values)
        {
            switch (value)
            {
                case null:
                    types.Add(0);
                    break;
                case long n:
                    types.Add(1);
                    body.Add((byte)n);
                    break;
                case string s:
                    var text = Encoding.UTF8.GetBytes(s);
                    types.AddRange(Varint(13 + 2 * text.Length));
                    body.AddRange(text);
                    break;
            }
        }

        return [(byte)(types.Count + 1), .. types, .. body];
    }

    /// <summary>
    /// SQLite varint for small non-negative values: 7 bits per byte, most significant first, high
    /// bit set on every byte but the last. For example, 1835 becomes 0x8E 0x2B.
    /// </summary>
    private static byte[] Varint(long value)
    {
        var bytes = new List<byte> { (byte)(value & 0x7F) };
        for (value >>= 7; value > 0; value >>= 7)
            bytes.Insert(0, (byte)(value & 0x7F | 0x80));
        return [.. bytes];
    }

    // ---------------------------------------------------------------- reading the result back

    private static List<object?[]> Rows(byte[] file, int pageSize, long page)
    {
        var rows = new List<object?[]>();
        var at = (int)(page - 1) * pageSize;
        var header = at + (page == 1 ? 100 : 0);
        var type = file[header];
        var cells = BinaryPrimitives.ReadUInt16BigEndian(file.AsSpan(header + 3));
        // Interior page headers are 12 bytes and leaf headers 8, so the pointer array starts at
        // different places.
        var pointers = header + (type == 0x05 ? 12 : 8);
        for (var i = 0; i < cells; i++)
        {
            var cell = at + BinaryPrimitives.ReadUInt16BigEndian(file.AsSpan(pointers + 2 * i));
            if (type == 0x05)
            {
                // An interior cell starts with its 4-byte child page number.
                rows.AddRange(Rows(file, pageSize, BinaryPrimitives.ReadUInt32BigEndian(file.AsSpan(cell))));
                continue;
            }

            Assert.Equal(0x0D, type);
            // Skips the payload length and the rowid; only the record is decoded.
            ReadVarint(file, ref cell);
            ReadVarint(file, ref cell);
            var start = cell;
            // The record's header-size varint counts its own bytes, so the header ends that many
            // bytes after start.
            var headerEnd = start + (int)ReadVarint(file, ref cell);
            var serials = new List<long>();
            while (cell < headerEnd) serials.Add(ReadVarint(file, ref cell));
            var values = new object?[serials.Count];
            var data = headerEnd;
            for (var k = 0; k < serials.Count; k++)
            {
                var serial = serials[k];
                // Odd serials of 13 and above are text of (serial − 13) / 2 bytes.
                if (serial >= 13 && serial % 2 == 1)
                {
                    var length = (int)(serial - 13) / 2;
                    values[k] = Encoding.UTF8.GetString(file, data, length);
                    data += length;
                }
                else if (serial is >= 1 and <= 4)
                {
                    // Serials 1, 2 and 3 are read as 1-, 2- and 3-byte big-endian integers without
                    // sign extension.
                    var width = (int)serial == 3 ? 3 : 1 << ((int)serial - 1);
                    long n = 0;
                    for (var b = 0; b < width; b++) n = n << 8 | file[data + b];
                    values[k] = n;
                    data += width;
                }
                else if (serial is 8 or 9)
                {
                    // Serials 8 and 9 stand for the constants 0 and 1 and take no body bytes. NULL
                    // and other serials leave null and do not advance data.
                    values[k] = serial - 8;
                }
            }

            rows.Add(values);
        }

        if (type == 0x05) rows.AddRange(Rows(file, pageSize, BinaryPrimitives.ReadUInt32BigEndian(file.AsSpan(header + 8))));
        return rows;
    }

    /// <summary>
    /// Reads a SQLite varint and advances at. Each of the first eight bytes adds 7 bits until one
    /// has its high bit clear; a ninth byte adds all 8 of its bits.
    /// </summary>
    private static long ReadVarint(byte[] data, ref int at)
    {
        long value = 0;
        for (var i = 0; i < 9; i++)
        {
            var b = data[at++];
            if (i == 8) return value << 8 | b;
            value = value << 7 | (long)(b & 0x7F);
            if ((b & 0x80) == 0) return value;
        }

        return value;
    }
}
