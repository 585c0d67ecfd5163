using System.Diagnostics;
using System.IO;
using System.Windows.Input;
using DataRecoveryPro.App.Controls;
using DataRecoveryPro.App.Localization;
using DataRecoveryPro.App.Services;
using DataRecoveryPro.Core.Devices;
using DataRecoveryPro.Core.Diagnostics;
using DataRecoveryPro.Core.Licensing;
using DataRecoveryPro.Core.Recovery;
using DataRecoveryPro.Core.Reporting;
using DataRecoveryPro.Core.Safety;
using DataRecoveryPro.Core.Scanning;
using MahApps.Metro.IconPacks;

namespace DataRecoveryPro.App;

/// <summary>
/// Drives the main recovery wizard: compute a recovery assessment, drive a quick or
/// deep scan, show the found files and let the operator recover them.
/// </summary>
public sealed partial class RecoverViewModel : ObservableObject
{
    /// <summary>
    /// Leaving the Recover page: confirm first if there is a scan worth keeping —
    /// a scan that is still running or results that were never recovered. Save
    /// carries the results out of memory: the same save-and-discard as closing the
    /// window, so the scan can be picked up later from the drive's menu (or the
    /// same volume re-scanned, which resumes from the save); Stay refuses and leaves
    /// the page; Discard leaves with nothing. Nothing there that is worth keeping
    /// (choices, settings, a page that was never used) leaves quietly.
    /// </summary>
    /// <returns>True when leaving is allowed (or nothing needed asking).</returns>
    public async Task<bool> ConfirmLeaveScanAsync(bool running)
    {
        // The dialog is skipped only when no scan is running and the results are settled. A
        // running scan always asks.
        if (!running && _resultsSettled) return true;
        var choice = await DialogService.ChooseAsync(new ConfirmRequest
        {
            Title = running ? "Leave The Running Scan?" : "Keep This Scan?",
            Message = running
                ? Loc.F("The scan of {0} is still running, with {1} found so far.", ScanningDriveText, FileCountText(AllTile.Count))
                : Loc.F("Going back leaves the results of {0} — {1}.", ScanningDriveText, FileCountText(AllTile.Count)),
            Consequence = "Save keeps the scan's progress and results, so you can resume or reopen it later with Resume Scan, or from the drive's right-click menu (Resume Saved Scan). Discard deletes them. The drive itself is never written to.",
            PrimaryText = running ? "Save Progress And Go Back" : "Save And Go Back",
            SecondaryText = "Discard And Go Back",
            CancelText = running ? "Keep Scanning" : "Stay Here",
            Glyph = PackIconMaterialKind.Magnify,
        }).ConfigureAwait(true);
        // Stay or Keep Scanning returns before anything is stopped, so the scan carries on
        // untouched.
        if (choice == DialogChoice.Cancel) return false;
        if (IsScanning)
        {
            // Resume before Cancel: a paused scan would otherwise sit on the pause gate and never
            // see the cancellation, so the wait loop below would not end.
            _pauseGate?.Resume();
            _scanCancellation?.Cancel();
            // Cancellation completes the scan asynchronously, so wait for it
            // before the page leaves.
            while (IsScanning) await Task.Delay(50).ConfigureAwait(true);
        }
        // Only Discard drops the scan. Primary and every other non-cancel choice take the save
        // path.
        if (choice == DialogChoice.Secondary)
        {
            DiscardScanQuietly();
        }
        else
        {
            _resultsSettled = true; // The results are carried in the save: no double prompt on close.
            // The toast appears only when the state file exists on disk. Leaving still succeeds
            // without it.
            var saved = _stateFile;
            if (saved != null && File.Exists(saved))
                ToastService.Show(Loc.F("Scan saved. Right-click the drive and choose Resume Saved Scan to carry on — {0}", saved), Tone.Success);
        }
        return true;
    }

    /// <summary>
    /// Drops the current scan and its results and goes back to choosing a drive,
    /// stopping a running scan first.
    /// </summary>
    public async Task BackToDriveSelectionAsync()
    {
        if (IsScanning)
        {
            // Same order as on leaving: release the pause gate first so the cancelled scan can
            // reach its end and IsScanning turns false.
            _pauseGate?.Resume();
            _scanCancellation?.Cancel();
            while (IsScanning) await Task.Delay(50);
        }
        // Runs only once the scan has stopped, so no late results land after the discard.
        DiscardScanQuietly();
        _resultsFromExplore = false;
        ResultsScopeText = "";
        Flow = RecoverFlow.SelectDrive;
    }

