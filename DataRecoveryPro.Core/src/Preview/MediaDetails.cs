using System.Buffers.Binary;
using System.Text;

namespace DataRecoveryPro.Core.Preview;

/// <summary>
/// Details read from the bytes of recovered files, whatever name or extension
/// they came back under: the ID3 tag at the front of an audio file, a JPEG
/// carried inside another file, the engine behind an Access database, and the
/// readable names inside a binary blob.
/// </summary>
public static class MediaDetails
{
    /// <summary>
    /// The title, artist, album, year and embedded cover off an ID3v2 tag at the
    /// head of an audio file, or null when there isn't one. ID3v2.2 to ID3v2.4,
    /// with an extended header skipped; anything without a tag is not an MP3 and
    /// this stops rather than guesses.
    /// </summary>
    public static Tags? Id3(byte[] head)
    {
        if (head.Length < 10 || head[0] != 'I' || head[1] != 'D' || head[2] != '3')
            return null;
        int major = head[3];
        if (major is < 2 or > 4) return null;
        // The tag size excludes the ten-byte header, so the tag ends at 10 + size; a truncated
        // read clips that to what was read.
        int size = BufferUint(head.AsSpan(6));   // synchsafe: 7 bits per byte
        int stop = Math.Min(head.Length, 10 + size);
        int at = 10;
        if ((head[5] & 0x40) != 0 && major >= 3 && at + 4 <= stop)
        {
            // In v2.4 the extended header size is synchsafe and counts itself; in v2.3 it is a
            // plain big-endian number that leaves out its own four bytes, hence the + 4.
            long skip = major == 4 ? BufferUint(head.AsSpan(at)) : (long)BinaryPrimitives.ReadUInt32BigEndian(head.AsSpan(at)) + 4;
            at = (int)Math.Min(at + skip, stop);
        }

        string? title = null, artist = null, album = null, year = null;
        byte[]? cover = null;
        int nameLen = major == 2 ? 3 : 4, headLen = major == 2 ? 6 : 10;
        while (at + headLen <= stop)
        {
            string id = Encoding.ASCII.GetString(head, at, nameLen);
            if (id[0] == 0) break;                               // padding — past the last frame
            int length = major switch
            {
                2 => head[at + 3] << 16 | head[at + 4] << 8 | head[at + 5],
                3 => BinaryPrimitives.ReadInt32BigEndian(head.AsSpan(at + 4)),
                _ => BufferUint(head.AsSpan(at + 4)),
            };
            int start = at + headLen;
            // A zero, negative or overrunning length means the frame table is damaged, so the walk
            // stops instead of reading past the tag.
            if (length <= 0 || length > stop - start) break;
            var body = head.AsSpan(start, length);
            switch (id)
            {
                case "TIT2" or "TT2": title  = Text(body); break;
                case "TPE1" or "TP1": artist = Text(body); break;
                case "TALB" or "TAL": album  = Text(body); break;
                case "TYER" or "TDRC" or "TYE": year = Text(body); break;
                // APIC, or PIC for v2.2 where the format differs (no MIME type, a
                // three-byte image format).
                case "APIC": cover ??= Picture(body, major); break;
                // PIC needs its encoding byte, three-byte format, type and at least one
                // description byte before image data can exist.
                case "PIC" when cover == null && body.Length > 6: cover = Picture(body, major); break;
            }
            at = start + length;
        }
        // A year alone is not enough to count as a tag.
        return title != null || artist != null || album != null || cover != null
            ? new Tags(title, artist, album, year, cover) : null;
    }

    private static Encoding TextEncoding(byte marker) => marker switch
    {
        1 => Encoding.Unicode,            // UTF-16 with a byte-order mark
        2 => Encoding.BigEndianUnicode,   // UTF-16BE without one (v2.4)
        3 => Encoding.UTF8,
        _ => Encoding.Latin1,             // ISO-8859-1
    };

    private static string? Text(ReadOnlySpan<byte> frame)
    {
        if (frame.Length < 2) return null;
        var rest = frame[1..];
        var encoding = TextEncoding(frame[0]);
        // Only marker 1 carries a byte-order mark; without FE FF it stays little-endian as
        // Encoding.Unicode reads it.
        if (frame[0] == 1 && rest.Length >= 2)
        {
            // A byte-order mark follows the encoding byte; it picks the byte order and is skipped.
            if (rest[0] == 0xFE && rest[1] == 0xFF) encoding = Encoding.BigEndianUnicode;
            rest = rest[2..];
        }
        // Strings are often NUL-terminated or padded, and an all-blank result counts as absent.
        var text = encoding.GetString(rest).TrimEnd('\0').Trim();
        return text.Length == 0 ? null : text;
    }

