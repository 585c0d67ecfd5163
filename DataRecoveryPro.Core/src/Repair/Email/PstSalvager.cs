using System.Buffers.Binary;
using DataRecoveryPro.Core.Scanning;
namespace DataRecoveryPro.Core.Repair.Email;
/// <summary>
/// Outlook Data Files that can no longer be opened by Outlook — usually because pieces of
/// the B-tree are gone or CRCs no longer match — but in which the messages are still there:
/// <list type="bullet">
/// <item>the indexes are rebuilt by searching the file for pages whose signature
///       and checksum prove them (<see cref="PstFile.Rebuild"/>);</item>
/// <item>if there is no node index at all, the message bodies are picked out of
///       the data blocks themselves (<see cref="FromLooseBlocks"/>);</item>
/// <item>every message is read back with its contacts, attachments
///       (embedded messages included) and dates.</item>
/// </list>
/// </summary>
sealed partial class PstSalvager
{
    /// <summary>The folder the salvaged messages are put back into.</summary>
    public const string DeletedFolder = "Recovered Deleted Items";

    /// <summary>Where messages found without their folder go.</summary>
    public const string UnknownFolder = "Recovered (folder unknown)";

    /// <summary>
    /// The root folder's own node id; a path walk stops here so the root never shows up as a folder
    /// name.
    /// </summary>
    const uint RootFolder = 0x122;
    /// <summary>
    /// Node types as the low bits of a node id give them; a search folder is counted as a folder
    /// node but not in FolderCount.
    /// </summary>
    const int TypeFolder = 2, TypeSearchFolder = 3, TypeMessage = 4, TypeAttachment = 5;
    /// <summary>
    /// The node id of a message's recipient table inside its sub-node tree.
    /// </summary>
    const uint RecipientTable = 0x692;

    /// <summary>
    /// One entry per message to be read, in the order Messages yields them once Prepare has sorted
    /// it.
    /// </summary>
    readonly List<(List<string> Folder, PstNode Node, bool Deleted)> _plan = [];
    /// <summary>
    /// Block ids of message heaps found by scanning, used only when the plan is empty.
    /// </summary>
    readonly List<ulong> _looseItems = [];
    /// <summary>
    /// Folder names by node id, so a folder shared by many messages has its heap decoded once.
    /// </summary>
    readonly Dictionary<uint, string> _folderNames = [];

    private PstSalvager(PstFile file) => File = file;

    public PstFile File { get; }

    /// <summary>
    /// Whether the store checked out as sound (<see cref="PstFile.CheckAll"/>), so it needs no repair.
    /// </summary>
    public bool Healthy { get; private set; }

    /// <summary>Whether Outlook 2013+ writes this kind of store — not supported yet.</summary>
    public bool Unsupported => File.Header.Format == PstFormat.Unicode4K;

    /// <summary>Whether the messages were picked out of the data blocks, with no usable folders.</summary>
    public bool FromLooseBlocks { get; private set; }

    public int FolderCount { get; private set; }
    public int MessageCount => _plan.Count + _looseItems.Count;
    public int DeletedCount { get; private set; }
    public int Unreadable { get; private set; }

    /// <summary>Opens and verifies the store.</summary>
    public static PstSalvager Open(PstSource source, CancellationToken cancellation)
    {
        var salvager = new PstSalvager(PstFile.Open(source));
        // Checking a 4 KB-page store is skipped, so Healthy stays false for it and Repair returns
        // before using it.
        if (!salvager.Unsupported)
            salvager.Healthy = salvager.File.CheckAll(cancellation);
        return salvager;
    }

