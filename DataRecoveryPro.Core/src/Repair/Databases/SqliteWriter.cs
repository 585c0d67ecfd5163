using System.Buffers.Binary;

namespace DataRecoveryPro.Core.Repair.Databases;

internal sealed record SqliteOutputTable(string Name, string Sql,
    IReadOnlyList<(long RowId, SqlValue[] Values)> Rows);

internal sealed record SqliteOutputObject(string Type, string Name, string TableName, string Sql);

// See https://www.sqlite.org/fileformat2.html for the relationship between page size, cell layout,
// overflow pages, and the page header format.
internal sealed class SqliteWriter
{
    private const int WriterVersion = 3_045_000;

    private readonly int _pageSize;
    private readonly int _usable;
    private readonly int _encoding;
    private readonly long _limit;
    private readonly CancellationToken _cancellation;
    private readonly List<byte[]> _pages = [];

    private SqliteWriter(int pageSize, int encoding, long limit, CancellationToken cancellation)
    {
        _pageSize = pageSize;
        _usable = pageSize;                 // reserved bytes per page is fixed at zero on write
        _encoding = encoding;
        _limit = limit;
        _cancellation = cancellation;
    }

    // Returns null if the encoded result exceeds the size cap, allowing the caller to fall back to
    // a coarser text encoding or to emit SQL only.
    public static byte[]? Build(int pageSize, int encoding, uint userVersion, uint applicationId,
        IReadOnlyList<SqliteOutputTable> tables, IReadOnlyList<SqliteOutputObject> others,
        long limit, CancellationToken cancellation)
    {
        // A page size that is out of range or not a power of two falls back to 4096.
        if (pageSize < MinPageSize || pageSize > MaxPageSize || (pageSize & (pageSize - 1)) != 0)
            pageSize = 4096;
        // Only text encodings 1 to 3 are valid; anything else falls back to 1.
        if (encoding is < 1 or > 3)
            encoding = 1;
        var writer = new SqliteWriter(pageSize, encoding, limit, cancellation);
        try
        {
            return writer.Write(userVersion, applicationId, tables, others);
        }
        catch (TooLarge)
        {
            return null;
        }
    }

    private const int MinPageSize = 512;
    private const int MaxPageSize = 65_536;
    private const int DatabaseHeaderLength = 100;
    private const int OverflowPointerByteCount = 4;
    private const int LeafCellPointerArrayStart = 8;
    private const int InteriorCellPointerArrayStart = 12;
    private const int InteriorRightChildOffset = 8;
    private const int CellPointerSize = 2;

    private enum BTreePageType : byte
    {
        InteriorTable = 0x05,
        LeafTable = 0x0D,
    }

    private byte[] Write(uint userVersion, uint applicationId,
        IReadOnlyList<SqliteOutputTable> tables, IReadOnlyList<SqliteOutputObject> others)
    {
        // Page 1 holds the 100-byte database header at its start; it must be allocated first so the
        // rest of the pages are numbered after it.
        Allocate();

        var schema = new List<(long RowId, SqlValue[] Values)>();
        long rowId = 1;
        foreach (var table in tables)
        {
            var root = BuildTree(table.Rows);
            // Schema rowids start at 1 and count up across tables first, then other objects; each
            // table's B-tree is built before its schema row, so the row can record the root page.
            schema.Add((rowId++, [Text("table"), Text(table.Name), Text(table.Name),
                SqlValue.Int(root), Text(table.Sql)]));
        }
        foreach (var other in others)
            schema.Add((rowId++, [Text(other.Type), Text(other.Name), Text(other.TableName),
                SqlValue.Int(0), Text(other.Sql)]));
        // The schema tree is built last because it may need extra pages, and page 1 must already
        // be set aside as its root.
        BuildSchemaTree(schema);

        var header = _pages[0];
        SqliteFormat.Magic.CopyTo(header, 0);
        // A 65536-byte page size does not fit in 16 bits, so the format stores it as 1; every
        // smaller power of two is stored as itself.
        BinaryPrimitives.WriteUInt16BigEndian(header.AsSpan(16), _pageSize == MaxPageSize ? (ushort)1 : (ushort)_pageSize);
        header[18] = 1; header[19] = 1;     // write and read version = 1: use the rollback journal format
        header[20] = 0;                     // reserved bytes per page = 0
        header[21] = 64; header[22] = 32; header[23] = 32;      // fixed payload fractions
        BinaryPrimitives.WriteUInt32BigEndian(header.AsSpan(24), 1);    // change counter
        // The database size in pages is read only after every page has been allocated, since
        // building the schema may add pages.
        BinaryPrimitives.WriteUInt32BigEndian(header.AsSpan(28), (uint)_pages.Count);
        BinaryPrimitives.WriteUInt32BigEndian(header.AsSpan(40), 1);    // schema cookie
        BinaryPrimitives.WriteUInt32BigEndian(header.AsSpan(44), 4);    // schema format number
        BinaryPrimitives.WriteUInt32BigEndian(header.AsSpan(56), (uint)_encoding);
        BinaryPrimitives.WriteUInt32BigEndian(header.AsSpan(60), userVersion);
        BinaryPrimitives.WriteUInt32BigEndian(header.AsSpan(68), applicationId);
        BinaryPrimitives.WriteUInt32BigEndian(header.AsSpan(92), 1);    // version-valid-for == change counter
        BinaryPrimitives.WriteUInt32BigEndian(header.AsSpan(96), WriterVersion);

        var file = new byte[(long)_pages.Count * _pageSize];
        for (var i = 0; i < _pages.Count; i++)
            _pages[i].CopyTo(file, (long)i * _pageSize);
        return file;
    }

