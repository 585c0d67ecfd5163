using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading.Channels;
using System.Windows.Input;
using DataRecoveryPro.App.Controls;
using DataRecoveryPro.App.Localization;
using DataRecoveryPro.App.Services;
using MahApps.Metro.IconPacks;
using System.Windows.Threading;
using DataRecoveryPro.Core.Devices;
using DataRecoveryPro.Core.Diagnostics;
using DataRecoveryPro.Core.Licensing;
using DataRecoveryPro.Core.Safety;
using DataRecoveryPro.Core.Reporting;
using DataRecoveryPro.Core.Scanning;
using Microsoft.Win32;

namespace DataRecoveryPro.App;

/// <summary>First step: a drive being scanned, what has been found, previews and recovery.</summary>
public sealed partial class RecoverViewModel : ObservableObject
{
    // ----- filtering and tabs -----------------------------------------------

    /// <summary>Whether a found file passes the status filter chosen in the list.</summary>
    private bool MatchesStatus(FoundFileViewModel f) => StatusFilterIndex switch
    {
        1 => f.Model.IsRecoverable,
        2 => !f.Model.Exists,
        3 => f.Model.Exists,
        4 => f.IsRepaired,
        5 => f.IsDamaged,
        6 => f.Model.Condition == FileCondition.Recoverable,
        7 => f.Model.Condition == FileCondition.PartlyMissing,
        8 => f.Model.Condition == FileCondition.DamagedRecord,
        9 => f.Model.Condition == FileCondition.Overwritten,
        10 => f.Model.IsSystemFile,
        11 => f.IsDuplicate,
        _ => true,
    };

    /// <summary>Shows the folder tree for a scan that reads file systems, when the settings ask for it.</summary>
    private void ChooseTabForScan(bool signaturesOnly)
    {
        ShowFolderTree = !signaturesOnly && AppSettings.Current.ShowFolderTreeByDefault;
    }

    /// <summary>Leaves the folder tree when everything found came from the signature pass alone.</summary>
    private void ChooseResultsTab()
    {
        var hasFolders = Files.Any(f => f.Model.Method == DiscoveryMethod.FileSystemRecord)
                         || _volumes.Any(v => v.Readable);
        var hasSignatures = Files.Any(f => f.Model.Method == DiscoveryMethod.Signature);

        if (!hasFolders && hasSignatures && ShowFolderTree)
            ShowFolderTree = false;
    }

    // ----- commands ---------------------------------------------------------

    /// <summary>Opens the activation dialog, which guides entering the code.</summary>
    public System.Windows.Input.ICommand ActivateCommand =>
        _activateCommand ?? (_activateCommand = new RelayCommand(_ => DemoMode.OpenActivation?.Invoke()));

    /// <summary>Opens the store.</summary>
    public System.Windows.Input.ICommand BuyNowCommand =>
        _buyNowCommand ?? (_buyNowCommand = new RelayCommand(_ => DemoMode.BuyNow()));

    /// <summary>Follows changes to the running licence.</summary>
    private void InitialiseSafety()
    {
        DemoMode.Changed += OnLicenceChanged;
    }

