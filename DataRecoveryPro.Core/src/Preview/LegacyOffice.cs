using System.Buffers.Binary;
using System.Text;

namespace DataRecoveryPro.Core.Preview;

/// <summary>
/// Text extraction from legacy (pre-2007, binary) Office —
/// <b>.doc / .xls / .ppt</b>, and their template / show relatives
/// (<b>.dot / .pps / .pot</b>, which share the same compound containers).
///
/// Every one of these is a MS-Compound (OLE) container. Inside this engine
/// each can be walked about as easily as a ZIP, so the format needs no
/// external library. What differs is how the text itself is stored, which is
/// exactly what the Microsoft specifications say:
///
/// <list type="bullet">
///   <item><b>.doc</b></item>
///   <item><b>.xls</b></item>
///   <item><b>.ppt</b></item>
/// </list>
///
/// Reading retrieves — never reconstructs. Macros are never executed: the
/// streams are parsed as data.
/// </summary>
public static class LegacyOffice
{
    // Code page 1252 is not built into .NET; the code-pages provider makes it
    // available for the 8-bit text runs.
    static LegacyOffice() => Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

    private static Encoding Ansi => Encoding.GetEncoding(1252);

    private const int MaxChars = 60_000;
    private const int MaxRows = 200, MaxColumns = 30;

    private const long StreamCap = 64L * 1024 * 1024;
    private const long SummaryCap = 64 * 1024;

    // ---------------------------------------------------------- entry points

    /// <summary>
    /// Dispatch by extension. Returns <c>null</c> when the bytes aren't one
    /// of the compound-file flavours or the text can't be retrieved — the
    /// caller keeps its existing "no text layer" behaviour.
    /// </summary>
    public static Content? Read(byte[] data, string extension)
    {
        var file = CompoundFile.Open(data);
        return file is null ? null : Read(file, extension);
    }

    public static Content? Read(CompoundFile file, string extension)
    {
        try
        {
            return extension switch
            {
                "doc" or "dot" => WordText(file) is { Length: > 0 } t
                    ? new Content(t, null, Summary(file)) : null,
                "xls" => Excel(file),
                "ppt" or "pps" or "pot" => PowerPointText(file) is { Length: > 0 } t
                    ? new Content(t, null, Summary(file)) : null,
                _ => null,
            };
        }
        catch (Exception ex) when (ex is ArgumentOutOfRangeException or IndexOutOfRangeException or ArgumentException)
        { return null; }
    }

    /// <param name="Text">Flat text, bounded.</param>
    /// <param name="Table">Spreadsheet cells for the grid view, or null.</param>
    /// <param name="Facts">One line of factual metadata (sheets, title…), or null.</param>
    public sealed record Content(string Text, IReadOnlyList<IReadOnlyList<string>>? Table, string? Facts);

    // ------------------------------------------ Word (MS-DOC / MS-CFB 2.x)

