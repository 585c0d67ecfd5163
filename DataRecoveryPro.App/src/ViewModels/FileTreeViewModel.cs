/*
 * Reads the folder tree of a drive letter, disk partition, whole disk or image file chosen from a
 * filtered view of the Recover page's volumes, and shows it as a flat list of rows that can be
 * expanded, filtered, sorted, searched and saved as one HTML page. ReadAsync opens the source and
 * builds the tree on a worker thread, while a 100 ms timer copies the latest progress onto the
 * page. ShowTreeAsync then resets the set of open folders and calls RebuildAsync, and every later
 * filter, sort, search or collapse goes through RebuildAsync too. For a search, RebuildAsync walks
 * the whole tree on a worker thread, and a version counter drops results that a newer rebuild has
 * overtaken. Status and match texts are stored as functions, so a language change can render them
 * again.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;
using DataRecoveryPro.App.Controls;
using DataRecoveryPro.App.Services;
using DataRecoveryPro.Core.Devices;
using System.Runtime.InteropServices;
using System.Diagnostics.CodeAnalysis;
using DataRecoveryPro.Core.Diagnosis;
using DataRecoveryPro.Core.Diagnostics;
using DataRecoveryPro.Core.Licensing;
using DataRecoveryPro.Core.Recovery;
using DataRecoveryPro.Core.Reporting;
using DataRecoveryPro.Core.Safety;

namespace DataRecoveryPro.App.ViewModels;

/// <summary>
/// Holds the state of the folder tree page: the chosen source, the tree that was read, the rows on
/// screen, the open folders, and the filter, sort and search that decide which rows appear.
/// </summary>
public sealed class FileTreeViewModel : ObservableObject
{
    /// <summary>
    /// _searchDebounce delays a search until typing pauses. _progressTimer polls progress while a
    /// read runs, so the worker thread never touches bound properties.
    /// </summary>
    private readonly DispatcherTimer _searchDebounce, _progressTimer;
    /// <summary>
    /// Caps how many search rows are built; the match count keeps counting past it, so the page can
    /// say how many were left out.
    /// </summary>
    private const int MaxMatches = 100_000;
    private CancellationTokenSource? _cancellation, _searchCancellation;
    /// <summary>
    /// Raised by every RebuildAsync call; a search whose number is no longer the latest throws its
    /// results away.
    /// </summary>
    private int _searchVersion;
    /// <summary>
    /// Written by the tree builder's progress callback on the worker thread and read by
    /// ShowProgress on each timer tick.
    /// </summary>
    private FileTreeProgress _latestProgress;
    private bool _unlockable;      // the source is a disk, so BitLocker can be unlocked there
    /// <summary>
    /// Folders the user has opened, compared by reference. The set outlives single rebuilds, so a
    /// filter or sort change reopens the same folders. The root is put back after every clear.
    /// </summary>
    private readonly HashSet<FileTreeNode> _expanded = new(ReferenceEqualityComparer.Instance);
    private int _sourceDisk = -1;  // -1: an image file or a folder - there is no disk to unlock
    /// <summary>
    /// The device the tree came from. ExportAsync passes it on, so the page can be kept off the
    /// drive that was read.
    /// </summary>
    private RecoverySource _source = RecoverySource.None;

    /// <summary>
    /// Shares the Recover page's volume collection, so both pages list the same volumes as they
    /// come and go.
    /// </summary>
    public FileTreeViewModel(MainViewModel shell) : this(shell.Recover.Volumes) { }

    public FileTreeViewModel(ObservableCollection<VolumeChoice> volumes)
    {
        // A live filtered view: a volume is offered only when its target is one of the listed
        // kinds and CanScan is true.
        Sources = new ListCollectionView(volumes)
        {
            Filter = o => o is VolumeChoice v &&
                          v.Target.Kind is ScanTargetKind.DriveLetter or ScanTargetKind.DiskPartition
                              or ScanTargetKind.WholeDisk or ScanTargetKind.ImageFile or ScanTargetKind.WholeDisk &&
                          v.Target.CanScan,
        };
        // Primary cards come first (descending puts true before false), then the rest by
        // CardSortKey.
        Sources.SortDescriptions.Add(new SortDescription(nameof(VolumeChoice.IsPrimaryCard), ListSortDirection.Descending));
        Sources.SortDescriptions.Add(new SortDescription(nameof(VolumeChoice.CardSortKey), ListSortDirection.Ascending));
        // Read is disabled while a read runs, so a second click cannot start an overlapping read.
        ReadCommand = new RelayCommand(async _ => await ReadAsync(), _ => SelectedSource is not null && !IsLoading);
        StopCommand = new RelayCommand(_ => _cancellation?.Cancel(), _ => IsLoading);
        ExportCommand = new RelayCommand(async _ => await ExportAsync(), _ => Tree is not null && !IsLoading);
        OpenExportCommand = new RelayCommand(_ => OpenExport(), _ => LastExportPath is not null && File.Exists(LastExportPath));
        // Toggle and the commands below take the row passed as the parameter, or fall back to the
        // selected row when none is passed.
        ToggleCommand = new RelayCommand(p => Toggle(p as FileTreeRow ?? SelectedRow), null);
        CollapseAllCommand = new RelayCommand(_ => CollapseAll(), _ => Tree is not null && !IsSearching);
        // Enabled only for a search result, because a row in the tree view is already in its
        // folder.
        ShowInFolderCommand = new RelayCommand(p => ShowInFolder((p as FileTreeRow ?? SelectedRow)?.Node), _ => SelectedRow is { IsSearchResult: true });
        CopyPathCommand = new RelayCommand(_ => CopyPath(), _ => SelectedRow is not null);
        ClearSearchCommand = new RelayCommand(_ => SearchText = "", _ => SearchText.Length > 0);
        // Enabled when there is search text or a filter other than All to clear.
        ShowEverythingCommand = new RelayCommand(_ => ShowEverything(), _ => SearchText.Length > 0 || Filter != FileTreeFilter.All);
        // The tick stops the timer before rebuilding, so one pause in typing runs exactly one
        // search.
        _searchDebounce = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(300) };
        _searchDebounce.Tick += (_, _) =>
        {
            _searchDebounce.Stop();
            _ = RebuildAsync();
        };
        // Ten progress updates a second, however often the builder reports.
        _progressTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };
        _progressTimer.Tick += (_, _) => ShowProgress();
        // A finished tree is still the same data, just formatted by language.
        Localization.Loc.LanguageChanged += OnLanguageChanged;
    }

    /// <summary>
    /// Brings computed texts up to date in the new language. These are not bound to fixed strings,
    /// so the generic translator cannot reach them.
    /// </summary>
    private void OnLanguageChanged()
    {
        // These are computed flags the generic translator cannot reach.
        Raise(nameof(StatusText));
        Raise(nameof(MatchText));
        Raise(nameof(UnreadableRecordsText));
        // Redraws the progress line at once rather than waiting for the next timer tick.
        if (IsLoading) ShowProgress();
        foreach (var row in Rows) row.RefreshLanguage();
    }

    public ICommand ReadCommand { get; }
    public ICommand StopCommand { get; }
    public ICommand ExportCommand { get; }
    public ICommand OpenExportCommand { get; }
    public ICommand ToggleCommand { get; }
    public ICommand CollapseAllCommand { get; }
    public ICommand ShowInFolderCommand { get; }
    public ICommand CopyPathCommand { get; }
    public ICommand ClearSearchCommand { get; }
    public ICommand ShowEverythingCommand { get; }
    /// <summary>Bring a row into view. Raised after a rebuild lands, because the page has to do it.</summary>
    public event Action<FileTreeRow>? ScrollRequested;

    public ICollectionView Sources { get; }

    private VolumeChoice? _selectedSource;
    public VolumeChoice? SelectedSource
    {
        get => _selectedSource;
        set
        {
            // Read's CanExecute depends on the selection, so WPF is asked to query the commands
            // again.
            if (!Set(ref _selectedSource, value)) return;
            CommandManager.InvalidateRequerySuggested();
        }
    }

    /// <summary>Pick the first volume the moment one is known, so the button has something to read.</summary>
    public void EnsureSelection() => SelectedSource ??= Sources.Cast<VolumeChoice>().FirstOrDefault();

    private bool _isLoading;
    public bool IsLoading
    {
        get => _isLoading;
        private set
        {
            if (!Set(ref _isLoading, value)) return;
            Raise(nameof(ShowEmptyState));
            Raise(nameof(ShowNoMatches));
            CommandManager.InvalidateRequerySuggested();
        }
    }

    private double _progress;
    public double Progress { get => _progress; private set => Set(ref _progress, value); }

    private string _progressText = "";
    public string ProgressText { get => _progressText; private set => Set(ref _progressText, value); }

    private Func<string>? _status;
    /// <summary>
    /// A function rather than a string, so OnLanguageChanged can re-run it in the new language.
    /// </summary>
    public string StatusText => _status?.Invoke() ?? "";

    /// <summary>
    /// HasStatus is raised too, because it switches from false to true the first time a status is
    /// set.
    /// </summary>
    private void SetStatus(Func<string> status)
    {
        _status = status;
        Raise(nameof(StatusText));
        Raise(nameof(HasStatus));
    }

    public bool HasStatus => _status is not null;

    private static string Exact(string text) => Localization.Loc.Instance.TranslateExact(text);

    private string _statusBrushKey = "TextSecondaryBrush";
    public string StatusBrushKey { get => _statusBrushKey; private set => Set(ref _statusBrushKey, value); }

    public ObservableCollection<FileTreeDetail> Details { get; } = [];

    public FileTreeRowCollection Rows { get; } = [];
    /// <summary>
    /// These strings are the keys that Ordered switches on; a value outside the switch leaves
    /// children in the tree's own order.
    /// </summary>
    public IReadOnlyList<string> SortOptions { get; } =
        ["Name", "Size", "Date Created", "Date Modified", "Recovery Status", "Record Number"];
    private string _sort = "Name";

    private string _searchText = "";
    /// <summary>
    /// A function for the same reason as _status: the text is rebuilt when the language changes.
    /// </summary>
    private Func<string> _matchText = () => "";

    private FileTree? _tree;
    public FileTree? Tree
    {
        get => _tree;
        private set
        {
            if (!Set(ref _tree, value)) return;
            Raise(nameof(HasTree));
            Raise(nameof(ShowEmptyState));
            Raise(nameof(ShowNoMatches));
            Raise(nameof(IsPartial));
            Raise(nameof(PartialReasons));
            Raise(nameof(UnreadableRecordsText));
            Raise(nameof(HasUnreadableRecords));
            RaiseFigures();
            CommandManager.InvalidateRequerySuggested();
        }
    }

    public bool IsPartial => Tree?.IsPartial is true;
    public IReadOnlyList<string> PartialReasons => Tree?.PartialReasons ?? [];

    /// <summary>How many MFT records could not be read; the tree is missing them.</summary>
    public string UnreadableRecordsText
    {
        get
        {
            var tree = Tree;
            return tree is null || tree.UnreadableRecords <= 0
                ? ""
                : Localization.Loc.F(tree.UnreadableRecords == 1
                    ? "{0:N0} record could not be read."
                    : "{0:N0} records could not be read.", tree.UnreadableRecords);
        }
    }

    public bool HasUnreadableRecords => Tree is { UnreadableRecords: > 0 };
    public bool HasTree => Tree is not null;
    /// <summary>
    /// Shown only before the first tree and never during a read, so the empty-state panel does not
    /// cover the progress bar.
    /// </summary>
    public bool ShowEmptyState => Tree is null && !IsLoading;
    /// <summary>
    /// While searching, "no matches" means no result rows. In the tree view it means a filter is
    /// set and no child of the root passes it. For example, DeletedOnly on a volume with no deleted
    /// files leaves only the root row.
    /// </summary>
    public bool ShowNoMatches => Tree is not null && !IsLoading &&
                                 (IsSearching ? Rows.Count == 0 : Filter != FileTreeFilter.All && !HasVisibleChildren(Tree.Root));

    /// <summary>
    /// The figures read from the root's counts, which cover the whole tree; an em dash stands in
    /// until a tree exists.
    /// </summary>
    public string FilesText => Tree is null ? "—" : Tree.Root.FileCount.ToString("N0", CultureInfo.CurrentCulture);
    public string FoldersText => Tree is null ? "—" : Tree.Root.FolderCount.ToString("N0", CultureInfo.CurrentCulture);
    public string DeletedText => Tree is null ? "—" : Tree.Root.DeletedCount.ToString("N0", CultureInfo.CurrentCulture);
    public string RecoverableText => Tree is null ? "—" : Tree.Root.RecoverableCount.ToString("N0", CultureInfo.CurrentCulture);
    public string TotalSizeText => Tree is null ? "—" : DestinationGuard.FormatBytes(Tree.Root.TotalSize);
    /// <summary>
    /// Only a number the disk itself recorded is LABELLED as a record count.
    /// Otherwise the count is of the entries that were read, and calling it MFT records
    /// would read as the whole volume - so it is labelled as entries read instead.
    /// </summary>
    public string RecordsText => Tree is null ? "—" : (Tree.RecordCount > 0 ? Tree.RecordCount : Tree.RecordsRead).ToString("N0", CultureInfo.CurrentCulture);
    public string RecordsLabel => Tree is not null && Tree.RecordCount <= 0 ? "Entries Read" : "MFT Records";
    private void RaiseFigures()
    {
        Raise(nameof(FilesText)); Raise(nameof(FoldersText));
        Raise(nameof(DeletedText)); Raise(nameof(RecoverableText)); Raise(nameof(TotalSizeText));
        Raise(nameof(RecordsText)); Raise(nameof(RecordsLabel));
    }

    /// <summary>
    /// Cancels any read or search in progress, clears the page and reads the selected source on a
    /// worker thread. It then shows the tree, or a diagnosis of why none could be built. Every
    /// outcome ends with IsLoading set back to false.
    /// </summary>
    private async Task ReadAsync()
    {
        if (SelectedSource is not { } source) return;
        // A read still running is told to stop, and so is a search over the old tree, whose rows
        // are about to be cleared.
        _cancellation?.Cancel();
        _searchCancellation?.Cancel();
        var cancellation = new CancellationTokenSource();
        // Kept in a local as well as the field, so this read's token stays the same even if a
        // later read replaces the field.
        _cancellation = cancellation;
        // Volume letter, not the long "Card Reader (removable disk drive)" description:
        // that is a disk category, not the card's name, and the field is two lines wide.
        var name = RootName(source);
        // The old tree, rows, details and search are cleared before reading, so the page never
        // mixes two sources.
        IsLoading = true;
        StatusBrushKey = "TextSecondaryBrush";
        Progress = 0;
        _latestProgress = default;
        ProgressText = Localization.Loc.T("Looking at the volume");
        Tree = null;
        Rows.Clear();
        Details.Clear();
        _searchText = "";
        Raise(nameof(SearchText));
        // A disk number of zero or more means the source sits on a disk, where a locked BitLocker
        // partition can be unlocked.
        int sourceDisk = source.DiskNumber;
        bool unlockable = sourceDisk >= 0;
        var stopwatch = Stopwatch.StartNew();
        // Started before the read and stopped in finally, so every exit ends the polling.
        _progressTimer.Start();
        try
        {
            var token = cancellation.Token;
            var output = await Task.Run(() =>
            {
                // A source that cannot be opened turns into an IOException, which the catch below
                // shows as a status line.
                var sectors = ScanTargets.Open(source.Target, out var session, token)
                    ?? throw new IOException("The source could not be opened for reading. Check that it is still connected.");
                using (session)
                {
                    // The callback only stores the latest progress; the timer on the UI thread
                    // shows it.
                    var tree = FileTreeBuilder.Read(sectors, name,
                        p => _latestProgress = p, token);
                    // A null tree returns a diagnosis from the same open reader, before the
                    // session is disposed. A tree returns the partition style instead. Exactly one
                    // of the two is set.
                    return tree is null
                        ? (tree, null, FileTreeBuilder.Diagnose(sectors))
                        : (tree, PartitionStyleOf(source), (FileTreeDiagnosis?)null);
                }
            }, cancellation.Token);
            var (tree, scheme, diagnosis) = output;
            // Taken before ShowTreeAsync, so the seconds shown cover reading only, not laying out
            // rows.
            var seconds = stopwatch.Elapsed.TotalSeconds;
            if (tree is not null)
            {
                AddDeviceDetails(tree, source, scheme);
                // Device facts are added before the tree is shown, so the Details list copied in
                // ShowTreeAsync contains them.
                await ShowTreeAsync(tree, sourceDisk, source.RecoverySource);
            }
            // With no tree, the status gives the reason, the file system and the detail from the
            // diagnosis, plus the unlock hint when the source is on a disk. Otherwise it gives the
            // file and folder counts, the seconds (for example 12.345 becomes "12.3 seconds"),
            // orphans under Lost And Found, and unread partitions, singular or plural.
            SetStatus(tree is null
                ? () => Localization.Loc.F("Not Read · {0} · {1}", Localization.Loc.T(FileTreeRow.UnreadWord(diagnosis!.Reason)), Exact(diagnosis!.FileSystem)) + " " + Exact(diagnosis.Detail) + (unlockable ? " " + Localization.Loc.T("The Recover page can unlock a BitLocker partition with its password or recovery key: select the partition there and press Unlock, then read the unlocked volume here.") : "")
                : () => Localization.Loc.F("{0:N0} files and {1:N0} folders read in {2:0.0} seconds{3}.", tree.Root.FileCount, tree.Root.FolderCount, seconds, tree.Orphans > 0 ? Localization.Loc.F(" · {0:N0} without their folder, under Lost And Found", tree.Orphans) : "") + (tree.UnreadPartitions.Count > 0 ? " " + Localization.Loc.F(tree.UnreadPartitions.Count == 1 ? "{0:N0} partition could not be read; it is listed with the reason." : "{0:N0} partitions could not be read; they are listed with the reason.", tree.UnreadPartitions.Count) : ""));
        }
        catch (OperationCanceledException)
        {
            // Reading only opens the source, so a stop has nothing to undo.
            SetStatus(() => Localization.Loc.T("Stopped. Nothing was changed on the source."));
        }
        catch (OutOfMemoryException)
        {
            SetStatus(() => Localization.Loc.T("This volume has more records than fit in memory on this computer."));
            StatusBrushKey = "DangerBrush";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            SetStatus(() => Localization.Loc.F("The Folder Tree Could Not Be Read: {0}", UiError.Text(ex)));
            StatusBrushKey = "DangerBrush";
        }
        finally
        {
            // Runs after every outcome, including exceptions that are not caught here, so neither
            // the timer nor the loading state is left on.
            _progressTimer.Stop();
            IsLoading = false;
        }
    }

    /// <summary>
    /// Public, so a tree built elsewhere can be shown here too. When no recovery source is given,
    /// it is taken to be the disk with this number.
    /// </summary>
    public async Task ShowTreeAsync(FileTree tree, int sourceDisk, RecoverySource? source = null)
    {
        _sourceDisk = sourceDisk;
        _unlockable = sourceDisk >= 0;
        // Recorded for ExportAsync, which uses it to check where the page is saved.
        _source = source ?? RecoverySource.Disk(sourceDisk);
        // A new tree starts with only its root open; nodes of the previous tree must not stay in
        // the set.
        _expanded.Clear();
        _expanded.Add(tree.Root);
        Tree = tree;
        Details.Clear();
        // Each detail is copied with a translated label and a reformatted size. Because
        // tree.Details itself is left unchanged, the export still gets the untranslated labels.
        foreach (var detail in tree.Details)
            Details.Add(detail with { Label = ShownLabel(detail.Label), Value = ShownSize(detail.Value) });
        await RebuildAsync();
    }

    /// <summary>
    /// Copies the latest progress snapshot onto the bound properties. When Total is zero or less,
    /// only the stage is shown, since there is no count to report.
    /// </summary>
    private void ShowProgress()
    {
        var p = _latestProgress;
        Progress = p.Fraction;
        // For example, stage "Reading records" with 1,500 done of 20,000 shows "Reading records…
        // 1,500 Of 20,000".
        ProgressText = p.Total > 0 ? Localization.Loc.F("{0}… {1:N0} Of {2:N0}", Exact(p.Stage), p.Done, p.Total) : Exact(p.Stage) + "…";
    }

    /// <summary>Translate a "Partition N · description" label, keeping the partition number.</summary>
    private static string ShownLabel(string label)
    {
        // For example, "Partition 2 · Basic data" becomes the translated "Partition 2" plus the
        // translated description. A label of any other shape is returned unchanged.
        var match = System.Text.RegularExpressions.Regex.Match(label, @"^Partition (\d+) · (.+)$");
        return match.Success
            ? Localization.Loc.F("Partition {0}", match.Groups[1].Value) + " · " + Localization.Loc.T(match.Groups[2].Value)
            : label;
    }

    /// <summary>Thousands-separate the byte count inside a "18.92 MB (19,852,800 Bytes)" value.</summary>
    internal static string ShownSize(string value)
    {
        // The byte count is reparsed without its commas, then formatted with the current culture's
        // grouping, because the builder writes commas whatever the language.
        var match = System.Text.RegularExpressions.Regex.Match(value, @"^(.+) \(([\d,]+) Bytes\)$");
        if (match.Success && long.TryParse(match.Groups[2].Value.Replace(",", ""), NumberStyles.None, CultureInfo.InvariantCulture, out var bytes))
            return Localization.Loc.F("{0} ({1:N0} Bytes)", match.Groups[1].Value, bytes);
        // A bare count such as "1,024 Bytes" is handled the same way. A count too big for a long
        // fails to parse, and the value is returned as it was.
        match = System.Text.RegularExpressions.Regex.Match(value, @"^([\d,]+) Bytes$");
        if (match.Success && long.TryParse(match.Groups[1].Value.Replace(",", ""), NumberStyles.None, CultureInfo.InvariantCulture, out bytes))
            return Localization.Loc.F("{0:N0} Bytes", bytes);
        return value;
    }

    /// <summary>
    /// What to call the card's root node: its drive letter when Windows has one (every selected
    /// card does), otherwise the card's own name.
    /// </summary>
    private static string RootName(VolumeChoice source)
    {
        // A drive letter wins whenever the target has one.
        if (source.Target.DriveLetter.Length > 0) return source.Target.DriveLetter;
        // An image's own name, never a harness label: the volume line names the source.
        if (source.Target.Kind == ScanTargetKind.ImageFile)
        {
            var fileName = System.IO.Path.GetFileName(source.Target.ImagePath);
            return fileName is { Length: > 0 } ? fileName : source.Display;
        }
        return source.CardTitle;
    }

    /// <summary>
    /// The partitioning layout of the disk the source lives on, stated when it was read rather than
    /// left to be inferred later; <c>null</c> when the source is not a disk.
    /// </summary>
    private static string? PartitionStyleOf(VolumeChoice source)
    {
        // A partition read by pass-through gets no partition style. A source with no disk number
        // that is not read by pass-through gets none either.
        if (source.Target is { Kind: ScanTargetKind.DiskPartition, IsReadByPassThrough: true }) return null;
        if (source.DiskNumber < 0 && !source.Target.IsReadByPassThrough) return null; // Windows will not open it
        try
        {
            ISectorReader? physical;
            IDisposable? session;
            if (source.Target.IsReadByPassThrough)
                physical = source.Target.Scsi!.OpenData(out session, null);
            else
            {
                // Here the reader and the session are the same object, so disposing the session
                // closes the disk.
                var raw = RawVolumeReader.OpenPhysicalDisk(source.DiskNumber, 512);
                physical = raw;
                session = raw;
            }
            // The session is disposed whichever way the partition table read ends. A scheme other
            // than MBR or GPT gives null.
            using (session)
                return physical is not null ? PartitionTable.Read(physical).Scheme switch
                {
                    PartitionScheme.Mbr => "MBR",
                    PartitionScheme.Gpt => "GPT",
                    _ => null,
                } : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; } // not stating it is better than stating it wrongly
    }

    /// <summary>
    /// Say, on the page, what the data came from and where it lives - so the note a folder tree
    /// saved as a web page carries it when the drive has been taken away. The partition's start is
    /// stated as a sector, because a number in bytes is a number nobody can copy into a disk tool.
    /// </summary>
    private static void AddDeviceDetails(FileTree tree, VolumeChoice source, string? partitionStyle)
    {
        // Collects the device facts in display order. The source title comes first, then disk
        // facts, image facts, layout and encryption.
        var devices = new List<FileTreeDetail> { new("Source", source.CardTitle) };
        if (source.Disk is { } disk)
        {
            // The model as the controller reports it, without the letter-and-mount-points tag
            // the card description carries (a partition may have no letter at all).
            if (!string.IsNullOrWhiteSpace(disk.Model)) devices.Add(new("Disk Model", disk.Model.Trim()));
            // The serial is recorded, but a report is handed to people: it is the same
            // identifier on every report about this drive, so it is shown masked.
            if (!string.IsNullOrWhiteSpace(disk.SerialNumber)) devices.Add(new("Serial Number", ScreenshotPrivacy.Identifier(disk.SerialNumber.Trim()), Identifying: true));
            if (disk.SizeInBytes is > 0) devices.Add(new("Capacity", FileTreeBuilder.SizeText(disk.SizeInBytes.Value)));
            devices.Add(new("Interface", DriveDescription.InterfaceText(disk)));
            devices.Add(new("Drive Type", DriveDescription.TypeText(disk)));
            if (disk.BytesPerSector is > 0) devices.Add(new("Disk Sector Size", FileTreeBuilder.SizeText(disk.BytesPerSector.Value)));
            devices.Add(new("Disk Number", disk.Number.ToString(CultureInfo.InvariantCulture), Identifying: true));
        }
        // Where the image itself sits: wrong volume + right file is the exact mistake to catch.
        if (source.Target.Kind == ScanTargetKind.ImageFile && source.Target.ImagePath.Length > 0)
        {
            devices.Add(new("Image File", Path.GetFileName(source.Target.ImagePath)));
            devices.Add(new("Image Location", Path.GetDirectoryName(source.Target.ImagePath) ?? "", Identifying: true));
        }
        // Partition Style and Volume Label are added only when the builder has not already
        // recorded them, so neither appears twice.
        if (partitionStyle is not null && tree.Details.All(d => d.Label != "Partition Style"))
            devices.Add(new("Partition Style", partitionStyle));
        if (source.Target.DriveLetter.Length > 0) devices.Add(new("Drive Letter", source.Target.DriveLetter));
        // The byte offset is shown as 512-byte sectors; for example, an offset of 1,048,576 is
        // shown as Sector 2,048.
        if (source.Target.Kind == ScanTargetKind.DiskPartition && source.Target.StartOffset > 0)
            devices.Add(new("Partition Starts At", Localization.Loc.F("Sector {0:N0}", source.Target.StartOffset / 512)));
        // The label the folder tree already carries, but stated next to the device facts.
        if (source.Volume is { } volume && !string.IsNullOrWhiteSpace(volume.Label) && tree.Details.All(d => d.Label != "Volume Label"))
            devices.Add(new("Volume Label", volume.Label));
        // Named on the page, so the note a folder tree saved as a web page
        // records that the contents had to be unlocked.
        if (source.Target.IsEncrypted)
            devices.Add(new("Encryption", source.Target.Encryption));
        // Inserted at the front, so the device facts come before everything the builder recorded.
        tree.Details.InsertRange(0, devices);
    }

    private FileTreeRow? _selectedRow;
    public FileTreeRow? SelectedRow
    {
        get => _selectedRow;
        set { if (Set(ref _selectedRow, value)) { Raise(nameof(HasSelection)); CommandManager.InvalidateRequerySuggested(); } }
    }
    public bool HasSelection => SelectedRow is not null;

    private FileTreeFilter _filter;
    public FileTreeFilter Filter
    {
        get => _filter;
        // Raises all four radio-button properties, because one change moves the check from one
        // button to another, and then rebuilds the rows.
        set { if (!Set(ref _filter, value)) return; Raise(nameof(IsFilterAll)); Raise(nameof(IsFilterLive)); Raise(nameof(IsFilterDeleted)); Raise(nameof(IsFilterRecoverable)); _ = RebuildAsync(); }
    }
    /// <summary>
    /// Setting a radio button to false does nothing; only the button being checked changes the
    /// filter.
    /// </summary>
    public bool IsFilterAll { get => Filter == FileTreeFilter.All; set { if (value) Filter = FileTreeFilter.All; } }
    public bool IsFilterLive { get => Filter == FileTreeFilter.LiveOnly; set { if (value) Filter = FileTreeFilter.LiveOnly; } }
    public bool IsFilterDeleted { get => Filter == FileTreeFilter.DeletedOnly; set { if (value) Filter = FileTreeFilter.DeletedOnly; } }
    public bool IsFilterRecoverable { get => Filter == FileTreeFilter.RecoverableOnly; set { if (value) Filter = FileTreeFilter.RecoverableOnly; } }

    public string Sort
    {
        get => _sort;
        // Null from the binding is ignored. An unchanged value does not rebuild.
        set { if (value is not null && Set(ref _sort, value)) _ = RebuildAsync(); }
    }

    public string SearchText
    {
        get => _searchText;
        set
        {
            // Null is treated as empty, so later Trim and Length calls do not fail.
            value ??= "";
            if (!Set(ref _searchText, value)) return;
            _searchDebounce.Stop();
            // Clearing the box gets the folder tree back immediately; typing waits for the pause.
            if (value.Trim().Length == 0) _ = RebuildAsync();
            else _searchDebounce.Start();
            CommandManager.InvalidateRequerySuggested();
        }
    }

    private bool _isSearching;
    public bool IsSearching { get => _isSearching; private set => Set(ref _isSearching, value); }

    public string MatchText => _matchText();

    private void SetMatchText(Func<string> text)
    {
        _matchText = text;
        Raise(nameof(MatchText));
    }

    /// <summary>
    /// Folders always stay visible, so the path to a matching file is never hidden. The filter
    /// decides only about files.
    /// </summary>
    private bool Visible(FileTreeNode node) => node.IsDirectory || Matches(node, Filter);

    /// <summary>
    /// A folder passes DeletedOnly when it holds deleted items, and RecoverableOnly when it holds
    /// recoverable ones. A file passes by its own state.
    /// </summary>
    private static bool Matches(FileTreeNode node, FileTreeFilter filter) => filter switch
    {
        FileTreeFilter.LiveOnly => !node.IsDeleted,
        FileTreeFilter.DeletedOnly => node.IsDeleted || (node.IsDirectory && node.DeletedCount > 0),
        FileTreeFilter.RecoverableOnly => node.IsDirectory ? node.RecoverableCount > 0 : node.Recovery == FileTreeRecovery.Recoverable,
        _ => true,
    };

    /// <summary>Files before folders, then the chosen order; never mutates the tree.</summary>
    private IEnumerable<FileTreeNode> Ordered(FileTreeNode folder)
    {
        // The tree is only read here. OrderBy sorts stably, putting files (false) before folders
        // (true), and equal keys keep the tree's order.
        var children = folder.Children;
        // Sizes and dates are largest or newest first. A missing date counts as DateTime.MinValue,
        // so it sorts last.
        return Sort switch
        {
            "Size" => children.OrderBy(c => c.IsDirectory).ThenByDescending(c => c.TotalSize),
            "Date Created" => children.OrderBy(c => c.IsDirectory).ThenByDescending(c => c.Created ?? DateTime.MinValue),
            "Date Modified" => children.OrderBy(c => c.IsDirectory).ThenByDescending(c => c.Modified ?? DateTime.MinValue),
            "Recovery Status" => children.OrderBy(c => c.IsDirectory).ThenBy(RecoveryRank),
            "Record Number" => children.OrderBy(c => c.IsDirectory).ThenBy(c => c.RecordNumber),
            _ => children,
        };
    }

    /// <summary>
    /// A deleted item ranks by its recovery value. A folder holding recoverable items ranks as
    /// Recoverable. Everything else gets 5.
    /// </summary>
    private static int RecoveryRank(FileTreeNode node) => node.IsDeleted ? (int)node.Recovery
        : node.IsDirectory && node.RecoverableCount > 0 ? (int)FileTreeRecovery.Recoverable : 5;

    /// <summary>
    /// Only an unread-partition node looks up its unread record. Every row learns whether unlocking
    /// is possible on this source.
    /// </summary>
    private FileTreeRow MakeRow(FileTreeNode node, int depth, bool expanded, bool isSearchResult, bool hasChildren) =>
        new(node, depth, expanded, isSearchResult, hasChildren,
            node.Kind == FileTreeNodeKind.UnreadPartition ? Tree?.UnreadOf(node) : null, _unlockable);

    /// <summary>
    /// Appends the visible contents of a folder in display order, going into open subfolders. It
    /// uses a stack instead of recursion, so deep trees cannot overflow the call stack.
    /// </summary>
    private void AddOpen(List<FileTreeRow> rows, FileTreeNode folder, int depth)
    {
        var stack = new Stack<(FileTreeNode Node, int Depth)>();
        // Children are pushed in reverse, so they pop in their sorted order.
        foreach (var child in Ordered(folder).Where(Visible).Reverse())
            stack.Push((child, depth));
        while (stack.Count > 0)
        {
            var (node, nodeDepth) = stack.Pop();
            // Only folders in _expanded are opened. A closed folder's children are skipped, but
            // the row still knows whether it has any.
            bool open = node.IsDirectory && _expanded.Contains(node);
            rows.Add(MakeRow(node, nodeDepth, open, false, HasVisibleChildren(node)));
            if (!open) continue;
            foreach (var child in Ordered(node).Where(Visible).Reverse())
                stack.Push((child, nodeDepth + 1));
        }
    }

    /// <summary>
    /// With the All filter any child counts. Otherwise at least one child must be visible, and any
    /// subfolder always is.
    /// </summary>
    private bool HasVisibleChildren(FileTreeNode node) => node.HasChildren && (Filter == FileTreeFilter.All || node.Children.Any(Visible));

    private async Task RebuildAsync()
    {
        // Taking a new number and cancelling the search in progress means only the newest rebuild
        // can put its rows on the page.
        var version = ++_searchVersion;
        _searchCancellation?.Cancel();
        // With no tree, the list is emptied and nothing else is done.
        if (Tree is not { } tree)
        {
            IsSearching = false;
            Rows.Reset([]);
            Raise(nameof(ShowNoMatches));
            return;
        }
        // A query that is only spaces counts as empty and shows the tree.
        var query = SearchText.Trim();
        var keep = SelectedRow?.Node; // keep what is selected when a search changes
        if (query.Length == 0)
        {
            // The tree view is built synchronously: the root row at depth 0, then everything open
            // under it, starting at depth 1.
            var rows = new List<FileTreeRow> { MakeRow(tree.Root, 0, true, false, HasVisibleChildren(tree.Root)) };
            _expanded.Add(tree.Root);
            AddOpen(rows, tree.Root, 1);
            IsSearching = false;
            SetMatchText(() => "");
            Rows.Reset(rows);
            // The selection is kept only if the same node has a row in the new list; otherwise it
            // is cleared.
            SelectedRow = keep is null ? null : rows.FirstOrDefault(r => ReferenceEquals(r.Node, keep));
            Raise(nameof(ShowNoMatches));
            return;
        }
        // Each search gets its own source, which the next rebuild cancels.
        var cancellation = new CancellationTokenSource();
        _searchCancellation = cancellation;
        SetMatchText(() => Localization.Loc.T("Searching…"));
        var filter = Filter;
        // Parsed once on the UI thread; the worker only calls Matches.
        var parsed = FileSearchQuery.Parse(query);
        try
        {
            // Filter on the tree's own records, then put only the first rows in front of the list:
            // rows are picklists, never storage, and a wide search must not lay out 400,000 of them.
            var (results, found) = await Task.Run(() =>
            {
                var list = new List<FileTreeRow>();
                int count = 0, examined = 0;
                // Every node in the tree is visited. Folders never match, so results are files
                // only.
                foreach (var node in tree.Walk())
                {
                    // Checks for cancellation once every 16,384 nodes, which keeps the loop cheap
                    // while a new search still stops the old one quickly.
                    if ((examined++ & 0x3FFF) == 0) cancellation.Token.ThrowIfCancellationRequested();
                    // The parent path is passed as a function, so it is built only for queries
                    // that need it.
                    if (node.IsDirectory
                        || !parsed.Matches(node.Name, () => node.Parent?.Path))
                        continue;
                    if (filter == FileTreeFilter.LiveOnly && node.IsDeleted) continue;
                    if (filter == FileTreeFilter.DeletedOnly && !node.IsDeleted) continue;
                    if (filter == FileTreeFilter.RecoverableOnly && node.Recovery != FileTreeRecovery.Recoverable) continue;
                    // Every match is counted, but rows are built only up to MaxMatches. For
                    // example, 250,000 matches list 100,000 rows with a text giving both numbers.
                    count++;
                    if (list.Count < MaxMatches) list.Add(MakeRow(node, 0, false, true, false));
                }
                return (list, count);
            }, cancellation.Token);
            // A rebuild that started after this one has taken over, so these results are dropped
            // unused.
            if (version != _searchVersion) return;
            IsSearching = true;
            var listed = results.Count;
            // The three cases are: none found, more found than listed, and all listed, with
            // singular and plural forms.
            SetMatchText(found == 0 ? () => Localization.Loc.T("Nothing Matches")
                : found > listed ? () => Localization.Loc.F("{0:N0} Matches · The First {1:N0} Are Listed", found, listed)
                : () => Localization.Loc.F(found == 1 ? "{0:N0} Match" : "{0:N0} Matches", found));
            Rows.Reset(results);
            SelectedRow = keep is null ? null : results.FirstOrDefault(r => ReferenceEquals(r.Node, keep));
            Raise(nameof(ShowNoMatches));
        }
        catch (OperationCanceledException) { /* a newer search or a new read took over */ }
    }

    /// <summary>Drop the search text and any filter, then show the whole folder tree again.</summary>
    private void ShowEverything()
    {
        // The field is set directly, so the setter does not start a second rebuild or the debounce
        // timer.
        _searchText = "";
        Raise(nameof(SearchText));
        _searchDebounce.Stop();
        // Setting the filter rebuilds by itself; returning here avoids a second rebuild.
        if (Filter != FileTreeFilter.All) { Filter = FileTreeFilter.All; return; } // the filter's own rebuild runs
        _ = RebuildAsync();
    }

    private void Toggle(FileTreeRow? row)
    {
        // Only tree rows that have children can be toggled; search results have no depth to
        // expand.
        if (row is not { IsSearchResult: false, HasChildren: true }) return;
        int index = Rows.IndexOf(row);
        if (index < 0) return;
        // Collapsing takes the folder out of _expanded. Its open subfolders stay in the set, so
        // they reopen when this folder opens again.
        if (row.IsExpanded)
        {
            _expanded.Remove(row.Node);
            row.IsExpanded = false;
            // The folder's rows are the run of deeper rows right after it. For example, a row at
            // index 4 with depth 1, followed by rows 5 to 7 that are deeper and row 8 at depth 1,
            // gives end 8, and 3 rows are removed from index 5.
            int end = index + 1;
            while (end < Rows.Count && Rows[end].Depth > row.Depth) end++;
            Rows.RemoveSpan(index + 1, end - index - 1);
        }
        else
        {
            _expanded.Add(row.Node);
            row.IsExpanded = true;
            // Opening builds only this folder's rows, including subfolders still in _expanded, and
            // inserts them in place without rebuilding the whole list.
            var children = new List<FileTreeRow>();
            AddOpen(children, row.Node, row.Depth + 1);
            Rows.InsertSpan(index + 1, children);
        }
        // The toggled row is selected, so keyboard toggling continues from it.
        SelectedRow = row;
    }

    private void CollapseAll()
    {
        if (Tree is null) return;
        // Every folder but the root is closed, then the list is rebuilt.
        _expanded.Clear();
        _expanded.Add(Tree.Root);
        _ = RebuildAsync();
    }

    private void ShowInFolder(FileTreeNode? node)
    {
        if (node is null || Tree is null) return;
        // Every ancestor is opened, so the node has a row in the rebuilt tree.
        for (var parent = node.Parent; parent is not null; parent = parent.Parent)
            _expanded.Add(parent);
        // Clearing the search text through the field alone means RebuildAsync runs once, as a tree
        // view.
        _searchText = "";
        Raise(nameof(SearchText));
        _searchDebounce.Stop();
        // With an empty query the rebuild finishes synchronously. The continuation runs on the UI
        // thread and selects the node's row. A row hidden by the current filter is not found, and
        // nothing is selected.
        _ = RebuildAsync().ContinueWith(_ =>
        {
            var row = Rows.FirstOrDefault(r => ReferenceEquals(r.Node, node));
            if (row is null) return;
            SelectedRow = row;
            ScrollRequested?.Invoke(row);
        }, TaskScheduler.FromCurrentSynchronizationContext());
    }

    private void CopyPath()
    {
        if (SelectedRow is not { } row) return;
        try
        {
            // Copies the node's full path as text.
            System.Windows.Clipboard.SetText(row.Node.Path);
            ToastService.Show(Localization.Loc.T("Path copied."), Tone.Success);
        }
        catch (ExternalException)
        {
            ToastService.Show(Localization.Loc.T("The clipboard is in use by another program."), Tone.Warning);
        }
    }

    private string? _lastExportPath;
    public string? LastExportPath
    {
        get => _lastExportPath;
        private set { if (Set(ref _lastExportPath, value)) Raise(nameof(HasExport)); }
    }
    public bool HasExport => LastExportPath is not null;

    /// <summary>Save the whole folder tree as one HTML page: names, paths, sizes, dates and recovery status.</summary>
    private async Task ExportAsync()
    {
        if (Tree is not { } tree) return;
        // Stops here when the export feature is not available in demo mode.
        if (!await DemoMode.EnsureAsync(ProductFeature.ExportListing)) return;
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = Localization.Loc.T("Save The Folder Tree As A Web Page — On A Different Drive"),
            Filter = Localization.Loc.T("Web Page") + " (*.html)|*.html",
            DefaultExt = ".html",
            FileName = $"{SafeFileName(tree.Root.Name)} Folder Tree {DateTime.Now:yyyy-MM-dd}.html",
        };
        // The tree was read from a device; the page is saved somewhere else.
        var source = _source;
        // The picker is given the source so it can steer the save away from the device that was
        // read. No path means the user cancelled.
        var chosen = await SafeLocations.PickSaveFileAsync(dialog, source);
        if (chosen is not { } path) return;
        try
        {
            DestinationCheck check;
            using var cancel = new CancellationTokenSource();
            // The busy indicator is shown with this token, so the user can cancel the write while
            // it runs.
            using (BusyService.Begin("Saving the folder tree…", path, cancel))
            {
                check = await Task.Run(() => FileTreeHtmlWriter.Export(tree, path, source, cancellation: cancel.Token), cancel.Token);
            }
            // The writer's destination check can refuse the path. A blocked save is shown as an
            // error, and LastExportPath keeps its old value.
            if (check.IsBlocked)
            {
                ToastService.Show(Localization.Loc.S(check.Headline) + " " + Localization.Loc.S(check.Detail), Tone.Danger);
                SetStatus(() => Localization.Loc.F("Not Saved: {0}", Exact(check.Headline)));
                StatusBrushKey = "DangerBrush";
                return;
            }
            LastExportPath = path;
            // A save that passed with caution gets a warning tone, a "Saved." status with the
            // check's headline, and a warning colour.
            ToastService.Show(Localization.Loc.F("Folder Tree Saved To {0}", path), check.Verdict == DestinationVerdict.Caution ? Tone.Warning : Tone.Success);
            SetStatus(check.Verdict == DestinationVerdict.Caution
                ? () => Localization.Loc.F("Saved. {0}", Exact(check.Headline))
                : () => Localization.Loc.F("Saved To {0}", path));
            StatusBrushKey = check.Verdict == DestinationVerdict.Caution ? "WarningBrush" : "SuccessBrush";
        }
        catch (OperationCanceledException)
        {
            AuditLog.Info("tree", "Saving the folder tree was cancelled; nothing was saved.");
            ToastService.Show(Localization.Loc.T("The report was cancelled. Nothing was saved."), Tone.Info);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException or OutOfMemoryException)
        {
            AuditLog.Warning("tree", $"The folder tree could not be saved to '{path}': {ex}");
            ToastService.Show(ex is OutOfMemoryException
                ? Localization.Loc.T("The report is too large for the memory free on this PC. Close other programs and try again.")
                : Localization.Loc.F("The Folder Tree Could Not Be Saved: {0}", UiError.Text(ex)), Tone.Danger);
        }
    }

    private void OpenExport()
    {
        if (LastExportPath is null) return;
        // Opened through the shell, so whatever program handles .html opens the page.
        try { Process.Start(new ProcessStartInfo(LastExportPath) { UseShellExecute = true }); }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
        {
            ToastService.Show(Localization.Loc.F("The Page Could Not Be Opened: {0}", UiError.Text(ex)), Tone.Warning); // nothing associated with .html
        }
    }

    private static string SafeFileName(string name)
    {
        // Each character not allowed in a file name becomes a space. Trailing dots and outer
        // spaces are then removed.
        char[] invalid = Path.GetInvalidFileNameChars();
        var cleaned = new string(name.Select(c => invalid.Contains(c) ? ' ' : c).ToArray())
            .Trim().TrimEnd('.');
        // A name with nothing left, for example "...", becomes "Volume". Longer names are cut to
        // 60 characters.
        return cleaned.Length == 0 ? "Volume" : cleaned[..Math.Min(cleaned.Length, 60)];
    }
}
