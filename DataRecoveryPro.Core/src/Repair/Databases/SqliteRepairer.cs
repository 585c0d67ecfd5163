using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using DataRecoveryPro.Core.Devices;
using DataRecoveryPro.Core.Diagnostics;
using DataRecoveryPro.Core.Scanning;

namespace DataRecoveryPro.Core.Repair.Databases;

/// <summary>Recovers SQLite databases: the rows, in whatever table or index they were.</summary>
/// <remarks>
/// A SQLite database on the drive is most often a database that was damaged or deleted while
/// it was being used — an application's local database, a phone's message store, a program's
/// settings — and then had its storage reused. Every page of it carries what it is, which is
/// what a recovered database needs: its pages knit into their tables along the pages' own
/// pointers when they are intact, and by the shape of their rows where they are not (see
/// <see cref="SqliteSalvage"/>), the rows each of them still holds read in full, and written
/// back as a database a program opens and queries.
///
/// A table too large to rebuild here is saved as comma-separated values rather than left out;
/// and the schema's views and triggers travel in the file, so that a program opening the
/// rebuilt database finds the objects its tables' queries can see.
/// </remarks>
public sealed class SqliteRepairer : IFileRepairer
{
    private static readonly HashSet<string> Extensions = new()
    {
        "sqlite", "sqlite3", "db", "db3", "s3db", "sqlitedb", "sl3",
    };

    public string Name => "SQLite Database Repair";
    IReadOnlySet<string> IFileRepairer.Extensions => Extensions;

    public int Order => 50;

    public bool Applies(RecoverableFile file) => Extensions.Contains(file.Extension) &&
        (file.IsDamaged || file.Confidence == RecoveryConfidence.Partial);

    public IReadOnlyList<RecoverableFile> Repair(ISectorReader reader, RecoverableFile file, Func<int> nextId, CancellationToken cancellation) =>
        // Each database repaired this way gets an output allowance of its own.
        Repair(reader, file, nextId, cancellation, new LiteralBudget(64L * 1024 * 1024));

    internal IReadOnlyList<RecoverableFile> Repair(ISectorReader reader, RecoverableFile file, Func<int> nextId,
        CancellationToken cancellation, LiteralBudget budget)
    {
        if (file.SizeInBytes < 512L) return Array.Empty<RecoverableFile>();
        var head = FileContent.ReadRange(reader, file, 0, 16);
        // A compound document is not a SQLite database.
        if (head.Length >= 8 && BinaryPrimitives.ReadUInt64BigEndian(head) == 0xD0CF11E0A1B11AE1UL) return Array.Empty<RecoverableFile>();

        var unreadable = new List<(long, int)>();
        // Read up to the cap rather than the size the signature recorded: a damaged file can
        // claim far more than the media holds.
        var data = Salvage.ReadAll(reader, file, 512L * 1024 * 1024, unreadable, cancellation);
        // A read stopped at the cap is shorter than the recorded size; such a database never takes
        // the whole or header-only paths, because pages past the cap are missing.
        bool partRead = file.SizeInBytes > data.Length;
        var check = SqliteSalvage.Analyse(data, unreadable, false, cancellation);
        if (check is null)
        {
            AuditLog.Info("repair", $"'{file.Name}' is not a SQLite database that can be read; not repaired.");
            return Array.Empty<RecoverableFile>();
        }
        // A database that opens and checks out whole needs no repair, and the whole
        // document — every row — travels with everything else as it is.
        if (check.Whole && !partRead) return Array.Empty<RecoverableFile>();

        // When every tree of the database checks out, only the header may be wrong: it is
        // written back from what the rest of the file says, and the database as it was is
        // what comes back.
        if (check.TreesWhole && !partRead)
        {
            var mended = MendHeader(reader, file, data, check, unreadable, nextId, budget, cancellation);
            if (mended is not null) return [mended];
        }

        var salvage = SqliteSalvage.Analyse(data, unreadable, true, cancellation);
        if (salvage is null) return Array.Empty<RecoverableFile>();
        return Rebuild(file, salvage, partRead, nextId, budget, cancellation);
    }

