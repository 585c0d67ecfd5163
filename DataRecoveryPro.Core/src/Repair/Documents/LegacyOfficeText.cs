using System.Buffers.Binary;
using System.Globalization;
using System.Text;

namespace DataRecoveryPro.Core.Repair.Documents;

/// <summary>
/// Text extraction from the streams of legacy Word, Excel and PowerPoint
/// binary files (OLE compound documents). Each reader follows the
/// format's own structure and reports how much of it held together.
/// </summary>
internal static class LegacyOfficeText
{
    /// <summary>Cap on extracted text, in characters.</summary>
    private const int MaxChars = 33554432;
    private const int MaxRecord = 8224;          // documented BIFF8 ceiling
    private const long MaxCells = 8_000_000;     // parsing time/memory guard
    // Record types accepted as BIFF5/8 records; chart records
    // 0x1001-0x1068 are accepted as a range in KnownBiff.
    private static readonly HashSet<int> BiffTypes = new()
    {
        0x0006,
        0x000a, 0x000c, 0x000d, 0x000e, 0x000f, 0x0010, 0x0011,
        0x0012, 0x0013, 0x0014, 0x0015, 0x0017, 0x0018,
        0x0019, 0x001a, 0x001b, 0x001c, 0x001d,
        0x0022, 0x0023, 0x0026, 0x0027, 0x0028, 0x0029, 0x002a,
        0x002b, 0x002f, 0x0031, 0x003c, 0x003d, 0x0040, 0x0041,
        0x0042, 0x004d, 0x0050, 0x0051, 0x0055, 0x0059, 0x005a,
        0x005b, 0x005c, 0x005d, 0x005e, 0x005f, 0x0060, 0x0063,
        0x007d, 0x0080, 0x0081, 0x0082, 0x0083, 0x0084, 0x0085,
        0x0086, 0x008c, 0x008d, 0x0092, 0x009c, 0x00a0, 0x00a1,
        0x00bd, 0x00be, 0x00c1, 0x00d6, 0x00d7, 0x00da, 0x00dd,
        0x00e0, 0x00e1, 0x00e2, 0x00e5, 0x00e9, 0x00eb, 0x00ec,
        0x00ed, 0x00ef, 0x00fc, 0x00fd, 0x00ff, 0x013d, 0x0160,
        0x0161, 0x01ae, 0x01af, 0x01b0, 0x01b1, 0x01b2, 0x01b6,
        0x01b7, 0x01b8, 0x01ba, 0x01bc, 0x01be, 0x01c0, 0x01c1,
        0x0200, 0x0201, 0x0203, 0x0204, 0x0205, 0x0207, 0x0208,
        0x020b, 0x0221, 0x0225, 0x0236, 0x023e, 0x027e, 0x0293,
        0x041e, 0x04bc, 0x0800, 0x0809, 0x0862, 0x0863, 0x0867,
        0x0868, 0x088c, 0x088e, 0x0892, 0x0896, 0x089a, 0x089b,
        0x08a3
    };

    static LegacyOfficeText()
    {
        // ANSI DOC text (windows-1252) is only reachable with the
        // legacy code pages registered.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
    }

    private static Encoding Ansi => Encoding.GetEncoding(1252);

    private static ushort U16(ReadOnlySpan<byte> b, long at) =>
        at < 0 || at + 2 > b.Length ? (ushort)0 : BinaryPrimitives.ReadUInt16LittleEndian(b[(int)at..]);
    private static uint U32(ReadOnlySpan<byte> b, long at) =>
        at < 0 || at + 4 > b.Length ? 0 : BinaryPrimitives.ReadUInt32LittleEndian(b[(int)at..]);
    private static int I32(ReadOnlySpan<byte> b, long at) => (int)U32(b, at);

    // ------------------------------------------------------------------
    // Word
    // ------------------------------------------------------------------

    public sealed record Fib(ushort Flags, int FcClx, int LcbClx,
        long CcpText, long CcpAll, uint CbMac)
    {
        public bool Encrypted => (Flags & 0x0100) != 0;
        /// <summary>fWhichTblStm picks the table stream.</summary>
        public string TableName => (Flags & 0x0200) == 0 ? "0Table" : "1Table";

        public static Fib? Read(ReadOnlySpan<byte> word)
        {
            // MS-DOC FIB: FibBase (32 bytes), csw + fibRgW (14 words),
            // cslw + fibRgLw (22 dwords), cbRgFcLcb + fibRgFcLcb.
            // CcpAll is the sum of the text, footnote, header, annotation,
            // endnote, textbox and header-textbox counts.
            if (word.Length < 32 + 394 || U16(word, 0) != 0xA5EC) return null;
            int pairs = U16(word, 32);
            int basePos = 34;
            if (pairs != 0x000E) return null;    // only Word 97+ has CLX

            int lcbOff = basePos + pairs * 2;
            // fibRgLw begins after csw's two bytes. cbMac is at +0 and ccpText at +12, and the six
            // following counts make up CcpAll.
            int ccpOff = lcbOff + 2;
            ushort csw = U16(word, lcbOff);
            // cslw must be 22 (0x16) dwords; any other FIB layout is rejected.
            if (csw != 0x16) return null;

            int cc = lcbOff + 2;
            // cbRgFcLcb follows the 22 dwords.
            int pair = cc + csw * 4;
            ushort cswNew = U16(word, pair);
            int fc = pair + 2;
            // fibRgFcLcb must reach at least pair 34 and hold the fcClx/lcbClx pair at bytes
            // 264-271 (pair index 33, 8 bytes each).
            if (cswNew < 34 || fc + 272 > word.Length) return null;
            long[] counts =
            {
                I32(word, ccpOff + 12), I32(word, ccpOff + 16),
                I32(word, ccpOff + 20), I32(word, ccpOff + 28),
                I32(word, ccpOff + 32), I32(word, ccpOff + 36),
                I32(word, ccpOff + 40)
            };
            // A negative count means the FIB is damaged, and it would otherwise shrink CcpAll.
            if (counts.Any(c => c < 0)) return null;
            return new Fib(U16(word, 10), I32(word, fc + 264),
                I32(word, fc + 268), counts[0], counts.Sum(), U32(word, ccpOff));
        }
    }

