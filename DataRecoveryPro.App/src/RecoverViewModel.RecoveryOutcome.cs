using System.IO;
using System.Text.Json;
using DataRecoveryPro.App.Services;
using System.Collections.ObjectModel;
using System.Diagnostics;
using DataRecoveryPro.App.Controls;
using DataRecoveryPro.App.Localization;
using DataRecoveryPro.Core.Licensing;
using DataRecoveryPro.Core.Recovery;
using DataRecoveryPro.Core.Safety;
using DataRecoveryPro.Core.Scanning;
using MahApps.Metro.IconPacks;
using System.Windows.Threading;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using PackIconKind = MahApps.Metro.IconPacks.PackIconMaterialKind;

namespace DataRecoveryPro.App;

/// <summary>
/// Drives the Recover page: locations and opened disk images on the left,
/// scan/recovery progress and a live file-type breakdown on the right.
/// </summary>
public sealed partial class RecoverViewModel : ObservableObject
{
    // ---------------- Recover flow ----------------

    private void OnRecoveryProgress(DataRecoveryPro.Core.Recovery.RecoveryProgress p)
    {
        if (p.Starting is RecoverableFile starting)
            RecoveryTree?.Start(starting);
        if (p.Finished is DataRecoveryPro.Core.Recovery.RecoveredFileResult finished)
            RecoveryTree?.Finish(finished);

        RecoveredSoFar = p.Completed;
        RecoveryTotal = p.Total;
        CurrentRecoveryFile = p.CurrentFile;
        RecoveredBytesText = $"{DestinationGuard.FormatBytes(p.BytesWritten)} Of {DestinationGuard.FormatBytes(_recoveryBytesTotal)}";
        Raise(nameof(RecoveryCountText));
        TimeSpan elapsed = _recoveryClock.Elapsed;
        RecoveryElapsedText = FormatDuration(elapsed);
        // Remaining follows bytes, not files — file sizes are nothing alike,
        // so counting files led the estimate.
        if (IsRecoveryPaused)
            RecoveryRemainingText = Loc.T("Paused");
        else if (p.BytesWritten > 0 && elapsed.TotalSeconds >= 2 && _recoveryBytesTotal > 0)
        {
            // The rate is measured against the stopwatch, which stops while paused, so paused time
            // does not drag the average down.
            double bytesPerSecond = p.BytesWritten / elapsed.TotalSeconds;
            // Clamped at zero so the estimate never goes negative if more bytes are written than
            // the planned total.
            long left = Math.Max(0L, _recoveryBytesTotal - p.BytesWritten);
            // Worked example: 300 MB written in 10 s is 30 MB/s; with 900 MB total, 600 MB are
            // left, which shows as 20 s. The two-second floor keeps the first bursty writes from
            // driving the estimate wildly.
            RecoveryRemainingText = FormatDuration(TimeSpan.FromSeconds(left / bytesPerSecond));
        }
    }

    // Pausing stops between files, never mid-write, and costs nothing: the
    // destination guard is per file, so a long pause is no different from the
    // gaps recovery already has between files.
    private void ToggleRecoveryPause()
    {
        // There is nothing to pause outside a running recovery, because EndRecoveryFlow disposes
        // the gate and sets it back to null.
        if (_recoverPause == null) return;
        if (_recoverPause.IsPaused)
        {
            _recoverPause.Resume();
            // The stopwatch only runs while recovery is actually moving, so elapsed time and the
            // remaining estimate leave out paused time.
            _recoveryClock.Start();
            IsRecoveryPaused = false;
            Log("Recovery resumed.");
        }
        else
        {
            _recoverPause.Pause();
            // Stopping the clock together with the pause keeps the rate in OnRecoveryProgress from
            // falling during the pause.
            _recoveryClock.Stop();
            IsRecoveryPaused = true;
            RecoveryRemainingText = Loc.T("Paused");
            Log("Recovery paused after the current file.");
        }
    }

