using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Windows.Input;
using System.Windows.Threading;

using DataRecoveryPro.App.Services;

using DataRecoveryPro.App.Localization;
using DataRecoveryPro.Core.Recovery;
using DataRecoveryPro.Core.Safety;
using DataRecoveryPro.Core.Scanning;

namespace DataRecoveryPro.App;

public sealed partial class RecoverViewModel : ObservableObject
{
    /// <summary>How the results are presented. The choice is remembered in the settings.</summary>
    public ResultsLayout Layout
    {
        get => _layout;
        set
        {
            // Set returns false when the value is unchanged. In that case there is nothing to
            // raise and nothing to save.
            if (!Set(ref _layout, value))
            {
                return;
            }

            Raise("IsThumbnailView");
            Raise("IsGridView");
            Raise("IsCompactListView");
            Raise("IsListView");
            Raise("IsTileLikeView");

            try
            {
                // The layout is stored by its enum name, so renaming an enum member changes what
                // is written to the settings.
                AppSettings.Current.ResultsViewMode = value.ToString();
                AppSettings.Current.Save();
            }
            catch (IOException)
            {
                // Not remembering the choice is not worth stopping the view change.
            }
            catch (UnauthorizedAccessException)
            {
            }
        }
    }

    /// <summary>Files as large thumbnails instead of filenames in a column.</summary>
    public bool IsThumbnailView
    {
        get => _layout == ResultsLayout.Thumbnails;
        set
        {
            // A false value is ignored, so a radio button that is being unchecked cannot override
            // the layout another button just chose.
            if (value)
            {
                Layout = ResultsLayout.Thumbnails;
            }
        }
    }

    public bool IsGridView
    {
        get => _layout == ResultsLayout.Tiles;
        // Unticking the grid view falls back to Details, and unticking the list view falls back to
        // Tiles, so the two toggles always flip between those layouts.
        set => Layout = value ? ResultsLayout.Tiles : ResultsLayout.Details;
    }

    public bool IsCompactListView
    {
        get => _layout == ResultsLayout.List;
        set
        {
            if (value)
            {
                Layout = ResultsLayout.List;
            }
        }
    }

    public bool IsListView
    {
        get => _layout == ResultsLayout.Details;
        set => Layout = value ? ResultsLayout.Details : ResultsLayout.Tiles;
    }

    public bool IsTileLikeView
    {
        get => _layout is ResultsLayout.Thumbnails or ResultsLayout.Tiles;
    }

    FolderNode CurrentFolderNode
    {
        get
        {
            if (SelectedFolder is { } current)
            {
                return current;
            }

            var first = FolderRoots.FirstOrDefault();
            // When a device has several volumes it stays the open node. When it has exactly one,
            // that volume opens instead. A device with none also stays open.
            if (first is not null and { Kind: ResultNodeKind.Device })
            {
                // A drive with exactly one volume under it has nothing to choose between.
                FolderNode only = null;
                foreach (FolderNode child in first.Children)
                {
                    if (child.Kind is ResultNodeKind.Volume)
                    {
                        if (only is not null)
                        {
                            return first;
                        }

                        only = child;
                    }
                }

                return only ?? first;
            }

            return first;
        }
    }

    /// <summary>The node the pane shows: the open folder while browsing folders, the chosen file type
    /// while browsing types, and "All Files" until the user picks either.</summary>
    FolderNode CurrentNode
    {
        get
        {
            if (ShowFolderTree)
            {
                return CurrentFolderNode;
            }

            // Until a type is picked, the first type root stands in, which is "All Files".
            return SelectedTypeNode ?? TypeRoots.FirstOrDefault();
        }
    }

    /// <summary>What the pane draws: the open node's own folders.</summary>
    public IReadOnlyList<FolderNode> PaneFolders => (IReadOnlyList<FolderNode>)CurrentNode?.Children ?? Array.Empty<FolderNode>();

    /// <summary>True when the open node has folders worth listing above its files.</summary>
    public bool HasPaneFolders => PaneFolders.Count > 0;

    /// <summary>True when a level above the open node exists.</summary>
    public bool CanGoUp => CurrentNode?.Parent is not null;

    /// <summary>What the Recovered Files surface leads with when no file can be shown: "No Files In
    /// This Folder" when there was nothing here to begin with, "No Matching Files" when an active
    /// filter emptied it.</summary>
    public string NoMatchTitle => HasActiveFilter ? "No Matching Files" : "No Files In This Folder";

