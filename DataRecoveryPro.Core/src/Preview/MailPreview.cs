/*
 * Turns raw recovered mail bytes into a readable preview and lists the messages of an mbox file.
 * Read decodes the bytes as Latin-1 so that each char stays one byte, separates headers from body
 * with Split, and then walks the MIME tree through Body. Body recurses into multipart and
 * message/rfc822 parts down to MaxDepth, adds attachment names to one shared list and returns the
 * first usable text. Header values go through Decode, and Format renders a Message as text lines.
 * ListMailbox cuts an mbox at its separator lines and summarises each message's headers.
 */
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using DataRecoveryPro.Core.Repair.Email;

namespace DataRecoveryPro.Core.Preview;

/// <summary>
/// Mail preview: headers and as much of the body as the encoding decodes
/// cleanly.
/// </summary>
/// <remarks>
/// Data without recognisable mail headers is rejected rather than guessed at.
/// An attachment or undecodable part yields no body text, only its name.
/// </remarks>
internal static partial class MailPreview
{
    /// <summary>
    /// Header fields hold decoded values, or are empty when the header is absent. Body has LF line
    /// endings, is trimmed and is capped. Attachments are listed in the order the recursion meets
    /// them.
    /// </summary>
    internal sealed record Message(
        string From, string To, string Cc, string Subject, string Date,
        string Body, IReadOnlyList<string> Attachments);

    /// <summary>
    /// One mbox listing row, decoded like Message, with empty strings for absent headers.
    /// </summary>
    internal sealed record Entry(string From, string Subject, string Date);

    /// <summary>
    /// Limits recursion through multipart and message/rfc822 nesting. A container at this depth is
    /// not opened, so it adds no text and no attachment name.
    /// </summary>
    private const int MaxDepth = 8;
    /// <summary>View guardrail, measured in UTF-16 code units.</summary>
    private const int MaxBodyChars = 60_000;

    /// <summary>Parses one RFC 822 message, or returns null when it is not one.</summary>
    public static Message? Read(byte[] data)
    {
        // The data may start with a length line. Latin-1 keeps every byte 1:1
        // for the cursor arithmetic below.
        string raw = Encoding.Latin1.GetString(data);
        // Matches optional whitespace, digits and a newline at the very start, for example a
        // "1234\r\n" prefix, and removes it before the headers are parsed.
        Match length = LengthLine().Match(raw);
        if (length.Success)
            raw = raw[length.Length..];

        (List<(string Name, string Value)> headers, string body) = Split(raw);
        // Split lowercases header names, so these lowercase names match. At least one typical mail
        // header must be present.
        if (headers.Count == 0 || !headers.Any(h => h.Name is "from" or "subject" or "date" or "to" or "message-id" or "received"))
            return null;

        List<string> attachments = [];
        // Body returns null when no text part exists; the empty string then makes Format show its
        // placeholder.
        string text = Body(headers, body, depth: 0, attachments) ?? "";
        text = text.Replace("\r\n", "\n").Trim();
        // The cap applies after trimming: 60,001 chars become the first 60,000 plus an ellipsis.
        if (text.Length > MaxBodyChars)
            text = text[..MaxBodyChars] + "…";

        return new(Header(headers, "from"), Header(headers, "to"), Header(headers, "cc"),
                   Header(headers, "subject"), Header(headers, "date"), text, attachments);
    }

    /// <summary>
    /// Empty fields are skipped, and the rest print in the fixed order From, To, Cc, Date, Subject.
    /// </summary>
    public static string Format(Message message)
    {
        StringBuilder sb = new();
        void Line(string name, string value) { if (value.Length > 0) sb.Append(name).Append(": ").Append(value).Append('\n'); }
        Line("From", message.From); Line("To", message.To); Line("Cc", message.Cc);
        Line("Date", message.Date); Line("Subject", message.Subject);
        sb.Append('\n').Append(message.Body.Length > 0 ? message.Body : "(This message has no text of its own.)");
        if (message.Attachments.Count > 0)
        {
            sb.Append("\n\nAttachments:\n");
            foreach (string name in message.Attachments)
                sb.Append("  • ").Append(name).Append('\n');
        }
        // TrimEnd drops the newline after the last attachment line.
        return sb.ToString().TrimEnd();
    }

