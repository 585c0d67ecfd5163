using System.IO.Compression;
using System.Text;
using DataRecoveryPro.Core.Repair.Archives;

namespace DataRecoveryPro.Core.Repair.Documents;

/// <summary>A byte-level PDF tokeniser working directly on a <see cref="SourceBytes" /> (nothing copied). It reads
/// values (PDF ISO 32000-1 §7.3): booleans, numbers, names, strings, arrays, dictionaries and keywords. A value
/// never extends past the exclusive <see cref="Limit" />, and a malformed or absurdly nested structure returns null
/// rather than raising.</summary>
internal sealed class PdfLexer
{
    private const int MaxDepth = 64;
    private const int MaxTokens = 1_000_000;
    private const long MaxString = 32L << 20;
    private readonly SourceBytes _bytes;
    private int _tokens;

    /// <summary>A lexer over <paramref name="source" /> positioned at 0 with an exclusive read limit.</summary>
    public PdfLexer(SourceBytes source, long limit)
    {
        _bytes = source;
        // Clamping to the source length means Peek never indexes past the bytes, even when the
        // caller asks for a larger limit.
        Limit = Math.Min(limit, _bytes.Length);
    }

    /// <summary>The current read position, which is advanced as tokens are read.</summary>
    public long Position { get; set; }

    /// <summary>The exclusive read limit: no token extends past it.</summary>
    public long Limit { get; }

    /// <summary>The <see cref="SourceBytes" /> being read.</summary>
    public SourceBytes Source => _bytes;

    /// <summary>Gets whether a byte is PDF whitespace (ISO 32000-1 §7.2.2): space, tab, LF, CR, FF, NUL.</summary>
    public static bool IsWhite(int b) => b is 0 or 9 or 10 or 12 or 13 or 32;

    /// <summary>Gets whether a byte is a PDF delimiter (ISO 32000-1 §7.2.2).</summary>
    public static bool IsDelimiter(int b) => b is 37 or 40 or 41 or 47 or 60 or 62 or 91 or 93 or 123 or 125;

    /// <summary>Gets whether a position holds a token boundary (end, whitespace or delimiter).</summary>
    public static bool Ends(int b) => b < 0 || IsWhite(b) || IsDelimiter(b);

    /// <summary>The byte at <paramref name="at" /> or -1 at the limit.</summary>
    public int Peek(long at) => at >= Limit ? -1 : _bytes[at];

    /// <summary>Skips whitespace and comments. Comments run to an end-of-line.</summary>
    public void SkipWhite()
    {
        while (true)
        {
            int b = Peek(Position);
            if (b < 0) return;
            if (IsWhite(b)) { Position++; continue; }
            if (b == '%')
            {
                while ((b = Peek(Position)) >= 0 && b != '\r' && b != '\n') Position++;
                continue;
            }
            return;
        }
    }

    /// <summary>Gets whether the keyword follows at this position as a whole token.</summary>
    public bool IsKeyword(long at, string word)
    {
        for (int i = 0; i < word.Length; i++) if (Peek(at + i) != word[i]) return false;
        return Ends(Peek(at + word.Length));
    }

    /// <summary>Reads one value at the current position, or null when nothing wellformed is there.</summary>
    public PdfValue? ReadValue()
    {
        // The token budget is per top-level value, so each ReadValue call starts with a fresh
        // count.
        _tokens = 0;
        try { return Value(0); }
        catch (FormatException) { return null; } // too deeply nested or too many tokens inside a value
    }

    /// <summary>Reads a plain integer with an optional sign; returns null and restores on anything else.</summary>
    public long? ReadInteger()
    {
        SkipWhite();
        long start = Position;
        long value = 0;
        int digits = 0;
        int lead = Peek(Position);
        if (lead is '+' or '-') Position++;
        while (true)
        {
            int d = Peek(Position);
            // At most 19 digits are taken. A 20th digit then fails the Ends check below, so longer
            // runs return null.
            if (d < '0' || d > '9' || digits >= 19) break;
            value = value * 10 + (d - '0');
            Position++;
            digits++;
        }
        // On failure the position is restored to before the skipped whitespace's end, so the
        // caller can try another reading.
        if (digits == 0 || !Ends(Peek(Position))) { Position = start; return null; }
        // The sign is taken from the first byte. A lone '+' or '-' has no digits and was already
        // rejected.
        return Peek(start) == '-' ? -value : value;
    }

