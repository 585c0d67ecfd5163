namespace DataRecoveryPro.Core.Signatures;

/// <summary>
/// One file type the carver can recognise by its content: the header it begins with, how its
/// end is found, and the checks that tell a real file from a chance match.
/// </summary>
public sealed class FileSignature
{
    /// <summary>The extension a carved file of this type is given, without the dot.</summary>
    public required string Extension { get; init; }

    /// <summary>What the type is called, e.g. "JPEG Image".</summary>
    public string Description { get; init; } = "";

    /// <summary>The description with its article: "a JPEG Image", "an MP4 Video".</summary>
    public string DescriptionWithArticle => (TakesAn(Description) ? "an" : "a") + " " + Description;

    /// <summary>The bytes the type begins with; empty for a type found only by its walker.</summary>
    public byte[] Header { get; init; } = [];

    /// <summary>Positions in <see cref="Header"/> that match any byte.</summary>
    public int[] HeaderWildcards { get; init; } = [];

    /// <summary>How far into the file the header lies.</summary>
    public int HeaderOffset { get; init; }

    /// <summary>How the end of a file of this type is found.</summary>
    public EndStrategy End { get; init; }

    /// <summary>The bytes a file of this type ends with, for <see cref="EndStrategy.Footer"/>.</summary>
    public byte[]? Footer { get; init; }

    /// <summary>Whether the footer's own bytes belong to the file.</summary>
    public bool FooterIsPartOfFile { get; init; } = true;

    /// <summary>The largest a file of this type is taken to be.</summary>
    public long MaxSize { get; init; }

    /// <summary>The smallest a file of this type can be; a shorter find is not one.</summary>
    public long MinSize { get; init; }

    /// <summary>A check on the bytes from the header on, that rejects a chance match.</summary>
    public Func<byte[], bool>? Validate { get; init; }

    /// <summary>A stricter check that the header is a real one, for keeping a find whose body is damaged.</summary>
    public Func<byte[], bool>? GenuineHeader { get; init; }

    /// <summary>The extension the header itself names, where it differs from <see cref="Extension"/>.</summary>
    public Func<byte[], string?>? ExtensionFromHeader { get; init; }

    /// <summary>The length the header declares for the whole file.</summary>
    public Func<byte[], long?>? LengthFromHeader { get; init; }

    /// <summary>Walks the format's own structure to measure a file exactly.</summary>
    public Func<FormatWalkers.Cursor, MeasuredFile?>? Measure { get; init; }

    /// <summary>Whether a find whose structure <see cref="Measure"/> cannot follow is no file at all.</summary>
    public bool RequireStructure { get; init; }

    /// <summary>Whether the type is text, so that its bytes are printable.</summary>
    public bool IsText { get; init; }

    /// <summary>Whether files of this type follow one another, so the next one is looked for where one ends.</summary>
    public bool FollowOn { get; init; }

    /// <summary>Whether the header begins at <paramref name="index"/> of <paramref name="data"/>.</summary>
    public bool MatchesAt(byte[] data, int index)
    {
        if (Header.Length == 0 || index < 0 || index + Header.Length > data.Length)
            return false;
        for (var k = 0; k < Header.Length; k++)
        {
            if (data[index + k] != Header[k] && Array.IndexOf(HeaderWildcards, k) < 0)
                return false;
        }
        return true;
    }

    /// <summary>
    /// Whether "an" goes before the words: by the sound they begin with, so "an MP4", "an HTML
    /// page" and "an Office document", but "a JPEG", "a Unicode text" and "a one-off".
    /// </summary>
    public static bool TakesAn(string words)
    {
        if (string.IsNullOrWhiteSpace(words))
            return false;
        var first = words.TrimStart().Split(' ', '-', '/', '(')[0];
        if (first.Length == 0 || !char.IsLetterOrDigit(first[0]))
            return false;
        if (char.IsDigit(first[0]))
            // "an 8-bit", "an 11", "an 18": the numbers spoken with a vowel first.
            return first[0] == '8' || first.StartsWith("11", StringComparison.Ordinal) || first.StartsWith("18", StringComparison.Ordinal);
        // Letters spelt out one by one ("MP4", "HTML", "SVG") are said by their names.
        var spelt = first.Length > 1 && first.Count(char.IsLetter) > 0
            && first.Where(char.IsLetter).All(char.IsUpper) && !IsSpokenWord(first);
        if (spelt)
            return "AEFHILMNORSX".Contains(char.ToUpperInvariant(first[0]));
        var lower = first.ToLowerInvariant();
        if (lower.StartsWith("uni", StringComparison.Ordinal) || lower.StartsWith("use", StringComparison.Ordinal)
            || lower.StartsWith("usu", StringComparison.Ordinal) || lower.StartsWith("eu", StringComparison.Ordinal)
            || lower.StartsWith("one", StringComparison.Ordinal))
            return false;
        if (lower.StartsWith("hour", StringComparison.Ordinal) || lower.StartsWith("honest", StringComparison.Ordinal))
            return true;
        return "aeiou".Contains(lower[0]);
    }

    /// <summary>Capitalised names said as words rather than letter by letter.</summary>
    private static bool IsSpokenWord(string word) => word.ToUpperInvariant() is "JPEG" or "GIF" or "PNG" or "TIFF" or "RIFF"
        or "WAV" or "ZIP" or "RAR" or "DAV" or "FLAC" or "MIDI" or "OLE" or "ASCII" or "ISO" or "RAM" or "NEF" or "DOS" or "OGG";

    public override string ToString() => Description;
}