    /// <summary>
    /// Messages of an .mbox container: each one's From/Subject/Date summary,
    /// first <paramref name="max"/> only.
    /// </summary>
    public static List<Entry> ListMailbox(byte[] data, int max, out int total)
    {
        List<Entry> entries = [];
        int found = 0, cursor = 0;
        bool atStart = true;
        int messageStart = -1;
        // Counts the message that runs from messageStart up to end, but parses headers only while
        // fewer than max entries exist, and from at most 64 KiB of it. total therefore counts
        // every message even when max is smaller, including zero. Text before the first separator
        // is never counted, because messageStart is still -1.
        void Close(int end)
        {
            if (messageStart < 0) return;
            found++;
            if (entries.Count >= max) return;
            List<(string Name, string Value)> headers = Split(Encoding.Latin1.GetString(
                data, messageStart, Math.Min(end - messageStart, 64 * 1024))).Headers;
            entries.Add(new(Header(headers, "from"), Header(headers, "subject"), Header(headers, "date")));
        }
        while (cursor < data.Length)
        {
            int newline = Array.IndexOf(data, (byte)'\n', cursor);
            int next = newline < 0 ? data.Length : newline + 1;
            ReadOnlySpan<byte> line = data.AsSpan(cursor, next - cursor).TrimEnd("\r\n"u8);
            // atStart is true for the first line and after an empty line, so a separator is
            // recognised only there. messageStart skips past the separator line itself.
            if (atStart && EmlText.IsMboxFrom(line))
            {
                Close(cursor);
                messageStart = next;
            }
            atStart = line.Length == 0;
            cursor = next;
        }
        // Closes the final message, which has no following separator.
        Close(data.Length);
        total = found;
        return entries;
    }

    // --- structure -------------------------------------------------------

    private static (List<(string Name, string Value)> Headers, string Body) Split(string raw)
    {
        // Keeps order and duplicates; Header and Raw return the first match.
        List<(string Name, string Value)> headers = [];
        int cursor = 0;
        while (cursor < raw.Length)
        {
            int newline = raw.IndexOf('\n', cursor);
            int next = newline < 0 ? raw.Length : newline + 1;
            string line = raw[cursor..next].TrimEnd('\r', '\n');
            // The first empty line ends the header block, and the body starts on the line after
            // it.
            if (line.Length == 0)
            {
                cursor = next;
                break;
            }
            // Folded continuation lines are joined to the previous value with one space. A
            // continuation before any header is dropped.
            if (line[0] is '\t' or ' ')
            {
                if (headers.Count > 0)
                {
                    (string name, string value) = headers[^1];
                    headers[^1] = (name, value + " " + line.Trim());
                }
                cursor = next;
                continue;
            }
            int colon = line.IndexOf(':');
            // A header line needs a colon at index 1 to 76, and a name of printable ASCII without
            // spaces.
            if (colon < 1 || colon > 76 || line[..colon].Any(c => c is < '!' or > '~'))
            {
                // Junk lines before the first header are skipped. After headers, a bad line ends
                // the block without advancing, so that line becomes the start of the body.
                if (headers.Count > 0) break;
                cursor = next;
                continue;
            }
            headers.Add((line[..colon].Trim().ToLowerInvariant(), line[(colon + 1)..].Trim()));
            cursor = next;
        }
        // Without a blank line after the headers, the body is empty.
        return (headers, cursor < raw.Length ? raw[cursor..] : "");
    }

    // --- headers ---------------------------------------------------------

    private static string Header(List<(string Name, string Value)> headers, string name)
    {
        // Unlike Raw, this returns the value decoded.
        foreach ((string n, string v) in headers)
            if (n == name) return Decode(v);
        return "";
    }

    /// <summary>RFC 2047 with UTF-8-if-valid fallback on the Latin-1 round-trip.</summary>
    private static string Decode(string latin1Value) =>
        Whitespace().Replace(EmlText.DecodeWords(Utf8IfValid(latin1Value)), " ").Trim();

    /// <summary>
    /// Pure ASCII is returned unchanged. Otherwise the chars are mapped back to bytes and decoded
    /// as strict UTF-8, for example "Ã©" (C3 A9) becomes "é". Any invalid sequence keeps the
    /// Latin-1 reading.
    /// </summary>
    private static string Utf8IfValid(string latin1)
    {
        if (latin1.All(c => c < 0x80)) return latin1;
        try { return new UTF8Encoding(false, true).GetString(Encoding.Latin1.GetBytes(latin1)); }
        catch (DecoderFallbackException) { return latin1; }
    }

    // --- body ------------------------------------------------------------