    /// <summary>
    /// What is being recovered from right now, as far as the app's own writes are concerned. Volumes,
    /// whole disks, saved images and linked images all reduce to the devices, volumes and files written
    /// here, so the log, the confirmation token, the preview vault, the saved state files and the crash
    /// report all refuse to go back onto a drive that is in the middle of being read.
    /// </summary>
    /// <remarks>
    /// An image's segment files are what lets a part file be told apart from any other file on disk; a
    /// <see cref="VolumeChoice"/> keeps none of that, so they are remembered here instead.
    /// </remarks>
    internal static RecoverySource SourceOf(VolumeChoice? choice)
    {
        // No drive chosen gives an empty source, which blocks nothing.
        if (choice is null)
            return RecoverySource.None;

        var target = choice.Target;
        // Starts from every disk the target is read from, then adds its own disk number and the
        // chosen disk's, each only once, so a disk listed twice still appears once in the source.
        var disks = new List<int>(target.SourceDiskNumbers);
        // A negative disk number means the target has no device of its own, such as an image, so
        // it adds nothing here.
        if (target.DiskNumber >= 0 && !disks.Contains(target.DiskNumber)) disks.Add(target.DiskNumber);
        if (choice.Disk is { Number: >= 0 } disk && !disks.Contains(disk.Number))
            disks.Add(disk.Number);

        var roots = new List<string>();
        // Normalises a letter given as "E", "E:" or "E:\" to the same root "E:\", so the safety
        // check compares like with like.
        if (target.DriveLetter is { Length: > 0 } letter)
            roots.Add(letter.TrimEnd('\\', ':') + ":\\");

        var hosts = new List<string>();
        // An image split into segments is guarded by every segment; only an image with no segment
        // list falls back to its single path, and an empty path adds nothing.
        if (target.Kind == ScanTargetKind.ImageFile)
        {
            if (target.ImageSegments is { Count: > 0 } segments)
                hosts.AddRange(segments);
            else if (target.ImagePath.Length > 0)
                hosts.Add(target.ImagePath);
        }

        // An assembled target is built from several images, and each member file is refused as a
        // place to write.
        if (target.Kind == ScanTargetKind.VirtualVolume)
            hosts.AddRange(target.MemberImagePaths);

        // The vault file for this choice, kept against the object itself.
        if (VaultFiles.TryGetValue(choice, out var vaultFile))
            hosts.Add(vaultFile);

        // The three lists together are what every write of the app's own files is checked against.
        return new RecoverySource { DiskNumbers = disks, VolumeRoots = roots, HostFiles = hosts };
    }

    private static void RememberVaultFile(VolumeChoice choice, string path)
        => VaultFiles.AddOrUpdate(choice, path);

    /// <summary>
    /// What the drive currently chosen is, refused by anything that would write onto it. A whole disk
    /// contributes its own device, every volume on it and any image it is being read from; that is what
    /// keeps the log, the confirmation token, the preview vault and a saved scan off a disk being imaged.
    /// </summary>
    public RecoverySource CurrentSource => SourceOf(SelectedVolume);

    /// <summary>
    /// Re-tells the safety guard where the app would put its own files, since those files depend on which
    /// drive is being scanned.
    /// </summary>
    private void OnSourceChanged()
    {
        var source = CurrentSource;
        // Set before the app-data check so that anything writing from here on is judged against
        // the new drive.
        SafeLocations.ActiveSource = source;

        var holding = false;
        // An unknown source cannot hold the app's folder, so the hold is lifted rather than kept
        // from the previous drive.
        if (source.IsKnown)
        {
            var appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            holding = SafeLocations.Check(appData, source).IsBlocked;
        }

        // Logs only on the change from free to held, so choosing another volume on the same drive
        // does not repeat the message.
        if (holding && !_holdingAppData)
            AuditLog.Info("safety",
                "The drive being recovered holds DRE Pro's own folder. The log and settings are kept in memory until another drive is chosen or DRE Pro closes.");

        _holdingAppData = holding;
        // Always passed on, whether held or not, so choosing a different drive releases a hold the
        // previous one set.
        AppDataWriteHold.Set(this, holding);
    }

    /// <summary>
    /// Whether a file may be written at a path, judged by the folder it would go in: never on the drive
    /// being scanned.
    /// </summary>
    private bool MayWriteBeside(string path, VolumeChoice? volume)
    {
        // Resolved to a full path first so a relative name is judged against the folder it would
        // really land in.
        var full = Path.GetFullPath(path);

        // A path with no folder part, such as a drive root, is checked as it stands.
        var folder = Path.GetDirectoryName(full) ?? path;
        var check = SafeLocations.Check(folder, SourceOf(volume));
        if (!check.IsBlocked)
            return true;

        AuditLog.Warning("safety",
            $"'{folder}' is on the drive being scanned; nothing is written there. " + check.Detail);
        return false;
    }

