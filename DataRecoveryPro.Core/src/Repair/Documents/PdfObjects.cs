/*
 * Checks whether a PDF's cross-reference structure is whole and decodes the stream data that check
 * needs, and it also holds the record types for located objects and xref rows. IsWhole finds the
 * last startxref and walks the sections it reaches. Each section, whether a classic table or an
 * xref stream, goes through ReadSection. An xref stream is decoded by Decode, which handles
 * unfiltered or Flate data plus PNG predictors, and its rows are split by XrefStreamEntries. Every
 * section adds to one shared entries map in which the first row seen for a number is kept. Once
 * the walk ends, in-use offsets, object-stream owners, the catalog and its Pages are all checked
 * against that map.
 */
using System.Runtime.CompilerServices;
using DataRecoveryPro.Core.Repair.Archives;

namespace DataRecoveryPro.Core.Repair.Documents;

/// <summary>
/// One top-level object located in a PDF file.
/// </summary>
internal sealed class PdfObject
{
    public int Number { get; init; }
    public int Generation { get; init; }
    public long Offset { get; init; } = -1;
    public long End { get; init; }
    public int Index { get; init; }
    public long Order { get; init; }

    public PdfValue Value { get; init; }          // a PdfDict or any other single value
    public SourceBytes Source { get; init; }
    public bool IsStream { get; init; }
    public long DataStart { get; init; }          // stream payload bounds
    public long DataEnd { get; init; }

    public bool Opaque { get; init; }

    public int Owner { get; init; } = -1;
    /// <summary>
    /// Null when Value is not a PdfDict, because the `as` cast yields null; Type then becomes null
    /// through the null-conditional call.
    /// </summary>
    public PdfDict Dict => Value as PdfDict;
    public string Type => Dict?.Name("Type");
}

/// <summary>
/// One cross-reference row.
/// </summary>
internal readonly record struct PdfXrefEntry(int Type, long Field2, int Field3);

// ----------------------------------------------------------------------------
// Stream decoding
// ----------------------------------------------------------------------------

internal static class PdfStreams
{
    /// <summary>
    /// 64 MiB (67,108,864 bytes). It caps unfiltered copies and the limit arguments given to
    /// Inflater.Run, and it keeps the later int casts in range.
    /// </summary>
    public const int MaxDecoded = 64 * 1024 * 1024;

    // Unfiltered and Flate streams are decoded; any other filter answers null.
    public static byte[] Decode(SourceBytes source, long start, long end, PdfDict dict, CancellationToken cancellation)
    {
        // A /Length that overshoots is clamped to EOF.
        end = Math.Min(end, source.Length);
        // After clamping, a start at or past EOF makes end smaller than start, so the stream is
        // given up rather than read backwards.
        if (end < start) { return null; }
        // Only a single name or a one-name array selects a filter. A missing filter or an empty
        // array means unfiltered. Anything else, such as a chain of filters or a non-name value,
        // becomes "?" and falls into the unsupported branch.
        string filterName = dict["Filter"] switch
        {
            PdfName name => name.Value,
            PdfArray { Items.Count: 0 } => null,
            PdfArray { Items: [PdfName single] } => single.Value,
            null => null,
            _ => "?",
        };

        byte[] raw;
        if (filterName is null)
        {
            // This bound is what makes the (int) length cast below safe.
            if (end - start > MaxDecoded) { return null; }
            raw = source.ReadArray(start, (int)(end - start));
        }
        else if (filterName is "FlateDecode" or "Fl")
        {
            // Inflate gives null only when nothing at all came out. Partial output from a damaged
            // or cut-off stream is kept and used.
            if (Inflate(source, start, end, cancellation, out _) is not { } inflated) { return null; }
            raw = inflated;
        }
        else
        {
            return null;
        }

        // Parameters are taken from a dictionary or from a one-element array holding one. Any
        // other shape gives null, so the predictor falls back to 1.
        PdfDict parms = dict["DecodeParms"] switch
        {
            PdfDict d => d,
            PdfArray { Items.Count: 1 } array => array.Items[0] as PdfDict,
            _ => null,
        };
        long predictor = parms?.Integer("Predictor") ?? 1;
        if (predictor <= 1) { return raw; }

        // Only the PNG predictors (10 and up) are supported, with sane geometry.
        if (predictor < 10) { return null; }
        long columns = parms.Integer("Columns") ?? 1;
        long colors = parms.Integer("Colors") ?? 1;
        long bits = parms.Integer("BitsPerComponent") ?? 8;
        if (columns is < 1 or > 1_048_576 || colors is < 1 or > 32 || bits is not (1 or 2 or 4 or 8 or 16))
        {
            return null;
        }
        // rowLength is the bytes per row rounded up, and bpp is the bytes per pixel with a minimum
        // of 1. With Columns 5, Colors 1 and 8 bits, rowLength = (40+7)/8 = 5 and bpp = 1. At the
        // upper bounds, 1,048,576·32·16 bits is 67,108,864 bytes, so the cast still fits.
        return Unpredict(raw, (int)((columns * colors * bits + 7) / 8), (int)Math.Max(1, colors * bits / 8));
    }