    /// <summary>What that surface says underneath. A filter that emptied the folder points at the filter;
    /// a folder with no files of its own points at the folders above.</summary>
    public string NoMatchMessage
    {
        get
        {
            if (HasActiveFilter)
            {
                return "No file here matches the search and filters you have chosen. Clear them to see every file again.";
            }

            if (!HasPaneFolders)
            {
                return "No files were found here. Choose another folder or file type on the left.";
            }

            return "The files are in the folders above. Double-click one to open it, or tick Include Subfolders to list every file under this one.";
        }
    }

    void RaisePane()
    {
        Raise("NoMatchTitle");
        Raise("NoMatchMessage");
        Raise("PaneFolders");
        Raise("HasPaneFolders");
        Raise("CanGoUp");
        Raise("CanGoBack");
        Raise("Crumbs");
        // GoUp and GoBack take their enabled state from CanExecute, so the buttons are re-queried
        // after every change to the pane.
        CommandManager.InvalidateRequerySuggested();
    }

    public System.Windows.Input.ICommand OpenFolderCommand => _openFolderCommand ??= new RelayCommand(p =>
    {
        if (p is FolderNode node)
        {
            OpenNode(node);
        }
    });
    public System.Windows.Input.ICommand GoUpCommand => _upCommand ??= new RelayCommand(_ =>
    {
        // CanGoUp is checked again here because the command can be run without its CanExecute
        // being consulted first.
        if (CanGoUp && CurrentNode?.Parent is { } parent)
        {
            OpenNode(parent);
        }
    }, _ => CanGoUp);

    /// <summary>Remember the row just left, ahead of opening the next.</summary>
    void Remember(FolderNode left)
    {
        if (_goingBack || left is null)
        {
            return;
        }

        // The same row twice in a row is stored once, so Back never lands on the folder already
        // open.
        if (_history.Count > 0 && ReferenceEquals(_history[^1], left))
        {
            return;
        }

        _history.Add(left);
        // History holds at most 64 rows. The 65th entry drops the oldest, so Back can reach at
        // most 64 steps.
        if (_history.Count > 64)
        {
            _history.RemoveAt(0);
        }
    }

    public bool CanGoBack => _history.Count > 0;

    public System.Windows.Input.ICommand GoBackFolderCommand => _backCommand ??= new RelayCommand(_ =>
    {
        if (_history.Count == 0)
        {
            return;
        }

        FolderNode previous = _history[^1];
        _history.RemoveAt(_history.Count - 1);

        // The flag stays set through both ShowFolderTree and OpenNode, because either may call
        // Remember as a side effect. The finally clears it even if opening throws.
        _goingBack = true;
        try
        {
            // The row may come from the type tree while the folder tree is showing, or the other
            // way round. The pane switches first, so that OpenNode selects the node in the tree
            // that is actually displayed.
            bool inTree = InTree(FolderRoots, previous);
            if (inTree != ShowFolderTree)
            {
                ShowFolderTree = inTree;
            }

            OpenNode(previous);
        }
        finally
        {
            _goingBack = false;
        }

        // This runs after the flag is cleared, so CanGoBack and the crumbs reflect the shortened
        // history.
        RaisePane();
    }, _ => CanGoBack);

    static bool InTree(IEnumerable<FolderNode> roots, FolderNode node)
    {
        FolderNode top = node;
        while (top.Parent is not null)
        {
            top = top.Parent;
        }

        // The root is found by walking Parent links, and Contains then decides which of the two
        // trees the node belongs to.
        return roots.Contains(top);
    }

    /// <summary>Open a folder the user asked to see: expand its ancestors and select it, so the
    /// list narrows to it and the tree shows where it sits.</summary>
    void OpenNode(FolderNode node)
    {
        for (FolderNode ancestor = node.Parent; ancestor is not null; ancestor = ancestor.Parent)
        {
            // Expanding every ancestor makes the selected row visible in the tree.
            ancestor.IsExpanded = true;
        }

        node.IsSelected = true;
        // A node outside the folder tree is treated as a type node and selected there.
        if (InTree(FolderRoots, node))
        {
            SelectedFolder = node;
        }
        else
        {
            SelectedTypeNode = node;
        }
    }

    /// <summary>Toolbar filters over the results, applied in memory without a rescan.</summary>
    public IReadOnlyList<string> CategoryFilters { get; }

