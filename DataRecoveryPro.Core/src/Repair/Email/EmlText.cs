using System.Text;

namespace DataRecoveryPro.Core.Repair.Email;

/// <summary>
/// The text of an Internet mail message (RFC 5322 with MIME), read line by line: splitting it into
/// lines, telling damaged lines from sound ones, reading headers and their parameters, and mending a
/// message whose headers or body took damage, as a list of pieces of the original and new bytes.
/// </summary>
internal static class EmlText
{
    /// <summary>A CR LF line end.</summary>
    public static readonly byte[] Crlf = "\r\n"u8.ToArray();

    /// <summary>A bare LF line end.</summary>
    public static readonly byte[] Lf = "\n"u8.ToArray();

    /// <summary>
    /// One line: where its text starts, how long it is without its line end, and how it ends
    /// (0 no line end, 1 LF, 2 CR LF).
    /// </summary>
    public readonly record struct Line(int Start, int Length, int Eol)
    {
        /// <summary>The bytes of the line end.</summary>
        public int EolLength => Eol switch { 2 => 2, 1 => 1, _ => 0 };

        /// <summary>Where the next line starts.</summary>
        public int End => Start + Length + EolLength;
    }

    /// <summary>What mending one message came to.</summary>
    public sealed class Outcome
    {
        /// <summary>False when no sound header was left, so the bytes are not a message.</summary>
        public bool Usable { get; init; }

        /// <summary>Whether anything was dropped or added.</summary>
        public bool Changed => Fixes.Count > 0;

        /// <summary>What was done, one sentence each.</summary>
        public List<string> Fixes { get; } = [];

        /// <summary>The message's subject, decoded, when it has one.</summary>
        public string? Subject { get; init; }

        /// <summary>A short label for what was done.</summary>
        public string Note => !Changed ? "Message Taken Out" : LostContent ? "Message Mended, Damaged Part Left Out" : "Message Mended";

        /// <summary>The mended message: pieces of the source (offsets as given) and new bytes.</summary>
        public List<Salvage.Piece> Pieces { get; } = [];

        /// <summary>Whether damaged text of the message itself was left out.</summary>
        public bool LostContent { get; set; }

        /// <summary>Whether the mended message ends with an empty line.</summary>
        public bool EndsBlank { get; set; }

        /// <summary>How many MIME parts were left out for damage.</summary>
        public int PartsDropped { get; set; }
    }

    /// <summary>The lines of <paramref name="data"/> from <paramref name="start"/> up to <paramref name="end"/>.</summary>
    public static List<Line> Split(byte[] data, int start, int end)
    {
        var lines = new List<Line>();
        var at = start;
        while (at < end)
        {
            var newline = Array.IndexOf(data, (byte)'\n', at, end - at);
            if (newline < 0)
            {
                lines.Add(new Line(at, end - at, 0));
                break;
            }

            var crlf = newline > at && data[newline - 1] == (byte)'\r';
            lines.Add(new Line(at, newline - at - (crlf ? 1 : 0), crlf ? 2 : 1));
            at = newline + 1;
        }

        return lines;
    }

    /// <summary>
    /// True when the line holds a byte no mail text carries: a control character other than tab,
    /// form feed, escape (used by ISO-2022 text) and the line-end characters.
    /// </summary>
    public static bool IsDamaged(ReadOnlySpan<byte> line)
    {
        foreach (var b in line)
        {
            if (b is < 0x20 and not (byte)'\t' and not (byte)'\r' and not (byte)'\n' and not 0x0C and not 0x1B || b == 0x7F)
                return true;
        }

        return false;
    }

    /// <summary>True when the line starts a header field: a name of printable characters and a colon.</summary>
    public static bool IsHeaderLine(ReadOnlySpan<byte> line)
    {
        var colon = line.IndexOf((byte)':');
        if (colon < 1 || colon > 76)
            return false;
        foreach (var b in line[..colon])
        {
            if (b is < 33 or > 126)
                return false;
        }

        return true;
    }

    /// <summary>True when the line is an mbox "From " separator: "From", a sender, and a date.</summary>
    public static bool IsMboxFrom(ReadOnlySpan<byte> line)
    {
        if (!line.StartsWith("From "u8) || line.Length < 7 || line[5] == (byte)' ')
            return false;
        // The date after the sender always carries digits.
        return line[5..].IndexOfAnyInRange((byte)'0', (byte)'9') >= 0;
    }

