using System.Buffers.Binary;
using System.Text;

namespace DataRecoveryPro.Core.Repair.Databases;

/// <summary>
/// The SQL Server system catalogue — the metadata tables that tell us what
/// tables exist in a database and what their columns mean. Recovery without
/// this is name-less and type-less: rows are there, nobody knows what a
/// column is.
///
/// The catalogue is itself stored as tables, on pages like any other, under
/// fixed allocation unit identities:
/// <code>
///   458752  sysallocunits  one row per allocation unit — maps unit -> owning rowset
///   327680  sysrowsets     one row per rowset          — maps rowset -> object
///   2228224 sysschobjs     one row per object          — the name and type
///   2686976 syscolpars     one row per column          — the name and type id
///   196608  sysrscols      one row per rowset column   — the physical layout
/// </code>
/// From there every visible table resolves: its allocation units belong to a
/// rowset, the rowset to an object, and the object carries its columns.
/// </summary>
internal sealed class SqlServerCatalog
{
    public const long SysAllocUnits = 458752;   // 7 << 16
    public const long SysRowsets    = 327680;   // 5 << 16
    public const long SysSchObjs    = 2228224;  // 34 << 16
    public const long SysColPars    = 2686976;  // 41 << 16

    // sysrscols: the physical column layout of each rowset.
    public const long SysRsCols     = 196608;   // 3 << 16
    private bool _unitsComplete; // the allocation-unit map is authoritative: no fallback from unit id to rowset id

    /// <summary>Fold an alternate scan identity (the canonical one with bit 48
    /// set) onto the canonical one every caller asks for; anything else is
    /// returned unchanged.</summary>
    public static long Canonical(long unit) => unit switch
    {
        281474977038336 => SysRowsets,    // (1L << 48) | SysRowsets
        281474977169408 => SysAllocUnits, // (1L << 48) | SysAllocUnits
        281474976907264 => SysRsCols,     // (1L << 48) | SysRsCols
        281474978938880 => SysSchObjs,    // (1L << 48) | SysSchObjs
        281474979397632 => SysColPars,    // (1L << 48) | SysColPars
        _ => unit,
    };

    public int ObjectCount => _objects.Count;
    public int ColumnRows => _columns.Values.Sum(c => c.Count);
    public int RowsetCount => _rowsets.Count;
    public int UnitCount => _units.Count;
    public bool HasSchema => _objects.Count > 0 && _columns.Count > 0;

    /// <summary>Build the catalogue from catalogue pages: live records first,
    /// deleted ones only where no live record already holds the id.</summary>
    public static SqlServerCatalog Read(IReadOnlyDictionary<long, List<byte[]>> systemPages)
    {
        var catalog = new SqlServerCatalog();
        // Two passes over every page: the first keeps live records and the second keeps ghosts.
        // Because Add uses TryAdd or first-wins lists, a deleted record can only fill an id that
        // no live record claimed.
        foreach (bool pass in new[] { false, true })   // live first, then deleted-where-missing
            foreach (var (unit, copies) in systemPages)
                foreach (byte[] p in copies)
                {
                    if (SqlPageHeader.Read(p) is not { } h) continue;
                    for (int s = 0; s < h.SlotCount; s++)
                    {
                        int at = h.Slot(p, s);
                        if (at == 0) continue;
                        var r = SqlRecord.Read(p, at, h.RecordLimit);
                        if (r == null || r.IsGhost != pass) continue;
                        catalog.Add(unit, p, r, pass);
                    }
                }
        return catalog;
    }

    // Build the catalogue from bare rows already classified as live or
    // deleted; their identities are folded onto the canonical ones and the
    // allocation-unit map is taken as authoritative.
    public static SqlServerCatalog FromRows(IEnumerable<(long unit, byte[] row, bool deleted)> rows)
    {
        // Rows come from outside any page, so there is no unit map to distrust. TableFor then
        // never treats an allocation unit id as a rowset id.
        var catalog = new SqlServerCatalog { _unitsComplete = true };
        var all = rows.ToList();
        foreach (bool pass in new[] { false, true })
            foreach (var (unit, row, deleted) in all)
            {
                // Same live-then-deleted ordering as Read, which is why the rows are materialised
                // once and walked twice.
                if (deleted != pass) continue;
                // A bare row behind a synthetic 96-byte header, so the record
                // reads at the offset it would have on a page.
                var page = new byte[96 + row.Length];
                // The row goes at offset 96 so that offsets inside the record match its on-page
                // position. The header bytes stay zero and are never read as a header.
                row.CopyTo(page, 96);
                if (SqlRecord.Read(page, 96, page.Length) is { } r)
                    catalog.Add(Canonical(unit), page, r, deleted);
            }
        return catalog;
    }

