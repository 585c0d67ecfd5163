namespace DataRecoveryPro.Core.Scanning;

/// <summary>
/// Folder grouping for the results view: files whose folder chain carries a lost-name marker
/// are grouped under one "Lost Folders" folder, and carves are de-duplicated by where their
/// content starts.
/// </summary>
public static class ResultFolders
{
    public const string LostFolders = "Lost Folders";

    private static readonly string[] Markers =
        ["[folder no longer named]", "[unresolved]"];

    /// <summary>Whether a folder segment is one of the markers for a folder whose name
    /// was lost.</summary>
    public static bool IsLostMarker(string segment)
    {
        foreach (var marker in Markers)
        {
            if (string.Equals(segment, marker, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>The folder a file is grouped under, in display form (backslash separators). A
    /// path containing a lost marker is grouped under the "Lost Folders" folder, with the
    /// marker segments removed.</summary>
    public static string? FolderKey(string? originalPath)
    {
        if (originalPath is null)
        {
            return null;
        }
        // Both separators are accepted and empty parts dropped, so leading, trailing or doubled
        // slashes do not create empty segments.
        var raw = originalPath.Split(['\\', '/'], StringSplitOptions.RemoveEmptyEntries);
        var segments = new List<string>(raw.Length + 1);
        var lost = false;
        foreach (var segment in raw)
        {
            // Every marker segment is removed wherever it sits; one marker is enough to move the
            // whole path under Lost Folders.
            if (IsLostMarker(segment))
            {
                lost = true;
            }
            else
            {
                segments.Add(segment);
            }
        }
        if (lost)
        {
            segments.Insert(0, LostFolders);
        }
        // A path made only of separators gives an empty key, not null.
        return string.Join('\\', segments);
    }

    /// <summary>Like <see cref="FolderKey"/> with a leading separator.</summary>
    public static string? DisplayPath(string? originalPath) =>
        FolderKey(originalPath) is { } key ? "\\" + key : null;

    /// <summary>True for the "Lost Folders" folder itself and its subfolders.</summary>
    public static bool IsLost(string? folderKey) =>
        folderKey is not null && (folderKey.Equals(LostFolders, StringComparison.OrdinalIgnoreCase) ||
                                  folderKey.StartsWith(LostFolders + '\\', StringComparison.OrdinalIgnoreCase));

    /// <summary>Where the file's payload starts on disk: the first allocated extent, else its
    /// data offset. Null when the payload is resident or compressed, or no offset is known.</summary>
    public static long? ContentStart(RecoverableFile file)
    {
        ArgumentNullException.ThrowIfNull(file);
        // Resident and compressed payloads have no single disk start to compare, so they are never
        // de-duplicated.
        if (file.ResidentData is not null || file.Compression is not null)
        {
            return null;
        }
        foreach (var run in file.Extents)
        {
            // The first non-hole run with length counts; holes and empty runs before it are passed
            // over.
            if (!run.IsHole && run.Length > 0)
            {
                return run.Offset;
            }
        }
        // A DataOffset of zero is treated as unknown, so content at absolute offset zero never
        // gets a key.
        return file.DataOffset > 0 ? file.DataOffset : null;
    }

    /// <summary>The listing's dedup key for a recoverable signature carve, or null when the
    /// file is not one or its start is unknown.</summary>
    public static (long Start, FileCategory Category)? ListedKey(RecoverableFile file) =>
        file.Method == DiscoveryMethod.Signature && file.IsRecoverable
            && ContentStart(file) is { } start ? (start, file.Category) : null;

    /// <summary>Whether an unrepaired signature carve's payload starts, with the same
    /// category, exactly where an already-listed entry does.</summary>
    public static bool IsListedAlready(RecoverableFile carved, ISet<(long Start, FileCategory Category)> listed)
    {
        ArgumentNullException.ThrowIfNull(carved);
        ArgumentNullException.ThrowIfNull(listed);
        // Repaired carves keep their own entry even when an unrepaired one would match.
        if (carved.Method != DiscoveryMethod.Signature || carved.RepairNote is not null
            || listed.Count == 0)
        {
            return false;
        }
        // Both start and category must match, so different file kinds carved at one offset are all
        // kept.
        return ContentStart(carved) is { } start && listed.Contains((start, carved.Category));
    }
}

/// <summary>A folder in the results tree, with its file and byte counts.</summary>
public sealed class ResultTreeNode(string name, string path)
{
    public string Name { get; } = name;
    public string Path { get; } = path;
    public List<ResultTreeNode> Children { get; } = [];
    public int Files { get; internal set; }
    public long Bytes { get; internal set; }
    /// <summary>
    /// OwnFiles is kept apart from Files, which the setter access lets the builder fill with
    /// subtree totals.
    /// </summary>
    public int OwnFiles { get; internal set; }
    /// <summary>True for the "Lost Folders" folder itself.</summary>
    public bool IsLost => Path.Equals(ResultFolders.LostFolders, StringComparison.OrdinalIgnoreCase);
}

public sealed record TypeGroup(FileCategory Category, int Files, long Bytes, IReadOnlyList<ExtensionGroup> Extensions);

public sealed record ExtensionGroup(string Extension, int Files, long Bytes);
