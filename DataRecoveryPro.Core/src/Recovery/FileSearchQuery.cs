namespace DataRecoveryPro.Core.Recovery;

/// <summary>A find query, understood the way a person would type it.</summary>
/// <remarks>
///   Plain words must all appear in the file name (so <c>photo elephant</c> finds <c>elephant_photo_2.jpg</c>).
///   <c>*</c> <c>?</c> wildcards match a whole name the usual way. <c>.docx</c>, <c>*.jpg</c> or <c>ext:mp4,mov</c>
///   limit the search to certain extensions. Everything is case-blind: people rarely type the case they find later.
/// </remarks>
public sealed class FileSearchQuery
{
    /// <summary>The query that matches every file — what searching by kind alone asks for.</summary>
    public static readonly FileSearchQuery Empty = new([], [], [], []);

    private readonly string[] _words;
    private readonly string[] _extensions;
    private readonly string[] _wildcards;
    private readonly string[] _paths;

    private FileSearchQuery(string[] words, string[] extensions, string[] wildcards, string[] paths)
    {
        _words = words;
        _extensions = extensions;
        _wildcards = wildcards;
        _paths = paths;
    }

    /// <summary>True when nothing was typed — every file matches then.</summary>
    public bool IsEmpty => _words.Length + _extensions.Length + _wildcards.Length + _paths.Length == 0;

    /// <summary>The extensions the query names, for the header to mention ("results narrowed to jpg and png").</summary>
    public IReadOnlyList<string> Extensions => _extensions;

