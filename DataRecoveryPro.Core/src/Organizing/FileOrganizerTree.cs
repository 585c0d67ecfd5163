namespace DataRecoveryPro.Core.Organizing;

using System.IO;
using Diagnostics;
using Reporting;

/// <summary>The same classification as <see cref="FileOrganizer"/>, but built as a tree for a report rather than written onto a disk: a folder per condition, and under it the places the files came from.</summary>
public static class FileOrganizerTree
{
    /// <summary>
    /// Builds the tree in memory only and never touches the disk.
    /// </summary>
    public static FileTree Build(IEnumerable<FileInspection> files,
                                 Func<DamageKind, string>? conditionName = null,
                                 string title = "Checked Files",
                                 CancellationToken cancellation = default)
    {
        ArgumentNullException.ThrowIfNull(files);
        conditionName ??= FileOrganizer.EnglishConditionName;
        var root = new FileTreeNode(title, true, FileTreeNodeKind.Volume);
        var tree = new FileTree(root, "");

        // A folder of the same name under two places is still two folders.
        var folders = new Dictionary<FileTreeNode, Dictionary<string, FileTreeNode>>();
        FileTreeNode Folder(FileTreeNode parent, string name)
        {
            if (!folders.TryGetValue(parent, out var children)) folders[parent] = children = new(StringComparer.OrdinalIgnoreCase);
            if (!children.TryGetValue(name, out FileTreeNode? node))
            {
                node = new FileTreeNode(FileTreeHtmlWriter.Clean(name), true, FileTreeNodeKind.Entry);
                parent.Add(node);
                children[name] = node;
            }
            return node;
        }

        int seen = 0;
        // Ordered by condition, so condition folders appear in the order of the DamageKind values.
        foreach (FileInspection file in files.OrderBy(f => f.Damage))
        {
            // Cancellation is checked once every 16384 files, to keep the check cheap on large
            // sets.
            if (((++seen) & 0x3FFF) == 0) cancellation.ThrowIfCancellationRequested();
            FileTreeNode folder = Folder(root, conditionName(file.Damage));
            // Both separators are split on and empty steps dropped, so doubled or trailing
            // separators add no empty folders.
            foreach (string step in RelativeFolder(file).Split(['\\', '/'], StringSplitOptions.RemoveEmptyEntries))
                folder = Folder(folder, step);
            // A negative size is shown as zero.
            folder.Add(new FileTreeNode(FileTreeHtmlWriter.Clean(file.Name), false, FileTreeNodeKind.Entry) { Size = Math.Max(0, file.Size) });
        }
        tree.Complete(default);
        return tree;
    }

    /// <summary>Where a file sits relative to where it was found, with the name of that place as its first step.</summary>
    internal static string RelativeFolder(FileInspection file)
    {
        string folder = Path.GetDirectoryName(file.Path) ?? "";
        // A prefix test on the raw string would match "C:\Data2" under a root of "C:\Data".
        string root = file.Root.TrimEnd('\\', '/');
        if (root.Length > 0 && folder.StartsWith(root, StringComparison.OrdinalIgnoreCase))
        {
            string rest = folder[root.Length..].TrimStart('\\', '/');
            string name = Path.GetFileName(root);
            // A drive root has no name, so its files begin at the first folder below it.
            return name.Length > 0 ? Path.Combine(name, rest) : rest;
        }
        // A file not under its root is shown under its own folder's name alone.
        return Path.GetFileName(folder);
    }
}
