/*
 * Walks a PDF from its header offset and collects each object it can parse, in file order, then
 * gathers trailer dictionaries. Run calls Walk first and FindTrailers second. FindTrailers depends
 * on Walk's stream data ranges, CutAt, OtherDocument and Foreign. Walk finds each "obj" keyword,
 * reads the number and generation backwards from it, parses the value, and finds the object's end
 * through endstream and endobj. It stops at a second %PDF- header, at an object number repeated
 * without an %%EOF in between, or at a stream with no endstream. CutAt and CutSuffix record where
 * usable bytes end and what closes a truncated object.
 */
using DataRecoveryPro.Core.Repair.Archives;

namespace DataRecoveryPro.Core.Repair.Documents;

/// <summary>
/// Finds every <c>N G obj … endobj</c> in a PDF, in file order, and the trailer
/// dictionaries that lie outside stream data.
/// </summary>
internal sealed class PdfObjectScan
{
    public List<PdfObject> Objects { get; } = [];
    public List<PdfDict> Trailers { get; } = [];

    /// <summary>Where the last whole object ends; the source is usable from its header through here.</summary>
    public long CutAt { get; private set; }
    /// <summary>What to put where we stopped, when that is more than nothing.</summary>
    public string CutSuffix { get; private set; } = "";
    /// <summary>
    /// Set when Walk stops at a stream whose data runs to the end of the source.
    /// </summary>
    public OpenStream? Open { get; private set; }
    /// <summary>
    /// True when text that looked like an object start but could not be parsed follows the last
    /// object accepted.
    /// </summary>
    public bool DroppedTail { get; private set; }
    public bool OtherDocument { get; private set; }
    /// <summary>
    /// Set when an object number reappears with no %%EOF after its earlier copy. Walk stops there
    /// rather than mix revisions.
    /// </summary>
    public bool Foreign { get; private set; }
    /// <summary>
    /// Counts accepted objects that had one or more rejected object-like candidates just before
    /// them. Each such gap counts once.
    /// </summary>
    public int Broken { get; private set; }
    public int HighestReferenced { get; private set; }

    /// <summary>
    /// Returns the largest indirect reference number anywhere inside the value, e.g. [1 0 R
    /// &lt;&lt; /K 7 0 R &gt;&gt;] gives 7. Empty arrays, empty dictionaries and non-references
    /// give 0.
    /// </summary>
    public static int HighestRef(PdfValue? value) => value switch
    {
        PdfRef r => r.Number,
        PdfArray { Items.Count: > 0 } a => a.Items.Max(HighestRef),
        PdfDict { Entries.Count: > 0 } d => d.Entries.Values.Max(HighestRef),
        _ => 0,
    };

    public static PdfObjectScan Run(SourceBytes source, long header, CancellationToken cancellation)
    {
        var result = new PdfObjectScan { CutAt = header };
        result.Walk(source, header, cancellation);
        result.FindTrailers(source, cancellation);
        return result;
    }

    /// <summary>Where a stream's data begins after the <c>stream</c> keyword and its end of line.</summary>
    public static long StreamDataStart(PdfLexer lexer, long at)
    {
        long i = at;
        while (lexer.Peek(i) == ' ' && i - at < 16) i++;
        // Only spaces are skipped, at most 16 of them. LF or CRLF, or a lone CR, ends the line.
        // Any other byte returns 'at' itself, so the skipped spaces do not count as data.
        return lexer.Peek(i) switch
        {
            '\n' => i + 1,
            '\r' => lexer.Peek(i + 1) == '\n' ? i + 2 : i + 1,
            _ => at,
        };
    }