    /// <summary>A CLX piece: character range -> text location. Two
    /// pieces are equal only when both the range and source are.</summary>
    public readonly record struct Piece(int CpStart, int CpEnd, long Offset, bool Compressed)
    {
        /// <summary>Length in characters, not bytes.</summary>
        public int Chars => CpEnd - CpStart;
        /// <summary>Width in the encoding of the piece: compressed
        /// pieces (the fCompressed bit of the offset) are single-byte.</summary>
        public long Bytes => Compressed ? Chars : (long)Chars * 2;
    }

    /// <summary>Parses the Clx in the table stream: Prc entries are
    /// skipped, then a Pcdt (0x02) must follow whose PlcPcd starts at
    /// cp 0 with strictly ascending cps. Anything else is not a Clx
    /// and yields null.</summary>
    public static List<Piece>? Pieces(ReadOnlySpan<byte> table, Fib fib)
    {
        long at = fib.FcClx;
        long end = (long)fib.FcClx + fib.LcbClx;
        if (fib.FcClx < 0 || fib.LcbClx <= 0 || end > table.Length) return null;
        while (at < end && table[(int)at] == 0x01)      // Prcs, cbGrpprl
        {
            int grp = U16(table, at + 1);
            // A Prc is the 0x01 byte, a two-byte cbGrpprl and then the grpprl, so each step
            // advances 3+cbGrpprl.
            at += 3 + grp;
        }
        // The Pcdt needs its type byte and a four-byte lcb inside the Clx.
        if (at + 5 > end || table[(int)at] != 0x02) return null;
        long lcb = I32(table, at + 1);
        long plc = at + 5;
        // lcb is 4*(n+1) cps plus 8*n Pcds, which is 12n+4. So 16 is the smallest table with one
        // piece, and any other remainder cannot be a PlcPcd.
        if (lcb < 16 || (lcb - 4) % 12 != 0 || plc + lcb > end) return null;
        // For example, lcb 40 gives (40-4)/12 = 3 pieces.
        int pieces = (int)((lcb - 4) / 12);
        var list = new List<Piece>(pieces);
        int cp = I32(table, plc);
        if (cp != 0) return null;
        for (int i = 0; i < pieces; i++)
        {
            int next = I32(table, plc + (i + 1) * 4);
            // Cps must rise strictly, so no piece has zero or negative length and Chars stays
            // positive.
            if (next <= cp) return null;
            // A PlcPcd holds pieces+1 four-byte cps followed by one eight-byte Pcd per piece, and
            // the fc sits two bytes into each Pcd. With 3 pieces the Pcds start at plc+16 and
            // piece 1's fc is at plc+16+8+2.
            uint fc = U32(table, plc + (pieces + 1) * 4 + i * 8 + 2);
            bool compressed = (fc & 0x40000000u) != 0;
            // Compressed pieces store a byte offset doubled, so it is halved after masking off bit
            // 30 (fCompressed) and bit 31. For example, fc 0x40000800 gives byte offset 0x400; an
            // uncompressed fc 0x00000800 is used as it stands.
            long off = compressed ? (fc & 0x3FFFFFFFu) / 2 : (fc & 0x3FFFFFFFu);
            list.Add(new Piece(cp, next, off, compressed));
            cp = next;
        }
        return list;
    }

    /// <summary>Cheap check that a candidate 0Table structurally is one;
    /// the reconstruction half still has to prove text appears.</summary>
    public static bool TableMatches(ReadOnlySpan<byte> table, Fib fib)
    {
        var p = Pieces(table, fib);
        // One character above CcpAll is tolerated for the document's final mark.
        return p is { Count: > 0 } && p[^1].CpEnd >= fib.CcpText && p[^1].CpEnd <= fib.CcpAll + 1;
    }

    /// <summary>A structurally valid piece table is not proof of a
    /// document: samples the text the pieces point at and requires it
    /// to read as text. A piece pointing outside the stream fails.</summary>
    public static bool WordTextPlausible(byte[] word, byte[] table, Fib fib)
    {
        var pieces = Pieces(table, fib);
        if (pieces is null) return false;
        long text = 0, total = 0;
        foreach (var piece in pieces)
        {
            // Only the first 64 KiB of each piece is sampled, so a huge piece cannot dominate the
            // time spent.
            long n = Math.Min(piece.Bytes, 65536);     // sampling cap
            // Only the sampled prefix must fit in the stream; the rest of the piece is not checked
            // here.
            if (piece.Offset < 0 || piece.Offset + n > word.Length) return false;
            if (piece.Compressed)
                for (long j = 0; j < n; j++) { if (PlausibleByte(word[piece.Offset + j])) text++; total++; }
            else
                for (long j = 0; j + 1 < n; j += 2)
                {
                    if (PlausibleChar((char)U16(word, piece.Offset + j))) text++;
                    total++;
                }
            // The check stops once more than 262,144 characters have been sampled. A table with no
            // sampled characters at all passes.
            if (total > 262144) break;                 // sample is large enough
        }
        // At least 85% of the sampled characters must look like text.
        return total == 0 || text >= total * 0.85;
    }

    // A byte or character counts as text when it is printable or one of
    // the control characters Word itself writes into its text stream.
    private static bool PlausibleByte(byte b) =>
        b is >= 0x20 and < 0x7F or 0x01 or 0x07 or 0x08 or 0x09 or 0x0A or 0x0B or 0x0C or 0x0D
            or 0x13 or 0x14 or 0x15 or 0x1E or 0x1F or >= 0xC0;

    private static bool PlausibleChar(char c)
    {
        // Below U+0020 only Word's own controls count: object anchors,
        // cell marks, tab/line/page/paragraph breaks, field marks and
        // the special hyphens.
        if (c < 0x20)
            return c is '\x01' or '\x07' or '\x08' or '\t' or '\n' or '\v' or '\f' or '\r'
                or '\x13' or '\x14' or '\x15' or '\x1E' or '\x1F';
        // Lone surrogates, private use and specials are what random bytes
        // decode to.
        if (char.IsSurrogate(c) || (c >= 0xE000 && c <= 0xF8FF) || c >= 0xFFF0) return false;
        var category = CharUnicodeInfo.GetUnicodeCategory(c);
        return category is not (UnicodeCategory.Control or UnicodeCategory.OtherNotAssigned);
    }

