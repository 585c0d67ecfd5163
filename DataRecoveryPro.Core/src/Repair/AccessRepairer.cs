using System.Text;
using DataRecoveryPro.Core.Devices;
using DataRecoveryPro.Core.Diagnostics;
using DataRecoveryPro.Core.Scanning;

namespace DataRecoveryPro.Core.Repair;

/// <summary>
/// Repairs Microsoft Access databases: the <c>.mdb</c>, <c>.accdb</c>, <c>.mde</c> and
/// <c>.accde</c> files.
///
/// <para>What it does, by how much of the database survives:</para>
/// <list type="bullet">
///   <item><description>
///   Only the header page is damaged. This is the database's first page, which Access
///   reads before it will open anything, and here every table still reads whole. A fresh
///   header page is built for the file's format, and the database's own settings are kept
///   where they are intact. Every other page is kept exactly as found.
///   </description></item>
///   <item><description>Otherwise every readable table is written out as a CSV. The deleted
///   rows still on a table's pages go into a CSV of their own.</description></item>
///   <item><description>The database is encrypted with a password. It is not repaired, only
///   reported.</description></item>
/// </list>
///
/// <para>Never writes to the drive: every result is a new file. The repair uses only
/// the bytes of the file it was given. It therefore runs equally well on bytes already
/// read (see <see cref="Repair(ISectorReader, RecoverableFile, byte[],
/// List{ValueTuple{long, int}}, bool, Func{int}, CancellationToken)"/>).</para>
/// </summary>
public sealed class AccessRepairer : IFileRepairer
{
    public string Name => "Access Database Repair";

    private static readonly HashSet<string> Extensions = ["mdb", "accdb", "mde", "accde"];

    IReadOnlySet<string> IFileRepairer.Extensions => Extensions;

    /// <summary>
    /// Only damaged or partly recovered files are taken; an intact database is left alone even with
    /// a matching extension.
    /// </summary>
    public bool Applies(RecoverableFile file) =>
        Extensions.Contains(file.Extension)
        && (file.IsDamaged || file.Confidence == RecoveryConfidence.Partial);

    public IReadOnlyList<RecoverableFile> Repair(ISectorReader reader, RecoverableFile file,
        Func<int> nextId, CancellationToken cancellation)
    {
        var unreadable = new List<(long Offset, int Length)>();
        var data = Salvage.ReadAll(reader, file, Salvage.MaxWholeRead, unreadable, cancellation);
        // A file longer than the 512 MB read limit is marked cut, which later rules out a
        // header-only rebuild.
        var readCut = file.SizeInBytes > data.Length;
        return Repair(reader, file, data, unreadable, readCut, nextId, cancellation);
    }

    /// <summary>Runs on bytes already read. <paramref name="data"/> is <paramref name="file"/>
    /// as far as it was read. <paramref name="unreadable"/> is what of it could not be read.
    /// <paramref name="readCut"/> says whether the read stopped at the 512 MB limit.</summary>
    internal static IReadOnlyList<RecoverableFile> Repair(ISectorReader reader, RecoverableFile file,
        byte[] data, List<(long Offset, int Length)> unreadable, bool readCut,
        Func<int> nextId, CancellationToken cancellation)
    {
        // A null database with any refusal other than Encrypted is dropped silently, with nothing
        // logged and no result.
        var db = AccessDatabase.Open(data, unreadable, out var refusal, cancellation);
        if (db is null)
        {
            if (refusal == AccessDatabase.Refusal.Encrypted)
                AuditLog.Info("repair", $"Access database '{file.Name}' is encrypted with a " +
                    "password; it is not repaired — open it in Access with its password.");
            return [];
        }

        // Problems besides the header itself. The header alone being damaged is not
        // by itself something wrong with the data.
        var brokenBesidesTheHeader = db.Problems.Count > (db.HeaderDamaged ? 1 : 0) || readCut;
        // Nothing is wrong at all, so there is nothing to produce.
        if (!db.HeaderDamaged && !brokenBesidesTheHeader) return [];

        // The header is gone but everything else checks out: rebuild the page and the
        // file is whole again.
        if (db.HeaderDamaged && !brokenBesidesTheHeader && !db.WasEncoded && db.Tables.Count > 0
            && HeaderRepaired(reader, file, data, db, nextId) is { } rebuilt)
            return [rebuilt];

        return TablesSalvaged(file, db, readCut, nextId, cancellation);
    }

