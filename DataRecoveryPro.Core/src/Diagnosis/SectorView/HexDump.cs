using System.Globalization;
using System.Text;

namespace DataRecoveryPro.Core.Diagnosis.SectorView;

/// <summary>One 16-byte row of a hex/ASCII dump.</summary>
public sealed record HexLine(long Offset, string OffsetText, string Hex, string Text);

/// <summary>
/// Formats a block of sector data as the classic `offset | hex | ascii` listing a disk viewer
/// shows, 16 bytes per row.
/// </summary>
public static class HexDump
{
    /// <summary>Fixed row width — matches what users expect from any hex viewer.</summary>
    public const int BytesPerLine = 16;

    private const string HexDigits = "0123456789ABCDEF";

    /// <summary>
    /// Builds the display rows for <paramref name="data"/> whose first byte sits at
    /// <paramref name="baseOffset"/> on the device. Non-printable and non-ASCII bytes show as `.`.
    /// </summary>
    public static IReadOnlyList<HexLine> Lines(ReadOnlySpan<byte> data, long baseOffset)
    {
        // One row per 16 bytes, so the list is sized up front.
        var lines = new List<HexLine>((data.Length + BytesPerLine - 1) / BytesPerLine);

        // 16 bytes at "XX " each, less the final space, plus the extra space at the midpoint: room
        // for 16*3+2 chars without regrowing.
        var hex = new StringBuilder(BytesPerLine * 3 + 2);
        var text = new StringBuilder(BytesPerLine);

        for (var start = 0; start < data.Length; start += BytesPerLine)
        {
            // The two builders are reused for every row, so they must be cleared before each one.
            hex.Clear();
            text.Clear();
            // Only the last row can be short; for 20 bytes the second row has end = 4.
            var end = Math.Min(BytesPerLine, data.Length - start);

            for (var i = 0; i < BytesPerLine; i++)
            {
                // An extra space after the eighth byte splits the row into two groups of eight, as
                // most hex viewers do.
                if (i == 8)
                {
                    hex.Append(' ');
                }

                if (i < end)
                {
                    var b = data[start + i];
                    hex.Append(HexDigits[b >> 4]).Append(HexDigits[b & 0x0F]);
                    text.Append(b is >= 32 and < 127 ? (char)b : '.');
                }
                else
                {
                    // A short last row is padded with blanks so its text column stays lined up
                    // with the full rows above it.
                    hex.Append("  ");
                }

                if (i < BytesPerLine - 1)
                {
                    hex.Append(' ');
                }
            }

            // The offset is absolute on the device, not relative to the buffer; X10 pads to ten
            // hex digits, so 0x200 shows as 0000000200.
            var offset = baseOffset + start;
            lines.Add(new HexLine(
                offset,
                offset.ToString("X10", CultureInfo.InvariantCulture),
                hex.ToString(),
                text.ToString()));
        }

        return lines;
    }

    /// <summary>
    /// Uppercase hex without offsets, bytes separated by spaces and a line break after every
    /// 16 bytes — for pasting into a hex editor or a forum post.
    /// </summary>
    public static string HexText(ReadOnlySpan<byte> data)
    {
        var sb = new StringBuilder(data.Length * 3);
        for (var i = 0; i < data.Length; i++)
        {
            if (i > 0)
            {
                // A newline replaces the space before each 16th byte, so byte 16 opens the second
                // line.
                sb.Append(i % BytesPerLine == 0 ? '\n' : ' ');
            }
            sb.Append(HexDigits[data[i] >> 4]).Append(HexDigits[data[i] & 0x0F]);
        }

        return sb.ToString();
    }

    /// <summary>
    /// Converts the "Find" box to the bytes to search for: literal text, or `DE AD BE EF` entered
    /// as hex.
    /// </summary>
    public static byte[]? ParsePattern(string input, bool asHex, bool utf16 = false)
    {
        if (string.IsNullOrEmpty(input))
        {
            return null;
        }

        if (!asHex)
        {
            // UTF-16 matches how Windows stores NTFS/exFAT file names; otherwise the text is matched as ASCII.
            return utf16 ? Encoding.Unicode.GetBytes(input) : Encoding.ASCII.GetBytes(input);
        }

        // Common separators and 0x prefixes are stripped, so "0xDE,0xAD", "DE-AD" and "de:ad" all
        // parse to the same two bytes.
        var hex = input.Replace("0x", "", StringComparison.OrdinalIgnoreCase)
            .Replace(" ", "").Replace("-", "").Replace(",", "").Replace(":", "");
        // An odd digit count cannot be split into whole bytes, so the whole input is rejected
        // rather than guessing at a half byte.
        if (hex.Length == 0 || hex.Length % 2 != 0)
        {
            return null;
        }

        var result = new byte[hex.Length / 2];
        for (var i = 0; i < result.Length; i++)
        {
            // Any non-hex pair fails the whole parse with null, never returning a partial pattern.
            if (!byte.TryParse(hex.AsSpan(i * 2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out result[i]))
            {
                return null;
            }
        }

        return result;
    }
}
