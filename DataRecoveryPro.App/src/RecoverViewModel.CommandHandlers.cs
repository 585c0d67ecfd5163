/*
 * Command handlers and their enable checks for the recovery page, plus the timer handlers that
 * keep results fresh while a scan runs. Most handlers either raise a window request with a disk
 * number, await an async workflow, or flip a property, and most checks gate on whether a scan or
 * recovery is running. While a scan runs, the list-flush timer adds pending files to the list,
 * rebuilds the folder tree on a slower adaptive interval, and re-arms itself with a delay scaled
 * to how long the flush took. FileOrder sorts found files by a column index, using precomputed
 * ranks when they carry the current stamp and comparing keys otherwise.
 */
using System.Collections;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using DataRecoveryPro.App.Controls;
using DataRecoveryPro.App.Services;
using DataRecoveryPro.Core.Diagnostics;
using DataRecoveryPro.Core.Organizing.Cctv;
using DataRecoveryPro.Core.Recovery;
using DataRecoveryPro.Core.Reporting;
using DataRecoveryPro.Core.Scanning;

namespace DataRecoveryPro.App;

/// <summary>Backing model for the main recovery tree/list and scan progress panel.</summary>
public sealed partial class RecoverViewModel : ObservableObject
{
    /// <summary>The application ledger, shared by every page that presents one.</summary>
    private static readonly Lazy<RecoverySessionStore> SharedHistory =
        new(() => new RecoverySessionStore());

    private static readonly TimeSpan WholeListTimeout = TimeSpan.FromSeconds(45);
    private static readonly TimeSpan OneDiskTimeout = TimeSpan.FromSeconds(15);

    /// <summary>
    /// A ConditionalWeakTable holds each string only while its VolumeChoice key is still reachable
    /// elsewhere, so the table never keeps a volume alive by itself.
    /// </summary>
    private static readonly ConditionalWeakTable<VolumeChoice, string> VaultFiles = new();

    /// <summary>
    /// True only when neither a scan nor a recovery is running; this gates opening the vault.
    /// </summary>
    private bool IsIdle()
        => !IsScanning && !IsRecovering;

    /// <summary>Drops the first two segments of a '|'-separated key.</summary>
    internal static string TrimKeyPrefix(string key)
        => string.Join('|', key.Split('|').Skip(2));

    // ------------------------------------------------------------------------
    // Drive health
    // ------------------------------------------------------------------------

    private void OpenDriveHealth(object? parameter)
    {
        // A DriveGroup supplies its disk's number, otherwise a VolumeChoice supplies DiskNumber;
        // any other parameter, or a missing disk, yields null and nothing is raised.
        var disk = (parameter as DriveGroup)?.Disk?.Number
            ?? (parameter as VolumeChoice)?.DiskNumber;
        // Negative disk numbers are ignored, so a volume whose DiskNumber is -1 opens nothing.
        if (disk is { } number && number >= 0)
            RequestDriveHealth?.Invoke(number);
    }

    /// <summary>Asks the window to scan this drive's free space for lost partitions.</summary>
    private void FindLostPartitions(object? parameter)
    {
        // Resolves the disk in the same way as the drive health command, with the same rule that
        // only non-negative numbers are passed on.
        var disk = (parameter as DriveGroup)?.Disk?.Number
            ?? (parameter as VolumeChoice)?.DiskNumber;
        if (disk is { } number && number >= 0)
            RequestLostPartitions?.Invoke(number);
    }

    /// <summary>Asks the window to open the clone page for a drive.</summary>
    private void CloneDrive(object? parameter)
    {
        // Same disk resolution as above, so a drive card and a volume card both reach the clone
        // page.
        var disk = (parameter as DriveGroup)?.Disk?.Number
            ?? (parameter as VolumeChoice)?.DiskNumber;
        if (disk is { } number && number >= 0)
            RequestClone?.Invoke(number);
    }

    // ------------------------------------------------------------------------
    // Scanning
    // ------------------------------------------------------------------------

    private async void ScanStandard(object? _)
    {
        await ScanAsync(ScanMode.Quick);
    }

    private bool CanAct(object? _1) => CanScan;

    private async void ScanWholeDeep(object? _)
    {
        await ScanAsync(ScanMode.Deep);
    }

    private bool CanScanDeep(object? _1) => CanScan;

    private void PauseOrResume(object? _1) => TogglePause();

    private bool CanPause(object? _1) => IsScanning;

    private async void StopScan(object? _1) => await ConfirmStopScanAsync();