    private static RecoverableFile? HeaderRepaired(ISectorReader reader, RecoverableFile file,
        byte[] data, AccessDatabase db, Func<int> nextId)
    {
        var format = db.Format;
        var pageSize = format.PageSize;
        var header = data.AsSpan(0, pageSize);

        // ---- what is known about the database's own settings ------------------
        //
        // The format id is at page 0, offset 4, and is 15 bytes long. It reads
        // "Standard Jet DB" for Jet and "Standard ACE DB" for ACE. This id may itself
        // be the thing that is damaged.
        var idText = Encoding.ASCII.GetString(header.Slice(4, 15));
        // ACE is assumed when the id says so, when a damaged id sits in an .accdb/.accde file, or
        // when any column uses a type code from 18 to 20. Jet 3 is never ACE.
        var jet4Intact = !format.Jet3 && (idText is "Standard ACE DB" ||
            (idText is not "Standard Jet DB"
                && (file.Extension is "accdb" or "accde")) ||
            db.Tables.Any(t => t.Definition.Columns.Any(
                c => c.Type is >= 18 and <= 20)));
        // The cryptkey byte is at offset 20. It is 0 for Jet 3 and 1 for Jet 4. An ACE
        // file keeps its own value where it lies between 2 and 6, and gets 2 otherwise.
        bool jet3 = format.Jet3;
        // The unsigned cast folds the range check into one compare: 2..6 gives 0..4, while 0 or 1
        // wraps to a large value and falls back to 2.
        byte keyByte = jet3 ? (byte)0
            : !jet4Intact ? (byte)1
            : (uint)(header[20] - 2) <= 4 ? header[20] : (byte)2;

        // The rest of the header, as Access wrote it (it is masked, so it has to be
        // unmasked before it can be read).
        var masked = format.UnmaskHeader(header);
        // A nonzero value at offset 62 of the unmasked header means a password is set, and then
        // none of the old settings are carried over.
        var databasePassword = BitConverter.ToUInt32(masked, 62);
        var languageId = BitConverter.ToUInt16(masked, 60);
        var hasUnprotectedPassword = databasePassword == 0;

        // The rest of the old header is kept only under two conditions. No password
        // may be set, and the code page must be one that Access uses. Otherwise the
        // defaults are written instead.
        var languageKnown = hasUnprotectedPassword &&
            (languageId is 0 or 437 or 850 or 852 or 866 or 874 or 932 or 936 or 949 or 950
                or >= 1250 and <= 1258);

        // ---- the new header page -----------------------------------------------
        var newHeader = format.NewHeaderPage(jet4Intact, keyByte,
            languageKnown ? header.Slice(24, format.MaskedLength) : default);
        // Bytes after the masked area are copied from the old header only when its settings are
        // trusted. Otherwise they stay as NewHeaderPage built them.
        if (languageKnown)
            header.Slice(24 + format.MaskedLength).CopyTo(newHeader.AsSpan(24 + format.MaskedLength));

        // ---- the repaired file: every page the database has, new header ---------
        var budget = new LiteralBudget(64L * 1024 * 1024);
        var rows = 0;
        var version = jet3 ? "Access 97 (Jet 3)"
            : jet4Intact ? "Access 2007 or later (ACE)" : "Access 2000–2003 (Jet 4)";
        foreach (var table in db.Tables) rows += table.Rows.Count;

        // The result is the new header followed by the original's bytes from pageSize to the end
        // of what was read. Only the header page counts against the 64 MB budget, because the rest
        // is sliced from the drive.
        var repaired = Salvage.Spliced(reader, file, nextId(),
            [Salvage.Piece.Own(newHeader), Salvage.Piece.Source(pageSize, data.Length - pageSize)],
            budget, RecoveryConfidence.Good, "Header Page Rebuilt", reasons:
            [
                $"Reconstructed: the database's first page — its header, which Access " +
                $"reads before anything else — was damaged, so Access would not open " +
                $"it. The header was rebuilt as an {version} database; every other " +
                $"page is exactly as found.",
                $"{(languageKnown ? "The database's own settings in the header (code page, sort order) were intact and are kept." : "The header's settings were lost and are set to the defaults: General sort order, Western code page. Access may offer to compact the database on first open; let it.")}",
                $"Checked: all {db.Tables.Count:N0} tables read whole — {rows:N0} rows.",
                $"Found at byte {file.DataOffset:N0} (0x{file.DataOffset:X}) of the drive.",
            ]);
        // Spliced returns null when a piece lies beyond the original or the budget is short, and
        // then no rebuild is logged.
        if (repaired is not null)
            AuditLog.Info("repair", $"Access database '{file.Name}': header page rebuilt; " +
                $"{db.Tables.Count} tables, {rows} rows read whole.");
        return repaired;
    }