    /// <summary>
    /// Writes the header back from what the database's own pages say, when every tree of it
    /// checks out — and hands back the database as it was, which is what a recovery is.
    /// </summary>
    /// <remarks>
    /// What is written again is what the header says about the file rather than about its pages:
    /// the magic, the page size, the format versions, the reserved space and payload fractions,
    /// the change counter, the page count, the freelist's first trunk and size, the schema format,
    /// the text encoding and the bytes reserved for expansion. A broken freelist is made again
    /// from the pages nothing uses, unless the database keeps a pointer map; such a database is
    /// rebuilt instead.
    /// </remarks>
    private static RecoverableFile? MendHeader(ISectorReader reader, RecoverableFile file, byte[] data,
        SqliteSalvage check, List<(long Offset, int Length)> unreadable, Func<int> nextId, LiteralBudget budget,
        CancellationToken cancellation)
    {
        var image = check.Image;
        var header = check.Header;
        int pageSize = image.PageSize;
        // A database whose freelist is broken and that keeps a pointer map cannot be put
        // right here; it is rebuilt instead.
        if (check.FreelistBroken && header.LargestRoot != 0) return null;

        var pages = new Dictionary<long, byte[]>();
        uint trunk = header.FreelistTrunk;
        uint free = (uint)check.FreePages.Count;
        if (check.FreelistBroken)
        {
            // Every page nothing uses is put back into a new freelist of trunk pages.
            var rows = check.PagesForFreelist();
            // Each trunk page spends its first eight bytes on the next-trunk pointer and the leaf
            // count, and the rest holds four-byte leaf numbers; with 4096 usable bytes that is
            // 1024 - 8 = 1016 leaves.
            int slots = image.Usable / 4 - 8;
            trunk = 0;
            free = (uint)rows.Count;
            var previous = 0L;
            // Each pass takes one page as a trunk and the next pages, up to the slot count, as its
            // leaves, so the counter moves on by one plus the leaves.
            for (int i = 0; i < rows.Count;)
            {
                var page = rows[i++];
                var trunkPage = new byte[pageSize];
                // The last trunk may hold fewer leaves than it has slots, or none, when the pages
                // run out.
                int leaves = Math.Min(slots, rows.Count - i);
                BinaryPrimitives.WriteUInt32BigEndian(trunkPage.AsSpan(4), (uint)leaves);
                for (int j = 0; j < leaves; j++) BinaryPrimitives.WriteUInt32BigEndian(trunkPage.AsSpan(8 + 4 * j), (uint)rows[i + j]);
                i += leaves;
                pages[page] = trunkPage;
                // The first trunk becomes the header's freelist head; each later trunk is chained
                // from the one before it through the first four bytes of that earlier page, and
                // the last trunk keeps a zero pointer.
                if (previous == 0) trunk = (uint)page;
                else BinaryPrimitives.WriteUInt32BigEndian(pages[previous], (uint)page);
                previous = page;
            }
        }

        // Only the first hundred bytes are the header; they are copied so that fields the mend
        // leaves alone, such as the user version and application id, keep their values as found.
        var mended = data[..100].ToArray();
        SqliteFormat.Magic.CopyTo(mended, 0);
        // The page size field is two bytes, so a 65536-byte page is stored as 1; every other size
        // from 512 to 32768 fits as it is.
        BinaryPrimitives.WriteUInt16BigEndian(mended.AsSpan(16), (ushort)(pageSize == 65536 ? 1 : pageSize));
        mended[18] = mended[18] is 1 or 2 ? mended[18] : (byte)1;
        mended[19] = mended[19] is 1 or 2 ? mended[19] : (byte)1;
        // The reserved space is whatever the page size exceeds the usable size by, so a 4096-byte
        // page with 4072 usable bytes writes 24.
        mended[20] = (byte)(pageSize - image.Usable);
        // The maximum and minimum embedded payload fractions and the leaf payload fraction are
        // fixed at 64, 32 and 32, whatever the header held.
        mended[21] = 64;
        mended[22] = 32;
        mended[23] = 32;
        // The change counter is kept, but never zero.
        uint counter = Math.Max(1u, header.ChangeCounter);
        BinaryPrimitives.WriteUInt32BigEndian(mended.AsSpan(24), counter);
        BinaryPrimitives.WriteUInt32BigEndian(mended.AsSpan(28), (uint)image.PageCount);
        BinaryPrimitives.WriteUInt32BigEndian(mended.AsSpan(32), trunk);
        BinaryPrimitives.WriteUInt32BigEndian(mended.AsSpan(36), free);
        // Only schema formats 1 to 4 are kept; any other value is replaced with 4.
        if (header.SchemaFormat is < 1 or > 4) BinaryPrimitives.WriteUInt32BigEndian(mended.AsSpan(44), 4u);
        // An encoding of zero means none was known; it is written as 1.
        BinaryPrimitives.WriteUInt32BigEndian(mended.AsSpan(56), (uint)(check.Encoding == 0 ? 1 : check.Encoding));
        // The bytes SQLite reserves for expansion must be zero.
        mended.AsSpan(72, 20).Clear();
        // The version-valid-for number matches the change counter.
        BinaryPrimitives.WriteUInt32BigEndian(mended.AsSpan(92), counter);
        // A zero library version number is filled in so the field is never left empty; a value
        // already there is kept.
        if (BinaryPrimitives.ReadUInt32BigEndian(mended.AsSpan(96)) == 0) BinaryPrimitives.WriteUInt32BigEndian(mended.AsSpan(96), 3045000u);
        // The mended header and the new freelist pages are laid over the buffer that was read, so
        // the same bytes can be checked again before anything is written.
        var savedHeader = data[..100].ToArray();
        var savedPages = pages.ToDictionary(p => p.Key, p => data.AsSpan((int)((p.Key - 1) * pageSize), pageSize).ToArray());
        mended.CopyTo(data, 0);
        foreach (var (page, bytes) in pages) bytes.CopyTo(data, (page - 1) * pageSize);

        // The corrected database must check out whole. Pages the drive could not read are
        // written from what was read of them; everything else is copied from the drive.
        var revised = SqliteSalvage.Analyse(data, unreadable, false, cancellation);
        // The page count must not change, or the pieces built below from the first check's page
        // count would no longer match the database that was checked.
        if (revised is null || !revised.Whole || revised.Image.PageCount != image.PageCount)
        {
            // The bytes as read are put back, so the rebuild sees the database as found.
            foreach (var (page, bytes) in savedPages) bytes.CopyTo(data, (page - 1) * pageSize);
            savedHeader.CopyTo(data, 0);
            AuditLog.Info("repair", $"'{file.Name}': its header was corrected, but the database still does not check whole; it is rebuilt instead.");
            return null;
        }
        foreach (var (offset, length) in unreadable)
        {
            // The arithmetic spans every page a gap touches; a gap from byte 5000 running 200
            // bytes on 4096-byte pages covers page 2 only, so page 2 is kept from the buffer.
            long last = (offset + length - 1) / pageSize + 1;
            for (long page = offset / pageSize + 1; page <= last && page <= image.PageCount; page++)
                pages.TryAdd(page, data.AsSpan((int)((page - 1) * pageSize), pageSize).ToArray());
        }
        var pieces = new List<Salvage.Piece>();
        long runStart = -1;
        for (long page = 1; page <= image.PageCount; page++)
        {
            long at = (page - 1) * pageSize;
            // Page 1 never joins a run copied from the drive, because its first hundred bytes
            // always come from the mended header.
            if (page > 1 && !pages.ContainsKey(page)) { if (runStart < 0) runStart = at; continue; }
            // Consecutive pages copied from the drive are joined into one piece, so a database
            // with no rebuilt pages past the first becomes three pieces in all.
            if (runStart >= 0) { pieces.Add(Salvage.Piece.Source(runStart, at - runStart)); runStart = -1; }
            if (pages.TryGetValue(page, out var rebuilt))
            {
                // The first page carries the corrected header in its first hundred bytes.
                if (page == 1) Array.Copy(mended, rebuilt, 100);
                pieces.Add(Salvage.Piece.Own(rebuilt));
            }
            else { pieces.Add(Salvage.Piece.Own(mended)); pieces.Add(Salvage.Piece.Source(100, pageSize - 100)); }
        }
        // A run still open at the last page reaches the end of the database.
        if (runStart >= 0) pieces.Add(Salvage.Piece.Source(runStart, image.PageCount * pageSize - runStart));

        // The notes say plainly that the header was put together again.
        var notes = new List<string>
        {
            "Reconstructed: every table, index and page of the database reads whole, but its header " +
            $"was damaged — {string.Join("; ", check.HeaderProblems)}. The header was corrected" +
            $"{(check.FreelistBroken ? $" and the list of free pages made again from the {free:N0} pages nothing uses" : "")}; " +
            "every other byte is the database as found.",
            $"{image.PageCount:N0} pages of {pageSize:N0} bytes; {check.Tables.Count:N0} tables, " +
            $"{check.Tables.Sum(t => t.Rows.Count + t.KeyedRows.Count):N0} rows.",
            $"Found at byte {file.DataOffset:N0} (0x{file.DataOffset:X}) of the drive.",
        };
        var repaired = Salvage.Spliced(reader, file, nextId(), pieces, budget, RecoveryConfidence.Good, "Header Repaired", notes);
        if (repaired is not null)
            AuditLog.Info("repair", $"SQLite database '{file.Name}': header repaired ({string.Join("; ", check.HeaderProblems)}).");
        return repaired;
    }