    public static string? WordText(byte[] word, byte[] table, Fib fib, out bool whole)
    {
        whole = false;
        var pieces = Pieces(table, fib);
        if (pieces is null) return null;
        whole = true;
        var sb = new StringBuilder();
        foreach (var piece in pieces)
        {
            if (sb.Length >= MaxChars) { whole = false; break; }
            long byteLen = piece.Bytes;
            // A piece that starts outside the stream is dropped, and the result is marked partial.
            if (piece.Offset < 0 || piece.Offset >= word.Length) { whole = false; continue; }
            // A piece that runs past the end is cut to the bytes that exist and is still marked
            // partial.
            if (piece.Offset + byteLen > word.Length) { whole = false; byteLen = word.Length - piece.Offset; }
            if (byteLen <= 0) continue;
            sb.Append(piece.Compressed
                ? Ansi.GetString(word, (int)piece.Offset, (int)byteLen)
                : Encoding.Unicode.GetString(word, (int)piece.Offset, (int)byteLen & ~1));
        }
        return CleanWord(sb.ToString());
    }

    /// <summary>Maps Word's in-text control characters to plain text:
    /// paragraph, line and page breaks to line breaks, cell marks to
    /// tabs, field codes dropped (only field results are kept) and the
    /// non-breaking hyphen to '-'.</summary>
    private static string? CleanWord(string raw)
    {
        var result = new StringBuilder(raw.Length);
        int fieldDepth = 0;
        var fields = new Stack<bool>();              // per open field: separator seen
        // \v and \r are line/paragraph breaks, \a a cell mark, \f a page
        // break. \u0013 begins a field, \u0014 separates its code from
        // its result, \u0015 ends it. \u001e is a non-breaking hyphen,
        // \u0008 an object anchor; other controls are dropped.
        foreach (char c in raw)
        {
            if (c == '\x15') { if (fields.Count > 0 && !fields.Pop()) fieldDepth = Math.Max(0, fieldDepth - 1); continue; }   // field end marker
            if (c is '\x0B' or '\x0D') { result.Append("\r\n"); continue; }
            if (c == '\x07') { result.Append('\t'); continue; }
            if (c == '\f') { result.Append("\r\n\r\n"); continue; }
            if (c == '\t') { result.Append('\t'); continue; }
            if (c == '\x13') { fieldDepth++; fields.Push(false); continue; }
            // The separator ends the hidden field code, so result text after it is kept. The end
            // marker (0x15) closes the code of a field that had no separator. Depth never goes
            // below zero on unbalanced marks.
            if (c == '\x14') { if (fields.Count > 0 && !fields.Peek()) { fields.Pop(); fields.Push(true); } fieldDepth = Math.Max(0, fieldDepth - 1); continue; }
            if (c == '\x1E') { if (fieldDepth == 0) result.Append('-'); continue; }
            if (c == '\x08') continue;               // object anchor
            // Field codes (depth > 0) and the remaining controls below space are dropped.
            if (fieldDepth == 0 && c >= ' ') result.Append(c);
        }
        var trimmed = result.ToString().Trim();
        // Empty or whitespace-only text is reported as null, not "".
        return trimmed.Length == 0 ? null : trimmed;
    }

    /// <summary>Last resort for Word bodies that are gone only because
    /// their pieces point into bytes that do not exist: text runs in
    /// the payload region, in file order.</summary>
    public static string? TextRuns(ReadOnlySpan<byte> bytes, int minimum = 16)
    {
        static bool RunChar(char z) =>
            z switch
            {
                >= ' ' and < '\u007F' => true,
                '\t' or '\n' or '\r' => true,
                < '\u00A0' => false,
                _ => PlausibleChar(z) && (char.IsLetterOrDigit(z) || char.IsPunctuation(z)
                    || char.IsWhiteSpace(z) || char.IsSymbol(z))
            };
        // A genuine run does not cross script blocks; Hangul syllables
        // and CJK ideographs each count as one block.
        static int Block(char z) => z switch { >= '\uAC00' and <= '\uD7AF' => 0xAC,
            >= '\u4E00' and <= '\u9FFF' => 0x4E, < '\u0100' => 0, _ => z >> 8 };
        var runs = new List<(int Key, string Text)>();
        static void Keep(List<(int, string)> list, int at, string text)
        {
            int ascii = text.Count(w => w is >= 'a' and <= 'z' or >= 'A' and <= 'Z' or ' ');
            int alphabetic = text.Count(y => y >= 0x100 && char.IsLetter(y));
            // A run is kept only if it reads like prose. Either 70% is ASCII letters or spaces and
            // it contains a space, or 70% is non-Latin-1 letters. This filters out random
            // printable bytes.
            if (ascii >= text.Length * .7 && text.Contains(' ') || alphabetic >= text.Length * .7)
                list.Add((at, text));
        }
        // Pass 0 reads single-byte (windows-1252) runs, passes 1 and 2
        // UTF-16 runs at even and odd offsets.
        for (int pass = 0; pass < 3; pass++)
        {
            bool wide = pass > 0;
            int widePass = pass - 1;
            // Pass 1 starts at offset 0 and pass 2 at offset 1, so UTF-16 text at either alignment
            // is found.
            int i = wide ? widePass : 0;
            while (i + (wide ? 2 : 1) <= bytes.Length)
            {
                if (wide)
                {
                    int start = i, keySum = 0;
                    var sb = new StringBuilder();
                    for (; i + 1 < bytes.Length; i += 2)
                    {
                        // Characters are read as little-endian UTF-16.
                        char ch = (char)(bytes[i] | bytes[i + 1] << 8);
                        int key = Block(ch);
                        // A run ends at a non-text character or where the
                        // script block changes.
                        if (!RunChar(ch) || (key > 0 && keySum > 0 && key != keySum)) break;
                        // keySum holds the first non-Latin-1 block seen, not a sum. A later
                        // character from another block ends the run.
                        if (key > 0) keySum = key;
                        sb.Append(ch);
                    }
                    // Wide runs need 8 characters, 12 once they leave
                    // Latin-1, and at least half the narrow minimum.
                    if (sb.Length >= Math.Max(keySum > 0 ? 12 : 8, minimum / 2))
                        Keep(runs, start, sb.ToString());
                    // The scan always advances at least one character, even when the first one
                    // fails, so the loop makes progress.
                    i = Math.Max(i, start + 2);
                }
                else
                {
                    int start = i;
                    while (i < bytes.Length
                        && (bytes[i] is >= 0x20 and < 0x7F or 9 or 10 or 13 or >= 0xC0)) i++;
                    if (i - start >= minimum)
                        Keep(runs, start, Ansi.GetString(bytes.Slice(start, i - start)));
                    // The same minimum step of one byte applies to narrow runs.
                    i = Math.Max(i, start + 1);
                }
            }
        }
        if (runs.Count == 0) return null;
        var sb2 = new StringBuilder();
        // Runs from all three passes are merged in file offset order. Overlapping finds from
        // different passes can both appear.
        foreach (var (_, text) in runs.OrderBy(r => r.Key))
        {
            if (sb2.Length >= MaxChars) break;
            sb2.Append(text.Replace("\r\n", "\n").Replace('\r', '\n')
                .Replace("\n", "\r\n").Trim()).Append("\r\n");
        }
        return sb2.ToString().Trim();
    }