    public static byte[] Inflate(SourceBytes source, long start, long end,
        CancellationToken cancellation, out Inflater.Result result)
    {
        // result stays null on the failing path. Callers get the run details only when bytes are
        // returned.
        result = null;
        // A stream without a zlib header is inflated as bare deflate.
        long compressedStart = HasZlibHeader(source, start) ? start + 2 : start;
        using var output = new MemoryStream();
        var run = Inflater.Run(source, compressedStart, end, MaxDecoded,
            output, MaxDecoded, cancellation);
        // A null answer needs all of these together: the run ended as corrupt, its last step
        // produced nothing, and the buffer is empty.
        if (run.Ending == Inflater.Ending.Corrupt && run.Last.Output == 0 && output.Length == 0)
        {
            return null;
        }
        result = run;
        return output.ToArray();
    }

    public static bool HasZlibHeader(SourceBytes source, long at)
    {
        // Negative values from the indexer are rejected first. The header then needs compression
        // method 8, a window code of 7 or less, a 16-bit value divisible by 31, and the
        // preset-dictionary bit clear. For example, 0x78 0x9C gives 0x789C = 30876 = 31·996, which
        // passes.
        int cmf = source[at], flg = source[at + 1];
        return cmf >= 0 && flg >= 0 && (cmf & 0x0f) == 8 && (cmf >> 4) <= 7
            && ((cmf << 8) | flg) % 31 == 0 && (flg & 0x20) == 0;
    }

    public static uint Adler32(ReadOnlySpan<byte> data)
    {
        uint a = 1, b = 0;
        // 65521 is the largest prime below 65536. a sums the bytes plus 1 and b sums the running a
        // values. Empty input gives 1.
        foreach (var x in data) { a = (a + x) % 65521; b = (b + a) % 65521; }
        return (b << 16) | a;
    }

    private static byte[] Unpredict(byte[] data, int rowLength, int bpp)
    {
        // Each row on disk is one filter-type byte followed by rowLength bytes, and a trailing
        // partial row is dropped. With 12 bytes and rowLength 5, rows = 12/6 = 2.
        int rows = data.Length / (rowLength + 1);
        var output = new byte[rows * rowLength];
        // Starts as all zeros, so the first row sees up and upLeft as 0.
        var previous = new byte[rowLength];
        for (int row = 0; row < rows; row++)
        {
            int filter = data[row * (rowLength + 1)];
            var current = output.AsSpan(row * rowLength, rowLength);
            data.AsSpan(row * (rowLength + 1) + 1, rowLength).CopyTo(current);
            for (int x = 0; x < rowLength; x++)
            {
                // current[x - bpp] has already been decoded in place, because bytes are restored
                // left to right.
                int left = x >= bpp ? current[x - bpp] : 0;
                int up = previous[x];
                int upLeft = x >= bpp ? previous[x - bpp] : 0;
                // Filter 0 and unknown filter types leave the bytes as stored. The byte cast wraps
                // sums modulo 256, and the average in filter 3 rounds down.
                current[x] = (byte)(filter switch
                {
                    1 => current[x] + left,
                    2 => current[x] + up,
                    3 => current[x] + (left + up) / 2,
                    4 => current[x] + Paeth(left, up, upLeft),
                    _ => current[x],
                });
            }
            // The decoded row becomes the "up" row for the next row.
            current.CopyTo(previous);
        }
        return output;
    }