    /// <summary>Writes each readable table out as CSV, one file per table. The files go
    /// into a folder of their own, named after the original file. Deleted rows still on
    /// a table's pages go into a CSV of their own.</summary>
    private static IReadOnlyList<RecoverableFile> TablesSalvaged(RecoverableFile file,
        AccessDatabase db, bool readCut, Func<int> nextId, CancellationToken cancellation)
    {
        // One budget is shared by every CSV of this database, so together the files never exceed
        // 64 MB.
        var budget = new LiteralBudget(64L * 1024 * 1024);
        var results = new List<RecoverableFile>();
        // Case is ignored because Windows file names are case-insensitive, so "Orders" and
        // "orders" must not share a file.
        var taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var folder = Salvage.Folder(file);
        // At most six problems are listed. For example, 9 problems give six of them and then ";
        // and 3 more".
        var problems = string.Join("; ", db.Problems.Take(6))
            + (db.Problems.Count > 6 ? $"; and {db.Problems.Count - 6:N0} more" : "");
        if (readCut)
            problems = (problems.Length > 0 ? problems + "; " : "")
                + $"only its first {536870912L / (1024 * 1024):N0} MB were read";
        var damageText = $"The database '{file.Name}' is damaged: {problems}.";

        foreach (var table in db.Tables)
        {
            cancellation.ThrowIfCancellationRequested();
            // A table with no live rows is still exported when it also has no deleted rows,
            // leaving a header-only CSV. A table that holds only deleted rows gets just the
            // deleted-rows file.
            if (table.Rows.Count > 0 || table.DeletedRows.Count == 0)
            {
                var bytes = Csv(table, table.Rows, budget, out var written);
                // Once the budget cannot hold even a header, every later table is skipped as well.
                // The results already made are kept.
                if (bytes is null) break; // budget exhausted

                var reasons = new List<string>
                {
                    $"Salvaged: {written:N0} rows of table '{table.Name}' read from the " +
                    $"database's pages and written out as CSV" +
                    $"{(table.Definition.RowCount > 0 ? $" (the table lists {table.Definition.RowCount:N0})" : "")}.",
                    damageText,
                };
                if (!table.InCatalog)
                    reasons.Add("The catalog no longer names this table; it is named after the " +
                        $"page its definition starts on ({table.Definition.Page:N0}).");
                if (table.LostPages > 0)
                    reasons.Add($"{table.LostPages:N0} of its data pages were unreadable or " +
                        "overwritten; the rows on them are lost.");
                if (table.LostRows > 0)
                    reasons.Add($"{table.LostRows:N0} rows were too damaged to read and are " +
                        "left out.");
                if (table.LostValues > 0)
                    reasons.Add($"{table.LostValues:N0} values (memo, OLE object, attachment or " +
                        "a type not decoded) could not be recovered and read \"(value not recovered)\" " +
                        "or say why.");
                if (written < table.Rows.Count)
                    reasons.Add($"Cut short at {written:N0} rows: a repair writes at most " +
                        $"{budget.Limit / (1024 * 1024)} MB.");
                if (db.WasEncoded)
                    reasons.Add("The database used Jet's built-in encoding (not a password), " +
                        "which was undone to read it.");

                // Partial when the table had any damage or was cut by the budget. Probable when
                // every row read was written.
                results.Add(Salvage.Made(file, nextId(), Unique(taken,
                    Salvage.SafeName(table.Name) + ".csv"), folder, bytes,
                    table.Damaged || written < table.Rows.Count
                        ? RecoveryConfidence.Partial : RecoveryConfidence.Good,
                    "Table Salvaged To CSV", reasons));
            }

            // Deleted rows still on the pages: read and written out too, apart and
            // told so — a deleted row is a piece of information, not a sound table.
            if (table.DeletedRows.Count > 0)
            {
                var bytes = Csv(table, table.DeletedRows, budget, out var written);
                // Same stop as above: the deleted-rows file draws on the same budget.
                if (bytes is null) break;
                results.Add(Salvage.Made(file, nextId(), Unique(taken,
                    Salvage.SafeName(table.Name + " (deleted rows)") + ".csv"), folder, bytes,
                    RecoveryConfidence.Partial, "Deleted Rows Salvaged",
                    [
                        $"Recovered deleted rows: {written:N0} rows that had been deleted from " +
                        $"table '{table.Name}' but were still on its pages. They are not part of " +
                        $"the table as it was last saved; check them before using them.",
                        damageText,
                    ]));
            }
        }

        if (results.Count > 0)
            AuditLog.Info("repair", $"Access database '{file.Name}': {results.Count} CSV files " +
                $"salvaged from {db.Tables.Count} tables ({db.Problems.Count} problems found).");
        return results;
    }

