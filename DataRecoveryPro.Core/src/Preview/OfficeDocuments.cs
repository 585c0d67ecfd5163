using System.IO.Compression;
using System.Text;
using System.Xml;

namespace DataRecoveryPro.Core.Preview;

/// <summary>
/// Reads what a modern Office package (ECMA-376) or an OpenDocument file holds for a preview: the
/// document text, the first worksheet as a table, the embedded thumbnail and the core properties.
/// <para>A Word part is flat XML, so ``word/document.xml`` *is* the document text.</para>
/// </summary>
public static class OfficeDocuments
{
    private const int MaxPartBytes = 8 * 1024 * 1024;
    private const int MaxTextChars = 60_000;
    private const int MaxRows = 200;
    private const int MaxColumns = 30;

    public static Content? Read(byte[] data, string extension)
    {
        try
        {
            using var zip = new ZipArchive(new MemoryStream(data, false), ZipArchiveMode.Read);

            // The thumbnail and properties are read before the extension is checked, so an
            // unsupported extension still opens and scans the archive before returning null.
            var thumbnail = Thumbnail(zip);
            var facts = CoreProperties(zip);

            return extension switch
            {
                "docx" or "docm" or "dotx" => new Content(WordText(zip) ?? "", null, thumbnail, facts, zip.Entries.Count),
                "xlsx" or "xlsm" => ExcelContent(zip, thumbnail, facts),
                "pptx" or "pptm" or "ppsx" => new Content(SlidesText(zip), null, thumbnail, facts, zip.Entries.Count),
                "odt" or "ods" or "odp" => new Content(OpenDocumentText(zip) ?? "", null, thumbnail, facts, zip.Entries.Count),
                _ => null,
            };
        }
        catch (Exception e) when (e is InvalidDataException or XmlException or IOException or NotSupportedException or ArgumentException)
        {
            return null;
        }
    }

    // ── What the file knows about itself ───────────────────────────────────────

    /// The embedded preview image, kept only when it is a JPEG or PNG of at most 4 MB.
    private static byte[]? Thumbnail(ZipArchive zip)
    {
        // Office puts the thumbnail under docProps/thumbnail.* with any extension. OpenDocument
        // uses Thumbnails/thumbnail.png.
        var entry = zip.Entries.FirstOrDefault(static e => e.FullName.StartsWith("docProps/thumbnail", StringComparison.OrdinalIgnoreCase))
                    ?? zip.GetEntry("Thumbnails/thumbnail.png");
        // The declared size is checked before the entry is inflated, so an oversized image is
        // never read.
        if (entry is null || entry.Length is <= 0 or > 4 * 1024 * 1024)
            return null;
        using var s = entry.Open();
        using var m = new MemoryStream();
        s.CopyTo(m);
        var data = m.ToArray();
        // The image is kept only when its first two bytes match the JPEG (FF D8) or PNG (89 50)
        // signature.
        return data.Length > 4 && ((data[0] == 0xFF && data[1] == 0xD8) || (data[0] == 0x89 && data[1] == 0x50)) ? data : null;
    }

    /// `docProps/core.xml` is the document's own account of itself — title, author, last editor.
    /// They are what the preview says when the text itself cannot be read.
    private static string? CoreProperties(ZipArchive zip)
    {
        var entry = zip.GetEntry("docProps/core.xml");
        if (entry is null)
            return null;
        string? title = null, creator = null, lastModifier = null;
        var element = "";
        using var xml = Xml(entry);
        while (xml.Read())
        {
            // Text is assigned only while the most recent open element is one of the three names.
            // A closing tag clears the name, so text after a nested element is ignored.
            if (xml.NodeType == XmlNodeType.Element)
                element = xml.LocalName;
            else if (xml.NodeType == XmlNodeType.EndElement)
                element = "";
            else if (xml.NodeType == XmlNodeType.Text)
                switch (element)
                {
                    case "title": title = xml.Value; break;
                    case "creator": creator = xml.Value; break;
                    case "lastModifiedBy": lastModifier = xml.Value; break;
                }
        }
        // The last editor is dropped when it is empty or the same as the creator, so one author is
        // not listed twice.
        var facts = new[] { title, creator, lastModifier is { Length: > 0 } m && m != creator ? m : null }
            .Where(static p => !string.IsNullOrWhiteSpace(p)).ToList();
        // Example: title "Q3", creator "Ann", last editor "Ann" gives "Q3 · Ann". With nothing
        // usable the result is null.
        return facts.Count == 0 ? null : string.Join(" · ", facts);
    }