    private void Walk(SourceBytes source, long header, CancellationToken cancellation)
    {
        // Scanning starts five bytes past the header offset. 'mid' holds the start of the latest
        // rejected candidate. 'lastEof' is the end of the last object before an %%EOF.
        long scan = header + 5, mid = -1, lastEof = -1;
        var greatest = new Dictionary<int, long>();
        while (scan < source.Length)
        {
            cancellation.ThrowIfCancellationRequested();
            long hit = source.Find(scan, "obj"u8, long.MaxValue);
            if (hit < 0) break;
            // A hit is rejected if it is not followed by whitespace or a delimiter, if no "N G"
            // can be read before it, or if its number starts before the scan point (inside an
            // object already accepted).
            if (!PdfLexer.Ends(source[hit + 3]) || !Header(source, hit, out var number, out var generation, out long begin) || begin < scan)
            { scan = hit + 3; continue; }
            // A new %PDF- between the previous object's end and this one means a different
            // document follows.
            if (Objects.Count > 0 && source.Find(CutAt, "%PDF-"u8, begin) >= 0) { OtherDocument = true; break; }
            if (Objects.Count > 0 && source.Find(CutAt, "%%EOF"u8, begin) >= 0) lastEof = CutAt;
            // Repeated numbers are allowed across an %%EOF. Object 3 at offset 100, then %%EOF,
            // then object 3 again is accepted, because 'last' (100) is not above lastEof. Without
            // the %%EOF, lastEof stays -1 and the scan stops.
            if (greatest.TryGetValue(number, out long last) && last > lastEof) { Foreign = true; break; }
            var lexer = new PdfLexer(source, source.Length) { Position = hit + 3 };
            var value = lexer.ReadValue();
            // A bare keyword other than true/false/null, or no value at all, means this was not
            // really an object.
            if (value is null or PdfKeyword { Value: not ("true" or "false" or "null") })
            { mid = begin; scan = hit + 3; continue; }
            lexer.SkipWhite();
            long keyword = lexer.Position;
            long dataStart = 0, dataEnd = 0;
            long objectEnd;
            bool broken;
            bool stream = lexer.IsKeyword(keyword, "stream");
            if (stream)
            {
                if (value is not PdfDict streamDict) { mid = begin; scan = hit + 3; continue; }
                dataStart = StreamDataStart(lexer, keyword + 6);
                long endStream = -1;
                // /Length is used only if it is non-negative, stays within the source and is
                // followed, after whitespace, by endstream. Otherwise the next endstream is
                // searched for.
                if (streamDict.Integer("Length") is { } n && n >= 0 && dataStart + n <= source.Length)
                {
                    var probe = new PdfLexer(source, source.Length) { Position = dataStart + n };
                    probe.SkipWhite();
                    if (probe.IsKeyword(probe.Position, "endstream")) { dataEnd = dataStart + n; endStream = probe.Position; }
                }
                if (endStream < 0)
                {
                    endStream = source.Find(dataStart, "endstream"u8, long.MaxValue);
                    if (endStream < 0) { Open = new OpenStream(number, generation, begin, streamDict, dataStart); break; }
                    dataEnd = endStream;
                    // One trailing LF and then one CR are trimmed, so a line break of LF, CRLF or
                    // CR before endstream is not counted as data.
                    if (dataEnd > dataStart && source[dataEnd - 1] == '\n') dataEnd--;
                    if (dataEnd > dataStart && source[dataEnd - 1] == '\r') dataEnd--;
                }
                lexer.Position = endStream + 9;
                lexer.SkipWhite();
                // If endstream is not followed by endobj, the object ends right after endstream
                // and is marked broken.
                if (lexer.IsKeyword(lexer.Position, "endobj")) { objectEnd = lexer.Position + 6; broken = false; }
                else { objectEnd = endStream + 9; broken = true; }
            }
            else if (lexer.IsKeyword(keyword, "endobj")) { objectEnd = keyword + 6; broken = false; }
            // An object cut off by the end of the source, or followed straight by the next object's number, has lost its endobj.
            else if (RestIsStartOf(source, keyword, "endobj") || lexer.Peek(keyword) is >= '0' and <= '9')
            { objectEnd = keyword; broken = true; }
            else { mid = begin; scan = hit + 3; continue; }
            // A candidate rejected just before this object counts as one broken spot. Resetting
            // 'mid' confines each count to a single gap.
            if (mid >= 0) Broken++;
            mid = -1;
            HighestReferenced = Math.Max(HighestReferenced, HighestRef(value));
            greatest[number] = begin;
            // The value is kept only when Keep says the object matters on its own. Order is the
            // offset shifted left by 20 bits.
            Objects.Add(new PdfObject { Number = number, Generation = generation, Offset = begin, End = objectEnd, Order = begin << 20, Value = Keep(value, stream) ? value : null, Source = source, IsStream = stream, DataStart = dataStart, DataEnd = dataEnd });
            CutAt = objectEnd;
            CutSuffix = broken ? "\nendobj" : "";
            scan = objectEnd;
        }
        // 'mid' is still set only if no object was accepted after the last rejected candidate.
        DroppedTail = mid >= 0;
    }

    /// <summary>Whether the rest of the object is the beginning of the word it should end with.</summary>
    private static bool RestIsStartOf(SourceBytes source, long at, string word)
    {
        // True when the remaining bytes are a prefix of the word. "endo" at the very end gives
        // true, and so does nothing left at all.
        long rest = source.Length - at;
        if (rest > word.Length) return false;
        for (long i = 0; i < rest; i++)
            if (source[at + i] != word[(int)i]) return false;
        return true;
    }

