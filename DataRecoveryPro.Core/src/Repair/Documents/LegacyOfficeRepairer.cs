using System.Text;
using DataRecoveryPro.Core.Devices;
using DataRecoveryPro.Core.Diagnostics;
using DataRecoveryPro.Core.Repair.Archives;
using DataRecoveryPro.Core.Scanning;

namespace DataRecoveryPro.Core.Repair.Documents;

/// <summary>
/// Salvages the text of a damaged legacy Word, Excel or PowerPoint file (.doc, .xls, .ppt and
/// their template and show relatives). The container is read by <see cref="CompoundFileScan"/>,
/// which finds the streams where the header, sector table or directory no longer can; the text is
/// then taken out of the streams by <see cref="LegacyOfficeText"/>: a Word document's text as a
/// .txt, each worksheet's cells as a .csv, a presentation's slide and note text as a .txt.
/// </summary>
public sealed class LegacyOfficeRepairer : IFileRepairer
{
    private static readonly HashSet<string> Extensions = ["doc", "dot", "xls", "xlt", "ppt", "pps", "pot"];

    public string Name => "Legacy Office Text Salvage";
    IReadOnlySet<string> IFileRepairer.Extensions => Extensions;

    public bool Applies(RecoverableFile file) => RepairWords.Candidate(file, Extensions);

    public IReadOnlyList<RecoverableFile> Repair(ISectorReader reader, RecoverableFile file,
        Func<int> nextId, CancellationToken cancellation)
    {
        var unreadable = new List<(long Offset, int Length)>();
        var data = Salvage.ReadAll(reader, file, Salvage.MaxWholeRead, unreadable, cancellation);
        var scan = CompoundFileScan.Open(data, unreadable, cancellation);
        // A container that holds together, with every document stream passing its content
        // check, needs no salvage; one without a directory has no streams to take text from.
        var problems = scan.Problems.Concat(new[] { "WordDocument", "Workbook", "Book", "PowerPoint Document" }
            .Select(scan.Find).OfType<CompoundEntry>().Where(e => e.Located && !e.Verified)
            .Select(e => $"its {e.Name} stream is damaged inside")).ToList();
        if (!scan.HasDirectory || problems.Count == 0) return [];

        var stem = Path.GetFileNameWithoutExtension(file.Name);
        var damage = $"The document was damaged: {string.Join("; ", problems)}.";
        var budget = new LiteralBudget();
        var made = new List<RecoverableFile>();
        RecoverableFile? Text(string name, string? text, bool whole, string what)
        {
            if (string.IsNullOrWhiteSpace(text)) return null;
            var bytes = Encoding.UTF8.GetPreamble().Concat(Encoding.UTF8.GetBytes(text)).ToArray();
            if (!budget.TryTake(bytes.Length)) return null;
            return Salvage.Made(file, nextId(), name, Salvage.Folder(file), bytes,
                whole ? RecoveryConfidence.Good : RecoveryConfidence.Partial, "Text Salvaged",
                [what, damage, RepairWords.FoundAt(file)]);
        }

        if (scan.Find("WordDocument") is { Located: true } word
            && LegacyOfficeText.Fib.Read(scan.Read(word, 1 << 12)) is { } fib)
        {
            if (fib.Encrypted) return Refused(file);
            var wordBytes = scan.Read(word);
            var table = scan.Find(fib.TableName);
            var whole = false;
            var text = table is { Located: true }
                ? LegacyOfficeText.WordText(wordBytes, scan.Read(table), fib, out whole) : null;
            whole = text is not null && whole && word.Whole && table!.Whole;
            // Without a piece table, the text is read straight out of the runs of text in the
            // stream, in file order.
            text ??= LegacyOfficeText.TextRuns(wordBytes);
            if (Text($"{stem} - text.txt", text, whole, whole
                    ? "Its text was taken out whole; formatting, pictures and tables' layout are not kept."
                    : "Its text was taken out as far as it survives; formatting and pictures are not kept.") is { } doc)
                made.Add(doc);
        }

        if ((scan.Find("Workbook") ?? scan.Find("Book")) is { Located: true } book)
        {
            var workbook = LegacyOfficeText.Cells(scan.Read(book), cancellation);
            if (workbook.Encrypted) return Refused(file);
            foreach (var sheet in workbook.Sheets.Where(s => s.Cells > 0))
            {
                var csv = new StringBuilder();
                foreach (var row in sheet.Rows.Values)
                {
                    var last = row.Keys.Max();
                    Salvage.CsvLine(csv, Enumerable.Range(0, last + 1).Select(c => row.GetValueOrDefault(c)));
                }

                var bytes = Salvage.CsvBytes(csv);
                if (!budget.TryTake(bytes.Length)) break;
                var whole = workbook.Complete && sheet.Ended && book.Whole;
                made.Add(Salvage.Made(file, nextId(), $"{stem} - {Salvage.SafeName(sheet.Name, 60, "Sheet")}.csv",
                    Salvage.Folder(file), bytes, whole ? RecoveryConfidence.Good : RecoveryConfidence.Partial,
                    "Sheet Salvaged To CSV",
                    [$"The cells of worksheet '{sheet.Name}' ({sheet.Cells:N0}) were taken out as values; formulas and formatting are not kept.",
                     damage, RepairWords.FoundAt(file)]));
            }
        }

        if (scan.Find("PowerPoint Document") is { Located: true } points)
        {
            var text = LegacyOfficeText.PowerPointText(scan.Read(points), out var skipped, cancellation);
            if (Text($"{stem} - text.txt", text, skipped == 0 && points.Whole,
                    "The text of its slides and notes was taken out" + (skipped > 0 ? $"; {skipped:N0} damaged records were passed over." : ".")) is { } show)
                made.Add(show);
        }

        if (made.Count > 0)
            AuditLog.Info("repair", $"'{file.Name}': text salvaged into {made.Count:N0} files ({string.Join("; ", problems)}).");
        return made;
    }

    private static IReadOnlyList<RecoverableFile> Refused(RecoverableFile file)
    {
        AuditLog.Info("repair", $"'{file.Name}' is protected with a password; its text cannot be taken out without it.");
        return [];
    }
}