    public int CategoryFilterIndex
    {
        get => _categoryFilterIndex;
        set
        {
            if (Set(ref _categoryFilterIndex, value))
            {
                RefreshFilter();
            }
        }
    }

    public IReadOnlyList<string> DateFilters { get; }

    public int DateFilterIndex
    {
        get => _dateFilterIndex;
        set
        {
            if (Set(ref _dateFilterIndex, value))
            {
                RefreshFilter();
            }
        }
    }

    public IReadOnlyList<string> SizeFilters { get; }

    public int SizeFilterIndex
    {
        get => _sizeFilterIndex;
        set
        {
            if (Set(ref _sizeFilterIndex, value))
            {
                RefreshFilter();
            }
        }
    }

    bool MatchesCategory(FoundFileViewModel f)
    {
        return CategoryFilterIndex switch
        {
            1 => f.Model.Category is FileCategory.Photo,
            2 => f.Model.Category is FileCategory.Video,
            3 => f.Model.Category is FileCategory.Audio,
            4 => f.Model.Category is FileCategory.Document,
            5 => f.Model.Category is FileCategory.Email,
            6 => f.Model.Category is FileCategory.Archive,
            7 => f.Model.Category is FileCategory.Other,
            _ => true,
        };
    }

    bool MatchesDate(FoundFileViewModel f)
    {
        if (DateFilterIndex == 0)
        {
            return true;
        }

        if (f.Modified is not { } modified)
        {
            // A file with no date matches only the "No Date Attached" entry (index 6) and is left
            // out of every date range.
            return DateFilterIndex == 6; // No Date Attached only catches the dateless ones.
        }

        DateTime now = DateTime.Now;
        return DateFilterIndex switch
        {
            1 => modified.Date == now.Date,               // Today
            2 => modified >= now.AddDays(-7),             // This Week
            3 => modified >= now.AddDays(-30),            // This Month
            4 => modified.Year == now.Year,               // This Year
            5 => modified < now.AddDays(-30),             // Older Than 30 Days
            _ => false,
        };
    }

    bool MatchesSize(FoundFileViewModel f)
    {
        long size = f.SizeInBytes;
        return SizeFilterIndex switch
        {
            1 => size < 100 * 1024L,                                                  // Under 100 KB
            2 => size >= 100 * 1024L && size < 1024 * 1024L,                          // 100 KB–1 MB
            3 => size >= 1024 * 1024L && size < 100 * 1024L * 1024L,                  // 1 MB–100 MB
            4 => size >= 100 * 1024L * 1024L,                                         // Over 100 MB
            _ => true,
        };
    }

    bool HasBrowseFilter => CategoryFilterIndex != 0 || DateFilterIndex != 0 || SizeFilterIndex != 0;

    void ClearBrowseFilters()
    {
        // The fields are written directly so that RefreshFilter does not run three times. After
        // this call the caller still has to refresh the filter itself.
        _categoryFilterIndex = 0; Raise("CategoryFilterIndex");
        _dateFilterIndex = 0; Raise("DateFilterIndex");
        _sizeFilterIndex = 0; Raise("SizeFilterIndex");
    }

    /// <summary>The open node and every node above it, top first, used by the results breadcrumb.</summary>
    List<FolderNode> OpenChain()
    {
        var chain = new List<FolderNode>();
        for (FolderNode node = CurrentNode; node is not null; node = node.Parent)
        {
            // Inserting at 0 while climbing the Parent links leaves the top node first and the
            // open node last.
            chain.Insert(0, node);
        }

        return chain;
    }

    /// <summary>Every row of the pane's own "Current Path" strip, built from the same chain
    /// <see cref="ResultsBreadcrumb"/> walks rather than joined into one string.</summary>
    public IReadOnlyList<Crumb> Crumbs
    {
        get
        {
            List<FolderNode> chain = OpenChain();
            if (chain.Count == 0)
            {
                // With no node open there is still one crumb, which is both first and last, so the
                // strip is never empty.
                return new[] { new Crumb(ShowFolderTree ? SelectedVolume?.CardTitle ?? "All Files" : "All Files", null, true, true) };
            }

            var crumbs = chain.Select((n, i) => new Crumb(n.Name, n, i == 0, i == chain.Count - 1)).ToList();
            // Long paths are shortened to the root, "…" and the last three names. A chain of 7
            // becomes 5 rows: root, …, 5th, 6th and 7th. Chains of up to 5 are shown whole.
            if (crumbs.Count > 5)
            {
                // One row of names, one "…" standing for the middle of the path — so the strip never
                // wraps into the space the file grid needs.
                Crumb root = crumbs[0];
                var gap = new Crumb("…", null, false, false);
                List<Crumb> tail = crumbs[^3..];
                crumbs = [root, gap, .. tail];
            }

            return crumbs;
        }
    }