    /// <summary>
    /// Piece-table text extraction: the FIB names the text stream
    /// (0Table or 1Table), the CLX's piece table maps character ranges to file
    /// offsets, and each piece is either compressed (1-byte, CP1252) or UTF-16.
    ///
    /// Nothing is interpreted: headers, footers, footnotes all live in the
    /// same contiguous text range, and that is all we return — enough to find
    /// and read, not to typeset.
    /// </summary>
    internal static string? WordText(CompoundFile file)
    {
        byte[]? word = file.Read("WordDocument", StreamCap);
        if (word is null || word.Length < 426 ||
            BinaryPrimitives.ReadUInt16LittleEndian(word) != 0xA5EC)
            return null;                                  // not a Word FIB
        ushort flags = BinaryPrimitives.ReadUInt16LittleEndian(word.AsSpan(10));
        if ((flags & 0x0100) != 0)                        // fEncrypted — can't read without the password
            return "This document is password-protected; its text cannot be shown without the password.";
        byte[]? table = file.Read((flags & 0x0200) != 0 ? "1Table" : "0Table",
                                  StreamCap);
        // fcClx/lcbClx at FIB offsets 418/422.
        int clxOffset = BinaryPrimitives.ReadInt32LittleEndian(word.AsSpan(418));
        int clxLength = BinaryPrimitives.ReadInt32LittleEndian(word.AsSpan(422));
        if (table is null || clxOffset <= 0 || clxLength <= 0 ||
            clxOffset + clxLength > table.Length)
        {
            // FIB didn't hold up. Fall back to a fixed slice of the raw
            // WordDocument stream, which is always in bounds.
            return FallbackText(word);
        }

        // Prc entries (type 1) precede the Pcdt (type 2).
        int at = clxOffset;
        int end = clxOffset + clxLength;
        while (at < end && table[at] == 0x01)
            at += 3 + BinaryPrimitives.ReadUInt16LittleEndian(table.AsSpan(at + 1));
        if (at >= end || table[at] != 0x02) return FallbackText(word);
        int plcLength = BinaryPrimitives.ReadInt32LittleEndian(table.AsSpan(at + 1));
        int plc = at + 5;
        if (plcLength < 4 || plc + plcLength > table.Length) return FallbackText(word);

        int pieceCount = (plcLength - 4) / 12;
        var sb = new StringBuilder();
        for (int i = 0; i < pieceCount && sb.Length < MaxChars; i++)
        {
            int cpStart = BinaryPrimitives.ReadInt32LittleEndian(table.AsSpan(plc + i * 4));
            int cpEnd = BinaryPrimitives.ReadInt32LittleEndian(table.AsSpan(plc + (i + 1) * 4));
            int pcd = plc + (pieceCount + 1) * 4 + i * 8;
            uint fc = BinaryPrimitives.ReadUInt32LittleEndian(table.AsSpan(pcd + 2));
            int chars = cpEnd - cpStart;
            if (chars <= 0) continue;

            bool compressed = (fc & 0x4000_0000) != 0;
            long offset = compressed ? (fc & 0x3FFF_FFFF) / 2 : fc & 0x3FFF_FFFF;
            int byteCount = compressed ? chars : chars * 2;
            if (offset < 0 || offset + byteCount > word.Length)
                byteCount = (int)Math.Max(0, word.Length - offset);
            if (byteCount <= 0) continue;
            sb.Append(compressed
                ? Ansi.GetString(word, (int)offset, byteCount)
                : Encoding.Unicode.GetString(word, (int)offset, byteCount & ~1));
        }
        return Clean(sb.ToString());
    }

    /// <summary>
    /// Dump a .doc with no FIB or CLX that checks out: a fixed slice of
    /// WordDocument from 0x400 on, which is always in bounds.
    /// </summary>
    private static string? FallbackText(byte[] word)
    {
        int start = Math.Min(word.Length, 0x400);
        return Clean(Ansi.GetString(word, start, Math.Min(word.Length - start, 256 * 1024)));
    }

    /// <summary>
    /// Word's text stream uses a handful of control characters as structure
    /// crumbs; only plain text and the tab/line-break ones mean anything on
    /// the page. Everything else is collapsed or dropped.
    /// </summary>
    private static string? Clean(string raw)
    {
        var sb = new StringBuilder(raw.Length);
        int skipLevel = 0;                // inside a field's codes, drop until the result
        var fields = new Stack<bool>();   // per open field: true while still in its codes

        foreach (char c in raw)
        {
            switch (c)
            {
                case '\r' or '\v':             // paragraph mark, vertical tab
                    sb.Append('\n');
                    break;
                case (char)7:                  // cell / row marker in tables
                    sb.Append('\t');
                    break;
                case (char)12:                 // page / section break
                    sb.Append("\n\n");
                    break;
                case '\t':
                    sb.Append('\t');
                    break;
                case (char)0x13: skipLevel++; fields.Push(true); break;   // field begin
                case (char)0x14: skipLevel = Math.Max(0, skipLevel - 1); if (fields.Count > 0) { fields.Pop(); fields.Push(false); } break; // field separator — the result follows
                case (char)0x15: if (fields.Count > 0 && fields.Pop()) skipLevel = Math.Max(0, skipLevel - 1); break;            // field end
                default:
                    if (skipLevel <= 0 && (c >= ' ' || c == '\n'))
                        sb.Append(c);
                    break;
            }
            if (sb.Length >= MaxChars) break;
        }

        // Collapse runaway blank lines left behind by tables.
        string text = sb.ToString();
        while (text.Contains("\n\n\n", StringComparison.Ordinal))
            text = text.Replace("\n\n\n", "\n\n", StringComparison.Ordinal);
        text = text.Trim();
        return text.Length == 0 ? null : text;
    }

    // ------------------------------------------------ Excel (MS-XLS / BIFF8)

