using System;
using System.IO;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using DataRecoveryPro.App.Localization;
using DataRecoveryPro.Core.Diagnostics;
using DataRecoveryPro.Core.Organizing.Cctv;
using DataRecoveryPro.Core.Recovery;
using DataRecoveryPro.Core.Scanning;

namespace DataRecoveryPro.App;

public sealed partial class RecoverViewModel : ObservableObject
{
    public bool HasScanVolumes => ScanVolumes.Count > 0;

    private void SetVolumes(IReadOnlyList<ScannedVolume> volumes)
    {
        _volumes = volumes;
        ScanVolumes.Clear();
        foreach (var v in volumes.OrderBy(v => v.StartOffset))
        {
            ScanVolumes.Add(new VolumeRow(v));
        }
        Raise(nameof(HasScanVolumes));
        Raise(nameof(VolumesSummaryText));
        Raise(nameof(EncryptedVolumeNote));
        Raise(nameof(HasEncryptedVolumeNote));
    }

    /// <summary>"16 partitions" — the Select Files headline counts what the scan found by number:
    /// how many partitions and volumes there are.</summary>
    public string VolumesSummaryText => ScanVolumes.Count switch
    {
        0 => "No Partitions Identified Yet",
        1 => "1 Partition Or Volume",
        var n => Loc.F("{0} Partitions Or Volumes", n),
    };

    /// <summary>An encrypted volume that could not be read is not empty — it holds files that
    /// nothing here can list. Saying "nothing found" would be wrong.</summary>
    public string EncryptedVolumeNote
    {
        get
        {
            var locked = _volumes.Where(v => v.IsEncrypted && !v.Readable).ToList();
            if (locked.Count == 0)
            {
                return "";
            }

            var which = string.Join(", ", locked.Select(v => v.Title + " (" + v.FileSystem + ")"));
            return Loc.F(
                "Encrypted and not read: {0}. Its files cannot be listed until it is unlocked — BitLocker can be unlocked here with its password or recovery key; other encryption needs its own software.",
                which);
        }
    }

    public bool HasEncryptedVolumeNote => EncryptedVolumeNote.Length > 0;

    /// <summary>The found files grouped by kind, then by extension
    /// — the tree the Select Files type list walks.</summary>
    public ObservableCollection<FolderNode> TypeRoots { get; } = [];

    public bool ShowRawEmptyNote => ShowTypeList && TypeRoots.Count == 0 && !IsScanning;

    public FolderNode SelectedTypeNode
    {
        get => _selectedTypeNode;
        set
        {
            // When nothing was selected before, the first type root counts as the previous node,
            // so it is remembered as the place to return to.
            var previous = _selectedTypeNode ?? TypeRoots.FirstOrDefault();
            if (!Set(ref _selectedTypeNode, value))
            {
                return;
            }
            if (value != null && previous != value)
            {
                Remember(previous);
            }
            RefreshFilter();
            Raise(nameof(ResultsBreadcrumb));
        }
    }

    public bool IncludeFileSystemFilesInTypes
    {
        get => _includeFileSystemFilesInTypes;
        set
        {
            if (!Set(ref _includeFileSystemFilesInTypes, value))
            {
                return;
            }
            // The tab composed from these files changes shape; a selection in the old one
            // names a node that is about to leave the tree.
            _selectedTypeNode = null;
            Raise(nameof(SelectedTypeNode));
            BuildTreesAsync();
        }
    }

    public bool IncludeSubfolders
    {
        get => _includeSubfolders;
        set
        {
            if (Set(ref _includeSubfolders, value))
            {
                RefreshFilter();
            }
        }
    }

    public IReadOnlyList<string> StatusFilters { get; }

    public int StatusFilterIndex
    {
        get => _statusFilterIndex;
        set
        {
            if (Set(ref _statusFilterIndex, value))
            {
                RefreshFilter();
            }
        }
    }

    public bool HasExistingFiles => Files.Any(f => f.Model.Exists || f.IsRepaired || f.IsDamaged || !f.Model.SelectedByDefault);

    /// <summary>The drive whose details should be shown on Select Files — the volume node
    /// open in the folder tree.</summary>
    public VolumeRow SelectedVolumeRow
    {
        get
        {
            if (!ShowFolderTree || CurrentFolderNode is not { Kind: ResultNodeKind.Volume } folder)
            {
                return null;
            }
            return FindVolumeRow(folder.VolumeKey);
        }
    }