    /// <summary>The results tree's path — the displayed tree from the top down to the open node.</summary>
    public string ResultsBreadcrumb
    {
        get
        {
            List<FolderNode> chain = OpenChain();
            return chain.Count == 0
                ? (ShowFolderTree ? SelectedVolume?.CardTitle ?? Loc.T("All Files") : Loc.T("All Files"))
                : string.Join("  ›  ", chain.Select(n => Loc.Instance.TranslateExact(n.Name)));
        }
    }

    /// <summary>Footer summary — "Files Found: N (size)", and "No Files Found" on a clean run.</summary>
    public string FilesFoundSummary => Files.Count > 0
        ? Loc.F("Files Found: {0:N0} ({1})", Files.Count, DestinationGuard.FormatBytes(Files.Sum(f => f.SizeInBytes)))
        : Loc.T("No Files Found");

    public string SelectedLine => SelectedCount > 0
        ? Loc.F(SelectedCount == 1 ? "Selected: {0:N0} File · {1}" : "Selected: {0:N0} Files · {1}", SelectedCount, DestinationGuard.FormatBytes(_selectedBytes))
        : "Selected: 0 Files";

    public string SelectedTotalLine => Loc.F("Total: {0}", DestinationGuard.FormatBytes(_selectedBytes));

    /// <summary>Column header checkbox: tri-state over the visible rows; checking selects them all.</summary>
    public bool? AllVisibleChecked
    {
        get
        {
            int visible = 0, chosen = 0;
            foreach (FoundFileViewModel f in FilesView.Cast<FoundFileViewModel>())
            {
                visible++;
                if (f.IsSelected)
                {
                    chosen++;
                }
            }

            // No visible rows or no ticked rows reads as unchecked, all ticked as checked, and a
            // mix as null, the indeterminate state. Setting null unticks every visible row.
            return visible == 0 ? false : chosen == 0 ? false : chosen == visible ? true : null;
        }
        set => SetVisibleSelected(value ?? false);
    }

    /// <summary>Tick/untick every file under <paramref name="node"/>, at whatever level the user
    /// clicked, with no rescan.</summary>
    internal void SetNodeChecked(FolderNode node, bool selected)
    {
        foreach (FoundFileViewModel f in Files)
        {
            // Membership is decided by FileIsUnder, so a node ticks the same files it would list
            // with its subfolders included.
            if (!FileIsUnder(f, node))
            {
                continue;
            }

            // Each file is set quietly and the counts settle once at the end instead.
            f.SetSelectedQuietly(selected);
        }

        // OnFileSelectionChanged runs once after the loop, however many files changed.
        OnFileSelectionChanged();
    }

    /// <summary>Whether one scanned file sits under the given node, structural or categorised alike.</summary>
    internal bool FileIsUnder(FoundFileViewModel f, FolderNode node)
    {
        if (f.CctvLeaf?.IsWithin(node) is true)
        {
            return true;
        }

        // The CCTV folder rows hold recordings that also sit in their real folders, so under the
        // CCTV node only the recordings themselves belong to it.
        if (IsCctvNode(node))
        {
            return false;
        }

        // A file placed in either tree belongs to a node only through those leaves. The Kind-based
        // matching below applies only to files that have no leaf at all.
        if (f.TreeLeaf is not null || f.TypeLeaf is not null)
        {
            return f.TreeLeaf?.IsWithin(node) is true || f.TypeLeaf?.IsWithin(node) is true;
        }

        return node.Kind switch
        {
            ResultNodeKind.Device => f.Model.Method is DiscoveryMethod.FileSystemRecord or DiscoveryMethod.Signature,
            ResultNodeKind.Volume => f.Model.Method is DiscoveryMethod.FileSystemRecord
                && string.Equals(f.Model.VolumeKey, node.VolumeKey, StringComparison.Ordinal),
            ResultNodeKind.Folder => f.Model.Method is DiscoveryMethod.FileSystemRecord
                && string.Equals(f.Model.VolumeKey, node.VolumeKey, StringComparison.Ordinal)
                && f.FolderKey is { } key && (key.Equals(node.Path, StringComparison.OrdinalIgnoreCase)
                    || key.StartsWith(node.Path + "\\", StringComparison.OrdinalIgnoreCase)),
            ResultNodeKind.RawRoot or ResultNodeKind.Category or ResultNodeKind.Extension
                => UnderContentNode(f, node),
            _ => false,
        };
    }