    /// <summary>Writes a database of the salvaged rows, and saves anything too large to do that with as CSV.</summary>
    private static IReadOnlyList<RecoverableFile> Rebuild(RecoverableFile file, SqliteSalvage salvage, bool partRead,
        Func<int> nextId, LiteralBudget budget, CancellationToken cancellation)
    {
        // Tables, their deleted rows, and the rows no table claimed, need names of their own
        // among one another.
        var taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var t in salvage.Tables) taken.Add(t.Name);
        // Names are matched without regard to case. A clash gets a number added, starting at 2, so
        // a second 'orders_deleted' becomes 'orders_deleted_2'.
        string Reserve(string name) { string n = name; int k = 2; while (taken.Contains(n)) n = $"{name}_{k++}"; taken.Add(n); return n; }
        var text = salvage.Text;

        // Every salvaged table becomes one relation: the ones a table definition named keep
        // their columns and their definitions; the rest get generic column names.
        var outputs = new List<Output>();
        var statistics = new List<string>();
        bool autoIncrementUsed = false;
        foreach (var table in salvage.Tables)
        {
            cancellation.ThrowIfCancellationRequested();
            if (table.Name.StartsWith("sqlite_stat", StringComparison.OrdinalIgnoreCase))
            {
                // Statistics tables are left out; SQLite makes them again with ANALYZE.
                statistics.Add(table.Name); continue;
            }
            var sql = table.Definition;
            if (table.LostAndFound)
            {
                // Rows whose pages no surviving table claims, grouped by how many values
                // they carry.
                int width = table.KeyedRows.Count == 0 ? 2 : table.KeyedRows.Max(r => r.Values.Length);
                var names = table.ColumnNames(width);
                var columnDdl = string.Join(", ", names.Select((c, i) => SqliteSchema.Quote(c) + (i < 2 ? " INTEGER" : "")));
                outputs.Add(new Output(table.Name, $"CREATE TABLE {SqliteSchema.Quote(table.Name)}({columnDdl})", Numbered(table.KeyedRows), names, -1));
                continue;
            }
            if (sql is null)
            {
                // A table whose definition was not among the schema that survived: what a
                // program needs is rows it can read, with no column claimed that the
                // database never said.
                int width = table.Rows.Count == 0 ? 1 : table.Rows.Values.Max(r => r.Values.Length);
                var names = Enumerable.Range(1, width).Select(i => "c" + i).ToList();
                // sqlite_sequence keeps its saved definition where there is one.
                var fallbackDefinition = table.Name.Equals("sqlite_sequence", StringComparison.OrdinalIgnoreCase)
                    ? table.Entry?.Sql ?? $"CREATE TABLE {SqliteSchema.Quote(table.Name)}({string.Join(", ", names.Select(SqliteSchema.Quote))})"
                    : $"CREATE TABLE {SqliteSchema.Quote(table.Name)}({string.Join(", ", names.Select(SqliteSchema.Quote))})";
                outputs.Add(new Output(table.Name, fallbackDefinition, ByRowid(table), names, -1));
                continue;
            }
            if (sql.WithoutRowid)
            {
                // A WITHOUT ROWID table's records hold the primary key columns first; the
                // values are put back in the order of the table's stored columns.
                var kept = sql.Columns.Select((c, i) => (c, i)).Where(x => x.c.Stored).Select(x => x.i).ToList();
                // The primary key positions come first, in key order, and the remaining stored
                // columns follow, which is the order of values in each record.
                var order = sql.PrimaryKey.Concat(kept.Where(i => !sql.PrimaryKey.Contains(i))).ToList();
                var rows = new List<(long, SqlValue[])>();
                long label = 1;
                foreach (var row in table.KeyedRows)
                {
                    var values = new SqlValue[kept.Count];
                    for (int i = 0; i < order.Count && i < row.Values.Length; i++)
                    {
                        int slot = kept.IndexOf(order[i]);
                        // Values at positions with no stored column are dropped, and a short
                        // record leaves its trailing columns null.
                        if (slot >= 0) values[slot] = row.Values[i];
                    }
                    rows.Add((label++, values));
                }
                outputs.Add(new Output(table.Name, sql.RelaxedSql, rows, kept.Select(i => sql.Columns[i].Name).ToList(), -1));
                continue;
            }
            int alias = SqliteSalvage.AliasIndex(sql);
            autoIncrementUsed |= sql.Autoincrement;
            // The definition as saved is kept only when its constraints needed no relaxing;
            // otherwise the relaxed form is used, so that every salvaged row can be inserted.
            var stored = table.Entry?.Sql is { } definition && !sql.ConstraintsRelaxed ? definition : sql.RelaxedSql;
            outputs.Add(new Output(table.Name, stored, ByRowid(table), sql.StoredColumns.Select(c => c.Name).ToList(), alias));
            if (table.Deleted.Count > 0)
            {
                var deleted = Reserve(table.Name + "_deleted");
                var rows = new List<(long, SqlValue[])>();
                long label = 1;
                foreach (var row in table.Deleted)
                {
                    var values = row.Values.ToArray();
                    // The rowid alias column is given the rowid the deleted cell carried, unless
                    // that rowid was not known, which is marked by long.MinValue.
                    if (alias >= 0 && alias < values.Length && row.Rowid != long.MinValue) values[alias] = SqlValue.Int(row.Rowid);
                    rows.Add((label++, values));
                }
                outputs.Add(new Output(deleted, sql.PlainSql(deleted), rows, sql.StoredColumns.Select(c => c.Name).ToList(), -1));
            }
        }