    // The catalogue records' fixed-section offsets used here:
    //   sysrowsets     id@4 objid@13 indexid@17 compression@39
    //   sysallocunits  id@4 type@12 owner@13
    //   sysschobjs     id@4 type@17 (e.g. "U "), name in the first variable slot
    //   syscolpars     objid@4 subobject@8 colid@10 type@14 usertype@15
    //                  length@19 prec@21 scale@22 collation@23, name in the first variable slot
    //   sysrscols      rowset@4 colid@12 ti@28 maxinrow@38 status@40
    //                  offset@44 nullbit@48 bitpos@52
    private void Add(long unit, byte[] p, SqlRecord r, bool deleted)
    {
        int R = r.Start;
        int I32(int at) => BinaryPrimitives.ReadInt32LittleEndian(p.AsSpan(R + at));
        short I16(int at) => BinaryPrimitives.ReadInt16LittleEndian(p.AsSpan(R + at));
        long I64(int at) => BinaryPrimitives.ReadInt64LittleEndian(p.AsSpan(R + at));
        string Name(int index)
        {
            if (!r.TryVar(p, index, out int at, out int len, out bool nullMark) || nullMark) return "";
            // The length is rounded down to an even count so a torn odd trailing byte cannot split
            // a UTF-16 character.
            return Encoding.Unicode.GetString(p, at, len & ~1);
        }

        switch (unit)
        {
            case SysRowsets:
                if (r.FixedEnd >= 39)
                {
                    long id = I64(4);
                    // Compression is read only when the fixed section reaches past offset 40.
                    // Shorter records get 0.
                    int compression = r.FixedEnd > 40 ? p[R + 39] : 0;
                    // Live records are added first, so a deleted copy only
                    // fills a gap.
                    if (_rowsets.TryAdd(id, new Rowset(id, I32(13), I32(17), compression)) && deleted)
                        _deletedRowsets.Add(id);
                }
                break;
            case SysAllocUnits:
                if (r.FixedEnd >= 45)
                {
                    long id = I64(4);
                    // Live records come first, as for rowsets, so the id is recorded as deleted
                    // only when a ghost is its only source.
                    if (_units.TryAdd(id, new AllocUnit(id, p[R + 12], I64(13))) && deleted)
                        _deletedUnits.Add(id);
                }
                break;
            case SysSchObjs:
                if (r.FixedEnd >= 44)
                {
                    int id = I32(4);
                    string type = Encoding.ASCII.GetString(p, R + 17, 2);
                    _objects.TryAdd(id, new SchObj(id, Name(0), type));
                }
                break;
            case SysColPars:
                if (r.FixedEnd >= 45)
                {
                    // The first record per column id wins.
                    int objectId = I32(4);
                    // A subobject value other than zero marks the row as a parameter. Skipping it
                    // keeps parameter names out of the column list.
                    if (I16(8) != 0) break;   // subobject: a parameter, never a column
                    var column = new ColPar(objectId, I32(10), Name(0),
                        p[R + 14], I16(19), p[R + 21], p[R + 22], I32(23), I32(15));
                    if (!_columns.TryGetValue(objectId, out var list))
                        _columns[objectId] = list = new();
                    // Duplicates come from repeated page copies or from ghosts. A later copy never
                    // replaces the first one for that column id.
                    if (list.All(c => c.ColId != column.ColId)) list.Add(column);
                }
                break;
            case SysRsCols:
                if (r.FixedEnd >= 54)
                {
                    // Only the low 16 bits of the null-bit field are kept.
                    var col = new RsCol(I64(4), I32(12), I32(28), I16(38), I32(40), I16(44), I32(48) & 0xFFFF, p[R + 52]);
                    if (!_rsCols.TryGetValue(col.Rowset, out var list))
                        _rsCols[col.Rowset] = list = new();
                    // The first layout row per column id wins, the same rule as for syscolpars.
                    if (list.All(c => c.ColId != col.ColId)) list.Add(col);
                }
                break;
        }
    }

