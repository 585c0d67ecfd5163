using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Media;

using DataRecoveryPro.App;
using DataRecoveryPro.App.Localization;
using DataRecoveryPro.Core.Recovery;
using DataRecoveryPro.Core.Safety;
using DataRecoveryPro.Core.Scanning;
using DataRecoveryPro.App.Controls;

using MahApps.Metro.IconPacks;

namespace DataRecoveryPro.App;

/// <summary>One line of the results tree — any node, at any level of it.</summary>
public sealed class FolderNode : ObservableObject
{
    private bool? _isChecked = false;

    /// <summary>What a tally saw — cleared before one runs and summed up the tree afterwards
    /// (see ClearTallies and SumTallies).</summary>
    internal int TallyFiles;
    internal int TallyTicked;
    internal long TallyBytes;

    public FolderNode(string name, string path, ResultNodeKind kind = ResultNodeKind.Folder)
    {
        Name = name;
        Path = path;
        Kind = kind;
        Children = new ObservableCollection<FolderNode>();

        // An empty line instead of null, so bindings never have to guess.
        SubLabel = "";
        ToolTipText = "";
    }

    /// <summary>The node's own label, shown as is.</summary>
    public string Name { get; }

    public override string ToString() => Name;

    public string Path { get; }
    public ResultNodeKind Kind { get; }

    public string? VolumeKey { get; init; }

    /// <summary>The partition itself, for a partition node.</summary>
    public ScannedVolume? Volume { get; init; }

    /// <summary>The type of files a category node holds.</summary>
    public FileCategory? Category { get; init; }

    /// <summary>The extension an extension node groups by.</summary>
    public string? Extension { get; init; }

    public ObservableCollection<FolderNode> Children { get; }
    public FolderNode? Parent { get; internal set; }

    public bool IsSelected { get => _isSelected; set => Set(ref _isSelected, value); }
    private bool _isSelected;

    /// <summary>The child count (where there are children), the file count and, where there are any, the bytes.</summary>
    public string ContentsText
    {
        get
        {
            string files = RecoverViewModel.FilesText(Count);
            // For example, "3 Folders · 120 files · 35.2 MB". A node without children shows only
            // the file count, and the bytes part is left off at zero or below.
            string text = Children.Count > 0 ? ChildCountText(Children.Count) + " · " + files : files;
            return Bytes <= 0 ? text : text + " · " + DestinationGuard.FormatBytes(Bytes);
        }
    }

    /// <summary>The children of a node counted in the words its kind uses for them.</summary>
    private string ChildCountText(int n) => Kind switch
    {
        ResultNodeKind.Device => n == 1 ? Loc.T("1 Partition") : Loc.F("{0} Partitions", n),
        ResultNodeKind.RawRoot => n == 1 ? Loc.T("1 Kind") : Loc.F("{0:N0} Kinds", n),
        ResultNodeKind.Category => n == 1 ? Loc.T("1 Type") : Loc.F("{0:N0} Types", n),
        ResultNodeKind.CctvCamera => n == 1 ? Loc.T("1 Day") : Loc.F("{0:N0} Days", n),
        ResultNodeKind.CctvDay => n == 1 ? Loc.T("1 Session") : Loc.F("{0:N0} Sessions", n),
        _ => n == 1 ? Loc.T("1 Folder") : Loc.F("{0:N0} Folders", n),
    };

    /// <summary>
    /// Label, CountSuffix, CountText, ContentsText and NodeToolTip are all built from Count, so
    /// each is raised whenever it changes.
    /// </summary>
    public int Count { get => _count; set { if (Set(ref _count, value)) { Raise(nameof(Label)); Raise(nameof(CountSuffix)); Raise(nameof(CountText)); Raise(nameof(ContentsText)); Raise(nameof(NodeToolTip)); } } }
    private int _count;

    /// <summary>
    /// SizeText, ContentsText and NodeToolTip are built from Bytes, so each is raised whenever it
    /// changes.
    /// </summary>
    public long Bytes { get => _bytes; set { if (Set(ref _bytes, value)) { Raise(nameof(SizeText)); Raise(nameof(ContentsText)); Raise(nameof(NodeToolTip)); } } }
    private long _bytes;