    private static XmlReader Xml(ZipArchiveEntry entry)
    {
        // Office XML never declares a DTD. Prohibiting one forecloses XXE and entity expansion on
        // a file that arrived from a disk we are trying to save.
        var stream = new LimitedStream(entry.Open(), MaxPartBytes);
        // Whitespace nodes are kept because Word and slide text relies on them inside text
        // elements.
        return XmlReader.Create(stream, new XmlReaderSettings
        {
            DtdProcessing = DtdProcessing.Prohibit,
            XmlResolver = null,
            IgnoreWhitespace = false,
            CloseInput = true,
        });
    }

    // ── Word ───────────────────────────────────────────────────────────────────

    /// Text in document order. Table cells are followed by tabs and paragraphs by newlines so the
    /// structure survives as something pasteable; the document's own breaks and tabs become the
    /// characters they are.
    private static string? WordText(ZipArchive zip)
    {
        var entry = zip.GetEntry("word/document.xml");
        if (entry is null)
            return null;
        var text = new StringBuilder();
        var inText = false;
        using (var xml = Xml(entry))
        {
            // The length is checked before each read, so the builder may overshoot by one node.
            // Tidy trims it to MaxTextChars.
            while (xml.Read() && text.Length < MaxTextChars)
            {
                switch (xml.NodeType)
                {
                    case XmlNodeType.Text or XmlNodeType.Whitespace or XmlNodeType.SignificantWhitespace:
                        if (inText) text.Append(xml.Value);
                        break;
                    case XmlNodeType.Element:
                        switch (xml.LocalName)
                        {
                            // Only a "t" element whose namespace URI contains "wordprocessingml"
                            // starts text. Text inside "t" elements from other namespaces is
                            // skipped.
                            case "t" when xml.NamespaceURI.Contains("wordprocessingml", StringComparison.Ordinal): inText = !xml.IsEmptyElement; break;
                            case "tab": text.Append('\t'); break;
                            case "br" or "cr": text.Append('\n'); break;
                            // A self-closing paragraph produces no EndElement, so its newline is
                            // added here.
                            case "p" when xml.IsEmptyElement: text.Append('\n'); break;
                        }

                        break;
                    case XmlNodeType.EndElement:
                        switch (xml.LocalName)
                        {
                            case "t":
                                inText = false;
                                break;
                            case "p":
                                text.Append('\n');
                                break;
                            // Each table cell ends with a tab. Its paragraphs also add newlines,
                            // so a row reads cell text, newline, tab.
                            case "tc":
                                text.Append('\t');
                                break;
                        }

                        break;
                }
            }
        }

        return Tidy(text);
    }

    // ── Slides ─────────────────────────────────────────────────────────────────