    public bool HasSelectedVolumeRow => SelectedVolumeRow != null;

    private VolumeRow FindVolumeRow(string key)
    {
        return key == null ? null : ScanVolumes.FirstOrDefault(v => v.Model.Key == key);
    }

    /// <summary>Everything the two trees are built from, read off the view model
    /// — captured once, handed to BuildTrees or to the background build (3GB9).</summary>
    private TreeInput CaptureTreeInput() => new(
        [.. Files],
        [.. _volumes],
        _lastFileSystem,
        SelectedVolume?.CardTitle,
        _cctvCatalog,
        IncludeFileSystemFilesInTypes,
        CategoryChoices.ToDictionary(c => c.Category, c => c.Label));

    private void BuildTrees()
    {
        // The input is captured on the UI thread and composition reads only this snapshot, never
        // the live collections. That is what allows ComposeTrees to run on another thread.
        var input = CaptureTreeInput();
        ShowTrees(input, ComposeTrees(input));
        // The synchronous build also bumps the generation, so any background build still in flight
        // is discarded when it completes.
        _treeGeneration++;
    }

    /// <summary>The same composition off the UI thread, shown only when it is still the
    /// newest — a filter change while it runs builds again and supersedes it (3GB9).</summary>
    private async Task<bool> BuildTreesAsync()
    {
        var input = CaptureTreeInput();
        // The generation is claimed before the await, so each call's number is unique and
        // increasing. The last caller to start always wins.
        var generation = ++_treeGeneration;
        var trees = await Task.Run(() => ComposeTrees(input));
        // Task.Run hands back to the UI thread only after ComposeTrees finishes, and a newer
        // BuildTrees or BuildTreesAsync may have bumped the generation meanwhile. In that case
        // this result is stale and is dropped, so an older build can never overwrite a newer one.
        if (generation != _treeGeneration)
        {
            return false;
        }
        ShowTrees(input, trees);
        return true;
    }

    private static ComposedTrees ComposeTrees(TreeInput input)
    {
        var trees = new ComposedTrees(input.Files.Count);
        ComposeFolderTree(input, trees);
        ComposeCctvBranch(input, trees);
        ComposeTypeTree(input, trees);
        return trees;
    }

    private void ShowTrees(TreeInput input, ComposedTrees trees)
    {
        // Phase timings for the show path (#3HB5), logged when it is slow.
        var t0 = Stopwatch.GetTimestamp();
        // Leaves from the previous trees are cleared first. Rows that are in Files but not in the
        // snapshot would otherwise keep pointing at nodes that are about to leave the tree.
        foreach (var f in Files)
        {
            f.TreeLeaf = null;
            f.TypeLeaf = null;
            f.CctvLeaf = null;
        }

        // The leaf arrays are indexed by position in input.Files, so index i here must be the same
        // row the composer saw at index i.
        for (var i = 0; i < input.Files.Count; i++)
        {
            var f = input.Files[i];
            f.TreeLeaf = trees.TreeLeaves[i];
            f.TypeLeaf = trees.TypeLeaves[i];
            f.CctvLeaf = trees.CctvLeaves[i];
        }

        var t1 = Stopwatch.GetTimestamp();
        var previousFolder = _selectedFolder;
        var previousType = _selectedTypeNode;
        // A folder or file type the user expanded stays expanded, found again by where it is
        // rather than which instance holds it.
        var places = new HashSet<(ResultNodeKind, bool, string, string, FileCategory?, string)>();
        // Expanded places must be collected before the roots are cleared. Clearing first would
        // lose the old nodes and their IsExpanded state.
        foreach (var node in FolderRoots.Concat(TypeRoots))
        {
            CollectExpanded(node, places);
        }

        FolderRoots.Clear();
        foreach (var n in trees.FolderRoots)
        {
            FolderRoots.Add(n);
        }

        TypeRoots.Clear();
        foreach (var n in trees.TypeRoots)
        {
            TypeRoots.Add(n);
        }

        if (places.Count > 0)
        {
            foreach (var node in FolderRoots.Concat(TypeRoots))
            {
                Expand(node, places);
            }
        }

        Raise(nameof(ShowRawEmptyNote));
        // A folder the rebuild discarded must not keep the screen — Select Files would keep
        // asking about something that is no longer there.
        _history.Clear();
        // The backing fields are written directly rather than through the setters. The setters
        // would call Remember and RefreshFilter against a half-updated state, and RefreshFilter
        // runs once below anyway.
        _selectedFolder = Reopen(FolderRoots, previousFolder);
        _selectedTypeNode = Reopen(TypeRoots, previousType);
        Raise(nameof(SelectedFolder));
        Raise(nameof(SelectedTypeNode));
        var t3 = Stopwatch.GetTimestamp();
        // The new nodes have no OnChecked handler until they are wired. Wiring must come before
        // RefreshNodeChecks so that check changes reach SetNodeChecked.
        WireNodeChecks();
        RefreshNodeChecks();
        var t4 = Stopwatch.GetTimestamp();
        // The filter is reapplied after the rebuild so the list follows the new trees.
        RefreshFilter();
        var t5 = Stopwatch.GetTimestamp();
        var totalMs = Stopwatch.GetElapsedTime(t0, t5).TotalMilliseconds;
        // Only slow passes are logged. For example, 120 ms for leaves plus 250 ms for everything
        // else gives 370 ms, which is at or above the 300 ms threshold and gets logged.
        if (totalMs >= 300)
        {
            AuditLog.Info("recover", $"Trees shown in {totalMs:N0} ms: leaves {Ms(t0, t1)}, roots and expand {Ms(t1, t3)}, checks {Ms(t3, t4)}, filter {Ms(t4, t5)} ({input.Files.Count:N0} files).");
        }
        Raise(nameof(HasExistingFiles));
        Raise(nameof(SelectedVolumeRow));
        Raise(nameof(CanOrganizeCctv));
        Raise(nameof(HasSelectedVolumeRow));
        RaiseBrowse();
    }