    /// <summary>One table's rows as a UTF-8 CSV that the Office applications open
    /// directly. A BOM and a header row of column names come first. After that, as many
    /// rows are written as the repair has budget left for, stopping at the last row that
    /// fits. Returns <c>null</c> if not even the header fits.</summary>
    private static byte[]? Csv(AccessDatabase.Table table, List<string[]> rows,
        LiteralBudget budget, out int written)
    {
        written = 0;
        var csv = new StringBuilder();
        Salvage.CsvLine(csv, table.Definition.Columns.Select(c => c.Name));
        // The 3 counts the UTF-8 byte-order mark that CsvBytes puts in front.
        var length = 3 + Encoding.UTF8.GetByteCount(csv.ToString());
        if (length > budget.Remaining) return null;
        var oneRow = new StringBuilder();
        foreach (var row in rows)
        {
            oneRow.Clear();
            Salvage.CsvLine(oneRow, row);
            var rowBytes = Encoding.UTF8.GetByteCount(oneRow.ToString());
            // Rows are kept in order up to the first one that does not fit, so the file never has
            // a gap in the middle.
            if (length + rowBytes > budget.Remaining) break; // keep what fits
            csv.Append(oneRow);
            length += rowBytes;
            written++;
        }
        var bytes = Salvage.CsvBytes(csv);
        // The budget is charged only here, once, for the full size. The running length above only
        // predicts it.
        return budget.TryTake(bytes.Length) ? bytes : null;
    }

    private static string Unique(HashSet<string> taken, string name)
    {
        // A repeat gets " (2)", then " (3)" and so on, placed before the extension. For example
        // "T.csv" becomes "T (2).csv".
        if (taken.Add(name)) return name;
        var stem = Path.GetFileNameWithoutExtension(name);
        var ext = Path.GetExtension(name);
        for (var n = 2; ; n++)
            if (taken.Add($"{stem} ({n}){ext}")) return $"{stem} ({n}){ext}";
    }
}