    public async Task RecoverAsync()
    {
        var volume = SelectedVolume;
        if (volume == null) return;
        if (!DemoMode.Allows(ProductFeature.RecoverFiles))
        {
            await DemoMode.ShowLockedAsync(ProductFeature.RecoverFiles).ConfigureAwait(true);
            return;
        }
        // A snapshot of the selection. Checkbox changes during the run do not affect it, and the
        // licence check below removes items from this list only.
        var chosen = Files.Where(f => f.IsSelected).Select(f => f.Model).ToList();
        // An empty selection returns without any dialog.
        if (chosen.Count == 0) return;

        // Start with what the destination already holds. Off the UI thread: on a
        // network or external volume the folder reads take a while.
        var folders = RecoveryLayout();
        var target = Destination;
        // target is captured so the audit and the dialog text refer to the same folder even if
        // Destination changes during the await.
        var copiedBefore = await Task.Run(() => CopiedBefore.Find(target, chosen,
            f => folders.TryGetValue(f, out var where) ? where : [])).ConfigureAwait(true);

        // If this destination has been written to before, say so and ask what
        // to do with the files already there.
        var existing = ExistingFiles.KeepBoth;
        // An unfinished copy written on a previous time (a different size) is
        // counted alongside the finished ones, so the question the operator
        // answers and the number on it are about the same files.
        var unfinished = copiedBefore.UnfinishedCount;
        var copiedBytes = copiedBefore.Bytes;
        // Finished and unfinished copies are counted together: 5 matching plus 2 of another size
        // shows "7 Files".
        var alreadyCopiedCount = copiedBefore.Count + unfinished;
        if (alreadyCopiedCount > 0)
        {
            var choice = await DialogService.ChooseAsync(new ConfirmRequest
            {
                Title = alreadyCopiedCount == 1
                    ? Loc.T("1 File Is Already In The Destination")
                    : Loc.F("{0:N0} Files Are Already In The Destination", alreadyCopiedCount),
                Message = Loc.F("{0:N0} of the selected files are already copied to {1} (same name and size, {2}).", copiedBefore.Count, target, DestinationGuard.FormatBytes(copiedBytes)) +
                    (unfinished > 0 ? " " + Loc.F("{0:N0} more have the same name but a different size (an unfinished copy).", unfinished) : "") + " " + Loc.T("What should DRE Pro do with them?"),
                Consequence = Loc.T("Skip copies only what is missing: files already copied are left as they are, and unfinished copies are copied again. A second copy saves the recovered file beside each one as “name (2)”. Overwrite replaces them with the recovered files and cannot be undone."),
                PrimaryText = "Skip Files Already Copied",
                SecondaryText = "Create A Second Copy",
                TertiaryText = "Overwrite All Files",
                CancelText = "Cancel",
                Glyph = PackIconMaterialKind.ContentCopy,
            }).ConfigureAwait(true);
            if (choice == DialogChoice.Cancel) return;
            // Secondary maps to Duplicate. Duplicate is also what stays in force when the
            // destination holds none of these files.
            existing = choice switch
            {
                DialogChoice.Primary => ExistingFiles.Skip,
                DialogChoice.Tertiary => ExistingFiles.Overwrite,
                _ => ExistingFiles.KeepBoth
            };
            AuditLog.Info("recover", $"{copiedBefore.Count:N0} files already copied and {unfinished:N0} of the same name but another size in the destination: {existing} chosen.");
        }

        // Is there room for all of this? Checked BEFORE anything is written:
        // the recovery already stops safely if the drive fills part-way, but
        // knowing up front lets the operator choose to proceed (they will get
        // what fits) or cancel, rather than have the copy stop unexpectedly.
        // Skipping files already copied frees that space, so those are not
        // counted. The check is a best effort — if the free space cannot be
        // measured the recovery simply carries on.
        long neededBytes = 0;
        // Negative sizes count as zero. Only Skip excludes files, and it excludes only files
        // already copied, so unfinished copies are still counted. With 10, 20 and 30 MB files
        // where the 20 MB one is already copied and Skip is chosen, 40 MB is needed.
        foreach (var f in chosen)
            if (!(existing == ExistingFiles.Skip && copiedBefore.IsCopied(f)))
                neededBytes += Math.Max(0, f.SizeInBytes);
        long? freeBytes = null;
        try
        {
            // GetFullPath makes a relative destination absolute before its root is taken. The
            // folder itself is asked, so a volume mounted in a folder reports its own space.
            var root = Path.GetPathRoot(Path.GetFullPath(target));
            if (!string.IsNullOrEmpty(root))
                freeBytes = DestinationGuard.TryGetFreeSpace(Path.GetFullPath(target));
        }
        catch (Exception shortOfSpaceFailure) when (shortOfSpaceFailure is ArgumentException or IOException or NotSupportedException or UnauthorizedAccessException) { }
        // Free space that could not be measured, or a drive that was not ready, counts as enough,
        // and no question is asked.
        if (freeBytes is long freeSpace && neededBytes > freeSpace)
        {
            var startCopy = await DialogService.ConfirmAsync(new ConfirmRequest
            {
                Title = Loc.T("Not Enough Free Space For Everything"),
                Message = Loc.F("{0} is left to copy and {1} is free on the destination drive.", DestinationGuard.FormatBytes(neededBytes), DestinationGuard.FormatBytes(freeSpace)),
                Consequence = Loc.T("DRE Pro will copy until the drive is full and then stop safely. Everything copied is kept, and nothing half-written is left behind. To copy the rest later, connect a drive with space (or free some up), recover the same files again and choose Skip Files Already Copied."),
                PrimaryText = "Start Copy",
                CancelText = "Cancel",
                Glyph = PackIconMaterialKind.HarddiskRemove,
            }).ConfigureAwait(true);
            if (!startCopy) return;
            AuditLog.Info("recover", $"Destination short of space ({DestinationGuard.FormatBytes(neededBytes)} to copy, {DestinationGuard.FormatBytes(freeSpace)} free): started at the operator's choice.");
        }

        // Recording videos in the selection need their own licence: without it
        // they are withheld before any read starts, never half-copied.
        if (!DemoMode.Allows(ProductFeature.CctvRecovery) && chosen.Any(f => Editions.IsCctvRecording(f.Extension)))
        {
            var withheld = chosen.RemoveAll(f => Editions.IsCctvRecording(f.Extension));
            AuditLog.Info("licence", $"{withheld:N0} CCTV recordings not recovered: the licence does not include them.");
            await DemoMode.ShowLockedAsync(ProductFeature.CctvRecovery).ConfigureAwait(true);
            // If only recordings were chosen, nothing is started.
            if (chosen.Count == 0) return;
        }

        // Recovery state is set only after every question has been answered, so cancelling any
        // earlier dialog leaves the page as it was.
        IsRecovering = true;
        RecoverySummary = "";
        IsProgressIndeterminate = false;
        ProgressFraction = 0;
        _recoverCancellation = new CancellationTokenSource();

        BeginRecoveryFlow(chosen, f => folders.TryGetValue(f, out var where) ? where : []);
        var pause = _recoverPause;
        // Progress is created on the UI thread, so these callbacks run there and can set bound
        // properties.
        var progress = new Progress<RecoveryProgress>(p =>
        {
            OnRecoveryProgress(p);
            // A rejected step shows only its message, without the file counts.
            RecoverySummary = p.Rejected ? p.Message : $"{p.FilesDone:N0} / {p.FilesTotal:N0} — {p.Message}";
            // Beside the file that just came back RIGHT, so a volume the writer
            // had to abandon for a moment shows as a pause in the line rather
            // than standing still in it — a line that never moves is how an
            // operator decides a frozen window has stopped helping.
            ShowWrite(p.BytesWritten, p.FilesTotal, pause.IsPaused ? null : p.BytesPerSecond);
            // With no byte total the bar follows the file count: 3 of 12 done gives 0.25.
            if (p.FilesTotal > 0 && p.BytesTotal == 0) ProgressFraction = p.FilesDone / (double)p.FilesTotal;
        });

        var destination = Destination;
        var token = _recoverCancellation.Token;
        var source = SourceOf(volume);
        // The writer opens the chosen drive or image itself, read-only, for as long as it runs.
        source = source with { Target = volume.Target };
        var sw = Stopwatch.StartNew();
        try
        {
            // Recovery runs off the UI thread; only the progress callbacks
            // marshal back.
            var writer = new FileRecoveryWriter();
            var results = await Task.Run(() =>
            {
                // The writer calls this on its own thread and blocks there through GetResult until
                // the operator answers. The dialog runs inside Task.Run with
                // ConfigureAwait(false), so its continuation does not queue behind that blocked
                // thread.
                return writer.RecoverFiles(source, chosen, destination, progress, token, layout: folders, existing: existing, name: n => Task.Run(async () =>
                {
                    var reason = await DialogService.ChooseAsync(new ConfirmRequest
                    {
                        Title = "This Name Is Taken", Message = Loc.F("“{0}” is already in the destination with a different kind of content from the file being recovered.", n),
                        Consequence = Loc.T("The new file cannot both be saved and be the resume marker for the old one, so the name has to change (.2, .3 — the existing file is never touched) or the new bytes go to a file of their own that carries the origin in its name."),
                        PrimaryText = Loc.T("Save With A New Name"), SecondaryText = Loc.T("Save To A Neutral Folder (ToRecheck)"), CancelText = Loc.T("Cancel This File"), Glyph = PackIconMaterialKind.FileReplaceOutline,
                    }).ConfigureAwait(false);
                    return reason switch
                    {
                        DialogChoice.Primary => RecoveryNameClash.PickANewName,
                        DialogChoice.Secondary => RecoveryNameClash.Quarantine,
                        _ => RecoveryNameClash.Cancel,
                    };
                }).GetAwaiter().GetResult(), pauseGate: pause, whileWritePauses: () => Task.Run(async () =>
                {
                    // The writer stays blocked on .Result until the operator answers. Continue and
                    // Open The Remote both return true (keep waiting); Cancel returns false.
                    var c = await DialogService.ChooseAsync(new ConfirmRequest { Title = Loc.T("The Drive Cannot Be Reached Right Now"), Message = Loc.F("The destination has not answered a write for at least {0}.", OperationalPatience.DebounceFor(true).Describe()), Consequence = Loc.T("Open the Remote to watch the fill and what each file is doing, or Cancel to stop after the files already copied. If the drive was badly damaged, its software can cease to refer to the drive — there is nothing DRE Pro can fake-around: be certain of the physical status of the Hard Drive Connection first."), PrimaryText = "Continue Waiting", SecondaryText = "Open The Remote", CancelText = "Cancel", Glyph = PackIconMaterialKind.HarddiskAlert }).ConfigureAwait(false);
                    if (c == DialogChoice.Secondary) { RemoteControl.Open(); return true; }
                    return c == DialogChoice.Primary;
                }).Result);
            });
            var succeeded = results.Count(r => r.Outcome == RecoveryOutcome.Recovered);
            var partial = results.Count(r => r.Outcome == RecoveryOutcome.Partial);
            var failed = results.Count(r => r.Outcome == RecoveryOutcome.Failed);
            // Files already in the destination (same name and size) were left
            // as they were, not copied again, so they get their own line rather
            // than being counted as skipped.
            var alreadyThere = results.Count(r => r.Note == "This file was already in the destination folder (same name and size), so it was left as it was and not copied again.");
            // Files the writer never reached because the recovery was stopped.
            var stop = results.Count(r => r.Outcome == RecoveryOutcome.Cancelled);
            // An exact ordinal match on the writer's note, for the same reason as the
            // already-there count.
            var diskFull = results.Any(r => string.Equals(r.Note, "The destination drive is full. Free up space on it or choose another drive, then recover this file again.", StringComparison.Ordinal));
            RecordRecovery(volume, results, destination, sw.Elapsed);
            RecoverySummary =
                Loc.F("{0:N0} of {1:N0} files were recovered completely to {2}.", succeeded, chosen.Count, destination) +
                (partial > 0 ? " " + Loc.F("{0:N0} came back partial — open them to check.", partial) : "") +
                (failed > 0 ? " " + Loc.F("{0:N0} could not be written.", failed) : "") +
                (alreadyThere > 0 ? " " + Loc.F("{0:N0} were not written because a file of the same name was already there.", alreadyThere) : "") +
                (diskFull ? " " + Loc.T("The destination drive is full, so the recovery stopped. Free up space or choose another drive, then recover the rest.") :
                 stop > 0 ? " " + Loc.F("{0:N0} were skipped because the recovery was stopped.", stop) : "");
            // A full disk wins over a plain stop, because the files left over after a full disk
            // are also reported as Skipped.
            Stage = diskFull ? "Recovery stopped: the destination is full." :
                    stop > 0 ? "Recovery stopped." : "Recovery finished.";
            _lastReport = RecoveryReport.Create(
                volume.Display,
                null,
                _lastFileSystem,
                _lastMode,
                _lastScan ?? new ScanResult {
                    Files = Files.Select(f => f.Model).ToList(), Duration = TimeSpan.Zero, FileSystem = _lastFileSystem },
                results, destination, DestinationMessage);
            Raise(nameof(HasReport));
            ReportSummary = Loc.F("Case {0} is ready to export.", _lastReport.CaseId);
            CurrentStep = 4;
            CompleteRecoveryFlow(results, destination);
            CommandManager.InvalidateRequerySuggested();
        }
        catch (RecoveryRefusedException refused)
        {
            // A refusal is not written through RecordRecovery, and the flow is failed as
            // transient.
            RecoverySummary = UiError.Text(refused);
            Stage = "Recovery refused.";
            FailRecoveryFlow(Loc.S(refused.Headline) + " " + Loc.S(refused.Detail), refused: true);
        }
        catch (Exception ex)
        {
            AuditLog.Error("recover", $"Recovery failed: {ex.Message}");
            // Null results record a run that ended without any results.
            RecordRecovery(volume, null, destination, sw.Elapsed);
            RecoverySummary = UiError.Text(ex);
            Stage = "Recovery could not finish.";
            FailRecoveryFlow(UiError.Text(ex), refused: false);
        }
        finally
        {
            EndRecoveryFlow();
            IsRecovering = false;
            // Runs after success, refusal or failure alike, so the page never stays in the
            // recovering state.
            ProgressFraction = 1;
            _recoverCancellation?.Dispose();
            // Cleared so nothing later cancels a disposed source.
            _recoverCancellation = null;
        }
    }
}
