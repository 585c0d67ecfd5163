using DataRecoveryPro.Core.Signatures;

namespace DataRecoveryPro.Core.Organizing;

/// <summary>
/// Says what a file's first bytes are, by the same signatures the carver recognises files by,
/// and whether that agrees with the extension the file is named with.
/// </summary>
public static class ContentIdentifier
{
    /// <summary>Extensions of plain text, which has no signature of its own and is told by its bytes being text.</summary>
    public static IReadOnlySet<string> TextKinds { get; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "txt", "csv", "log", "ini", "json", "xml", "svg", "html", "htm", "md", "vcf", "ics", "eml",
    };

    /// <summary>Extensions that name the same format as another.</summary>
    private static readonly Dictionary<string, string> SameFormat = new(StringComparer.OrdinalIgnoreCase)
    {
        ["jpeg"] = "jpg", ["jpe"] = "jpg", ["jfif"] = "jpg", ["tiff"] = "tif", ["htm"] = "html",
        ["mpeg"] = "mpg", ["aif"] = "aiff", ["db"] = "sqlite", ["sqlite3"] = "sqlite", ["qt"] = "mov",
    };

    /// <summary>Every extension whose content can be recognised.</summary>
    public static IEnumerable<string> KnownExtensions =>
        SignatureCatalog.All.Select(s => s.Extension).Concat(TextKinds).Concat(SameFormat.Keys)
            .Distinct(StringComparer.OrdinalIgnoreCase);

    /// <summary>Whether the content of a file with this extension can be recognised.</summary>
    public static bool Knows(string extension) =>
        TextKinds.Contains(extension) || For(extension).Any();

    /// <summary>Whether files of this extension open with fixed bytes at a fixed place.</summary>
    public static bool HasFixedStart(string extension) => For(extension).Any(s => s.Header.Length > 0);

    /// <summary>What the format of this extension is called, or null when it is not known.</summary>
    public static string? MarkDescription(string extension) =>
        For(extension).Select(s => s.Description).FirstOrDefault(d => d.Length > 0);

    /// <summary>
    /// What <paramref name="start"/> is, preferring a reading that agrees with
    /// <paramref name="extension"/>; text, for a text extension, when the bytes read as text; null
    /// when nothing recognises it.
    /// </summary>
    public static IdentifiedContent? Identify(byte[] start, string extension)
    {
        var matches = SignatureCatalog.All
            .Where(s => s.Header.Length >= 2 && s.MatchesAt(start, s.HeaderOffset))
            .Where(s => s.GenuineHeader is null || Holds(s.GenuineHeader, start))
            .ToList();

        if (matches.Count > 0)
        {
            var own = Canonical(extension);
            var best = matches.FirstOrDefault(s => s.Extension.Equals(own, StringComparison.OrdinalIgnoreCase))
                       ?? matches.OrderByDescending(s => s.Header.Length).First();
            return new IdentifiedContent(best.Extension, best.Description, best);
        }

        if (TextKinds.Contains(extension) && LooksLikeText(start))
            return new IdentifiedContent(extension, "Text", null!);
        return null;
    }

    /// <summary>
    /// Whether what the bytes are agrees with the extension: the same format, or a format that
    /// opens with the same bytes (as an Office document opens as a Zip archive does).
    /// </summary>
    public static bool Agrees(string extension, IdentifiedContent content)
    {
        if (Canonical(extension).Equals(Canonical(content.Extension), StringComparison.OrdinalIgnoreCase))
            return true;
        if (content.Signature is null)
            return TextKinds.Contains(extension);
        if (content.Signature.ExtensionFromHeader is null && For(extension).Any(s =>
                s.Header.Length > 0 && s.HeaderOffset == content.Signature.HeaderOffset
                && s.Header.AsSpan().SequenceEqual(content.Signature.Header)))
            return true;
        // A container that names its own kind, such as a Zip archive holding a Word document,
        // agrees with any extension of the same family of headers.
        return content.Signature.ExtensionFromHeader is not null
               && For(extension).Any(s => s.Header.AsSpan().SequenceEqual(content.Signature.Header));
    }

    /// <summary>The extension the bytes call for: the one their header names, else their format's.</summary>
    public static string? SuggestedExtension(IdentifiedContent content, byte[] start)
    {
        if (content.Signature?.ExtensionFromHeader is { } named)
        {
            try
            {
                if (named(start) is { Length: > 0 } kind)
                    return kind;
            }
            catch (Exception e) when (e is IndexOutOfRangeException or ArgumentException)
            {
                // A header too short to name its kind falls back on the format's own extension.
            }
        }

        return content.Extension;
    }

    private static string Canonical(string extension) =>
        SameFormat.TryGetValue(extension, out var same) ? same : extension.ToLowerInvariant();

    private static IEnumerable<FileSignature> For(string extension)
    {
        var own = Canonical(extension);
        return SignatureCatalog.All.Where(s => s.Extension.Equals(own, StringComparison.OrdinalIgnoreCase));
    }

    private static bool Holds(Func<byte[], bool> check, byte[] start)
    {
        try
        {
            return check(start);
        }
        catch (Exception e) when (e is IndexOutOfRangeException or ArgumentException)
        {
            return false;
        }
    }

    // Text: no zero bytes and no control characters other than white space.
    private static bool LooksLikeText(byte[] start)
    {
        foreach (var b in start)
        {
            if (b is < 0x20 and not (byte)'\t' and not (byte)'\r' and not (byte)'\n' and not 0x0C)
                return false;
        }

        return start.Length > 0;
    }
}