    private static int Paeth(int a, int b, int c)
    {
        int g = a + b - c, ga = Math.Abs(g - a), gb = Math.Abs(g - b), gc = Math.Abs(g - c);
        // Picks the neighbour closest to a + b − c, preferring a, then b, then c on ties. For
        // a=10, b=20, c=15, g is 15 and the distances are 5, 5 and 0, so c is chosen.
        return ga <= gb && ga <= gc ? a : gb <= gc ? b : c;
    }

    // ------------------------------------------------------------------
    // Cross-reference stream records.
    // ------------------------------------------------------------------

    /// <summary>
    /// The xref stream's records as (object number, entry) pairs. /Index is an
    /// optional list of (first, count) ranges defaulting to one range over
    /// [0, /Size). Every field is bounded before use.
    /// </summary>
    public static IEnumerable<(int Number, PdfXrefEntry Entry)> XrefStreamEntries(PdfDict dict, byte[] data)
    {
        if (dict["W"] is not PdfArray { Items.Count: 3 } widthsArray)
        {
            yield break;
        }
        // A non-number or non-integer width becomes −1 and is rejected just below.
        var widths = widthsArray.Items.Select(i => (i as PdfNumber)?.Integer ?? -1).ToArray();
        // At most eight bytes per field.
        if (widths.Any(x => x is < 0 or > 8))
        {
            yield break;
        }
        int entry = (int)widths.Sum();
        // Three zero widths would give rows of no size, so reading is refused.
        if (entry == 0)
        {
            yield break;
        }
        var ranges = new List<(long First, long Count)>();
        if (dict["Index"] is PdfArray index)
        {
            // Pairs are taken two at a time, and a trailing odd item is ignored. A pair with a
            // non-number or a negative value is skipped, while the other pairs are still used.
            for (int i = 0; i + 1 < index.Items.Count; i += 2)
            {
                if (index.Items[i] is PdfNumber first && index.Items[i + 1] is PdfNumber count
                    && first.Integer is >= 0 && count.Integer is >= 0)
                {
                    ranges.Add((first.Integer.Value, count.Integer.Value));
                }
            }
        }
        else if (dict.Integer("Size") is >= 0 and var size)
        {
            ranges.Add((0, size));
        }
        int at = 0;
        foreach (var (first, count) in ranges)
        {
            for (long k = 0; k < count; k++)
            {
                // Reading stops at the first row that would run past the data, or at the first
                // object number beyond int range.
                if (at + entry > data.Length || first + k > int.MaxValue)
                {
                    yield break;
                }
                // A zero-width type field defaults to type 1, an in-use row. With W [1 2 1], the
                // bytes 01 00 0F 00 give type 1, field2 15 and field3 0.
                long type = widths[0] == 0 ? 1 : Field(data, at, (int)widths[0]);
                long field2 = Field(data, at + (int)widths[0], (int)widths[1]);
                long field3 = Field(data, at + (int)(widths[0] + widths[1]), (int)widths[2]);
                at += entry;
                // Rows with an unknown type or an out-of-range third field still use up their
                // bytes, so the rows after them stay aligned, but they are not yielded.
                if (type is >= 0 and <= 2 && field3 is >= 0 and <= int.MaxValue)
                {
                    yield return ((int)(first + k), new((int)type, field2, (int)field3));
                }
            }
        }
    }

    private static long Field(byte[] data, int at, int width)
    {
        long value = 0;
        // Bytes are read big-endian and unsigned. A width of 0 gives 0.
        for (int i = 0; i < width; i++) { value = (value << 8) | data[at + i]; }
        return value;
    }
}

// ----------------------------------------------------------------------------
// Structure checks
// ----------------------------------------------------------------------------

