namespace DataRecoveryPro.Core.Reporting;

/// <summary>
/// One item of a <see cref="FileTree"/>: a file, a folder, a volume, a disk, Lost And Found or a
/// partition that could not be read. A folder's totals are filled in by <see cref="FileTree.Complete"/>.
/// </summary>
public sealed class FileTreeNode
{
    private readonly List<FileTreeNode> _children = new();

    /// <summary>Create a node with its name, whether it holds other nodes, and its kind.</summary>
    public FileTreeNode(string name, bool isFolder, FileTreeNodeKind kind)
    {
        Name = name;
        IsDirectory = isFolder;
        Kind = kind;
    }

    /// <summary>The name shown in the tree.</summary>
    public string Name { get; set; }

    /// <summary>Whether the node holds other nodes.</summary>
    public bool IsDirectory { get; }

    /// <summary>What the node stands for.</summary>
    public FileTreeNodeKind Kind { get; }

    /// <summary>The folder the node is in; <see langword="null"/> for the root.</summary>
    public FileTreeNode? Parent { get; private set; }

    /// <summary>What the node holds, in the order last set by <see cref="SortChildren"/>.</summary>
    public IReadOnlyList<FileTreeNode> Children => _children;

    /// <summary>Whether the node holds anything.</summary>
    public bool HasChildren => _children.Count > 0;

    /// <summary>The node's own size; 0 for a folder.</summary>
    public long Size { get; set; }

    /// <summary>The node's size together with all it holds.</summary>
    public long TotalSize { get; internal set; }

    /// <summary>The size of the deleted items it is or holds.</summary>
    public long DeletedSize { get; internal set; }

    /// <summary>Files under the node.</summary>
    public int FileCount { get; internal set; }

    /// <summary>Folders under the node.</summary>
    public int FolderCount { get; internal set; }

    /// <summary>Deleted items under the node.</summary>
    public int DeletedCount { get; internal set; }

    /// <summary>Files under the node, or the file itself, that can be recovered.</summary>
    public int RecoverableCount { get; internal set; }

    /// <summary>Whether the item was deleted.</summary>
    public bool IsDeleted { get; set; }

    /// <summary>What the item's own record says about bringing it back.</summary>
    public FileTreeRecovery Recovery { get; set; } = FileTreeRecovery.Unknown;

    private FileTreeRecovery? _held;

    /// <summary>
    /// The strongest condition among the deleted items a folder holds; a file's own condition
    /// until <see cref="FileTree.Complete"/> sets it.
    /// </summary>
    public FileTreeRecovery HeldRecovery
    {
        get => _held ?? Recovery;
        internal set => _held = value;
    }

    /// <summary>When the item was created, where its record says.</summary>
    public DateTime? Created { get; set; }

    /// <summary>When the item was last written, where its record says.</summary>
    public DateTime? Modified { get; set; }

    /// <summary>The attribute bits of its record.</summary>
    public FileTreeAttributes Attributes { get; set; }

    /// <summary>The number of its record in the file table; 0 where the file system has none.</summary>
    public long RecordNumber { get; set; }

    /// <summary>The names of the alternate data streams it carries.</summary>
    public IReadOnlyList<string> Streams { get; set; } = Array.Empty<string>();

    /// <summary>Its extension, lower-cased and without the dot; empty for a folder or a name with none.</summary>
    public string Extension => IsDirectory ? "" : System.IO.Path.GetExtension(Name).TrimStart('.').ToLowerInvariant();

    /// <summary>The label of its Type column.</summary>
    public string TypeName => FileTypeNames.Describe(this);

    /// <summary>Where it is in the tree, from the root's first child down, with backslashes.</summary>
    public string Path
    {
        get
        {
            var parts = new Stack<string>();
            for (var node = this; node?.Parent is not null; node = node.Parent)
                parts.Push(node.Name);
            return "\\" + string.Join('\\', parts);
        }
    }

    public bool IsHidden => (Attributes & FileTreeAttributes.Hidden) != 0;

    public bool IsSystem => (Attributes & FileTreeAttributes.System) != 0;

    public bool IsCompressed => (Attributes & FileTreeAttributes.Compressed) != 0;

    public bool IsEncrypted => (Attributes & FileTreeAttributes.Encrypted) != 0;

    public bool HasAlternateStreams => (Attributes & FileTreeAttributes.AlternateStreams) != 0 || Streams.Count > 0;

    /// <summary>Put a node in this one, taking it out of the folder it was in.</summary>
    public void Add(FileTreeNode child)
    {
        ArgumentNullException.ThrowIfNull(child);
        child.Parent?.Remove(child);
        child.Parent = this;
        _children.Add(child);
    }

    /// <summary>Take a node out of this one.</summary>
    public bool Remove(FileTreeNode child)
    {
        if (!_children.Remove(child))
            return false;
        child.Parent = null;
        return true;
    }

    /// <summary>Put what the node holds in the given order.</summary>
    internal void SortChildren(Comparison<FileTreeNode> order) => _children.Sort(order);

    public override string ToString() => Name;
}