    private static string Ms(long from, long to) => $"{Stopwatch.GetElapsedTime(from, to).TotalMilliseconds:N0} ms";

    /// <summary>Where a folder is, ignoring which collection instance it sits in.</summary>
    private static (ResultNodeKind, bool, string, string, FileCategory?, string) PlaceOf(FolderNode node) =>
        (node.Kind, node.InFolderTree, node.VolumeKey, (node.Path ?? "").ToUpperInvariant(), node.Category, node.Extension);

    private static void CollectExpanded(FolderNode node, HashSet<(ResultNodeKind, bool, string, string, FileCategory?, string)> into)
    {
        // Descent stops at a collapsed node, so an expanded child under a collapsed parent is not
        // remembered.
        if (!node.IsExpanded)
        {
            return;
        }
        into.Add(PlaceOf(node));
        foreach (var child in node.Children)
        {
            CollectExpanded(child, into);
        }
    }

    private static void Expand(FolderNode node, HashSet<(ResultNodeKind, bool, string, string, FileCategory?, string)> places)
    {
        if (places.Contains(PlaceOf(node)))
        {
            node.IsExpanded = true;
        }
        foreach (var child in node.Children)
        {
            Expand(child, places);
        }
    }

    /// <summary>The folder to open after a rebuild: the one that was open if still there,
    /// with its parents opened so it is visible in the tree.</summary>
    private static FolderNode Reopen(IEnumerable<FolderNode> roots, FolderNode old)
    {
        if (old == null)
        {
            return null;
        }
        foreach (var root in roots)
        {
            if (root.Matches(old) is { } found)
            {
                // Every ancestor is expanded so the reopened selection is visible. This applies
                // even to ancestors the user had collapsed.
                for (var p = found.Parent; p != null; p = p.Parent)
                {
                    p.IsExpanded = true;
                }
                found.IsSelected = true;
                return found;
            }
        }
        // Null means the old selection has no counterpart in the new tree, and the caller stores
        // that null as the current selection.
        return null;
    }

    private void WireNodeChecks()
    {
        void Wire(FolderNode node)
        {
            node.OnChecked = SetNodeChecked;
            foreach (var child in node.Children)
            {
                Wire(child);
            }
        }
        foreach (var root in FolderRoots)
        {
            Wire(root);
        }
        foreach (var root in TypeRoots)
        {
            Wire(root);
        }
    }