    // ------------------------------------------------------------------
    // Excel
    // ------------------------------------------------------------------

    private static bool KnownBiff(int type) =>
        BiffTypes.Contains(type) || (type >= 0x1001 && type <= 0x1068);

    /// <summary>Checks that a Workbook stream starts with BOF and is a
    /// clean chain of records, that every BoundSheet points at a BOF
    /// seen in the stream, and that a zero tail is zero throughout.</summary>
    public static bool BiffConsistent(byte[] book)
    {
        if (book.Length < 8 || U16(book, 0) != 0x0809) return false;
        var starts = new HashSet<long>();
        var indexes = new List<long>();
        int opens = 0;
        long at = 0;
        while (at + 4 <= book.Length)
        {
            int type = U16(book, at), size = U16(book, at + 2);
            if (type == 0 && size == 0)
                return opens > 0 && !book.AsSpan((int)at).ContainsAnyExcept((byte)0);
            // 8224 bytes is the largest record body accepted; a larger size or one running past
            // the stream fails the whole check.
            if (size > MaxRecord || at + 4 + size > book.Length) return false;
            if (type == 0x0809) starts.Add(at);
            // The first four bytes of a BoundSheet body give the stream offset of the sheet's BOF.
            if (type == 0x0085 && size >= 6) indexes.Add(U32(book, at + 4));
            at += 4 + size;
            // Done once more substreams have ended than sheets were
            // declared, provided every declared sheet was found.
            if (type == 0x000A && ++opens > indexes.Count
                && indexes.All(starts.Contains)) return true;
        }
        // If the stream ends without the early exit, it still needs at least one EOF and every
        // BoundSheet resolved.
        return opens > 0 && indexes.All(starts.Contains);
    }

    public sealed class Sheet
    {
        public Sheet(string name) { Name = name; Rows = new(); }
        public string Name { get; }
        public SortedDictionary<int, SortedDictionary<int, string>> Rows { get; }
        public int Cells { get; private set; }
        public bool Ended { get; set; }

        /// <summary>Coordinates beyond the largest sheet size (1,048,576
        /// rows by 16,384 columns) come from a corrupt record and are
        /// dropped.</summary>
        public void Put(int row, int column, string value)
        {
            // 0xFFFFF and 0x3FFF are the last valid row and column indexes.
            if (row is < 0 or > 0xFFFFF || column is < 0 or > 0x3FFF) return;
            if (!Rows.TryGetValue(row, out var cols)) Rows[row] = cols = new();
            // Cells counts distinct coordinates; a duplicate overwrites its value without being
            // counted again.
            if (!cols.ContainsKey(column)) Cells++;
            cols[column] = value;
        }
    }

    /// <summary>Sheets in recovery order, the number of resyncs, whether
    /// the workbook is encrypted, and whether it was read completely.</summary>
    public sealed record Workbook(List<Sheet> Sheets, int Skipped, bool Encrypted, bool Complete);

