namespace DataRecoveryPro.Core.Devices.Images;

/// <summary>Raised when an image cannot be opened or a chain of images cannot be followed — the message says what to do instead.</summary>
internal sealed class ImageRefusedException : IOException
{
    public ImageRefusedException(string message) : base(message) { }
}

/// <summary>
/// The chain of hypervisor snapshots an image can depend on — each differencing disk is its own
/// file on disk, beside the parents it builds on. The chain carries what it has been followed
/// through, and refuses a child of one of its own ancestors: a looping chain would otherwise
/// deepen until the thread died.
/// </summary>
internal sealed class ImageChain
{
    /// <summary>No hypervisor writes a snapshot chain deeper than this — a parent reference that long is damaged or looping.</summary>
    public const int MaxDepth = 64;

    private readonly string[] _paths;

    private ImageChain(string[] paths) => _paths = paths;

    /// <summary>The chain an opener starts with — just the file it is given.</summary>
    public static ImageChain Start(string path) => new([Full(path)]);

    /// <summary>How many images deep the chain already is.</summary>
    public int Depth => _paths.Length;

    private static string Full(string path)
    {
        try { return Path.GetFullPath(path); }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException) { return path; }
    }

    /// <summary>The chain as seen from inside a parent image's own open.</summary>
    public ImageChain Down(string parentPath)
    {
        var full = Full(parentPath);
        // Paths are compared without regard to case, so the same file reached with different
        // casing is still seen as a loop.
        if (_paths.Contains(full, StringComparer.OrdinalIgnoreCase))
            throw new ImageRefusedException(
                "The chain of differencing disks loops back on itself (" +
                string.Join(" → ", _paths.Append(full).Select(Path.GetFileName)) +
                "). One of the files was renamed over another or its parent reference is damaged; " +
                "open the base disk on its own instead.");
        // Depth counts the child too; the chain never grows past 64 paths.
        if (_paths.Length >= MaxDepth)
            throw new ImageRefusedException(
                $"The chain of differencing disks is more than {MaxDepth} deep, which no hypervisor writes; a parent reference is damaged. " +
                "Open the base disk on its own instead.");
        // A new chain is returned rather than changing this one, so sibling lookups from the same
        // child do not see each other's paths.
        return new ImageChain([.. _paths, full]);
    }

    /// <summary>
    /// Finds and opens one parent of a differencing disk, or refuses with the file to put back.
    /// <paramref name="candidates"/> carries every place the child's reference names can mean — as
    /// written, relative to the child, and by file name alone — first hit with a file behind it wins.
    /// </summary>
    public IImageSource OpenParent(string kind, string parentName, IEnumerable<string> candidates)
    {
        var tried = new List<string>();
        foreach (var candidate in candidates)
        {
            if (string.IsNullOrWhiteSpace(candidate)) continue;
            var candidateFull = Full(candidate);
            // Candidates often resolve to the same full path (written as-is and by name alone), so
            // each full path is tried only once.
            if (tried.Contains(candidateFull, StringComparer.OrdinalIgnoreCase)) continue;
            tried.Add(candidateFull);
            // Directories count as candidates because a parent can be a bundle folder.
            if (!File.Exists(candidateFull) && !Directory.Exists(candidateFull)) continue;
            // Only the first candidate that exists is opened. If it fails to open, the method
            // throws instead of trying the rest, because the failure names that file.
            var (source, reason) = ImageOpener.Open(candidateFull, Down(candidateFull), false);
            if (source is null)
                throw new ImageRefusedException($"This {kind} needs its parent disk '{Path.GetFileName(candidateFull)}', which was found but could not be opened: {reason}");
            return source;
        }
        // At most four of the tried paths are listed so the message stays short.
        var looked = tried.Count == 0 ? "" : " (looked for: " + string.Join("; ", tried.Take(4)) + ")";
        throw new ImageRefusedException(
            $"This {kind} holds only the changes made after a snapshot; the rest of the disk is in its parent '{parentName}', " +
            $"which was not found{looked}. Put the parent disk beside this file (or at the path it records) and open it again — " +
            "or open the parent on its own to scan the disk as it was when the snapshot was taken.");
    }

    /// <summary>The places a parent reference can point: as written (resolved beside the child, and as written), then by file name alone.</summary>
    public static IEnumerable<string> Candidates(string childPath, params string?[] recorded)
    {
        var dir = Path.GetDirectoryName(Full(childPath)) ?? ".";
        foreach (var raw in recorded)
        {
            if (string.IsNullOrWhiteSpace(raw)) continue;
            // The value is trimmed of whitespace before NUL padding is removed, so NULs that sit
            // outside whitespace can remain.
            var value = raw.Trim().Trim('\0');
            // \\?\Volume{…} paths keep their prefix, because removing it would not leave a drive
            // path.
            if (value.StartsWith(@"\\?\", StringComparison.Ordinal) && !value.StartsWith(@"\\?\Volume", StringComparison.OrdinalIgnoreCase))
                value = value[4..]; // \\?\C:\… is just C:\…
            // Each recorded reference yields two candidates: the path itself (a relative one is
            // resolved beside the child), then its file name beside the child.
            yield return Combine(dir, value);
            yield return Combine(dir, NameOf(value));
        }
    }

    private static string? Combine(string dir, string path)
    {
        // A path that Path.Combine rejects yields null, which OpenParent skips.
        try { return Path.IsPathFullyQualified(path) ? path : Path.Combine(dir, path); }
        catch (ArgumentException) { return null; }
    }

    /// <summary>The last component of a path written by any OS — the part that identifies a file alone.</summary>
    public static string NameOf(string path)
    {
        // Both separators are checked because the reference may have been written on Windows or on
        // Unix.
        var cut = Math.Max(path.LastIndexOf('/'), path.LastIndexOf('\\'));
        return cut < 0 ? path : path[(cut + 1)..];
    }
}