    private static string? Body(List<(string Name, string Value)> headers, string body, int depth,
                                List<string> attachments)
    {
        string contentType = Raw(headers, "content-type");
        // The media type is the part before the first ';', lowercased, and defaults to text/plain.
        string type = (contentType.Split(';')[0].Trim() is { Length: > 0 } t ? t : "text/plain").ToLowerInvariant();
        string disposition = Raw(headers, "content-disposition");
        string? filename = EmlText.Parameter(disposition, "filename") ?? EmlText.Parameter(contentType, "name");

        // A multipart without a boundary falls through to the attachment path. It adds no name
        // there and returns null.
        if (type.StartsWith("multipart/", StringComparison.Ordinal) && depth < MaxDepth)
        {
            string? boundary = EmlText.Parameter(contentType, "boundary");
            if (!string.IsNullOrEmpty(boundary))
            {
                List<(List<(string Name, string Value)> Headers, string Body)> parts = Parts(body, boundary)
                    .Select(Split).ToList();
                // The stable OrderBy keeps document order within a rank, and the first part with
                // non-empty text wins.
                if (type == "multipart/alternative")
                {
                    // Plain text first, then HTML, then anything else.
                    foreach ((List<(string Name, string Value)> partHeaders, string partBody)
                             in parts.OrderBy(p => TypeOf(p.Headers) switch
                             { "text/plain" => 0, "text/html" => 1, _ => 2 }))
                    {
                        string? text = Body(partHeaders, partBody, depth + 1, attachments);
                        if (!string.IsNullOrEmpty(text)) return text;
                    }
                    return null;
                }
                // Other multipart kinds visit every part, so attachments of every part are
                // collected, but only the first non-empty text is returned.
                string? first = null;
                foreach ((List<(string Name, string Value)> partHeaders, string partBody) in parts)
                {
                    string? text = Body(partHeaders, partBody, depth + 1, attachments);
                    if (first is null && !string.IsNullOrEmpty(text)) first = text;
                }
                return first;
            }
        }

        // A part counts as an attachment when its disposition says so or when it is a named
        // non-text part. A named text/plain part with an inline disposition is therefore still
        // shown as body text.
        bool isAttachment = disposition.StartsWith("attachment", StringComparison.OrdinalIgnoreCase)
            || (filename is not null && !type.StartsWith("text/", StringComparison.Ordinal));
        if (!isAttachment)
            isAttachment = type is not ("text/plain" or "text/html");
        if (isAttachment)
        {
            // Unnamed parts are listed as "(type)", except multipart and message/rfc822, which are
            // containers.
            if (filename is not null) attachments.Add(Decode(filename));
            else if (!type.StartsWith("multipart/", StringComparison.Ordinal) && type != "message/rfc822")
                attachments.Add("(" + type + ")");
            // A forwarded message part gets to show its own text.
            if (type == "message/rfc822" && depth < MaxDepth)
            {
                // The part body is parsed as a whole message, and its text becomes this part's
                // text.
                var (nested, nestedBody) = Split(body);
                return Body(nested, nestedBody, depth + 1, attachments);
            }
            return null;
        }

        // Uses the declared charset when Encoding.GetEncoding knows it. Otherwise the bytes are
        // read as UTF-8 if valid, else as Latin-1.
        byte[] bytes = TransferDecode(body, Raw(headers, "content-transfer-encoding").Trim().ToLowerInvariant());
        Encoding? charset = CharsetOf(contentType);
        string text2 = charset is not null ? charset.GetString(bytes) : Utf8IfValid(Encoding.Latin1.GetString(bytes));
        return type == "text/html" ? HtmlToText(text2) : text2;
    }

    private static string TypeOf(List<(string Name, string Value)> headers)
    {
        string contentType = Raw(headers, "content-type");
        return (contentType.Split(';')[0].Trim() is { Length: > 0 } t ? t : "text/plain").ToLowerInvariant();
    }

    private static string Raw(List<(string Name, string Value)> headers, string name)
    {
        foreach ((string n, string v) in headers)
            if (n == name) return v;
        return "";
    }

    /// <summary>Raw parts delimited by <paramref name="boundary"/> of a 7/8-bit body.</summary>
    private static List<string> Parts(string body, string boundary)
    {
        List<string> parts = [];
        string marker = "--" + boundary;
        int cursor = 0, partStart = -1;
        // Stops collecting after 200 parts.
        while (cursor < body.Length && parts.Count < 200)
        {
            int newline = body.IndexOf('\n', cursor);
            int next = newline < 0 ? body.Length : newline + 1;
            string line = body[cursor..next].TrimEnd('\r', '\n', ' ', '\t');
            if (line.StartsWith(marker, StringComparison.Ordinal))
            {
                if (partStart >= 0) parts.Add(body[partStart..cursor]);
                // For boundary "b1", the line "--b1--" has length 6, at least 4 + 2, and its chars
                // 4 and 5 are "--", so it closes the multipart.
                if (line.Length >= marker.Length + 2
                    && line.AsSpan(marker.Length, 2).SequenceEqual("--"))
                    return parts;
                partStart = next;
            }
            cursor = next;
        }
        // The preamble before the first marker is never kept. An unterminated last part, as in
        // truncated data, is kept if it is not empty.
        if (partStart >= 0 && partStart < body.Length) parts.Add(body[partStart..]);
        return parts;
    }