    /// <summary>Rebuild cells from the Workbook stream. A record that
    /// does not fit is skipped by resyncing on the next pair of known
    /// records; a FILEPASS before any worksheet marks the book as
    /// encrypted. Complete means nothing was skipped and every declared
    /// worksheet was read and closed by its EOF.</summary>
    public static Workbook Cells(byte[] book, CancellationToken cancellation)
    {
        var sheets = new List<Sheet>();
        // BoundSheet records: offset of the sheet's BOF, name, sheet type.
        var boundSheets = new List<(long Stream, string Name, int Type)>();
        List<string> sst = new();
        Sheet? current = null;
        var stack = new Stack<Sheet>();
        long iterations = 0;
        bool compact = true;
        int skipped = 0;
        long cells = 0;
        // Cell of a FORMULA whose string result follows in a STRING record.
        (int Row, int Col)? pending = null;
        long at = 0;
        while (at + 4 <= book.Length && cells < MaxCells)
        {
            // Cancellation is checked once every 4096 records.
            if ((++iterations & 0xFFF) == 0) cancellation.ThrowIfCancellationRequested();
            int type = U16(book, at);
            int size = U16(book, at + 2);
            // An unknown type is taken as a record only when a valid record or the stream end
            // follows it. Otherwise its bytes are treated as damage.
            if (size > MaxRecord || at + 4 + size > book.Length
                || (!KnownBiff(type) && !FollowedByRecord(book, at + 4 + size)))
            {
                // A record that does not fit: an all-zero tail ends the
                // stream, anything else is resynced past.
                if (!book.AsSpan((int)at).ContainsAnyExcept((byte)0)) break;
                // Scanning restarts one byte further on, so the same bad offset is never picked
                // again.
                long next = Resync(book, at + 1);
                if (next < 0) break;
                skipped++;
                at = next;
                continue;
            }
            var span = book.AsSpan((int)at + 4, size);
            switch (type)
            {
                case 0x000A:      // EOF
                    if (current is not null) current.Ended = true;
                    // An EOF returns to the worksheet that was open before a nested substream,
                    // such as a chart.
                    current = stack.Count > 0 ? stack.Pop() : null;
                    break;
                case 0x002F:      // FILEPASS
                    if (current is null) return new(sheets, skipped, true, false);
                    break;
                case 0x0085 when size >= 7:   // BOUNDSHEET8
                {
                    long stream = U32(span, 0);
                    int kind = span[5];
                    // BIFF8 (compact) names are ShortXLUnicodeStrings. In BIFF5 a length byte at 6
                    // is followed by ANSI bytes at 7, clamped to the record.
                    boundSheets.Add((stream, compact
                        ? ShortUnicode(span[6..])!
                        : Ansi.GetString(span.Slice(7, Math.Min(span[6], size - 7))), kind));
                    break;
                }
                case 0x0809 when size >= 4:   // BOF
                {
                    // Version 0x600 and above is BIFF8. This flag decides how every later string
                    // in the stream is decoded.
                    compact = U16(span, 0) >= 0x600;
                    ushort dt = U16(span, 2);
                    // Only non-worksheet BOFs nest inside an open sheet. A worksheet BOF discards
                    // any stacked sheets.
                    if (dt != 0x0010 && current is not null) stack.Push(current);
                    else stack.Clear();
                    current = null;
                    if (dt != 0x0010) break;      // only worksheets collect cells
                    // Named by the BoundSheet pointing at this BOF, else by
                    // worksheet order.
                    var name = boundSheets.FirstOrDefault(b => b.Stream == at).Name;
                    if (name is null)
                    {
                        var worksheets = boundSheets.Where(l => l.Type == 0).ToList();
                        // Extra sheets beyond the declared worksheets are named Sheet1, Sheet2 and
                        // so on by position.
                        name = sheets.Count >= worksheets.Count
                            ? $"Sheet{sheets.Count + 1}" : worksheets[sheets.Count].Name;
                    }
                    current = new Sheet(name);
                    sheets.Add(current);
                    break;
                }
                case 0x027E:      // RK
                    if (current is null || size < 10) break;
                    Put(span, Number(Rk(U32(span, 6))), ref current, ref cells);
                    break;
                case 0x00FD when current is not null && size >= 10:  // LABELSST
                {
                    int idx = I32(span, 6);
                    // An index outside the SST yields an empty cell, so the cell is still
                    // recorded.
                    Put(span, idx >= 0 && idx < sst.Count ? sst[idx] : "", ref current, ref cells);
                    break;
                }
                case 0x0203 when current is not null && size >= 14:   // NUMBER
                    Put(span, Number(BinaryPrimitives.ReadDoubleLittleEndian(span[6..])), ref current, ref cells);
                    break;
                case 0x0204 or 0x00D6 when current is not null && size >= 8:    // LABEL, RSTRING
                {
                    string text = compact
                        ? LongUnicode(span[6..])!
                        : Ansi.GetString(span.Slice(8, Math.Min(U16(span, 6), size - 8)));
                    Put(span, text, ref current, ref cells);
                    break;
                }
                case 0x0205 when current is not null && size >= 8:   // BOOLERR
                    // Byte 7 set means byte 6 is an error code; otherwise byte 6 is the boolean.
                    Put(span, span[7] != 0 ? Error(span[6])
                        : span[6] == 0 ? "FALSE" : "TRUE", ref current, ref cells);
                    break;
                case 0x00FC:      // SST
                {
                    if (size < 8) break;
                    // The table continues in the CONTINUE records that follow.
                    var parts = new List<byte[]> { span.ToArray() };
                    long next = at + 4 + size;
                    // Only CONTINUE records directly after the SST are joined. A bad CONTINUE size
                    // ends the table there.
                    while (next + 4 <= book.Length && U16(book, next) == 0x003C)
                    {
                        int chunk = U16(book, next + 2);
                        if (chunk > MaxRecord || next + 4 + chunk > book.Length) break;
                        parts.Add(book[(int)(next + 4)..(int)(next + 4 + chunk)]);
                        next += 4 + chunk;
                    }
                    sst = SharedStrings(parts);
                    break;
                }
                case 0x00BD when current is not null && size >= 12:   // MULRK
                {
                    int row = U16(span, 0), first = U16(span, 2);
                    // The body is row, first column, then six-byte (ixfe, RK) pairs, and a
                    // two-byte last column closes it. With size 18 that is two cells.
                    int n = (size - 6) / 6;
                    for (int c = 0; c < n; c++)
                        Put(row, first + c, Number(Rk(U32(span, 4 + c * 6 + 2))), ref current, ref cells);
                    break;
                }
                case 0x0006 when current is not null && size >= 20:   // FORMULA
                {
                    pending = null;
                    // The cached result is a double unless bytes 12-13 are
                    // 0xFFFF; then byte 6 says string (in the STRING record
                    // that follows), boolean, error or empty string.
                    if (span[12] == 0xFF && span[13] == 0xFF)
                    {
                        switch (span[6])
                        {
                            case 0:
                                // A string result is only remembered here; the cell is written
                                // when the STRING record arrives.
                                pending = (U16(span, 0), U16(span, 2));
                                break;
                            case 1:
                                Put(span, span[8] != 0 ? "TRUE" : "FALSE", ref current, ref cells);
                                break;
                            case 2:
                                Put(span, Error(span[8]), ref current, ref cells);
                                break;
                            default:
                                Put(span, "", ref current, ref cells);
                                break;
                        }
                    }
                    else
                        Put(span, Number(BinaryPrimitives.ReadDoubleLittleEndian(span[6..])), ref current, ref cells);
                    break;
                }
                case 0x0207 when current is not null && pending is not null && size >= 3:   // STRING
                {
                    var (r, c) = pending.Value;
                    string text = compact
                        ? LongUnicode(span)!
                        : Ansi.GetString(span.Slice(2, Math.Min(U16(span, 0), size - 2)));
                    Put(r, c, text, ref current, ref cells);
                    pending = null;
                    break;
                }
            }
            // A pending formula string survives only the records that may
            // sit between a FORMULA and its STRING.
            if (type != 0x0006 && type != 0x003C && type != 0x0207 && type != 0x0221
                && type != 0x0236 && type != 0x04BC && pending is not null) pending = null;
            // The offset advances past the record only when the record was accepted; resyncs move
            // it above instead.
            at += 4 + size;
            // Every declared worksheet has been read and closed.
            if (boundSheets.Count > 0 && type == 0x000A
                && sheets.Count >= boundSheets.Count(l => l.Type == 0)
                && sheets.All(l => l.Ended)) break;
        }
        // The book is complete only with no resync, every sheet closed by EOF, and no fewer sheets
        // than declared worksheets.
        bool complete = skipped == 0 && sheets.Count > 0
            && sheets.All(l => l.Ended) && sheets.Count >= boundSheets.Count(b => b.Type == 0);
        return new(sheets, skipped, false, complete);
    }