    private PdfValue? Value(int depth)
    {
        // Exceeding the depth or token budget throws, and ReadValue turns that into null. This
        // bounds recursion on input like thousands of nested '['.
        if (depth > MaxDepth || ++_tokens > MaxTokens) throw new FormatException();
        SkipWhite();
        long start = Position;
        int b = Peek(Position);
        switch (b)
        {
            case '/': return Name();
            case '(': return LiteralString();
            case '[':
            {
                Position++;
                var items = new List<PdfValue>();
                while (true)
                {
                    SkipWhite();
                    int c = Peek(Position);
                    if (c < 0) return null;
                    if (c == ']') { Position++; return new PdfArray(items, start, Position); }
                    var item = Value(depth + 1);
                    // A bare keyword other than true, false or null (for example endobj) inside an
                    // array is treated as damage, and the whole array is rejected.
                    if (item == null || item is PdfKeyword { Value: not ("true" or "false" or "null") }) return null;
                    items.Add(item);
                }
            }
            // This case must come before the single '<' case so that "<<" is read as a dictionary
            // and not as a hex string.
            case '<' when Peek(Position + 1) == '<':
            {
                Position += 2;
                var entries = new Dictionary<string, PdfValue>(StringComparer.Ordinal);
                while (true)
                {
                    SkipWhite();
                    int c = Peek(Position);
                    if (c < 0) return null;
                    if (c == '>' && Peek(Position + 1) == '>') { Position += 2; return new PdfDict(entries, start, Position); }
                    // Dictionary keys must be names. Any other value there rejects the dictionary.
                    if (Value(depth + 1) is not PdfName key) return null;
                    var entry = Value(depth + 1);
                    if (entry == null || entry is PdfKeyword { Value: not ("true" or "false" or "null") }) return null;
                    // For a duplicate key, the later entry overwrites the earlier one.
                    entries[key.Value] = entry;
                }
            }
            case '<':
            {
                Position++;
                while (true)
                {
                    int c = Peek(Position);
                    if (c < 0 || Position - start > MaxString) return null;
                    Position++;
                    // The string's span runs from '<' through '>' inclusive. The hex digits are
                    // not decoded here.
                    if (c == '>') return new PdfString(start, Position);   // hexadecimal string
                    if (!IsWhite(c) && !Uri.IsHexDigit((char)c)) return null;
                }
            }
            case '>' or ')' or ']' or '{' or '}': return null;   // stray delimiter
            case '0' or '1' or '2' or '3' or '4' or '5' or '6' or '7' or '8' or '9' or '+' or '-' or '.':
                return Number();
        }
        if (b < 0) return null;
        while (!Ends(Peek(Position)) && Position - start < 256) Position++;
        if (Position == start) return null;
        return new PdfKeyword(Ascii(start, Position), start, Position);
    }

    private PdfValue? Number()
    {
        long start = Position;
        while (!Ends(Peek(Position)) && Position - start < 64) Position++;
        string text = Ascii(start, Position);
        // Signs count as digits here, so "+5" is still integer-like. The value >= 0 test below
        // keeps negatives out of references.
        bool allDigits = text.All(ch => ch is >= '0' and <= '9' or '+' or '-');
        if (!double.TryParse(text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture,
                out double value)) return null;
        // "N G R" indirect reference: two unsigned integers followed by R.
        if (allDigits && value >= 0 && value < int.MaxValue)
        {
            // If no "G R" follows, Position returns here, just after the first number. For
            // example, "12 0 R" gives PdfRef(12, 0), while "12 0 obj" gives PdfNumber 12 and
            // leaves "0 obj" unread.
            long save = Position;
            SkipWhite();
            long genStart = Position;
            while (Peek(Position) is >= '0' and <= '9' && Position - genStart < 6) Position++;
            if (Position > genStart && Ends(Peek(Position)))
            {
                long end = Position;
                SkipWhite();
                if (Peek(Position) == 'R' && Ends(Peek(Position + 1))
                    && int.TryParse(Ascii(genStart, end), System.Globalization.NumberStyles.None,
                        System.Globalization.CultureInfo.InvariantCulture, out int generation))
                {
                    Position++;
                    return new PdfRef((int)value, generation, start, Position);
                }
            }
            Position = save;
        }
        return new PdfNumber(value, allDigits, start, Position);
    }

    private PdfName Name()
    {
        long start = Position++;
        var sb = new StringBuilder();
        while (!Ends(Peek(Position)) && Position - start < 256)
        {
            int b = Peek(Position++);
            // Math.Max maps -1 (the limit) to 0, which is not a hex digit. This way "#" at the
            // limit is kept literally instead of being cast to 0xFFFF. "#41" becomes 'A'.
            if (b == '#' && Uri.IsHexDigit((char)Math.Max(0, Peek(Position))) && Uri.IsHexDigit((char)Math.Max(0, Peek(Position + 1))))
            {
                sb.Append((char)Convert.ToInt32(Ascii(Position, Position + 2), 16));
                Position += 2;
            }
            else sb.Append((char)b);
        }
        return new PdfName(sb.ToString(), start, Position);
    }

    private PdfString? LiteralString()
    {
        long start = Position++;
        int depth = 1;
        while (depth > 0)
        {
            int b = Peek(Position);
            if (b < 0 || Position - start > MaxString) return null;
            Position++;
            // A backslash consumes the next byte, so an escaped "\)" or "\(" does not change the
            // nesting depth.
            if (b == '\\') { Position++; continue; }
            // Unescaped parentheses nest, so "(a(b)c)" is one string.
            if (b == '(') depth++;
            else if (b == ')') depth--;
        }
        return new PdfString(start, Position);
    }

    /// <summary>
    /// Latin-1 maps each byte to one char, so token text keeps the byte values unchanged.
    /// </summary>
    private string Ascii(long from, long to) => Encoding.Latin1.GetString(_bytes.ReadArray(from, (int)Math.Max(0, to - from)));
}