    /// <summary>True when this allocation unit is an EARLIER copy of a table
    /// whose name is held by a live rowset — sp_rename/ALTER recreate a
    /// rowset under the same object id, leaving the old rows' pages
    /// allocated and full of deleted rows. Detected, not folded: the two
    /// layouts are genuinely different tables, and the later one wins.</summary>
    public bool IsEarlierCopy(long allocUnit)
    {
        // The unit is treated as deleted only when the unit map knows it. Without an entry the
        // allocation unit id is tried directly as a rowset id.
        bool deleted = false;
        Rowset? owner = null;
        if (_units.TryGetValue(allocUnit, out var u))
        {
            deleted = _deletedUnits.Contains(allocUnit);
            _rowsets.TryGetValue(u.Owner, out owner);
        }
        owner ??= _rowsets.GetValueOrDefault(allocUnit);
        if (owner == null) return false;
        // Nothing here is stale: neither the unit nor its rowset came from a deleted record.
        if (!deleted && !_deletedRowsets.Contains(owner.Id)) return false;
        // The unit is an earlier copy only if another live rowset of the same object carries data
        // (index id 0 or 1).
        return _rowsets.Values.Any(o => o.ObjectId == owner.ObjectId && o.IndexId <= 1
            && o.Id != owner.Id && !_deletedRowsets.Contains(o.Id));
    }

    /// <summary>Resolve an allocation unit to a table: name plus columns in
    /// column-id order with NULL maps as catalogued. Null when the unit isn't
    /// a row-data unit of a user table the module can name or shape.</summary>
    public SqlTable? TableFor(long allocUnit, out bool owned, bool derived = false)
    {
        // owned false means the unit belongs to some other table or structure. owned true with a
        // null result means the unit is simply not resolvable.
        owned = true;
        Rowset? rowset = null;
        if (_units.TryGetValue(allocUnit, out var au))
        {
            // Only type 1 units hold in-row data.
            if (au.Type != 1) { owned = false; return null; }   // LOB/IAM belong to their parent's table
            _rowsets.TryGetValue(au.Owner, out rowset);
        }
        // Falling back to the unit id as a rowset id is allowed only when the unit map may be
        // incomplete.
        if (!_unitsComplete)                       // no authoritative unit map: the unit may be the rowset itself
        {
            rowset ??= _rowsets.GetValueOrDefault(allocUnit);
            if (rowset == null) return null;       // not data of any catalogued table
        }
        if (rowset == null) return null;
        // Index ids 0 and 1 are the heap or clustered data. Anything higher is a secondary index.
        if (rowset.IndexId > 1) { owned = false; return null; }   // index unit, not data
        if (!_objects.TryGetValue(rowset.ObjectId, out var obj)) return null;
        // The type is stored as two ASCII characters, so "U " must be trimmed before comparing.
        if (obj.Type.Trim() != "U") { owned = false; return null; }   // views/functions/system tables
        if (!_columns.TryGetValue(obj.Id, out var cols) || cols.Count == 0) return null;
        var ordered = cols.OrderBy(c => c.ColId).ToList();

        // An object whose name slot is empty or null still gets a stable, unique name from its id.
        string name = obj.Name.Length > 0 ? obj.Name : $"Table_{obj.Id}";
        // The rowset's own sysrscols layout when present and wanted; otherwise
        // a layout derived from the column ordinals.
        SqlTable? home = !derived && _rsCols.TryGetValue(rowset.Id, out var rs)
            ? FromRsCols(name, obj.Id, ordered, rs, rowset.Compression)
            : null;
        // This covers both a missing sysrscols layout and one that FromRsCols rejected.
        home ??= Derived(name, obj.Id, ordered, rowset.Compression);
        return home;
    }