    private static bool FollowedByRecord(byte[] book, long at) =>
        at == book.Length || (at + 4 <= book.Length
            && KnownBiff(U16(book, at)) && U16(book, at + 2) <= MaxRecord
            && at + 4 + U16(book, at + 2) <= book.Length);

    private static void Put(ReadOnlySpan<byte> record, string value, ref Sheet? sheet, ref long budget)
        => Put(U16(record, 0), U16(record, 2), value, ref sheet, ref budget);

    private static void Put(int row, int column, string value, ref Sheet? sheet, ref long budget)
    {
        // Callers reach this only with a non-null current sheet. The budget counts writes,
        // duplicates included, against MaxCells.
        sheet!.Put(row, column, value);
        budget++;
    }

    /// <summary>First offset holding a known record that is followed by
    /// another known record or by the end of the stream - resync has to
    /// prove the next record too, or it happily lands mid-string on
    /// ordinary ASCII.</summary>
    private static long Resync(byte[] from, long pos)
    {
        for (long at = pos; at + 4 <= from.Length; at++)
        {
            int type = U16(from, at);
            int size = U16(from, at + 2);
            if (!KnownBiff(type) || size > MaxRecord || at + 4 + size > from.Length) continue;
            long next = at + 4 + size;
            // A record ending exactly at the stream end needs no successor.
            if (next == from.Length) return at;
            if (next + 4 <= from.Length && KnownBiff(U16(from, next))
                && U16(from, next + 2) <= MaxRecord
                && next + 4 + U16(from, next + 2) <= from.Length) return at;
        }
        return -1;
    }

    private static string Number(double value) =>
        value.ToString("G15", CultureInfo.InvariantCulture);

    private static double Rk(uint rk)
    {
        // RkNumber (MS-XLS): bit0 fX100, bit1 fInt (a 30-bit signed
        // integer, sign-extended); otherwise the top 30 bits of a double.
        double v = (rk & 2) != 0 ? ((int)rk) >> 2
               : BitConverter.Int64BitsToDouble((long)(rk & 0xFFFFFFFCu) << 32);
        // With fX100 set, the value is divided by 100: 0x0000000F gives 3/100 = 0.03.
        return (rk & 1) != 0 ? v / 100 : v;
    }

    private static string Error(byte code) => code switch
    {
        0x00 => "#NULL!", 0x07 => "#DIV/0!", 0x0F => "#VALUE!",
        0x17 => "#REF!", 0x1D => "#NAME?", 0x24 => "#NUM!",
        0x2A => "#N/A", _ => "#ERROR"
    };

    /// <summary>ShortXLUnicodeString: cch, 1-byte flags, chars.</summary>
    private static string? ShortUnicode(ReadOnlySpan<byte> r)
    {
        if (r.Length < 2) return "";
        int cch = r[0];
        bool wide = (r[1] & 0x01) != 0;
        // The character count is clamped to the bytes present, so a damaged cch cannot overrun the
        // record.
        int length = Math.Min(wide ? cch * 2 : cch, r.Length - 2);
        return wide ? Encoding.Unicode.GetString(r.Slice(2, length & ~1))
            : Ansi.GetString(r.Slice(2, length));
    }

    /// <summary>XLUnicodeString: 2-byte cch, 1-byte flags, optional
    /// rich/extended prefix counts, then chars.</summary>
    private static string? LongUnicode(ReadOnlySpan<byte> r)
    {
        if (r.Length < 3) return "";
        int cch = U16(r, 0);
        bool wide = (r[2] & 0x01) != 0;
        // Bit 3 adds a two-byte run count and bit 2 a four-byte extension size before the
        // characters.
        int prefix = 3 + ((r[2] & 0x08) != 0 ? 2 : 0) + ((r[2] & 0x04) != 0 ? 4 : 0);
        if (prefix > r.Length) return "";
        int length = Math.Min(wide ? cch * 2 : cch, r.Length - prefix);
        return wide ? Encoding.Unicode.GetString(r.Slice(prefix, length & ~1))
            : Ansi.GetString(r.Slice(prefix, length));
    }

    /// <summary>SST then its CONTINUE records flattened, with
    /// CONTINUE's own flag byte honoured (a string split across one
    /// can switch between 8- and 16-bit encoding mid-string).</summary>
    private sealed class SegmentReader(List<byte[]> segments)
    {
        readonly List<byte[]> _segments = segments;
        int _segment, _at;
        public bool End => _segment >= _segments.Count
            || (_segment == _segments.Count - 1 && _at >= _segments[_segment].Length);
        public int SegmentLeft => _segment < _segments.Count ? _segments[_segment].Length - _at : 0;
        public bool NextSegment()
        {
            if (_segment + 1 >= _segments.Count) { _segment = _segments.Count; return false; }
            _segment++; _at = 0; return true;
        }
        public int Byte()
        {
            while (_segment < _segments.Count && _at >= _segments[_segment].Length) { _segment++; _at = 0; }
            return _segment < _segments.Count ? _segments[_segment][_at++] : -1;
        }
        /// <summary>
        /// A byte read past the last segment counts as 0, so a truncated table yields zeros instead
        /// of -1 bits.
        /// </summary>
        public int U16() => Math.Max(0, Byte()) | Math.Max(0, Byte()) << 8;
        public long U32() => (uint)(U16() | U16() << 16);
        public ReadOnlySpan<byte> Take(int count)
        {
            var span = _segments[_segment].AsSpan(_at, count);
            _at += count;
            return span;
        }
        public void Skip(long count)
        {
            while (count > 0 && _segment < _segments.Count)
            {
                int step = (int)Math.Min(count, _segments[_segment].Length - _at);
                _at += step; count -= step;
                if (count > 0) { _segment++; _at = 0; }
            }
        }
    }