    /// <summary>The unfolded value of the first header <paramref name="name"/> (any case), or null.</summary>
    public static string? Header(byte[] eml, string name) => HeaderOf(eml, Split(eml, 0, eml.Length), name);

    /// <summary>
    /// A header value with its RFC 2047 encoded words (=?charset?B?...?= and =?charset?Q?...?=)
    /// decoded; whitespace between two encoded words is dropped, as the RFC says.
    /// </summary>
    public static string DecodeWords(string value)
    {
        var sb = new StringBuilder();
        var at = 0;
        var lastWasWord = false;
        while (at < value.Length)
        {
            var open = value.IndexOf("=?", at, StringComparison.Ordinal);
            if (open < 0)
            {
                sb.Append(value, at, value.Length - at);
                break;
            }

            var q1 = value.IndexOf('?', open + 2);
            var q2 = q1 < 0 ? -1 : value.IndexOf('?', q1 + 1);
            var close = q2 < 0 ? -1 : value.IndexOf("?=", q2 + 1, StringComparison.Ordinal);
            if (close < 0 || q2 != q1 + 2)
            {
                sb.Append(value, at, value.Length - at);
                break;
            }

            var between = value[at..open];
            if (!(lastWasWord && string.IsNullOrWhiteSpace(between)))
                sb.Append(between);

            var charset = value[(open + 2)..q1];
            var star = charset.IndexOf('*');
            if (star >= 0)
                charset = charset[..star];
            var kind = char.ToUpperInvariant(value[q1 + 1]);
            var text = value[(q2 + 1)..close];
            if (Word(charset, kind, text) is { } decoded)
            {
                sb.Append(decoded);
                lastWasWord = true;
            }
            else
            {
                sb.Append(value, open, close + 2 - open);
                lastWasWord = false;
            }

            at = close + 2;
        }

        return sb.ToString();
    }

    private static string? Word(string charset, char kind, string text)
    {
        Encoding encoding;
        try
        {
            encoding = Encoding.GetEncoding(charset);
        }
        catch (ArgumentException)
        {
            return null;
        }

        byte[] bytes;
        if (kind == 'B')
        {
            try
            {
                bytes = Convert.FromBase64String(text);
            }
            catch (FormatException)
            {
                return null;
            }
        }
        else if (kind == 'Q')
        {
            var list = new List<byte>();
            for (var i = 0; i < text.Length; i++)
            {
                var c = text[i];
                if (c == '_')
                    list.Add((byte)' ');
                else if (c == '=' && i + 2 < text.Length && Uri.IsHexDigit(text[i + 1]) && Uri.IsHexDigit(text[i + 2]))
                {
                    list.Add(Convert.ToByte(text.Substring(i + 1, 2), 16));
                    i += 2;
                }
                else
                    list.Add((byte)c);
            }

            bytes = [.. list];
        }
        else
        {
            return null;
        }

        return encoding.GetString(bytes);
    }

    /// <summary>
    /// The value of parameter <paramref name="name"/> (any case) in a header such as Content-Type,
    /// unquoted, with an RFC 2231 extended value (name*=charset''text) decoded; null when absent.
    /// </summary>
    public static string? Parameter(string? header, string name)
    {
        if (string.IsNullOrEmpty(header))
            return null;

        foreach (var part in SplitParameters(header).Skip(1))
        {
            var equals = part.IndexOf('=');
            if (equals < 0)
                continue;
            var key = part[..equals].Trim();
            var value = part[(equals + 1)..].Trim();
            if (value.Length >= 2 && value[0] == '"' && value[^1] == '"')
                value = value[1..^1].Replace("\\\"", "\"").Replace("\\\\", "\\");

            if (key.Equals(name, StringComparison.OrdinalIgnoreCase))
                return value;
            if (key.Equals(name + "*", StringComparison.OrdinalIgnoreCase))
                return Extended(value);
        }

        return null;
    }

    // Splits at semicolons outside quotes.
    private static List<string> SplitParameters(string header)
    {
        var parts = new List<string>();
        var quoted = false;
        var from = 0;
        for (var i = 0; i < header.Length; i++)
        {
            if (header[i] == '"' && (i == 0 || header[i - 1] != '\\'))
                quoted = !quoted;
            else if (header[i] == ';' && !quoted)
            {
                parts.Add(header[from..i]);
                from = i + 1;
            }
        }

        parts.Add(header[from..]);
        return parts;
    }