internal static class PdfXrefCheck
{
    // Follows startxref through the classic sections and xref streams and
    // verifies that every live entry points at its object.
    public static bool IsWhole(SourceBytes source, CancellationToken cancellation)
    {
        // Only the last 1 MiB is searched for startxref. The integer after the nine-byte keyword
        // must be an offset inside the file.
        long tail = Math.Max(0, source.Length - 1024 * 1024);
        long pos = source.FindLast(tail, source.Length, "startxref"u8);
        if (pos < 0) { return false; }
        if (new PdfLexer(source, source.Length) { Position = pos + 9 }.ReadInteger() is not { } startxrefValue
            || startxrefValue < 0 || startxrefValue >= source.Length)
        {
            return false;
        }
        long offset = startxrefValue;

        var entries = new Dictionary<int, PdfXrefEntry>();
        PdfDict trailer = null;
        var visited = new HashSet<long>();
        var queue = new Queue<long>(new[] { offset });
        while (queue.Count > 0)
        {
            cancellation.ThrowIfCancellationRequested();
            long current = queue.Dequeue();
            // Reaching a section offset a second time fails the whole check instead of skipping
            // it. The visited count covers /XRefStm offsets too, so at most 256 distinct offsets
            // are allowed.
            if (!visited.Add(current) || visited.Count > 256) { return false; }
            if (ReadSection(source, current, entries, overFree: false, cancellation) is not { } section)
            {
                return false;
            }
            // The first section read is the one startxref names, and its dictionary is the one
            // searched for /Root.
            trailer ??= section;

            // A classic section may point at an xref stream through /XRefStm.
            if (section.Integer("XRefStm") is >= 0 and long stm && stm < source.Length && visited.Add(stm))
            {
                if (ReadSection(source, stm, entries, overFree: true, cancellation) is null)
                {
                    return false;
                }
            }
            if (section.Integer("Prev") is >= 0 and long prev && prev < source.Length)
            {
                queue.Enqueue(prev);
            }
        }
        if (trailer?.Ref("Root") is not { } root)
        {
            return false;
        }
        // Every in-use entry must point at the start of its object.
        foreach (var (number, entry) in entries.Where(e => e.Value.Type == 1).OrderBy(e => e.Value.Field2))
        {
            cancellation.ThrowIfCancellationRequested();
            if (!StartsObject(source, entry.Field2, number, entry.Field3))
            {
                return false;
            }
        }
        // Every compressed entry must name an in-use object stream.
        foreach (var entry in entries.Values.Where(e => e.Type == 2))
        {
            // Field2 of a compressed row is the object-stream number, clamped into int range. That
            // number must have an in-use row of its own.
            if (!entries.TryGetValue((int)Math.Min(int.MaxValue, entry.Field2), out var owner) || owner.Type != 1)
            {
                return false;
            }
        }
        if (!entries.TryGetValue(root.Number, out var root_entry) || root_entry.Type == 0)
        {
            return false;
        }
        if (root_entry.Type == 2)
        {
            // A catalog stored inside an object stream is not parsed. Its row passing the earlier
            // checks is taken as enough.
            return true; // compressed member; trust the completed xref
        }
        if (ReadObjectAt(source, root_entry.Field2) is not PdfDict catalog || catalog.Ref("Pages") is not { } pages)
        {
            return false;
        }
        // Pages only has to have a row that is not free. Its object is not read.
        return entries.TryGetValue(pages.Number, out var pages_entry) && pages_entry.Type != 0;
    }

    public static bool StartsObject(SourceBytes source, long at, int number, int generation)
    {
        // The lexer is limited to 256 bytes past the offset, so a bad offset cannot make it scan
        // far.
        var lexer = new PdfLexer(source, Math.Min(source.Length, at + 256)) { Position = at };
        if (lexer.ReadInteger() != number || lexer.ReadInteger() != generation)
        {
            return false;
        }
        lexer.SkipWhite();
        return lexer.IsKeyword(lexer.Position, "obj");
    }