    /// <summary>
    /// Walk the BIFF8 record stream of the Workbook stream, GLOBALS first,
    /// then the first worksheet. Excel 95's "Book" stream is read the same
    /// way, although BIFF5 has different record shapes and a different
    /// string encoding.
    /// </summary>
    private static Content? Excel(CompoundFile file)
    {
        var grid = new SheetGrid();
        byte[]? wb = file.Read("Workbook", StreamCap) ??
                     file.Read("Book", StreamCap);
        if (wb is null) return null;

        var sst = new List<string>();
        var sheets = new List<string>();
        grid.rows = new SortedDictionary<int, SortedDictionary<int, string>>();
        int globalsDepth = -1;

        int p = 0;
        while (p + 4 <= wb.Length)
        {
            ushort type = BinaryPrimitives.ReadUInt16LittleEndian(wb.AsSpan(p));
            ushort len = BinaryPrimitives.ReadUInt16LittleEndian(wb.AsSpan(p + 2));
            int data = p + 4;
            if (data + len > wb.Length) break;
            var rec = wb.AsSpan(data, len);

            switch (type)
            {
                case 0x0809:   // BOF — a worksheet substream (type 0x0010) starts
                    if (len >= 4 && BinaryPrimitives.ReadUInt16LittleEndian(rec[2..]) == 0x0010)
                        globalsDepth++;
                    break;
                case 0x0085:   // BoundSheet8
                    if (len >= 8) sheets.Add(ShortString(rec[6..], out _));
                    break;
                case 0x00FC:   // SST — spans CONTINUE records
                    using (var sstStream = new MemoryStream())
                    {
                        sstStream.Write(rec);
                        int next = data + len;
                        while (next + 4 <= wb.Length &&
                               BinaryPrimitives.ReadUInt16LittleEndian(wb.AsSpan(next)) == 0x003C)
                        {
                            ushort cl = BinaryPrimitives.ReadUInt16LittleEndian(wb.AsSpan(next + 2));
                            if (next + 4 + cl > wb.Length) break;
                            sstStream.Write(wb, next + 4, cl);
                            next += 4 + cl;
                        }
                        sst = SharedStrings(sstStream.ToArray());
                    }
                    break;
                case 0x00FD when globalsDepth == 0 && len >= 10:  // LabelSst
                    int idx = (int)BinaryPrimitives.ReadUInt32LittleEndian(rec[6..]);
                    grid.Put(rec, idx >= 0 && idx < sst.Count ? sst[idx] : "");
                    break;
                case 0x0203 when globalsDepth == 0 && len >= 14:  // Number
                    grid.Put(rec, BinaryPrimitives.ReadDoubleLittleEndian(rec[6..])
                        .ToString("G15", System.Globalization.CultureInfo.InvariantCulture));
                    break;
                case 0x027E when globalsDepth == 0 && len >= 10:  // RK
                    grid.Put(rec, Rk(BinaryPrimitives.ReadUInt32LittleEndian(rec[6..]))
                        .ToString("G15", System.Globalization.CultureInfo.InvariantCulture));
                    break;
                case 0x0204 when globalsDepth == 0 && len >= 8:   // Label (BIFF5-style)
                    grid.Put(rec, LongString(rec[6..]));
                    break;
                case 0x00BD when globalsDepth == 0 && len >= 12:  // MulRk
                    int bandRow = BinaryPrimitives.ReadUInt16LittleEndian(rec);
                    int bandStart = BinaryPrimitives.ReadUInt16LittleEndian(rec[2..]);
                    int cells = (len - 6) / 6;
                    for (int c = 0; c < cells; c++)
                        grid.Put(bandRow, bandStart + c,
                            Rk(BinaryPrimitives.ReadUInt32LittleEndian(rec[(4 + c * 6 + 2)..]))
                                .ToString("G15", System.Globalization.CultureInfo.InvariantCulture));
                    break;
            }

            // One worksheet is enough — and everything above came first.
            if (globalsDepth > 0) break;

            p = data + len;
        }

        grid.width = Math.Min(MaxColumns, grid.rows.Count == 0 ? 0 :
            grid.rows.Values.Max(c => c.Count == 0 ? 0 : c.Keys.Max() + 1));
        var table = grid.rows.Take(MaxRows).Select(grid.Row).ToList();
        string text = string.Join('\n', table.Take(60).Select(r => string.Join('\t', r)));

        // Record types not read here (formulas, …) can leave the grid
        // empty while the string table has real content — paint that.
        if (table.Count == 0 && sst.Count > 0)
            text = string.Join('\n', sst.Take(300));
        if (text.Length == 0) return null;

        string? facts = sheets.Count switch
        {
            0 => null,
            1 => $"Sheet: {sheets[0]}",
            _ => $"{sheets.Count} sheets: " +
                 $"{string.Join(", ", sheets.Take(8))}{(sheets.Count > 8 ? ", …" : "")}",
        };

        return new Content(text, table.Count > 0 ? table : null, facts);
    }

