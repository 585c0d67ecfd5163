using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace DataRecoveryPro.Core.Reporting;

/// <summary>
/// The items a scan recovered, arranged the way they were on the disk.
/// </summary>
/// <remarks>
/// <para>
/// A drive, a disk, a volume and a folder are all the same kind of thing here: a
/// <see cref="FileTreeNode"/> with a name, a size and children.
/// </para>
/// <para>A folder's <see cref="FileTreeNode.TotalSize"/>, deleted size, counts and
/// <see cref="FileTreeNode.RecoverableCount"/> are the sum over what it holds, worked out by
/// <see cref="Complete"/>. Its held recovery condition is the strongest condition among the
/// deleted items it holds.</para>
/// </remarks>
public sealed class FileTree
{
    /// <summary>Partial-result wording for unreadable table records.</summary>
    public const string PartialUnreadRecords = "Some records of the file table could not be read, so the files and folders they described are missing from this tree.";

    /// <summary>Partial-result wording for orphaned entries.</summary>
    public const string PartialOrphans = "Some entries' folders could not be found, so they are listed under Lost And Found instead of where they were.";

    /// <summary>Partial-result wording for the record cap.</summary>
    public const string PartialRecordCap = "The file table claims more records than this version reads, so the records past that limit are not listed.";

    /// <summary>Partial-result wording for unread partitions.</summary>
    public const string PartialUnreadPartitions = "Some partitions on this disk could not be read. They are listed with the reason, but their files are not.";

    private readonly List<string> _partialReasons = new();
    private readonly List<FileTreeUnreadPartition> _unread = new();

    /// <summary>
    /// Further details the scan recorded.
    /// </summary>
    public List<FileTreeDetail> Details { get; } = new();

    /// <summary>Create a tree with its root node.</summary>
    public FileTree(FileTreeNode root, string fileSystem)
    {
        Root = root;
        FileSystem = fileSystem;
    }

    /// <summary>The top of the tree.</summary>
    public FileTreeNode Root { get; }

    /// <summary>The file system the tree was read from.</summary>
    public string FileSystem { get; }

    /// <summary>File-table records the volume claims.</summary>
    public long RecordCount { get; internal set; }

    /// <summary>
    /// File-table records that were read and understood.
    /// </summary>
    public long RecordsRead { get; internal set; }

    /// <summary>Entries whose folder could not be found.</summary>
    public int Orphans { get; internal set; }

    /// <summary>Records the scan could not read at all.</summary>
    public long UnreadableRecords { get; internal set; }

    /// <summary>True when the tree has something to say about not having read everything.</summary>
    public bool IsPartial => _partialReasons.Count > 0;

    /// <summary>The reasons shown above a partial tree.</summary>
    public IReadOnlyList<string> PartialReasons => _partialReasons;

    /// <summary>Partitions on the disk that were found but not understood.</summary>
    public IReadOnlyList<FileTreeUnreadPartition> UnreadPartitions => _unread;

    /// <summary>The partition a node stands for, when it is one the scan could not read.</summary>
    public FileTreeUnreadPartition UnreadOf(FileTreeNode node) =>
        node.Kind == FileTreeNodeKind.UnreadPartition
            ? _unread.FirstOrDefault(u => ReferenceEquals(u.Node, node))
            : null;

    internal void AddPartialReason(string reason)
    {
        // The same reason string is kept once, so several unread partitions or repeated calls
        // still show each reason a single time above the tree.
        if (!_partialReasons.Contains(reason))
            _partialReasons.Add(reason);
    }

    internal void AddUnread(FileTreeUnreadPartition partition)
    {
        _unread.Add(partition);
        // Every unread partition makes the tree partial; the reason is added after the partition
        // so the two lists never disagree about whether one exists.
        AddPartialReason(PartialUnreadPartitions);
    }

    /// <summary>
    /// Every node, top down. Iterative, so a folder's depth is not the thing that decides
    /// whether this finishes.
    /// </summary>
    public IEnumerable<FileTreeNode> Walk()
    {
        var stack = new Stack<FileTreeNode>();
        stack.Push(Root);
        while (stack.Count > 0)
        {
            var node = stack.Pop();
            yield return node;
            var children = node.Children;
            // Children are pushed last to first so the first child is popped first, which keeps
            // the walk in the folder's own order.
            for (var i = children.Count - 1; i >= 0; i--)
                stack.Push(children[i]);
        }
    }