    /// <summary><see cref="Bytes"/>, readable — "35.2 MB".</summary>
    public string SizeText => DestinationGuard.FormatBytes(Bytes);

    /// <summary>A folder of deleted files whose own folder was deleted too.</summary>
    public bool IsLost { get; init; }

    public bool InFolderTree { get; init; }

    /// <summary>The name with its file count beside it — the name alone for a partition that could not be read.</summary>
    public string Label => Kind == ResultNodeKind.Volume && Volume is { Readable: false } ? Name : $"{Name}  ({Count:N0})";
    /// <summary>
    /// This is the part of Label after the name, so the two give the same result for an unreadable
    /// partition.
    /// </summary>
    public string CountSuffix => Kind == ResultNodeKind.Volume && Volume is { Readable: false } ? "" : $"  ({Count:N0})";

    /// <summary>A second, smaller line under the name.</summary>
    public string SubLabel { get; init; }
    public bool HasSubLabel => SubLabel.Length > 0;

    /// <summary>A caption set for the whole node; "" falls back to name and contents (see <see cref="NodeToolTip"/>).</summary>
    public string ToolTipText { get; init; }

    /// <summary>
    /// A set ToolTipText always wins, even for a lost folder.
    /// </summary>
    public string NodeToolTip => ToolTipText.Length > 0 ? ToolTipText : IsLost
        ? $"{ShownName}\n{ContentsText}\n\n{Loc.T("Deleted files whose folder was deleted too. Any part of their path that is still known is kept below.")}"
        : $"{ShownName}\n{ContentsText}";

    private string ShownName => Loc.Instance.TranslateExact(Name);

    public bool IsRoot => Parent is null;

    /// <summary>The asset icon shown beside the name instead of the symbol, where the kind has one.</summary>
    public ImageSource? Icon => Kind switch
    {
        ResultNodeKind.Folder when IsLost => null,
        ResultNodeKind.Folder => ShellIcons.Folder,
        ResultNodeKind.Extension => ShellIcons.ForExtension(Extension),
        ResultNodeKind.Category => ShellIcons.ForExtension(Category switch
        {
            FileCategory.Photo => "jpg", FileCategory.Video => "mp4", FileCategory.Audio => "mp3",
            FileCategory.Document => "docx", FileCategory.Archive => "zip", FileCategory.Email => "eml",
            _ => ""
        }),
        ResultNodeKind.RawRoot => ShellIcons.Folder,
        _ => null,
    };

    public bool HasIcon => Icon is not null;

    /// <summary>The small symbol beside the node's name.</summary>
    public string Glyph => Kind switch
    {
        ResultNodeKind.Device => "Harddisk",
        ResultNodeKind.Volume => Volume is { IsEncrypted: true }
            ? "LockOutline" : Volume is { Readable: false } ? "HarddiskRemove" : "DatabaseOutline",
        ResultNodeKind.RawRoot => "FileFind",
        ResultNodeKind.Category => RecoverViewModel.GlyphFor(Category ?? FileCategory.Other),
        ResultNodeKind.Folder when IsLost => "FolderAlertOutline",
        ResultNodeKind.CctvRoot or ResultNodeKind.CctvCamera => "Cctv",
        ResultNodeKind.CctvDay => "CalendarOutline",
        ResultNodeKind.CctvSession => "Filmstrip",
        ResultNodeKind.CctvGroup => Path switch
        {
            "cctv/damaged" => "AlertOutline",
            "cctv/unclassified" => "HelpCircleOutline",
            "cctv/duplicates" => "ContentDuplicate",
            _ => "FolderOutline",
        },
        _ => "FolderOutline",
    };

    public string GlyphBrushKey
    {
        get
        {
            // An encrypted partition shows the warning colour, whether or not it was read.
            if (Kind == ResultNodeKind.Volume && Volume is { } v)
            {
                return v.IsEncrypted ? "WarningBrush" : v.Readable ? "PrimaryBrush" : "TextTertiaryBrush";
            }
            // A damaged CCTV group shares the warning colour with lost folders.
            return IsLost || Path == "cctv/damaged" ? "WarningBrush" : "PrimaryBrush";
        }
    }

    public bool IsExpanded { get => _isExpanded; set => Set(ref _isExpanded, value); }
    private bool _isExpanded;