    /// <summary>
    /// The folder the report may go in: the chosen destination's <c>Reports</c> folder when that one will take
    /// a file, otherwise one somewhere else. Returns <c>null</c> when no folder is available and the operator
    /// turns the offer of one down - never the drive being recovered.
    /// </summary>
    private async Task<string?> ResolveReportFolderAsync()
    {
        var source = CurrentSource;

        // The destination is used only when it is set and is not on the drive being recovered;
        // otherwise the operator is offered a folder elsewhere.
        if (!string.IsNullOrWhiteSpace(Destination)
            && !(await SafeLocations.CheckAsync(Destination, source)).IsBlocked)
            return ReportFolder;

        var chosen = await SafeLocations.PickFolderAsync(
            "Choose Where To Save The Report — Not On The Drive Being Recovered", source);
        // A folder picked here gets a Reports subfolder, matching the layout used under the
        // destination.
        return chosen is null ? null : Path.Combine(chosen, "Reports");
    }

    /// <summary>Whether the app is running without a licence, so that the interface can say so.</summary>
    public bool IsDemoMode => DemoMode.IsDemo;

    /// <summary>Whether previewed files carry a watermark.</summary>
    public bool IsPreviewWatermarked => DemoMode.Gate.WatermarksPreview;

    /// <summary>Whether previewing files is disabled.</summary>
    public bool IsPreviewLocked => !DemoMode.Allows(ProductFeature.Preview);

    /// <summary>Whether the file details end in a sentence about why previewing is unavailable.</summary>
    public bool ShowPreviewLock => IsPreviewLocked && SelectedFile is not null && PreviewTab != "Info";

    private void OnLicenceChanged()
    {
        Raise(nameof(IsDemoMode));
        Raise(nameof(IsPreviewWatermarked));
        Raise(nameof(IsPreviewLocked));
        Raise(nameof(ShowPreviewLock));
        Raise(nameof(ShowNoPreview));
        Raise(nameof(ShowPreviewContent));

        // Once previewing is locked, any preview being loaded is cancelled and the cached
        // thumbnails dropped, so nothing loaded under the old licence stays on screen.
        if (IsPreviewLocked)
        {
            _previewCancellation?.Cancel();
            ResetPreview();
            _thumbnails.Clear();
        }
        else if (SelectedFile is { } selected && (IsPreviewOpen || IsPreviewMaximized))
            LoadPreviewAsync(selected);

        // Recovery, report and saved-scan commands depend on the licence, so their enabled state
        // is asked for again.
        CommandManager.InvalidateRequerySuggested();
    }

    /// <summary>
    /// Whether the licence allows recovering; when it does not, says why.
    /// </summary>
    private bool MayRecover()
    {
        if (DemoMode.Allows(ProductFeature.RecoverFiles))
            return true;

        // The explanation dialog is left to run on its own; the caller only needs the refusal.
        _ = DemoMode.ShowLockedAsync(ProductFeature.RecoverFiles);
        return false;
    }

    // ----- running a scan ---------------------------------------------------

    /// <summary>Asks where to save the last scan's report and writes it there.</summary>
    public System.Windows.Input.ICommand ExportScanReportCommand =>
        _exportScanReportCommand ??= new RelayCommand(
            async _ => await ExportScanReportAsync(),
            _ => _lastScan is not null && !IsScanning);