    private static void ComposeFolderTree(TreeInput input, ComposedTrees trees)
    {
        // One node per volume, then the folders scanned on it. More than one volume earns
        // a device level above them; a device with one volume shows that volume alone.
        static void AddFolders(FolderNode parent, ResultTreeNode tree, Dictionary<string, FolderNode> leaves)
        {
            foreach (var t in tree.Children)
            {
                var folder = new FolderNode(t.Name, t.Path, ResultNodeKind.Folder)
                {
                    VolumeKey = parent.VolumeKey,
                    Parent = parent,
                    IsLost = t.IsLost,
                };
                leaves[t.Path] = folder;
                parent.Children.Add(folder);
                AddFolders(folder, t, leaves);
            }
        }

        var all = input.Files;
        var contentFiles = new List<int>();
        var folderFiles = new List<int>();
        // Files found by any other discovery method go into neither list and get no folder-tree
        // leaf.
        for (var i = 0; i < all.Count; i++)
        {
            if (all[i].Model.Method == DiscoveryMethod.FileSystemRecord)
            {
                folderFiles.Add(i);
            }
            else if (all[i].Model.Method == DiscoveryMethod.Signature)
            {
                contentFiles.Add(i);
            }
        }

        // Every volume on the scanned media is a tab, whether or not the scan found
        // anything on it: the volume that is there to be recovered is the one that came
        // back empty, and a tab strip that drops it cannot be recovered from.
        if (contentFiles.Count == 0 && folderFiles.Count == 0 && input.Volumes.Count == 0)
        {
            return;
        }

        var volumeNodes = new List<FolderNode>();
        var volumeByKey = new Dictionary<string, FolderNode>(StringComparer.Ordinal);
        foreach (var v in input.Volumes.OrderBy(v => v.StartOffset))
        {
            var node = VolumeNode(v);
            volumeByKey[v.Key] = node;
            volumeNodes.Add(node);
        }

        // A null volume key is grouped under the empty string, because dictionary keys cannot be
        // null. It is mapped back to null on the synthesized node below.
        foreach (var group in folderFiles.GroupBy(i => all[i].Model.VolumeKey ?? ""))
        {
            // A group with a key that matches no listed volume gets a node of its own, so no
            // file-system file is ever left without a leaf.
            if (!volumeByKey.TryGetValue(group.Key, out var node))
            {
                // Found on a volume the scan did not list — named after the file system.
                var fs = input.LastFileSystem;
                // An empty or "unknown" file system falls back to the fixed label "File System".
                node = new FolderNode(fs is { Length: > 0 } && fs != "unknown" ? fs : "File System", "", ResultNodeKind.Volume)
                {
                    VolumeKey = group.Key.Length == 0 ? null : group.Key,
                };
                volumeByKey[group.Key] = node;
                volumeNodes.Add(node);
            }

            var indexes = group.ToList();
            var tree = ResultTree.BuildFolders(indexes.Select(i => (all[i].FolderKey, all[i].SizeInBytes)));
            // The empty key maps to the volume node itself, so files at the volume root land on
            // the volume. Lookups ignore case, just as folder matching later does.
            var leaves = new Dictionary<string, FolderNode>(StringComparer.OrdinalIgnoreCase) { [""] = node };
            AddFolders(node, tree, leaves);
            foreach (var i in indexes)
            {
                // A folder key with no entry in the built tree falls back to the volume node
                // instead of leaving the leaf null.
                trees.TreeLeaves[i] = leaves.GetValueOrDefault(all[i].FolderKey ?? "") ?? node;
            }
        }

        FolderNode contentNode = null;
        FolderNode device = null;
        // The device level appears only when there are two or more volume nodes, and that count
        // includes volumes synthesized from unlisted keys.
        if (volumeNodes.Count > 1)
        {
            // More than one volume on the device: the level appears, and the volumes sit
            // under it — Device › Volume › Folder (#-LVVII-2, NLVII-2-B).
            device = new FolderNode(input.DeviceTitle ?? "Scanned Device", "", ResultNodeKind.Device)
            {
                IsExpanded = true,
            };
            foreach (var v in volumeNodes)
            {
                v.Parent = device;
                device.Children.Add(v);
            }
            trees.FolderRoots.Add(device);
        }
        else
        {
            // With one volume or none, the volumes themselves are the roots.
            trees.FolderRoots.AddRange(volumeNodes);
        }

        // A single volume is opened, so the tree shows the result rather than a collapsed
        // chevron.
        if (volumeNodes.Count == 1)
        {
            volumeNodes[0].IsExpanded = true;
        }

        // Files found by content sit beside the volumes, under the device level when there
        // is one.
        if (contentFiles.Count > 0)
        {
            contentNode = ContentNode(input, contentFiles, device, trees.TreeLeaves);
            if (device != null)
            {
                device.Children.Add(contentNode);
            }
            else
            {
                trees.FolderRoots.Add(contentNode);
            }
        }
    }