    /// <summary>Reads what the person typed.</summary>
    public static FileSearchQuery Parse(string text)
    {
        // Null, empty or all-blank input gives the shared Empty query, so IsEmpty holds and every
        // file matches.
        if (string.IsNullOrWhiteSpace(text))
            return Empty;

        var words = new List<string>();
        var extensions = new List<string>();
        var wildcards = new List<string>();
        var paths = new List<string>();

        void AddExtension(string extension)
        {
            // A bare "ext:" or "." gives nothing, and a piece carrying a wildcard or a slash is no
            // extension at all, so both are dropped here.
            if (extension.Length == 0 || extension.IndexOfAny(['*', '?', '\\', '/']) >= 0) return;
            extension = extension.ToLowerInvariant();
            // Lowered and kept once, so "ext:JPG,jpg" gives the header one "jpg".
            if (!extensions.Contains(extension)) extensions.Add(extension);
        }

        foreach (var term in Terms(text))
        {
            // ext:jpg,png — the way people who search for files at all are used to asking.
            if (term.StartsWith("ext:", StringComparison.OrdinalIgnoreCase))
            {
                // "ext:*.jpg, .png,,mov" gives jpg, png and mov: empty pieces are dropped and each
                // keeps only its bare extension.
                foreach (var extension in term[4..].Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                    AddExtension(extension.TrimStart('*').TrimStart('.'));
                continue;
            }
            // Extension forms are tested before wildcards, so "*.jpg" narrows by extension and
            // never becomes the pattern "*.jpg".
            var asExtension = ExtensionOf(term);
            if (asExtension is not null) AddExtension(asExtension);
            else if (term.Contains('*') || term.Contains('?'))
            {
                // A term of stars alone matches every name and is dropped; "*photo*" is kept.
                if (term.Trim('*').Length > 0) wildcards.Add(term);
            }
            else if (term.Contains('\\') || term.Contains('/'))
            {
                // Part of a folder path: someone who remembers where a file went remembers it this way, not by its name.
                var through = term.Replace('/', '\\').Trim('\\');
                // "/DCIM/" becomes "DCIM", and a term of slashes alone is dropped.
                if (through.Length > 0) paths.Add(through);
            }
            else words.Add(term);
        }
        return new FileSearchQuery(words.ToArray(), extensions.ToArray(), wildcards.ToArray(), paths.ToArray());
    }

    /// <summary>Whether one file's name — and, for the words, its folder — meets the query.</summary>
    /// <remarks>
    ///   A person thinks of a file the way it appears on their screen, and "holiday photos" names a folder,
    ///   not the JPEGs that live in it. So plain words count if every one is in the name or in the folder's path;
    ///   extensions, wildcards and paths still have to match the file itself.
    /// </remarks>
    /// <param name="name">The file's name with extension.</param>
    /// <param name="folder">The folder it sits in — only asked for while a word still needs placing there.</param>
    /// <param name="wordsInFolder">Whether a word missing from the name also counts when the folder holds it.</param>
    public bool Matches(string name, Func<string?>? folder = null, bool wordsInFolder = true)
    {
        if (IsEmpty) return true;
        name ??= "";

        if (_extensions.Length > 0)
        {
            var right = false;
            foreach (var extension in _extensions)
                if (name.Length > extension.Length
                    && name[^(extension.Length + 1)] == '.'
                    && name.EndsWith(extension, StringComparison.OrdinalIgnoreCase))
                { right = true; break; }
            if (!right) return false;
        }
        foreach (var wildcard in _wildcards)
            if (!Wildcard(name, wildcard)) return false;

        // Words the name does not contain can still name its folder: the search then carries them up the path.
        var through = _paths.Length > 0;
        // First pass over the name only; the folder is fetched just when a word is missing here or
        // a path part was asked for.
        foreach (var word in _words)
            if (!name.Contains(word, StringComparison.OrdinalIgnoreCase))
            {
                // With wordsInFolder off, a word absent from the name fails the file before the
                // folder is read.
                if (!wordsInFolder) return false;
                through = true;
            }
        if (!through) return true;

        // A path is as long as a photo library's folder tree; only files whose words still went missing ask.
        var path = folder?.Invoke()?.Replace('/', '\\');
        foreach (var word in _words)
            if (!name.Contains(word, StringComparison.OrdinalIgnoreCase)
                && path?.Contains(word, StringComparison.OrdinalIgnoreCase) != true)
                return false;
        // Path parts are looked for only in the folder, never in the name.
        foreach (var through_ in _paths)
            if (path?.Contains(through_, StringComparison.OrdinalIgnoreCase) != true) return false;
        return true;
    }

    /// <summary>Whether a file meets the query.</summary>
    /// <param name="name">The file's name with extension.</param>
    /// <param name="folder">The full folder path, for words the name does not carry — or <c>null</c>.</param>
    public bool Matches(string name, string? folder) => Matches(name, () => folder);

    /// <summary>The extension a term names —<c>.docx</c> and <c>*.docx</c> alike — or <c>null</c> for anything else.</summary>
    private static string? ExtensionOf(string term)
    {
        // "*.docx" and ".docx" both give "docx"; "report.docx" gives nothing, because only a
        // leading dot or "*." counts.
        var extension = term.StartsWith("*.", StringComparison.Ordinal) ? term[2..]
            : term.StartsWith('.') ? term[1..] : "";
        return extension.Length > 0 && extension.IndexOfAny(['*', '?', '\\', '/']) < 0 ? extension : null;
    }

    /// <summary>The words the person typed, with double quotes keeping a phrase together (<c>"report draft" budget</c>).</summary>
    private static System.Collections.Generic.IEnumerable<string> Terms(string text)
    {
        var i = 0;
        while (i < text.Length)
        {
            while (i < text.Length && char.IsWhiteSpace(text[i])) i++;
            if (i >= text.Length) yield break;
            int start;
            int end;
            // A quote with no closing quote runs the phrase to the end of the text, so '"annual
            // rep' gives "annual rep".
            if (text[i] == '"')
            {
                start = i + 1;
                end = text.IndexOf('"', start);
                if (end < 0) end = text.Length;
                i = end + 1;
            }
            else
            {
                start = i;
                while (i < text.Length && !char.IsWhiteSpace(text[i])) i++;
                end = i;
            }
            var term = text[start..end].Trim();
            // Blank quoted phrases such as '""' yield no term.
            if (term.Length > 0) yield return term;
        }
    }

    /// <summary>Dependency-free glob matching for <c>*</c> and <c>?</c>, with the usual backtracking.</summary>
    private static bool Wildcard(string name, string pattern)
    {
        // Case is compared by upper-casing each character under the invariant culture, which
        // matches the case-blind rule of the query.
        bool Same(char a, char b) => a == b || char.ToUpperInvariant(a) == char.ToUpperInvariant(b);

        var n = 0;
        var p = 0;
        var star = -1;
        var resumeAt = 0;
        while (n < name.Length)
        {
            // A literal or "?" is tried before "*", so a star is only recorded when the pattern
            // reaches it.
            if (p < pattern.Length && (pattern[p] == '?' || Same(pattern[p], name[n]))) { n++; p++; continue; }
            if (p < pattern.Length && pattern[p] == '*')
            { star = p++; resumeAt = n; continue; }
            // On a mismatch after a star, the star takes one more name character and matching
            // resumes just after it; each retry moves resumeAt forward, so the loop ends.
            if (star >= 0)
            { p = star + 1; n = ++resumeAt; continue; }
            return false;
        }
        while (p < pattern.Length && pattern[p] == '*') p++;
        return p == pattern.Length;
    }
}
