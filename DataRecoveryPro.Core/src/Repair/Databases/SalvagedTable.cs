using System.Collections;

namespace DataRecoveryPro.Core.Repair.Databases;

/// <summary>
/// One row the salvage recovered, tagged with the page it came from and
/// whether its record ran out of bytes before every column could be read.
/// </summary>
internal sealed record SalvagedRow(long Rowid, SqlValue[] Values, bool Partial, long Page);

/// <summary>
/// Compares rows by what their values are rather than by where they lay.  A
/// vacuum or autovacuum run can copy a row to a new page while leaving its
/// old bytes behind, and a page merge can carry the same row onto another
/// page entirely, so the same row can turn up more than once.
/// </summary>
internal sealed class RowComparer : IEqualityComparer<SqlValue[]>
{
    /// <summary>
    /// The one comparer, shared by every table.
    /// </summary>
    public static readonly RowComparer Instance = new();

    /// <summary>
    /// True when two rows hold the same values.
    /// </summary>
    /// <param name="x">One of the rows.</param>
    /// <param name="y">The other.</param>
    public bool Equals(SqlValue[]? x, SqlValue[]? y)
    {
        // Two null rows are never equal here, not even to each other.
        return x is not null && y is not null && SqliteSalvage.SameValues(x, y);
    }

    /// <summary>
    /// A hash that agrees with Equals, so a HashSet can see it holds the row
    /// already.
    /// </summary>
    /// <param name="row">The row.</param>
    public int GetHashCode(SqlValue[] row)
    {
        var hash = new HashCode();
        foreach (var value in row)
        {
            // The kind goes in first, so an integer and a text that share bytes or bits still hash
            // apart, and a null value adds only its kind.
            hash.Add(value.Kind);

            switch (value.Kind)
            {
                case SqlKind.Integer: hash.Add(value.Integer); break;
                // The double is hashed by its bit pattern, so the hash depends on the exact bits
                // of the value.
                case SqlKind.Real: hash.Add(BitConverter.DoubleToInt64Bits(value.Real)); break;
                case SqlKind.Text:
                case SqlKind.Blob:
                    // Only the first 64 bytes are hashed, which keeps long text and blobs cheap to
                    // hash. Values that differ only past byte 64 share a hash, and Equals decides
                    // between them.
                    hash.AddBytes(value.Bytes.AsSpan(0, Math.Min(64, value.Bytes.Length)));
                    // The length separates values that share their first 64 bytes but differ in
                    // size.
                    hash.Add(value.Bytes.Length);
                    break;
            }
        }

        return hash.ToHashCode();
    }
}

/// <summary>
/// One row of sqlite_schema: what a table or view is called, the page its
/// b-tree starts on, and the SQL that defines it.
/// </summary>
internal sealed record SchemaEntry(string Type, string Name, string TableName, long RootPage, string Sql);

/// <summary>
/// One table, rebuilt from whatever the scan found on its b-tree's pages.
/// </summary>
internal sealed class SalvagedTable
{
    private bool _indexed;

    /// <summary>The table's name.</summary>
    public required string Name { get; init; }

    /// <summary>sqlite_schema's own row for it, when that page survived.</summary>
    public SchemaEntry? Entry { get; init; }

    /// <summary>The definition that row carries, when its SQL could be read.</summary>
    public SqlTableDefinition? Definition { get; init; }

    /// <summary>
    /// Rows keyed by rowid.
    /// </summary>
    public Dictionary<long, SalvagedRow> Rows { get; } = [];

    /// <summary>
    /// The values of the live rows, compared by value; filled by
    /// <see cref="IndexLiveRows"/>.
    /// </summary>
    public HashSet<SqlValue[]> Live { get; } = new(RowComparer.Instance);

    /// <summary>Rows already seen, compared by value.</summary>
    public HashSet<SqlValue[]> Seen { get; } = new(RowComparer.Instance);

    /// <summary>
    /// Rows recovered from freed pages.
    /// </summary>
    public List<SalvagedRow> Deleted { get; } = [];

    /// <summary>
    /// Rows from a WITHOUT ROWID table, which have no rowid to key them by.
    /// </summary>
    public List<SalvagedRow> KeyedRows { get; } = [];

    /// <summary>
    /// Pages whose rows could no longer be reached from the table's b-tree.
    /// </summary>
    public int OrphanPages { get; set; }

    /// <summary>The records whose tail ran off the page before it could be closed.</summary>
    public int PartialRows { get; set; }

    /// <summary>Cells that failed their checks.</summary>
    public int Problems { get; set; }

    /// <summary>
    /// True for a lost-and-found table, whose columns start with the source
    /// page and the original rowid.
    /// </summary>
    public bool LostAndFound { get; init; }

    /// <summary>
    /// Names the table's columns: the definition's names where there are
    /// any, and generic names for the rest up to <paramref name="count"/>.
    /// </summary>
    public IReadOnlyList<string> ColumnNames(int count)
    {
        var names = new List<string>();

        // A lost-and-found table takes its two leading names from here and never from a
        // definition.
        if (LostAndFound)
        {
            names.AddRange(["source_page", "original_rowid"]);
        }
        else if (Definition is not null)
        {
            // In a rowid table the rowid is an alias of the INTEGER PRIMARY
            // KEY – that column is recorded as null and takes the row's id in
            // its place.  In a WITHOUT ROWID table the primary key is a real
            // index key, so those columns are in the record as ordinary
            // values and every one of them belongs here.
            var columns = Definition.WithoutRowid
                ? Definition.Columns.Where(c => c.Stored).ToList()
                : Definition.StoredColumns.ToList();
            names.AddRange(columns.Select(c => c.Name));
        }

        // For lost-and-found, count includes the two leading columns, so generic names cover only
        // the rest.
        var target = LostAndFound ? count - 2 : count;
        // The generic numbering starts after the named columns and ignores the two leading ones.
        // With count 5, lost-and-found gives source_page, original_rowid, c1, c2, c3. A definition
        // with 3 names gives those names, then c4 and c5. When count is below the number of names,
        // nothing is trimmed.
        for (int i = names.Count - (LostAndFound ? 2 : 0); i < target; i++)
        {
            names.Add("c" + (i + 1));
        }

        return names;
    }

    /// <summary>
    /// Makes Live hold every live row, once.
    /// </summary>
    public void IndexLiveRows()
    {
        // After the first call this returns at once, so rows added to Rows later never reach Live.
        if (_indexed)
        {
            return;
        }

        _indexed = true;

        foreach (var row in Rows.Values)
        {
            // Rows with equal values collapse into one entry, whatever their rowids.
            Live.Add(row.Values);
        }
    }
}