    /// <summary>Re-walks the two trees and settles every node's check box from its own totals.</summary>
    internal void RefreshNodeChecks()
    {
        static void Apply(FolderNode node)
        {
            // A node with no files is unchecked, not indeterminate, even though 0 == 0 would
            // otherwise make it checked.
            bool? state = node.TallyFiles is 0 || node.TallyTicked is 0 ? false
                : node.TallyTicked == node.TallyFiles ? true : null;
            node.SetCheckedQuietly(state);
            foreach (FolderNode child in node.Children)
            {
                Apply(child);
            }
        }

        foreach (FolderNode root in FolderRoots)
        {
            root.ClearTallies();
        }

        foreach (FolderNode root in TypeRoots)
        {
            root.ClearTallies();
        }

        foreach (FoundFileViewModel file in Files)
        {
            // The ticked flag is counted into every leaf the file has, so a file that sits in both
            // trees and under CCTV adds to the totals of all three.
            var counts = new FileTallies { ticked = file.IsSelected ? 1 : 0 };
            CountFile(file.TreeLeaf, ref counts);
            CountFile(file.TypeLeaf, ref counts);
            CountFile(file.CctvLeaf, ref counts);
        }

        // Tallies are summed up each tree before Apply runs, because a parent's box depends on the
        // totals of all its children.
        foreach (FolderNode root in FolderRoots)
        {
            root.SumTallies();
            Apply(root);
        }

        foreach (FolderNode root in TypeRoots)
        {
            root.SumTallies();
            Apply(root);
        }

        // The list's own header box follows the ticks too.
        Raise("AllVisibleChecked");
    }

    void RaiseBrowse()
    {
        Raise("ResultsBreadcrumb");
        Raise("FilesFoundSummary");
        Raise("SelectedLine");
        Raise("SelectedTotalLine");
        Raise("AllVisibleChecked");
    }

    /// <summary>Whether the Recovered Files surface's one-time "tick, then Recover" hint should show — hidden once dismissed (ResultsHintSeen).</summary>
    public bool ShowResultsHint => !AppSettings.Current.ResultsHintSeen;

    public System.Windows.Input.ICommand DismissResultsHintCommand => _dismissResultsHintCommand ??= new RelayCommand(_ => DismissResultsHint());

    internal void DismissResultsHint()
    {
        // Once the hint has been dismissed, later calls neither write the settings again nor
        // raise.
        if (AppSettings.Current.ResultsHintSeen)
        {
            return;
        }

        AppSettings.Current.ResultsHintSeen = true;
        // Unlike the layout setter, this save does not catch IO errors.
        AppSettings.Current.Save();
        Raise("ShowResultsHint");
    }

    public System.Windows.Input.ICommand GoHomeCommand => _goHomeCommand ??= new RelayCommand(_ =>
    {
        // The live results view is closed before leaving, so that returning to drive selection
        // does not show it.
        if (ShowLiveResults)
        {
            ShowLiveResults = false;
        }

        LocationView = LocationView.Locations;
        Flow = RecoverFlow.SelectDrive;
    }, _ => !IsRecovering);

    public System.Windows.Input.ICommand InvertSelectionCommand => _invertSelectionCommand ??= new RelayCommand(_ =>
    {
        // Only the rows the current filters show are inverted. Hidden files keep their ticks.
        foreach (FoundFileViewModel file in FilesView.Cast<FoundFileViewModel>())
        {
            file.SetSelectedQuietly(!file.IsSelected);
        }

        OnFileSelectionChanged();
    });

    /// <summary>Tick or untick a handful of selected rows together: if any is unticked they are all
    /// ticked, otherwise all are unticked, which reads as one uniform gesture rather than a toggle
    /// applied row by row.</summary>
    internal void ToggleTicks(IReadOnlyList<FoundFileViewModel> rows)
    {
        if (rows.Count == 0)
        {
            return;
        }

        // If any row is unticked, every row ends up ticked. Only when all of them are already
        // ticked do they all become unticked.
        bool anyUnticked = rows.Any(r => !r.IsSelected);
        foreach (FoundFileViewModel file in rows)
        {
            file.SetSelectedQuietly(anyUnticked);
        }

        OnFileSelectionChanged();
    }

