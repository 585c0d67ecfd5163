using System.Text;

namespace DataRecoveryPro.Core.Signatures;

/// <summary>The walkers of text formats: the text runs until its closing mark, or until what follows is no text.</summary>
public static partial class FormatWalkers
{
    /// <summary>How far text runs from the start: the offset of the first byte that no text holds (a NUL or a control byte).</summary>
    private static long TextRun(Cursor c, long from = 0)
    {
        const int Step = 256 * 1024;
        for (var at = from; ;)
        {
            var data = c.Read(at, Step);
            for (var i = 0; i < data.Length; i++)
            {
                if (!Printable(data[i]) && data[i] != 0x1B)
                    return at + i;
            }
            at += data.Length;
            if (data.Length < Step)
                return at;
        }
    }

    /// <summary>The end of the line that <paramref name="at"/> is on: past its CR, LF or CR LF.</summary>
    private static long LineEnd(Cursor c, long at, long textEnd)
    {
        var data = c.Read(at, (int)Math.Min(4096, textEnd - at));
        for (var i = 0; i < data.Length; i++)
        {
            if (data[i] == '\n')
                return at + i + 1;
            if (data[i] == '\r')
                return at + i + 1 + (i + 1 < data.Length && data[i + 1] == '\n' ? 1 : 0);
        }
        return at + data.Length;
    }

    /// <summary>The last place inside the text where <paramref name="mark"/> (matched ignoring ASCII case) begins, or -1.</summary>
    private static long LastMark(Cursor c, string mark, long textEnd)
    {
        long found = -1;
        var lower = Encoding.ASCII.GetBytes(mark.ToLowerInvariant());
        var upper = Encoding.ASCII.GetBytes(mark.ToUpperInvariant());
        foreach (var form in new[] { lower, upper, Encoding.ASCII.GetBytes(mark) })
        {
            for (var at = c.Find(form, 0, textEnd); at >= 0; at = c.Find(form, at + 1, textEnd))
                found = Math.Max(found, at);
        }
        return found;
    }

    /// <summary>An RTF document: its outer group, from "{\rtf" to the brace that closes it.</summary>
    public static MeasuredFile? Rtf(Cursor c)
    {
        if (!c.Is(0, "{\\rtf"u8))
            return null;
        var depth = 0;
        const int Step = 256 * 1024;
        for (long at = 0; ;)
        {
            var data = c.Read(at, Step);
            for (var i = 0; i < data.Length; i++)
            {
                switch (data[i])
                {
                    case (byte)'\\':
                        i++;
                        break;
                    case (byte)'{':
                        depth++;
                        break;
                    case (byte)'}':
                        if (--depth == 0)
                            return Ends(c, at + i + 1);
                        break;
                    case 0:
                        return BrokeAt(at + i);
                }
            }
            if (data.Length < Step)
                return BrokeAt(at + data.Length);
            // A backslash at the very end escapes the first byte of the next read.
            at += data.Length;
            if (data[^1] == '\\' && (data.Length < 2 || data[^2] != '\\'))
                at++;
        }
    }

    /// <summary>A PostScript or EPS file: up to its %%EOF line.</summary>
    public static MeasuredFile? PostScript(Cursor c)
    {
        if (!c.Is(0, "%!PS"u8))
            return null;
        var text = TextRun(c);
        var end = c.Find("%%EOF"u8, 4, text);
        return end < 0 ? BrokeAt(text) : Ends(c, LineEnd(c, end, text));
    }

    /// <summary>An SVG picture: up to the closing tag of its outer svg element.</summary>
    public static MeasuredFile? Svg(Cursor c) => Closed(c, "<svg", "</svg>");

    /// <summary>A web page: up to its last closing html tag.</summary>
    public static MeasuredFile? Html(Cursor c)
    {
        var text = TextRun(c);
        if (text < 16)
            return null;
        var close = LastMark(c, "</html>", text);
        return close < 0 ? BrokeAt(text) : Ends(c, LineEnd(c, close + 7, text) is var line && line - (close + 7) <= 2 ? line : close + 7);
    }

    /// <summary>An XML document: its declaration, then its root element up to the tag that closes it.</summary>
    public static MeasuredFile? Xml(Cursor c)
    {
        if (!c.Is(0, "<?xml"u8))
            return null;
        var text = TextRun(c);
        var head = c.Read(0, (int)Math.Min(64 * 1024, text));
        var s = Encoding.UTF8.GetString(head);
        var at = 0;
        while (true)
        {
            at = s.IndexOf('<', at);
            if (at < 0 || at + 1 >= s.Length)
                return BrokeAt(text);
            if (s[at + 1] is '?' or '!')
            {
                var close = s[at + 1] == '!' && s.AsSpan(at).StartsWith("<!--") ? s.IndexOf("-->", at, StringComparison.Ordinal) : s.IndexOf('>', at);
                if (close < 0)
                    return BrokeAt(text);
                at = close + 1;
                continue;
            }
            break;
        }
        var nameEnd = at + 1;
        while (nameEnd < s.Length && !char.IsWhiteSpace(s[nameEnd]) && s[nameEnd] is not ('>' or '/'))
            nameEnd++;
        var name = s[(at + 1)..nameEnd];
        if (name.Length == 0)
            return null;
        var tagEnd = s.IndexOf('>', nameEnd);
        if (tagEnd > 0 && s[tagEnd - 1] == '/')
            return Ends(c, Encoding.UTF8.GetByteCount(s.AsSpan(0, tagEnd + 1)));
        return Closed(c, "<" + name, "</" + name + ">", exactCase: true);
    }