    /// <summary>RK numbers: a packed 30-bit value plus two flag bits
    /// — integer or double-high-bits, ×100 or not.</summary>
    private static double Rk(uint rk)
    {
        double value = (rk & 0x2) != 0
            ? (int)rk >> 2
            : BitConverter.Int64BitsToDouble((long)(rk & 0xFFFF_FFFC) << 32);
        return (rk & 0x1) != 0 ? value / 100.0 : value;
    }

    /// <summary>SST payload: a 4+4 byte header then XLUnicodeString items.
    /// The CONTINUE records are appended as they are; the extra flag byte a
    /// string carries where it straddles a record boundary is not handled —
    /// that is out of proportion to what this is for.</summary>
    private static List<string> SharedStrings(byte[] sst)
    {
        var list = new List<string>();
        if (sst.Length < 8) return list;
        int count = BinaryPrimitives.ReadInt32LittleEndian(sst.AsSpan(4));
        int at = 8;
        for (int i = 0; i < count && at + 3 <= sst.Length && list.Count < 200_000; i++)
        {
            int chars = BinaryPrimitives.ReadUInt16LittleEndian(sst.AsSpan(at));
            byte flags = sst[at + 2];
            at += 3;
            int runCount = 0, extLen = 0;
            if ((flags & 0x08) != 0 && at + 2 <= sst.Length)
            { runCount = BinaryPrimitives.ReadUInt16LittleEndian(sst.AsSpan(at)); at += 2; }
            if ((flags & 0x04) != 0 && at + 4 <= sst.Length)
            { extLen = BinaryPrimitives.ReadInt32LittleEndian(sst.AsSpan(at)); at += 4; }
            bool wide = (flags & 0x01) != 0;
            int bytes = wide ? chars * 2 : chars;
            if (at + bytes > sst.Length) bytes = sst.Length - at;
            list.Add(wide
                ? Encoding.Unicode.GetString(sst, at, bytes - (bytes & 1))
                : Ansi.GetString(sst, at, bytes));
            at += bytes + runCount * 4 + Math.Max(0, extLen);
        }
        return list;
    }

    /// <summary>short XLUnicodeString: 1-byte length + option flags + chars.</summary>
    private static string ShortString(ReadOnlySpan<byte> r, out int consumed)
    {
        int chars = r[0];
        bool wide = r.Length > 1 && (r[1] & 0x1) != 0;
        int n = Math.Min(wide ? chars * 2 : chars, r.Length - 2);
        consumed = 2 + n;
        return wide ? Encoding.Unicode.GetString(r.Slice(2, n & ~1)) : Ansi.GetString(r.Slice(2, n));
    }

    /// <summary>XLUnicodeString u16-prefixed (BIFF5-style Label).</summary>
    private static string LongString(ReadOnlySpan<byte> r)
    {
        if (r.Length < 3) return "";
        int chars = BinaryPrimitives.ReadUInt16LittleEndian(r);
        bool wide = (r[2] & 0x1) != 0;
        int n = Math.Min(wide ? chars * 2 : chars, r.Length - 3);
        return wide ? Encoding.Unicode.GetString(r.Slice(3, n & ~1)) : Ansi.GetString(r.Slice(3, n));
    }

    /// <summary>Cells of the first worksheet, capped to the preview grid.</summary>
    private sealed class SheetGrid
    {
        public int width;
        public SortedDictionary<int, SortedDictionary<int, string>> rows = null!;

        internal IReadOnlyList<string> Row(KeyValuePair<int, SortedDictionary<int, string>> row) =>
            Enumerable.Range(0, width).Select(c => row.Value.GetValueOrDefault(c, "")).ToList();

        /// <summary>Cell records start with the row and column as u16s.</summary>
        internal void Put(ReadOnlySpan<byte> record, string value) =>
            Put(BinaryPrimitives.ReadUInt16LittleEndian(record),
                BinaryPrimitives.ReadUInt16LittleEndian(record[2..]), value);