    private SqlValue Text(string s) => SqlValue.Text(SqliteFormat.EncodeText(s, _encoding));

    private long Allocate()
    {
        // Checked before adding, so the page count times page size never goes past the limit;
        // going past it throws TooLarge, which Build turns into null.
        if ((long)(_pages.Count + 1) * _pageSize > _limit)
            throw new TooLarge();
        // Cancellation is polled once every 64 allocations, not on every page.
        if ((_pages.Count & 63) == 0)
            _cancellation.ThrowIfCancellationRequested();
        _pages.Add(new byte[_pageSize]);
        // The count after adding is the new page's 1-based number, so the first call returns 1.
        return _pages.Count;            // page numbers are 1-based
    }

    // A cell stores: varint payload length, varint rowid, the local portion of the record, followed
    // by a 4-byte pointer to the first overflow page (only present when the record did not fit).
    private byte[] LeafCell(long rowId, SqlValue[] values)
    {
        var record = SqliteFormat.EncodeRecord(values);
        var local = SqliteFormat.LocalPayload(record.Length, _usable, table: true);
        var size = SqliteFormat.VarintLength(record.Length) + SqliteFormat.VarintLength(rowId)
                 + local + (local < record.Length ? OverflowPointerByteCount : 0);
        // The cell is never shorter than 4 bytes (MinPageSize / 128), so very small records are
        // padded with zeros.
        var cell = new byte[Math.Max(MinPageSize / 128, size)];
        var at = SqliteFormat.WriteVarint(cell, record.Length);
        at += SqliteFormat.WriteVarint(cell.AsSpan(at), rowId);
        record.AsSpan(0, local).CopyTo(cell.AsSpan(at));
        if (local < record.Length)
        {
            // The overflow chain is allocated and filled here, so the cell's overflow pointer and
            // each page's link to the next are both written before returning.
            var chunk = _usable - OverflowPointerByteCount;
            // Each overflow page gives up its first 4 bytes to the next-page link; with 4096
            // usable bytes a chunk is 4092, so 10000 spilled bytes need 3 pages.
            var overflow = (record.Length - local + chunk - 1) / chunk;
            var pages = new long[overflow];
            // All overflow pages are allocated before any is filled, so each page's link to its
            // successor is known while it is written.
            for (var i = 0; i < overflow; i++)
                pages[i] = Allocate();
            for (var i = 0; i < overflow; i++)
            {
                var page = _pages[(int)(pages[i] - 1)];
                // The last page in the chain links to 0, which ends the chain.
                BinaryPrimitives.WriteUInt32BigEndian(page, i + 1 < overflow ? (uint)pages[i + 1] : 0);
                var from = local + i * chunk;
                record.AsSpan(from, Math.Min(chunk, record.Length - from)).CopyTo(page.AsSpan(OverflowPointerByteCount));
            }
            BinaryPrimitives.WriteUInt32BigEndian(cell.AsSpan(at + local), (uint)pages[0]);
        }
        return cell;
    }

    private static int InteriorCellSize(long key) => OverflowPointerByteCount + SqliteFormat.VarintLength(key);