    // charset'language'percent-encoded text
    private static string Extended(string value)
    {
        var first = value.IndexOf('\'');
        var second = first < 0 ? -1 : value.IndexOf('\'', first + 1);
        if (second < 0)
            return value;
        Encoding encoding;
        try
        {
            encoding = Encoding.GetEncoding(value[..first]);
        }
        catch (ArgumentException)
        {
            encoding = Encoding.UTF8;
        }

        var bytes = new List<byte>();
        var text = value[(second + 1)..];
        for (var i = 0; i < text.Length; i++)
        {
            if (text[i] == '%' && i + 2 < text.Length && Uri.IsHexDigit(text[i + 1]) && Uri.IsHexDigit(text[i + 2]))
            {
                bytes.Add(Convert.ToByte(text.Substring(i + 1, 2), 16));
                i += 2;
            }
            else
                bytes.Add((byte)text[i]);
        }

        return encoding.GetString([.. bytes]);
    }

    /// <summary>
    /// Mends the message in <paramref name="data"/> from <paramref name="start"/> to
    /// <paramref name="end"/>: rubbish before its headers and damaged header lines are left out, a
    /// missing empty line after the headers is put back, damaged body lines (or, in a multipart
    /// body, damaged parts) are left out and an unclosed multipart body is closed. Source pieces
    /// are placed at <paramref name="baseOffset"/> plus their index in <paramref name="data"/>; new
    /// line ends are <paramref name="eol"/>, or the message's own.
    /// </summary>
    public static Outcome Repair(byte[] data, int start, int end, long baseOffset = 0, byte[]? eol = null)
    {
        var lines = Split(data, start, end);
        eol ??= lines.Count(l => l.Eol == 2) > lines.Count(l => l.Eol == 1) ? Crlf : Lf;

        var kept = new List<Line>();
        var added = new List<(int After, byte[] Bytes)>();
        var fixes = new List<string>();
        var i = 0;

        // What comes before the first sound header is rubbish.
        while (i < lines.Count && (IsDamaged(Text(data, lines[i])) || !IsHeaderLine(Text(data, lines[i]))))
            i++;
        if (i == lines.Count)
            return new Outcome { Usable = false };
        if (i > 0)
            fixes.Add($"Left out {i:N0} line{(i == 1 ? "" : "s")} of rubbish before the headers.");

        // The headers, up to the first empty line.
        var droppedHeaders = 0;
        var bodyFrom = lines.Count;
        var haveHeader = false;
        for (; i < lines.Count; i++)
        {
            var text = Text(data, lines[i]);
            if (text.Length == 0)
            {
                kept.Add(lines[i]);
                bodyFrom = i + 1;
                break;
            }

            if (IsDamaged(text))
            {
                droppedHeaders++;
                continue;
            }

            if (IsHeaderLine(text) || (text[0] is (byte)' ' or (byte)'\t' && haveHeader))
            {
                kept.Add(lines[i]);
                haveHeader = true;
                continue;
            }

            // A sound line that is no header: the body started without its empty line.
            added.Add((kept.Count, eol));
            fixes.Add("Put back the empty line between the headers and the body.");
            bodyFrom = i;
            break;
        }

        if (droppedHeaders > 0)
            fixes.Add($"Left out {droppedHeaders:N0} damaged header line{(droppedHeaders == 1 ? "" : "s")}.");

        var outcome = new Outcome
        {
            Usable = true,
            Subject = Header(data.AsSpan(start, end - start).ToArray(), "subject") is { } raw ? DecodeWords(raw) : null,
        };

        // The body.
        var contentType = HeaderOf(data, kept, "content-type");
        var boundary = contentType is not null && contentType.TrimStart().StartsWith("multipart/", StringComparison.OrdinalIgnoreCase)
            ? Parameter(contentType, "boundary")
            : null;
        var body = lines.Skip(bodyFrom).ToList();

        if (boundary is null)
        {
            var damaged = 0;
            foreach (var line in body)
            {
                if (IsDamaged(Text(data, line)))
                    damaged++;
                else
                    kept.Add(line);
            }

            if (damaged > 0)
            {
                fixes.Add($"Left out {damaged:N0} damaged line{(damaged == 1 ? "" : "s")} of the body.");
                outcome.LostContent = true;
            }
        }
        else
        {
            var open = Encoding.Latin1.GetBytes("--" + boundary);
            var close = Encoding.Latin1.GetBytes("--" + boundary + "--");
            var part = new List<Line>();
            var partDamaged = false;
            var closed = false;
            var seenBoundary = false;

            void EndPart()
            {
                // The preamble before the first boundary is kept as it is, unless damaged.
                if (partDamaged && seenBoundary)
                {
                    outcome.PartsDropped++;
                    outcome.LostContent = true;
                }
                else
                {
                    kept.AddRange(part.Where(l => !IsDamaged(Text(data, l))));
                }

                part.Clear();
                partDamaged = false;
            }

            foreach (var line in body)
            {
                var text = Text(data, line);
                if (!closed && text.StartsWith(open))
                {
                    var isClose = text.TrimEnd(" \t"u8).SequenceEqual(close);
                    EndPart();
                    seenBoundary = true;
                    part.Add(line);
                    if (isClose)
                    {
                        closed = true;
                        kept.AddRange(part);
                        part.Clear();
                    }

                    continue;
                }

                if (IsDamaged(text))
                    partDamaged = true;
                part.Add(line);
            }

            if (!closed)
            {
                EndPart();
                if (seenBoundary)
                {
                    added.Add((kept.Count, [.. eol, .. close, .. eol]));
                    fixes.Add("Closed the message's last part, which had no closing boundary.");
                }
            }
            else
            {
                // The epilogue after the closing boundary.
                EndPart();
            }

            if (outcome.PartsDropped > 0)
                fixes.Add($"Left out {outcome.PartsDropped:N0} damaged part{(outcome.PartsDropped == 1 ? "" : "s")} of the message.");
        }

        outcome.Fixes.AddRange(fixes);

        // The pieces: kept lines from the source, runs of neighbours joined, new bytes between.
        var addAt = 0;
        var lastEndedLine = true;
        for (var k = 0; k <= kept.Count; k++)
        {
            while (addAt < added.Count && added[addAt].After == k)
            {
                // A line with no line end of its own is closed before anything follows it.
                var bytes = added[addAt].Bytes;
                if (!lastEndedLine && !bytes.AsSpan().StartsWith(eol))
                    outcome.Pieces.Add(Salvage.Piece.Own(eol));
                outcome.Pieces.Add(Salvage.Piece.Own(bytes));
                lastEndedLine = true;
                addAt++;
            }

            if (k == kept.Count)
                break;

            var line = kept[k];
            var offset = baseOffset + line.Start;
            var length = (long)line.Length + line.EolLength;
            if (outcome.Pieces.Count > 0 && outcome.Pieces[^1] is { Bytes: null } previous
                && previous.SourceOffset + previous.Length == offset)
                outcome.Pieces[^1] = previous with { Length = previous.Length + length };
            else
                outcome.Pieces.Add(Salvage.Piece.Source(offset, length));
            lastEndedLine = line.Eol != 0;
        }

        // The message ends blank when its last piece is an empty line of its own.
        var addedLast = added.Count > 0 && added[^1].After == kept.Count;
        outcome.EndsBlank = !addedLast && kept.Count > 0 && kept[^1].Length == 0 && kept[^1].Eol != 0;
        return outcome;
    }

    private static ReadOnlySpan<byte> Text(byte[] data, Line line) => data.AsSpan(line.Start, line.Length);

    // A header's unfolded value among the kept header lines.
    private static string? HeaderOf(byte[] data, List<Line> kept, string name)
    {
        string? found = null;
        var collecting = false;
        foreach (var line in kept)
        {
            var text = Text(data, line);
            if (text.Length == 0)
                break;
            if (text[0] is (byte)' ' or (byte)'\t')
            {
                if (collecting)
                    found += " " + Encoding.Latin1.GetString(text).Trim();
                continue;
            }

            if (collecting)
                break;
            var colon = text.IndexOf((byte)':');
            if (colon > 0 && Encoding.Latin1.GetString(text[..colon]).Trim().Equals(name, StringComparison.OrdinalIgnoreCase))
            {
                found = Encoding.Latin1.GetString(text[(colon + 1)..]).Trim();
                collecting = true;
            }
        }

        return found;
    }
}