        // A table whose rows can take sequence numbers needs sqlite_sequence too, or every
        // insert on those tables starts counting from one as if the numbers never ran past.
        if (autoIncrementUsed && outputs.All(o => !o.Name.Equals("sqlite_sequence", StringComparison.OrdinalIgnoreCase)))
            outputs.Add(new Output("sqlite_sequence", "CREATE TABLE sqlite_sequence(name,seq)", new(),
                new[] { "name", "seq" }, -1));

        // The schema's views and triggers travel in their saved form. Index definitions
        // are not carried; a program that needs them can create them again.
        var schema = salvage.Schema.Where(e => e.Type is "view" or "trigger" && e.Sql is not null && SqliteSchema.IsWellFormed(e.Sql))
            .Select(e => new SqliteOutputObject(e.Type, e.Name, e.TableName, e.Sql!)).ToList();
        var indexes = salvage.Schema.Where(e => e.Type == "index" && e.Sql is not null).Select(e => e.Name).ToList();
        var virtualTables = salvage.Schema.Where(e => e.Type == "table" && e.Sql is not null && SqliteSchema.IsVirtual(e.Sql!)).Select(e => e.Name).ToList();
        var reasons = Reasons(file, salvage, outputs, partRead, indexes, virtualTables, statistics);

        // Good confidence needs every damage counter at zero and the whole file read; anything
        // less is marked partial.
        bool rebuilt = !salvage.SchemaDamaged && salvage.DamagedTreePages == 0 && salvage.LostCells == 0 &&
                       salvage.UnreadablePages == 0 && !salvage.Truncated && salvage.OrphanPagesUnassigned == 0 &&
                       salvage.Tables.All(t => t.PartialRows == 0) && !partRead;
        var confidence = rebuilt ? RecoveryConfidence.Good : RecoveryConfidence.Partial;

