namespace DataRecoveryPro.Core.Repair.Email;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using DataRecoveryPro.Core.Devices;
using DataRecoveryPro.Core.Scanning;

/// <summary>
/// Rebuilds a mailbox (.mbox/.mbx) from what can still be read of it.
///
/// An mbox is a file of messages, one after another, each beginning with a
/// "From " separator at the left margin and ending at the next one. It has no
/// index and no lengths, so the separators are found by their shape, each
/// message between them is mended on its own, and a message of which nothing
/// of the headers is left is left out. Bytes before the first message that
/// are not mail are left out too.
/// </summary>
public sealed class MboxRepairer : IFileRepairer
{
    /// <summary>How much of the mailbox is read at a time.</summary>
    private const int Window = 8 * 1024 * 1024;

    /// <summary>Longest message that is read and checked; a longer one is kept as found.</summary>
    private const int MaxMessage = 64 * 1024 * 1024;

    /// <summary>
    /// How a line ended, as the Eol value of a split line.
    /// </summary>
    private const int EolNone = 0;
    private const int EolLf = 1;
    private const int EolCrlf = 2;

    public string Name => "Mailbox (mbox) Repair";

    private static readonly HashSet<string> Extensions = new()
    {
        "mbox", "mbx",
    };

    IReadOnlySet<string> IFileRepairer.Extensions => Extensions;

    /// <summary>
    /// Only damaged or partially recovered mailboxes are taken; a whole one is left to be recovered
    /// as found.
    /// </summary>
    public bool Applies(RecoverableFile file)
        => Extensions.Contains(file.Extension) &&
           file.SizeInBytes > 0 &&
           (file.IsDamaged || file.Confidence == RecoveryConfidence.Partial);