    private static bool Header(SourceBytes source, long hit, out int number, out int generation, out long start)
    {
        // Works backwards from "obj". For "12 0 obj" at offset 0, hit is 5. The space at 4 is
        // skipped, the generation "0" is read at 3, the space at 2 is skipped, and the number "12"
        // is read at 1..0, so start is 0.
        number = generation = 0; start = -1;
        long i = hit - 1;
        if (i < 0 || !PdfLexer.IsWhite(source[i])) return false;
        while (i >= 0 && PdfLexer.IsWhite(source[i]) && hit - i < 16) i--;
        if (!Digits(source, ref i, 5, out long gen)) return false;
        long genEnd = i;
        while (i >= 0 && PdfLexer.IsWhite(source[i]) && genEnd - i < 16) i--;
        if (i == genEnd) return false;
        if (!Digits(source, ref i, 10, out long num)) return false;
        // The number must begin the source or follow whitespace or a delimiter, so digits glued to
        // other text are rejected.
        if (i >= 0 && !PdfLexer.IsWhite(source[i]) && !PdfLexer.IsDelimiter(source[i])) return false;
        // Object numbers 1 to 8,388,607 and generations up to 65,535 are accepted; anything else
        // fails.
        if (num is < 1 or > 8_388_607 || gen > 65_535) return false;
        number = (int)num; generation = (int)gen; start = i + 1;
        return true;
    }

    private static bool Digits(SourceBytes source, ref long i, int most, out long value)
    {
        value = 0;
        long end = i;
        while (i >= 0 && source[i] is >= (byte)'0' and <= (byte)'9' && end - i < most) i--;
        // Fails when there are no digits, or when more than 'most' digits run together. value is
        // rebuilt left to right from i + 1 through end.
        if (i == end || (i >= 0 && source[i] is >= (byte)'0' and <= (byte)'9')) return false;
        for (long j = i + 1; j <= end; j++) value = value * 10 + (source[j] - (byte)'0');
        return true;
    }

    /// <summary>Whether this object is worth carrying over on its own — not just because something points at it.</summary>
    public static bool Keep(PdfValue value, bool isStream)
    {
        // Only dictionaries qualify. Accepted are the listed types, encryption dictionaries, and
        // untyped non-stream dictionaries with an information key such as Producer or Title.
        if (value is not PdfDict d) return false;
        string? type = d.Name("Type");
        if (type is not null && KeptTypes.Contains(type)) return true;
        if (IsEncryption(d)) return true;
        return !isStream && type is null && InfoKeys.Any(d.Has);
    }

    /// <summary>
    /// Needs a Filter name and V, then either Filter Standard or a SubFilter, and finally O with U,
    /// or Recipients.
    /// </summary>
    public static bool IsEncryption(PdfDict dict) =>
        dict.Name("Filter") is { } filter && dict.Has("V") &&
        (filter == "Standard" || dict.Has("SubFilter")) &&
        ((dict.Has("O") && dict.Has("U")) || dict.Has("Recipients"));

    /// <summary>
    /// Keep's information rule, except that encryption dictionaries are excluded.
    /// </summary>
    public static bool IsInformation(PdfObject o) =>
        !o.IsStream && o.Dict is { } d && o.Dict.Name("Type") is null && !IsEncryption(d) && InfoKeys.Any(d.Has);

    /// <summary>Collects the trailer dictionaries that lie outside stream data.</summary>
    private void FindTrailers(SourceBytes source, CancellationToken cancellation)
    {
        // After an early stop on another document or a repeated number, only bytes before CutAt
        // are searched.
        long end = OtherDocument || Foreign ? CutAt : source.Length;
        var gaps = Objects.Where(o => o.IsStream).Select(o => (o.DataStart, o.DataEnd)).ToList();
        for (long at = source.Find(0, "trailer"u8, end); at >= 0; at = source.Find(at + 7, "trailer"u8, end))
        {
            cancellation.ThrowIfCancellationRequested();
            // Any "trailer" lying inside stream data is stream content and is skipped.
            if (gaps.Any(s => at >= s.DataStart && at < s.DataEnd)) continue;
            var lexer = new PdfLexer(source, source.Length) { Position = at + 7 };
            if (!PdfLexer.Ends(lexer.Peek(at + 7))) continue;
            if (lexer.ReadValue() is PdfDict d) Trailers.Add(d);
            // Collection stops once more than 4096 trailers have been gathered.
            if (Trailers.Count > 4096) break;
        }
    }

    private static readonly HashSet<string> KeptTypes = ["Catalog", "Pages", "Page", "ObjStm", "XRef"];
    private static readonly string[] InfoKeys = ["Producer", "Creator", "CreationDate", "ModDate", "Title", "Author"];

    /// <summary>A stream whose data runs on to the end of the source without an <c>endstream</c>.</summary>
    public sealed record OpenStream(int Number, int Generation, long Offset, PdfDict Dict, long DataStart);
}