    /// <summary>
    /// Writes a standalone HTML scan report, off the drive that was scanned, and opens it in the browser.
    /// </summary>
    private async Task ExportScanReportAsync()
    {
        // Checked again here because the command can fire after its enabled state was last asked
        // for.
        if (_lastScan is not { } scan || IsScanning)
            return;

        if (!await DemoMode.EnsureAsync(ProductFeature.ExportListing))
            return;

        var title = SelectedVolume?.ReportTitle ?? scan.FileSystem;

        var dialog = new SaveFileDialog
        {
            Title = Loc.T("Export HTML Report — On A Different Drive From The One Scanned"),
            Filter = $"{Loc.T("HTML Report")} (*.html)|*.html",
            FileName = $"Scan Report {SafeFolderName(title)} {DateTime.Now:yyyy-MM-dd HHmm}.html",
        };

        // Taken once, so the dialog and the writer judge the same drive even if the selection
        // changes meanwhile.
        var source = CurrentSource;
        var file = await SafeLocations.PickSaveFileAsync(dialog, source);
        if (file is null)
            return;

        // The listed files and the unlisted ones together.
        var rows = Files.Concat(_unlisted).ToArray();
        var warnings = ReportWarnings();
        var mode = _lastMode;

        var cancel = new CancellationTokenSource();
        try
        {
            using var busy = BusyService.Begin("Writing the report…", null, cancel);
            var count = rows.Length;

            try
            {
                var check = await Task.Run(() =>
                    ScanReport.Export(scan, mode, title, file, source, warnings, cancellation: cancel.Token), cancel.Token);
                // The writer checks the target again itself; a blocked result means nothing was
                // written.
                if (check.IsBlocked)
                {
                    ToastService.Show(Loc.T(check.Headline), Tone.Danger);
                    return;
                }

                AuditLog.Info("report", $"Scan report of {count:N0} files written to '{file}'.");
                ToastService.Show(Loc.F("Report saved to {0}", file), Tone.Success);

                try
                {
                    // The report is already saved when this runs, so a failure to open it is only
                    // logged.
                    Process.Start(new ProcessStartInfo(file) { UseShellExecute = true });
                }
                catch (Exception reason) when (reason is Win32Exception or InvalidOperationException)
                {
                    AuditLog.Warning("report", "The report was saved but could not be opened: " + reason.Message);
                }
            }
            catch (OperationCanceledException)
            {
                AuditLog.Info("report", "The scan report was cancelled; nothing was saved.");
                ToastService.Show(Loc.T("The report was cancelled. Nothing was saved."), Tone.Info);
            }
            catch (Exception reason) when (reason is IOException or UnauthorizedAccessException
                                               or OutOfMemoryException or ArgumentException)
            {
                AuditLog.Error("report", $"The scan report could not be written to '{file}': {reason}");
                ToastService.Show(reason is OutOfMemoryException
                        ? Loc.T("The report is too large for the memory free on this PC. Close other programs and try again.")
                        : Loc.F("The report could not be saved: {0}", UiError.Text(reason, "app")),
                    Tone.Danger);
            }
        }
        finally
        {
            cancel.Dispose();
        }
    }

    /// <summary>
    /// Statements recorded with the scan results, carried into the report next to the files they describe.
    /// Only statements the drive itself supports are listed: a warning that says a drive is broken is never
    /// inferred from the scan.
    /// </summary>
    private List<string> ReportWarnings()
    {
        var warnings = new List<string>();

        if (_driveWasUnstable)
            warnings.Add(
                "Reads of the drive kept failing or stalling during this scan. If the data matters, consult a professional data recovery specialist before the drive is read again.");

        // Health and TRIM warnings come only from what the disk reports about itself.
        if (SelectedVolume?.Disk is { } disk)
        {
            if (disk.Health is DeviceHealthState.Warning or DeviceHealthState.Critical)
                warnings.Add(disk.Health == DeviceHealthState.Critical
                    ? "The drive reports its own health as critical. Copy what matters off it, or image it, before anything else."
                    : "The drive reports a health warning. Image it before scanning it again.");

            warnings.AddRange(disk.HealthDetail.Warnings);

            // Compared with true because the TRIM state can be unknown, and an unknown state adds
            // no warning.
            if (disk.TrimEnabled == true)
                warnings.Add(
                    "This is a solid-state drive with TRIM enabled, which clears deleted data by itself. Deleted files on it are often unrecoverable.");
        }

        return warnings;
    }


    // =========================================================================
    // Saved scans: stopping and resuming a scan, on any of its steps
    // =========================================================================
    //
    // A scan of a whole drive against a slow card reader can run for hours. Its checkpoint is kept in a file,
    // either one the operator has chosen or one DRE Pro manages, so the scan can be picked up again where it
    // stopped rather than starting over.

