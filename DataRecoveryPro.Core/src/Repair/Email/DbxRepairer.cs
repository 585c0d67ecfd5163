using System.Buffers.Binary;
using DataRecoveryPro.Core.Devices;
using DataRecoveryPro.Core.Diagnostics;
using DataRecoveryPro.Core.Scanning;

namespace DataRecoveryPro.Core.Repair.Email;

/// <summary>
/// Recovers messages from an Outlook Express folder file (.dbx).
///
/// A .dbx opens with a header of <see cref="HeaderSize"/> bytes whose magic
/// (CF AD 12 FE C5 FD 74 6F) marks a folder of messages. The header holds, at
/// byte 228, the root of the <i>row index</i>, and at byte 196 the folder's
/// <i>message count</i>. The row index is a tree of nodes of up to 51 entries,
/// and every entry names an info block from which the first block of one
/// message is found.
/// <para>
/// Each message is a chain of blocks: <c>+0</c> holds the block's own address,
/// <c>+4</c> its length, <c>+8</c> the number of valid bytes and <c>+12</c> the
/// address of the next block.
/// </para>
///
/// The message text is kept in those chains, so it can be found even when the
/// folder file's index no longer names it.
///
/// <para>
/// When the index is intact and agrees with what is on the disk (same count,
/// every entry readable, and every message kept exactly as it is there), the
/// file is declined.
/// </para>
/// </summary>
public sealed class DbxRepairer : IFileRepairer
{
    public string Name => "Outlook Express Folder Salvage";

    IReadOnlySet<string> IFileRepairer.Extensions => Extensions;

    /// <summary>One message: every block of its chain, concatenated, in text order.</summary>
    private sealed record Message(byte[] Text, bool Whole, List<int> Blocks, bool FromTree);

    public bool Applies(RecoverableFile file)
        => Extensions.Contains(file.Extension)
           && file.SizeInBytes > HeaderSize
           && (file.IsDamaged || file.Confidence == RecoveryConfidence.Partial);