    /// <summary>
    /// The order Explorer uses within a folder: folders first, then files, then Lost And Found,
    /// each group by name. Equal names go by record number, so sorting a folder again is always
    /// the same.
    /// </summary>
    public static int ExplorerOrder(FileTreeNode a, FileTreeNode b)
    {
        // Folders rank 0, files 1 and Lost And Found 2, so Lost And Found sorts last even though
        // it is a folder.
        int Rank(FileTreeNode n) =>
            n.Kind == FileTreeNodeKind.LostAndFound ? 2 : n.IsDirectory ? 0 : 1;

        var byKind = Rank(a).CompareTo(Rank(b));
        if (byKind != 0)
            return byKind;
        var byName = string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase);
        // Record number breaks ties between names that differ only in case, so the order does not
        // depend on how the sort handles equal items.
        return byName != 0 ? byName : a.RecordNumber.CompareTo(b.RecordNumber);
    }

    /// <summary>
    /// The numbers a folder's row needs, worked out from what is under it. Walked bottom up,
    /// because bottom up is the order that lets a folder add its subfolders' already-worked-out
    /// numbers to its own.
    /// </summary>
    /// <remarks>
    /// Iterative for the same reason <see cref="Walk"/> is: a volume can be as deep as the
    /// filesystem allows and recursion is not the thing that decides whether this finishes.
    /// </remarks>
    internal void Complete(CancellationToken cancellation = default)
    {
        // Top down, recording the order only. Reversing that order then puts every child
        // before its parent, which is the order this has to work in.
        var order = new List<FileTreeNode>();
        var stack = new Stack<FileTreeNode>();
        stack.Push(Root);
        while (stack.Count > 0)
        {
            var node = stack.Pop();
            order.Add(node);
            // Push order does not matter here: any pre-order still puts each parent before all its
            // descendants, and only that property is used once reversed.
            foreach (var child in node.Children)
                stack.Push(child);
        }

        // Walking the recorded order backwards means every child's totals are final before its
        // parent reads them.
        for (var index = order.Count - 1; index >= 0; index--)
        {
            // Cancellation is checked once every 65536 nodes, at indexes 0, 65536, 131072 and so
            // on, so very large trees can stop without paying for a check per node.
            if ((index & 65535) == 0)
                cancellation.ThrowIfCancellationRequested();
            var node = order[index];
            if (!node.IsDirectory)
            {
                // A file's totals are just its own values, so a parent can add files and folders
                // with the same sums.
                node.TotalSize = node.Size;
                node.DeletedSize = node.IsDeleted ? node.Size : 0;
                node.RecoverableCount = node.Recovery == FileTreeRecovery.Recoverable ? 1 : 0;
                continue;
            }

            long total = 0, deletedSize = 0;
            var files = 0;
            var folders = 0;
            var deleted = 0;
            var recoverable = 0;
            var held = FileTreeRecovery.Unknown;
            var any = false;
            // A lower byte value counts as a stronger condition. Unknown is ignored, so a child
            // with no known condition never weakens or sets the folder's condition.
            void Better(FileTreeRecovery status)
            {
                if (status == FileTreeRecovery.Unknown)
                    return;
                // The first known condition is always taken, because held still holds its Unknown
                // starting value and comparing against that would be meaningless.
                if (!any || (byte)status < (byte)held)
                    held = status;
                any = true;
            }

            foreach (var child in node.Children)
            {
                total += child.TotalSize;
                deletedSize += child.DeletedSize;
                // A deleted folder counts itself as well as the deleted items below it, so one
                // deleted folder holding two deleted files adds three.
                deleted += child.DeletedCount + (child.IsDeleted ? 1 : 0);
                recoverable += child.RecoverableCount;
                if (child.IsDirectory)
                {
                    // Only Entry nodes count as a folder; volumes, disks, Lost And Found and
                    // unread partitions add their inner folders but not themselves.
                    folders += child.FolderCount + (child.Kind == FileTreeNodeKind.Entry ? 1 : 0);
                    files += child.FileCount;
                    // A subfolder's condition only matters when it holds something deleted;
                    // otherwise its condition has nothing to do with what can be recovered.
                    if (child.DeletedCount > 0)
                        Better(child.HeldRecovery);
                }
                else
                {
                    files++;
                    if (child.IsDeleted)
                        Better(child.HeldRecovery);
                }
            }

            node.TotalSize = total;
            node.DeletedSize = deletedSize;
            node.FileCount = files;
            node.FolderCount = folders;
            node.DeletedCount = deleted;
            node.RecoverableCount = recoverable;
            // A folder holding no deleted item with a known condition ends as Unknown rather than
            // keeping some leftover value.
            node.HeldRecovery = any ? held : FileTreeRecovery.Unknown;
            // Sorting happens here, once the children's own totals are final, so each folder is
            // ordered once per pass.
            node.SortChildren(ExplorerOrder);
        }
    }

    /// <summary>
    /// A size the way Explorer writes one: the rounded size, then the exact count in
    /// parentheses. Under a kilobyte there is nothing to round and the parentheses would only
    /// say the same thing twice.
    /// </summary>
    internal static string SizeWithBytes(long bytes) =>
        bytes >= 1024
            ? string.Format(System.Globalization.CultureInfo.InvariantCulture,
                "{0} ({1:N0} Bytes)", Safety.DestinationGuard.FormatBytes(bytes), bytes)
            : string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:N0} Bytes", bytes);
}