    private bool CanStopScan(object? _1) => IsScanning;

    // ------------------------------------------------------------------------
    // Recovery
    // ------------------------------------------------------------------------

    private async void ChooseDestination(object? _1) => await ChooseDestinationAsync();

    private async void Recover(object? _1) => await ConfirmAndRecoverAsync();

    private bool CanStartRecovery(object? _1) => CanRecover;

    private async void CancelRecovery(object? _1) => await ConfirmCancelRecoveryAsync();

    private bool CanCancelRecovery(object? _1) => IsRecovering;

    private void SelectAllVisible(object? _1) => SetVisibleSelected(true);

    private void SelectNoneVisible(object? _1) => SetVisibleSelected(false);

    private async void RefreshDrives(object? _1)
    {
        // Awaits the subscriber's refresh when one is attached; with no subscriber the command
        // does nothing.
        if (RequestDeviceRefresh is { } refresh)
            await refresh();
    }

    private bool CanBegin(object? _1) => !IsScanning;

    // ------------------------------------------------------------------------
    // Vault
    // ------------------------------------------------------------------------

    private void OpenVaultPage(object? _1) => OpenVault();

    private bool CanOpenVault(object? _1) => IsIdle();

    /// <summary>Forgets the source and every piece of work attached to it.</summary>
    private void StartNewCase(object? _1)
        => StartNewCase();

    private bool CanStartNewCase(object? _1) => !IsScanning && !IsRecovering;

    // ------------------------------------------------------------------------
    // Reports and saved scans
    // ------------------------------------------------------------------------

    private async void ExportHtml(object? _1) => await ExportReportAsync(ReportFormat.Html);

    private bool CanExportHtml(object? _1) => HasReport;

    private async void ExportCsv(object? _1) => await ExportReportAsync(ReportFormat.Csv);

    private bool CanExportCsv(object? _1) => HasReport;

    private async void ExportJson(object? _1) => await ExportReportAsync(ReportFormat.Json);

    private bool CanExportJson(object? _1) => HasReport;

    private async void ResumeSavedScan(object? _1) => await ResumeSavedScanAsync();

    private bool CanResumeSavedScan(object? _1) => ShowResumeScan;

    private async void DiscardSavedScan(object? _1) => await DiscardSavedScanAsync();

    private bool CanDiscardSavedScan(object? _1) => ShowResumeScan;

    private async void OpenScanFile(object? _1) => await OpenScanFileAsync();

    private bool CanOpenScanFile(object? _1) => !IsScanning && !IsRecovering;

    private async void SaveScanAs(object? _1) => await SaveScanAsAsync();

    /// <summary>
    /// Saving needs a checkpoint left by an earlier scan and is blocked while a scan is running.
    /// </summary>
    private bool CanSaveScanAs(object? _1) => _lastCheckpoint is not null && !IsScanning;

    /// <summary>
    /// The restart is told whether a scan or recovery is in progress at that moment.
    /// </summary>
    private void RestartAsAdmin(object? _1) => AdminRelauncher.Restart(IsScanning || IsRecovering);

    private void ToggleLiveResults(object? _1)
    {
        ShowLiveResults = !ShowLiveResults;
    }

    // ------------------------------------------------------------------------
    // Quick filter chips
    // ------------------------------------------------------------------------

    private void ResetFilters(object? _1) => ClearFilters();

    private void ShowAllCategories(object? _1) => ChooseCategories(null);

    private bool CanShowAllCategories(object? _1) => !IsScanning;

    private bool CanPickCategories(object? _1) => !IsScanning;

    /// <summary>
    /// The media chip limits the view to photo, video and audio categories.
    /// </summary>
    private void ChooseMedia(object? _1)
        => ChooseCategories(new[] { FileCategory.Photo, FileCategory.Video, FileCategory.Audio });

    private bool CanChooseMedia(object? _1) => !IsScanning;

    /// <summary>Selects one grid cell. Bound by the grid's rows.</summary>
    private void SelectSectorCell(object? parameter)
    {
        // A parameter that is not a SectorCell clears the selection, because the cast yields null.
        SelectedSectorCell = parameter as SectorCell;
    }

    // ------------------------------------------------------------------------
    // Live refresh
    //
    // A timer rather than a reaction to every found file: chips and the tree
    // picture are new objects, so reacting to each file would rebuild both
    // thousands of times over. The timer holds those at one refresh a second
    // while the list itself can go any faster.
    // ------------------------------------------------------------------------