    private async Task ConfirmCancelRecoveryAsync()
    {
        if (!IsRecovering) return;
        bool ok = await DialogService.ConfirmAsync(new ConfirmRequest
        {
            Title = "Cancel Recovery?",
            Message = "Recovery will stop after the file it is writing now.",
            Consequence = Loc.F("The {0:N0} files already recovered stay in the destination folder. The rest are not recovered, but you can recover them later from the same results.",
                RecoveredSoFar),
            PrimaryText = "Cancel Recovery",
            CancelText = "Continue Recovery",
            IsDanger = true,
            Glyph = PackIconKind.CloseCircleOutline,
        });
        if (!ok) return;
        // Cancel is signalled first, then the pause is released. A paused run would otherwise sit
        // waiting at the pause gate and never see the cancellation.
        _recoverCancellation?.Cancel();
        // Resume is safe to call here even when the run was not paused.
        _recoverPause?.Resume();
    }

    /// <summary>What the completion screen is claiming; decides every word and colour on it.</summary>
    public RecoveryResultKind RecoveryResult
    {
        get => _recoveryResult;
        private set
        {
            // The dependent texts are raised only when the value actually changes; assigning the
            // same kind again notifies nothing.
            if (!Set(ref _recoveryResult, value)) return;
            foreach (string p in new[] { nameof(CompleteTitle), nameof(CompleteMessage),
                nameof(CompleteGlyph), nameof(CompleteTone), nameof(CompleteSucceeded) })
                Raise(p);
        }
    }

    public string CompleteTitle => Loc.T(RecoveryResult switch
    {
        RecoveryResultKind.Success => "Recovery Completed Successfully",
        RecoveryResultKind.Partial => "Recovery Completed With Some Files Unavailable",
        RecoveryResultKind.Cancelled => "Recovery Cancelled",
        RecoveryResultKind.Refused => "Destination Not Allowed",
        _ => "Recovery Failed",
    });

    public string CompleteMessage
    {
        get => _completeMessage;
        private set => Set(ref _completeMessage, value);
    }

    public PackIconKind CompleteGlyph => RecoveryResult switch
    {
        RecoveryResultKind.Success => PackIconKind.CheckCircleOutline,
        RecoveryResultKind.Partial => PackIconKind.AlertOutline,
        RecoveryResultKind.Cancelled => PackIconKind.StopCircleOutline,
        _ => PackIconKind.CloseCircleOutline,
    };

    public Tone CompleteTone => RecoveryResult switch
    {
        RecoveryResultKind.Success => Tone.Success,
        RecoveryResultKind.Partial or RecoveryResultKind.Cancelled => Tone.Warning,
        _ => Tone.Danger,
    };

    /// <summary>The green tick over the results page — a file came back readable.</summary>
    public bool CompleteSucceeded => RecoveryResult is
        RecoveryResultKind.Success or RecoveryResultKind.Partial or RecoveryResultKind.Cancelled;

    /// <summary>"1,980 Of 2,140", with partially recovered files counted apart.</summary>
    public string CompleteFilesText
    {
        get => _completeFilesText;
        private set => Set(ref _completeFilesText, value);
    }

    public string CompleteDataText
    {
        get => _completeDataText;
        private set => Set(ref _completeDataText, value);
    }

    public string CompleteDurationText
    {
        get => _completeDurationText;
        private set => Set(ref _completeDurationText, value);
    }

    /// <summary>The folder the last recovery wrote its files to.</summary>
    public string LastRecoveryFolder
    {
        get => _lastRecoveryFolder;
        private set => Set(ref _lastRecoveryFolder, value);
    }

    /// <summary>
    /// The recovery report written for the last recovery; blank when there is
    /// none yet, which turns the report button into "Create".
    /// </summary>
    public string ReportPath
    {
        get => _reportPath;
        private set { if (Set(ref _reportPath, value)) Raise(nameof(ReportButtonText)); }
    }

    // Whether the completed recovery also writes a report.
    public bool CreateRecoveryReport
    {
        get => _createRecoveryReport;
        set => Set(ref _createRecoveryReport, value);
    }

    /// <summary>
    /// This checks the disk on every read, so a report deleted outside the app turns the button
    /// back into "Create".
    /// </summary>
    public string ReportButtonText => File.Exists(ReportPath)
        ? Loc.T("View Recovery Report")
        : Loc.T("Create Recovery Report");