    public System.Windows.Input.ICommand ShowGridViewCommand => _showGridViewCommand ??= new RelayCommand(_ => IsGridView = true);

    public System.Windows.Input.ICommand ShowListViewCommand => _showListViewCommand ??= new RelayCommand(_ => IsGridView = false);

    /// <summary>True while recordings are being organized; the button that starts it is locked for
    /// the length of the run.</summary>
    public bool IsOrganizingCctv
    {
        get => _isOrganizingCctv;
        private set
        {
            if (!Set(ref _isOrganizingCctv, value))
            {
                return;
            }

            Raise("CanOrganizeCctv");
            CommandManager.InvalidateRequerySuggested();
        }
    }

    /// <summary>What the scan said about the disk, once it has — shown even when there are no
    /// recordings to offer.</summary>
    public string CctvStatus
    {
        get => _cctvStatus;
        private set
        {
            if (Set(ref _cctvStatus, value))
            {
                Raise("HasCctvStatus");
            }
        }
    }

    public bool HasCctvStatus => CctvStatus.Length > 0;

    internal async Task StartCctvScanAsync(VolumeChoice volume, bool byContentOnly, string destination)
    {
        // A CCTV scan never starts while another scan or a recovery is in progress.
        if (IsScanning || IsRecovering)
        {
            return;
        }

        SelectedVolume = volume;
        ChooseCategories([FileCategory.Video]);

        // The content-only choice runs as a custom scan, and the other choice as a deep scan. Both
        // go through RawCarve.
        if (byContentOnly)
        {
            IsCustomScan = true;
        }
        else
        {
            IsDeepScan = true;
        }

        // An empty destination leaves the current destination as it is.
        if (!string.IsNullOrEmpty(destination))
        {
            Destination = destination;
        }

        await ScanAsync(ScanMode.Deep, null, true);

        // A second start while this one was running may already have changed which volume this
        // request is about.
        if (!ReferenceEquals(SelectedVolume, volume) || IsScanning)
        {
            // After the await, the selected volume may be a different one or another scan may be
            // running. Either way this result no longer applies, and organizing is skipped.
            return;
        }

        // Organizing runs only when at least one found file is a recording candidate. Otherwise,
        // and only if the scan produced results, a status line is shown instead.
        if (Files.Any(f => DataRecoveryPro.Core.Organizing.Cctv.CctvProbe.IsCandidate(f.Model)))
        {
            await OrganizeCctvAsync();
        }
        else if (HasResults)
        {
            // Never show an empty page in silence.
            CctvStatus = Loc.T("No video recordings were found. Generate Diagnostic Report on the CCTV Recovery page describes this disk for us, without your files.");
        }
    }

    /// <summary>
    /// The command is offered only when there are candidate recordings, and only on a disk that was
    /// scanned from the CCTV page or that looks like a recorder disk.
    /// </summary>
    public bool CanOrganizeCctv => !IsOrganizingCctv && !IsScanning
        && (_cctvPageScan || DataRecoveryPro.Core.Organizing.Cctv.CctvProbe.IsRecorderDisk(_volumes, Files.Select(f => f.Model)))
        && Files.Any(f => DataRecoveryPro.Core.Organizing.Cctv.CctvProbe.IsCandidate(f.Model));

    public System.Windows.Input.ICommand OrganizeCctvCommand => _organizeCctvCommand ??= new RelayCommand(_ => _ = OrganizeCctvAsync(), _ => CanOrganizeCctv && SelectedVolume is not null);

    public System.Windows.Input.ICommand CancelCctvCommand => _cancelCctvCommand ??= new RelayCommand(
        _ => _cctvCancellation?.Cancel(),
        _ => IsOrganizingCctv);

    /// <summary>The outcome of the scan that just ran.</summary>
    internal ScanResult LastScanResult => _lastScan;

    /// <summary>How many of the recordings read for CCTV carry a camera or a start time.</summary>
    internal int RecordingsWithCameraOrTime =>
        Files.Count(f => f.Cctv is { } r && (r.Start is not null || r.Channel is not null));

    /// <summary>The mode the scan completed in (written to the diagnostic report).</summary>
    internal string LastScanMode => _lastMode == ScanMode.Deep && IsCustomScan ? "RAW" : _lastMode.ToString();
}
