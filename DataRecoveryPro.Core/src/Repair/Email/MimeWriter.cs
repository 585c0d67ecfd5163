using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace DataRecoveryPro.Core.Repair.Email;

/// <summary>
/// Writes the recovered mail as .eml text a mail client opens:
/// every recovered header the file carried, the recovered message in every body it had (plain, HTML and
/// the converted RTF), and the attachments base64. The transport headers came from the file, so they are
/// used as-is except the ones rebuilt below; nothing the repair could not read is invented.
/// </summary>
internal static class MimeWriter
{
    public static byte[] Write(SalvagedMail mail, bool withAttachments = true, int depth = 0)
    {
        var headers = new StringBuilder();
        var have = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        if (!string.IsNullOrWhiteSpace(mail.TransportHeaders))
        {
            foreach (var header in Unfolded(mail.TransportHeaders))
            {
                var colon = header.IndexOf(':');
                if (colon <= 0) continue;
                var name = header[..colon].Trim();
                // An empty name is not a header, and a space in a name is not either.
                if (name.Length == 0 || name.Contains(' ') || name.StartsWith("Content-", StringComparison.OrdinalIgnoreCase) ||
                    Rebuilt.Contains(name)) continue;
                // A name recorded here blocks the rebuilt header of the same name in Add, so the
                // recovered value wins.
                have.Add(name);
                // Line ends inside a folded value are normalised to CRLF, so a lone CR or LF
                // cannot split the header.
                headers.Append(header.Replace("\r\n", "\n").Replace("\r", "\n").Replace("\n", "\r\n")).Append("\r\n");
            }
        }
        Add("From", Address(mail.FromName, mail.FromAddress), have, headers);
        Add("To", Recipients(mail, 1, mail.DisplayTo), have, headers);
        Add("Cc", Recipients(mail, 2, mail.DisplayCc), have, headers);
        Add("Bcc", Recipients(mail, 3, mail.DisplayBcc), have, headers);
        Add("Subject", mail.Subject == null ? null : Encoded(mail.Subject), have, headers);
        Add("Date", mail.Date?.ToUniversalTime().ToString("ddd, dd MMM yyyy HH:mm:ss '+0000'", CultureInfo.InvariantCulture),
            have, headers);
        Add("Message-ID", Angled(mail.MessageId), have, headers);
        Add("In-Reply-To", Angled(mail.InReplyTo), have, headers);

        var notes = new List<string>(mail.Missing);
        // Inserted first so the deleted-items note comes ahead of the missing-field notes.
        if (mail.Deleted) notes.Insert(0, "recovered from deleted items still in the data file");
        var omitted = withAttachments ? 0 : mail.Attachments.Count;
        if (omitted > 0) notes.Add($"{omitted} attachment{(omitted == 1 ? "" : "s")} not included: the repair ran out of room for them");

        var b = new StringBuilder();
        b.Append(headers);
        b.Append("MIME-Version: 1.0\r\n");
        // Only the outer message is marked; attached messages written through Attachment carry
        // depth above zero.
        if (depth == 0) b.Append("X-Recovered-By: Data Recovery Pro\r\n");
        foreach (var note in notes) b.Append("X-Salvage-Note: ").Append(Encoded(note)).Append("\r\n");

        // Every body the item had, as alternatives: a client shows one of them.
        var bodies = new List<string>();
        var body = mail.Body;
        string? htmlFromRtf = null;
        // RTF is converted only when it is the sole body; its text lands in plain or HTML
        // depending on what the RTF wrapped.
        if (body == null && mail.Html == null && mail.Rtf != null)
        {
            var text = RtfBody.Extract(mail.Rtf, out var wasHtml);
            if (wasHtml) htmlFromRtf = text; else body = text;
        }
        // The note is the last entry of notes because the omitted-attachments note is always added
        // last, after mail.Missing; the text goes ahead of any recovered body so the reader sees
        // it first.
        if (omitted > 0) body = $"[Data Recovery Pro: {notes[^1]}.]\r\n\r\n" + body;
        // A plain part is always written unless some HTML body exists, so a message with no body
        // at all still gets an empty text/plain part.
        if (body != null || (mail.Html == null && htmlFromRtf == null))
            bodies.Add(Part("text/plain; charset=utf-8", Encoding.UTF8.GetBytes(body ?? ""), null));
        if (mail.Html != null)
        {
            var cp = mail.HtmlCodepage == 0 ? 65001 : mail.HtmlCodepage;
            var encoding = PstText.EncodingOf(cp);                 // the bytes are in this code page; say what they are in
            bodies.Add(Part("text/html; charset=" + encoding.WebName, mail.Html, null));
        }
        else if (htmlFromRtf != null) bodies.Add(Part("text/html; charset=utf-8", Encoding.UTF8.GetBytes(htmlFromRtf), null));
        // The raw RTF rides along only when it was the only source, next to whatever was extracted
        // from it.
        if (mail.Rtf != null && mail.Body == null && mail.Html == null)
            bodies.Add(Part("text/rtf", mail.Rtf, null));

        // A single body goes out bare; two or more become alternatives, so the client picks one.
        var bodyPart = bodies.Count == 1 ? bodies[0] : Multipart("alternative", bodies, depth);
        var attachments = withAttachments ? mail.Attachments : [];
        if (attachments.Count == 0) b.Append(bodyPart);
        else
        {
            var parts = new List<string> { bodyPart };
            foreach (var attachment in attachments) parts.Add(Attachment(attachment, depth));
            b.Append(Multipart("mixed", parts, depth));
        }
        return Encoding.UTF8.GetBytes(b.ToString());
    }