        byte[]? written = SqliteWriter.Build(salvage.Image.PageSize, salvage.Encoding, salvage.Header.UserVersion,
            salvage.Header.ApplicationId, outputs.Select(o => new SqliteOutputTable(o.Name, o.Sql, o.Rows)).ToList(), schema, budget.Remaining, cancellation);
        // The output allowance is taken only after the database is built, so a build that fails or
        // that would overrun the allowance falls through to CSV.
        if (written is not null && budget.TryTake(written.Length))
        {
            AuditLog.Info("repair", $"SQLite database '{file.Name}' rebuilt: {outputs.Count} tables, {outputs.Sum(o => o.Rows.Count):N0} rows.");
            return [Salvage.Made(file, nextId(), file.Name, null, written, confidence, "Database Rebuilt",
                [$"Reconstructed: {Damage(salvage)} A new database was written with every row that could still be read.", ..reasons])];
        }

        // Too large to build as one, or to buffer whole: each table is saved as
        // comma-separated values instead, named as its table was named.
        var folder = Salvage.Folder(file, []);
        var pieces = new List<RecoverableFile>();
        int abridged = 0;
        foreach (var o in outputs)
        {
            cancellation.ThrowIfCancellationRequested();
            if (o.Rows.Count == 0) continue;
            var sb = new StringBuilder();
            // Rows wider than the named columns get generic names after them, such as c5 and c6.
            int width = Math.Max(o.Columns.Count, o.Rows.Max(r => r.Item2.Length));
            Salvage.CsvLine(sb, Enumerable.Range(0, width).Select(i => i < o.Columns.Count ? o.Columns[i] : "c" + (i + 1)));
            int included = 0;
            foreach (var (rowid, values) in o.Rows)
            {
                // The text is reckoned at up to three times its length in bytes, plus room for one
                // more line; when the next line might not fit, the table is cut short there.
                if ((sb.Length + 1024L) * 3 > budget.Remaining) break;
                // The alias column is written from the rowid, because the stored value in that
                // slot may be null.
                Salvage.CsvLine(sb, Enumerable.Range(0, width).Select(i => i == o.AliasColumn ? rowid.ToString(CultureInfo.InvariantCulture) : i < values.Length ? values[i].ToCsv(text) : null));
                included++;
            }
            var bytes = Salvage.CsvBytes(sb);
            // Once a table no longer fits in what remains of the allowance, this and every later
            // table are left out.
            if (!budget.TryTake(bytes.Length)) break;
            if (included < o.Rows.Count) abridged++;
            pieces.Add(Salvage.Made(file, nextId(), Salvage.SafeName(o.Name, 100) + ".csv", folder, bytes,
                included == o.Rows.Count ? confidence : RecoveryConfidence.Partial, "Table Saved As CSV",
                [$"Salvaged from the damaged database '{file.Name}': table '{o.Name}', {included:N0} of {o.Rows.Count:N0} rows."
                 + (o.Name.EndsWith("_deleted", StringComparison.Ordinal) ? " These rows had been deleted and were still on the database's pages." : ""), ..reasons]));
        }
        AuditLog.Info("repair", $"SQLite database '{file.Name}' too large to rebuild here; {pieces.Count} tables saved as CSV" +
                                (abridged > 0 ? $", {abridged} cut short at the size limit." : "."));
        return pieces;
    }

    private static List<(long, SqlValue[])> ByRowid(SalvagedTable table) =>
        table.Rows.Values.OrderBy(r => r.Rowid).Select(r => (r.Rowid, r.Values)).ToList();

    private static List<(long, SqlValue[])> Numbered(List<SalvagedRow> rows)
    {
        var result = new List<(long, SqlValue[])>(rows.Count);
        long n = 1;
        foreach (var r in rows) result.Add((n++, r.Values));
        return result;
    }

    private static string Damage(SqliteSalvage s)
    {
        var parts = new List<string>();
        if (s.Truncated) parts.Add("the file is cut short");
        if (s.SchemaDamaged) parts.Add("its list of tables is damaged");
        if (s.DamagedTreePages > 0) parts.Add($"{s.DamagedTreePages:N0} of its pages are damaged");
        if (s.UnreadablePages > 0) parts.Add($"{s.UnreadablePages:N0} pages could not be read from the drive");
        if (parts.Count == 0 && s.Problems.Count > 0) parts.Add(s.Problems[0].TrimEnd('.').ToLowerInvariant());
        if (s.HeaderProblems.Count > 0) parts.Add("its header is damaged");
        return parts.Count == 0 ? "the database's structure was damaged." : "the database's structure was damaged — " + string.Join(", ", parts) + ".";
    }

    /// <summary>
    /// States plainly what was put back and what was lost — deleted rows recovered, rows from
    /// pages no table claims, values cut short by damage, or indexes and statistics not carried
    /// over — because a user must know what a recovered database still lacks.
    /// </summary>
    private static List<string> Reasons(RecoverableFile file, SqliteSalvage s, List<Output> outputs, bool partRead,
        List<string> indexes, List<string> virtualTables, List<string> skipped)
    {
        var reasons = new List<string>();
        // Lost-and-found and deleted tables are counted separately below, so only ordinary tables
        // are listed here, with at most twelve of them named.
        var replaced = outputs.Where(o => !o.Name.EndsWith("_deleted", StringComparison.Ordinal)
                                        && !o.Name.StartsWith("lost_and_found_", StringComparison.Ordinal)).ToList();
        string listed = string.Join(", ", replaced.Take(12).Select(o => $"'{o.Name}' {o.Rows.Count:N0}"));
        reasons.Add("Rows salvaged: " + (replaced.Count == 0 ? "none." : listed + (replaced.Count > 12 ? $" and {replaced.Count - 12} more tables." : ".")));
        int deletedRows = outputs.Where(o => o.Name.EndsWith("_deleted", StringComparison.Ordinal)).Sum(o => o.Rows.Count);
        if (deletedRows > 0) reasons.Add($"{deletedRows:N0} deleted rows still on the database's pages were recovered too, in tables named '<table>_deleted'. "
            + "Some may be older versions of rows that are still there.");
        int lost = outputs.Where(o => o.Name.StartsWith("lost_and_found_", StringComparison.Ordinal)).Sum(o => o.Rows.Count);
        if (lost > 0) reasons.Add($"{lost:N0} rows from pages no surviving table claims are in 'lost_and_found_…' tables, grouped by their number of columns.");
        if (s.OrphanPagesAssigned > 0) reasons.Add($"{s.OrphanPagesAssigned:N0} pages cut off from their table by the damage were matched back to it by the shape of their rows.");
        int part = s.Tables.Sum(t => t.PartialRows);
        if (part > 0) reasons.Add($"{part:N0} rows lost part of their values to the damage; those values are empty (NULL).");
        if (s.LostCells > 0) reasons.Add($"{s.LostCells:N0} rows on damaged pages could not be read at all.");
        if (s.SchemaFromLostPages.Count > 0) reasons.Add($"{s.SchemaFromLostPages.Count:N0} table definitions were found on pages the damaged schema no longer reached.");
        if (s.PageSizeGuessed) reasons.Add($"The page size ({s.Image.PageSize:N0} bytes) was worked out from the pages themselves.");
        // This matches the 512 MB cap that the read uses.
        if (partRead) reasons.Add($"Only the first {512:N0} MB of the database were read.");
        if (indexes.Count > 0) reasons.Add("Indexes are not rebuilt (" + string.Join(", ", indexes.Take(8)) + (indexes.Count > 8 ? ", …" : "") + "); a program that needs them can create them again.");
        if (s.Tables.Any(t => t.Definition?.ConstraintsRelaxed ?? false))
            reasons.Add("UNIQUE, PRIMARY KEY, NOT NULL and CHECK constraints were left off the rebuilt tables so that every salvaged row could be kept.");
        if (virtualTables.Count > 0) reasons.Add("Virtual tables (" + string.Join(", ", virtualTables) + ") are not carried over; the tables holding their data are.");
        if (skipped.Count > 0) reasons.Add("Statistics tables (" + string.Join(", ", skipped) + ") are left out; SQLite makes them again with ANALYZE.");
        reasons.Add("Changes still in a separate \"-wal\" file, if the database had one, are not part of this file.");
        reasons.Add($"Found at byte {file.DataOffset:N0} (0x{file.DataOffset:X}) of the drive.");
        return reasons;
    }

    /// <summary>
    /// An AliasColumn of -1 means no column takes its value from the rowid.
    /// </summary>
    private sealed record Output(string Name, string Sql, List<(long Rowid, SqlValue[] Values)> Rows, IReadOnlyList<string> Columns, int AliasColumn);
}