    /// A deck's text in slide order, each group headed by its number.
    private static string SlidesText(ZipArchive zip)
    {
        // Slide10 must follow Slide9: an ordinal sort would shuffle the whole deck.
        var slides = zip.Entries
            .Where(static e => e.FullName.StartsWith("ppt/slides/slide", StringComparison.OrdinalIgnoreCase) && e.FullName.EndsWith(".xml", StringComparison.OrdinalIgnoreCase))
            .Select(static e => (e, n: int.TryParse(e.Name[5..^4], out var n) ? n : int.MaxValue))
            .OrderBy(static s => s.n)
            .ToList();

        var text = new StringBuilder();
        foreach (var (slide, number) in slides)
        {
            // The text limit is checked only between slides, so one slide can run past it. Tidy
            // cuts the excess.
            if (text.Length >= MaxTextChars)
                break;
            text.Append("── Slide ").Append(number == int.MaxValue ? "?" : number.ToString()).Append(" ──\n");
            using var xml = Xml(slide);
            var inText = false;
            while (xml.Read())
                switch (xml.NodeType)
                {
                    case XmlNodeType.Element when xml.LocalName == "t":
                        inText = !xml.IsEmptyElement;
                        break;
                    case XmlNodeType.EndElement when xml.LocalName == "t":
                        inText = false;
                        break;
                    case XmlNodeType.Text or XmlNodeType.Whitespace or XmlNodeType.SignificantWhitespace when inText:
                        text.Append(xml.Value);
                        break;
                    case XmlNodeType.EndElement when xml.LocalName == "p":
                        text.Append('\n');
                        break;
                }
            // This leaves a blank line between slides. Tidy collapses any longer run of newlines.
            text.Append('\n');
        }
        return Tidy(text) ?? "";
    }

    // ── Excel ──────────────────────────────────────────────────────────────────