    private static FolderNode ContentNode(TreeInput input, List<int> content, FolderNode device, FolderNode[] leaves)
    {
        // Its own root, apart from the file-type tab's — one branch cannot belong to two
        // parents.
        var contentNode = new FolderNode("Found By Content", null, ResultNodeKind.RawRoot)
        {
            Parent = device,
            InFolderTree = true,
            SubLabel = Loc.T("Files with no name or folder left, found by what is inside them"),
            IsExpanded = device == null,
        };
        AddTypeNodes(input, contentNode, content, inFolderTree: true, expanded: false, leaves);
        return contentNode;
    }

    /// <summary>Files grouped by kind and extension under a node — the same shape the
    /// file-type tree uses.</summary>
    private static void AddTypeNodes(TreeInput input, FolderNode root, List<int> files, bool inFolderTree, bool expanded, FolderNode[] leaves)
    {
        var all = input.Files;
        // Each extension is computed once per file, and the same array is reused both for grouping
        // and for the leaf lookup below.
        var extensions = new string[files.Count];
        for (var i = 0; i < files.Count; i++)
        {
            extensions[i] = ExtensionOf(all[files[i]].Name);
        }

        var byKind = new Dictionary<(FileCategory, string), FolderNode>();
        var groups = ResultTree.GroupByType(files.Select((i, k) => (all[i].Model.Category, extensions[k], all[i].SizeInBytes)));
        foreach (var group in groups)
        {
            var label = input.CategoryLabels.GetValueOrDefault(group.Category) ?? group.Category.ToString();
            var kind = new FolderNode(label, null, ResultNodeKind.Category)
            {
                Category = group.Category,
                Parent = root,
                InFolderTree = inFolderTree,
                IsExpanded = expanded,
            };
            foreach (var ext in group.Extensions)
            {
                var node = new FolderNode(ext.Extension.Length == 0 ? "No Extension" : ext.Extension.ToUpperInvariant(), null, ResultNodeKind.Extension)
                {
                    Category = group.Category,
                    Extension = ext.Extension,
                    Parent = kind,
                    InFolderTree = inFolderTree,
                };
                byKind[(group.Category, ext.Extension)] = node;
                kind.Children.Add(node);
            }
            root.Children.Add(kind);
        }

        for (var i = 0; i < files.Count; i++)
        {
            // A file whose category and extension pair has no node keeps a null leaf in this
            // array.
            if (byKind.TryGetValue((all[files[i]].Model.Category, extensions[i]), out var node))
            {
                leaves[files[i]] = node;
            }
        }
    }

    internal bool UnderContentNode(FoundFileViewModel f, FolderNode node)
    {
        // The folder tab and the file-type tab carry alike branches, so a node is told
        // apart by which tree it sits in.
        if (node.InFolderTree ? f.Model.Method != DiscoveryMethod.Signature : !InTypeTab(f))
        {
            return false;
        }
        return node.Kind switch
        {
            // The root matches whatever is in it, including files with no kind or no
            // extension at all.
            ResultNodeKind.RawRoot => true,
            ResultNodeKind.Category => f.Model.Category == node.Category,
            ResultNodeKind.Extension => f.Model.Category == node.Category && ExtensionOf(f.Name) == node.Extension,
            _ => false,
        };
    }

    private static FolderNode VolumeNode(ScannedVolume v)
    {
        var size = v.Length > 0 ? DataRecoveryPro.Core.Safety.DestinationGuard.FormatBytes(v.Length) : "";
        // Only the part of the title before " — " is used. If there is no separator, the whole
        // title is kept.
        var titlePart = v.Title.Split(" — ")[0];
        // The volume's label is added to its title unless the title already names it.
        var name = v.Label is { Length: > 0 } label && !titlePart.Contains(label, StringComparison.OrdinalIgnoreCase)
            ? titlePart + " · " + label
            : titlePart;
        name = DriveDescription.PartitionName(name);
        var sub = string.Join(" · ", new[] { v.FileSystem, size }.Where(s => s.Length > 0));
        // The suffix is "Lost" only for a readable volume. An unreadable one is marked "Encrypted"
        // or "Not Read" instead, never both.
        sub += v.Readable ? (v.Lost ? " · " + Loc.T("Lost") : "") : " · " + Loc.T(v.IsEncrypted ? "Encrypted" : "Not Read");
        return new FolderNode(name, "", ResultNodeKind.Volume)
        {
            VolumeKey = v.Key,
            Volume = v,
            SubLabel = sub,
            ToolTipText = $"{name}\n{sub}\n{Loc.F("Starts At Byte {0:N0}", v.StartOffset)}\n\n{Loc.S(v.Detail ?? "")}",
        };
    }