    private static string Part(string contentType, byte[] content, string? extraHeaders)
    {
        var b = new StringBuilder();
        b.Append("Content-Type: ").Append(contentType).Append("\r\n");
        b.Append("Content-Transfer-Encoding: base64\r\n");
        if (extraHeaders != null) b.Append(extraHeaders);
        b.Append("\r\n");
        AppendBase64(b, content);
        return b.ToString();
    }

    private static string Multipart(string kind, List<string> parts, int depth)
    {
        // Depth plus a fresh GUID keeps a nested message's boundary different from its parent's.
        var boundary = $"----=_DRP_{depth}_{Guid.NewGuid():N}";
        var b = new StringBuilder();
        b.Append("Content-Type: multipart/").Append(kind).Append("; boundary=\"").Append(boundary).Append("\"\r\n\r\n");
        b.Append("This is a multi-part message in MIME format.\r\n");
        foreach (var part in parts) b.Append("\r\n--").Append(boundary).Append("\r\n").Append(part);
        b.Append("\r\n--").Append(boundary).Append("--\r\n");
        return b.ToString();
    }

    private static string Attachment(SalvagedAttachment a, int depth)
    {
        // Nesting stops at depth 4; a deeper embedded message falls through and is written as a
        // plain file attachment.
        if (a.Embedded is { } inner && depth < 4)
        {
            // An attached e-mail travels as a message/rfc822 part, which is how a client shows it.
            var name = Salvage.SafeName(inner.Subject, 60, "Attached Message") + ".eml";
            var eml = Write(inner, true, depth + 1);
            var b = new StringBuilder();
            b.Append("Content-Type: message/rfc822\r\n");
            // The inner message is written as UTF-8, so any byte of 128 or above means it needs
            // 8bit rather than 7bit.
            b.Append("Content-Transfer-Encoding: ").Append(eml.All(x => x < 128) ? "7bit" : "8bit").Append("\r\n");
            b.Append("Content-Disposition: attachment;").Append(FileNameParam(name)).Append("\r\n\r\n");
            b.Append(Encoding.UTF8.GetString(eml));
            return b.ToString();
        }
        var fileName = string.IsNullOrWhiteSpace(a.FileName) ? "attachment.bin" : a.FileName!;
        // A MIME type is two tokens separated by a slash (RFC 2045 s.5.1); anything else, or no type at
        // all, is sent as the octet-stream it is rather than a value a client refuses to parse.
        var mime = !string.IsNullOrWhiteSpace(a.MimeType) && a.MimeType.Contains('/') && !a.MimeType.Any(char.IsWhiteSpace)
            ? a.MimeType.Trim() : "application/octet-stream";
        var extra = new StringBuilder();
        // A part with a Content-ID is shown inline, since HTML refers to it by that ID.
        var inline = !string.IsNullOrWhiteSpace(a.ContentId);
        extra.Append("Content-Disposition: ").Append(inline ? "inline" : "attachment").Append(';')
            .Append(FileNameParam(fileName)).Append("\r\n");
        if (inline) extra.Append("Content-ID: ").Append(Angled(a.ContentId)).Append("\r\n");
        return Part(mime + ";" + NameParam(fileName), a.Data ?? [], extra.ToString());
    }

