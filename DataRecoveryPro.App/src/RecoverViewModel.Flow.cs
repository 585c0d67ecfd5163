using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows.Input;
using DataRecoveryPro.App.Localization;
using DataRecoveryPro.App.Services;
using DataRecoveryPro.App.Controls;
using DataRecoveryPro.Core.Licensing;
using DataRecoveryPro.Core.Scanning;
using DataRecoveryPro.Core.Safety;
using DataRecoveryPro.Core.Diagnostics;
using MahApps.Metro.IconPacks;

namespace DataRecoveryPro.App;

/// <summary>
/// The recovery flow: choose a drive → scan it → choose what to recover → recover it.
///
/// The order is fixed because it is the safe order: the drive is chosen first (so nothing else is
/// later written to it), then read (a read is nothing), and only then is anything copied, and
/// only out to somewhere else.
/// </summary>
public sealed partial class RecoverViewModel : ObservableObject
{
    // -------------------------------------------------------------------

    /// <summary>Drops the resume state, if any, without asking.</summary>
    private void DiscardScanQuietly()
    {
        try
        {
            // The progress file and its summary are deleted separately, so a missing progress file
            // still lets a left-over summary be removed.
            if (_stateFile != null && File.Exists(_stateFile)) File.Delete(_stateFile);
            if (_stateFile != null)
            {
                // The summary sits beside the progress file with its extension replaced;
                // "scan.state" gives "scan.summary.json".
                var summary = Path.ChangeExtension(_stateFile, null) + ".summary.json";
                if (File.Exists(summary)) File.Delete(summary);
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // A file that cannot be deleted is reported but does not stop the in-memory state from
            // being cleared below.
            ToastService.Show(Loc.F("The scan's progress file could not be deleted: {0}", UiError.Text(e, "app")), Tone.Warning);
        }

        AuditLog.Info("recover", "Scan and its results discarded by the operator on going back.");

        ResetFound();
        ResetDashboard();
        // A discarded scan must not leave its own partial record behind to hijack the next
        // one: every artefact of it is removed together and for good.
        _lastScan = null;
        // Raised after _lastScan is cleared so the resume note reads the cleared scan rather than
        // the discarded one.
        RaiseResumeNote();
        _lastCheckpoint = null;
        _stateFile = null;
        _resumePath = null;
        _resultsSettled = false;
        ScanOutcome = ScanOutcome.None;
        ResultSummary = "";
        // The trees are rebuilt after the found files are reset, so they show an empty result.
        BuildTrees();
        RaiseStateFile();
        RaiseLayout();
    }

    /// <summary>The back button.</summary>
    public void StepBack() => _ = StepBackAsync();

    /// <summary>Back to the drive list, for starting recovery all over again.</summary>
    public void GoHome()
    {
        LocationView = LocationView.Locations;
        // Flow is assigned only when it differs, so pressing Home on the drive list changes
        // nothing.
        if (Flow != RecoverFlow.SelectDrive) Flow = RecoverFlow.SelectDrive;
    }

    /// <summary>
    /// Puts the flow back at the drive list, clearing the scan's outcome, its log and the
    /// recovery result — but not the progress file a Resume depends on.
    /// </summary>
    private void ResetFlow()
    {
        ScanOutcome = ScanOutcome.None;
        RecoveryResult = RecoveryResultKind.None;
        // The progress file and resume path are left alone here, so Resume stays offered after the
        // flow is reset.
        ScanLog.Clear();
        ResultsScopeText = "";
        LocationView = LocationView.Locations;
        Flow = RecoverFlow.SelectDrive;
    }

    // -------------------------------------------------------------------
    // Finding what is found. The screen that follows it is its own matter.
    // -------------------------------------------------------------------

    /// <summary>Moves the screen to where the flow has reached.</summary>
    public void ShowStep(RecoverFlow step)
    {
        // While a scan or recovery runs, the requested step is ignored and the screen stays on the
        // running work.
        if (IsScanning) { Flow = ShowLiveResults ? RecoverFlow.Results : RecoverFlow.Scanning; return; }
        if (IsRecovering) { Flow = RecoverFlow.Recovering; return; }
        Flow = step;
    }

    // -------------------------------------------------------------------
    // Scanning
    // -------------------------------------------------------------------

    /// <summary>The drive's size as text, for the results screen.</summary>
    public string SelectedDriveSize => SelectedVolume?.SizeText ?? "—";

    /// <summary>What the scan is doing, line by line, for anyone watching it closely.</summary>
    public ObservableCollection<string> ScanLog { get; }

    private void Log(string line)
    {
        // Blank lines are dropped so they never take up one of the kept places.
        if (string.IsNullOrWhiteSpace(line)) return;
        // Only the newest 300 lines are kept; the oldest is removed first.
        ScanLog.Add($"{DateTime.Now:HH:mm:ss}  {line}");
        while (ScanLog.Count > 300) ScanLog.RemoveAt(0);
    }

    // -------------------------------------------------------------------

    /// <summary>Folders seen — directories named inside a listing, plain and deleted.</summary>
    public int FoldersFound
    {
        get => _foldersFound;
        private set { if (Set(ref _foldersFound, value)) Raise(nameof(FoldersFoundText)); }
    }

    /// <summary>Folders seen, formatted.</summary>
    public string FoldersFoundText => $"{FoldersFound:N0}";

    // -------------------------------------------------------------------
    /// <summary>The kind of scan running or last run, in words.</summary>
    public string ScanTypeText => _resultsFromExplore
        ? "Explore Files"
        : _lastModeRequested != ScanMode.Deep ? "Quick Scan"
        : IsCustomScan ? "RAW Scan"
        : "Deep Scan";

    /// <summary>The heading of the scanning screen.</summary>
    public string ScanningTitle => Loc.F("{0} In Progress…", Loc.T(ScanTypeText));

    /// <summary>The drive being scanned, for the scanning and outcome screens.</summary>
    public string ScanningDriveText => SelectedVolume?.CardTitle ?? "—";

    /// <summary>How the scan ended.</summary>
    public ScanOutcome ScanOutcome
    {
        get => _scanOutcome;
        private set
        {
            // Dependent texts are raised only when the outcome actually changes.
            if (!Set(ref _scanOutcome, value)) return;
            Raise(nameof(HasScanOutcomeState));
            Raise(nameof(OutcomeTitle));
            Raise(nameof(OutcomeMessage));
            Raise(nameof(OutcomeGlyph));
            Raise(nameof(OutcomeTone));
            Raise(nameof(OutcomeCanRetry));
            Raise(nameof(OutcomeSuggestDeep));
            Raise(nameof(OutcomeNeedsAdmin));
            Raise(nameof(ShowStoppedBanner));
            Raise(nameof(StoppedBannerText));
        }
    }

    /// <summary>
    /// Names the kind of stop at the head of the results list. A context line, not an alarm:
    /// the list underneath is a real one.
    /// </summary>
    public bool ShowStoppedBanner => !IsScanning && ScanOutcome == ScanOutcome.Cancelled && HasResults;

    /// <summary>Whether the stop began as a disconnect that did not recover.</summary>
    private bool StoppedByDisconnect => _lastScan is { DriveDisconnected: true };

    /// <summary>The stopped banner's words: how far it had got, and how to continue.</summary>
    public string StoppedBannerText => StoppedByDisconnect
        ? Loc.F("The drive was disconnected at {0:0}% and did not come back — {1} found so far{2}. Reconnect it and press Resume Scan; it carries on from where it stopped.",
            ProgressFraction * 100, FileCountText(AllTile.Count), VolumesFoundText(inSentence: true))
        : Loc.F("Scan stopped at {0:0}% — {1} found so far{2}. Resume Scan carries on from where it stopped; nothing found is lost.",
            ProgressFraction * 100, FileCountText(AllTile.Count), VolumesFoundText(inSentence: true));

    /// <summary>
    /// The readable volumes the listing pass read, as text — "NTFS (P:), exFAT (E:)". The
    /// words a stopped scan uses to say how far it had got; empty when none had been read.
    /// </summary>
    private string VolumesFoundText(bool inSentence)
    {
        // Only readable volumes are named, at most four, with the rest counted: six readable
        // volumes give four names and " and 2 more".
        var named = _volumes.Where(v => v.Readable).ToList();
        if (named.Count == 0) return "";
        // The title part before " — " is taken as the partition name.
        var list = string.Join(", ", named.Take(4).Select(v => v.FileSystem + " (" + DriveDescription.PartitionName(v.Title.Split(" — ")[0]) + ")"));
        if (named.Count > 4) list += Loc.F(" and {0} more", named.Count - 4);
        // In a sentence the list is prefixed with " in ", so an empty list adds nothing to the
        // banner.
        return inSentence ? Loc.F(" in {0}", list) : list;
    }

    /// <summary>What went wrong, when the scan ran but did not finish.</summary>
    public string ScanErrorText
    {
        get => _scanErrorText;
        private set => Set(ref _scanErrorText, value);
    }

    /// <summary>True when the scan stopped short — cancelled, failed or could not start.</summary>
    public bool HasScanOutcomeState => !IsScanning && ScanOutcome is not (ScanOutcome.None or ScanOutcome.Completed);

    /// <summary>The outcome's heading.</summary>
    public string OutcomeTitle => ScanOutcome switch
    {
        ScanOutcome.NothingFound => "No Recoverable Files Found",
        ScanOutcome.Cancelled => StoppedByDisconnect ? "The Drive Was Disconnected" : "Scan Cancelled",
        ScanOutcome.Failed => _resumeRefusal != null ? "This Scan Cannot Be Resumed Here" : "The Scan Could Not Finish",
        ScanOutcome.DriveUnreadable => "The Drive Could Not Be Read",
        ScanOutcome.PermissionDenied => "Administrator Permission Needed",
        _ => ""
    };

    /// <summary>The outcome's explanation and obvious next step.</summary>
    public string OutcomeMessage => ScanOutcome switch
    {
        // The wording depends on whether the file system was recognised. When it was NOT, a Deep
        // Scan is exactly the thing to try — telling the user their drive was wiped or
        // encrypted before they have carved the whole device would be giving up too early.
        ScanOutcome.NothingFound when _lastModeRequested == ScanMode.Quick =>
            "The Quick Scan read the drive's file system and found no deleted files it could recover. A Deep Scan searches every sector for file contents and often finds files a Quick Scan cannot.",
        ScanOutcome.NothingFound =>
            _lastFileSystem is "unknown" or ""
                ? "The Deep Scan found no files it recognises. The drive's file system could not be identified, which can mean it was wiped, encrypted, or uses a file system this version does not read."
                : "The Deep Scan searched the drive and found no files it recognises. The data may have been overwritten, or the drive may be an SSD that erased deleted data automatically (TRIM).",
        ScanOutcome.Cancelled when StoppedByDisconnect =>
            "The drive stopped answering and did not come back within five minutes, so the scan was stopped and its place saved. Nothing was marked as unreadable because of it. Reconnect the drive — another USB port or cable if it keeps dropping out — and press Resume Scan.",
        ScanOutcome.Cancelled when !HasResults =>
            VolumesFoundText(false) is { Length: > 0 } read
                ? Loc.F("You stopped the scan before it found any files. It had already read the file system of {0}, and no deleted files were listed there. Its place is saved — Resume Scan carries on from there, now or later from the drive's right-click menu (Resume Saved Scan).", read)
                : "You stopped the scan before it found any files. Its place is saved — Resume Scan carries on from there, now or later from the drive's right-click menu (Resume Saved Scan).",
        ScanOutcome.Cancelled =>
            "You stopped the scan. The files found before it stopped are listed, and its place is saved so you can resume it later.",
        ScanOutcome.Failed when _resumeRefusal != null => RefusalText(_resumeRefusal),
        ScanOutcome.Failed =>
            "Something stopped the scan part-way. Nothing was written to the drive. Try again; if it keeps failing, the drive may be failing — create a disk image first and scan the image.",
        ScanOutcome.DriveUnreadable =>
            "The drive did not answer when it was opened for reading. It may have been unplugged or disconnected, or it may be failing. Reconnect it and refresh the drive list.",
        ScanOutcome.PermissionDenied =>
            "Reading a drive directly needs administrator rights. Restart DRE Pro as administrator and scan again.",
        _ => ""
    };

    /// <summary>The outcome's icon.</summary>
    public PackIconMaterialKind OutcomeGlyph => ScanOutcome switch
    {
        ScanOutcome.NothingFound => PackIconMaterialKind.FileOutline,
        ScanOutcome.Cancelled => StoppedByDisconnect ? PackIconMaterialKind.LanDisconnect : PackIconMaterialKind.StopCircleOutline,
        ScanOutcome.PermissionDenied => PackIconMaterialKind.ShieldAlert,
        ScanOutcome.DriveUnreadable => PackIconMaterialKind.LanDisconnect,
        _ => PackIconMaterialKind.AlertCircle
    };

    /// <summary>How serious the outcome is, for its tone.</summary>
    public Tone OutcomeTone => ScanOutcome switch
    {
        ScanOutcome.NothingFound or ScanOutcome.Cancelled => Tone.Neutral,
        ScanOutcome.PermissionDenied => Tone.Warning,
        _ => Tone.Danger
    };

    /// <summary>Whether the outcome offers another go at the same thing.</summary>
    public bool OutcomeCanRetry => ScanOutcome is ScanOutcome.Cancelled or ScanOutcome.Failed or ScanOutcome.DriveUnreadable;

    /// <summary>Whether the outcome suggests trying the deeper kind of scan.</summary>
    public bool OutcomeSuggestDeep => ScanOutcome == ScanOutcome.NothingFound && _lastModeRequested == ScanMode.Quick;

    /// <summary>Whether the outcome is that the program is not running as administrator.</summary>
    public bool OutcomeNeedsAdmin => ScanOutcome == ScanOutcome.PermissionDenied;

    /// <summary>
    /// Resets the screens, says what is about to happen, and keeps the computer awake for it.
    ///
    /// The drive is not opened here: that happens behind the screen, so the operator sees the
    /// scanning screen at once rather than freezing on the one they clicked.
    /// </summary>
    private void BeginScanFlow(VolumeChoice volume, ScanMode mode)
    {
        // The outcome, error, refusal and log of the previous scan are cleared before the new one
        // starts, so none of them shows on its screen.
        ScanOutcome = ScanOutcome.None;
        ScanErrorText = "";
        _resumeRefusal = null;
        ScanLog.Clear();

        _scanStartedUtc = DateTime.UtcNow;
        // The requested mode is stored before the texts are raised, since ScanTypeText reads it.
        _lastModeRequested = mode;
        Raise(nameof(ScanTypeText));
        Raise(nameof(ScanningTitle));
        Raise(nameof(ScanningDriveText));

        // The scanning screen is shown before the drive is opened, so the click gets an answer at
        // once.
        Flow = RecoverFlow.Scanning;

        Log($"{ScanTypeText} of {volume.CardTitle} started. The drive is opened read-only.");

        // Paired with the release in EndScanFlow.
        PowerManagement.Acquire();
    }

    /// <summary>Holds the scanning screen, so a scan that finishes at once is not just a flicker.</summary>
    private async Task HoldBrieflyAsync(System.Diagnostics.Stopwatch shown, ScanMode mode)
    {
        // Long enough to read as work getting done; nothing more. A Quick Scan is given longer than
        // a Deep Scan, which already runs for minutes.
        var minimum = TimeSpan.FromSeconds(mode == ScanMode.Quick ? 4 : 2);
        // A scan already shown for the minimum is not held any longer.
        if (shown.Elapsed >= minimum) return;
        // Walk the figure up to where it rests: in steps, in four phases, so the hold reads as
        // those phases finishing rather than as a number marking time.
        string[] stages = ["Reading the file system's records…", "Checking every deleted entry…",
            "Putting files back in their folders…", "Organising what was found…"];
        double from = ProgressFraction;
        IsProgressIndeterminate = false;
        // The loop also ends at once when the scan is marked to stop, so a cancel is never held up
        // by this hold.
        while (shown.Elapsed < minimum && _scanCancellation is { IsCancellationRequested: false })
        {
            // share runs from 0 toward 1 over the hold; at 2 of 4 seconds it is 0.5, so progress
            // starting at 0.6 shows 0.8.
            double share = shown.Elapsed / minimum;
            ProgressFraction = from + ((1 - from) * share);
            // The phase index is capped at the last one, so a share that reaches 1 still picks a
            // valid stage; at share 0.6 it is stage 2 of 0 to 3.
            Stage = Loc.T(stages[Math.Min(stages.Length - 1, (int)(share * stages.Length))]);
            await Task.Delay(60);
        }
        // Set to full even when the loop ended early through a cancel.
        ProgressFraction = 1;
    }

    /// <summary>Decides how the scan ended and writes it on the screens.</summary>
    private void SetScanOutcome(ScanResult result)
    {
        // A drive that could not be read at all is reported as such — and as a permission
        // problem when the program is not running as administrator.
        if (result.FileSystem == "unreadable")
            ScanOutcome = IsElevated ? ScanOutcome.DriveUnreadable : ScanOutcome.PermissionDenied;
        // Stopping is checked before "found nothing", so stopping straight away is reported
        // as the stop — with the scan's place saved, and Resume offered — rather than as a
        // finished scan that found nothing, which is what it would otherwise read as.
        else if (result.Cancelled) ScanOutcome = ScanOutcome.Cancelled;
        else if (result.Files.Count == 0) ScanOutcome = ScanOutcome.NothingFound;
        else ScanOutcome = ScanOutcome.Completed;
    }

    /// <summary>Stops keeping the computer awake, and closes out the log.</summary>
    private void EndScanFlow()
    {
        // Released here to pair with the acquire in BeginScanFlow, so the computer is kept awake
        // only while a scan runs.
        PowerManagement.Release();

        var verdict = ScanOutcome switch
        {
            ScanOutcome.Completed => Loc.F("Scan finished: {0} found · {1:N0} recoverable, in {2} folders.", FileCountText(AllTile.Count), RecoverableCount, FoldersFoundText),
            ScanOutcome.Cancelled => StoppedByDisconnect ? "Scan stopped: the drive was disconnected and did not come back. Its place is saved." : "Scan stopped by the operator. Its place is saved.",
            ScanOutcome.NothingFound => "Scan finished. No recoverable files were identified.",
            _ => "Scan ended without completing."
        };
        Log(verdict);
        Raise(nameof(HasScanOutcomeState));
        Raise(nameof(ShowStoppedBanner));
        Raise(nameof(StoppedBannerText));
        // Only a completed scan or one that found nothing counts as finished for the notifier; a
        // stop or failure does not.
        Notifier.Finished(ScanOutcome is ScanOutcome.Completed or ScanOutcome.NothingFound);

        // Only a completed or stopped scan with something found moves on to the results; an empty,
        // failed or unreadable one stays on the scanning screen to show its outcome.
        if (HasResults && ScanOutcome is ScanOutcome.Completed or ScanOutcome.Cancelled)
        {
            ShowLiveResults = false;
            Flow = RecoverFlow.Results;
            if (ScanOutcome == ScanOutcome.Completed)
                ToastService.Show(Loc.F("Scan complete — {0} found · {1:N0} recoverable.", FileCountText(AllTile.Count), RecoverableCount), Tone.Success);
        }
        else
        {
            Flow = RecoverFlow.Scanning;
        }
    }

    /// <summary>
    /// Stops the scan after ASKING — unless it is already marked to stop, in which case the
    /// press skips the repairs a dialog holds it paused for, instead of asking a second time.
    /// </summary>
    private async Task ConfirmStopScanAsync()
    {
        if (!IsScanning) return;
        // A second press while the scan is already marked to stop goes to the repairs dialog
        // rather than asking again.
        if (_scanCancellation?.IsCancellationRequested ?? false)
        {
            // The repairs dialog holds its own cancellation: stopping the scan underneath it
            // would leave it working on a scan that has already finished. Cancelling it is
            // all this press can do.
            _stopRepairs?.Cancel();
            ToastService.Show(Loc.T("Repairs skipped. The files found are listed now."), Tone.Info);
            return;
        }

        // The scan is cancelled only when the operator confirms; declining leaves it running
        // untouched.
        if (await DialogService.ConfirmAsync(new ConfirmRequest
        {
            Title = "Stop Scan?",
            Message = "The scan will stop after the block it is reading now.",
            Consequence = "Files found so far stay listed and can be recovered. The scan's place is saved, so it can be resumed — now, or later with Resume Scan.",
            PrimaryText = "Stop Scan",
            CancelText = "Keep Scanning",
            IsDanger = true,
            Glyph = PackIconMaterialKind.StopCircleOutline
        })) _scanCancellation?.Cancel();
    }

    // -------------------------------------------------------------------
    // The preview.
    // -------------------------------------------------------------------

    /// <summary>
    /// True when a file is selected — the preview panel's only input, so its toolbar can never
    /// say "Select a File to Preview" above a panel that is showing one.
    /// </summary>
    public bool HasSelectedFile => SelectedFile != null;

    /// <summary>Whether the preview panel is open.</summary>
    public bool IsPreviewOpen
    {
        get => _isPreviewOpen;
        set => Set(ref _isPreviewOpen, value);
    }

    /// <summary>Whether the filter bar is open.</summary>
    public bool ShowFilterBar
    {
        get => _showFilterBar;
        set => Set(ref _showFilterBar, value);
    }

    /// <summary>The sort menu's choices, in the order of the menu.</summary>
    public IReadOnlyList<string> SortOptions { get; }

    /// <summary>The sort applied to the list — an index into <see cref="SortOptions"/>.</summary>
    public int SortIndex
    {
        get => _sortIndex;
        set { if (Set(ref _sortIndex, value)) ApplySort(); }
    }

    /// <summary>
    /// Orders the list. A large one is ranked off the UI thread; for a smaller one the order
    /// stamp is moved on and the view rebuilt.
    /// </summary>
    private void ApplySort()
    {
        // A list at or above RankAbove is ranked off the UI thread; smaller ones only move the
        // order stamp and clearing the view stamp makes the rebuilt view re-rank by the new sort.
        if (Files.Count >= RankAbove) { _ = RankOrderAsync(Files.ToArray()); return; }
        _orderStamp++;
        _viewStamp = 0;
        RefreshFilter();
    }

    /// <summary>
    /// Ranks a larger list off the UI thread. The result is applied only if nothing changed
    /// while ranking — no newer order and no other sort — and only to rows that still hold
    /// the file they were ranked with.
    /// </summary>
    private async Task RankOrderAsync(FoundFileViewModel[] rows)
    {
        var index = SortIndex;
        // Taking a fresh stamp before ranking means any later call bumps it again, so this result
        // is dropped if it was overtaken while Task.Run was working.
        var stamp = ++_orderStamp;
        // The models are captured up front so each row can be compared with the file it was ranked
        // with once the ranking returns.
        var models = rows.Select(r => r.Model).ToArray();
        var order = await Task.Run(() => FileOrder.Rank(models, index));
        if (stamp != _orderStamp || index != SortIndex) return;   // a newer order, or another one
        for (var i = 0; i < rows.Length; i++)
        {
            // A row whose file changed while ranking keeps its old rank; only rows still
            // holding the ranked file receive the new one.
            if (ReferenceEquals(rows[i].Model, models[i]))
            {
                rows[i].OrderRank = order[i];
                rows[i].OrderStamp = stamp;
            }
        }
        // The view stamp is set only after every surviving row has been stamped, so the view never
        // reads a mix of old and new ranks as current.
        _viewStamp = stamp;
        RefreshFilter();
    }

    /// <summary>
    /// Ranks and inserts whatever a scan's chunk flush left with no rank: when the list and
    /// its unlisted stragglers together are large, they are ranked off the UI thread first.
    /// </summary>
    private async Task FlushUnlistedAsync()
    {
        // Files.Count + _unlisted.Count, not Files alone: below the cutoff the list can hold
        // up to a whole batch of unlisted stragglers.
        if (_unlisted.Count > 0 && Files.Count + _unlisted.Count >= RankAbove)
        {
            // The array holds the listed rows first and the unlisted stragglers after them, so the
            // ranking covers both together; with 900 listed and 200 unlisted it has 1,100 slots.
            var all = new FoundFileViewModel[Files.Count + _unlisted.Count];
            int o = 0;
            foreach (var f in Files) all[o++] = f;
            // The span reads _unlisted's backing array directly, so the list must not be added to
            // or removed from until the copy on the next line is done.
            var fromText = System.Runtime.InteropServices.CollectionsMarshal.AsSpan(_unlisted);
            fromText.CopyTo(all.AsSpan(o, fromText.Length)); o += fromText.Length;
            await RankOrderAsync(all);
        }
        // This runs whether or not ranking happened, so stragglers below the cutoff are still
        // inserted, just without an off-thread rank.
        FlushUnlisted();
    }

    /// <summary>The selection, counted and sized, in words.</summary>
    public string SelectedSummaryText => SelectedCount == 0
        ? Loc.T("No Files Selected")
        : Loc.F(SelectedCount == 1 ? "{0:N0} File Selected · {1}" : "{0:N0} Files Selected · {1}",
            SelectedCount, DestinationGuard.FormatBytes(_selectedBytes));

    private void RefreshSelection()
    {
        // The count and size are worked out again from the rows each time instead of being tracked
        // as they change, so they cannot drift from the real selection.
        int n = 0;
        long bytes = 0;
        foreach (var f in Files) if (f.IsSelected) { n++; bytes += f.Model.SizeInBytes; }
        _selectedCount = n;
        _selectedBytes = bytes;
        Raise(nameof(SelectedCountText));
        Raise(nameof(SelectedSummaryText));
        Raise(nameof(CanRecover));
        // Asks WPF to re-check commands whose availability depends on the selection, such as
        // recover.
        CommandManager.InvalidateRequerySuggested();
    }

    // -------------------------------------------------------------------
    // Choosing a destination
    // -------------------------------------------------------------------

    /// <summary>Ready shelves to suggest — drives other than the one being recovered from.</summary>
    public ObservableCollection<DestinationSuggestion> DestinationSuggestions { get; }

    /// <summary>Whether there is anywhere to suggest, to hide the strip when not.</summary>
    public bool HasDestinationSuggestions => DestinationSuggestions.Count > 0;

    /// <summary>The drive being rescued — the panel's "nearly filled up" warning names it.</summary>
    public string SourceDriveText => SelectedVolume?.CardTitle ?? "—";

    /// <summary>The selection's size, in words — what the destination has to hold.</summary>
    public string NeededSpaceText => DestinationGuard.FormatBytes(_selectedBytes);

    /// <summary>Moves from choosing files to choosing the shelf for them.</summary>
    private void EnterDestination()
    {
        // Nothing changes when recovery is not allowed, and the screen stays on the file list.
        if (!MayRecover()) return;
        // Counted again before the destination screen reads the needed space.
        RefreshSelection();
        // A remembered default only helps if it is not the drive being rescued from — writing
        // beside the evidence is the mistake the guard stops, and recovering to the same
        // remembered folder every time would trip it on the operator's own habit.
        if (string.IsNullOrWhiteSpace(Destination)
            && Directory.Exists(AppSettings.Current.DefaultRecoveryFolder)
            && !SafeLocations.Check(AppSettings.Current.DefaultRecoveryFolder, CurrentSource, null).IsBlocked)
            Destination = AppSettings.Current.DefaultRecoveryFolder;
        Flow = RecoverFlow.Destination;
        // The destination check runs in the background so the screen shows at once.
        _ = EvaluateDestinationAsync();
    }

    /// <summary>The drives that could hold the recovery, with the room each has.</summary>
    private async void RefreshSuggestions()
    {
        // Each refresh takes a new version; a slower earlier refresh that finishes after this one
        // sees the mismatch and adds nothing.
        var version = ++_suggestionsVersion;
        // The old suggestions are cleared at once, so a different source never shows drives that
        // were safe for the previous one.
        DestinationSuggestions.Clear();
        Raise(nameof(HasDestinationSuggestions));

        // The drive list is read off the UI thread — it wakes drives that have idled,
        // which takes seconds on a reader waking its heads — and a pick made meanwhile
        // (typed, browsed, or a different drive) supersedes it.
        var safe = new HashSet<string>(await SafeLocations.SafeDrivesAsync(CurrentSource), StringComparer.OrdinalIgnoreCase);
        // Checked after the await and before any add, so a superseded refresh never mixes its
        // drives into the newer list.
        if (version != _suggestionsVersion) return;
        try
        {
            // Only drives the safety check accepts are suggested; the drive holding the
            // source is the obvious one to fail it.
            foreach (var d in DriveInfo.GetDrives())
            {
                // Only REAL shelves: every loaded CD reader reported "ready", so a
                // computer with two or three of them got them as suggestions.
                if (!d.IsReady || d.DriveType is not (DriveType.Fixed or DriveType.Removable or DriveType.Network)) continue;
                // "E:\" becomes "E:" for the label.
                string letter = d.Name.TrimEnd('\\');
                // The safe set is compared by root path with case ignored, so "e:\" and "E:\"
                // count as the same drive.
                if (!safe.Contains(d.RootDirectory.FullName)) continue;
                string label = string.IsNullOrWhiteSpace(d.VolumeLabel)
                    ? (d.DriveType == DriveType.Removable ? "Removable Drive" : "Local Disk")
                    : d.VolumeLabel;
                DestinationSuggestions.Add(new DestinationSuggestion(
                    d.RootDirectory.FullName, label + " (" + letter + ")",
                    Loc.F("{0} Free", DestinationGuard.FormatBytes(d.AvailableFreeSpace)), d.AvailableFreeSpace));
            }
        }
        catch (IOException e) { AuditLog.Debug("recover", "Destination drives could not all be listed: " + e.Message); }

        Raise(nameof(HasDestinationSuggestions));
        Raise(nameof(SourceDriveText));
        Raise(nameof(NeededSpaceText));
    }

    private async Task ConfirmAndRecoverAsync()
    {
        // The demo check comes first, so a demo user is stopped before the recover check or any
        // writing.
        if (!await DemoMode.EnsureAsync(ProductFeature.RecoverFiles)) return;
        if (!CanRecover) return;
        await RecoverAsync();
    }

    // -------------------------------------------------------------------
    // Recovery in progress
    // -------------------------------------------------------------------

    /// <summary>Files written so far.</summary>
    public int RecoveredSoFar
    {
        get => _recoveredSoFar;
        private set => Set(ref _recoveredSoFar, value);
    }

    /// <summary>How many files the whole recovery has.</summary>
    public int RecoveryTotal
    {
        get => _recoveryTotal;
        private set => Set(ref _recoveryTotal, value);
    }

    /// <summary>The file being written now.</summary>
    public string CurrentRecoveryFile
    {
        get => _currentRecoveryFile;
        private set => Set(ref _currentRecoveryFile, value);
    }

    /// <summary>Bytes written so far, for the recovery screen.</summary>
    public string RecoveredBytesText
    {
        get => _recoveredBytesText;
        private set => Set(ref _recoveredBytesText, value);
    }

    /// <summary>How long the rest is expected to take — estimated from the rate so far.</summary>
    public string RecoveryRemainingText
    {
        get => _recoveryRemainingText;
        private set => Set(ref _recoveryRemainingText, value);
    }

    /// <summary>How long this recovery has been running.</summary>
    public string RecoveryElapsedText
    {
        get => _recoveryElapsedText;
        private set => Set(ref _recoveryElapsedText, value);
    }

    /// <summary>Whether the recovery is currently paused between files.</summary>
    public bool IsRecoveryPaused
    {
        get => _isRecoveryPaused;
        private set { if (!Set(ref _isRecoveryPaused, value)) return; Raise(nameof(RecoveryPauseText)); Raise(nameof(RecoveryPauseGlyph)); }
    }

    /// <summary>The pause button's label.</summary>
    public string RecoveryPauseText => Loc.T(IsRecoveryPaused ? "Resume" : "Pause");

    /// <summary>The pause button's icon.</summary>
    public PackIconMaterialKind RecoveryPauseGlyph => IsRecoveryPaused ? PackIconMaterialKind.Play : PackIconMaterialKind.Pause;

    /// <summary>How the recovery is getting on, compactly: 37 Of 2,053.</summary>
    public string RecoveryCountText => $"{RecoveredSoFar:N0} Of {RecoveryTotal:N0}";

    /// <summary>
    /// The tree of what is being written, built from the sources it will be written from —
    /// the same plan the completion screen shows. Supplied with the starting screen, and
    /// never mutated afterwards: the screen's scroller stays where the operator left it.
    /// </summary>
    public RecoveryTree RecoveryTree
    {
        get => _recoveryTree;
        private set => Set(ref _recoveryTree, value);
    }


    /// <summary>
    /// Puts up the recovery screen and clears the progress before the first file is written,
    /// so the previous run's numbers never show on it.
    /// </summary>
    /// <param name="chosen">What will be recovered, in the order it will be recovered.</param>
    /// <param name="folderOf">Where each came from, for the plan's tree.</param>
    private void BeginRecoveryFlow(IReadOnlyList<RecoverableFile> chosen,
        Func<RecoverableFile, IReadOnlyList<string>> folderOf)
    {
        // The plan tree is built once here and never changed afterwards, so its scroll position
        // holds for the whole recovery.
        RecoveryTree = RecoveryTree.Build(chosen, folderOf);
        RecoveryResult = RecoveryResultKind.None;
        RecoveredSoFar = 0;
        RecoveryTotal = chosen.Count;
        // The total in bytes is kept for working out the rate and time left.
        _recoveryBytesTotal = chosen.Sum(f => f.SizeInBytes);
        CurrentRecoveryFile = "";
        RecoveredBytesText = "0 B";
        RecoveryRemainingText = Loc.T("Calculating…");
        RecoveryElapsedText = "0s";
        Raise(nameof(RecoveryCountText));
        IsRecoveryPaused = false;
        // Each recovery gets a new pause gate, so a pause left over from a previous run cannot
        // hold this one.
        _recoverPause = new ScanPauseGate();

        // The clock restarts before the screen shows, so elapsed time starts at zero.
        _recoveryClock.Restart();
        Flow = RecoverFlow.Recovering;
        PowerManagement.Acquire();
        Log($"Recovering {chosen.Count:N0} files to {Destination}.");
    }
}
