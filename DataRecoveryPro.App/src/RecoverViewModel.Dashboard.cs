/*
 * Turns each worker progress report into the live scan dashboard and keeps the found-file list and
 * its tallies in step. OnScanProgress fans a report out into phase text, the progress bar, clock
 * figures, the speed sample, the bad-sector count, the hex window, the sector map, and added,
 * replaced or removed rows. TickClock builds elapsed, remaining and rate text from the last
 * reported elapsed time plus a stopwatch restarted on each report. Found rows are looked up by id
 * and sit either in the unlisted buffer or in Files; selection totals count only rows in Files.
 * ResetDashboard and ResetFound clear the two halves of this state before a new scan or a saved
 * checkpoint is shown.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;
using DataRecoveryPro.Core;
using DataRecoveryPro.Core.Diagnostics;
using DataRecoveryPro.Core.Encryption;
using DataRecoveryPro.Core.Recovery;
using DataRecoveryPro.Core.Safety;
using DataRecoveryPro.Core.Scanning;
using DataRecoveryPro.App.Localization;

namespace DataRecoveryPro.App;

public sealed partial class RecoverViewModel : ObservableObject
{
    private string _phaseText = "";
    public string PhaseText { get => _phaseText; private set => Set(ref _phaseText, value); }

    private double _progressFraction;
    public double ProgressFraction
    {
        get => _progressFraction;
        // PercentText is computed from this fraction and has no field of its own, so it is raised
        // only when the fraction actually changes.
        private set { if (Set(ref _progressFraction, value)) Raise(nameof(PercentText)); }
    }
    /// <summary>
    /// Shows a percentage unless the size is unknown and a scan is running. For example, fraction
    /// 0.4237 gives "42.4%". Once scanning stops, the last fraction is shown even if the size was
    /// never known.
    /// </summary>
    public string PercentText =>
        !IsProgressIndeterminate || !IsScanning ? $"{ProgressFraction * 100:0.0}%" : "…";

    /// <summary>
    /// True while the scan's size is not known (the drive isn't readable yet), so a percentage would
    /// be a lie made to feel calm: the bar moves on its own and the text says so.
    /// </summary>
    private bool _isProgressIndeterminate;
    public bool IsProgressIndeterminate
    {
        get => _isProgressIndeterminate;
        // PercentText also reads this flag, so it must be raised again whenever the flag changes.
        private set { if (Set(ref _isProgressIndeterminate, value)) Raise(nameof(PercentText)); }
    }
    /// <summary>
    /// Ten hex digits, the same width as the X10 format used for live offsets in OnScanProgress.
    /// </summary>
    private string _currentOffsetText = "0x0000000000";
    public string CurrentOffsetText { get => _currentOffsetText; private set => Set(ref _currentOffsetText, value); }
    private string _currentSectorText = "—";
    public string CurrentSectorText { get => _currentSectorText; private set => Set(ref _currentSectorText, value); }
    private string _currentFileText = "";
    public string CurrentFileText
    {
        // Empty means the box collapses instead of showing a dash in normal type.
        get => _currentFileText;
        // HasCurrentFile is derived from the field, so it is raised only when the name really
        // changes.
        private set { if (Set(ref _currentFileText, value)) Raise(nameof(HasCurrentFile)); }
    }
    public bool HasCurrentFile => _currentFileText.Length > 0;
    private string _elapsedText = "0s";
    public string ElapsedText { get => _elapsedText; private set => Set(ref _elapsedText, value); }
    private string _remainingText = "Calculating…";
    public string RemainingText { get => _remainingText; private set => Set(ref _remainingText, value); }
    private string _speedText = "—";
    public string SpeedText { get => _speedText; private set => Set(ref _speedText, value); }
    private string _scannedText = "—";
    // How much of the drive has been read so far, shown in the statistics.
    public string ScannedText { get => _scannedText; private set => Set(ref _scannedText, value); }
    private int _badSectorCount;
    public int BadSectorCount
    {
        get => _badSectorCount;
        // Set returns false for an unchanged value, and the early return then skips raising the
        // two derived properties.
        private set { if (!Set(ref _badSectorCount, value)) return; Raise(nameof(BadSectorText)); Raise(nameof(HasBadSectors)); }
    }
    public string BadSectorText => $"{BadSectorCount:N0}";
    public bool HasBadSectors => BadSectorCount > 0;

    // The top-line figures: files found and how much room they take up. The two Totals bars
    // show the same two numbers with their breakdown attached, so these need no bars of their own.
    public string FilesFoundText => $"{AllTile.Count:N0}";
    /// <summary>
    /// With no files the size shows a phrase instead of a zero byte count.
    /// </summary>
    public string FoundSizeText =>
        AllTile.Count == 0 ? "Nothing Yet" : Core.Safety.DestinationGuard.FormatBytes(AllTile.Bytes);

    /// <summary>
    /// Everything found, in one running tally. Grown by the same handful of additions as the
    /// category tiles — never by counting the list — so appending ten thousand files costs what
    /// appending forty costs.
    /// </summary>
    public CategoryTile AllTile { get; }

    /// <summary>
    /// The file-type breakdown: one tile per kind of file, each keeping its own running
    /// count and size so finding a new file updates two numbers instead of re-scanning
    /// the whole list. View binds to the same tiles, so it refreshes live while scanning.
    /// </summary>
    public ObservableCollection<CategoryTile> CategoryTiles { get; }

    /// <summary>
    /// The map methods below index this collection directly from 0 to SectorMapCells - 1, so it
    /// must hold at least that many cells. SetMapRanges gives each cell its byte range.
    /// </summary>
    public ObservableCollection<SectorCell> SectorCells { get; }
    public ObservableCollection<FoundFileViewModel> RecentFinds { get; }

    private string _hexLines = "";
    public string HexLines { get => _hexLines; private set => Set(ref _hexLines, value); }

    /// <summary>
    /// Keeps a sliding window of at most HexWindowLines lines. The newest line goes in at the back,
    /// the oldest leave from the front, and the window is joined into one string so the bound view
    /// gets a single change.
    /// </summary>
    private void PushHex(string line)
    {
        _hexWindow.Enqueue(line);
        while (_hexWindow.Count > HexWindowLines) _hexWindow.Dequeue();
        HexLines = string.Join(Environment.NewLine, _hexWindow);
    }

    private string _resultSummary = "";
    public string ResultSummary { get => _resultSummary; private set => Set(ref _resultSummary, value); }
    /// <summary>
    /// Rows still held in the unlisted buffer count as results before they are flushed into Files.
    /// </summary>
    public bool HasResults => Files.Count > 0 || _unlisted.Count > 0;

    /// <summary>
    /// _scanStarting covers the gap before IsScanning turns true. The finally clears it even if
    /// StartScanAsync throws, so a failed start does not block later scans.
    /// </summary>
    private async Task ScanAsync(ScanMode mode, ScanCheckpoint? resumeFrom = null, bool fromCctvPage = false)
    {
        if (IsScanning || _scanStarting) return;   // one scan at a time, even while a dialog holds the UI still
        _scanStarting = true;
        try { await StartScanAsync(mode, resumeFrom, fromCctvPage); }
        finally { _scanStarting = false; }
    }

    private void TogglePause()
    {
        // Without a gate there is no running scan to pause.
        if (_pauseGate is null) return;
        if (_pauseGate.IsPaused)
        {
            _pauseGate.Resume();
            IsPaused = false;
            Stage = "Resuming…";
            // TickClock adds this stopwatch to the last reported elapsed time. Restarting it on
            // resume keeps the paused interval out of the elapsed figure.
            _sinceReport.Restart();
            AuditLog.Info("recover", "Scan resumed by the operator.");
        }
        else
        {
            _pauseGate.Pause();
            IsPaused = true;
            Stage = "Pausing after the current block…";   // pause only after current block
            RemainingText = Loc.T("Paused");
            AuditLog.Info("recover", "Scan paused by the operator.");
        }
    }

    private void OnScanProgress(ScanProgress progress)
    {
        // The first deep-phase report after a file-system phase wipes the map, so the sweep paints
        // from the first block again.
        if (_phase == ScanPhase.FileSystem && progress.Phase == ScanPhase.Deep)
            RestartMapForSweep();
        _phase = progress.Phase;
        // Only file-system reports keep a listing fraction. TickClock uses it to estimate the time
        // left while listing.
        _listingFraction = progress.Phase == ScanPhase.FileSystem ? progress.Fraction : null;
        if (progress.IsPaused && IsPaused)
        {
            // The worker flag and the UI may race briefly after resume. Do not let a
            // directory-listing checkpoint turn the synchronous page back into paused.
            Stage = "Paused — progress is saved. You can close the app and resume later.";
            RemainingText = Loc.T("Paused");
            SpeedText = "—";
        }
        else if (!IsPaused && !progress.IsPaused)
        {
            Stage = progress.Stage;
        }

        PhaseText = progress.Phase switch
        {
            ScanPhase.FileSystem =>
                _lastModeRequested == ScanMode.Deep ? "Step 1 of 2 · Reading the drive's files: each one is checked, and repaired in place if damaged" :
                _browseMode ? "Explore · Reading the file tables" :
                "Quick Scan · Reading the file tables and partitions",
            ScanPhase.Deep =>
                "Step 2 of 2 · Searching every sector, first to last, for lost files — each is repaired as it is found",
            _ => "Finishing"
        };
        // Only a deep, non-browse scan in one of the two scanning phases gets a caption. For
        // example, a deep request reporting the file-system phase reads step 1 of 2. Every other
        // case clears the caption.
        GaugeCaption = _lastModeRequested == ScanMode.Deep && !_browseMode &&
                       progress.Phase is ScanPhase.FileSystem or ScanPhase.Deep
            ? Loc.F("Step {0} Of {1}", progress.Phase == ScanPhase.FileSystem ? 1 : 2, 2)
            : "";
        CurrentOffsetText = $"0x{progress.CurrentOffset:X10}";
        // The byte offset divided by the sector size. For example, offset 0x100000 (1,048,576)
        // with 512-byte sectors shows sector 1,048,576 / 512 = 2,048.
        CurrentSectorText = $"{progress.CurrentOffset / _sectorSize:N0}";
        // Out-of-range fractions are clamped, so 1.02 shows 100.0%. A report without a fraction
        // leaves the bar where it was, except in the file-system phase, where the bar becomes
        // indeterminate.
        if (progress.Fraction is { } fraction)
        {
            IsProgressIndeterminate = false;
            ProgressFraction = Math.Clamp(fraction, 0, 1);
        }
        else if (progress.Phase == ScanPhase.FileSystem)
            IsProgressIndeterminate = true;
        // Cell ranges are recomputed only when the drive size first becomes known or changes, not
        // on every report.
        if (progress.TotalBytes > 0 && progress.TotalBytes != _mapTotal) SetMapRanges(progress.TotalBytes);
        _totalBytes = progress.TotalBytes;
        // Speed is sampled only in the deep sweep, because listing has no byte rate.
        if (progress.Phase == ScanPhase.Deep)
            UpdateSpeed(progress.BytesRead);
        // Storing the worker's elapsed time and restarting the stopwatch means TickClock adds only
        // the time since this report.
        _elapsedAtReport = progress.Elapsed;
        _sinceReport.Restart();
        TickClock();
        // Max keeps the count from dropping if a later report carries a smaller figure.
        BadSectorCount = Math.Max(BadSectorCount, progress.ReadErrors);
        if (progress.Volumes is not null) SetVolumes(progress.Volumes);
        if (progress.HexSample is { Length: > 0 } sample) PushHex(FormatHex(progress.CurrentOffset, sample));
        var updated = progress.UpdatedFiles;
        if (updated is { Count: > 0 })
        {
            var shownRowChanged = false;
            foreach (var file in updated)
                shownRowChanged |= _rowsById.TryGetValue(file.Id, out var row) && row.Replace(file);
            if (shownRowChanged) RefreshSelection();
        }
        if (progress.RemovedFileIds is { Count: > 0 }) RemoveFound(progress.RemovedFileIds);
        // The text is rebuilt on every report, but the two notifications fire only when it differs
        // from the last one.
        if (progress.FilesToCheck > 0)
        {
            var checkText = Loc.F("Files Checked: {0:N0} Of {1:N0} · {2:N0} Damaged · {3:N0} Repaired",
                progress.FilesChecked, progress.FilesToCheck, progress.FilesDamaged, progress.FilesRepaired);
            if (checkText != _checkProgressText)
            {
                _checkProgressText = checkText;
                Raise(nameof(CheckProgressText));
                Raise(nameof(HasCheckProgress));
            }
        }
        if (progress.NewFiles is { Count: > 0 } newFiles)
        {
            AddFound(newFiles);
            CurrentFileText = newFiles[^1].Name;
            // Only the last four names of the batch are inserted, each at the front, so the newest
            // ends up first; the list is then trimmed back to four. For example, with a batch of
            // ten names, names 7 to 10 go in and name 10 sits at the top.
            foreach (var f in newFiles.Skip(Math.Max(0, newFiles.Count - 4)))
                RecentFiles.Insert(0, f.Name);
            while (RecentFiles.Count > 4) RecentFiles.RemoveAt(RecentFiles.Count - 1);
        }
        // Bad regions are painted in the danger colour, which MarkCellAt never overwrites
        // afterwards.
        if (progress.BadRegionOffset is { } bad) MarkCell(bad, progress.TotalBytes, "DangerBrush");
        // The deep sweep moves the map forward by bytes read. Listing only highlights the block at
        // the current offset, and skips offset zero.
        if (progress.Phase == ScanPhase.Deep && progress.TotalBytes > 0)
            AdvanceMap(progress.BytesRead, progress.TotalBytes);
        else if (progress.Phase == ScanPhase.FileSystem && progress.TotalBytes > 0 && progress.CurrentOffset > 0)
            MarkReading(progress.CurrentOffset, progress.TotalBytes);
    }

    public string CheckProgressText => _checkProgressText;
    public bool HasCheckProgress => _checkProgressText.Length > 0;

    /// <summary>Drops files a rehearsal has disproved — they left the scan's records too — and takes
    /// their sizes back out of the running tallies.</summary>
    private void RemoveFound(IReadOnlyList<int> ids)
    {
        foreach (var id in ids)
        {
            // Ids not in the lookup are skipped, as are rows whose model carries a different id.
            if (!_rowsById.Remove(id, out var row) || row.Model.Id != id) continue;
            // A row still in the unlisted buffer never entered the selection totals, because
            // FlushUnlisted adds them only on the move. So only a selected row leaving Files takes
            // its count and size back out.
            if (!_unlisted.Remove(row) && Files.Remove(row) && row.IsSelected)
            {
                _selectedCount--;
                _selectedBytes -= row.Model.SizeInBytes;
            }
            // The tallies shrink by adding a negative count and size, the reverse of how they
            // grew.
            AllTile.Add(-1, -row.Model.SizeInBytes);
            if (_tilesByCategory.TryGetValue(row.Model.Category, out var tile))
                tile.Add(-1, -row.Model.SizeInBytes);
        }
        // Counts are raised once for the whole batch, not once per id.
        RaiseCounts();
    }

    private void UpdateSpeed(long bytesRead)
    {
        _bytesRead = bytesRead;
        // A stopped clock, or a byte count below the last sample as when a sweep restarts, begins
        // a fresh sample instead of giving a negative rate.
        if (!_speedClock.IsRunning || bytesRead < _speedBytesAt)
        {
            _speedClock.Restart();
            _speedBytesAt = bytesRead;
            return;
        }
        var seconds = _speedClock.Elapsed.TotalSeconds;
        // Samples shorter than a second are left to build up, so each rate covers at least one
        // second.
        if (seconds < 1) return;
        var rate = (bytesRead - _speedBytesAt) / seconds;
        // Exponential smoothing: the first sample is taken as it is, and later samples weigh 30%
        // new against 70% old. For example, 100 MB/s smoothed with a new 50 MB/s sample gives 70 +
        // 15 = 85 MB/s.
        _bytesPerSecond = _bytesPerSecond <= 0 ? rate : _bytesPerSecond * 0.7 + rate * 0.3;
        _speedClock.Restart();
        _speedBytesAt = bytesRead;
    }

    // The numbers and the estimates move on their own, between worker updates, so the operator is
    // never staring at a screen that has stopped.
    private void TickClock()
    {
        if (!IsScanning) return;
        // While paused only the reported time counts, so the clock holds still.
        var total = _elapsedAtReport + (IsPaused ? TimeSpan.Zero : _sinceReport.Elapsed);
        ElapsedText = FormatDuration(total);

        // Directory listing gives no byte rate. Count down only from a known listing fraction;
        // otherwise say so.
        if (_phase != ScanPhase.Deep || _totalBytes <= 0)
        {
            ScannedText = _totalBytes > 0
                ? Loc.F("Reading The File System · {0} Drive", DestinationGuard.FormatBytes(_totalBytes))
                : "—";
            if (!IsPaused)
            {
                // Outside listing the estimate is a dash. While listing, it extrapolates linearly
                // as elapsed × (1 − f) / f; for example, 60 s at f = 0.25 gives 180 s left. A
                // fraction at or below 1%, a fraction of 1, or under five seconds elapsed gives no
                // estimate.
                RemainingText = _phase != ScanPhase.FileSystem
                    ? "—"
                    : _listingFraction is { } fraction
                        && fraction > 0.01 && fraction < 1 && total.TotalSeconds >= 5
                    ? FormatDuration(TimeSpan.FromSeconds(total.TotalSeconds * (1 - fraction) / fraction))
                    : Loc.T("Calculating…");
            }
            // While listing, show files per second rather than a byte rate.
            var listed = AllTile.Count;
            // The rate is total files found divided by total elapsed time, shown only once two
            // seconds have passed.
            SpeedText = _phase == ScanPhase.FileSystem && listed > 0 && total.TotalSeconds >= 2
                ? Loc.F("{0:N0} Files/s", listed / total.TotalSeconds)
                : "—";
            return;
        }
        ScannedText = DestinationGuard.FormatBytes(_bytesRead) + " Of " + DestinationGuard.FormatBytes(_totalBytes);
        if (IsPaused) return;

        if (_bytesPerSecond > 0)
        {
            // MB here means 1024 × 1024 bytes.
            SpeedText = $"{_bytesPerSecond / (1024.0 * 1024):0.0} MB/s";
            // Remaining bytes divided by the smoothed rate. For example, 10,240 MB left at 100
            // MB/s gives 102.4 s, shown as 1m 42s. Estimates beyond seven days show a fixed phrase
            // instead.
            var left = Math.Max(0, _totalBytes - _bytesRead) / _bytesPerSecond;
            RemainingText = left > TimeSpan.FromDays(7).TotalSeconds
                ? "More Than A Week"
                : FormatDuration(TimeSpan.FromSeconds(left));
        }
        else { SpeedText = "Measuring…"; RemainingText = "Calculating…"; }
    }

    /// <summary>
    /// Hours are whole total hours, so 26 hours, 3 minutes and 9 seconds shows as 26h 03m 09s.
    /// Under an hour the minutes are unpadded, as in 5m 07s. Under a minute only seconds show, and
    /// a negative span shows 0s.
    /// </summary>
    internal static string FormatDuration(TimeSpan span) =>
        span.TotalHours >= 1
            ? $"{(int)span.TotalHours}h {span.Minutes:00}m {span.Seconds:00}s"
            : span.TotalMinutes >= 1 ? $"{span.Minutes}m {span.Seconds:00}s" : $"{Math.Max(0, span.Seconds)}s";

    public ObservableCollection<string> RecentFiles { get; }

    /// <summary>
    /// Returns every live readout and the sector map to the state before a scan. Found files are
    /// cleared separately by ResetFound.
    /// </summary>
    private void ResetDashboard()
    {
        _hexWindow.Clear();
        RecentFiles.Clear(); CurrentFileText = ""; HexLines = "";
        CurrentOffsetText = "0x0000000000"; CurrentSectorText = "—";
        ElapsedText = "0s"; RemainingText = "Calculating…"; SpeedText = "—";
        ScannedText = "—"; PhaseText = "";
        BadSectorCount = 0; _bytesPerSecond = 0; _bytesRead = 0; _totalBytes = 0;
        // Reset stops the speed clock, so the next UpdateSpeed call takes a fresh first sample.
        _speedClock.Reset();
        _mapScannedTo = 0; _mapCurrent = -1; _phase = ScanPhase.FileSystem;
        GaugeCaption = "";
        foreach (var c in SectorCells) c.Reset();
        // With _mapTotal at zero, the next report with a known size recomputes the cell ranges.
        _mapTotal = 0; SelectedSectorCell = null;
        RecentFinds.Clear();
    }

    /// <summary>
    /// Clears everything tied to found files: the lookups, the tiles, the trees, the history, the
    /// selection totals and the buffer. Files is given a new collection rather than cleared.
    /// </summary>
    private void ResetFound()
    {
        _thumbnails.Clear(); _listedIds.Clear();
        _mapAhead.Clear(); _bySpot.Clear(); _listedStarts.Clear(); _foldedIn = 0;
        _rowsById.Clear(); HasEcryptfsFiles = false;
        // The check text is set through its field, so its two properties are raised by hand.
        _checkProgressText = ""; Raise(nameof(CheckProgressText)); Raise(nameof(HasCheckProgress));
        _foldersSeen.Clear();
        FoldersFound = 0;

        foreach (var tile in CategoryTiles) tile.Reset();
        RecentFinds.Clear(); SelectedFile = null; FolderRoots.Clear(); TypeRoots.Clear();
        _selectedFolder = null; _selectedTypeNode = null;
        _history.Clear(); SetVolumes([]);
        _unlisted.Clear(); _selectedCount = 0; _selectedBytes = 0;
        Files = new BulkObservableCollection<FoundFileViewModel>();
        RaiseCounts();
        RaiseListCounts();
    }

    /// <summary>
    /// Buffered rows are flushed first so the trees are built from the whole list. The file count
    /// and timestamp record when this build happened.
    /// </summary>
    private async Task ShowLiveListAsync()
    {
        await FlushUnlistedAsync();
        _liveTreeFiles = Files.Count;
        await BuildTreesAsync();
        _liveTreeAt = Stopwatch.GetTimestamp();
    }

    /// <summary>
    /// The buffer is copied and emptied before its rows go into Files in a single AddRange.
    /// Selected rows join the selection totals only here, which matches RemoveFound skipping
    /// buffered rows.
    /// </summary>
    private void FlushUnlisted()
    {
        if (_unlisted.Count == 0) return;
        var batch = _unlisted.ToList();
        _unlisted.Clear();
        foreach (var row in batch)
            if (row.IsSelected) { _selectedCount++; _selectedBytes += row.Model.SizeInBytes; }
        Files.AddRange(batch);
        RaiseCounts();
        RaiseListCounts();
        Raise(nameof(CanRecover));
    }

    /// <summary>
    /// The fast display counts. Bound widely (the Review header, the recover button's
    /// size) but raised rarely: these notifications are the part of a scan frame that is
    /// not render time, and nothing in the app needs them every half second.
    /// </summary>
    private void RaiseCounts()
    {
        Raise(nameof(HasResults));
        Raise(nameof(FilesFoundText));
        Raise(nameof(FoundSizeText));
        RaiseLayout();
    }

    /// <summary>
    /// The counters shown above the file LISTS, which the virtualizing views keep small no
    /// matter how many files exist. Raised only by user actions that change what is shown.
    /// </summary>
    private void RaiseListCounts()
    {
        Raise(nameof(SelectedCountText));
        Raise(nameof(SelectedSummaryText));
        Raise(nameof(VisibleCountText));
        RaiseBrowse();
    }

    /// <summary>
    /// Splits the drive evenly into SectorMapCells contiguous, inclusive byte ranges. For example,
    /// 1,000 bytes over 4 cells gives 0–249, 250–499, 500–749 and 750–999. The Max stops hi from
    /// falling below lo when the drive has fewer bytes than there are cells.
    /// </summary>
    private void SetMapRanges(long total)
    {
        _mapTotal = total;
        for (int i = 0; i < SectorMapCells; i++)
        {
            var lo = (long)((double)total * i / SectorMapCells);
            var hi = Math.Max(lo, (long)((double)total * (i + 1) / SectorMapCells) - 1);
            SectorCells[i].SetRange(lo, hi, _sectorSize);
        }
        Raise(nameof(SelectedSectorInfo));

    }

    /// <summary>
    /// Every block still unread or current is marked as read. Blocks in any other colour, such as
    /// found or damaged ones, keep it.
    /// </summary>
    private void CompleteMap()
    {
        foreach (var c in SectorCells)
            if (c.BrushKey == "SurfaceAltBrush" || c.BrushKey == "PrimaryBrush") c.BrushKey = "PrimaryMutedBrush";
        _mapScannedTo = SectorMapCells;
        Raise(nameof(SelectedSectorInfo));

    }

    // Map block selection
    public ICommand SelectSectorCellCommand { get; }
    private SectorCell? _selectedSectorCell;
    public SectorCell? SelectedSectorCell
    {
        get => _selectedSectorCell;
        set
        {
            if (_selectedSectorCell is { } old) old.IsSelected = false;
            if (!Set(ref _selectedSectorCell, value)) return;
            if (value is not null) value.IsSelected = true;
            Raise(nameof(HasSelectedSectorCell));
            Raise(nameof(SelectedSectorInfo));

        }
    }
    public bool HasSelectedSectorCell => SelectedSectorCell is not null;
    public string SelectedSectorInfo
    {
        get
        {
            // Joins the cell's number, state, ranges, size and file count into one line. Block
            // numbers start at 1, and the unreadable part appears only when the cell has bad
            // regions.
            if (SelectedSectorCell is { } c)
                return $"{Loc.F("Block {0:N0} Of {1:N0}", c.Index + 1, SectorMapCells)}  ·  {c.StateText}  ·  {c.SectorRangeText}  ·  {c.SizeText}  ·  {Loc.F("Offset {0}", c.OffsetRangeText)}" +
                       $"  ·  {Loc.F("{0:N0} Files Found Here", c.FilesFound)}" +
                       (c.BadRegions > 0 ? "  ·  " + Loc.F("{0:N0} Unreadable Regions", c.BadRegions) : "");
            return Loc.T("Click any block to see which sectors it covers and what was found there.");
        }
    }

    /// <summary>
    /// Finds the cell by proportion of the drive. For example, offset 750 of 1,000 bytes with 4
    /// cells gives index 3. Offsets at or past the end are held to the last cell.
    /// </summary>
    private void MarkCell(long offset, long total, string brushKey)
    {
        if (total <= 0 || offset < 0) return;
        MarkCellAt((int)Math.Min(SectorMapCells - 1, offset * (double)SectorMapCells / total), brushKey);
    }
    private void MarkCellAt(int index, string brushKey, int files = 1)
    {
        // The tallies are counted even on a damaged cell, because this happens before the colour
        // check below.
        if (brushKey == "SuccessBrush") SectorCells[index].CountFiles(files);
        else if (brushKey == "DangerBrush") SectorCells[index].CountBad();
        if (SectorCells[index].IsSelected) Raise(nameof(SelectedSectorInfo));

        // Damage outranks every other colour. Later progress or found-file
        // marks never promote an unreadable block back to recoverable.
        if (SectorCells[index].BrushKey == "DangerBrush") return;
        SectorCells[index].BrushKey = brushKey;

    }

    private void RestartMapForSweep()
    {
        foreach (var cell in SectorCells) cell.ClearForSweep();
        _mapCurrent = -1; _mapScannedTo = 0;
        Raise(nameof(SelectedSectorInfo));

    }

    /// <summary>
    /// Credits found files to the map. Called ahead of the progress line so that an
    /// interruption, whose line never moved past the last block, cannot lose their count.
    /// </summary>
    private void MarkMapAhead(long upTo)
    {
        // Entries are taken while the front one lies before upTo, and each is credited to its cell
        // as a found file.
        while (_mapAhead.TryPeek(out var at, out _) && at < upTo)
        {
            _mapAhead.Dequeue();
            MarkCell(at, _totalBytes, "SuccessBrush");
        }
    }

    private void MarkReading(long offset, long total)
    {
        // The previous current block returns to the read colour only if it still shows the current
        // colour, so found and damaged marks survive.
        var idx = (int)Math.Min(SectorMapCells - 1, offset * (double)SectorMapCells / total);
        if (_mapCurrent >= 0 && _mapCurrent < SectorMapCells && _mapCurrent != idx &&
            SectorCells[_mapCurrent].BrushKey == "PrimaryBrush")
            SectorCells[_mapCurrent].BrushKey = "PrimaryMutedBrush";
        _mapCurrent = idx;
        // Only an unread or read block turns current.
        if (SectorCells[idx].BrushKey is "SurfaceAltBrush" or "PrimaryMutedBrush") SectorCells[idx].BrushKey = "PrimaryBrush";

    }

    private void AdvanceMap(long bytesRead, long total)
    {
        // First, anything the column walk has already passed.
        MarkMapAhead(bytesRead);

        // Unlike MarkCell, the index can reach SectorMapCells at the end, so the loop also covers
        // the last cell. For example, 1,000 of 1,000 bytes over 4 cells gives 4, and cells 0 to 3
        // are marked as read.
        var idx = (int)Math.Min(SectorMapCells, bytesRead * (double)SectorMapCells / total);
        for (int j = _mapScannedTo; j < idx; j++)
            if (SectorCells[j].BrushKey is "SurfaceAltBrush" or "PrimaryBrush") SectorCells[j].BrushKey = "PrimaryMutedBrush";
        // Max keeps the read frontier from moving backward.
        _mapScannedTo = Math.Max(_mapScannedTo, idx);
        if (_mapCurrent >= 0 && _mapCurrent < SectorMapCells && SectorCells[_mapCurrent].BrushKey == "PrimaryBrush")
            SectorCells[_mapCurrent].BrushKey = _mapCurrent < _mapScannedTo ? "PrimaryMutedBrush" : "SurfaceAltBrush";
        _mapCurrent = Math.Min(idx, SectorMapCells - 1);
        if (SectorCells[_mapCurrent].BrushKey == "SurfaceAltBrush") SectorCells[_mapCurrent].BrushKey = "PrimaryBrush";

    }

    /// <summary>
    /// Picks the singular form for exactly one. The two helpers differ only in capitalisation.
    /// </summary>
    internal static string FilesText(int count) => count == 1
        ? Loc.T("1 File") : Loc.F("{0:N0} Files", count);
    internal static string FileCountText(int count) => count == 1
        ? Loc.T("1 file") : Loc.F("{0:N0} files", count);

    /// <summary>
    /// Rebuilds the results page from a saved checkpoint as if a scan had just ended. Both halves
    /// of state are cleared, the files are reloaded and flushed into the list, and a ScanResult is
    /// rebuilt from the checkpoint's fields. An unfinished checkpoint counts as cancelled.
    /// </summary>
    private async Task ShowCheckpointResultsAsync(ScanCheckpoint cp)
    {
        _resultsSettled = true;
        _resultsFromExplore = false;
        ResetFound(); ResetDashboard();
        _totalBytes = cp.DeviceLength; SetVolumes(cp.Volumes);
        AddFound(cp.Files);
        // Flushing now lets HasResults and the folder trees see every file.
        await FlushUnlistedAsync();
        _lastCheckpoint = cp; _session = SessionFor(cp); _lastFileSystem = cp.FileSystem; _lastMode = cp.Mode;
        _lastScan = new ScanResult
        {
            Files = cp.Files, Duration = cp.Elapsed, FileSystem = cp.FileSystem,
            BytesScanned = cp.DeviceLength, ReadErrors = cp.ReadErrors, Cancelled = !cp.IsFinished,
            BadRegions = cp.BadRegions, Volumes = cp.Volumes, Unlocks = cp.Unlocks,
            CheckpointId = cp.Id,
            Phase = cp.Phase
        };
        IsArranging = true;
        try
        {
            await ArrangeStepAsync("Building the folder tree…");
            await BuildTreesAsync();
        }
        finally { IsArranging = false; }
        ChooseResultsTab();
        ResultSummary = cp.IsFinished
            ? Loc.F("Saved scan from {0}: {1}. File system: {2}.", cp.SavedUtc.ToLocalTime().ToString("dd MMM yyyy, HH:mm"), FileCountText(cp.Files.Count), cp.FileSystem)
            : Loc.F("Files found before the scan was paused ({0:N0}). Resume the scan to look further.", cp.Files.Count);
        RaiseLayout();
        Stage = HasResults ? "Review what was found, then choose where to save it."
                           : "The saved scan holds no files.";
        // With no files the flow goes back to drive selection instead of opening an empty results
        // page.
        if (HasResults) CurrentStep = 3;
        Flow = HasResults ? RecoverFlow.Results : RecoverFlow.SelectDrive;
        // So much state changes here that commands are asked to query whether they can run again.
        CommandManager.InvalidateRequerySuggested();
    }

    private ICollectionView? _filesView;
    public ICollectionView? FilesView { get => _filesView; private set => Set(ref _filesView, value); }

    /// <summary>
    /// Each source gets a handler that queues a filter pass, but only while it is still the current
    /// _files. The view itself is created once over _shown and then reused.
    /// </summary>
    private ICollectionView CreateView(ObservableCollection<FoundFileViewModel> source)
    {
        source.CollectionChanged += (_, _) =>
        {
            if (ReferenceEquals(source, _files)) QueueFilter();
        };
        QueueFilter();
        return _filesViewOnce ??= new ListCollectionView(_shown);
    }

    private void QueueFilter()
    {
        // Many changes made before the dispatcher reaches Background priority produce a single
        // refresh.
        if (_filterQueued) return;
        _filterQueued = true;
        Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
        {
            _filterQueued = false;
            RefreshFilter();
        }));
    }

    private List<FoundFileViewModel> Filtered(FoundFileViewModel[] rows, FileOrder order)
    {
        // At most 65,536 slots are reserved up front, and the list grows past that if more rows
        // match.
        var result = new List<FoundFileViewModel>(Math.Min(rows.Length, 65536));
        foreach (var row in rows)
            if (Matches(row)) result.Add(row);
        // Sorting happens after filtering, so only matching rows are compared.
        result.Sort(order.Compare);
        return result;
    }

    private string _searchText = "";
    public string SearchText
    {
        get => _searchText;
        set
        {
            // Null becomes an empty string. The query is parsed at once, but filtering waits for
            // the debounce timer, which each change stops and starts again.
            if (!Set(ref _searchText, value ?? "")) return;
            _search = FileSearchQuery.Parse(_searchText);
            _filterDebounce.Stop();
            _filterDebounce.Start();
        }
    }

    public IReadOnlyList<string> ConfidenceFilters { get; }
    private int _confidenceFilterIndex;
    public int ConfidenceFilterIndex
    {
        get => _confidenceFilterIndex;
        // Unlike search, a change to this filter refreshes the list at once.
        set { if (Set(ref _confidenceFilterIndex, value)) RefreshFilter(); }
    }

    public IReadOnlyList<string> MethodFilters { get; }
    private int _methodFilterIndex;
    public int MethodFilterIndex
    {
        get => _methodFilterIndex;
        set { if (Set(ref _methodFilterIndex, value)) RefreshFilter(); }
    }

    private CategoryTile? _selectedCategoryTile;
    public CategoryTile? SelectedCategoryTile
    {
        get => _selectedCategoryTile;
        set { if (Set(ref _selectedCategoryTile, value)) RefreshFilter(); }
    }
}
