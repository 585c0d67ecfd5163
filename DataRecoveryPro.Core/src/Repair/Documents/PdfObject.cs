/*
 * Records for parsed PDF values, each carrying the Start and End positions it spans; PdfDict adds
 * typed lookups that return null when a key is absent or holds another kind of value.
 */
namespace DataRecoveryPro.Core.Repair.Documents;

/// <summary>
/// The PDF object model shared by the lexer, the parser and the writer.
/// </summary>
internal abstract record PdfValue(long Start, long End);

internal sealed record PdfNumber(double Value, bool IsInteger, long Start, long End) : PdfValue(Start, End)
{
    /// <summary>
    /// Null unless IsInteger and the value passes the range test, so 3.0 gives 3, while NaN fails
    /// both comparisons and gives null.
    /// </summary>
    public long? Integer => IsInteger && Value is >= long.MinValue and <= long.MaxValue ? (long)Value : null;
}

internal sealed record PdfName(string Value, long Start, long End) : PdfValue(Start, End);

internal sealed record PdfRef(int Number, int Generation, long Start, long End) : PdfValue(Start, End);

internal sealed record PdfArray(List<PdfValue> Items, long Start, long End) : PdfValue(Start, End);

internal sealed record PdfDict(Dictionary<string, PdfValue> Entries, long Start, long End) : PdfValue(Start, End)
{
    public PdfValue? this[string key] => Entries.GetValueOrDefault(key);
    public string? Name(string key) => this[key] is PdfName n ? n.Value : null;
    /// <summary>
    /// Null for a missing key, a non-number, or a non-integral number alike.
    /// </summary>
    public long? Integer(string key) => this[key] is PdfNumber n ? n.Integer : null;
    public PdfRef? Ref(string key) => this[key] as PdfRef;
    public bool Has(string key) => Entries.ContainsKey(key);
}

/// <summary>
/// Keeps only the span, not any string content.
/// </summary>
internal sealed record PdfString(long Start, long End) : PdfValue(Start, End);

internal sealed record PdfKeyword(string Value, long Start, long End) : PdfValue(Start, End);