    /// <summary>Text that opens with <paramref name="open"/> and ends at the <paramref name="close"/> that balances it.</summary>
    private static MeasuredFile? Closed(Cursor c, string open, string close, bool exactCase = false)
    {
        var text = TextRun(c);
        var data = c.Read(0, (int)Math.Min(text, 64L << 20));
        var s = Encoding.Latin1.GetString(data);
        var comparison = exactCase ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
        var first = s.IndexOf(open, comparison);
        if (first < 0)
            return null;
        var depth = 0;
        for (var at = first; at < s.Length;)
        {
            var nextOpen = s.IndexOf(open, at, comparison);
            var nextClose = s.IndexOf(close, at, comparison);
            if (nextClose < 0)
                return BrokeAt(text);
            if (nextOpen >= 0 && nextOpen < nextClose)
            {
                var after = nextOpen + open.Length < s.Length ? s[nextOpen + open.Length] : ' ';
                if (char.IsWhiteSpace(after) || after is '>' or '/')
                    depth++;
                at = nextOpen + open.Length;
                continue;
            }
            if (--depth <= 0)
                return Ends(c, nextClose + close.Length);
            at = nextClose + close.Length;
        }
        return BrokeAt(text);
    }

    /// <summary>An e-mail message: its headers, which must hold a blank line, then the text up to where text stops.</summary>
    public static MeasuredFile? Email(Cursor c)
    {
        var text = TextRun(c);
        var head = c.Read(0, (int)Math.Min(text, 64 * 1024));
        if (head.AsSpan().IndexOf("\n\n"u8) < 0 && head.AsSpan().IndexOf("\r\n\r\n"u8) < 0 && text == c.Length && text < 64 * 1024)
            return null;
        return text < 32 ? null : Ends(c, text);
    }

    /// <summary>An mbox mailbox: its "From " separated messages, as far as the text goes.</summary>
    public static MeasuredFile? Mbox(Cursor c)
    {
        if (!c.Is(0, "From "u8))
            return null;
        var text = TextRun(c);
        return text < 64 ? null : Ends(c, text);
    }

    /// <summary>A DXF drawing: up to its EOF group.</summary>
    public static MeasuredFile? Dxf(Cursor c)
    {
        var text = TextRun(c);
        for (var at = c.Find("EOF"u8, 0, text); at >= 0; at = c.Find("EOF"u8, at + 3, text))
        {
            // The end is the group code 0 on its own line, then EOF at the start of the next.
            var before = Encoding.ASCII.GetString(c.Read(Math.Max(0, at - 16), (int)Math.Min(16, at))).Replace("\r", "");
            var lines = before.Split('\n');
            if (lines.Length >= 2 && lines[^1].Length == 0 && lines[^2].Trim() == "0")
                return Ends(c, LineEnd(c, at, text));
        }
        return BrokeAt(text);
    }

    /// <summary>An ASCII STL model: up to the end of its endsolid line.</summary>
    public static MeasuredFile? AsciiStl(Cursor c)
    {
        if (!c.Is(0, "solid "u8))
            return null;
        var text = TextRun(c);
        var end = c.Find("endsolid"u8, 6, text);
        if (end < 0)
            return BrokeAt(text);
        return c.Find("facet"u8, 6, end) < 0 ? null : Ends(c, LineEnd(c, end, text));
    }

    /// <summary>A bencoded document (a .torrent): the one value it is, parsed to its end.</summary>
    public static MeasuredFile? Bencode(Cursor c)
    {
        if (c.Byte(0) != 'd')
            return null;
        long at = 0;
        var depth = 0;
        var data = c.Read(0, 64 * 1024);
        long dataAt = 0;
        int Next(long p)
        {
            if (p < dataAt || p >= dataAt + data.Length)
            {
                dataAt = p;
                data = c.Read(p, 64 * 1024);
                if (data.Length == 0)
                    return -1;
            }
            return data[p - dataAt];
        }
        while (true)
        {
            var b = Next(at);
            switch (b)
            {
                case < 0:
                    return BrokeAt(at);
                case 'd' or 'l':
                    depth++;
                    at++;
                    break;
                case 'e':
                    depth--;
                    at++;
                    if (depth == 0)
                        return Ends(c, at);
                    if (depth < 0)
                        return null;
                    break;
                case 'i':
                    at++;
                    while (Next(at) is var d && (d is >= '0' and <= '9' || d == '-'))
                        at++;
                    if (Next(at) != 'e')
                        return BrokeAt(at);
                    at++;
                    break;
                case >= '0' and <= '9':
                    long length = 0;
                    var digits = 0;
                    while (Next(at) is var d && d is >= '0' and <= '9' && digits < 12)
                    {
                        length = length * 10 + (d - '0');
                        at++;
                        digits++;
                    }
                    if (Next(at) != ':')
                        return BrokeAt(at);
                    at += 1 + length;
                    break;
                default:
                    return depth == 0 ? null : BrokeAt(at);
            }
        }
    }
}