    /// <summary>
    /// Locates the indexes, decodes the tables and works out — folder by folder — where
    /// each message goes.
    /// </summary>
    public void Prepare(CancellationToken cancellation)
    {
        // The order matters: the format and the encryption can only be settled from pages the
        // rebuild has proved.
        File.Rebuild(cancellation);
        File.SettleFormat(cancellation);
        File.SettleCrypt();

        // The root is included by id even when its type does not say folder, but it is left out of
        // the count below.
        var folderNodes = File.Nodes.Values.Where(n => n.Type is TypeFolder or TypeSearchFolder || n.Nid == RootFolder).ToList();
        FolderCount = folderNodes.Count(f => f.Type == TypeFolder && f.Nid != RootFolder);

        foreach (var message in File.Nodes.Values
            .Where(n => n.Type == TypeMessage)
            .OrderBy(n => n.NidParent)
            .ThenBy(n => n.Nid))
        {
            cancellation.ThrowIfCancellationRequested();
            _plan.Add((FolderPath(message.NidParent), message, Deleted: false));
        }

        // A message the node index lost track of, but still in the file: its folder
        // cannot be known again.
        foreach (var message in File.Orphans.Values.Where(n => n.Type == TypeMessage).OrderBy(n => n.Nid))
        {
            _plan.Add(([DeletedFolder], message, Deleted: true));
            DeletedCount++;
        }

        // Live messages come before deleted ones; within each, folders sort by their full path
        // ignoring case, then by node id so the order is stable.
        _plan.Sort((a, b) =>
        {
            if (a.Deleted != b.Deleted) return a.Deleted ? 1 : -1;
            var left = string.Join('\\', a.Folder);
            var right = string.Join('\\', b.Folder);
            var order = string.Compare(left, right, StringComparison.OrdinalIgnoreCase);
            return order != 0 ? order : a.Node.Nid.CompareTo(b.Node.Nid);
        });

        if (_plan.Count == 0)
        {
            // Nothing left to point at, so scan the whole file for message bodies; what is
            // found belongs to no folder. The internal blocks are tried first, and every block
            // their allocation lists claim is then left out of the data-block pass: it is part
            // of a value that is salvaged with its message.
            FromLooseBlocks = true;
            var claimed = new HashSet<ulong>();
            foreach (var bid in File.FoundInternalBlocks())
            {
                var parts = File.ReadDataBlocks(bid, out _);
                if (parts is { } && LooksLikeMessage(parts))
                {
                    _looseItems.Add(bid);
                    var data = File.ReadBlock(bid);
                    // ANSI stores hold 4-byte block ids, Unicode stores 8-byte ones.
                    var size = File.Format == PstFormat.Ansi ? 4 : 8;
                    // Only an internal block whose first byte is 1 is read as an allocation list;
                    // its entry count sits at offset 2 and entries start at offset 8.
                    if (data is { Length: >= 8 } && data[0] == 1)
                    {
                        var count = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(2, 2));
                        // The count is trusted only as far as the block's length reaches, so a
                        // damaged count cannot read past the end.
                        for (var i = 0; i < count && 8 + (i + 1) * size <= data.Length; i++)
                        {
                            var position = (size == 8 ? BinaryPrimitives.ReadUInt64LittleEndian(data.AsSpan(8 + i * 8))
                                                      : BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(8 + i * 4))) & ~1UL;
                            claimed.Add(position);
                        }
                    }
                }
            }
            foreach (var bid in File.FoundDataBlocks())
            {
                cancellation.ThrowIfCancellationRequested();
                // A block already claimed by an internal block would otherwise be salvaged a
                // second time as a message fragment.
                if (claimed.Contains(bid)) continue;
                var parts = File.ReadDataBlocks(bid, out _);
                if (parts is { } && LooksLikeMessage(parts)) _looseItems.Add(bid);
            }
        }
    }

    /// <summary>
    /// Every recoverable message, in folder order. Deleted messages are last, under
    /// <see cref="DeletedFolder"/>.
    /// </summary>
    public IEnumerable<SalvagedMail> Messages(CancellationToken cancellation)
    {
        foreach (var (folder, node, deleted) in _plan)
        {
            cancellation.ThrowIfCancellationRequested();
            var message = ReadMessage(node.BidData, node.BidSub, folder, deleted, 0);
            // Unreadable counts only while this sequence is enumerated, so it is complete only
            // after a full pass.
            if (message is null) { Unreadable++; continue; }
            message.Source = $"item 0x{node.Nid:X}";
            yield return message;
        }
        foreach (var bid in _looseItems)
        {
            cancellation.ThrowIfCancellationRequested();
            var message = ReadMessage(bid, 0, [UnknownFolder], false, 0);
            if (message is null) { Unreadable++; continue; }
            message.Missing.Add("found without the store's item index, so its attachments, recipient list and any large parts could not be linked to it");
            message.Source = $"block 0x{bid:X}";
            yield return message;
        }
    }

    /// <summary>Where a message's own folder goes, out of the folders the store knows.</summary>
    List<string> FolderPath(uint nid)
    {
        var path = new List<string>();
        var seen = new HashSet<uint>();
        // Records whether the starting folder was known at all, which decides between a numbered
        // folder name and the unknown folder.
        var were = File.Nodes.ContainsKey(nid);
        // The seen set and the 32-level cap stop the walk on a cycle of parent links in a damaged
        // index.
        while (nid != 0 && nid != RootFolder && seen.Add(nid) && path.Count < 32)
        {
            // A parent missing part way up becomes a numbered folder; a message whose own folder
            // is missing goes to the unknown folder.
            if (!File.Nodes.TryGetValue(nid, out var node)) { path.Add(were ? $"Folder {nid:X}" : UnknownFolder); break; }
            path.Add(FolderName(node));
            // A node that is its own parent would loop, so the walk stops after naming it.
            if (node.NidParent == nid) break;
            nid = node.NidParent;
        }
        path.Reverse();
        // A message directly under the root gets no path, so it is filed under the unknown folder.
        return path.Count > 0 ? path : [UnknownFolder];
    }

    string FolderName(PstNode folder)
    {
        if (_folderNames.TryGetValue(folder.Nid, out var cached)) return cached;
        var properties = PstProperties.Read(PstHeap.Open(File.ReadDataBlocks(folder.BidData, out _)), _ => null);
        var name = properties?.String(0x3001, 1252);
        // A folder without a readable name gets its node id in hex, for example "Folder 8082".
        return _folderNames[folder.Nid] = string.IsNullOrEmpty(name) ? $"Folder {folder.Nid:X}" : name!;
    }

    /// <summary>One message — its properties, recipients and attachments — out of its heap and sub-node tree.</summary>
    SalvagedMail? ReadMessage(ulong bidData, ulong bidSub, List<string> folder, bool deleted, int depth)
    {
        var blocksRead = File.ReadDataBlocks(bidData, out var fine);
        var subnodes = new Dictionary<uint, PstNode>();
        var subnodesDamaged = false;
        if (bidSub != 0)
        {
            subnodes = File.ReadSubnodes(bidSub, out var complete);
            // A partly read sub-node list still yields whatever entries it gave; only the note
            // records the damage.
            subnodesDamaged = !complete;
        }

        // Small property values live here; the rest out in the sub-nodes they point to.
        var properties = PstProperties.Read(PstHeap.Open(blocksRead), nid =>
        {
            if (!subnodes.TryGetValue(nid, out var node)) return null;
            return File.ReadData(node.BidData, out _);
        });
        // A message whose property block cannot be decoded at all is not returned; the caller
        // counts it as unreadable.
        if (properties is null) return null;

        var message = new SalvagedMail { Folder = folder, Deleted = deleted };
        if (!fine) message.Missing.Add("part of the message's own data was unreadable");
        if (subnodesDamaged) message.Missing.Add("the list of its parts was damaged, so some attachments or large values may be missing");
        if (properties.Missing > 0) message.Missing.Add($"{properties.Missing} of its values could not be read");

        // The text fields are read in the message's own code page (0x3FFD) where one is
        // given; its Internet code page (0x3FDE) is the fallback.
        var codepage = properties.Int(0x3FFD) ?? properties.Int(0x3FDE) ?? 1252;
        message.MessageClass = properties.String(0x001A, codepage);
        message.Subject = StripPrefix(properties.String(0x0037, codepage));
        message.FromName = properties.String(0x0C1A, codepage) ?? properties.String(0x0042, codepage);
        message.FromAddress = Smtp(properties.String(0x5D01, codepage), properties.String(0x0C1F, codepage), properties.String(0x0C1E, codepage))
                           ?? Smtp(properties.String(0x5D02, codepage), properties.String(0x0065, codepage), properties.String(0x0064, codepage));
        message.DisplayTo = properties.String(0x0E04, codepage);
        message.DisplayCc = properties.String(0x0E03, codepage);
        message.DisplayBcc = properties.String(0x0E02, codepage);
        message.Date = properties.Time(0x0E06) ?? properties.Time(0x0039) ?? properties.Time(0x3008) ?? properties.Time(0x3007);
        message.MessageId = properties.String(0x1035, codepage);
        message.InReplyTo = properties.String(0x1042, codepage);
        message.TransportHeaders = properties.String(0x007D, codepage);
        message.Body = properties.String(0x1000, codepage);

        // The HTML body is kept as the bytes it arrived in: decoding it to a string would
        // throw away a code page the HTML itself declares.
        var htmlCode = properties.Int(0x3FDE) ?? properties.Int(0x3FFD) ?? 65001;
        if (properties[0x1013] is { } html)
        {
            if (html.Type == 0x0102) { message.Html = html.Data; message.HtmlCodepage = htmlCode; }
            else if (html.AsString(codepage) is { } text) { message.Html = System.Text.Encoding.UTF8.GetBytes(text); message.HtmlCodepage = 65001; }
        }
        if (properties.Binary(0x1009) is { Length: > 0 } compressed)
        {
            message.Rtf = Lzfu.Decompress(compressed, out var wasComplete);
            if (message.Rtf is null) message.Missing.Add("its rich-text body could not be decompressed");
            else if (!wasComplete && message.Body is null && message.Html is null) message.Missing.Add("its rich-text body is cut short");
        }

        if (subnodes.ContainsKey(RecipientTable))
        {
            var rows = PstTable.Rows(PstHeap.Open(File.ReadDataBlocks(subnodes[RecipientTable].BidData, out _)),
                nid => { if (!subnodes.TryGetValue(nid, out var n)) return null; return File.ReadData(n.BidData, out _); },
                nid => { if (!subnodes.TryGetValue(nid, out var n)) return null; return File.ReadDataBlocks(n.BidData, out _); },
                100000);
            if (rows is null) message.Missing.Add("its recipient list was unreadable; the names it shows for display are used");
            else foreach (var row in rows)
            {
                // A missing or out-of-range recipient type falls back to 1, so every recipient is
                // filed as a main recipient.
                var type = row.TryGetValue(0x0C15, out var recipientType) ? recipientType.AsInt32() ?? 1 : 1;
                var name = Str(row, 0x3001, codepage) ?? Str(row, 0x5FF6, codepage);
                var address = Smtp(Str(row, 0x39FE, codepage), Str(row, 0x3003, codepage), Str(row, 0x3002, codepage));
                // A row with neither a name nor an address is dropped.
                if (name is not null || address is not null) message.Recipients.Add(new SalvagedRecipient(name, address, type is >= 1 and <= 3 ? type : 1));
            }
        }

        // Attachments are the sub-nodes whose low five bits give type 5, read in node-id order.
        foreach (var node in subnodes.Values.Where(n => (int)(n.Nid & 0x1F) == TypeAttachment).OrderBy(n => n.Nid))
        {
            var attachment = ReadAttachment(node, codepage, depth);
            if (attachment is null) { message.Missing.Add("an attachment could not be read"); continue; }
            message.Attachments.Add(attachment);
        }
        return message;
    }

    /// <summary>
    /// An attachment — and where it is an embedded message, that message, with its own
    /// recipients and attachments (up to three levels deep).
    /// </summary>
    SalvagedAttachment? ReadAttachment(PstNode node, int codepage, int depth)
    {
        var subnodes = node.BidSub == 0 ? new Dictionary<uint, PstNode>() : File.ReadSubnodes(node.BidSub, out _);
        var properties = PstProperties.Read(PstHeap.Open(File.ReadDataBlocks(node.BidData, out _)), nid =>
        {
            return subnodes.TryGetValue(nid, out var n) ? File.ReadData(n.BidData, out _) : null;
        });
        if (properties is null) return null;

        var attachment = new SalvagedAttachment
        {
            FileName = properties.String(0x3707, codepage) ?? properties.String(0x3704, codepage) ?? properties.String(0x3001, codepage),
            MimeType = properties.String(0x370E, codepage),
            ContentId = properties.String(0x3712, codepage)
        };

        // Value type 0x000D names an embedded object whose first four bytes are its sub-node id;
        // beyond three levels it is kept as raw data instead.
        if (properties[0x3701] is { } value && value.Type == 0x000D && value.Data.Length >= 4 && depth < 3
            && subnodes.TryGetValue(BinaryPrimitives.ReadUInt32LittleEndian(value.Data), out var embedded))
        {
            attachment.Embedded = ReadMessage(embedded.BidData, embedded.BidSub, [], false, depth + 1);
            // An embedded message that cannot be read makes the whole attachment unreadable.
            if (attachment.Embedded is null) return null;
        }
        else if (properties[0x3701] is { Type: 0x0102 } stream)
        {
            attachment.Data = stream.Data;
        }
        else if (properties.Int(0x3705) is 5 or 6 or 7)
        {
            // For these attach methods Data may stay null.
            attachment.Data = properties[0x3701]?.Data;
        }
        else
        {
            // Any other attachment always gets data, empty when the value is missing.
            attachment.Data = properties[0x3701]?.Data ?? Array.Empty<byte>();
        }
        return attachment;
    }

    static string? Str(Dictionary<ushort, PstValue> row, ushort id, int codepage) => row.TryGetValue(id, out var value) ? value.AsString(codepage) is { Length: > 0 } text ? text : null : null;

    static string? Smtp(string? smtp, string? address, string? type)
    {
        if (!string.IsNullOrWhiteSpace(smtp)) return smtp.Trim();
        if (string.IsNullOrWhiteSpace(address)) return null;
        // A non-SMTP address is kept only when it contains "@" or its address type says SMTP;
        // others, such as directory names, give null.
        return address.Contains('@') || string.Equals(type, "SMTP", StringComparison.OrdinalIgnoreCase) ? address.Trim() : null;
    }

    /// <summary>
    /// Whether a node's data blocks hold a message: a property context whose message class
    /// (0x001A) names an item, or which carries a subject (0x0037) or a body (0x1000).
    /// </summary>
    static bool LooksLikeMessage(List<byte[]> parts)
    {
        var properties = PstProperties.Read(PstHeap.Open(parts), _ => null);
        if (properties is null) return false;
        return properties.String(0x001A) is { } type && type.StartsWith("IPM", StringComparison.OrdinalIgnoreCase)
               || properties[0x0037] is not null || properties[0x1000] is not null;
    }

    /// <summary>Outlook writes "RE"/"FW" with the separator byte 0x01 between them and the text.</summary>
    static string? StripPrefix(string? subject) => subject is { Length: >= 2 } && subject[0] == 1 ? subject[2..] : subject;
}