    /// <summary>Told whenever the user's tick on this node changes.</summary>
    internal System.Action<FolderNode, bool>? OnChecked { get; set; }

    /// <summary>Setting null toggles the tick; any change is passed on to <see cref="OnChecked"/>.</summary>
    public bool? IsChecked
    {
        get => _isChecked;
        set
        {
            // A null from a three-state check box flips the tick, so the setter only ever stores
            // true or false. A null (partly ticked) state comes only through SetCheckedQuietly.
            bool select = value ?? !_isChecked.GetValueOrDefault();
            if (_isChecked == select) return;
            _isChecked = select;
            Raise(nameof(IsChecked));
            // This is called only when the user's own change alters the tick. If the tick is set
            // to the value it already has, nothing is raised.
            OnChecked?.Invoke(this, select);
        }
    }

    /// <summary>Shows a check's state without telling <see cref="OnChecked"/>.</summary>
    internal void SetCheckedQuietly(bool? value)
    {
        if (_isChecked == value) return;
        _isChecked = value;
        Raise(nameof(IsChecked));
    }

    public string CountText => Count.ToString("N0");

    /// <summary>This node and every node below it, parents before their children.</summary>
    internal IEnumerable<FolderNode> Descendants()
    {
        yield return this;
        foreach (var child in Children)
            foreach (var node in child.Descendants())
                yield return node;
    }

    /// <summary>
    /// The node in this subtree at the same place as <paramref name="old"/> — the same kind, tree,
    /// volume, path (compared without case), type and extension — from another build of the tree;
    /// null when the rebuilt tree no longer has it.
    /// </summary>
    internal FolderNode? Matches(FolderNode old) =>
        Descendants().FirstOrDefault(n => n.Kind == old.Kind && n.InFolderTree == old.InFolderTree
            && n.VolumeKey == old.VolumeKey && n.Category == old.Category && n.Extension == old.Extension
            && string.Equals(n.Path, old.Path, StringComparison.OrdinalIgnoreCase));

    /// <summary>Whether this node sits in the CCTV branch: it or one of its parents is a CCTV node.</summary>
    internal bool IsCctvBranch
    {
        get
        {
            for (FolderNode? n = this; n is not null; n = n.Parent)
                if (n.Kind is ResultNodeKind.CctvRoot or ResultNodeKind.CctvGroup or ResultNodeKind.CctvDay
                        or ResultNodeKind.CctvCamera or ResultNodeKind.CctvSession)
                    return true;
            return false;
        }
    }