    public IReadOnlyList<RecoverableFile> Repair(
        ISectorReader reader, RecoverableFile file, Func<int> nextId, CancellationToken cancellation)
    {
        var layout = FindSeparators(reader, file, cancellation);
        // With no separator nothing is recognisable as a mailbox, so no repair is offered.
        if (layout.Separators.Count == 0) return Array.Empty<RecoverableFile>();

        var budget = new LiteralBudget(MaxMessage);
        var pieces = new List<Salvage.Piece>();
        var kept = 0;
        var mended = 0;
        var dropped = 0;
        var oversized = 0;
        var overBudget = 0;
        var partsDropped = 0;
        var lostContent = false;
        var needsRepair = layout.RubbishBefore > 0;
        long used = 0;
        var fixed_ = new List<string>();

        for (var n = 0; n < layout.Separators.Count; n++)
        {
            cancellation.ThrowIfCancellationRequested();
            var (start, sepLen) = layout.Separators[n];
            // Separator offsets are from the start of the file, and so is every piece.
            var bodyStart = start + sepLen;
            var bodyEnd = n + 1 < layout.Separators.Count
                ? layout.Separators[n + 1].Offset
                : file.SizeInBytes;

            var run = new List<Salvage.Piece>
            {
                // The separator line is kept whole, word for word, whatever it says.
                Salvage.Piece.Source(start, sepLen),
            };

            if (bodyEnd - bodyStart > MaxMessage)
            {
                // Too large to load whole: kept as found, unchecked.
                run.Add(Salvage.Piece.Source(bodyStart, bodyEnd - bodyStart));
                oversized++;
            }
            else
            {
                // Unreadable sectors come back as zeros, which the message repair then treats as
                // damage.
                var body = ReadAt(reader, file, bodyStart, (int)(bodyEnd - bodyStart), out var unreadable);
                var outcome = EmlText.Repair(body, 0, body.Length, bodyStart, layout.Eol);
                if (!outcome.Usable)
                {
                    dropped++;
                    needsRepair = true;
                    continue; // nothing of the message's headers was left
                }

                run.AddRange(outcome.Pieces);
                // The last message needs no closing empty line because no separator follows it.
                if (!outcome.EndsBlank && n + 1 < layout.Separators.Count)
                {
                    // A message must end on an empty line.
                    run.Add(Salvage.Piece.Own(layout.Eol));
                }

                // Adding only the closing empty line still counts as a mend but gets no fixes
                // line.
                if (outcome.Changed || !outcome.EndsBlank && n + 1 < layout.Separators.Count)
                {
                    mended++;
                    needsRepair = true;
                    if (outcome.LostContent) lostContent = true;
                    partsDropped += outcome.PartsDropped;
                    // At most six messages are listed in the notes.
                    if (fixed_.Count < 6 && outcome.Changed)
                    {
                        fixed_.Add(
                            $"Message {n + 1:N0}" +
                            (outcome.Subject is { Length: > 0 } s ? $" (\"{Shorten(s)}\")" : "") +
                            $": {string.Join(" ", outcome.Fixes)}");
                    }
                }
            }

            // Only pieces carrying their own bytes count against the budget; pieces copied from
            // the source cost nothing.
            var cost = run.Where(p => p.Bytes != null).Sum(p => p.Length);
            // A message that would take the written bytes past the limit is left out, and the ones
            // after it are still tried.
            if (used + cost > budget.Limit)
            {
                overBudget++;
                needsRepair = true;
                continue;
            }

            used += cost;
            pieces.AddRange(run);
            kept++;
        }

        // An untouched mailbox or one with nothing kept gives no repaired copy.
        if (!needsRepair || kept == 0) return Array.Empty<RecoverableFile>();

        List<string> notes =
        [
            $"Reconstructed: {kept:N0} message{(kept == 1 ? "" : "s")} kept" +
            (mended > 0 ? $", {mended:N0} of them mended" : "") +
            (dropped > 0 ? $"; {dropped:N0} too damaged to keep (nothing of their headers was left) were left out" : "") + ".",
        ];
        if (layout.RubbishBefore > 0)
        {
            notes.Add($"{layout.RubbishBefore:N0} bytes before the first message were not mail and were left out.");
        }
        if (layout.DamagedStretches > 0)
        {
            notes.Add(
                $"{layout.DamagedStretches:N0} damaged stretch{(layout.DamagedStretches == 1 ? "" : "es")} " +
                "(zeros, unreadable sectors or another file's bytes) " +
                "were passed over; reading picked up again at the next message.");
        }
        if (partsDropped > 0)
        {
            notes.Add(
                $"{partsDropped:N0} attachment{(partsDropped == 1 ? "" : "s")} or part{(partsDropped == 1 ? "" : "s")} " +
                "the damage fell in were dropped so the rest opens.");
        }
        if (oversized > 0)
        {
            notes.Add($"{oversized:N0} message{(oversized == 1 ? " is" : "s are")} over 64 MB and kept as found, unchecked.");
        }
        if (overBudget > 0)
        {
            notes.Add(
                $"{overBudget:N0} more message{(overBudget == 1 ? "" : "s")} needed more mending than one repair may write and " +
                $"{(overBudget == 1 ? "is" : "are")} not in the cleaned mailbox; recover the mailbox as found to have them.");
        }
        notes.AddRange(fixed_);
        notes.Add($"Found at byte {file.DataOffset:N0} (0x{file.DataOffset:X}) of the drive.");

        var merged = Salvage.Spliced(
            reader, file, nextId(), pieces,
            budget,
            (lostContent || dropped > 0 || overBudget > 0) ? RecoveryConfidence.Partial : RecoveryConfidence.Good,
            "Mailbox Cleaned", notes);

        if (merged == null) return Array.Empty<RecoverableFile>();
        Diagnostics.AuditLog.Info("repair",
            $"Mailbox '{file.Name}': {kept:N0} messages kept, {mended:N0} mended, {dropped:N0} left out, {overBudget:N0} over the budget.");
        return new[] { merged };
    }

    private static string Shorten(string text) => text.Length <= 60 ? text : text[..57] + "...";