    private void OnTick(object? _1, EventArgs _2)
    {
        TickClock();
    }

    private void OnFilterDebounce(object? _1, EventArgs _2)
    {
        // Stopping first makes the debounce fire once per burst of changes; it runs again only
        // after something restarts it.
        _filterDebounce.Stop();
        RefreshFilter();
    }

    private async void FlushLiveList(object? _1, EventArgs _2)
    {
        // The timer stays stopped while the flush is awaited, so ticks never overlap. It is
        // restarted at the end only if a scan is still running with live results on.
        _listFlush.Stop();
        if (!IsScanning || !ShowLiveResults)
            return;

        var started = Stopwatch.GetTimestamp();
        // The pending count is read before the flush so the log line reports how many files this
        // flush added.
        var adding = _unlisted.Count;
        await FlushUnlistedAsync();
        var took = Stopwatch.GetElapsedTime(started);
        // Only slow flushes, 200 ms or more, are logged.
        if (took.TotalMilliseconds >= 200)
            AuditLog.Info("recover", $"Live list: {adding:N0} files added to {Files.Count:N0} in {took.TotalMilliseconds:N0} ms.");
        // The await may span the end of the scan or the live view being switched off, so the state
        // is checked again before doing more work.
        if (!IsScanning || !ShowLiveResults)
            return;

        // The tree is rebuilt only when the file count changed since the last build and the
        // adaptive interval has passed since that build finished.
        if (Files.Count != _liveTreeFiles && Stopwatch.GetElapsedTime(_liveTreeAt) >= _liveTreeEvery)
        {
            var treeStarted = Stopwatch.GetTimestamp();
            // The count is recorded before the build, so files added during the await trigger
            // another build later.
            _liveTreeFiles = Files.Count;
            await BuildTreesAsync();
            _liveTreeAt = Stopwatch.GetTimestamp();
            var treeTook = Stopwatch.GetElapsedTime(treeStarted);
            AuditLog.Info("recover", $"Live folder tree: {Files.Count:N0} files in {treeTook.TotalMilliseconds:N0} ms.");
            // The next tree interval is ten times the build time, clamped to 10–120 s. For
            // example, an 800 ms build gives 10 s, a 3 s build gives 30 s, and a 20 s build gives
            // 120 s.
            _liveTreeEvery = TimeSpan.FromMilliseconds(Math.Clamp(treeTook.TotalMilliseconds * 10, 10_000, 120_000));
            if (!IsScanning || !ShowLiveResults)
                return;
        }

        // The next flush waits five times this flush's duration, clamped to 1–30 s. For example,
        // 150 ms gives 1 s, 600 ms gives 3 s, and 8 s gives 30 s, so slow flushes back off.
        _listFlush.Interval = TimeSpan.FromMilliseconds(Math.Clamp(took.TotalMilliseconds * 5, 1_000, 30_000));
        _listFlush.Start();
    }

    private void OnDestinationDebounce(object? _1, EventArgs _2)
    {
        _destinationDebounce.Stop();
        // The evaluation is started without being awaited, so the tick handler returns at once.
        EvaluateDestinationAsync();
    }

    // ------------------------------------------------------------------------
    // Home-screen selection
    // ------------------------------------------------------------------------

    private void SelectVolume(object? parameter)
    {
        // Clicks are ignored while a scan or recovery runs, so the source cannot change under
        // active work.
        if (parameter is VolumeChoice volume && !IsScanning && !IsRecovering)
            SelectedVolume = volume;
    }

    private void HandleCardInvoke(object? parameter)
    {
        if (parameter is not VolumeChoice volume || IsScanning || IsRecovering)
            return;

        SelectedVolume = volume;
        // An unscannable volume stays selected but only shows its note as a warning toast; no scan
        // starts.
        if (!volume.Target.CanScan)
        {
            ToastService.Show(volume.Note, Tone.Warning);
            return;
        }

        // Clicking the card does what the white button does, there is
        // exactly one way to start a scan and these two must never
        // disagree about it.
        if (ContinueCommand.CanExecute(null))
            ContinueCommand.Execute(null);
    }

    /// <summary>
    /// Scans the chosen source, standard or deep as the toggle says.
    /// </summary>
    private async void Scan(object? _)
        => await ScanAsync(IsStandardScan ? ScanMode.Quick : ScanMode.Deep);

    private bool CanUseScanAction(object? _1)
        => CanScan;

    private void OpenImageFile(object? _1)
        => OpenImageFile();

