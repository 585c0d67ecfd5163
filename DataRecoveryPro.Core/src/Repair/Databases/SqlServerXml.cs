/*
 * Rebuilds XML markup text from SQL Server's tokenized binary xml value, returning null for
 * anything it cannot decode. ToText calls Decode and turns index, argument, format and overflow
 * exceptions into null. Decode checks a 5-byte header, then walks the tokens while keeping a name
 * list and a qname list that later tokens index into, a stack of open element names, and flags for
 * an unfinished start tag or attribute value. Typed values go through Atom, and floating ones
 * through Real. Mb reads the variable-length integers used for lengths and indexes, and Utf16
 * reads length-prefixed strings.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Globalization;
using System.Numerics;
using System.Text;

namespace DataRecoveryPro.Core.Repair.Databases;

/// <summary>SQL Server stores <c>xml</c> column values in a tokenized binary form. This rebuilds the document's own markup from it.</summary>
internal static class SqlServerXml
{
    /// <summary>The well-formed document in a value whose first two bytes are the <c>0xDFFF</c> metadata tag, <c>null</c> for anything the
    /// decoder doesn't handle. Never a guess: a value the decoder can't justify leaves the row without the feature.</summary>
    public static string? ToText(ReadOnlySpan<byte> b)
    {
        // Reading past the span's end throws IndexOutOfRangeException, and slicing or
        // BinaryPrimitives reads past it throw ArgumentOutOfRangeException, so truncated input
        // comes back as null.
        try { return Decode(b); } catch (Exception ex) when (ex is IndexOutOfRangeException or ArgumentOutOfRangeException or ArgumentException or FormatException or OverflowException) { return null; }
    }

    static string? Decode(ReadOnlySpan<byte> b)
    {
        if (b.Length < 5 || b[0] != 0xDF || b[1] != 0xFF || b[2] is not (0x01 or 0x02) || b[3] != 0xB0 || b[4] != 0x04) return null;
        // Index 0 holds the empty name, so a qname can use 0 to mean "no prefix" or "no local
        // name".
        var names = new List<string> { "" };                              // prefixes/local names, after the empty name
        // Entry 0 is a placeholder, and QName rejects id 0.
        var qnames = new List<(int Ns, int Prefix, int Local)> { (0, 0, 0) };
        var open = new Stack<string>();
        var text = new StringBuilder();
        var tagOpen = false;
        var inAttribute = false;

        // The attribute's closing quote must come before the tag's '>', so the order of the two
        // checks matters.
        void CloseTag() { if (inAttribute) { text.Append('"'); inAttribute = false; } if (tagOpen) { text.Append('>'); tagOpen = false; } }

        // Set only when the previous token wrote a value, so a blank between values is written
        // only for values that are directly adjacent.
        var spaceMaybe = false;
        for (var i = 5; i < b.Length;)
        {
            var token = b[i++];
            var wroteText = false;
            switch (token)
            {
                case 0xF0: names.Add(Utf16(b, ref i)); break;
                case 0xEF:
                {
                    // All three indexes must already exist in names, so a name has to be defined
                    // before any qname uses it.
                    var ns = Mb(b, ref i); var prefix = Mb(b, ref i); var local = Mb(b, ref i);
                    if (ns >= names.Count || prefix >= names.Count || local >= names.Count) return null;
                    qnames.Add((ns, prefix, local)); break;
                }
                // Resets both lists to their reserved entry 0, so every id defined before this
                // becomes invalid.
                case 0xE9: names.RemoveRange(1, names.Count - 1); qnames.RemoveRange(1, qnames.Count - 1); break;
                // Skips n bytes without reading their contents.
                case 0xEA: { var n = Mb(b, ref i); if (n < 0 || i + n > b.Length) return null; i += n; break; }
                case 0xF8:
                {
                    CloseTag();                                                  // a child element: the parent's open tag has to end first
                    var name = QName(qnames, names, Mb(b, ref i));
                    open.Push(name);
                    text.Append('<').Append(name);
                    tagOpen = true;
                    break;
                }
                case 0xF6:
                {
                    // An attribute is only legal while the start tag is still open; one that
                    // follows content or a child makes the whole value null.
                    if (!tagOpen) return null;
                    if (inAttribute) text.Append('"');                                       // closes the previous attribute's value
                    text.Append(' ').Append(QName(qnames, names, Mb(b, ref i))).Append("=\"");
                    inAttribute = true;
                    break;
                }
                // Ends the attribute value but leaves the start tag open, so more attributes can
                // follow.
                case 0xF5: if (inAttribute) { text.Append('"'); inAttribute = false; } break;
                case 0xF7:
                {
                    if (open.Count == 0) return null;
                    var name = open.Pop();
                    if (inAttribute) { text.Append('"'); inAttribute = false; }
                    // With no content the tag self-closes: "a" opened and then closed gives
                    // "<a/>", while "a" with text "x" inside gives "<a>x</a>".
                    if (tagOpen) { text.Append("/>"); tagOpen = false; } else text.Append("</").Append(name).Append('>');
                    break;
                }
                // The comment text is written as read, without escaping.
                case 0xF3: CloseTag(); text.Append("<!--").Append(Utf16(b, ref i)).Append("-->"); break;
                case 0xF4:
                {
                    CloseTag();
                    var target = Mb(b, ref i);
                    if (target >= names.Count) return null;
                    var data = Utf16(b, ref i);                                             // reads the length either way
                    // A blank before the data is written only when the data is not empty.
                    text.Append("<?").Append(names[target]).Append(data.Length > 0 ? " " + data : "").Append("?>");
                    break;
                }
                default:
                {
                    var atom = Atom(token, b, ref i);
                    if (atom is null) return null;
                    var separate = token != 0x11;                // adjacent typed values are separated by a blank, strings are not
                    // For example, doubles 1 and 2 in a row give "1 2", and strings "a" and "b"
                    // give "ab". A double after a string also gets a blank, since only the current
                    // token decides.
                    if (inAttribute) { if (spaceMaybe && separate) text.Append(' '); text.Append(Escape(atom, true)); } else { if (tagOpen) { text.Append('>'); tagOpen = false; } if (spaceMaybe && separate) text.Append(' '); text.Append(Escape(atom, false)); }
                    wroteText = true;
                    break;
                }
            }
            spaceMaybe = wroteText;
        }
        // Every element must be closed and no attribute value may be left open.
        if (open.Count != 0 || inAttribute) return null;      // unbalanced
        return text.ToString();
    }

    /// <summary>One typed atomic value, rendered the way XQuery's string() renders it. Any other encoding yields <c>null</c> so the whole
    /// row is left alone.</summary>
    static string? Atom(byte token, ReadOnlySpan<byte> b, ref int i)
    {
        var inv = CultureInfo.InvariantCulture;
        switch (token)
        {
            case 0x11: return Utf16(b, ref i);                                      // sstring
            // The second argument is the count of significant digits kept: 7 for float, 15 for
            // double.
            case 0x03: { var v = BinaryPrimitives.ReadSingleLittleEndian(b[i..]); i += 4; return Real(v, 7); }       // xs:float
            case 0x04: { var v = BinaryPrimitives.ReadDoubleLittleEndian(b[i..]); i += 8; return Real(v, 15); }      // xs:double
            // Any byte other than 0 or 1 rejects the value.
            case 0x86: return b[i++] == 0 ? "false" : b[i - 1] == 1 ? "true" : null;  // 1-byte 0/1
            case 0x87:  // decimal: {precision, scale, sign (0 = negative), little-endian magnitude bytes}
            {
                var n = Mb(b, ref i);
                // Needs precision, scale and sign plus at least one magnitude byte. The precision
                // byte d[0] is not used.
                if (n < 4 || i + n > b.Length) return null;
                var d = b.Slice(i, n); i += n;
                var scale = d[1]; var sign = d[2];
                if (sign > 1 || scale > 38) return null;
                var magnitude = new BigInteger(d[3..], isUnsigned: true, isBigEndian: false).ToString(inv);
                // For example, magnitude 5 at scale 2 pads to "005", becomes "0.05" and stays as
                // is, while 1200 at scale 2 gives "12.00", then "12.", then "12".
                if (scale > 0) { magnitude = magnitude.PadLeft(scale + 1, '0'); magnitude = magnitude[..^scale] + "." + magnitude[^scale..]; magnitude = magnitude.TrimEnd('0').TrimEnd('.'); }
                // A zero magnitude never gets a minus sign, even when the sign byte is 0.
                return (sign == 0 && !new BigInteger(d[3..], true).IsZero ? "-" : "") + magnitude;
            }
            // Convert.ToHexString writes uppercase digits.
            case 0x84: { var n = Mb(b, ref i); if (n < 0 || i + n > b.Length) return null; var h = Convert.ToHexString(b.Slice(i, n)); i += n; return h; }   // binary hex
            case 0x85: { var n = Mb(b, ref i); if (n < 0 || i + n > b.Length) return null; var s = Convert.ToBase64String(b.Slice(i, n)); i += n; return s; }  // base64
            case 0x7F:  // date, days since 0001-01-01
            {
                // The day count is a 3-byte little-endian number. It can reach 16777215, so it is
                // checked against the span DateTime can hold.
                var days = b[i] | (b[i + 1] << 8) | (b[i + 2] << 16); i += 3;
                if (days > (DateTime.MaxValue - DateTime.MinValue).Days) return null;
                return DateTime.MinValue.AddDays(days).ToString("yyyy-MM-dd", inv);
            }
            case 0x7A: case 0x7B: case 0x7C: case 0x7D: case 0x7E:   // time / dateTime / date with an offset, then time / dateTime without
            {
                var hasOffset = token is 0x7A or 0x7B or 0x7C;
                var scale = b[i++]; if (scale > 7) return null;
                var width = scale <= 2 ? 3 : scale <= 4 ? 4 : 5;     // bytes that count units since midnight at that precision
                // Builds the little-endian count by starting from its most significant byte.
                var units = 0L; for (var j = width - 1; j >= 0; j--) units = (units << 8) | b[i + j]; i += width;
                var days = b[i] | (b[i + 1] << 8) | (b[i + 2] << 16); i += 3;
                var offset = (short)0; if (hasOffset) { offset = BinaryPrimitives.ReadInt16LittleEndian(b[i..]); i += 2; }
                // Turns units into 100 ns ticks. For example, at scale 3, units 45296123 times
                // 10^4 is the tick count for 12:34:56.123.
                var nanoseconds100 = units * (long)Math.Pow(10, 7 - scale);
                // Offsets are in minutes, limited to 14 hours either way.
                if (nanoseconds100 >= TimeSpan.TicksPerDay || days > (DateTime.MaxValue - DateTime.MinValue).Days || offset is < -840 or > 840) return null;
                // The stored value is taken as UTC and the offset added, so the printed clock
                // reading is local. A result outside DateTime's range throws, which ToText turns
                // into null.
                var stamp = DateTime.MinValue.AddDays(days).AddTicks(nanoseconds100).AddMinutes(offset);
                // For example, offset -330 gives "-05:30".
                var zone = !hasOffset ? "" : offset == 0 ? "Z" : (offset < 0 ? "-" : "+") + $"{Math.Abs(offset) / 60:00}:{Math.Abs(offset) % 60:00}";
                var time = stamp.ToString("HH:mm:ss", inv);
                // Keeps only the first scale digits of the seven-digit fraction: at scale 3,
                // 1230000 gives "123".
                if (scale > 0) time += "." + (stamp.Ticks % TimeSpan.TicksPerSecond).ToString("0000000", inv)[..scale];
                return token is 0x7A or 0x7D ? time + zone : token is 0x7B or 0x7E ? stamp.ToString("yyyy-MM-dd", inv) + "T" + time + zone : stamp.ToString("yyyy-MM-dd", inv) + zone;
            }
            default: return null;                                                           // any other encoding
        }
    }

    static string Real(double value, int digits)
    {
        var inv = CultureInfo.InvariantCulture;
        if (double.IsNaN(value)) return "NaN";
        if (double.IsInfinity(value)) return value > 0 ? "INF" : "-INF";
        // Positive and negative zero both give "0.0E0".
        if (value == 0) return "0.0E0";
        // Printing in E format and parsing it back rounds to that many significant digits, so a
        // float 0.1 widened to 0.100000001490116 becomes 0.1.
        var u = double.Parse(value.ToString("E" + (digits - 1), inv), inv);    // rounded to the type's significant digits
        var magnitude = Math.Abs(u);
        if (magnitude is >= 1e-6 and < 1e6)
        {
            var plain = ((decimal)u).ToString(inv);                  // decimal text is never scientific
            // Trailing fraction zeros are trimmed, so 2.50 gives "2.5", and a whole number such as
            // "100" is left as it is.
            return plain.Contains('.') ? plain.TrimEnd('0').TrimEnd('.') : plain;
        }
        var s = u.ToString("E" + (digits - 1), inv);
        // Trailing zeros are trimmed but one digit stays after the point, so 1e6 at 7 digits gives
        // "1.000000E+006", then "1.", then "1.0".
        var e = s.IndexOf('E'); var m = s[..e].TrimEnd('0'); if (m.EndsWith('.')) m += "0";
        var exponent = int.Parse(s[(e + 1)..], inv);
        return m + "E" + exponent.ToString(inv);                     // the exponent loses its leading plus, "1E+15" becomes "1E15"
    }

    /// <summary>The name carried by a qname token: its local name, with a prefix in front once it has one; a bare prefix when the local
    /// name is empty.</summary>
    static string QName(List<(int Ns, int Prefix, int Local)> qnames, List<string> names, int id)
    {
        // Id 0 and ids not yet defined throw ArgumentException, which ToText catches.
        if (id <= 0 || id >= qnames.Count) throw new ArgumentException("unknown name");
        var (_, prefix, local) = qnames[id];
        if (local == 0) return names[prefix];
        return prefix != 0 ? names[prefix] + ":" + names[local] : names[local];
    }

    static string Escape(string value, bool attribute)
    {
        var s = new StringBuilder(value.Length + 8);
        // Apostrophes are not escaped because attribute values are always written in double
        // quotes. Quotes are escaped only inside attributes.
        foreach (var c in value) s.Append(c switch { '&' => "&amp;", '<' => "&lt;", '>' => "&gt;", '"' when attribute => "&quot;", _ => c.ToString() });
        return s.ToString();
    }

    static int Mb(ReadOnlySpan<byte> b, ref int i)
    {
        long x = 0;
        // Reads 7 bits per byte, low bits first, and continues while the high bit is set: 0x96
        // 0x01 gives 0x16 | 1 << 7 = 150. After nine bytes it throws FormatException, and a result
        // above int.MaxValue throws OverflowException.
        for (var shift = 0; shift < 63; shift += 7) { var c = b[i++]; x |= (long)(c & 0x7F) << shift; if (c < 0x80) return x > int.MaxValue ? throw new OverflowException() : (int)x; }
        throw new FormatException();
    }

    static string Utf16(ReadOnlySpan<byte> b, ref int i)
    {
        var n = Mb(b, ref i);
        // n counts UTF-16 code units, so the string takes 2n bytes. The long arithmetic keeps the
        // bounds check from overflowing.
        if (n < 0 || i + 2L * n > b.Length) throw new ArgumentException("text runs past the value");
        var s = Encoding.Unicode.GetString(b.Slice(i, n * 2));
        i += n * 2;
        return s;
    }
}
