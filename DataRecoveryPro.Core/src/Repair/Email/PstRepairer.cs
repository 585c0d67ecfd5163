/*
 * Salvages the messages from a damaged Outlook store and writes each one out as its own .eml file.
 * Repair opens the store through PstSalvager and stops early when the store is very small, uses
 * the unsupported 4 KB-page layout, or checks out healthy. Extract then prepares the salvager and
 * serialises messages with MimeWriter against a shared byte budget and message cap. It builds one
 * set of notes on the store's condition that goes into every message's facts. Each kept message
 * becomes a numbered RecoverableFile in its own folder.
 */
using DataRecoveryPro.Core.Devices;
using DataRecoveryPro.Core.Diagnostics;
using DataRecoveryPro.Core.Scanning;
namespace DataRecoveryPro.Core.Repair.Email;
/// <summary>
/// Repairs Outlook Data Files (.pst) and Offline Storage Tables (.ost) whose
/// indexes are broken, without going through Outlook, and writes the messages they
/// hold out as individual .eml files (see <see cref="MimeWriter"/>).
/// </summary>
public sealed class PstRepairer : IFileRepairer
{
    /// <summary>How many messages one repair will write.</summary>
    public const int MaxMessages = 5_000;

    public string Name => "Outlook Data File Repair";

    static readonly HashSet<string> Extensions = ["pst", "ost"];
    IReadOnlySet<string> IFileRepairer.Extensions => Extensions;

    public bool Applies(RecoverableFile file) => Extensions.Contains(file.Extension) &&
        (file.IsDamaged || file.Confidence == RecoveryConfidence.Partial);

    public IReadOnlyList<RecoverableFile> Repair(ISectorReader reader, RecoverableFile file,
        Func<int> nextId, CancellationToken cancellation)
    {
        if (file.SizeInBytes < 1024) return [];
        var salvager = PstSalvager.Open(PstSource.Of(reader, file), cancellation);
        if (salvager.Unsupported)
        {
            AuditLog.Info("repair", $"'{file.Name}' is an Outlook 2013+ offline store with 4 KB pages; that layout is not repaired here.");
            return [];
        }
        // A store whose pages and indexes check out needs no repair.
        if (salvager.Healthy) return [];
        // 64L << 20 is 67,108,864 bytes, the 64 MB that the withheld note below quotes as a
        // literal.
        return Extract(salvager, file, nextId, new LiteralBudget(64L << 20), cancellation);
    }