    private bool CanUseOpenImageAction(object? _1)
        => !IsScanning && !IsRecovering;

    private void CopyFileName(object? parameter)
    {
        // An explicit row parameter wins over the current selection; if both are null, null is
        // passed to CopyText.
        var file = parameter as FoundFileViewModel ?? SelectedFile;
        CopyText(file?.Name);
    }

    /// <summary>Orders found files by the chosen column, name breaking ties.</summary>
    private sealed class FileOrder : IComparer
    {
        /// <summary>
        /// Column index: 1 is size, 2 is modified date, 3 is recovery chance, 4 is extension, and
        /// any other value sorts by name alone.
        /// </summary>
        private readonly int _index;
        /// <summary>
        /// A stamp of 0 turns off the precomputed-rank shortcut.
        /// </summary>
        private readonly int _stamp;

        public FileOrder(int index, int stamp)
        {
            _index = index;
            _stamp = stamp;
        }

        public int Compare(object? x, object? y)
        {
            // Items that are not found files compare as equal, leaving their relative order to the
            // sort.
            if (x is not FoundFileViewModel a || y is not FoundFileViewModel b)
                return 0;

            // When both files carry this order's stamp, their precomputed OrderRank values decide
            // the order without building keys.
            if (_stamp != 0 && a.OrderStamp == _stamp && b.OrderStamp == _stamp)
                return a.OrderRank.CompareTo(b.OrderRank);

            // Both keys use row 0, and row is not compared anyway, so only the column value,
            // extension and name matter.
            return Compare(KeyOf(a.Model, _index, 0), KeyOf(b.Model, _index, 0));
        }

        /// <summary>
        /// Size and date are negated so larger and newer files come first; a missing date maps to
        /// long.MaxValue and sorts last. For example, sizes 10 and 200 become -10 and -200, so the
        /// 200-byte file leads.
        /// </summary>
        private static Key KeyOf(RecoverableFile file, int index, int row) => index switch
        {
            1 => new Key(row, -file.SizeInBytes, null, file.Name),
            2 => new Key(row, file.Modified is { } modified ? -modified.Ticks : long.MaxValue, null, file.Name),
            3 => new Key(row, FoundFileViewModel.ChanceRankOf(file), null, file.Name),
            4 => new Key(row, 0, FoundFileViewModel.ExtensionLabel(file), file.Name),
            _ => new Key(row, 0, null, file.Name),
        };

        private static int Compare(Key a, Key b)
        {
            // Row is not part of the comparison; it only carries each key's original position.
            var result = a.Primary.CompareTo(b.Primary);
            if (result == 0)
                result = StringComparer.OrdinalIgnoreCase.Compare(a.Extension, b.Extension);
            if (result == 0)
                return StringComparer.OrdinalIgnoreCase.Compare(a.Name, b.Name);
            return result;
        }

        /// <summary>Gives each file its position in this order; equal keys share a rank.</summary>
        internal static int[] Rank(RecoverableFile[] files, int index)
        {
            // Each key keeps its file's array index as Row, so ranks can be written back to the
            // original positions after sorting.
            var keys = new Key[files.Length];
            for (var i = 0; i < files.Length; i++)
                keys[i] = KeyOf(files[i], index, i);

            Array.Sort(keys, Compare);

            var ranks = new int[files.Length];
            var rank = 0;
            for (var i = 0; i < keys.Length; i++)
            {
                // The rank increases only when adjacent keys differ, so ranks are dense and ties
                // share one rank. For example, two 5-byte files both named a.jpg and a 3-byte
                // b.jpg, sorted by size, get ranks 0, 0 and 1.
                if (i > 0 && Compare(keys[i - 1], keys[i]) != 0)
                    rank++;
                ranks[keys[i].Row] = rank;
            }
            return ranks;
        }

        /// <summary>
        /// Row is carried for mapping only; Primary, Extension and Name are the compared fields, in
        /// that order.
        /// </summary>
        private readonly record struct Key(int Row, long Primary, string? Extension, string Name);
    }

    /// <summary>What a tree build reads from the page. A record compares by value, so an
    /// unchanged input compares equal to the one taken before.</summary>
    private sealed record TreeInput(
        IReadOnlyList<FoundFileViewModel> Files,
        IReadOnlyList<ScannedVolume> Volumes,
        string? LastFileSystem,
        string? DeviceTitle,
        CctvCatalog Catalog,
        bool IncludeFileSystemFilesInTypes,
        IReadOnlyDictionary<FileCategory, string> CategoryLabels);
}