    /// <summary>
    /// Every command and value the stopping and resuming controls use. Called once, building the
    /// view-model.
    /// </summary>
    private void InitialiseScanState()
    {
        ChooseStateFileCommand = new RelayCommand(
            async _ => await ChooseStateFileAsync(),
            _ => !IsScanning);

        UseManagedStateFileCommand = new RelayCommand(
            _ =>
            {
                // Clearing the choice sends the next scan to the managed folder.
                _chosenStateFile = null;
                RaiseStateFile();
            },
            _ => !IsScanning && _chosenStateFile is not null);

        OpenStateFolderCommand = new RelayCommand(
            _ => OpenInExplorer(Path.GetDirectoryName(StateFileForDisplay)),
            _ => Path.GetDirectoryName(StateFileForDisplay) is { } folder && Directory.Exists(folder));
    }

    /// <summary>Asks for somewhere to keep this scan's progress.</summary>
    public ICommand ChooseStateFileCommand { get; private set; } = null!;
    /// <summary>Goes back to keeping this scan's progress where DRE Pro keeps its own.</summary>
    public ICommand UseManagedStateFileCommand { get; private set; } = null!;
    /// <summary>Opens the folder the scan's progress file is kept in.</summary>
    public ICommand OpenStateFolderCommand { get; private set; } = null!;

    /// <summary>Where the scan's progress will be kept, as shown to the operator.</summary>
    public string StateFileText => _chosenStateFile ?? Loc.F("Kept By DRE Pro In {0}", _store.Folder);

    /// <summary>Whether the operator has chosen where to keep the progress, rather than using the managed folder.</summary>
    public bool HasChosenStateFile => _chosenStateFile is not null;

    /// <summary>The progress file in use, else the one chosen, else the managed folder.</summary>
    public string StateFileForDisplay => _stateFile ?? _chosenStateFile ?? _store.Folder;

    /// <summary>Whether the scan being shown has a progress file on a drive.</summary>
    public bool HasStateFile => _stateFile is not null && File.Exists(_stateFile);

    /// <summary>Where the progress of the scan being shown is kept.</summary>
    public string StateFileNote => _stateFile is null
        ? ""
        : Loc.F("Progress Saved To {0}", _stateFile);

    private void RaiseStateFile()
    {
        Raise(nameof(StateFileText));
        Raise(nameof(HasChosenStateFile));
        Raise(nameof(StateFileForDisplay));
        Raise(nameof(HasStateFile));
        Raise(nameof(StateFileNote));
        CommandManager.InvalidateRequerySuggested();
    }

    private async Task ChooseStateFileAsync()
    {
        var dialog = new SaveFileDialog
        {
            Title = "Save This Scan's Progress To — Choose A Different Drive From The One Being Scanned",
            Filter = "DRE Pro Saved Scan (*.drpscan)|*.drpscan",
            FileName = $"{SafeFolderName(SelectedVolume?.CardTitle ?? "Scan")} {DateTime.Now:yyyy-MM-dd HHmm}.drpscan",
            OverwritePrompt = true,
        };

        var source = CurrentSource;
        var chosen = await SafeLocations.PickSaveFileAsync(dialog, source);
        if (chosen is null)
            return;

        _chosenStateFile = chosen;
        RaiseStateFile();
    }

    /// <summary>
    /// The file a scan should carry its progress in: the file being resumed from, then the operator's
    /// choice, then the managed one.
    /// </summary>
    private string StateFileFor(ScanCheckpoint? resumeFrom, Guid id)
        => resumeFrom is not null ? _resumePath ?? _chosenStateFile ?? _store.PathFor(id)
         : _chosenStateFile ?? _store.PathFor(id);

    /// <summary>Writes a checkpoint to its file.</summary>
    private void WriteState(ScanCheckpoint checkpoint, string path)
        => _store.SaveAs(checkpoint, path);

    /// <summary>
    /// Keeps the most recent saved scans in DRE Pro's own folder, and removes the rest.
    /// </summary>
    private void PruneManagedStateFiles()
    {
        // Held back while the app's own folder sits on the drive being scanned.
        if (AppDataWriteHold.IsHeld)
            return;

        try
        {
            if (!Directory.Exists(_store.Folder))
                return;

            // Newest first by last write, so the ManagedStateFilesKept most recent stay and every
            // older one is deleted.
            foreach (var file in new DirectoryInfo(_store.Folder)
                         .GetFiles("*.drpscan")
                         .OrderByDescending(f => f.LastWriteTimeUtc)
                         .Skip(ManagedStateFilesKept))
            {
                _store.DeleteFiles(file.FullName);
            }
        }
        catch (Exception reason) when (reason is IOException or UnauthorizedAccessException)
        {
            AuditLog.Debug("scan", "Old saved scan files could not all be removed: " + reason.Message);
        }
    }