    /// <summary>
    /// Writes the salvaged messages out as .eml, up to <paramref name="budget"/>.
    /// </summary>
    internal static IReadOnlyList<RecoverableFile> Extract(PstSalvager salvager, RecoverableFile file,
        Func<int> nextId, LiteralBudget budget, CancellationToken cancellation)
    {
        salvager.Prepare(cancellation);
        var pst = salvager.File;
        var found = salvager.MessageCount;
        if (found == 0)
        {
            AuditLog.Info("repair", $"'{file.Name}': no message could be found in what is left of it.");
            return [];
        }

        // Messages are serialised under the budget; one that does not fit is tried again
        // without its attachments before it is withheld.
        var messages = new List<(SalvagedMail Message, byte[] Bytes, bool Trimmed)>();
        var attachments = 0;
        var trimmed = 0;
        var withheld = 0;
        foreach (var message in salvager.Messages(cancellation))
        {
            // Over the cap, the loop still runs to the end rather than breaking, so every message
            // is read and the withheld and unreadable counts cover the whole store. With less than
            // 4,096 bytes (4 << 10) left, nothing further is tried.
            if (messages.Count >= MaxMessages || budget.Remaining < 4 << 10) { withheld++; continue; }
            var bytes = MimeWriter.Write(message, withAttachments: true);
            var cut = false;
            if (!budget.TryTake(bytes.Length))
            {
                // The attachment data drives the size; the rest of the message is small
                // values, so the attachments are left out and the message is still returned.
                if (message.Attachments.Count == 0) { withheld++; continue; }
                bytes = MimeWriter.Write(message, withAttachments: false);
                // If even the attachment-free form does not fit, the message is counted as
                // withheld; otherwise it is marked trimmed.
                if (!budget.TryTake(bytes.Length)) { withheld++; continue; }
                cut = true; trimmed++;
            }
            else attachments += message.Attachments.Count;
            messages.Add((message, bytes, cut));
        }
        // Reached when every message was withheld or unreadable; nothing is logged in that case.
        if (messages.Count == 0) return [];

        // In what condition it was found, and what Outlook still makes of it.
        var notes = new List<string>();
        // With no recorded problem, a general reason is used so the sentence still reads.
        var why = pst.Problems.Count > 0 ? string.Join("; ", pst.Problems) : "its structure is damaged";
        notes.Add($"Salvaged from the damaged Outlook data file '{file.Name}': {why}.");

        // The rebuild is only worth mentioning when the node index, block index or header CRC
        // actually failed.
        if (pst.Rebuilt && ((!pst.NbtClean || !pst.BbtClean || !pst.Header.CrcOk)))
            notes.Add($"Its indexes were rebuilt by searching the whole file: {pst.BlocksFound:N0} blocks and {pst.LeafPagesFound:N0} index pages proved by their checksums.");
        if (salvager.FromLooseBlocks)
            notes.Add("Its item index was gone altogether, so messages were picked out of the file's blocks one by one; their folders are unknown.");
        if (pst.Crypt != PstCrypt.None)
            notes.Add($"Its data was scrambled with Outlook's \"{(pst.Crypt == PstCrypt.Permute ? "compressible" : "high")}\" encryption — a fixed scrambling, not a password — and was unscrambled.");

        // Messages is lazy and raises Unreadable as it goes, so this must be read after the loop
        // above has run to completion.
        var unreadable = salvager.Unreadable;
        // Math.Max keeps the folder count at least 1, so a loose-block salvage with FolderCount 0
        // reports "from 1 folders".
        var summary = $"{messages.Count:N0} of {found:N0} messages salvaged from {Math.Max(1, salvager.FolderCount):N0} folders" +
                      (salvager.DeletedCount > 0 ? $", {salvager.DeletedCount:N0} of them deleted items still in the file" : "") +
                      (unreadable > 0 ? $"; {unreadable:N0} could not be read at all" : "") + ".";
        notes.Add(summary);
        if (withheld > 0) notes.Add($"Only the first {messages.Count:N0} of {found:N0} messages fit in one repair " +
                                    $"({64} MB, {MaxMessages:N0} messages); the rest need an on-demand export.");
        if (trimmed > 0) notes.Add($"{trimmed:N0} messages were kept without their attachments to fit.");
        AuditLog.Info("repair", $"'{file.Name}': {summary} {attachments:N0} attachments; {budget.Used:N0} bytes written." +
                                (pst.Rebuilt ? $" Rebuilt from {pst.BlocksFound:N0} blocks and {pst.LeafPagesFound:N0} index pages." : ""));

        var produced = new List<RecoverableFile>(messages.Count);
        var number = 0;
        foreach (var (message, bytes, wasTrimmed) in messages)
        {
            number++;
            // The number follows the salvaged order and is padded to four digits, e.g. the first
            // message becomes "0001 <subject>.eml". The 5,000-message cap never needs a fifth
            // digit.
            var name = $"{number:0000} {Salvage.SafeName(message.Subject, 60, "No Subject")}.eml";
            var facts = new List<string>
            {
                message.Deleted
                    ? $"Recovered: a deleted message still in the data file ({message.Source}), put back under \"{PstSalvager.DeletedFolder}\"."
                    : $"Salvaged message from the folder \"{string.Join('\\', message.Folder)}\" ({message.Source})."
            };
            facts.AddRange(message.Missing.Select(m => $"Not recovered: {m}."));
            if (wasTrimmed) facts.Add($"Its {message.Attachments.Count} attachments were left out to fit in this repair.");
            facts.AddRange(notes);
            // Only a message with nothing missing that was neither deleted, trimmed nor picked
            // from loose blocks is rated Excellent; all others are rated Good.
            var whole = message.Missing.Count == 0 && !message.Deleted && !wasTrimmed && !salvager.FromLooseBlocks;
            // The output's modified time is the message's own date, falling back to the damaged
            // file's when the message has none.
            var produce = Salvage.Made(file, nextId(), name, Salvage.Folder(file, [.. message.Folder]), bytes,
                whole ? RecoveryConfidence.Excellent : RecoveryConfidence.Good,
                message.Deleted ? "Deleted Message Recovered" : "Message Salvaged From Damaged Mail Store",
                facts) with { Modified = message.Date ?? file.Modified };
            produced.Add(produce);
        }
        return produced;
    }
}