    /// <summary>The transfer-decoded part body as bytes.</summary>
    private static byte[] TransferDecode(string body, string encoding)
    {
        if (encoding == "base64")
        {
            StringBuilder clean = new(body.Length);
            foreach (char c in body)
                if (char.IsAsciiLetterOrDigit(c) || c is '+' or '/') clean.Append(c);
            // Padding and stray characters are removed first. A single trailing character is then
            // cut off so that a truncated recovered body still decodes, and a trailing group of 2–3
            // characters is padded again. For example, 10 clean characters decode to 7 bytes.
            int rest = clean.Length % 4;
            if (rest == 1) clean.Length -= 1;
            else if (rest > 1) clean.Append('=', 4 - rest);
            try { return Convert.FromBase64String(clean.ToString()); }
            catch (FormatException) { return []; }
        }
        if (encoding == "quoted-printable")
        {
            List<byte> bytes = new(body.Length);
            for (int i = 0; i < body.Length; i++)
            {
                char c = body[i];
                // A soft line break, "=" followed by LF or CRLF, is dropped together with its
                // newline.
                if (c == '=' && i + 1 < body.Length && body[i + 1] is '\n' or '\r')
                    i += body[i + 1] == '\r' && i + 2 < body.Length && body[i + 2] == '\n' ? 2 : 1;
                else if (c == '=' && i + 2 < body.Length && Uri.IsHexDigit(body[i + 1]) && Uri.IsHexDigit(body[i + 2]))
                {
                    // "=C3=A9" yields the bytes C3 A9. A malformed "=" is kept literally by the
                    // else branch.
                    bytes.Add(Convert.ToByte(body.Substring(i + 1, 2), 16));
                    i += 2;
                }
                else bytes.Add((byte)c);
            }
            return [.. bytes];
        }
        // Any other encoding, such as 7bit or 8bit, returns the original bytes, because the
        // Latin-1 string maps one char to one byte.
        return Encoding.Latin1.GetBytes(body);
    }

    private static Encoding? CharsetOf(string contentType)
    {
        string? name = EmlText.Parameter(contentType, "charset");
        if (name is null) return null;
        // An unknown charset name yields null, which selects the UTF-8 or Latin-1 fallback.
        try { return Encoding.GetEncoding(name.Trim()); }
        catch (ArgumentException) { return null; }
    }

    /// <summary>Readable text from an HTML body (no external loads, scripts dropped).</summary>
    internal static string HtmlToText(string html)
    {
        // Script, style and head elements are removed with their content first, so their text
        // never shows. Block tags then become newlines, and every remaining tag is removed.
        string text = Hidden().Replace(html, "");
        text = Breaks().Replace(text, "\n");
        text = Tags().Replace(text, "");
        // Entities are decoded only after the tags are gone, so a decoded "&lt;" is not taken for
        // a tag.
        text = WebUtility.HtmlDecode(text);
        // Trailing spaces are removed before each newline, and runs of three or more newlines
        // shrink to one blank line.
        text = SpacesBeforeNewline().Replace(text, "\n");
        return ManyNewlines().Replace(text, "\n\n").Trim();
    }

    // --- generated patterns ----------------------------------------------

    [GeneratedRegex(@"\A\s*\d+\s*\r?\n")] private static partial Regex LengthLine();
    [GeneratedRegex(@"\s+")] private static partial Regex Whitespace();
    /// <summary>
    /// The \1 backreference requires the closing tag to match the opening element name.
    /// </summary>
    [GeneratedRegex(@"<(script|style|head)\b[^>]*>.*?</\1\s*>", RegexOptions.Singleline | RegexOptions.IgnoreCase)] private static partial Regex Hidden();
    [GeneratedRegex(@"<\s*(br|/p|/div|/tr|/h[1-6]|/li|p|div|tr|li)\b[^>]*>", RegexOptions.IgnoreCase)] private static partial Regex Breaks();
    [GeneratedRegex(@"<[^>]*>")] private static partial Regex Tags();
    [GeneratedRegex(@"[ \t]+\n")] private static partial Regex SpacesBeforeNewline();
    [GeneratedRegex(@"\n{3,}")] private static partial Regex ManyNewlines();
}