    private static List<string> SharedStrings(List<byte[]> segments)
    {
        var list = new List<string>();
        var reader = new SegmentReader(segments);
        // cstTotal is skipped, so the loop is bounded by cstUnique.
        reader.Skip(4);                                // cstTotal; cstUnique counts the strings
        long total = reader.U32();
        long budget = 0;
        // The list is capped at 4,000,000 strings, in addition to the character budget.
        for (long i = 0; i < total && !reader.End && list.Count < 4_000_000; i++)
        {
            int cch = reader.U16();
            int flags = reader.Byte();
            if (flags < 0) break;
            int runs = (flags & 0x08) != 0 ? reader.U16() : 0;
            long far = (flags & 0x04) != 0 ? reader.U32() : 0;
            bool wide = (flags & 0x01) != 0;
            var sb = new StringBuilder(Math.Min(cch, 4096));
            int left = cch;
            while (left > 0 && !reader.End)
            {
                if (reader.SegmentLeft == 0)
                {
                    if (!reader.NextSegment()) break;
                    // Each CONTINUE that splits a string begins with its own flag byte, and only
                    // bit 0 (wide) is used.
                    int cf = reader.Byte();        // CONTINUE resets encoding
                    if (cf < 0) break;
                    wide = (cf & 0x01) != 0;
                    continue;
                }
                // Characters are taken only up to the end of the current segment; the rest comes
                // after the next flag byte.
                int n = Math.Min(left, wide ? reader.SegmentLeft / 2 : reader.SegmentLeft);
                // In wide mode a single leftover byte cannot hold a character, so it is skipped to
                // reach the next segment.
                if (n == 0) { reader.Skip(reader.SegmentLeft); continue; }
                sb.Append(wide ? Encoding.Unicode.GetString(reader.Take(n * 2)) : Ansi.GetString(reader.Take(n)));
                left -= n;
            }
            // Keep the characters that were read, then skip the rich-text
            // runs (4 bytes each) and the extended data.
            budget += cch;
            list.Add(sb.ToString());
            // A negative extension size read from damaged data is treated as zero.
            reader.Skip(runs * 4L + Math.Max(0, far));
            if (budget > MaxChars) break;
        }
        return list;
    }

    // ------------------------------------------------------------------
    // PowerPoint record consistency
    // ------------------------------------------------------------------

    /// <summary>Checks that a PowerPoint stream is a consistent chain of
    /// records: each top-level record type lies in the PowerPoint or
    /// Office Drawing range, every record stays inside its container
    /// (containers are walked recursively), and only an all-zero tail
    /// may follow the last record.</summary>
    public static bool RecordsConsistent(byte[] stream)
    {
        if (stream.Length < 8) return false;
        int records = 0;
        bool Walk(long at, long end, int depth)
        {
            while (at < end)
            {
                // Fewer than 8 bytes cannot hold a header. This is accepted only at the top level
                // and only when all those bytes are zero.
                if (end - at < 8) return depth == 0
                    && !stream.AsSpan((int)at, (int)(end - at)).ContainsAnyExcept((byte)0);
                ushort id = U16(stream, at);
                ushort cb = U16(stream, at + 2);
                long len = U32(stream, at + 4);
                // A zero header at top level starts a padding tail, which
                // is accepted only when it is zero throughout.
                if (depth == 0 && id == 0 && cb == 0 && len == 0)
                {
                    return !stream.AsSpan((int)at, (int)(end - at)).ContainsAnyExcept((byte)0);
                }
                // A child may not extend past its container, and a top-level record may not extend
                // past the stream.
                if (at + 8 + len > end) return false;          // declared past our range
                // Top-level types must lie in 1000-6143 (PowerPoint) or at 0xF000 and above
                // (Office Drawing).
                if (depth == 0 && (cb < 1000 || cb > 6143) && cb < 0xF000) return false;
                records++;
                // Nesting deeper than 32 is not walked, and such a record counts as a leaf.
                if ((id & 0xF) == 0xF && depth < 32     // recVer 15 = container
                    && !Walk(at + 8, at + 8 + len, depth + 1)) return false;
                at += 8 + len;
            }
            return true;
        }
        return Walk(0, stream.Length, 0) && records > 0;
    }

    /// <summary>CurrentUserAtom check: record type 0x0FF6, size 20 and a
    /// headerToken marking a plain or an encrypted document.</summary>
    public static bool CurrentUserLooksRight(byte[] user)
    {
        bool ok = user.Length >= 28 && U16(user, 2) == 0x0FF6 && U32(user, 8) == 20;
        if (ok)
        {
            uint who = U32(user, 12);
            // Only the two accepted headerToken values pass.
            ok = who is 0xE391C05F or 0xF3D1C4DF;
        }
        return ok;
    }

    /// <summary>Edit-chain check: CurrentUser's offsetToCurrentEdit
    /// names a UserEditAtom (0x0FF5) whose offsetPersistDirectory names
    /// a PersistDirectoryAtom (0x1772).</summary>
    public static bool EditChainHolds(byte[] stream, byte[] user)
    {
        if (!CurrentUserLooksRight(user)) return false;
        long cuOff = U32(user, 16);
        // This needs the UserEditAtom header plus its fields through offsetPersistDirectory at
        // body offset 12.
        if (cuOff + 8 + 16 > stream.Length || U16(stream, cuOff + 2) != 0x0FF5)
            return false;
        long uEdit = U32(stream, cuOff + 8 + 12);
        return uEdit + 8 <= stream.Length && U16(stream, uEdit + 2) == 0x1772;
    }