    private static void AppendBase64(StringBuilder to, byte[] content)
    {
        var base64 = Convert.ToBase64String(content);
        // Base64 is broken into 76-character lines, the MIME line limit; 100 bytes make 136
        // characters, split into 76 and 60.
        for (var i = 0; i < base64.Length; i += 76) to.Append(base64, i, Math.Min(76, base64.Length - i)).Append("\r\n");
    }

    /// <summary>
    /// Text that already holds "=?" is encoded too, so a client does not read it as an encoded
    /// word.
    /// </summary>
    private static bool PlainAscii(string text) => text.All(c => c is >= ' ' and < (char)127) && !text.Contains("=?", StringComparison.Ordinal);

    /// <summary>An RFC 2047 encoded word, split so no word crosses the 76 column limit a header line is held to.</summary>
    public static string Encoded(string text)
    {
        // Line breaks become spaces so a value cannot start a new header line.
        text = text.Replace("\r", " ").Replace("\n", " ");
        if (PlainAscii(text)) return text;
        string Word(string s) => "=?UTF-8?B?" + Convert.ToBase64String(Encoding.UTF8.GetBytes(s)) + "?=";
        var words = new List<string>();
        var current = new StringBuilder();
        foreach (var rune in text.EnumerateRunes())
        {
            // 45 UTF-8 bytes give 60 base64 characters, plus 12 for "=?UTF-8?B??=" make 72, which
            // stays under 76. Splitting on runes keeps each character whole inside one word.
            if (Encoding.UTF8.GetByteCount(current + rune.ToString()) > 45)
            {
                words.Add(Word(current.ToString()));
                current.Clear();
            }
            current.Append(rune.ToString());
        }
        if (current.Length > 0) words.Add(Word(current.ToString()));
        // Words are joined by a fold, and a client drops the whitespace between encoded words.
        return string.Join("\r\n ", words);
    }

    private static string? Address(string? name, string? address)
    {
        name = string.IsNullOrWhiteSpace(name) ? null : name.Trim();
        address = string.IsNullOrWhiteSpace(address) ? null : address.Trim();
        var valid = address != null && address.Contains('@') && !address.Any(c => c is '\n' or '\r' or ' ' or '<' or '>');
        // An address that is not usable goes into the display phrase with an empty "<>", so the
        // text is kept without claiming a deliverable address.
        if (name == null && !valid) return address == null ? null : Phrase(address) + " <>";
        if (name == null) return address!;
        if (!valid) return Phrase(name) + " <>";
        // A name equal to the address adds nothing, so the bare address is written.
        if (string.Equals(name, address, StringComparison.OrdinalIgnoreCase)) return address!;
        return Phrase(name) + " <" + address + ">";
    }

    private static string Phrase(string name)
    {
        if (!PlainAscii(name)) return Encoded(name);
        return "\"" + name.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
    }

