namespace DataRecoveryPro.Core.Repair.Databases;

/// <summary>A column as it will be declared in the rebuilt schema.</summary>
internal sealed record SqliteColumn(string Name, string DeclaredType, bool Stored, bool RowidAlias)
{
    /// <summary>SQLite's column type affinity (spec §3.1.1), derived from the declared type.</summary>
    public SqlAffinity Affinity
    {
        get
        {
            // Matching is case-insensitive and by substring, so "varchar(20)" yields Text.
            var t = DeclaredType.ToUpperInvariant();
            // Rule order matters: "INT" wins over everything, so "POINT" or "TINYTEXT" give
            // Integer, and "CHARINT" gives Integer, not Text.
            if (t.Contains("INT", StringComparison.Ordinal)) return SqlAffinity.Integer;
            if (t.Contains("CHAR", StringComparison.Ordinal) || t.Contains("CLOB", StringComparison.Ordinal)
                || t.Contains("TEXT", StringComparison.Ordinal)) return SqlAffinity.Text;
            // An empty declared type maps to Blob; this check must stay after the Text rule and
            // before Real.
            if (t.Length == 0 || t.Contains("BLOB", StringComparison.Ordinal)) return SqlAffinity.Blob;
            if (t.Contains("REAL", StringComparison.Ordinal) || t.Contains("FLOA", StringComparison.Ordinal)
                || t.Contains("DOUB", StringComparison.Ordinal)) return SqlAffinity.Real;
            // Anything unmatched, such as "DECIMAL" or "BOOLEAN", falls to Numeric.
            return SqlAffinity.Numeric;
        }
    }
}

/// <summary>A table whose root page verified; the unit <see cref="SqliteRepairer"/> rebuilds.</summary>
internal sealed class SqlTableDefinition
{
    public required string Name { get; init; }
    public required IReadOnlyList<SqliteColumn> Columns { get; init; }
    public bool WithoutRowid { get; init; }
    public required string RelaxedSql { get; init; }

    /// <summary>Column indices forming the PRIMARY KEY (empty: the rowid is the key).</summary>
    public IReadOnlyList<int> PrimaryKey { get; init; } = Array.Empty<int>();

    /// <summary>Index of the rowid-alias (INTEGER PRIMARY KEY) column, or -1.</summary>
    public int RowidAliasIndex => Columns.ToList().FindIndex(c => c.RowidAlias);

    /// <summary>
    /// Counts only stored columns, so it can be lower than Columns.Count.
    /// </summary>
    public int StoredCount => Columns.Count(c => c.Stored);

    /// <summary>
    /// Keeps declaration order, which the rebuilt table's column order follows.
    /// </summary>
    public IReadOnlyList<SqliteColumn> StoredColumns => Columns.Where(c => c.Stored).ToList();

    /// <summary>True if any constraint was stripped.</summary>
    public bool ConstraintsRelaxed { get; init; }

    /// <summary>True if declared AUTOINCREMENT; creating the plain twin materializes sqlite_sequence.</summary>
    public bool Autoincrement { get; init; }

    /// <summary>The rebuilt table's DDL: stored columns only, plain, rowids kept.</summary>
    public string PlainSql(string name) =>
        "CREATE TABLE " + SqliteSchema.Quote(name) + "(" + string.Join(", ", StoredColumns.Select(c =>
            SqliteSchema.Quote(c.Name) + (c.DeclaredType.Length > 0 ? " " + c.DeclaredType : ""))) + ")";
}
