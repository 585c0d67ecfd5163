/*
 * Turns a damaged Outlook .msg Compound File into an .eml message. Repair reads the file's bytes,
 * recording unreadable ranges, opens the container and passes its root storage to ReadMessage.
 * ReadMessage builds a SalvagedMail from the property streams through Properties, and recurses
 * into embedded messages while depth is below 3. Damaged streams, unread ranges and lost parts all
 * end up in the mail's Missing list, which becomes the notes. MimeWriter renders the mail with
 * attachments, and again without them when the 64 MiB budget refuses the first result.
 */
using System.Globalization;
using System.Text;
using DataRecoveryPro.Core.Diagnostics;
using DataRecoveryPro.Core.Devices;
using DataRecoveryPro.Core.Scanning;

namespace DataRecoveryPro.Core.Repair.Email;

/// <summary>
/// An Outlook message (.msg) whose Compound File container is damaged. When its storages can still be
/// walked, the message is read apart — sender, recipients, subject, bodies, attachments and embedded
/// messages — and written out as an internet message (.eml) that any mail program opens. What cannot be
/// read is named in the notes; when the whole message does not fit in one repair, its attachments are
/// left out.
/// </summary>
public sealed class MsgRepairer : IFileRepairer
{
    /// <summary>
    /// Upper size limit of 256 MiB, used both to skip oversized files and to cap how much
    /// Salvage.ReadAll reads.
    /// </summary>
    private const int MaxRead = 256 * 1024 * 1024;

    private static readonly HashSet<string> Extensions = ["msg"];

    public string Name => "Outlook Message Repair";
    IReadOnlySet<string> IFileRepairer.Extensions => Extensions;

    /// <summary>
    /// Only files already flagged damaged, or recovered with Partial confidence, are offered; the
    /// extension lookup uses the set's default, case-sensitive comparer.
    /// </summary>
    public bool Applies(RecoverableFile file)
        => Extensions.Contains(file.Extension)
           && (file.IsDamaged || file.Confidence == RecoveryConfidence.Partial);

    public IReadOnlyList<RecoverableFile> Repair(
        ISectorReader reader, RecoverableFile file, Func<int> nextId, CancellationToken cancellation)
    {
        // Files under 1 KiB or over MaxRead are not attempted and produce no output.
        if (file.SizeInBytes < 1024 || file.SizeInBytes > MaxRead) return [];

        // Collects the (offset, length) ranges the drive could not deliver; it feeds both the
        // "nothing wrong" check and the byte-count note.
        var unread = new List<(long Offset, int Length)>();
        byte[] bytes = Salvage.ReadAll(reader, file, MaxRead, unread, cancellation);
        var cfb = MsgCompoundFile.Open(bytes);
        if (cfb is null) return [];                       // the file is destroyed beyond the envelope

        var broken = new List<string>();
        // Storage 0 is the root, and depth 0 makes Properties skip a 32-byte header.
        SalvagedMail? mail = ReadMessage(cfb, storage: 0, depth: 0, broken);
        if (mail is null) return [];                      // no properties stream to read the message from
        if (cfb.Problems.Count == 0 && broken.Count == 0 && unread.Count == 0) return [];   // nothing wrong with it

        // Distinct collapses repeated labels: three damaged recipient streams each add "a
        // recipient", giving a single note.
        mail.Missing.AddRange(broken.Distinct().Select(s => $"part of {s} may be wrong: its sectors were damaged"));
        if (unread.Count > 0)
        {
            // Lengths are summed as long and formatted with N0 in the current culture, e.g. ranges
            // of 4096 and 512 bytes give "4,608 bytes".
            mail.Missing.Add($"{unread.Sum(u => (long)u.Length):N0} bytes of the file could not be read from the drive");
        }

        // One 64 MiB budget serves both renderings; the attachment-free one is tried only when the
        // full one is refused.
        var budget = new LiteralBudget(64L * 1024 * 1024);
        byte[] data = MimeWriter.Write(mail, withAttachments: true);
        // Set to true only when the attachment-free rendering is the one returned.
        bool attachments = false;
        if (!budget.TryTake(data.Length))
        {
            data = MimeWriter.Write(mail, withAttachments: false);
            // If even the message without attachments does not fit, nothing is returned.
            if (!budget.TryTake(data.Length)) return [];
            attachments = true;
        }

        // DefaultIfEmpty supplies a generic phrase when the container itself reported no problems
        // but streams or drive ranges were damaged.
        var notes = new List<string>
        {
            $"Salvaged from the damaged Outlook message '{file.Name}' " +
                $"({string.Join("; ", cfb.Problems.DefaultIfEmpty("parts of it are damaged"))}) " +
                "and written as an internet message (.eml) that any mail program opens.",
        };
        notes.AddRange(mail.Missing.Select(m => $"Not recovered: {m}."));
        // The count is of the attachments read, none of which were written.
        if (attachments) notes.Add($"Its {mail.Attachments.Count} attachments were left out to fit in one repair.");
        notes.Add($"{mail.Attachments.Count:N0} attachments, {mail.Recipients.Count:N0} recipients.");

        AuditLog.Info("repair", $"'{file.Name}': message salvaged as .eml; " +
            $"{cfb.Problems.Count} problems, {mail.Missing.Count} parts missing.");

        string stem = Path.GetFileNameWithoutExtension(file.Name);
        // Confidence is Excellent only when nothing is missing and attachments were kept; the
        // message date, when read, replaces the file's modified time.
        return [Salvage.Made(
                file, nextId(),
                Salvage.SafeName(stem, 120, "Message") + ".eml", file.OriginalPath, data,
                mail.Missing.Count == 0 && !attachments ? RecoveryConfidence.Excellent : RecoveryConfidence.Partial,
                "Message Salvaged From Damaged MSG", notes) with
            { Modified = mail.Date ?? file.Modified }];
    }