        internal void Put(int row, int column, string value)
        {
            if (row >= MaxRows || column >= MaxColumns) return;
            if (!rows.TryGetValue(row, out var cells))
                rows[row] = cells = new SortedDictionary<int, string>();
            cells[column] = value;
        }
    }

    // ---------------------------------------- PowerPoint (MS-PPT / MS-CFB)

    /// <summary>
    /// Text records live inline in the binary record tree:
    /// container records (type &amp; 0xF == 0xF) nest, atoms carry a length.
    /// TextCharsAtom (0xFA0) is UTF-16, TextBytesAtom (0xFA8) single-byte.
    /// Each Slide container (0x3EE) starts a heading so the dump reads
    /// per slide.
    /// </summary>
    internal static string? PowerPointText(CompoundFile file)
    {
        byte[]? doc = file.Read("PowerPoint Document", StreamCap);
        if (doc is null) return null;
        var text = new StringBuilder();

        void Walk(int at, int end, int depth)
        {
            while (at + 8 <= end && text.Length < MaxChars && depth < 16)
            {
                ushort typeBits = BinaryPrimitives.ReadUInt16LittleEndian(doc.AsSpan(at));
                ushort type = BinaryPrimitives.ReadUInt16LittleEndian(doc.AsSpan(at + 2));
                int len = BinaryPrimitives.ReadInt32LittleEndian(doc.AsSpan(at + 4));
                int body = at + 8;
                if (len < 0 || body + len > end) return;

                if ((typeBits & 0xF) == 0xF)            // container
                {
                    if (type == 0x03EE) text.Append("── Slide ──\n");  // Slide
                    Walk(body, body + len, depth + 1);
                }
                else if (type == 0xFA0)                 // TextCharsAtom — UTF-16
                    text.Append(Encoding.Unicode.GetString(doc, body, len & ~1)).Append('\n');
                else if (type == 0xFA8)                 // TextBytesAtom — 8-bit
                    text.Append(Ansi.GetString(doc, body, len)).Append('\n');

                at = body + len;
            }
        }

        Walk(0, doc.Length, 0);
        string t = text.ToString().Replace('\r', '\n').Replace('\v', '\n');
        while (t.Contains("\n\n\n", StringComparison.Ordinal))
            t = t.Replace("\n\n\n", "\n\n", StringComparison.Ordinal);
        t = t.Trim();
        return t.Length == 0 ? null : t;
    }

    // ------------------------------------- \u0005SummaryInformation (MS-OLEPS)

    /// <summary>
    /// Title/Author out of the OLE property set — one of the few
    /// lines that rides along for free in every Office container. The
    /// codepage property is not consulted; strings are read as ANSI 1252.
    /// </summary>
    private static string? Summary(CompoundFile file)
    {
        byte[]? s = file.Read("\u0005SummaryInformation", SummaryCap);
        if (s is null || s.Length < 48) return null;
        try
        {
            // First section: Title (2), Author (4).
            int setOffset = BinaryPrimitives.ReadInt32LittleEndian(s.AsSpan(44));
            if (setOffset <= 0 || setOffset + 8 > s.Length) return null;
            int count = BinaryPrimitives.ReadInt32LittleEndian(s.AsSpan(setOffset + 4));
            string? title = null, author = null;
            for (int i = 0; i < count && i < 64; i++)
            {
                int entry = setOffset + 8 + i * 8;
                if (entry + 8 > s.Length) break;
                int pid = BinaryPrimitives.ReadInt32LittleEndian(s.AsSpan(entry));
                int val = setOffset + BinaryPrimitives.ReadInt32LittleEndian(s.AsSpan(entry + 4));
                if (pid is not (2 or 4) || val + 8 > s.Length) continue;
                int type = BinaryPrimitives.ReadInt32LittleEndian(s.AsSpan(val));
                int len = BinaryPrimitives.ReadInt32LittleEndian(s.AsSpan(val + 4));
                if (type == 30 /*VT_LPSTR*/ && len > 0 && val + 8 + len <= s.Length)
                {
                    string v = Ansi.GetString(s, val + 8, len).TrimEnd('\0').Trim();
                    if (pid == 2) title = v; else author = v;
                }
            }
            var parts = new[] { title, author }.Where(p => !string.IsNullOrEmpty(p)).ToList();
            return parts.Count == 0 ? null : string.Join(" · ", parts);
        }
        catch (ArgumentOutOfRangeException) { return null; }
    }
}