    public static PdfValue ReadObjectAt(SourceBytes source, long at)
    {
        var lexer = new PdfLexer(source, source.Length) { Position = at };
        // The object number and generation are read but not compared. Any "N G obj" header at the
        // offset is accepted.
        if (lexer.ReadInteger() is null || lexer.ReadInteger() is null)
        {
            return null;
        }
        lexer.SkipWhite();
        if (!lexer.IsKeyword(lexer.Position, "obj")) { return null; }
        lexer.Position += 3;
        return lexer.ReadValue();
    }

    // Reads either a classic xref section with its trailer or an xref stream
    // object, adding its rows to entries, and answers the trailer dictionary.
    private static PdfDict ReadSection(SourceBytes source, long at,
        Dictionary<int, PdfXrefEntry> entries, bool overFree, CancellationToken cancellation)
    {
        var lexer = new PdfLexer(source, source.Length) { Position = at };
        lexer.SkipWhite();
        if (lexer.IsKeyword(lexer.Position, "xref"))
        {
            lexer.Position += 4;
            while (true)
            {
                cancellation.ThrowIfCancellationRequested();
                lexer.SkipWhite();
                if (lexer.IsKeyword(lexer.Position, "trailer"))
                {
                    lexer.Position += 7;
                    return lexer.ReadValue() as PdfDict;
                }
                // A classic section is a series of "first count" subsections, each followed by
                // count rows of "offset generation f|n". The series ends at the trailer keyword.
                // Ranges reaching past 10,000,000 object numbers fail.
                if (lexer.ReadInteger() is not { } first || lexer.ReadInteger() is not { } count
                    || first < 0 || count < 0 || first + count > 10_000_000)
                {
                    return null;
                }
                for (long k = 0; k < count; k++)
                {
                    if (lexer.ReadInteger() is not { } field2 || lexer.ReadInteger() is not { } field3)
                    {
                        return null;
                    }
                    lexer.SkipWhite();
                    int marker = lexer.Peek(lexer.Position);
                    // The marker byte must be f or n, and the byte after it must satisfy
                    // PdfLexer.Ends, so a longer word is not taken as a marker.
                    if (marker is not ('f' or 'n') || !PdfLexer.Ends(lexer.Peek(lexer.Position + 1)))
                    {
                        return null;
                    }
                    lexer.Position++;
                    if (field3 is < 0 or > 65535)
                    {
                        return null;
                    }
                    // TryAdd keeps rows from sections read earlier, and the walk reaches newer
                    // sections first. Classic rows never replace an existing entry, whatever
                    // overFree is.
                    entries.TryAdd((int)(first + k),
                        marker == 'n' ? new(1, field2, (int)field3) : new(0, field2, (int)field3));
                }
            }
        }
        if (lexer.ReadInteger() is null || lexer.ReadInteger() is null)
        {
            return null;
        }
        lexer.SkipWhite();
        if (!lexer.IsKeyword(lexer.Position, "obj")) { return null; }
        lexer.Position += 3;
        // An xref stream object must be a dictionary whose /Type is XRef and whose /Length is an
        // integer.
        if (lexer.ReadValue() is not PdfDict dict || dict.Name("Type") != "XRef" || dict.Integer("Length") is not { } length)
        {
            return null;
        }
        lexer.SkipWhite();
        if (!lexer.IsKeyword(lexer.Position, "stream"))
        {
            return null;
        }
        // The payload start is worked out by PdfObjectScan.StreamDataStart from just past the
        // six-byte stream keyword. The declared length must then fit inside the file.
        long dataStart = PdfObjectScan.StreamDataStart(lexer, lexer.Position + 6);
        if (length < 0 || dataStart + length > source.Length)
        {
            return null;
        }
        var data = PdfStreams.Decode(source, dataStart, dataStart + length, dict, cancellation);
        if (data is null)
        {
            return null;
        }
        foreach (var (number, entry) in PdfStreams.XrefStreamEntries(dict, data))
        {
            // First entry wins, except that a stream reached through /XRefStm
            // may replace a free entry with a live one.
            if (!entries.TryAdd(number, entry) && overFree && entries[number].Type == 0 && entry.Type != 0)
            {
                entries[number] = entry;
            }
        }
        return dict;
    }
}