    /// <summary>
    /// The storage's properties: each fixed-size value from the properties stream's 16-byte entries,
    /// and each string or binary value from its own substream. A stream whose sectors were damaged
    /// is noted in <paramref name="broken"/>.
    /// </summary>
    private static Dictionary<ushort, PstValue> Properties(MsgCompoundFile cfb, int storage, int headerSize,
        List<string> broken, string what)
    {
        var values = new Dictionary<ushort, PstValue>();
        foreach (MsgCompoundFile.Entry child in cfb.Children(storage))
        {
            // Storages are skipped here; only streams carry property values.
            if (!child.IsStream) continue;
            if (child.Name == "__properties_version1.0")
            {
                // A stream with damaged sectors is still parsed; clean only decides whether the
                // label is recorded.
                byte[] raw = cfb.Read(child, out bool clean);
                if (!clean) broken.Add(what);

                // Entries are 16 bytes after the header, and a trailing partial entry is ignored:
                // with 80 bytes and a 32-byte header, entries sit at 32, 48 and 64.
                for (int at = headerSize; at + 16 <= raw.Length; at += 16)
                {
                    // The low 16 bits are the type and the high 16 bits the id, so 0x0E080003
                    // gives type 0x0003 and id 0x0E08.
                    uint header = BitConverter.ToUInt32(raw, at);
                    var type = (ushort)header;
                    var id = (ushort)(header >> 16);
                    // Entries whose type gets no positive fixed size are skipped here;
                    // variable-length values come from substreams.
                    int fixedSize = PstTypes.FixedSize(type);
                    // Among fixed entries the first one for an id wins, but a substream for the
                    // same id later overwrites it.
                    if (fixedSize > 0 && !values.ContainsKey(id))
                    {
                        // The value is taken starting 8 bytes into the entry, with as many bytes
                        // as the type's fixed size.
                        values[id] = new PstValue(type, raw[(at + 8)..(at + 8 + fixedSize)]);
                    }
                }
            }
            else if (child.Name.StartsWith("__substg1.0_", StringComparison.Ordinal)
                     && child.Name.Length == 20
                     && uint.TryParse(child.Name.AsSpan(12, 8), NumberStyles.HexNumber,
                         CultureInfo.InvariantCulture, out uint id2))
            {
                var type = (ushort)id2;
                // Only 8-bit string, Unicode string and binary substreams are read; other types
                // are ignored.
                if (type is 0x001E or 0x001F or 0x0102)
                {
                    byte[] data = cfb.Read(child, out bool clean);
                    if (!clean) broken.Add(what);
                    values[(ushort)(id2 >> 16)] = new PstValue(type, data);
                }
            }
        }
        return values;
    }