    private void WritePage(long number, byte type, IReadOnlyList<byte[]> cells, uint rightChild)
    {
        var page = _pages[(int)number - 1];
        // On page 1 the B-tree header begins after the 100-byte database header.
        var start = number == 1 ? DatabaseHeaderLength : 0;
        var leaf = type == (byte)BTreePageType.LeafTable;
        var cellBase = _usable;
        var pointer = start + (leaf ? LeafCellPointerArrayStart : InteriorCellPointerArrayStart);
        foreach (var cell in cells)
        {
            // Cells are packed downward from the end of the page in list order, so the first cell
            // sits at the highest offset while its pointer comes first in the pointer array.
            cellBase -= cell.Length;
            cell.CopyTo(page, cellBase);
            BinaryPrimitives.WriteUInt16BigEndian(page.AsSpan(pointer), (ushort)cellBase);
            pointer += CellPointerSize;
        }
        page[start] = type;
        BinaryPrimitives.WriteUInt16BigEndian(page.AsSpan(start + 1), 0);   // first freeblock: none
        BinaryPrimitives.WriteUInt16BigEndian(page.AsSpan(start + 3), (ushort)cells.Count);
        BinaryPrimitives.WriteUInt16BigEndian(page.AsSpan(start + 5),
            (ushort)(cellBase == MaxPageSize ? 0 : cellBase));
        page[start + 7] = 0;                                                // fragmented free bytes
        if (!leaf)
            BinaryPrimitives.WriteUInt32BigEndian(page.AsSpan(start + InteriorRightChildOffset), rightChild);
    }

    // Builds a table B-tree over rows in ascending rowid order and returns its root page number.
    // Leaf pages are packed greedily; interior levels are then built bottom-up until a single
    // root remains.
    private long BuildTree(IReadOnlyList<(long RowId, SqlValue[] Values)> rows)
    {
        // Rows must already be in ascending rowid order; cells are packed in the order given, and
        // each leaf's maximum is taken from its last row.
        var level = PackLeaves(Cells(rows), _usable);
        if (level.Count == 0)
        {
            var empty = Allocate();
            WritePage(empty, (byte)BTreePageType.LeafTable, [], 0);
            return empty;
        }
        var children = new List<(long Page, long MaxRowId)>();
        foreach (var group in level)
        {
            var page = Allocate();
            WritePage(page, (byte)BTreePageType.LeafTable, group.Cells, 0);
            children.Add((page, group.Max));
        }
        while (children.Count > 1)
            children = BuildLevel(children, _usable, fixedPage: null);
        return children[0].Page;
    }

    // Builds the schema table (sqlite_schema) on page 1. Page 1 carries the 100-byte database header,
    // so it has 100 bytes less room than any other page, and whatever ends up as the root must be
    // written there.
    private void BuildSchemaTree(IReadOnlyList<(long RowId, SqlValue[] Values)> rows)
    {
        var cells = Cells(rows);
        var capacity = _usable - DatabaseHeaderLength;
        var leaves = PackLeaves(cells, capacity);
        // An empty schema still writes page 1 as an empty leaf, so the file always has a valid
        // root.
        if (leaves.Count <= 1 && LeafCellPointerArrayStart + cells.Sum(c => c.Cell.Length + CellPointerSize) <= capacity)
        {
            // Everything fits below the header, so page 1 is the only leaf.
            WritePage(1, (byte)BTreePageType.LeafTable, leaves.Count == 0 ? [] : leaves[0].Cells, 0);
            return;
        }
        // After the reduced-capacity packing fails, the leaves are repacked at full page size,
        // since none of them will live on page 1.
        leaves = PackLeaves(cells, _usable);
        if (leaves.Count == 1 && cells.Count > 1)
        {
            // One full-size page would hold them all; split it in two so the root on page 1 has two
            // children.
            var split = cells.Count / 2;
            leaves =
            [
                (cells.Take(split).Select(c => c.Cell).ToList(), cells[split - 1].RowId),
                (cells.Skip(split).Select(c => c.Cell).ToList(), leaves[0].Max),
            ];
        }
        var level = new List<(long Page, long MaxRowId)>();
        foreach (var group in leaves)
        {
            var page = Allocate();
            WritePage(page, (byte)BTreePageType.LeafTable, group.Cells, 0);
            level.Add((page, group.Max));
        }
        while (true)
        {
            // Room needed on page 1 if it became the root now: the 12-byte interior header plus
            // one separator cell and its pointer for every child but the last, which goes in the
            // right-child pointer.
            var room = InteriorCellPointerArrayStart + level.Take(level.Count - 1).Sum(c => InteriorCellSize(c.MaxRowId) + CellPointerSize);
            if (room <= capacity)
            {
                // The remaining level fits on page 1, which becomes the root interior.
                BuildLevel(level, capacity, fixedPage: 1);
                return;
            }
            level = BuildLevel(level, _usable, fixedPage: null);
        }
    }