    // ------------------------------------------------------------------
    // PowerPoint
    // ------------------------------------------------------------------

    /// <summary>Text of a PowerPoint document stream: per slide the
    /// slide-list text and the slide's own text, then text without a
    /// slide, then notes. Records that do not fit are resynced past and
    /// counted in skipped.</summary>
    public static string? PowerPointText(byte[] stream, out int skipped, CancellationToken cancellation)
    {
        skipped = 0;
        var slides = new List<StringBuilder>();
        var slideRecords = new List<StringBuilder>();
        var notes = new List<StringBuilder>();
        var other = new StringBuilder();
        var stack = new List<(int Type, int Sub, long End)>();
        long iterations = 0;
        long at = 0;
        while (at + 8 <= stream.Length)
        {
            if ((++iterations & 0xFFF) == 0) cancellation.ThrowIfCancellationRequested();
            while (stack.Count > 0 && at >= stack[^1].End) stack.RemoveAt(stack.Count - 1);
            long containerEnd = stack.Count > 0 ? stack[^1].End : stream.Length;
            ushort header = U16(stream, at);
            int type = U16(stream, at + 2);
            long length = U32(stream, at + 4);
            bool isContainer = (header & 0xF) == 0xF;
            // A zero header at any depth is treated as damage, unlike RecordsConsistent, which
            // treats it as a top-level padding tail.
            if (at + 8 + length > containerEnd || (header == 0 && type == 0)) // out of range or zero header
            {
                if (!stream.AsSpan((int)at).ContainsAnyExcept((byte)0)) break;
                long next = PptResync(stream, at + 1);
                skipped++;
                if (next < 0) break;
                at = next;
                continue;
            }
            if (isContainer)
            {
                // Sub keeps the record instance (header >> 4), which tells the slide list (0)
                // apart from the notes list (2).
                stack.Add((type, header >> 4, at + 8 + length));
                if (type == 1006) slideRecords.Add(new StringBuilder());   // Slide container
                if (type == 1008) notes.Add(new StringBuilder());          // Notes container
                // Children follow the 8-byte record header.
                at += 8;
                continue;
            }
            // A SlidePersistAtom inside the slide list (instance 0) starts
            // the next slide's text.
            if (type == 1011 && NearestAnchor(stack) is { Type: 4080, Sub: 0 })
                slides.Add(new StringBuilder());
            if ((type == 4000 || type == 4008) && length > 0)       // TextCharsAtom(UTF-16) / TextBytesAtom
            {
                string frag = type == 4000
                    ? Encoding.Unicode.GetString(stream, (int)(at + 8), (int)length & ~1)
                    : Encoding.Latin1.GetString(stream, (int)(at + 8), (int)length);
                // A vertical tab is a line break inside PowerPoint text. Each fragment ends in
                // exactly one CRLF.
                frag = frag.Replace('\v', '\r').Replace("\r", "\r\n").TrimEnd() + "\r\n";
                StringBuilder? target = NearestAnchor(stack) switch
                {
                    { Type: 4080, Sub: 0 } => slides.Count > 0 ? slides[^1] : other,
                    { Type: 4080, Sub: 2 } => notes.Count > 0 ? notes[^1] : other,
                    { Type: 4080 } => null,
                    { Type: 1006 } => slideRecords.Count > 0 ? slideRecords[^1] : other,
                    { Type: 1008 } => notes.Count > 0 ? notes[^1] : other,
                    { Type: 1016 or 4041 } => null,         // masters and handouts
                    _ => other
                };
                target?.Append(frag);
            }
            at += 8 + length;
        }
        var output = new StringBuilder();
        // The slide list and the Slide containers are paired by position, and either list may be
        // longer.
        int count = Math.Max(slides.Count, slideRecords.Count);
        for (int s = 0; s < count; s++)
        {
            string slide = s < slides.Count ? slides[s].ToString().Trim() : "";
            string body = s < slideRecords.Count ? slideRecords[s].ToString().Trim() : "";
            if (slide.Length == 0 && body.Length == 0) continue;
            output.Append("── Slide ").Append(s + 1).Append(" ──\r\n");
            if (slide.Length > 0) output.Append(slide).Append("\r\n");
            if (body.Length > 0) output.Append(body).Append("\r\n");
            output.Append("\r\n");
        }
        if (other.Length > 0) output.Append("── Other Text ──\r\n")
            .Append(other.ToString().Trim()).Append("\r\n\r\n");
        var commentText = notes.Select(n => n.ToString().Trim()).Where(n => n.Length > 0).ToList();
        if (commentText.Count > 0)
        {
            output.Append("── Notes ──\r\n");
            foreach (var note in commentText) output.Append(note).Append("\r\n\r\n");
        }
        var result = output.ToString().Trim();
        return result.Length == 0 ? null : result;
    }

    /// <summary>Innermost enclosing slide, notes, master, handout or
    /// slide-list container, with its instance.</summary>
    private static (int Type, int Sub)? NearestAnchor(List<(int Type, int Sub, long End)> stack)
    {
        for (int i = stack.Count - 1; i >= 0; i--)
            if (stack[i].Type is 1006 or 1008 or 1016 or 4041 or 4080)
                return (stack[i].Type, stack[i].Sub);
        return null;
    }

    private static long PptResync(byte[] stream, long from)
    {
        for (long at = from; at + 8 <= stream.Length; at++)
        {
            int header = U16(stream, at);
            int type = U16(stream, at + 2);
            long len = U32(stream, at + 4);
            if (at + 8 + len > stream.Length) continue;
            bool container = (header & 0xF) == 0xF;
            // Resync accepts containers with a PowerPoint or Office Drawing type, or text atoms
            // with a plausible length. Wide text must have an even length.
            if (container && type is >= 1000 and <= 6143 or >= 61440 and <= 61951) return at;
            if (header == 0 && type == 4008 && len > 0) return at;          // TextBytesAtom
            if (header == 0 && type == 4000 && len > 0 && len % 2 == 0) return at;
        }
        return -1;
    }
}