    /// <summary>
    /// Finds the From_ line of every message still readable, by the shape it
    /// has: at the left margin, after a line that is empty or damaged.
    /// </summary>
    private static MailboxLayout FindSeparators(ISectorReader reader, RecoverableFile file, CancellationToken cancellation)
    {
        var layout = new MailboxLayout();
        long readOffset = 0;

        // afterBlank: the line before was empty; damaged: the line before was
        // damaged; atLineStart: the line before ended, so this one starts at
        // the left margin.
        var afterBlank = true;
        var damaged = false;
        var atLineStart = true;
        long lfLines = 0;
        long crlfLines = 0;

        while (readOffset < file.SizeInBytes)
        {
            cancellation.ThrowIfCancellationRequested();
            var take = (int)Math.Min(Window, file.SizeInBytes - readOffset);
            var bytes = ReadAt(reader, file, readOffset, take, out _);
            var lines = EmlText.Split(bytes, 0, bytes.Length);
            // A window with no lines at all stops the scan.
            if (lines.Count == 0) break;

            // A last line without its newline is the start of the next window
            // and is read there, unless the file ends here.
            var count = lines.Count;
            // Holding back the last line avoids splitting a From line across two windows; if it is
            // the only line it is kept so the scan still moves forward.
            if (readOffset + take < file.SizeInBytes && lines[^1].Eol == EolNone && lines.Count > 1)
            {
                count--;
            }

            for (var i = 0; i < count; i++)
            {
                var line = lines[i];
                var text = bytes.AsSpan(line.Start, line.Length);
                var bad = EmlText.IsDamaged(text);

                // The first separator may come after any line, since whatever is before it counts
                // as rubbish; later ones need an empty or damaged line before them.
                if (atLineStart && (afterBlank || damaged || layout.Separators.Count == 0))
                {
                    if (!bad && EmlText.IsMboxFrom(text))
                    {
                        if (layout.Separators.Count == 0) layout.RubbishBefore = readOffset + line.Start;
                        layout.Separators.Add((readOffset + line.Start, line.Length + line.EolLength));
                    }
                }
                // A run of damaged lines counts as one stretch.
                if (bad && !damaged) layout.DamagedStretches++;

                // What this file's own lines are written with.
                if (!bad && line.Eol == EolLf) lfLines++;
                if (!bad && line.Eol == EolCrlf) crlfLines++;

                // Only the file's true end makes an unterminated line count as a complete line.
                var unterminated = line.Eol == EolNone && readOffset + line.End >= file.SizeInBytes;
                var real = line.Eol != EolNone || unterminated;
                if (atLineStart | real)
                {
                    afterBlank = line.Length == 0 && atLineStart;
                    // A line continued from a cut piece stays damaged if the piece before it was.
                    damaged = bad || (!atLineStart && damaged);
                }
                atLineStart = real;
            }

            var consumed = readOffset + lines[count - 1].End;
            // If no whole line ended in this window, skip the whole window so the loop always
            // moves forward.
            readOffset = consumed > readOffset ? consumed : readOffset + take;
        }

        // CRLF when this file uses it more often than LF; LF otherwise.
        layout.Eol = crlfLines > lfLines ? EmlText.Crlf : EmlText.Lf;
        return layout;
    }

    /// <summary>
    /// Reads <paramref name="count"/> bytes. What a damaged or missing sector
    /// kept from being read stays zero, and <paramref name="unreadable"/> says so.
    /// </summary>
    private static byte[] ReadAt(ISectorReader reader, RecoverableFile file, long offset, int count, out bool unreadable)
    {
        unreadable = false;

        // One range first, then one sector at a time from where it stopped,
        // which keeps the damage local.
        var result = new byte[count];
        var first = FileContent.ReadRange(reader, file, offset, count);
        // The first read returns no more than count bytes, or this copy would overrun.
        Array.Copy(first, result, first.Length);

        for (var read = first.Length; read < count; read += 4096)
        {
            var n = Math.Min(4096, count - read);
            var next = FileContent.ReadRange(reader, file, offset + read, n);
            Array.Copy(next, 0, result, read, next.Length);
            if (next.Length < n) unreadable = true;
        }
        return result;
    }

    private sealed class MailboxLayout
    {
        /// <summary>
        /// Each entry is a separator line's file offset and its length including its line end.
        /// </summary>
        public List<(long Offset, int Length)> Separators { get; } = new();
        public byte[] Eol { get; set; } = EmlText.Lf;
        /// <summary>
        /// Byte offset of the first separator, which is the number of bytes left out in front of
        /// it.
        /// </summary>
        public long RubbishBefore { get; set; }
        public int DamagedStretches { get; set; }
    }
}