    /// <summary>
    /// The workspace becomes the completion screen: it sums up what came back,
    /// writes the recovery report when one was asked for, and notifies.
    /// </summary>
    private void CompleteRecoveryFlow(
        IReadOnlyList<DataRecoveryPro.Core.Recovery.RecoveredFileResult> results, string destination)
    {
        // Every result is finished again here, so any file whose Finished progress never arrived
        // still ends up settled in the tree.
        RecoveryTree? tree = RecoveryTree;
        if (tree != null)
            foreach (DataRecoveryPro.Core.Recovery.RecoveredFileResult r in results)
                tree.Finish(r);

        int recovered = results.Count(r => r.Outcome == DataRecoveryPro.Core.Recovery.RecoveryOutcome.Recovered);
        int partial = results.Count(r => r.Outcome == DataRecoveryPro.Core.Recovery.RecoveryOutcome.Partial);
        int failed = results.Count(r => r.Outcome == DataRecoveryPro.Core.Recovery.RecoveryOutcome.Failed);
        int cancelled = results.Count(r => r.Outcome == DataRecoveryPro.Core.Recovery.RecoveryOutcome.Cancelled);
        // This sums BytesWritten over every outcome, so it can include bytes from files that
        // failed or were cancelled. RecordRecovery, by contrast, sums only Recovered and Partial.
        long usableBytes = results.Sum(r => r.BytesWritten);

        // One cancelled result is enough to mark the whole run as cancelled.
        bool cancel = cancelled > 0;

        LastRecoveryFolder = destination;
        CompleteFilesText = partial > 0
            ? Loc.F("{0:N0} Of {1:N0} (+{2:N0} Partial)", recovered, results.Count, partial)
            : Loc.F("{0:N0} Of {1:N0}", recovered, results.Count);
        CompleteDataText = DestinationGuard.FormatBytes(usableBytes);
        CompleteDurationText = FormatDuration(_recoveryClock.Elapsed);

        // The order matters. Any cancelled file makes the run Cancelled, whatever else happened.
        // Nothing usable at all makes it Failed. Any partial or failed file makes it Partial. Only
        // a run that is entirely clean is Success.
        RecoveryResult = cancel ? RecoveryResultKind.Cancelled
            : recovered == 0 && partial == 0 ? RecoveryResultKind.Failed
            : partial > 0 || failed > 0 ? RecoveryResultKind.Partial
            : RecoveryResultKind.Success;

        CompleteMessage = RecoveryResult switch
        {
            RecoveryResultKind.Success =>
                Loc.F("All {0:N0} selected files were recovered and checked as they were written.", recovered),
            RecoveryResultKind.Partial =>
                Loc.F("{0:N0} files were recovered completely.", recovered)
                    + (partial > 0 ? " " + Loc.F("{0:N0} came back partial — open them to check what is usable.", partial) : "")
                    + (failed > 0 ? " " + Loc.F("{0:N0} could not be read from the drive.", failed) : ""),
            RecoveryResultKind.Cancelled =>
                Loc.F("You cancelled the recovery. {0:N0} files were saved before it stopped; {1:N0} were not recovered.", recovered + partial, cancelled),
            _ => "None of the selected files could be read back from the drive. The drive may have been disconnected, or the data has been overwritten.",
        };

        // The path is cleared before the report is attempted, so a report left over from an
        // earlier recovery is never offered for this one.
        ReportPath = "";
        if (CreateRecoveryReport)
        {
            try
            {
                // The report is written only when there is report data and the destination is not
                // a blocked location for the current source. Otherwise ReportPath stays blank and
                // the button reads "Create".
                if (_lastReport != null
                    && !SafeLocations.Check(destination, CurrentSource, null).IsBlocked)
                    ReportPath = DataRecoveryPro.Core.Reporting.ReportWriter.Write(
                        _lastReport, DataRecoveryPro.Core.Reporting.ReportFormat.Html, ReportFolder);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                DataRecoveryPro.Core.Diagnostics.AuditLog.Warning("report",
                    "The recovery report could not be written: " + ex.Message);
                // ReportPath is reset after a failed write, so a half-set path cannot make the
                // button offer a report that does not exist.
                ReportPath = "";
            }
        }
        // Flow is switched only after every completion field and the report are in place, so the
        // screen never shows stale text.
        Flow = RecoverFlow.Complete;   // the workspace becomes the completion screen

        Notifier.Finished(RecoveryResult == RecoveryResultKind.Success);
    }