    /// The first worksheet as a table. Shared strings come first and apart — sheets reference them
    /// by index — and each value is resolved when its ``v`` or ``t`` element ends.
    private static Content? ExcelContent(ZipArchive zip, byte[]? thumbnail, string? facts)
    {
        var shared = new List<string>();
        if (zip.GetEntry("xl/sharedStrings.xml") is { } s)
        {
            using var xml = Xml(s);
            var item = new StringBuilder();
            var inItem = false;
            var inText = false;
            while (xml.Read())
            {
                if (xml.NodeType == XmlNodeType.Element && xml.LocalName == "si")
                {
                    inItem = !xml.IsEmptyElement;
                    item.Clear();
                    // An empty <si/> still takes a slot, because sheets address shared strings by
                    // position and every later index would shift without it.
                    if (!inItem) shared.Add("");
                }
                else if (xml.NodeType == XmlNodeType.Element && xml.LocalName == "t")
                    inText = inItem && !xml.IsEmptyElement;
                else if (xml.NodeType == XmlNodeType.EndElement && xml.LocalName == "t")
                    inText = false;
                else if (xml.NodeType is XmlNodeType.Text or XmlNodeType.Whitespace or XmlNodeType.SignificantWhitespace && inText)
                    item.Append(xml.Value);
                else if (xml.NodeType == XmlNodeType.EndElement && xml.LocalName == "si")
                {
                    shared.Add(item.ToString());
                    inItem = false;
                }

                // This caps the shared-string table at about 200,000 entries, whatever the part
                // size allows.
                if (shared.Count > 200_000) break;
            }
        }

        // Sheet names are the only honest labels a tabbed Excel file has; sheet1.xml is a *position*,
        // not which sheet it is.
        var sheetNames = new List<string>();
        if (zip.GetEntry("xl/workbook.xml") is { } wb)
        {
            using var xml = Xml(wb);
            while (xml.Read())
                if (xml.NodeType == XmlNodeType.Element && xml.LocalName == "sheet"
                    && xml.GetAttribute("name") is { } name)
                    sheetNames.Add(name);
        }

        // Without sheet1.xml, the first sheet by number: ordering by literal name alone would pin
        // `sheet10.xml` above `sheet2.xml`.
        var firstSheet = zip.GetEntry("xl/worksheets/sheet1.xml")
                         ?? zip.Entries
                             .Where(static e => e.FullName.StartsWith("xl/worksheets/sheet", StringComparison.OrdinalIgnoreCase))
                             .OrderBy(static e => e.FullName.Length).ThenBy(static e => e.FullName)
                             .FirstOrDefault();
        if (firstSheet is null)
            return null;

        var rows = new List<List<string>>();
        using (var xml = Xml(firstSheet))
        {
            List<string>? row = null;
            string? cell = null, type = null;
            var element = "";
            var value = new StringBuilder();
            // The check is "<=", so one row past MaxRows can be collected. Take(MaxRows) below
            // discards it.
            while (xml.Read() && rows.Count <= MaxRows)
            {
                if (xml.NodeType == XmlNodeType.Element)
                    switch (xml.LocalName)
                    {
                        case "row":
                            rows.Add(row = [])                  ;
                            break;
                        case "c":
                            cell = xml.GetAttribute("r");
                            type = xml.GetAttribute("t");
                            break;
                        case "v" or "t":
                            // A "v" or "t" outside any row is ignored, and so is an empty one. The
                            // ignored element keeps "element" at "", so no stray text is gathered.
                            if (row is not null && !xml.IsEmptyElement) { element = xml.LocalName; value.Clear(); }
                            break;
                    }
                else if (xml.NodeType is XmlNodeType.Text or XmlNodeType.Whitespace or XmlNodeType.SignificantWhitespace && element.Length > 0)
                    value.Append(xml.Value);
                else if (xml.NodeType == XmlNodeType.EndElement && xml.LocalName == element && row is not null)
                {
                    var raw = value.ToString();
                    if (element == "v")
                        Place(row, cell, type == "s" && int.TryParse(raw, out var k) && k >= 0 && k < shared.Count ? shared[k] : raw);
                    else if (type == "inlineStr")
                        Place(row, cell, raw);
                    element = "";
                }
            }
        }

        // The row whose last filled cell lies furthest right decides the grid, capped at MaxColumns.
        var width = Math.Min(MaxColumns, rows.Count == 0 ? 0 : rows.Max(static r => LastColumn(r) + 1));
        var table = rows
            .Take(MaxRows)
            .Select(r => (IReadOnlyList<string>)Enumerable.Range(0, width).Select(c => c < r.Count ? r[c] : "").ToList())
            .ToList();
        // Trailing rows that are entirely empty are removed. Empty rows in the middle stay.
        while (table.Count > 0 && table[^1].All(string.IsNullOrEmpty))
            table.RemoveAt(table.Count - 1);

        var sheets = sheetNames.Count switch
        {
            0 => "",
            1 => "Sheet: " + sheetNames[0],
            _ => $"{sheetNames.Count} sheets: {string.Join(", ", sheetNames.Take(8))}{(sheetNames.Count > 8 ? ", …" : "")}",
        };
        // The plain-text form holds at most 60 rows, while the table keeps up to MaxRows.
        var text = string.Join('\n', table.Take(60).Select(static r => string.Join('\t', r)));
        var chips = string.Join(" · ", new[] { facts, sheets }.Where(static f => !string.IsNullOrEmpty(f)));
        return new Content(text, table, thumbnail, chips.Length == 0 ? null : chips, zip.Entries.Count);
    }

    /// ``A1`` → 0, ``B3`` → 1, ``AA1`` → 26, or null when the reference has no leading letters.
    internal static int? ColumnIndex(string? reference)
    {
        if (string.IsNullOrEmpty(reference))
            return null;
        var column = 0;
        var i = 0;
        for (; i < reference.Length && char.IsAsciiLetter(reference[i]); i++)
            column = (int)Math.Min(column * 26L + (char.ToUpperInvariant(reference[i]) - 'A' + 1), int.MaxValue);
        // A reference that starts with a digit, such as "1A", has no column and falls back to
        // appending.
        return i == 0 ? null : column - 1;
    }

    /// Place `value` at `reference`'s column (or after the last cell when there is none), padding
    /// the gap; columns from MaxColumns on are dropped.
    internal static void Place(List<string> row, string? reference, string value)
    {
        // A cell without an "r" attribute goes right after the last cell, as omitted references
        // imply.
        var column = ColumnIndex(reference) ?? row.Count;
        if (column >= MaxColumns)
            return;
        // Skipped columns are padded with "", so a cell at C1 in an empty row gives ["", "",
        // value].
        while (row.Count <= column)
            row.Add("");
        row[column] = value;
    }