    /// <summary>Build a table's layout from its sysrscols rows: leaf offsets,
    /// NULL bits and bit positions as catalogued, names and types from
    /// syscolpars. Null when a column's position is implausible or a
    /// catalogued column has no layout row.</summary>
    private static SqlTable? FromRsCols(string name, int objectId, List<ColPar> cols, List<RsCol> rs, int compression)
    {
        var physical = new List<SqlColumn>();
        var visible = new List<SqlColumn>();
        // The fixed section starts after the 4-byte status header, so a table with only variable
        // columns ends its fixed part at 4.
        int fixedEnd = 4;   // the 4-byte status header — status-only rows extend it no further
        foreach (var r in rs.OrderBy(r => r.ColId))
        {
            var meta = cols.FirstOrDefault(c => c.ColId == r.ColId);
            // Computed columns get a hidden entry so their offsets still count, but they never
            // appear among the visible columns.
            bool computed = (r.Status & 2) != 0;
            SqlColumn column;
            if (meta == null || computed)
            {
                byte type = (byte)(r.Ti & 0xFF);
                column = new SqlColumn($"(hidden {r.ColId})", type, r.MaxInRow,
                    0, 0, 0, r.Offset, r.NullBit, r.BitPos, true, 0);
            }
            else
            {
                column = new SqlColumn(meta.Name, meta.Type, meta.Length, meta.Precision, meta.Scale,
                    meta.Collation, r.Offset, r.NullBit, r.BitPos, false, meta.UserType);
                visible.Add(column);
            }
            // An offset of 0 would overlap the status header, and an offset of 8192 or more lies
            // beyond a page. Either one voids the whole catalogued layout.
            if (column.LeafOffset == 0 || column.NullBit < 0 || column.LeafOffset >= 8192) return null;
            if (!column.IsVariable)
                fixedEnd = Math.Max(fixedEnd, column.LeafOffset + Math.Max(1, SqlValues.FixedSize(column.Type, column.Length, column.Scale)));
            physical.Add(column);
        }
        // Every syscolpars column must have a layout row. A partial layout would shift names onto
        // the wrong values, so null is returned and the derived layout is used instead.
        if (visible.Count != cols.Count) return null;
        return new SqlTable
        {
            Name = name,
            ObjectId = objectId,
            Physical = physical,
            Visible = visible,
            FixedEnd = fixedEnd,
            ColumnCount = physical.Count,
            LayoutSource = "sysrscols",
            Compression = compression,
        };
    }

    /// <summary>Derived layout from syscolpars ordinal + host length: lets
    /// rows be read when sysrscols is absent.</summary>
    private static SqlTable Derived(string name, int objectId, List<ColPar> cols, int compression)
    {
        var physical = new List<SqlColumn>();
        int fixedEnd = 4;
        int bcsAt = -1;
        // Starting at 8 means the first bit column always opens a fresh byte.
        int bcsUsed = 8;
        int varIndex = 0;
        int ordinal = 0;
        foreach (var c in cols)
        {
            ordinal++;
            int offset; int bitPos = 0;
            // Variable columns get negative offsets that count their slots: -1, -2 and so on, in
            // column-id order.
            if (SqlValues.IsVariableType(c.Type) || c.Length < 0) { offset = -(++varIndex); }
            else if (c.Type == 104)   // bit
            {
                // Bits pack eight to a byte in column order. With 9 bit columns and nothing else,
                // bytes 4 and 5 are used, the ninth bit sits at byte 5 position 0, and the fixed
                // end is 6.
                if (bcsUsed == 8) { bcsAt = fixedEnd++; bcsUsed = 0; }
                offset = bcsAt; bitPos = bcsUsed++;
            }
            else
            {
                offset = fixedEnd;
                fixedEnd += SqlValues.FixedSize(c.Type, c.Length, c.Scale);
            }
            // The null bit is the 1-based ordinal, on the assumption that columns were never
            // dropped or reordered.
            physical.Add(new SqlColumn(c.Name, c.Type, c.Length, c.Precision, c.Scale, c.Collation, offset, ordinal, bitPos, false, c.UserType));
        }
        return new SqlTable
        {
            Name = name,
            ObjectId = objectId,
            Physical = physical,
            Visible = physical,
            FixedEnd = fixedEnd,
            ColumnCount = physical.Count,
            LayoutSource = "syscolpars",
            Compression = compression,
        };
    }

    private sealed record SchObj(int Id, string Name, string Type);
    private sealed record ColPar(int ObjectId, int ColId, string Name, byte Type, short Length, byte Precision, byte Scale, int Collation, int UserType);
    private sealed record Rowset(long Id, int ObjectId, int IndexId, int Compression);
    private sealed record AllocUnit(long Id, byte Type, long Owner);
    private sealed record RsCol(long Rowset, int ColId, int Ti, short MaxInRow, int Status, short Offset, int NullBit, int BitPos);

    private readonly Dictionary<int, SchObj> _objects = new();
    private readonly Dictionary<int, List<ColPar>> _columns = new();
    private readonly Dictionary<long, Rowset> _rowsets = new();
    private readonly Dictionary<long, AllocUnit> _units = new();
    private readonly Dictionary<long, List<RsCol>> _rsCols = new();
    // Units and rowsets known only from deleted catalogue records.
    private readonly HashSet<long> _deletedUnits = new();
    private readonly HashSet<long> _deletedRowsets = new();

    /// <summary>Catalogue ids of the system tables themselves.</summary>
    public static readonly long[] SystemUnits = { SysAllocUnits, SysRowsets, SysSchObjs, SysColPars, SysRsCols };
}