    /// <summary>The completion screen for a recovery that could not run at all.</summary>
    private void FailRecoveryFlow(string message, bool refused)
    {
        // FailRecoveryFlow fills in fixed zero totals, because no results exist when recovery
        // could not start.
        RecoveryResult = refused ? RecoveryResultKind.Refused : RecoveryResultKind.Failed;
        CompleteMessage = message;
        CompleteFilesText = "0";
        CompleteDataText = "0 B";
        CompleteDurationText = FormatDuration(_recoveryClock.Elapsed);
        Flow = RecoverFlow.Complete;   // the workspace becomes the completion screen
        Notifier.Finished(false);
    }

    private void EndRecoveryFlow()
    {
        // This undoes the pause gate and the power hold taken for the run. It runs whatever the
        // outcome, and leaves the clock stopped so the elapsed time on the completion screen stays
        // fixed.
        _recoveryClock.Stop();
        _recoverPause?.Dispose();
        _recoverPause = null;
        IsRecoveryPaused = false;
        PowerManagement.Release();
    }

    /// <summary>
    /// Opens the saved recovery report in the default viewer. Writes it on the
    /// spot if the recovery finished without one.
    /// </summary>
    private async Task OpenReportAsync()
    {
        if (!await DemoMode.EnsureAsync(ProductFeature.ExportListing)) return;
        try
        {
            // The report is written on demand only when none exists yet. If the user declines the
            // folder choice, nothing is opened.
            if (!File.Exists(ReportPath) && _lastReport != null)
            {
                string? folder = await ResolveReportFolderAsync();
                if (folder == null) return;
                ReportPath = DataRecoveryPro.Core.Reporting.ReportWriter.Write(
                    _lastReport, DataRecoveryPro.Core.Reporting.ReportFormat.Html, folder);
            }
            // UseShellExecute opens the file in whatever viewer is registered for its type.
            Process.Start(new ProcessStartInfo(ReportPath) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            DataRecoveryPro.App.Services.ToastService.Show(
                Loc.F("The report could not be opened: {0}", DataRecoveryPro.App.Services.UiError.Text(ex, "app")),
                DataRecoveryPro.App.Controls.Tone.Danger);
        }
    }

    internal static void OpenInExplorer(string? folder)
    {
        // Missing and blank folders get a warning instead of an Explorer window opened at some
        // default location.
        if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder))
        {
            ToastService.Show("That folder is no longer available.", Tone.Warning);
            return;
        }
        try
        {
            // explorer.exe's parser muddles a quoted path that ends in a
            // backslash (the trailing `\"` reads as an escaped quote), opening
            // "This PC". ProcessStartInfo + UseShellExecute hands it to the
            // shell verb directly and handles that edge case correctly.
            Process.Start(new ProcessStartInfo("explorer.exe", $"\"{folder}\"") { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            ToastService.Show(Loc.F("The folder could not be opened: {0}", UiError.Text(ex, "app")), Tone.Danger);
        }
    }

    // A folder name from file metadata can hold characters Windows rejects —
    // the author field especially. Blank is fine: the caller falls back.
    private static string SafeFolderName(string name)
    {
        // Each invalid character becomes a space rather than being removed, so the words either
        // side stay apart. Trim can then leave an empty string.
        foreach (char c in Path.GetInvalidFileNameChars()) name = name.Replace(c, ' ');
        return name.Trim();
    }

    // ---------------- History and resume ----------------

    /// <summary>The recovery-session store, shared with the cases page.</summary>
    public static DataRecoveryPro.Core.Recovery.RecoverySessionStore History => SharedHistory.Value;

    /// <summary>
    /// Raised when recorded history changes, so the cases page can refresh.
    /// A static event keeps the two pages from knowing about one another.
    /// </summary>
    public static event Action? HistoryChanged;

    // The recorded recovery for a checkpoint, if there is one — resume uses it to
    // carry on the same record instead of forking a second history row.
    private static DataRecoveryPro.Core.Recovery.RecoverySession? SessionFor(ScanCheckpoint? checkpoint)
    {
        if (checkpoint == null) return null;
        try
        {
            // A failure reading the store counts as "no session", so a resume simply starts a
            // fresh record.
            return History.All().FirstOrDefault(s => s.CheckpointId == checkpoint.Id);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    private void RecordScan(VolumeChoice volume, ScanMode mode, bool signaturesOnly,
        ScanCheckpoint? resumeFrom)
    {
        // A resumed scan continues the recovery it was saved from, so the
        // recording keeps its original start and records one session, not two.
        _session = resumeFrom != null ? SessionFor(resumeFrom) ?? _session : null;
        _session ??= new DataRecoveryPro.Core.Recovery.RecoverySession
        {
            StartedUtc = _scanStartedUtc == default ? DateTime.UtcNow : _scanStartedUtc,
            DriveTitle = volume.Display,
            TargetKey = volume.Key,
        };
        _session.ScanType = signaturesOnly ? "RAW" : mode.ToString();
        _session.FileSystem = _lastFileSystem ?? "";
        // Scanned from the CCTV page, or a recorder's disk by its volumes and footage.
        _session.RecordKind = _cctvPageScan || DataRecoveryPro.Core.Organizing.Cctv.CctvProbe.IsRecorderDisk(_volumes, Files.Select(f => f.Model))
            ? RecoveryRecordKind.RecordedDrive : RecoveryRecordKind.Drive;
        // The count includes unlisted files, so FilesFound counts every file, not only those in
        // the visible list.
        _session.FilesFound = Files.Count + _unlisted.Count;
        _session.ScanDuration = _lastCheckpoint?.Elapsed ?? _lastScan?.Duration ?? TimeSpan.Zero;
        // A checkpoint tells its own story: the run it holds may not be every
        // file the drive has, which is the truth this screen exists to record.
        _session.CheckpointId = _lastCheckpoint?.Id ?? _session.CheckpointId;
        _session.Status = ScanOutcome switch
        {
            ScanOutcome.Completed => DataRecoveryPro.Core.Recovery.RecoverySessionStatus.ScanCompleted,
            ScanOutcome.NothingFound => DataRecoveryPro.Core.Recovery.RecoverySessionStatus.ScanCompleted,
            ScanOutcome.Cancelled => DataRecoveryPro.Core.Recovery.RecoverySessionStatus.ScanCancelled,
            _ => DataRecoveryPro.Core.Recovery.RecoverySessionStatus.ScanCancelled,
        };
        WriteSession(_session);
    }

    private void RecordRecovery(
        VolumeChoice volume, IReadOnlyList<DataRecoveryPro.Core.Recovery.RecoveredFileResult>? results,
        string destination, TimeSpan took)
    {
        // A recovery without a recorded scan still gets a single session, found through its
        // checkpoint when possible, and built from the last scan otherwise.
        _session ??= SessionFor(_lastCheckpoint) ?? new DataRecoveryPro.Core.Recovery.RecoverySession
        {
            DriveTitle = volume.Display,
            TargetKey = volume.Key,
            ScanType = _lastMode.ToString(),
            FileSystem = _lastFileSystem ?? "",
            FilesFound = Files.Count + _unlisted.Count,
            CheckpointId = _lastCheckpoint?.Id,
            ScanDuration = _lastCheckpoint?.Elapsed ?? TimeSpan.Zero,
        };
        _session.Destination = destination;
        _session.RecoveryDuration = took;
        // Null results mean the recovery never ran, so only its destination and duration are
        // recorded.
        if (results == null)
        {
            _session.Status = DataRecoveryPro.Core.Recovery.RecoverySessionStatus.RecoveryFailed;
        }
        else
        {
            _session.FilesRecovered = results.Count(r =>
                r.Outcome == DataRecoveryPro.Core.Recovery.RecoveryOutcome.Recovered);
            _session.FilesPartial = results.Count(r =>
                r.Outcome == DataRecoveryPro.Core.Recovery.RecoveryOutcome.Partial);
            _session.FilesFailed = results.Count(r =>
                r.Outcome == DataRecoveryPro.Core.Recovery.RecoveryOutcome.Failed);
            _session.BytesRecovered = results
                .Where(r => r.Outcome is DataRecoveryPro.Core.Recovery.RecoveryOutcome.Recovered
                    or DataRecoveryPro.Core.Recovery.RecoveryOutcome.Partial)
                .Sum(r => r.BytesWritten);
            bool cancelled = results.Any(r =>
                r.Outcome == DataRecoveryPro.Core.Recovery.RecoveryOutcome.Cancelled);
            // The same order as the completion screen: cancellation wins, a clean run is
            // completed, anything usable is partial, and nothing usable is failed.
            _session.Status = cancelled ? DataRecoveryPro.Core.Recovery.RecoverySessionStatus.RecoveryCancelled
                : _session.FilesPartial == 0 && _session.FilesFailed == 0
                    ? DataRecoveryPro.Core.Recovery.RecoverySessionStatus.Recovered
                    : _session.FilesRecovered + _session.FilesPartial > 0
                        ? DataRecoveryPro.Core.Recovery.RecoverySessionStatus.PartiallyRecovered
                        : DataRecoveryPro.Core.Recovery.RecoverySessionStatus.RecoveryFailed;
        }
        WriteSession(_session);
    }

    private static void WriteSession(DataRecoveryPro.Core.Recovery.RecoverySession session)
    {
        // While app-data writes are on hold, history is not recorded at all.
        if (AppDataWriteHold.IsHeld) return;
        // Store a snapshot so later changes to _session do not alter the record
        // already handed off, and write off-thread for the same reason as cases.
        DataRecoveryPro.Core.Recovery.RecoverySession copy =
            JsonSerializer.Deserialize<DataRecoveryPro.Core.Recovery.RecoverySession>(
                JsonSerializer.Serialize(session))!;
        // The open/remove/don't-remove prompt raises a dialog, so the callback
        // is marshalled back to the UI dispatcher to ask it.
        Dispatcher? dispatcher = Application.Current?.Dispatcher;
        // The save runs off the UI thread. Only IO and access errors are caught, and
        // HistoryChanged fires even when the save fails.
        _ = Task.Run(() =>
        {
            // History is advisory: a failed write must not crash the recovery
            // that the user is paying attention to.
            try
            {
                History.Save(copy);
                // Every terminal outcome gets one honest sentence; the lower half of
                // the sentence activates when the removed-data engine has something
                // true to say. Scans that resolve to nothing or are abandoned mid-run
                // say nothing, so partial results stay put.
                if (copy.Status is RecoverySessionStatus.Recovered
                    or RecoverySessionStatus.PartiallyRecovered
                    or RecoverySessionStatus.RecoveryCancelled
                    or RecoverySessionStatus.RecoveryFailed
                    || copy.FilesFound > 0)
                {
                    string verb = copy.RecordKind == RecoveryRecordKind.RecordedDrive ? Loc.T("recorded") :
                        copy.FilesRecovered + copy.FilesPartial > 0 ? Loc.T("recovered") : Loc.T("found");
                    FriendlyLog.Log(copy.FilesFound > 0
                        ? Loc.F("The files {0} from {1}.{2}", verb, copy.DriveTitle, RemovedData.EndOfScanNote(copy))
                        : Loc.F("The files {0} from {1}.", verb, copy.DriveTitle));
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                Audit.Warning("recovery.session", "Recovery history could not be saved", "session", copy.Id.ToString(), ex.Message);
                FriendlyLog.Log(FriendlyText.For(ex, Loc.T("History could not be saved")));
            }
            Func<Task> notify = async () =>
            {
                HistoryChanged?.Invoke();
                // A finished scan needs its from-here prompt now, not only when the
                // journey is next opened — a first scan finishes one flow earlier.
                if (copy.Status == RecoverySessionStatus.ScanCompleted)
                    await FilesystemPromotion.OfferAfterScanAsync(copy);
            };
            // Without a dispatcher (no running application), the notification runs directly on the
            // worker thread.
            if (dispatcher != null) _ = dispatcher.InvokeAsync(notify);
            else _ = notify();
        });
    }

    /// <summary>The ids of every recorded session, so a later cleanup can keep them.</summary>
    internal static HashSet<Guid> HistoryIds() =>
        History.All().Select(s => s.Id).ToHashSet();

    /// <summary>Deletes every recorded session whose id is not in <paramref name="keep"/>.</summary>
    internal static void ForgetHistoryExcept(HashSet<Guid> keep)
    {
        // The ids to delete are collected from a single read of the store, then deleted one at a
        // time.
        foreach (DataRecoveryPro.Core.Recovery.RecoverySession session in
            History.All().Where(s => !keep.Contains(s.Id)))
            History.Delete(session.Id);
    }

    // ---------------- Sources ----------------

    public ObservableCollection<VolumeChoice> InternalLocations { get; } = [];

    public ObservableCollection<VolumeChoice> ExternalLocations { get; } = [];

    /// <summary>Disk and image files the user has opened directly.</summary>
    public ObservableCollection<VolumeChoice> OpenedLocations { get; } = [];

    /// <summary>The single drives worth offering first, from the location picker.</summary>
    public ObservableCollection<QuickAccessItem> QuickAccess { get; } = [];

    public string InternalHeader => Loc.F("Disk Drives ({0})", InternalDisks.Count);
    public string ExternalHeader => Loc.F("External Drives ({0})", ExternalDisks.Count);
    public string OpenedHeader => Loc.F("Opened Images ({0})", OpenedLocations.Count);
    public string QuickAccessHeader => Loc.F("Quick Access ({0})", QuickAccess.Count);

    public bool HasExternalLocations => ExternalLocations.Count > 0;
    public bool HasOpenedLocations => OpenedLocations.Count > 0;
    /// <summary>
    /// Volume sets count too, so a machine whose only sources are volume sets still counts as
    /// having a location.
    /// </summary>
    public bool HasAnyLocation =>
        InternalDisks.Count > 0 || ExternalDisks.Count > 0 || OpenedLocations.Count > 0
        || InternalLocations.Count > 0 || ExternalLocations.Count > 0
        || VolumeSetLocations.Count > 0;

    // ---------------- Two-step drive choice ----------------

    /// <summary>
    /// Which face of the drive-choice step is showing. Different from
    /// <see cref="RecoverViewModel.Flow"/>, which names the wizard's own steps.
    /// </summary>
    public LocationView LocationView
    {
        get => _locationView;
        set
        {
            if (!Set(ref _locationView, value)) return;
            Raise(nameof(IsLocationsView));
            Raise(nameof(IsDriveDetailView));
            Raise(nameof(IsLocationsLanding));
            Raise(nameof(IsDriveDetailStep));
            // The commands' CanExecute depends on the view, so WPF is asked to query them again.
            CommandManager.InvalidateRequerySuggested();
        }
    }

    public bool IsLocationsView => LocationView == LocationView.Locations;
    public bool IsDriveDetailView => LocationView == LocationView.DriveDetail;

    /// <summary>Both true means the drive *grid* — step one. Detail is step two.</summary>
    public bool IsLocationsLanding => IsSelectDriveStep && IsLocationsView;

    /// <summary>The drive *detail* page. Reported separately so the breadcrumb
    /// never lags a view change by one action.</summary>
    public bool IsDriveDetailStep => IsSelectDriveStep && IsDriveDetailView;

    /// <summary>
    /// Picks the drive and moves to its detail page, the way the two-step
    /// picker works.
    /// </summary>
    public ICommand OpenLocationCommand { get; private set; } = null!;

    /// <summary>
    /// Back to the drive grid (<c>DataContext.ShowLocationsCommand</c>). The drive
    /// already picked stays picked, so a later Continue carries it through.
    /// </summary>
    public ICommand ShowLocationsCommand { get; private set; } = null!;

    private void InitialiseLocations()
    {
        OpenLocationCommand = new RelayCommand(p =>
        {
            // The command checks these states again on execute, because CanExecute can be stale
            // when it runs.
            if (p is not VolumeChoice volume || IsScanning || IsRecovering) return;
            SelectedVolume = volume;                          // focus follows, as before
            LocationView = LocationView.DriveDetail;          // and the detail page shows
        }, _ => !IsScanning && !IsRecovering);

        ShowLocationsCommand = new RelayCommand(_ =>
        {
            LocationView = LocationView.Locations;
        }, _ => !IsScanning && !IsRecovering);

        // Changes to the volume list are batched; the grouped layout is
        // rebuilt on the UI dispatcher so binding never sees a half-built set.
        Volumes.CollectionChanged += (_, _) => QueueLocationRebuild();

        BuildQuickAccess();
    }

    private void QueueLocationRebuild()
    {
        // Any number of collection changes before the queued rebuild runs collapse into a single
        // rebuild. The flag is cleared inside the callback, so changes made after it starts queue
        // another rebuild.
        if (_locationsQueued) return;
        _locationsQueued = true;
        Dispatcher? dispatcher = Application.Current?.Dispatcher;
        // Background priority lets pending binding and input work finish first. If there is no
        // application dispatcher, nothing is queued and the flag stays set.
        dispatcher?.BeginInvoke(DispatcherPriority.Background, () =>
        {
            _locationsQueued = false;
            RebuildLocations();
        });
    }
}