    private static string? Recipients(SalvagedMail mail, int kind, string? display)
    {
        // Kind 1, 2 and 3 feed To, Cc and Bcc; entries giving neither name nor address are
        // skipped.
        var addressed = mail.Recipients.Where(r => r.Kind == kind).Select(r => Address(r.Name, r.Address)).Where(a => a != null).ToList();
        if (addressed.Count > 0) return string.Join(",\r\n ", addressed!);
        if (string.IsNullOrWhiteSpace(display)) return null;
        var named = display.Split(';', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        // Display names are split on semicolons; an entry that looks like one bare address is kept
        // as it is.
        return string.Join(",\r\n ", named.Select(n => n.Contains('@') && !n.Contains(' ') ? n : Phrase(n) + " <>"));
    }

    private static string? Angled(string? id)
    {
        if (string.IsNullOrWhiteSpace(id)) return null;
        id = id.Trim().Replace("\r", "").Replace("\n", "");
        // An ID that already starts with "<" is taken as angled; otherwise both brackets are
        // added.
        return id.StartsWith('<') ? id : "<" + id + ">";
    }

    private static string NameParam(string name)
    {
        // The encoded word is unfolded back to one line because a quoted parameter value cannot be
        // folded.
        if (!PlainAscii(name)) return " name=\"" + Encoded(name).Replace("\r\n ", "") + "\"";
        // A double quote would end the quoted value, so it becomes an apostrophe.
        return " name=\"" + name.Replace("\"", "'") + "\"";
    }

    /// <summary>
    /// The file name as a parameter. A plain one goes out as it is; one with non-ASCII in it needs RFC
    /// 2231 (an RFC 2047 encoded word is not allowed in a file name parameter).
    /// </summary>
    private static string FileNameParam(string name)
    {
        // Each parameter starts on a folded line so a long name does not push the header past its
        // line limit.
        if (PlainAscii(name)) return "\r\n filename=\"" + name.Replace("\"", "'") + "\"";
        var encoded = new StringBuilder();
        foreach (var b in Encoding.UTF8.GetBytes(name))
        {
            var c = (char)b;
            // Only unreserved ASCII is left bare; every other byte, including each byte of a
            // multi-byte character, is percent-encoded.
            if (b < 128 && (char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '_' or '~')) encoded.Append(c);
            else encoded.Append('%').Append(b.ToString("X2", CultureInfo.InvariantCulture));
        }
        return "\r\n filename*=UTF-8''" + encoded;
    }

    /// <summary>
    /// The recovered headers, unfolded: a client ignores a header that begins with a space or a tab,
    /// so a folded value is put back as the single line it is.
    /// </summary>
    private static IEnumerable<string> Unfolded(string headers)
    {
        var field = new StringBuilder();
        foreach (var raw in headers.Replace("\r\n", "\n").Split('\n'))
        {
            var line = raw.TrimEnd('\r');
            // A blank line ends the header block; anything after it is body text and is not read
            // as headers.
            if (line.Length == 0) { if (field.Length > 0) yield return field.ToString(); yield break; }
            // A continuation line with no field before it has nothing to attach to and is dropped.
            if (line[0] is '\t' or ' ') { if (field.Length > 0) field.Append("\r\n").Append(line); }
            else { if (field.Length > 0) yield return field.ToString(); field.Clear().Append(line); }
        }
        if (field.Length > 0) yield return field.ToString();
    }

    // Headers this writer sets itself; a recovered copy is dropped rather than paired with a second value.
    private static readonly HashSet<string> Rebuilt = new(StringComparer.OrdinalIgnoreCase)
    { "MIME-Version", "Content-Type", "Content-Transfer-Encoding", "Content-Disposition", "Content-ID",
      "Content-Description", "Content-Length" };

    private static void Add(string name, string? value, HashSet<string> have, StringBuilder headers)
    {
        // Empty values are not written, and a header already taken from the recovered ones is not
        // written twice.
        if (string.IsNullOrWhiteSpace(value) || have.Contains(name)) return;
        headers.Append(name).Append(": ").Append(value).Append("\r\n");
    }
}