    /// <summary>Whether the most recent scan has progress saved to resume from, on any of its steps.</summary>
    public bool ShowResumeScan => _lastCheckpoint is { IsFinished: false }
                                  && _resumeRefusal is null
                                  && !IsScanning
                                  && !IsRecovering;

    /// <summary>Whether the saved scan can be resumed.</summary>
    public bool SavedScanCanResume => ShowResumeScan;

    /// <summary>The sentence explaining a saved scan that cannot be resumed.</summary>
    private static string RefusalText(ResumeRefusedException refusal) => refusal.Reason switch
    {
        ResumeRefusal.DifferentSize =>
            Loc.F(
                "This scan was saved on a source of {0}, and this one is {1}. A saved scan's results only point at the right data on the source it was taken from, so it cannot be resumed here.",
                DestinationGuard.FormatBytes(refusal.SavedLength), DestinationGuard.FormatBytes(refusal.Length)),

        _ => Loc.T(
            "This image is not the one the saved scan was taken from: it is the same size, but its contents differ, so it is a different image or it has been written to since. The saved results would point at the wrong data. Start a new scan of this image instead."),
    };

    /// <summary>
    /// Anything to point out about the scan on screen: that what it found may have been overwritten since it was
    /// saved, and the settings a resumed scan carried on with where they differed from the ones asked for.
    /// </summary>
    public string ResumeNote
    {
        get
        {
            var scan = _lastScan;
            if (scan is null)
                return "";

            var parts = new List<string>();

            // This is a warning, which is why the note's tone turns amber only for this case.
            if (scan.SourceChangedSinceSave)
                parts.Add(Loc.T(
                    "This drive has changed since the scan was saved. Files found before the save may have been overwritten since, so preview them before recovering."));

            // Settings are listed as saved, not requested, because a resumed scan keeps its saved
            // settings.
            if (scan.ResumeDifferences.Count > 0)
                parts.Add(Loc.F(
                    "The scan carried on with the settings it was saved with, so the files it had already found stay complete: {0}.",
                    string.Join("; ", scan.ResumeDifferences.Select(DifferenceText))));

            return string.Join(" ", parts);
        }
    }

    /// <summary>Whether there is anything to point out about the current scan.</summary>
    public bool HasResumeNote => ResumeNote.Length > 0;

    /// <summary>The colour of the note: amber when the drive has changed since the scan was saved.</summary>
    public string ResumeNoteTone => _lastScan is { SourceChangedSinceSave: true } ? "Warning" : "";

    private void RaiseResumeNote()
    {
        Raise(nameof(ResumeNote));
        Raise(nameof(HasResumeNote));
        Raise(nameof(ResumeNoteTone));
    }

    /// <summary>One differing setting, as "name: saved value, not requested value".</summary>
    private static string DifferenceText(ResumeDifference difference) =>
        Loc.F("{0}: {1}, not {2}",
            SettingName(difference.Setting),
            SettingValue(difference.Setting, difference.Saved),
            SettingValue(difference.Setting, difference.Requested));

    /// <summary>The name of a scan setting as shown to the operator.</summary>
    private static string SettingName(ResumeSetting setting) => setting switch
    {
        ResumeSetting.Mode => Loc.T("Scan Type"),
        ResumeSetting.Categories => Loc.T("File Types"),
        ResumeSetting.IncludeExistingFiles => Loc.T("Existing Files Listed"),
        ResumeSetting.SignaturesOnly => Loc.T("RAW Scan"),
        ResumeSetting.CommonTypesOnly => Loc.T("Common File Types Only"),
        ResumeSetting.SectorAlignedCarving => Loc.T("Sector-Aligned Carving"),
        _ => Loc.T("Folder Scanned"),
    };