    private static byte[]? Picture(ReadOnlySpan<byte> frame, int major)
    {
        byte encoding = frame[0];
        int at = 1;
        if (major == 2) at += 3;                      // a three-letter image format, no MIME type
        else
        {
            while (at < frame.Length && frame[at] != 0) at++;  // MIME type, NUL-terminated
            at++;
        }
        // Skips a missing MIME terminator too, so a frame with no NUL ends up past its end and
        // returns null below.
        at++;                                         // the picture type
        // Then the description, NUL-terminated (two bytes when the frame is UTF-16).
        bool utf16 = encoding is 1 or 2;
        while (at + (utf16 ? 1 : 0) < frame.Length && (frame[at] != 0 || (utf16 && frame[at + 1] != 0))) at += utf16 ? 2 : 1;
        at += utf16 ? 2 : 1;
        // A frame that ends at or before the image data has no picture to return.
        if (at >= frame.Length) return null;
        var image = frame[at..];
        // A JPEG or PNG and nothing else; anything else would only fail later,
        // when the viewer decodes it.
        return image.Length > 4 && ((image[0] == 0xFF && image[1] == 0xD8) || (image[0] == 0x89 && image[1] == 'P'))
            ? image.ToArray() : null;
    }

    /// <summary>
    /// The largest viewable JPEG carried inside a file (past its own first two
    /// bytes), or null. Every candidate is found by what it contains rather than
    /// where it sits, and only one with a real frame behind its header counts, so
    /// small previews and look-alike runs of bytes lose to the full picture.
    /// </summary>
    public static byte[]? EmbeddedJpeg(byte[] data)
    {
        byte[]? best = null;
        // Finding each end is a byte-by-byte walk, so the whole pass gets a
        // budget of reads in proportion to the file's size.
        long budget = 8L * data.Length + 65536L;
        for (int at = 2; at + 4 < data.Length && budget > 0; at++)
        {
            if (data[at] != 0xFF || data[at + 1] != 0xD8 || data[at + 2] != 0xFF) continue;
            byte marker = data[at + 3];
            // A start of image followed by a marker a real JPEG opens with: a frame,
            // a Huffman or quantisation table, a restart interval, or APP0/APP1.
            if (marker is not (0xC0 or 0xC4 or 0xDB or 0xDD or 0xE0 or 0xE1)) continue;
            int end = FindJpegEnd(data, at, ref budget);
            if (end < 0) continue;
            int size = end - at;
            // Over 8 KB, larger than the best so far, and with the picture itself
            // behind the brackets, not just the brackets.
            if (size > 8192 && (best == null || size > best.Length) && IsViewableJpeg(data, at, end))
                best = data[at..end];
            // Resume after this image's end, since the loop's own increment adds one; a JPEG
            // nested in its thumbnail slot is never tried on its own.
            at = end - 1;
        }
        return best;
    }

    internal static bool IsViewableJpeg(byte[] d, int start, int end)
    {
        // Walk the marker segments the way a decoder does until the frame header:
        // a baseline, extended or progressive frame reached through a chain of
        // well-formed segments is proof; anything else is not.
        int at = start + 2;
        while (at + 4 <= end && d[at] == 0xFF)
        {
            byte marker = d[at + 1];
            // SOF markers run 0xC0 to 0xCF except DHT (0xC4), JPG (0xC8) and DAC (0xCC); only
            // baseline, extended and progressive frames are accepted.
            if (marker is >= 0xC0 and <= 0xCF && marker is not (0xC4 or 0xC8 or 0xCC))
                return marker is 0xC0 or 0xC1 or 0xC2;
            if (marker is 0xD9 or 0xDA) return false;   // the end, or the data, before the frame
            // The two length bytes count themselves but not the marker, so the next segment starts
            // 2 + length on.
            at += 2 + (d[at + 2] << 8 | d[at + 3]);
        }
        return false;
    }