    /// <summary>
    /// Whether <paramref name="node"/> lies on this node's path: it is this node or one of its
    /// parents, or a folder of the same volume whose path this node's path runs through.
    /// </summary>
    internal bool IsInPath(FolderNode node)
    {
        if (IsWithin(node)) return true;
        if (node.Kind != ResultNodeKind.Folder || node.VolumeKey != VolumeKey || string.IsNullOrEmpty(node.Path)) return false;
        return string.Equals(Path, node.Path, StringComparison.OrdinalIgnoreCase)
            || Path.StartsWith(node.Path.TrimEnd('/', '\\') + "/", StringComparison.OrdinalIgnoreCase)
            || Path.StartsWith(node.Path.TrimEnd('/', '\\') + "\\", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Whether this node is the given one or lies somewhere under it.</summary>
    internal bool IsWithin(FolderNode node)
    {
        // The node itself counts as within itself.
        for (FolderNode? n = this; n is not null; n = n.Parent)
            if (n == node) return true;
        return false;
    }

    /// <summary>
    /// Run this before a tally. SumTallies adds on top of what is already there, so summing twice
    /// without clearing counts children twice.
    /// </summary>
    internal void ClearTallies()
    {
        TallyFiles = TallyTicked = 0;
        TallyBytes = 0;
        foreach (FolderNode child in Children) child.ClearTallies();
    }

    /// <summary>
    /// Children are summed first, so each node adds totals that already include everything beneath
    /// them. A node's own tally is kept and added to, not replaced.
    /// </summary>
    internal void SumTallies()
    {
        foreach (FolderNode child in Children)
        {
            child.SumTallies();
            TallyFiles += child.TallyFiles;
            TallyTicked += child.TallyTicked;
            TallyBytes += child.TallyBytes;
        }
    }
}

/// <summary>One segment of a location bar: its name and, where there is one, the node to go back to.</summary>
public sealed record Crumb(string Name, FolderNode? Node, bool IsFirst = false, bool IsLast = false)
{
    /// <summary>
    /// The last crumb is the current location, so it is never a link, even when it has a node.
    /// </summary>
    public bool IsLink => Node is not null && !IsLast;

    public override string ToString() => Name;
}

/// <summary>One line of the partition table.</summary>
public sealed class VolumeRow
{
    public VolumeRow(ScannedVolume volume) => Model = volume;

    public ScannedVolume Model { get; }

    /// <summary>The partition's name, with its label beside it where it has one.</summary>
    public string Title
    {
        get
        {
            string note = Model.Label ?? "";
            return note.Length > 0 ? DriveDescription.PartitionName(Model.Title) + " · " + note : DriveDescription.PartitionName(Model.Title);
        }
    }
    public string FileSystem => Model.FileSystem;

    public string SizeText => Model.Length > 0 ? DestinationGuard.FormatBytes(Model.Length) : Loc.T("Size Not Stated");

    /// <summary>Where the partition starts, in bytes and in 512-byte sectors.</summary>
    public string OffsetText => Loc.F("Starts At {0} (Sector {1:N0})",
        DestinationGuard.FormatBytes(Model.StartOffset), Model.StartOffset / 512);

    public string Detail => Model.Detail ?? "";

    /// <summary>
    /// Encrypted is chosen only when the partition was also not read. An encrypted partition that
    /// was read falls through to Lost or Read.
    /// </summary>
    public string StateText => Loc.T(Model is { IsEncrypted: true, Readable: false } ? "Encrypted"
        : Model is { Readable: false } ? "Recognised, Not Read"
        : Model is { Lost: true } ? "Lost Partition" : "Read");

    public string StateBrushKey => Model is { IsEncrypted: true, Readable: false } ? "WarningBrush"
        : Model is { Readable: false } ? "TextTertiaryBrush"
        : Model is { Lost: true } ? "InfoBrush" : "SuccessBrush";

    /// <summary>
    /// Counts are shown only for a partition that was read. Otherwise a dash stands in.
    /// </summary>
    public string CountText => Model.Readable ? Loc.F("{0:N0} Files · {1:N0} Deleted", Model.FileCount, Model.DeletedCount) : "—";
    public string Glyph => Model.IsEncrypted ? "LockOutline" : Model.Readable ? "DatabaseOutline" : "HarddiskRemove";
}

/// <summary>One folder or file of a recovery tree, and — for a folder — the counts of what's under it.
/// <see cref="IsFolder"/> says which.</summary>
public sealed class RecoveryTreeNode : ObservableObject
{
    private readonly long _size;
    private bool _isExpanded;
    private RecoveryItemState _state;
    private string _note;
    internal int Total;
    private int _done;
    private int _problems;

    public ObservableCollection<RecoveryTreeNode> Children { get; } = new();

    public RecoveryTreeNode(string name, bool isFolder, RecoveryTreeNode? parent, long size = 0)
    {
        Name = name;
        IsFolder = isFolder;
        Parent = parent;
        _size = size;
    }

    public string Name { get; }

    /// <summary>A folder's name translated; a file's as it is.</summary>
    public string ShownName => IsFolder ? Loc.Instance.TranslateExact(Name) : Name;
    public bool IsFolder { get; }
    public RecoveryTreeNode? Parent { get; }

    public string SizeText => IsFolder ? "" : DestinationGuard.FormatBytes(_size);

    public bool IsExpanded { get => _isExpanded; set => Set(ref _isExpanded, value); }

    public RecoveryItemState State
    {
        get => _state;
        set { if (Set(ref _state, value)) { Raise(nameof(StateText)); Raise(nameof(Tone)); Raise(nameof(Glyph)); } }
    }

    public string Note { get => _note; set => Set(ref _note, value); }

    /// <summary>A folder's "2 Of 5", or a file's own word for its state.</summary>
    public string StateText => IsFolder ? Loc.F("{0:N0} Of {1:N0}", _done, Total) : Loc.T(State switch
    {
        RecoveryItemState.Waiting => "Waiting",
        RecoveryItemState.Copying => "Copying",
        RecoveryItemState.Recovered => "Recovered",
        RecoveryItemState.Partial => "Partial",
        RecoveryItemState.Failed => "Failed",
        RecoveryItemState.Skipped => "Skipped",
        _ => "Already There",   // AlreadyThere
    });

    /// <summary>
    /// Any problem outweighs completion. A folder with no files has done == Total (0 == 0), so it
    /// shows Success.
    /// </summary>
    public Tone Tone => IsFolder ? (_problems > 0 ? Tone.Danger : _done == Total ? Tone.Success : Tone.Neutral)
        : State switch
        {
            RecoveryItemState.Copying => Tone.Primary,
            RecoveryItemState.Recovered => Tone.Success,
            RecoveryItemState.Partial or RecoveryItemState.AlreadyThere => Tone.Warning,
            RecoveryItemState.Failed => Tone.Danger,
            _ => Tone.Neutral,      // Waiting, Skipped
        };

    /// <summary>A folder's symbol (open while any of its files hasn't finished, a check once every one has)
    /// or a file's state's symbol.</summary>
    public PackIconMaterialKind Glyph => IsFolder ? (_done == Total && Total > 0 ? PackIconMaterialKind.FolderCheckOutline : PackIconMaterialKind.FolderOpenOutline)
        : State switch
        {
            RecoveryItemState.Waiting => PackIconMaterialKind.ClockOutline,
            RecoveryItemState.Copying => PackIconMaterialKind.ProgressDownload,
            RecoveryItemState.Recovered => PackIconMaterialKind.CheckCircleOutline,
            RecoveryItemState.Partial => PackIconMaterialKind.AlertCircleOutline,
            RecoveryItemState.Failed => PackIconMaterialKind.CloseCircleOutline,
            RecoveryItemState.Skipped => PackIconMaterialKind.MinusCircleOutline,
            _ => PackIconMaterialKind.FileSyncOutline,   // AlreadyThere
        };

    internal void CountFinished(bool problem)
    {
        // This starts at the parent, so the file's own node is not counted. Each ancestor's done
        // count rises by one per finished file until it reaches its Total.
        for (var p = Parent; p is not null; p = p.Parent)
        {
            p._done++;
            if (problem) p._problems++;
            p.Raise(nameof(StateText));
            p.Raise(nameof(Tone));
            p.Raise(nameof(Glyph));
        }
    }
}

/// <summary>The tree of a recovery run, plus its running tallies, driven one file at a time.</summary>
public sealed class RecoveryTree : ObservableObject
{
    /// <summary>
    /// Lookups are by reference, so two equal-looking files stay two separate entries. Start and
    /// Finish must be passed the same instances that Build was given.
    /// </summary>
    private readonly Dictionary<RecoverableFile, RecoveryTreeNode> _files = new(ReferenceEqualityComparer.Instance);
    private RecoveryTreeNode? _copying;

    /// <summary>One folder node per path segment of each file, created the first time a file names it, and
    /// one node per file under its folder; then sorted (folders before files, each group by name) at every
    /// level, and a level with only one child opened.</summary>
    public static RecoveryTree Build(IReadOnlyList<RecoverableFile> files, Func<RecoverableFile, IReadOnlyList<string>> folderOf)
    {
        var tree = new RecoveryTree();
        var root = new RecoveryTreeNode("", true, null);
        var folders = new Dictionary<(RecoveryTreeNode Parent, string Name), RecoveryTreeNode>();

        foreach (var file in files)
        {
            RecoveryTreeNode parent = root;
            foreach (var segment in folderOf(file) ?? Array.Empty<string>())
            {
                if (string.IsNullOrWhiteSpace(segment)) continue;
                // Segments that differ only in case share one node under the same parent, so
                // "Photos" and "PHOTOS" merge. The node keeps the spelling of the first file that
                // named it.
                var key = (parent, segment.ToUpperInvariant());   // Windows' own folder names are case-insensitive
                if (!folders.TryGetValue(key, out var folder))
                {
                    // Top-level folders get a null Parent rather than root, so the upward walks in
                    // Total counting and CountFinished stop below the unnamed root. The root never
                    // tallies or shows.
                    folder = new RecoveryTreeNode(segment, true, ReferenceEquals(parent, root) ? null : parent);
                    folders[key] = folder;
                    parent.Children.Add(folder);
                }
                parent = folder;
            }

            var leaf = new RecoveryTreeNode(file.Name, false, ReferenceEquals(parent, root) ? null : parent, file.SizeInBytes);
            parent.Children.Add(leaf);
            tree._files[file] = leaf;
            // Every folder above the file counts it. A file three levels deep adds 1 to the Total
            // of each of its three folders.
            for (var tallied = leaf.Parent; tallied is not null; tallied = tallied.Parent) tallied.Total++;
        }

        // A node is opened only when asked to. Its children are asked only if they are its sole
        // child, so a chain of single folders opens all the way down and wider levels stay closed.
        void SortAndOpen(RecoveryTreeNode node, bool open)
        {
            if (!node.IsFolder) return;
            var childrenOrder = Sorted(node.Children);
            // The sort is rebuilt into the same collection, so any binding held on Children stays
            // valid.
            node.Children.Clear();
            foreach (var child in childrenOrder) node.Children.Add(child);
            node.IsExpanded = open;
            var onlyChild = node.Children.Count == 1;
            foreach (var child in node.Children) SortAndOpen(child, onlyChild);
        }

        static List<RecoveryTreeNode> Sorted(IEnumerable<RecoveryTreeNode> nodes)
            => nodes.OrderBy(v => v.IsFolder ? 0 : 1).ThenBy(x => x.Name, StringComparer.CurrentCultureIgnoreCase).ToList();

        foreach (var row in Sorted(root.Children)) tree.Roots.Add(row);
        // Every top-level row starts open, whatever their number.
        foreach (var row in tree.Roots) SortAndOpen(row, true);

        // Every file starts as waiting. Each Finish that is counted takes one off.
        tree.Waiting = files.Count;
        return tree;
    }

    public ObservableCollection<RecoveryTreeNode> Roots { get; } = new();

    public int Waiting { get; private set; }
    public int Recovered { get; private set; }
    public int Partial { get; private set; }
    public int Failed { get; private set; }
    public int Skipped { get; private set; }

    /// <summary>One line, "2 Recovered · 1 Partial · …".</summary>
    public string SummaryText => Loc.F("{0:N0} Recovered · {1:N0} Partial · {2:N0} Failed · {3:N0} Not Copied · {4:N0} Waiting", Recovered, Partial, Failed, Skipped, Waiting);

    /// <summary>Marks a file as being copied; the one copied before it, if still marked so, goes back to waiting.</summary>
    public void Start(RecoverableFile file)
    {
        // A file that was started but never finished goes back to waiting, so at most one node
        // shows as copying. If the new file is unknown, no node is marked and _copying keeps
        // pointing at the old one.
        if (_copying is { State: RecoveryItemState.Copying } previous) previous.State = RecoveryItemState.Waiting;
        if (!_files.TryGetValue(file, out var node)) return;
        node.State = RecoveryItemState.Copying;
        _copying = node;
    }

    /// <summary>Records a file's outcome, once, and counts it in the tallies and up its folders.</summary>
    public void Finish(RecoveredFileResult result)
    {
        if (_files.TryGetValue(result.Source, out var node) &&
            node.State is RecoveryItemState.Waiting or RecoveryItemState.Copying)
        {
            node.State = result.Outcome switch
            {
                RecoveryOutcome.Recovered => RecoveryItemState.Recovered,
                RecoveryOutcome.Partial => RecoveryItemState.Partial,
                RecoveryOutcome.Failed => RecoveryItemState.Failed,
                _ when result.Note == "This file was already in the destination folder (same name and size), so it was left as it was and not copied again." => RecoveryItemState.AlreadyThere,
                _ => RecoveryItemState.Skipped,
            };
            node.Note = result.Note;
            Waiting--;
            switch (node.State)
            {
                case RecoveryItemState.Recovered: Recovered++; break;
                case RecoveryItemState.Partial: Partial++; break;
                case RecoveryItemState.Failed: Failed++; break;
                // AlreadyThere is counted with Skipped, under "Not Copied".
                default: Skipped++; break;
            }
            // Anything other than Recovered, including Skipped and AlreadyThere, counts as a
            // problem for every folder above the file.
            node.CountFinished(node.State != RecoveryItemState.Recovered);
            Raise(nameof(SummaryText));
        }
    }
}
