using System.Windows;
using System.Windows.Input;
using DataRecoveryPro.App.Controls;
using DataRecoveryPro.App.Localization;
using DataRecoveryPro.App.Services;
using DataRecoveryPro.App.ViewModels;
using DataRecoveryPro.Core.Devices;
using DataRecoveryPro.Core.Diagnostics;
using DataRecoveryPro.Core.Safety;
using DataRecoveryPro.Core.Scanning;

namespace DataRecoveryPro.App;

public sealed partial class RecoverViewModel : ObservableObject
{
    /// <summary>Starts a scan of the chosen drive, or resumes one from a saved checkpoint.</summary>
    /// <param name="mode">The kind of scan to run.</param>
    /// <param name="resumeFrom">The checkpoint to resume from, or null for a fresh scan.</param>
    /// <param name="fromCctvPage">True when the CCTV page started the scan.</param>
    private async Task StartScanAsync(ScanMode mode, ScanCheckpoint? resumeFrom, bool fromCctvPage = false)
    {
        // The volume is read again after the awaits below, because the selection can change while
        // the licence and confirmation prompts are open; the scan runs on that second read.
        var chosen = SelectedVolume;
        if (chosen is null)
        {
            return;
        }
        _cctvPageScan = fromCctvPage;
        if (!chosen.Target.CanScan)
        {
            Stage = "This volume set cannot be assembled, so it cannot be scanned.";
            ToastService.Show(chosen.Note, Tone.Warning);
            AuditLog.Info("recover", $"Scan of '{chosen.Display}' refused: {chosen.Note}");
            return;
        }
        // Ask before any scanning, once per feature the scan needs.
        foreach (var feature in FeaturesToScan(chosen.Target, resumeFrom))
        {
            if (!await DemoMode.EnsureAsync(feature))
            {
                return;
            }
        }
        if (resumeFrom is null && !await ConfirmEncryptedTargetAsync(chosen))
        {
            return;
        }
        // Re-read after the prompts: the user may have cleared or changed the selection while a
        // dialog was open, and a null selection ends the call without a scan.
        var volume = SelectedVolume;
        if (volume is null)
        {
            return;
        }
        // Every run takes a new number; progress reports stamped with an older one are thrown away.
        var session = ++_scanSession;
        // The Found panel accepts reports for this run from here on.
        _acceptProgress = true;
        // The mode this run will report, so that a report arriving later is still attributed to it by the
        // epoch check in ApplyProgress.
        _lastModeRequested = resumeFrom?.Mode ?? mode;
        ResetFound();
        ResetDashboard();
        _resultsSettled = false;
        _resultsFromExplore = _browseMode;

        // A resumed scan shows the figures it had gathered up to its last checkpoint — the map, the list of
        // finds and the bad-sector count — rather than starting them again from zero.
        if (resumeFrom is { Phase: ScanPhase.Deep } saved)
        {
            _totalBytes = saved.DeviceLength;
            if (_totalBytes > 0)
            {
                SetMapRanges(_totalBytes);
            }
            AddFound(saved.Files);
            BadSectorCount = saved.ReadErrors;
            foreach (var region in saved.BadRegions)
            {
                MarkCell(region, saved.DeviceLength, "DangerBrush");
            }
        }
        ResultSummary = "";
        CurrentStep = 2;
        ShowLiveResults = false;
        BeginScanFlow(volume, resumeFrom?.Mode ?? mode);
        if (resumeFrom is null)
        {
            // A fresh scan carries nothing over from the last one: no earlier result, checkpoint or filter.
            _lastScan = null;
            RaiseResumeNote();
            _lastCheckpoint = null;
            ClearFilters();
            // The saved scans of this drive are removed, so a fresh scan ends with only the files it finds.
            var cleared = 0;
            // Saved scans are never removed for a vault image, in browse mode, or while app-data
            // writes are held.
            if (!volume.IsFromVault && !_browseMode && !AppDataWriteHold.IsHeld)
            {
                var driveKey = volume.Key;
                // The removal runs off the UI thread; the count it returns only shapes the log
                // line.
                cleared = await Task.Run(() => _store.DeleteAllFor(driveKey));
            }
            Log($"A fresh scan: nothing is carried over from earlier scans of this drive"
                + (cleared > 0 ? $", and its {cleared:N0} earlier saved scan{(cleared == 1 ? " was" : "s were")} removed." : ".")
                + " Bad sectors already mapped are still skipped, so the drive is not strained again.");
            AuditLog.Info("recover", $"Fresh {mode} scan of {volume.Display}; no earlier results carried over, {cleared:N0} earlier saved scan(s) of it removed.");
        }
        IsScanning = true;
        if (_browseMode || _scanScope is not null)
        {
            ShowLiveResults = true;
        }
        IsPaused = false;
        // A scan that is resuming opens where it stopped rather than from the bottom of the drive.
        IsProgressIndeterminate = true;
        ProgressFraction = resumeFrom?.Fraction ?? 0;
        // An unfinished run's accumulated time, or none, so that the display carries on where it stopped.
        _elapsedAtReport = resumeFrom?.Elapsed ?? TimeSpan.Zero;
        _sinceReport.Restart();
        _clock.Start();
        _scanCancellation = new CancellationTokenSource();
        // A second token, held separately from the stop one, that drops only repairs still waiting.
        _stopRepairs = new CancellationTokenSource();
        var stopRepairs = _stopRepairs.Token;
        _pauseGate = new();
        // A resumed scan reuses its checkpoint's file. A fresh scan gets a new name from a new
        // Guid, so it cannot overwrite another run's progress file.
        var statePath = StateFileFor(resumeFrom, Guid.NewGuid());
        _stateFile = statePath;
        _resumePath = statePath;
        _chosenStateFile = null;
        _lastCheckpoint = null;
        RaiseStateFile();
        CommandManager.InvalidateRequerySuggested();
        if (!_browseMode && _scanScope is null)
        {
            ResultsScopeText = "";
        }
        Stage = resumeFrom is null ? "Opening the drive…" : "Resuming where the scan stopped…";
        var reportCount = 0;
        // The time the returned progress objects come to, summed.
        var reportAccumulated = TimeSpan.Zero;
        // When the current run last reported, on the stopwatch clock.
        var reportFrom = System.Diagnostics.Stopwatch.GetTimestamp();
        var progress = new Progress<ScanProgress>(report =>
        {
            // A report that arrives after the scan was stopped, from an earlier session, or for a mode that is not
            // the one being scanned, is dropped.
            if (!_acceptProgress
                || session != _scanSession
                || !ScanEpochIsCurrent(report.Epoch, report.Mode, _lastModeRequested))
            {
                return;
            }
            reportCount++;
            OnScanProgress(report);
            // Count only time this run spent running, not the time since it was started.
            var now = System.Diagnostics.Stopwatch.GetTimestamp();
            // A stopwatch timestamp that goes backwards adds nothing rather than a negative span.
            reportAccumulated += now >= reportFrom
                ? System.Diagnostics.Stopwatch.GetElapsedTime(reportFrom, now)
                : TimeSpan.Zero;
            reportFrom = now;
            // Checkpoints do not ride on the reports: the engine hands them to ScanOnce's
            // OnCheckpoint, which stamps them with the time counted across a resume and the
            // progress file, and records them here on the UI thread (RecordCheckpoint).
            // The counts and the note are pulled together once every half second.
            if (_sinceReport.ElapsedMilliseconds >= 500)
            {
                _sinceReport.Restart();
                RaiseCounts();
            }
        });

        var browsing = _browseMode;
        // Whether the files this scan lands on are worth listing at all — the listing is by far its costliest step.
        var listExisting = ListExistingFiles || browsing || _scanScope is not null;
        IReadOnlyCollection<FileCategory>? categories = browsing ? null : SelectedCategories();
        var scope = _scanScope;
        var commonOnly = AppSettings.Current.FileSystemCommonTypesOnly && !browsing;
        // Keyed by the drive that was chosen in the Target page.
        var key = volume.Key;
        var deviceModel = volume.Disk?.Model?.Trim() is { Length: > 0 } model ? model : null;
        var deviceIdentity = ScanCheckpoint.IdentityOf(volume.Disk?.Model, volume.Disk?.SerialNumber);
        // Checkpoints are kept only where writing beside the progress file does not touch the drive being scanned.
        var keepCheckpoints = !volume.IsFromVault && !browsing && MayWriteBeside(statePath, volume);
        if (!volume.IsFromVault && !browsing && !keepCheckpoints)
        {
            Log("Scan progress is not being saved: DRE Pro's own folder is on the drive being scanned. Choose a progress file on another drive before scanning to make the scan resumable.");
        }
        // Saved the same way whether or not the scan is resumable, for the same reason.
        var saveBadMap = MayWriteBeside(BadSectorMap.PathFor(BadSectorMap.DefaultFolder, key), volume);
        var skipBad = SkipBadSectors && !volume.IsFromVault;
        var mapReverse = MapBadSectorsInReverse;
        _driveWasUnstable = false;
        var stability = StabilityMonitorFor(volume, session);
        var inPlace = mode == ScanMode.Deep && !browsing;
        var repairMedia = RepairMedia && inPlace;

        // Browse mode is capped at 30 seconds and a Manifest scan at 60 seconds; every other scan
        // runs with no limit.
        TimeSpan? gradeFor = browsing ? TimeSpan.FromSeconds(30)
            : mode == ScanMode.Manifest ? TimeSpan.FromSeconds(60) : null;
        var signaturesOnly = IsCustomScan && mode == ScanMode.Deep && !browsing && scope is null;
        ChooseTabForScan(signaturesOnly);
        BadSectorMap? badMap = null;
        var wall = System.Diagnostics.Stopwatch.StartNew();

        try
        {
            var result = await Task.Run(() => ScanOnce(
                volume, mode, progress, categories, commonOnly, listExisting,
                deviceModel, deviceIdentity, key, keepCheckpoints, skipBad, saveBadMap, mapReverse,
                inPlace, repairMedia, stability, scope, coolDownLimit: gradeFor,
                pauseGate: _pauseGate, session: session, stopRepairs: stopRepairs,
                onBadMap: map => badMap = map));

            // Reports still queued on the dispatcher after the scan returns are dropped from here
            // on, so they cannot overwrite the final figures.
            _acceptProgress = false;
            // Giving this thread back to the dispatcher first lets the HUD paint before the end-of-run work.
            IsArranging = true;
            Stage = Loc.T("Arranging the files found…");
            // The yield must come after IsArranging and Stage are set, so that the first paint
            // already shows them.
            await System.Windows.Threading.Dispatcher.Yield(System.Windows.Threading.DispatcherPriority.Background);
            if (badMap is not null && !badMap.IsEmpty)
            {
                // Skipped from now on.
                var mapped = badMap.BadSectorCount;
                SetKnownBadSectors(mapped);
                Log(Loc.F("{0:N0} bad sectors mapped on this drive. They are skipped from now on and never read again.", mapped));
            }
            // The brief hold applies only to a fresh scan that finished on a readable drive;
            // stopped, resumed and unreadable runs skip it.
            if (resumeFrom is null && !result.Cancelled && result.FileSystem != "unreadable")
            {
                await HoldBrieflyAsync(wall, mode);
            }
            _lastScan = result;
            RaiseResumeNote();
            _lastFileSystem = result.FileSystem;
            _lastMode = mode;
            SetVolumes(result.Volumes);

            await ArrangeStepAsync("Listing the files found…");
            // When the live list does not match the result, it is rebuilt from the result, keeping each row's choice.
            if (Files.Count + _unlisted.Count + _foldedIn != result.Files.Count
                || result.Files.Any(file => file.Name.StartsWith("[", StringComparison.Ordinal) && file.Extension.StartsWith("disk.", StringComparison.OrdinalIgnoreCase)))
            {
                // Selections are kept by model Id before the reset, because ResetFound discards
                // the rows that held them.
                var deselected = Files.Concat(_unlisted).Where(file => !file.IsSelected).Select(file => file.Model.Id).ToHashSet();
                var selected = Files.Concat(_unlisted).Where(file => file.IsSelected).Select(file => file.Model.Id).ToHashSet();
                ResetFound();
                AddFound(result.Files);
                foreach (var row in _unlisted)
                {
                    // Only rows whose Id was seen before the rebuild get a selection set; new rows
                    // keep their default.
                    if (deselected.Contains(row.Model.Id))
                    {
                        row.SetSelectedQuietly(false);
                    }
                    else if (selected.Contains(row.Model.Id))
                    {
                        row.SetSelectedQuietly(true);
                    }
                }
            }
            await FlushUnlistedAsync();
            SetScanOutcome(result);
            if (result.FileSystem == "unreadable")
            {
                // An unreadable result with no elevation is put down to missing administrator
                // rights; with elevation, to the drive itself.
                ResultSummary = IsElevated
                    ? "The drive could not be opened for reading. It may have been unplugged, or it is failing to respond."
                    : "The drive could not be opened. Scanning needs administrator rights — use Restart As Administrator above.";
                Stage = "The scan could not start.";
            }
            else
            {
                if (result.DriveDisconnected)
                {
                    ResultSummary = Loc.F("The drive was disconnected at {0:0}% and did not come back. {1} Its place is saved in {2} — reconnect the drive and press Resume Scan.",
                        ProgressFraction * 100, Loc.T(result.Summary), statePath);
                }
                else if (result.Cancelled)
                {
                    ResultSummary = Loc.F("Scan stopped at {0:0}%. {1} Its place is saved in {2} — press Resume Scan, or open that file later, to carry on from there.",
                        ProgressFraction * 100, Loc.T(result.Summary), statePath);
                }
                else
                {
                    ResultSummary = Loc.F("{0} File system: {1}. Took {2}.", Loc.T(result.Summary), result.FileSystem, FormatDuration(result.Duration))
                        + (result.ReadErrors > 0 ? " " + Loc.F("{0:N0} unreadable regions were skipped.", result.ReadErrors) : "")
                        + (result.StoppedAtTimeLimit ? " " + Loc.T("This is what could be read in the time limit. Run a Deep Scan to find everything.") : "")
                        + (result.Volumes.Any(v => v.Detail == "This volume uses file-based encryption (fscrypt), as Android phones and some Linux systems do. Files in its encrypted folders keep their names and content encrypted, and the keys stay with the device that wrote them (on a phone, in its secure hardware), so they cannot be decrypted on a PC. Files outside those folders are read as usual.")
                            ? " " + Loc.T("This volume uses file-based encryption (fscrypt), as Android phones and some Linux systems do. Files in its encrypted folders keep their names and content encrypted, and the keys stay with the device that wrote them (on a phone, in its secure hardware), so they cannot be decrypted on a PC. Files outside those folders are read as usual.")
                            : "");
                }
                Stage = result.Files.Count > 0 ? "Review what was found, then choose where to save it." : "Nothing was identified by this scan.";
            }
            if (keepCheckpoints)
            {
                // Pruning old state files runs in the background and is not awaited, so it cannot
                // hold up the results.
                _ = Task.Run(PruneManagedStateFiles);
            }
        }
        catch (ResumeRefusedException refusal) when (resumeFrom is not null)
        {
            // The checkpoint cannot be resumed here. Keeping the refusal's own reason means each case says what
            // it is actually about.
            _acceptProgress = false;
            _resumeRefusal = refusal;
            Stage = "That saved scan cannot be resumed here.";
            ResultSummary = RefusalText(refusal);
            ScanOutcome = ScanOutcome.Failed;
            ScanErrorText = "";
            // OutcomeTitle and OutcomeMessage are raised here to pick up the refusal just stored.
            Raise(nameof(OutcomeTitle));
            Raise(nameof(OutcomeMessage));
        }
        catch (InvalidOperationException ex) when (resumeFrom is not null)
        {
            // Anything else wrong with resuming is told apart from an ordinary scan failure; the checkpoint itself
            // is left as it was.
            _acceptProgress = false;
            Stage = "That saved scan cannot be resumed here.";
            ResultSummary = UiError.Text(ex);
            ScanOutcome = ScanOutcome.Failed;
            ScanErrorText = UiError.Text(ex);
        }
        catch (OperationCanceledException)
        {
            _acceptProgress = false;
            Stage = "Scan stopped.";
            ScanOutcome = ScanOutcome.Cancelled;
        }
        catch (Exception ex)
        {
            _acceptProgress = false;
            AuditLog.Error("scan", $"Scan failed: {ex.Message}");
            Stage = "The scan could not finish.";
            ResultSummary = UiError.Text(ex);
            ScanOutcome = ScanOutcome.Failed;
            ScanErrorText = UiError.Text(ex);
        }
        finally
        {
            _clock.Stop();
            _listFlush.Stop();
            // The finally block always runs and must leave the page idle, whatever way the scan
            // ended, with its tokens and pause gate disposed and the final list flushed.
            FlushUnlisted();
            // Everything scanned; mark it all.
            MarkMapAhead(long.MaxValue);
            IsScanning = false;
            IsPaused = false;
            IsProgressIndeterminate = false;
            // A scan counts as complete only if its result was stored and it was not cancelled.
            // After an exception _lastScan is null, so the bar and map are not filled in.
            var completed = _lastScan is { Cancelled: false };
            if (completed)
            {
                ProgressFraction = 1;
                if (_lastModeRequested == ScanMode.Deep && !browsing)
                {
                    CompleteMap();
                }
                // Otherwise only the cell still shown in progress is repainted as done.
                else if (_mapCurrent >= 0 && _mapCurrent < SectorMapCells
                    && SectorCells[_mapCurrent].BrushKey == "PrimaryBrush")
                {
                    SectorCells[_mapCurrent].BrushKey = "PrimaryMutedBrush";
                }
            }
            RemainingText = "—";
            SpeedText = "—";
            // These are disposed only after the scan task has returned, so ScanOnce never sees a
            // disposed gate or token.
            _pauseGate?.Dispose();
            _pauseGate = null;
            _scanCancellation?.Dispose();
            _scanCancellation = null;
            _stopRepairs?.Dispose();
            _stopRepairs = null;

            await ArrangeStepAsync("Building the folder tree…");
            await BuildTreesAsync();
            ChooseResultsTab();
            if (scope is not null || browsing)
            {
                ShowFolderTree = true;
            }
            RaiseCounts();
            RaiseLayout();
            if (HasResults)
            {
                CurrentStep = 3;
            }
            IsArranging = false;
            EndScanFlow();
            // Browse and scoped scans are not recorded in the scan history.
            if (!browsing && scope is null)
            {
                RecordScan(volume, mode, signaturesOnly, resumeFrom);
            }
            RaiseStateFile();
            RaiseLayout();
            CommandManager.InvalidateRequerySuggested();
        }
    }
}