    private static void ComposeTypeTree(TreeInput input, ComposedTrees trees)
    {
        var content = new List<int>();
        for (var i = 0; i < input.Files.Count; i++)
        {
            // Files found through the file system join the type tab only when asked to (#L39).
            if (input.IncludeFileSystemFilesInTypes || input.Files[i].Model.Method == DiscoveryMethod.Signature)
            {
                content.Add(i);
            }
        }

        if (content.Count == 0)
        {
            return;
        }

        var root = new FolderNode(input.IncludeFileSystemFilesInTypes ? "All Files" : "Found By Content", null, ResultNodeKind.RawRoot)
        {
            IsExpanded = true,
        };
        AddTypeNodes(input, root, content, inFolderTree: false, expanded: true, trees.TypeLeaves);
        trees.TypeRoots.Add(root);
    }

    /// <summary>Per-node counts follow the "show" boxes, so the tree and the pane never disagree.</summary>
    private void RecountTrees()
    {
        // The rows are copied to an array so the tally works on a fixed list of rows.
        ApplyTallies(Tally(_files.ToArray()));
    }

    /// <summary>What the current boxes say about each node of the trees being shown — files
    /// and bytes, tallied against the two trees by identity rather than written onto the
    /// nodes, so the enumeration can run off the UI thread (4ZSE).</summary>
    private Dictionary<FolderNode, (int Files, long Bytes)> Tally(FoundFileViewModel[] rows)
    {
        // A null result means there are no trees to count. ApplyTallies treats null as "leave the
        // counts alone".
        if (TypeRoots.Count == 0 && FolderRoots.Count == 0)
        {
            return null;
        }

        // The dictionary uses identity comparison. Two nodes at the same place in different builds
        // must never share a count.
        var tallies = new Dictionary<FolderNode, (int, long)>(ReferenceEqualityComparer.Instance);
        foreach (var f in rows)
        {
            // A file is skipped when it has no leaf in any tree or when it fails the active
            // filters, so every count reflects only what the list shows.
            if (f.TreeLeaf == null && f.TypeLeaf == null && f.CctvLeaf == null || !MatchesFilters(f))
            {
                continue;
            }
            var bytes = f.SizeInBytes;
            // A file may sit in more than one branch; each of its leaves counts up to its root.
            void Add(FolderNode leaf)
            {
                // Each ancestor of the leaf gains one file and its bytes. For example, a
                // 2,048-byte file under Device › Volume › Docs adds (1, 2048) to all three nodes.
                for (var node = leaf; node != null; node = node.Parent)
                {
                    tallies.TryGetValue(node, out var t);
                    tallies[node] = (t.Item1 + 1, t.Item2 + bytes);
                }
            }
            void Count(FolderNode leaf)
            {
                // A leaf that is a volume node adds nothing. A file at a volume's root therefore
                // does not count toward that volume, the device above it, or any ancestor.
                if (leaf == null || leaf.Volume != null)
                {
                    return;
                }
                // A file named by the file system is counted once, under the branch that knows
                // its name.
                if (f.TreeLeaf != null && leaf != f.TreeLeaf && !leaf.IsCctvBranch && f.TreeLeaf.IsInPath(leaf))
                {
                    return;
                }
                Add(leaf);
            }
            // The volume node is the head of the tree itself, a level always there; only the
            // branches count (#1CQ).
            Count(f.TreeLeaf);
            Count(f.TypeLeaf);
            Count(f.CctvLeaf);
        }

        return tallies;
    }