    /// Index of the last non-empty cell, or -1 when the row is empty.
    internal static int LastColumn(List<string> row)
    {
        for (var i = row.Count - 1; i >= 0; i--)
            if (row[i].Length > 0)
                return i;
        return -1;
    }

    // ── OpenDocument ───────────────────────────────────────────────────────────

    private static string? OpenDocumentText(ZipArchive zip)
    {
        var entry = zip.GetEntry("content.xml");
        if (entry is null)
            return null;
        var text = new StringBuilder();
        using (var xml = Xml(entry))
            while (xml.Read() && text.Length < MaxTextChars)
                switch (xml.NodeType)
                {
                    // Plain Whitespace nodes are not appended here, unlike the Word and slide
                    // readers.
                    case XmlNodeType.Text or XmlNodeType.SignificantWhitespace:
                        text.Append(xml.Value);
                        break;
                    case XmlNodeType.Element:
                        switch (xml.LocalName)
                        {
                            case "tab": text.Append('\t'); break;
                            case "line-break": text.Append('\n'); break;
                            // All "s" elements are shown as a single space, whatever count they
                            // carry.
                            case "s": text.Append(' '); break; // repeated-space element, shown as one space
                        }

                        break;
                    case XmlNodeType.EndElement:
                        switch (xml.LocalName)
                        {
                            case "p" or "h": text.Append('\n'); break;
                            case "table-cell": text.Append('\t'); break;
                        }

                        break;
                }

        return Tidy(text);
    }

    // ── Shared ─────────────────────────────────────────────────────────────────

    private static string? Tidy(StringBuilder text)
    {
        var s = text.ToString();
        if (s.Length > MaxTextChars)
            s = s[..MaxTextChars] + "\n…";
        // A single Replace turns "\n\n\n\n" into "\n\n\n", so the loop repeats until no run of
        // three newlines remains.
        while (s.Contains("\n\n\n", StringComparison.Ordinal))
            s = s.Replace("\n\n\n", "\n\n", StringComparison.Ordinal);
        s = s.Trim();
        // Empty or whitespace-only text becomes null, and callers substitute "".
        return s.Length == 0 ? null : s;
    }

    public sealed record Content(string Text, IReadOnlyList<IReadOnlyList<string>>? Table, byte[]? Thumbnail, string? Facts, int Parts);

    /// An upper bound on a governed part: a decompression bomb (a tiny archive whose part inflates
    /// to gigabytes) would otherwise pin a worker and exhaust memory. Wrapping the entry stream in
    /// the *parser* — rather than copying it first — bounds reading without forfeiting streaming.
    private sealed class LimitedStream(Stream inner, long limit) : Stream
    {
        private long _read;
        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => _read; set => throw new NotSupportedException(); }
        public override void Flush() { }
        /// <summary>
        /// A single call never returns more than the remaining budget, so _read never exceeds
        /// limit.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count)
        {
            // Reporting end-of-stream rather than throwing is what turns an oversized part into
            // truncated XML.
            if (_read >= limit)
                return 0;
            // The request is shrunk to what remains of the budget, so a part never yields more
            // than MaxPartBytes. Once the limit is hit, Read returns 0 and the parser sees the XML
            // end early; the XmlException this raises makes Read return null.
            var read = inner.Read(buffer, offset, (int)Math.Min(count, limit - _read));
            _read += read;
            return read;
        }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        protected override void Dispose(bool disposing)
        {
            // The reader is created with CloseInput, so disposing the XmlReader disposes this
            // wrapper and, through it, the zip entry stream.
            if (disposing) inner.Dispose();
            base.Dispose(disposing);
        }
    }
}
