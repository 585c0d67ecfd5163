namespace DataRecoveryPro.Core.Devices.Images;

/// <summary>
/// Finds the pieces of a disk image that was split into several files.
///
/// The user picks one file.  Every format below knows its other files only
/// by a naming convention, so this puts each set back together in order
/// before anything is read:
///
///   * raw       image.001 image.002 ...
///   * split     image.aa image.ab ...
///   * ewf       image.E01 image.E02 ... image.E99 image.EAA ...
///   * part      name.part1.ext name.part2.ext ...
///   * start     names that carry the position where each piece starts
///   * numbered  name_1.ext name_2.ext ...
///
/// The "part" and "numbered" sets are accepted only when the pieces before
/// the last are the same size as the first one and the last is no larger.
/// A name that fits no set opens as one file.
/// </summary>
public static class SegmentNames
{
    /// <summary>
    /// The pieces of a raw image set.  The forms are tried in this order: a
    /// numeric extension, a two-letter split extension, ".partN", a start
    /// position in the name, and a short number before the extension.
    /// </summary>
    public static IReadOnlyList<string> RawSet(string path)
    {
        // The directory is taken from the full path, so a bare file name still yields a folder to
        // probe.
        string directory = Path.GetDirectoryName(Path.GetFullPath(path)) ?? ".";
        string name = Path.GetFileName(path);

        // One to four digits: "image.001" gives a width of 3, so pieces are looked for as
        // image.001, image.002 and so on, keeping the zero padding.
        var numbered = System.Text.RegularExpressions.Regex.Match(name, @"^(?<stem>.+)\.(?<num>\d{1,4})$");
        if (numbered.Success)
        {
            int width = numbered.Groups["num"].Value.Length;
            return Numbered(directory, numbered.Groups["stem"].Value + ".", "", width, path);
        }

        // split(1): image.aa, image.ab, ..., image.az, image.ba.
        // Two-letter extensions are common on real names, so accept one only
        // when it is the first of its set or image.aa exists.
        var split = System.Text.RegularExpressions.Regex.Match(name, @"^(?<stem>.+)\.(?<s>[a-z]{2})$");
        if (split.Success && (split.Groups["s"].Value == "aa" ||
            File.Exists(Path.Combine(directory, split.Groups["stem"].Value + ".aa"))))
        {
            var pieces = new List<string>();
            string stem = split.Groups["stem"].Value;
            // The search stops at the first missing name, so a gap ends the set; 26 × 26 names at
            // most, ending at .zz.
            for (char a = 'a'; a <= 'z'; a++)
                for (char b = 'a'; b <= 'z'; b++)
                {
                    string candidate = Path.Combine(directory, $"{stem}.{a}{b}");
                    if (!File.Exists(candidate))
                        return pieces.Count > 1 ? pieces : new[] { path };
                    pieces.Add(candidate);
                }
            return pieces;
        }

        // name.part1.ext, name.part2.ext, ..., counted from 1.
        var parted = System.Text.RegularExpressions.Regex.Match(name,
            @"^(?<stem>.+?\.part)(?<num>\d+)(?<ext>\.[^.]+)?$",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        if (parted.Success)
        {
            // Counting starts at 1, so name.part1 or name.part2 is the first piece looked for.
            var set = Numbered(directory, parted.Groups["stem"].Value, parted.Groups["ext"].Value,
                parted.Groups["num"].Value.Length > 1 ? parted.Groups["num"].Value.Length : 0, path, 1);
            // An unpadded set picked at name.part10 or later is looked for without the padding.
            if (set.Count < 2)
                set = Numbered(directory, parted.Groups["stem"].Value, parted.Groups["ext"].Value, 0, path, 1);
            // The set is kept only when the pieces pass the size test; a set that fails falls
            // through to the later forms.
            if (set != null && EqualPieces(set))
                return set;
        }

        // Names that carry the position where each piece starts.
        var starts = ByStart(directory, name);
        if (starts is { Count: > 1 })
            return starts;

        // A short number before the extension: name_1.ext, name_2.ext, ...
        var dd = System.Text.RegularExpressions.Regex.Match(name,
            @"^(?<stem>.*?[_\-. ])(?<num>\d{1,4})(?<ext>\.[^.]+)$");
        if (dd.Success)
        {
            var set = Numbered(directory, dd.Groups["stem"].Value, dd.Groups["ext"].Value,
                dd.Groups["num"].Value.Length > 1 ? dd.Groups["num"].Value.Length : 0, path);
            if (set.Count > 1 && EqualPieces(set))
                return set;
        }

        return new[] { path };
    }

    /// <summary>
    /// Files whose names carry the position on the source where each piece
    /// starts, in hex or decimal, counted in bytes or in 512- or 4096-byte
    /// sectors.  The pieces are taken as far as each one starts where the one
    /// before it ends.
    /// </summary>
    private static IReadOnlyList<string>? ByStart(string dir, string name)
    {
        // Six to sixteen hex digits after a letter, underscore, dash or space; fewer digits are
        // left to the numbered form.
        var pattern = new System.Text.RegularExpressions.Regex(
            @"^(?<stem>.*?[A-Za-z_\- ])(?<num>[0-9A-Fa-f]{6,16})(?<ext>\.[^.]+)?$");
        var first = pattern.Match(name);
        if (!first.Success)
            return null;

        string stem = first.Groups["stem"].Value;
        string ext = first.Groups["ext"].Value;
        // Only tokens of the same length count, which is what lets them sort as text in value
        // order.
        int digits = first.Groups["num"].Length;

        var found = new List<(string Token, string Path)>();
        foreach (var file in Directory.EnumerateFiles(dir))
        {
            var m = pattern.Match(Path.GetFileName(file));
            if (m.Success &&
                m.Groups["num"].Length == digits &&
                string.Equals(m.Groups["stem"].Value, stem, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(m.Groups["ext"].Value, ext, StringComparison.OrdinalIgnoreCase))
                found.Add((m.Groups["num"].Value.ToUpperInvariant(), file));
            // A folder with more matching names than this is not treated as a set at all.
            if (found.Count > 100_000)
                return null;
        }
        if (found.Count < 2)
            return null;

        // Tokens of equal length sort as text in the order of their values.
        found.Sort((a, b) => string.CompareOrdinal(a.Token, b.Token));
        var sizes = found.Select(p => new FileInfo(p.Path).Length).ToArray();

        // A token that is all digits may be decimal as well as hex, and
        // decimal is tried first.  A token with a letter in it can only be hex.
        List<string>? best = null;
        foreach (bool hex in found.All(p => p.Token.All(char.IsAsciiDigit))
            ? new[] { false, true }
            : new[] { true })
        foreach (long sector in new[] { 512L, 1, 4096 })
        {
            // With hex, "000400" is 1024; with decimal, it is 400.
            var at = found.Select(p => hex
                ? Convert.ToInt64(p.Token, 16)
                : long.Parse(p.Token, System.Globalization.CultureInfo.InvariantCulture)).ToArray();
            // A chain must begin at position zero; a reading under which the first token is not
            // zero is skipped.
            if (at[0] != 0)
                continue;
            int run = 1;
            long end = sizes[0];
            while (run < found.Count)
            {
                // Example: 512-byte sectors with a first piece of 0x100000 bytes need the next
                // token to read 2048. The division test keeps the product from overflowing.
                if (at[run] > long.MaxValue / sector || at[run] * sector != end)
                    break;
                end += sizes[run];
                run++;
            }
            // The longest chain over all readings wins; on a tie the reading tried first is kept.
            if (run > 1 && (best == null || run > best.Count))
                best = found.Take(run).Select(p => p.Path).ToList();
        }

        // A chain need not cover every file that carries the token; the
        // image opens as far as the chain goes, and the gap is reported.
        if (best is { Count: > 1 } b && b.Count < found.Count)
            DataRecoveryPro.Core.Diagnostics.AuditLog.Warning("devices",
                $"The image pieces after '{Path.GetFileName(b[^1])}' do not start where it ends; " +
                $"{b.Count} of {found.Count} pieces are read, up to the gap.");
        return best;
    }

    /// <summary>
    /// The pieces of the set the file belongs to.  EWF sets are probed before
    /// the raw forms, so an EWF member named "disk01.E01" is never taken for
    /// a raw image.
    /// </summary>
    public static IReadOnlyList<string> SetOf(string path)
    {
        var ewf = EwfSet(path);
        return ewf.Count > 1 ? ewf : RawSet(path);
    }

    /// <summary>
    /// A set is believable only if every piece before the last is the size of
    /// the first and the last is no larger.  This is what keeps a folder of
    /// "document_3.txt", "document_4.txt" files as separate files.
    /// </summary>
    private static bool EqualPieces(IReadOnlyList<string> pieces)
    {
        // An empty set or a single piece is always believable.
        if (pieces.Count < 2)
            return true;
        long first = new FileInfo(pieces[0]).Length;
        for (int i = 1; i < pieces.Count - 1; i++)
            if (new FileInfo(pieces[i]).Length != first)
                return false;
        return new FileInfo(pieces[^1]).Length <= first;
    }

    /// <summary>
    /// The first piece is firstAllowed or the number after it, so a set counted from 0 or from 1 is
    /// found either way. The chosen file alone is returned when neither exists.
    /// </summary>
    private static IReadOnlyList<string> Numbered(string dir, string stem, string ext, int width, string chosen, int firstAllowed = 0)
    {
        string Name(int n) => Path.Combine(dir, stem + (width > 0 ? n.ToString().PadLeft(width, '0') : n.ToString()) + ext);

        int first = -1;
        for (int i = firstAllowed; i <= firstAllowed + 1; i++)
            if (File.Exists(Name(i))) { first = i; break; }
        if (first < 0)
            return new[] { chosen };

        var pieces = new List<string>();
        // The set ends at the first missing number, capped at 100,000 pieces.
        for (int n = first; n < first + 100_000; n++)
        {
            string candidate = Name(n);
            if (!File.Exists(candidate))
                break;
            pieces.Add(candidate);
        }
        if (pieces.Count == 0)
            pieces.Add(chosen);
        return pieces;
    }

    /// <summary>
    /// The pieces of an EWF set: E01..E99, EAA..EAZ, EBA..., keeping the
    /// case of the chosen file's extension.
    /// </summary>
    public static IReadOnlyList<string> EwfSet(string path)
    {
        string directory = Path.GetDirectoryName(Path.GetFullPath(path)) ?? ".";
        string stem = Path.GetFileNameWithoutExtension(path);
        // Any three-character extension is probed; when the first piece under that stem does not
        // exist, the set is the chosen file alone.
        string extension = Path.GetExtension(path).TrimStart('.');

        if (extension.Length != 3 || !char.IsAsciiLetter(extension[0]))
            return new[] { path };

        char first = extension[0];
        // The case of the first letter decides the case of every name probed, since names may
        // compare by case.
        bool upper = char.IsUpper(first);

        var pieces = new List<string>();
        // The loop stops at the first missing piece, so the cap only bounds a full run.
        for (int n = 1; n < 17675; n++)
        {
            string ext = EwfExtension(first, n, upper);
            string candidate = Path.Combine(directory, stem + "." + ext);
            if (!File.Exists(candidate))
                break;
            pieces.Add(candidate);
        }
        return pieces.Count > 0 ? pieces : new[] { path };
    }

    /// <summary>
    /// Pieces 1..99 are the first letter and two digits (E01..E99).  From 100
    /// on the last two characters run through the alphabet and then the first
    /// letter moves on: 100 is EAA, 101 is EAB, 776 is FAA.
    /// </summary>
    public static string EwfExtension(char first, int number, bool upper = true)
    {
        string text;
        if (number < 100)
        {
            text = $"{first}{number:D2}";
        }
        else
        {
            // Example: 126 gives i = 26, so the letter stays E, the middle becomes B and the last
            // A: EBA.
            int i = number - 100;
            char letter = (char)(char.ToUpperInvariant(first) + i / (26 * 26));
            char mid = (char)('A' + (i / 26) % 26);
            char low = (char)('A' + i % 26);
            text = $"{letter}{mid}{low}";
        }
        return upper ? text.ToUpperInvariant() : text.ToLowerInvariant();
    }
}