    /// <summary>
    /// One message: its properties, its recipients, its attachments and ITS EMBEDDED MESSAGES
    /// (<c>__substg1.0_3701000D</c>) read the same way, which is what makes a forwarded mail's original
    /// inside another mail recoverable at all. Null when the container cannot be read — no properties
    /// stream — which is what a damaged <i>file</i> looks like, not a damaged message.
    /// </summary>
    private static SalvagedMail? ReadMessage(MsgCompoundFile cfb, int storage, int depth, List<string> broken)
    {
        var properties = Properties(cfb, storage, depth == 0 ? 32 : 24, broken, "the message");
        // An empty dictionary means nothing was readable; for an embedded message this leaves the
        // attachment's Embedded null.
        if (properties.Count == 0) return null;

        // Codepage falls back from MessageCodepage to property 0x3FDE and then to 1252.
        int codepage = Int(properties, PropertyTags.MessageCodepage) ?? Int(properties, 0x3FDE) ?? 1252;

        string? S(ushort id) => properties.TryGetValue(id, out PstValue? v) ? v.AsString(codepage) : null;

        var message = new SalvagedMail
        {
            MessageClass = S(PropertyTags.MessageClass),
            Subject = S(0x0037) is { Length: >= 2 } n && n[0] == (char)0x01
                ? n[2..] : S(0x0037),
            FromName = S(PropertyTags.SenderName) ?? S(PropertyTags.SentRepresentingName),
            FromAddress = Smtp(S(PropertyTags.SenderSmtpAddress), S(PropertyTags.SenderEmailAddress),
                S(PropertyTags.SenderAddressType)) ?? Smtp(S(PropertyTags.SentRepresentingSmtp),
                S(PropertyTags.SentRepresentingEmail), S(PropertyTags.SentRepresentingType)),
            DisplayTo = S(PropertyTags.DisplayTo),
            DisplayCc = S(PropertyTags.DisplayCc),
            DisplayBcc = S(PropertyTags.DisplayBcc),
            Date = Time(properties, PropertyTags.MessageDeliveryTime) ?? Time(properties, PropertyTags.ClientSubmitTime)
                   ?? Time(properties, 0x3008),
            MessageId = S(PropertyTags.InternetMessageId),
            InReplyTo = S(PropertyTags.InReplyToMessageId),
            TransportHeaders = S(PropertyTags.TransportMessageHeaders),
            Body = S(PropertyTags.Body),
        };

        // Binary HTML keeps its raw bytes and its internet codepage (default 65001); string HTML
        // is decoded with the message codepage and re-encoded as UTF-8.
        if (properties.TryGetValue(PropertyTags.Html, out PstValue? html))
        {
            if (html.Type == 0x0102)
            {
                message.Html = html.Data;
                message.HtmlCodepage = Int(properties, PropertyTags.InternetCodepage) ?? 65001;
            }
            else if (html.AsString(codepage) is { } text)
            {
                message.Html = Encoding.UTF8.GetBytes(text);
            }
        }
        // Only a non-empty binary compressed RTF is decompressed; a null result is noted as
        // missing.
        if (properties.TryGetValue(PropertyTags.RtfCompressed, out PstValue? rtf) && rtf.Type == 0x0102   // binary
            && rtf.Data.Length != 0)
        {
            message.Rtf = Lzfu.Decompress(rtf.Data, out _);
            if (message.Rtf is null) message.Missing.Add("its rich-text body could not be decompressed");
        }

        // Child storages are visited in ordinal name order, so recipient and attachment order does
        // not depend on directory order.
        foreach (MsgCompoundFile.Entry child in cfb.Children(storage)
                     .Where(c => c.IsStorage)
                     .OrderBy(c => c.Name, StringComparer.Ordinal))
        {
            if (child.Name.StartsWith("__recip_version1.0_", StringComparison.Ordinal))
            {
                var values = Properties(cfb, child.Index, 8, broken, "a recipient");
                string? Q(ushort id) => values.TryGetValue(id, out PstValue? v) ? v.AsString(codepage) : null;
                string? name = Q(PropertyTags.DisplayName) ?? Q(PropertyTags.RecipientDisplayName);
                string? address = Smtp(Q(PropertyTags.SmtpAddress), Q(PropertyTags.EmailAddress), Q(PropertyTags.AddressType));
                // A missing type defaults to 1, and values outside 1 to 3, such as 0 or 4, are
                // turned into 1 when the recipient is added.
                int kind = Int(values, PropertyTags.RecipientType) ?? 1;
                // A recipient with neither a name nor an address is dropped without a note.
                if (name is not null || address is not null)
                {
                    message.Recipients.Add(new SalvagedRecipient(name, address, kind is >= 1 and <= 3 ? kind : 1));
                }
            }
            else if (child.Name.StartsWith("__attach_version1.0_", StringComparison.Ordinal))
            {
                var values = Properties(cfb, child.Index, 8, broken, "an attachment");
                string? Q(ushort id) => values.TryGetValue(id, out PstValue? v) ? v.AsString(codepage) : null;
                var attachment = new SalvagedAttachment
                {
                    FileName = Q(PropertyTags.AttachLongFilename) ?? Q(PropertyTags.AttachFilename)
                               ?? Q(PropertyTags.DisplayName),
                    MimeType = Q(PropertyTags.AttachMimeTag),
                    ContentId = Q(PropertyTags.AttachContentId),
                    Data = values.TryGetValue(PropertyTags.AttachData, out PstValue? data) && data.Type == 0x0102
                        ? data.Data : null,
                };
                // The embedded-message storage name is matched case-insensitively, unlike the
                // ordinal prefix checks.
                MsgCompoundFile.Entry? embedded = cfb.Children(child.Index)
                    .FirstOrDefault(c => c.IsStorage && c.Name.Equals("__substg1.0_3701000D", StringComparison.OrdinalIgnoreCase));
                // Embedded messages are followed to depth 3; one nested deeper gets no Embedded
                // and counts as lost if it also has no Data.
                if (embedded is not null && depth < 3)
                {
                    attachment.Embedded = ReadMessage(cfb, embedded.Index, depth + 1, broken);
                }
                // An attachment with neither data nor an embedded message becomes a Missing note
                // instead of an attachment.
                if (attachment.Embedded is null && attachment.Data is null)
                {
                    message.Missing.Add($"the attachment \"{attachment.FileName ?? "unnamed"}\" has no data left");
                }
                else
                {
                    message.Attachments.Add(attachment);
                }
            }
        }
        return message;
    }

    /// <summary>
    /// Both helpers return null when the id is absent; the conversion itself is done by PstValue.
    /// </summary>
    private static int? Int(Dictionary<ushort, PstValue> p, ushort id) => p.TryGetValue(id, out PstValue? v) ? v.AsInt32() : null;
    private static DateTime? Time(Dictionary<ushort, PstValue> p, ushort id) => p.TryGetValue(id, out PstValue? v) ? v.AsTime() : null;

    /// <summary>An SMTP address: the explicit one, else the e-mail address when it holds an '@' or its type is SMTP.</summary>
    private static string? Smtp(string? smtp, string? address, string? type)
    {
        // An explicit SMTP address wins, trimmed.
        if (!string.IsNullOrWhiteSpace(smtp)) return smtp.Trim();
        if (string.IsNullOrWhiteSpace(address)) return null;
        // Otherwise the address is accepted only if it contains '@' or its type is "SMTP" in any
        // case; an address without '@' and of another type gives null.
        if (!address.Contains('@') && !string.Equals(type, "SMTP", StringComparison.OrdinalIgnoreCase)) return null;
        return address.Trim();
    }
}