    /// <summary>Applies a tally to the displayed trees — cheap enough to do every filter
    /// pass, which is what keeps a finished scan's counts current while the filters move
    /// (#3KR3) without re-running the click's enumeration.</summary>
    private void ApplyTallies(Dictionary<FolderNode, (int Files, long Bytes)> tallies)
    {
        // The `&&` binds tighter than the `||`, so this returns when the tally is null or when
        // both trees are empty.
        if (tallies == null || TypeRoots.Count == 0 && FolderRoots.Count == 0)
        {
            return;
        }
        foreach (var root in FolderRoots)
        {
            root.ClearTallies();
        }
        foreach (var root in TypeRoots)
        {
            root.ClearTallies();
        }
        foreach (var (node, (files, bytes)) in tallies)
        {
            node.TallyFiles = files;
            node.TallyBytes = bytes;
        }
        foreach (var root in FolderRoots)
        {
            // SumTallies runs after the tallies are written. Apply then copies each node's
            // TallyFiles and TallyBytes into its displayed Count and Bytes.
            root.SumTallies();
            Apply(root);
        }
        foreach (var root in TypeRoots)
        {
            root.SumTallies();
            Apply(root);
        }

        void Apply(FolderNode node)
        {
            node.Count = node.TallyFiles;
            node.Bytes = node.TallyBytes;
            foreach (var child in node.Children)
            {
                Apply(child);
            }
        }
    }

    private bool InTypeTab(FoundFileViewModel f)
        => IncludeFileSystemFilesInTypes || f.Model.Method == DiscoveryMethod.Signature;

    /// <summary>
    /// The leading dot is removed and the result is lower-cased, so "Photo.JPG" gives "jpg" and a
    /// name without an extension gives "". Type nodes store extensions in the same form.
    /// </summary>
    internal static string ExtensionOf(string name) => Path.GetExtension(name).TrimStart('.').ToLowerInvariant();

    private bool MatchesTree(FoundFileViewModel f)
    {
        if (ShowFolderTree)
        {
            // CCTV nodes match by their own rules (#3GKT).
            if (CurrentFolderNode is { } cctv && IsCctvNode(cctv))
            {
                return MatchesCctvNode(f, cctv);
            }
            // A node of the found-by-content branch matches what sits under it; its root
            // only when subfolders are included.
            if (CurrentFolderNode is { InFolderTree: true } branch)
            {
                // Selecting the content root with subfolders off matches nothing. Its files all
                // sit under category and extension nodes.
                return (branch.Kind != ResultNodeKind.RawRoot || IncludeSubfolders) && UnderContentNode(f, branch);
            }
            // Past the content branch, only files found through the file system sit in the
            // folder tree.
            if (f.Model.Method != DiscoveryMethod.FileSystemRecord)
            {
                return false;
            }
            if (CurrentFolderNode is not { } volume)
            {
                return true;
            }
            if (volume.Kind == ResultNodeKind.Device)
            {
                // The device row matches every file when subfolders are included, and while
                // the scan runs.
                return IncludeSubfolders || IsScanning;
            }
            // Volume keys are compared exactly, and a null key matches only a node whose key is
            // also null.
            if (!string.Equals(f.Model.VolumeKey, volume.VolumeKey, StringComparison.Ordinal))
            {
                return false;
            }
            if (volume.Kind == ResultNodeKind.Volume)
            {
                // A volume matches the files at its root, or all of its files when subfolders
                // are included.
                return IncludeSubfolders || string.IsNullOrEmpty(f.FolderKey);
            }
            var folder = f.FolderKey;
            if (folder == null)
            {
                return false;
            }
            if (folder.Equals(volume.Path, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            // The trailing backslash prevents a false prefix match. For example, "Docs" must not
            // match "Docs2\a".
            return IncludeSubfolders && folder.StartsWith(volume.Path + "\\", StringComparison.OrdinalIgnoreCase);
        }

        if (!InTypeTab(f))
        {
            return false;
        }

        if (SelectedTypeNode is { } type)
        {
            switch (type.Kind)
            {
                // A category node with a null Category, or any other kind of node, puts no limit
                // on the type tab.
                case ResultNodeKind.Category when type.Category is { } category:
                    if (f.Model.Category != category)
                    {
                        return false;
                    }
                    break;
                case ResultNodeKind.Extension when type.Category is { } category && type.Extension != null:
                    if (f.Model.Category != category || ExtensionOf(f.Name) != type.Extension)
                    {
                        return false;
                    }
                    break;
            }
        }

        return true;
    }
}