    // Builds one level of interior pages over the given children, returning (page, maxRowId) pairs.
    // Separator keys are the maximum rowids of all non-last children; the last child is stored in
    // the right-child pointer. If the tail group has only one child, one child is borrowed from the
    // preceding group.
    private List<(long Page, long MaxRowId)> BuildLevel(
        List<(long Page, long MaxRowId)> children, int capacity, long? fixedPage)
    {
        var interiors = new List<List<(long Page, long MaxRowId)>>();
        var current = new List<(long Page, long MaxRowId)> { children[0] };
        var room = InteriorCellPointerArrayStart;
        for (var i = 1; i < children.Count; i++)
        {
            // The separator added for the previous last child uses that child's maximum rowid,
            // because the newly appended child becomes the right child.
            var cell = InteriorCellSize(current[^1].MaxRowId) + CellPointerSize;
            if (fixedPage == null && room + cell > capacity)
            {
                interiors.Add(current);
                current = [children[i]];
                room = InteriorCellPointerArrayStart;
            }
            else
            {
                room += cell;
                current.Add(children[i]);
            }
        }
        interiors.Add(current);
        // A trailing group of one child would give an interior page with no separator cells, so it
        // takes the last child of the group before it.
        if (interiors.Count > 1 && interiors[^1].Count == 1)
        {
            var prev = interiors[^2];
            interiors[^1].Insert(0, prev[^1]);
            prev.RemoveAt(prev.Count - 1);
        }
        var next = new List<(long Page, long MaxRowId)>();
        foreach (var group in interiors)
        {
            var page = fixedPage ?? Allocate();
            var separators = new List<byte[]>(group.Count - 1);
            for (var i = 0; i < group.Count - 1; i++)
            {
                var cell = new byte[InteriorCellSize(group[i].MaxRowId)];
                BinaryPrimitives.WriteUInt32BigEndian(cell, (uint)group[i].Page);
                SqliteFormat.WriteVarint(cell.AsSpan(OverflowPointerByteCount), group[i].MaxRowId);
                separators.Add(cell);
            }
            WritePage(page, (byte)BTreePageType.InteriorTable, separators, (uint)group[^1].Page);
            next.Add((page, group[^1].MaxRowId));
        }
        return next;
    }

    private List<(long RowId, byte[] Cell)> Cells(IReadOnlyList<(long RowId, SqlValue[] Values)> rows)
    {
        var cells = new List<(long RowId, byte[] Cell)>(rows.Count);
        foreach (var (id, values) in rows)
            cells.Add((id, LeafCell(id, values)));
        return cells;
    }

    private static List<(List<byte[]> Cells, long Max)> PackLeaves(List<(long RowId, byte[] Cell)> cells, int capacity)
    {
        var pages = new List<(List<byte[]>, long)>();
        var current = new List<byte[]>();
        var room = LeafCellPointerArrayStart;
        long max = 0;
        foreach (var (id, cell) in cells)
        {
            // A page always takes at least one cell, even if that cell alone goes past capacity.
            if (current.Count > 0 && room + cell.Length + CellPointerSize > capacity)
            {
                pages.Add((current, max));
                current = [];
                room = LeafCellPointerArrayStart;
            }
            current.Add(cell);
            room += cell.Length + CellPointerSize;
            max = id;
        }
        if (current.Count > 0)
            pages.Add((current, max));
        return pages;
    }

    private sealed class TooLarge : Exception;
}

internal sealed class SqlTable
{
    public required string Name { get; set; }
    public long ObjectId { get; init; }
    public required IReadOnlyList<SqlColumn> Physical { get; init; }
    public required IReadOnlyList<SqlColumn> Visible { get; init; }
    public int FixedEnd { get; init; }
    public int ColumnCount { get; init; }
    public required string LayoutSource { get; init; }
    public int Compression { get; init; }

    public bool Known => LayoutSource != "rows";
}