    public IReadOnlyList<RecoverableFile> Repair(
        ISectorReader reader, RecoverableFile file, Func<int> nextId, CancellationToken cancellation)
    {
        var unreadable = new List<(long Offset, int Length)>();
        // Only the first 512 MB are read; the summary notes when the file was longer, so later
        // messages are never seen.
        var data = Salvage.ReadAll(reader, file, 512L * 1024 * 1024, unreadable, cancellation);
        if (data.Length <= HeaderSize)
        {
            return [];
        }

        // The folder-of-folders container lists subfolders, not messages.
        // Refusing keeps the product from inventing messages out of it.
        if (data.AsSpan(0, 8).SequenceEqual(FolderMagic))
        {
            return [];
        }

        var isMessageBase = data.AsSpan(0, 8).SequenceEqual(MessageMagic);
        var messages = new List<Message>();
        var claimed = new HashSet<int>();

        // 1. The index, when there is one.
        var declaredMessages = isMessageBase ? BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(196)) : -1;
        var treeWalked = isMessageBase
                         && WalkTree(data, BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(228)),
                             messages, claimed, cancellation);
        // Taken before the scan appends, so the summary can split index hits from search hits.
        var treeCount = messages.Count;

        // 2. Which of those are whole and which need mending.
        var treeWhole = messages.All(static m => m.Whole);
        var treeAnalyses = messages.Select(static m => EmlText.Repair(m.Text, 0, m.Text.Length)).ToList();

        // Declining needs all four: a clean walk, every chain ending properly, the declared count
        // met and no unreadable sectors.
        if (treeWalked && treeWhole && declaredMessages == messages.Count && unreadable.Count == 0)
        {
            // An index that is whole, agrees with the declared count and names
            // only messages that need no mending leaves nothing to repair.
            if (treeAnalyses.All(static o => o.Usable && !o.Changed))
            {
                return [];
            }
        }

        // 3. Then everything else that is on the disk by its blocks.
        var foundBySearch = 0;
        // The scan skips every block the index walk claimed, so a message listed in the index is
        // never emitted twice.
        foreach (var message in ScanChains(data, claimed, cancellation))
        {
            messages.Add(message);
            treeAnalyses.Add(EmlText.Repair(message.Text, 0, message.Text.Length));
            // The count grows only as the lazy scan yields, so it must be read after this loop.
            _ = foundBySearch++;
        }

        // One 64 MB budget covers the whole folder, so later messages are refused once earlier
        // ones use it up.
        var budget = new LiteralBudget(64L * 1024 * 1024);
        var result = new List<RecoverableFile>();
        var refused = 0;
        var notMail = 0;
        var emitted = 0;
        for (var m = 0; m < messages.Count; m++)
        {
            cancellation.ThrowIfCancellationRequested();
            var message = messages[m];
            var analysis = treeAnalyses[m];
            if (!analysis.Usable)
            {
                notMail++;
                continue;
            }

            // Counts emitted results rather than loop index, so unusable messages do not use up
            // the 5000 cap.
            if (result.Count >= MaxMessages)
            {
                refused++;
                continue;
            }

            var cleaned = Materialize(analysis, message.Text);
            if (!budget.TryTake(cleaned.Length))
            {
                refused++;
                continue;
            }

            emitted++;
            var subject = analysis.Subject is { Length: > 0 } s ? s : "(No Subject)";
            var notes = new List<string>
            {
                message.FromTree
                    ? $"Taken out of the damaged Outlook Express folder '{file.Name}', where its index still listed it."
                    : $"Found by searching the damaged Outlook Express folder '{file.Name}' block by block; "
                      + "its index no longer listed it (a deleted message, or one the damaged index lost).",
                (message.Whole
                    ? "Its text was whole on the drive."
                    : "Its text was broken off part-way (a block of it is missing or overwritten); "
                      + "what was left is kept."),
            };
            if (analysis.Changed)
            {
                notes.Add("Mended: " + string.Join(" ", analysis.Fixes));
            }

            notes.Add($"Subject: {subject}");

            // The running emitted number prefixes the name, so two messages with the same subject
            // still get different file names.
            var recovered = Salvage.Made(file, nextId(),
                $"{emitted:0000} {Salvage.SafeName(subject, 60, "No Subject")}.eml",
                message.FromTree ? Salvage.Folder(file) : Salvage.Folder(file, "Found Outside The Index"),
                cleaned,
                confidence: message.Whole && !analysis.LostContent
                    ? RecoveryConfidence.Partial
                    : RecoveryConfidence.Partial,
                note: "Messages Salvaged",
                reasons: notes);

            // The message's own sent date beats the folder's timestamp.
            if (SentDate(cleaned) is { } sent)
            {
                recovered = recovered with { Modified = sent };
            }

            result.Add(recovered);
        }

        if (result.Count == 0)
        {
            return [];
        }

        var summary = $"{result.Count:N0} message{(result.Count == 1 ? "" : "s")} taken out of '{file.Name}'"
                       + $" ({treeCount:N0} through its index{(treeWalked ? "" : ", which is damaged")}, "
                       + $"{foundBySearch:N0} found by searching it)"
                       + (refused > 0
                           ? $"; {refused:N0} more did not fit in one repair (at most {MaxMessages:N0} messages and "
                             + "64 MB)"
                           : "")
                       + (notMail > 0 ? $"; {notMail:N0} too damaged to be a message" : "")
                       + (data.Length < file.SizeInBytes
                           ? "; only its first 512 MB were read"
                           : "")
                       + ".";

        AuditLog.Info("repair", summary);

        // The summary goes on the first result only, so it shows once per folder rather than once
        // per message.
        result[0] = result[0] with
        {
            ConfidenceReasons =
            [
                ..result[0].ConfidenceReasons,
                summary,
            ],
        };
        return result;
    }

    /// <summary>
    /// Walks the index tree and collects the first block of every message it
    /// names. Returns false when the tree is damaged at any point, so the caller
    /// knows a scan is needed for completeness.
    /// </summary>
    private static bool WalkTree(byte[] data, int root, List<Message> messages, HashSet<int> claimed,
        CancellationToken cancellation)
    {
        // A zero root means an empty index, which counts as intact and not as damage.
        if (root == 0)
        {
            return true;
        }

        var clean = true;
        var seen = new HashSet<int>();
        var stack = new Stack<int>();
        stack.Push(root);
        var infos = new List<int>();

        // Capping visited nodes at MaxNodes bounds the walk on a corrupt tree; nodes still stacked
        // at the cap mark it unclean.
        while (stack.Count > 0 && seen.Count < MaxNodes)
        {
            cancellation.ThrowIfCancellationRequested();
            var node = stack.Pop();
            if (!seen.Add(node))
            {
                // A node reached twice is a cycle; the tree is not clean.
                clean = false;
                continue;
            }

            // A node must start with its own address; this rejects pointers into unrelated data.
            if (!ValidAt(data, node, NodeSize)
                || BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(node)) != node)
            {
                clean = false;
                continue;
            }

            // The entry count is one byte and can reach 255; clamping to 51 keeps reads inside the
            // 636-byte node (24 + 51 × 12 = 636).
            var count = data[node + 17];
            if (count > MaxEntries)
            {
                clean = false;
                count = MaxEntries;
            }

            var children = new List<int>();
            var nextLeaf = BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(node + 8));
            for (var i = 0; i < count; i++)
            {
                var entry = node + 24 + i * 12;
                var info = BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(entry));
                var child = BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(entry + 4));
                infos.Add(info);
                if (child != 0)
                {
                    children.Add(child);
                }
            }

            // Children are pushed in reverse so they pop in entry order, keeping index order in
            // the output.
            for (var i = children.Count - 1; i >= 0; i--)
            {
                stack.Push(children[i]);
            }

            // Pushed after the children so the sibling leaf is popped first; cycles through it are
            // caught by the seen set.
            if (nextLeaf != 0)
            {
                stack.Push(nextLeaf);
            }
        }

        if (stack.Count > 0)
        {
            clean = false;
        }

        // Info blocks are resolved only after the whole walk, so a chain's blocks are claimed in
        // index order.
        foreach (var info in infos)
        {
            cancellation.ThrowIfCancellationRequested();
            var first = FirstBlock(data, info);
            if (first <= 0)
            {
                clean = false;
                continue;
            }

            var message = ReadChain(data, first, claimed);
            if (message is null)
            {
                clean = false;
                continue;
            }

            messages.Add(message with { FromTree = true });
        }

        return clean;
    }

    /// <summary>
    /// The block a message's info block points at: the first slot tagged 4
    /// either holds the address itself (high bit set) or the offset, past the
    /// slots, of a four-byte address.
    /// </summary>
    private static int FirstBlock(byte[] data, int info)
    {
        if (!ValidAt(data, info, 12) || BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(info)) != info)
        {
            return 0;
        }

        var end = BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(info + 4));
        var slots = data[info + 10];
        // end must cover all slots and stay at most 64 KB inside the data; a slot count of 10
        // needs end ≥ 40.
        if (end < slots * 4 || end > 0x10000 || !ValidAt(data, info, 12 + end))
        {
            return 0;
        }

        var firstOffsetIndex = info + 12 + slots * 4;
        for (var i = 0; i < slots; i++)
        {
            var slot = info + 12 + i * 4;
            byte b0 = data[slot];
            var tag = b0 & 0x7F;
            // The slot's value is its low three bytes, little-endian; the top byte is the tag and
            // the direct flag.
            var value = data[slot + 1] | (data[slot + 2] << 8) | (data[slot + 3] << 16);
            if (tag != 4)
            {
                continue;
            }

            // With the high bit set the slot holds the address directly;
            // otherwise it is an offset into the data after the slots.
            if ((b0 & 0x80) != 0)
            {
                return value;
            }

            // The indirect address must fit both the file and the info block's declared end.
            if (!ValidAt(data, firstOffsetIndex + value, 4)
                || firstOffsetIndex + value + 4 > info + 12 + end)
            {
                return 0;
            }

            return BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(firstOffsetIndex + value));
        }

        return 0;
    }

    /// <summary>True when the block at <paramref name="at"/> has the shape of a message block.</summary>
    internal static bool IsBlock(byte[] data, int at)
    {
        if (at < HeaderSize || !ValidAt(data, at, BlockHeader))
        {
            return false;
        }

        // A message block begins with its own address.
        if (BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(at)) != at)
        {
            return false;
        }

        var length = BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(at + 4));
        var valid = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(at + 8));
        var next = BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(at + 12));
        // The valid-byte count is read as 16 bits, so one block carries at most 65535 text bytes
        // even when length allows 65536.
        return length is >= BlockHeader and <= 0x10000
               && valid <= length
               && ValidAt(data, at + BlockHeader, valid)
               && (next == 0 || (next >= HeaderSize && next < data.Length));
    }

    /// <summary>
    /// Reads a message's chain until it ends, breaks, loops or grows too long.
    /// Returns null when the first block is not a message block. The message is
    /// whole only when its chain ends properly.
    /// </summary>
    private static Message? ReadChain(byte[] data, int first, HashSet<int> claimed)
    {
        if (!IsBlock(data, first))
        {
            return null;
        }

        var text = new MemoryStream();
        var blocks = new List<int>();
        var seen = new HashSet<int>();
        var cursor = first;
        var whole = false;

        // The loop stops at a non-block, a repeat address or past 32 MB; only a zero next pointer
        // sets whole.
        while (IsBlock(data, cursor) && seen.Add(cursor) && text.Length <= MaxMessageBytes)
        {
            blocks.Add(cursor);
            var valid = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(cursor + 8));
            text.Write(data, cursor + BlockHeader, valid);
            var next = BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(cursor + 12));
            if (next == 0)
            {
                whole = true;
                break;
            }

            cursor = next;
        }

        // Blocks are claimed even for a broken chain, so the scan will not read its tail again as
        // a new message.
        foreach (var block in blocks)
        {
            claimed.Add(block);
        }

        return new Message(text.ToArray(), whole, blocks, false);
    }

    /// <summary>
    /// Finds messages the damaged index no longer names by testing every
    /// four-byte-aligned position in the file and joining the blocks that are a
    /// message's own first block. A message's chained blocks are never mistaken
    /// for the start of one: only a block that no other found block's chain
    /// names is taken.
    /// </summary>
    private static IEnumerable<Message> ScanChains(byte[] data, HashSet<int> claimed,
        CancellationToken cancellation)
    {
        var blocks = new List<int>();
        for (var at = HeaderSize; at + BlockHeader <= data.Length; at += 4)
        {
            if ((at & 0xFFFFF) == 0)
            {
                cancellation.ThrowIfCancellationRequested();
            }

            // A cheap pre-test: a block's first and fourth bytes must equal the low and high bytes
            // of its own address, for example 0x00012340 starts 40 .. .. 00.
            if (data[at + 3] != (byte)(at >> 24) || data[at] != (byte)at)
            {
                continue;
            }

            if (IsBlock(data, at) && !claimed.Contains(at))
            {
                blocks.Add(at);
            }
        }

        // Only links between found, unclaimed blocks count; a block named by such a link is a
        // continuation, not a start.
        var pointedTo = new HashSet<int>();
        var inFile = blocks.ToHashSet();
        foreach (var block in blocks)
        {
            var next = BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(block + 12));
            if (next != 0 && inFile.Contains(next))
            {
                pointedTo.Add(next);
            }
        }

        foreach (var block in blocks)
        {
            cancellation.ThrowIfCancellationRequested();
            if (pointedTo.Contains(block) || claimed.Contains(block))
            {
                continue;
            }

            var message = ReadChain(data, block, claimed);
            // Empty or non-header text is dropped so debris that happens to look like a block is
            // not emitted.
            if (message is not null && message.Text.Length != 0 && LooksLikeMail(message.Text))
            {
                yield return message;
            }
        }
    }

    /// <summary>
    /// True when the text has the shape of a message's header block: a few
    /// sound headers up front before a blank line, so a scan over a large file
    /// finds mail and not the debris between mail.
    /// </summary>
    private static bool LooksLikeMail(byte[] text)
    {
        var headers = EmlText.Split(text, 0, Math.Min(text.Length, 4096));
        var good = 0;
        foreach (var line in headers.Take(8))
        {
            var span = text.AsSpan(line.Start, line.Length);
            if (span.Length == 0)
            {
                break;
            }

            if (EmlText.IsHeaderLine(span) && !EmlText.IsDamaged(span))
            {
                good++;
            }
        }

        // A lone good header is accepted only when it is the whole split text, for very short
        // fragments.
        return good >= 2 || (good == 1 && headers.Count == 1);
    }

    private static bool ValidAt(byte[] data, long at, long length) => at >= 0 && length >= 0 && at + length <= data.Length;

    /// <summary>The cleaned bytes: the message rebuilt from its verified pieces.</summary>
    private static byte[] Materialize(EmlText.Outcome outcome, byte[] text)
    {
        if (!outcome.Changed)
        {
            return text;
        }

        var output = new MemoryStream();
        foreach (var piece in outcome.Pieces)
        {
            if (piece.Bytes is { } literal)
            {
                output.Write(literal);
            }
            else
            {
                output.Write(text, (int)piece.SourceOffset, (int)piece.Length);
            }
        }

        return output.ToArray();
    }

    /// <summary>The message's own sent time, when its Date header can be read.</summary>
    private static DateTime? SentDate(byte[] eml)
    {
        var raw = EmlText.Header(eml, "date");
        if (raw is null)
        {
            return null;
        }

        // A parenthesised comment, such as a zone name, is cut only when it is not at the start.
        var comment = raw.IndexOf('(');
        if (comment > 0)
        {
            raw = raw[..comment].Trim();
        }

        // The weekday before the comma is dropped because the formats have no weekday field.
        var comma = raw.IndexOf(',');
        if (comma >= 0)
        {
            raw = raw[(comma + 1)..].Trim();
        }

        // A numeric offset such as +0200 becomes +02:00, the form zzz reads.
        raw = System.Text.RegularExpressions.Regex.Replace(raw, @"([+-]\d\d)(\d\d)$", "$1:$2");

        string[] formats =
        [
            "d MMM yyyy HH:mm:ss zzz",
            "d MMM yyyy HH:mm zzz",
            "d MMM yyyy HH:mm:ss",
        ];
        // AssumeUniversal makes a date with no zone read as UTC, not local time.
        return DateTimeOffset.TryParseExact(raw, formats, System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AllowWhiteSpaces | System.Globalization.DateTimeStyles.AssumeUniversal,
            out var parsed)
            ? parsed.UtcDateTime
            : null;
    }

    internal static readonly byte[] MessageMagic = [0xCF, 0xAD, 0x12, 0xFE, 0xC5, 0xFD, 0x74, 0x6F];
    internal static readonly byte[] FolderMagic = [0xCF, 0xAD, 0x12, 0xFE, 0xC6, 0xFD, 0x74, 0x6F];
    private static readonly HashSet<string> Extensions = ["dbx"];

    internal const int HeaderSize = 9404;
    internal const int NodeSize = 636;
    internal const int MaxEntries = 51;
    internal const int BlockHeader = 16;
    internal const int MaxMessages = 5000;
    private const int MaxMessageBytes = 32 * 1024 * 1024;
    private const int MaxNodes = 200_000;
}