    /// <summary>A setting as the scan was run with it, rather than as a stored string.</summary>
    private static string SettingValue(ResumeSetting setting, string value) => setting switch
    {
        ResumeSetting.Mode => Loc.T(value == nameof(ScanMode.Deep) ? "Deep Scan" : "Quick Scan"),

        ResumeSetting.Categories => string.Join(", ",
            value.Split(", ").Select(
                category => Loc.T(category switch
                {
                    "Photo" => "Photos",
                    "Video" => "Videos",
                    "Document" => "Documents",
                    "Archive" => "Archives",
                    _ => category,
                }))),

        ResumeSetting.PathScope =>
            value == "Whole Source"
                ? Loc.T("Whole Source") : value,

        _ => Loc.T(value),
    };

    /// <summary>
    /// Picks the saved scan back up on the drive it was taken on.
    /// </summary>
    private async Task ResumeSavedScanAsync()
    {
        var checkpoint = _lastCheckpoint;
        if (checkpoint is null || checkpoint.IsFinished)
            return;

        if (!await DemoMode.EnsureAsync(ProductFeature.SaveScanFile))
            return;

        // The checkpoint records the drive it was taken on, so that drive is chosen again and the same kind
        // of scan is run.
        var volume = VolumeForSavedScan(checkpoint);
        // A saved scan is resumed only on the drive it was taken on; with that drive absent
        // nothing changes.
        if (volume is null)
        {
            ToastService.Show(
                Loc.F("The drive this scan was taken on ({0}) is not connected. Connect it, refresh the drives and resume again.", checkpoint.TargetTitle),
                Tone.Warning);
            return;
        }

        // The drive is selected before the scan so the safety source and the state file follow it.
        SelectedVolume = volume;

        // Keep carrying the progress in the file it was saved to.
        _resumePath ??= _stateFile;

        // The saved mode is used rather than the one on screen, because the saved results belong
        // to that mode.
        _lastModeRequested = checkpoint.Mode;
        AuditLog.Info("recover",
            $"Resuming scan {checkpoint.Id:N} on {checkpoint.TargetTitle} from {_resumePath ?? "its state file"}.");

        await ScanAsync(checkpoint.Mode, checkpoint, false);
    }

    /// <summary>Abandons the saved progress of the scan in the window without touching what it found.</summary>
    private async Task DiscardSavedScanAsync()
    {
        var checkpoint = _lastCheckpoint;
        if (checkpoint is null || checkpoint.IsFinished)
            return;

        var decision = await DialogService.ConfirmAsync(new ConfirmRequest
        {
            Title = "Discard Scan Progress?",
            Message = "The saved progress of this scan will be deleted.",
            Consequence =
                "The drive itself is not touched, and the files listed stay on screen until you start a new recovery. The scan can no longer be resumed.",
            PrimaryText = "Discard",
            IsDanger = true,
            Glyph = PackIconMaterialKind.TrashCanOutline,
        });

        if (!decision)
            return;

        var file = _stateFile;
        // A failed delete is reported, but the progress is still forgotten so the scan cannot be
        // resumed.
        if (file is not null && File.Exists(file) && !_store.DeleteFiles(file))
            ToastService.Show("The progress file could not be deleted. It may be open in another program.", Tone.Warning);

        AuditLog.Info("recover", "Scan progress discarded by the operator.");

        // Only the saved progress is dropped; the files already found stay listed.
        _lastCheckpoint = null;
        _stateFile = null;
        _resumePath = null;
        RaiseStateFile();
        RaiseLayout();
    }

    /// <summary>Asks for a saved scan file and opens it.</summary>
    private async Task OpenScanFileAsync()
    {
        if (!await DemoMode.EnsureAsync(ProductFeature.SaveScanFile))
            return;

        var dialog = new OpenFileDialog
        {
            Title = Loc.T("Resume Scan — Choose A Saved Scan"),
            Filter = "DRE Pro Saved Scan (*.drpscan)|*.drpscan",
            InitialDirectory = Directory.Exists(_store.Folder) ? _store.Folder : null,
            CheckFileExists = true,
        };

        // A cancelled dialog opens nothing.
        if (dialog.ShowDialog() != true)
            return;

        await OpenScanStateAsync(dialog.FileName);
    }
}