    // The end of the JPEG that starts at start: a walk over its marker segments
    // and through its scan data to the end-of-image marker, or -1 when the
    // structure doesn't hold or the budget runs out.
    private static int FindJpegEnd(byte[] d, int start, ref long budget)
    {
        int at = start + 2;
        while (at + 4 <= d.Length)
        {
            // Each segment costs one read, and scan bytes are charged in bulk below, so a run of
            // false starts cannot rescan the same large file over and over.
            if (--budget < 0) return -1;
            if (d[at] != 0xFF) return -1;
            byte marker = d[at + 1];
            if (marker == 0xD9) return at + 2;
            if (marker == 0xDA)
            {
                // What follows a start-of-scan is entropy-coded data, where 0xFF 0x00
                // is a stuffed byte and 0xFF 0xD0–0xD7 a restart; any other marker
                // ends the scan.
                at += 2 + (d[at + 2] << 8 | d[at + 3]);
                int scan = at;
                while (at + 1 < d.Length)
                {
                    // 0xFF 0x00 is stuffing and a restart keeps the scan going; any other marker
                    // hands control back to the segment walk, where 0xD9 ends the image.
                    if (d[at] == 0xFF && d[at + 1] != 0)
                    {
                        if (d[at + 1] is < 0xD0 or > 0xD7)   // a marker other than a restart
                        {
                            if (d[at + 1] == 0xD9) return at + 2;
                            break;
                        }
                    }
                    at++;
                }
                budget -= at - scan;
                continue;
            }
            // Restart markers and TEM (0x01) stand alone with no length field.
            if (marker is >= 0xD0 and <= 0xD7 or 0x01) { at += 2; continue; }
            int length = d[at + 2] << 8 | d[at + 3];
            // A length below 2 cannot even cover its own bytes, and would loop in place.
            if (length < 2) return -1;
            at += 2 + length;
        }
        return -1;
    }

    // A synchsafe integer as ID3v2 writes sizes: four bytes, seven bits each.
    internal static int BufferUint(ReadOnlySpan<byte> b) => (b[0] & 0x7F) << 21 | (b[1] & 0x7F) << 14 | (b[2] & 0x7F) << 7 | b[3] & 0x7F;

    /// <summary>
    /// Which database engine wrote an Access file, read off its header. A .mdb
    /// looks the same from the outside for every version of Access, yet Jet 3,
    /// Jet 4 and ACE files recover differently.
    /// </summary>
    public static string? AccessKind(byte[] head)
    {
        if (head.Length < 32) return null;
        // The banner sits at offset 4 after a four-byte magic; both engines share a
        // fifteen-character prefix.
        var banner = Encoding.ASCII.GetString(head, 4, 15);
        if (!banner.StartsWith("Standard Jet DB", StringComparison.Ordinal)
            && !banner.StartsWith("Standard ACE DB", StringComparison.Ordinal)) return null;
        // The version byte at offset 20 picks the engine release; unknown values fall back to the
        // banner's family.
        return head[20] switch
        {
            0 => "Microsoft Access 97 or earlier (Jet 3)",
            1 => "Microsoft Access 2000–2003 (Jet 4)",
            2 => "Microsoft Access 2007 (ACE 12)",
            3 => "Microsoft Access 2010 (ACE 14)",
            4 => "Microsoft Access 2013 (ACE 15)",
            5 => "Microsoft Access 2016 or later (ACE 16)",
            _ => banner.StartsWith("Standard ACE", StringComparison.Ordinal) ? "Microsoft Access 2007 or later (ACE)" : "Microsoft Access (Jet)",
        };
    }

    /// <summary>
    /// Runs of readable UTF-16 text in a blob — such as the table and column
    /// names in a database — each once, with system tables and noise left out.
    /// </summary>
    public static IReadOnlyList<string> ReadableNames(byte[] data, int max = 80)
    {
        var found = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var current = new StringBuilder();
        void Flush()
        {
            var s = current.ToString().Trim();
            current.Clear();
            // System tables begin with "MSys"; runs shorter than 4 or longer than 40 characters
            // are treated as noise.
            if (s.Length < 4 || s.Length > 40 || !char.IsLetter(s[0])
                || s.StartsWith("MSys", StringComparison.Ordinal)) return;
            // Integer division: a nine-character run needs at least four letters.
            if (s.Count(char.IsLetter) < s.Length / 2) return;   // mostly digits and punctuation
            if (seen.Add(s)) found.Add(s);
        }
        // Stops once max distinct names are collected, leaving the rest of the blob unread.
        for (int at = 0; at + 1 < data.Length && found.Count < max; at += 2)
        {
            // Characters are read as UTF-16LE pairs from even offsets only, so names stored at an
            // odd offset are not found.
            char c = (char)(data[at] | data[at + 1] << 8);
            if (char.IsLetterOrDigit(c) || c is ' ' or '-' or '_') current.Append(c);
            else Flush();
        }
        Flush();
        return found;
    }

    public sealed record Tags(string? Title, string? Artist, string? Album, string? Year, byte[]? Cover)
    {
        public string? Line
        {
            get
            {
                var line = string.Join(" · ",
                    new[] { Title, Artist, Album, Year }.Where(s => !string.IsNullOrWhiteSpace(s)));
                // Null rather than empty, so callers can hide the line when no text tag is set.
                return string.IsNullOrEmpty(line) ? null : line;
            }
        }
    }
}
