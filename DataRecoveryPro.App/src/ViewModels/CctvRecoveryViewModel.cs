/*
 * Drives a screen that turns a chosen whole disk or disk image into a video recovery run. Sources
 * are filtered from the shared recover view model's volume list and rebuilt whenever that list
 * changes. Picking a source clears the old analysis, rechecks the destination and starts a
 * background first look, whose result fills Analysis and the volume rows. Every verdict, plan and
 * button state is derived from Analysis and re-raised together through RaiseState. Scanning, HTML
 * export and scan results stay with the recover view model; this class only reads them back for
 * the report and the export check.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using DataRecoveryPro.App.Controls;
using DataRecoveryPro.App.Localization;
using DataRecoveryPro.App.Services;
using DataRecoveryPro.Core.Devices;
using DataRecoveryPro.Core.Diagnostics;
using DataRecoveryPro.Core.Diagnosis;
using DataRecoveryPro.Core.Organizing.Cctv;
using DataRecoveryPro.Core.Safety;
using DataRecoveryPro.Core.Scanning;
using Microsoft.Win32;

namespace DataRecoveryPro.App.ViewModels;

/// <summary>
/// CCTV recovery: a source in, video exports out. Pick a disk or a DD image, let the disk
/// look at itself (partition table plus recorder signatures in a fixed number of samples), then scan:
/// a file system parse, or a scan by content. Nothing here is written to the source.
/// </summary>
public sealed class CctvRecoveryViewModel : ObservableObject
{
    private readonly RecoverViewModel _recover;
    private readonly Action<string> _navigate;

    /// <summary>Image files as well as the disks, never the volumes already taken from the vault.</summary>
    public ObservableCollection<VolumeChoice> Sources { get; } = [];

    public CctvRecoveryViewModel(RecoverViewModel recover, Action<string> navigate)
    {
        _recover = recover;
        _navigate = navigate;
        // Any refresh of the shared volume list, from whichever screen, rebuilds Sources here so
        // the two lists stay in step.
        _recover.Volumes.CollectionChanged += (_, _) => RefreshSources();

        OpenImageCommand = new RelayCommand(_ => OpenImage(), _ => !IsBusy);
        CreateImageCommand = new RelayCommand(_ => _navigate("Image"));
        RefreshCommand = new RelayCommand(_ => _recover.RefreshVolumesCommand.Execute(null), _ => !IsBusy);
        CancelLookCommand = new RelayCommand(_ => _lookCancellation?.Cancel(), _ => IsLooking);
        LookAgainCommand = new RelayCommand(_ => _ = LookAsync(), _ => SelectedSource is not null && !IsBusy);
        BrowseDestinationCommand = new RelayCommand(_ => BrowseDestination(), _ => !IsBusy);
        // A file system layout gets the combined scan and any other layout gets a content-only
        // scan; the raw command always scans by content and is enabled even for an unrecognised
        // layout, since CanStartRaw only needs an analysis.
        StartScanCommand = new RelayCommand(_ => _ = StartAsync(byContentOnly: !UsesFileSystem), _ => CanStart);
        StartRawCommand = new RelayCommand(_ => _ = StartAsync(byContentOnly: true), _ => CanStartRaw);
        ReportCommand = new RelayCommand(_ => _ = ReportAsync(), _ => Analysis is not null && !IsBusy);
        // Export is offered only when the recover screen's last scan was of this same source,
        // since ScanSummary returns null otherwise, and when the recover screen itself allows it.
        ExportHtmlCommand = new RelayCommand(_ => _recover.ExportScanReportCommand.Execute(null), _ => !IsBusy && ScanSummary() is not null && _recover.ExportScanReportCommand.CanExecute(null));
        // Clearing the selection goes through the setter, which also cancels a running look.
        DismissCommand = new RelayCommand(_ => SelectedSource = null);
        RefreshSources();
    }

    public ICommand OpenImageCommand { get; }
    public ICommand CreateImageCommand { get; }
    public ICommand RefreshCommand { get; }
    public ICommand CancelLookCommand { get; }
    public ICommand LookAgainCommand { get; }
    public ICommand BrowseDestinationCommand { get; }
    public ICommand StartScanCommand { get; }
    public ICommand StartRawCommand { get; }
    public ICommand ReportCommand { get; }
    public ICommand ExportHtmlCommand { get; }
    public ICommand DismissCommand { get; }

    public bool HasSources => Sources.Count > 0;

    public void EnsureSelection() => RefreshSources();

    private void RefreshSources()
    {
        var previous = SelectedSource;
        // Sources is cleared and refilled rather than patched, so the previous selection survives
        // only if the rebuilt list still contains it.
        Sources.Clear();
        foreach (var volume in _recover.Volumes)
        {
            var kind = volume.Target.Kind;
            // Only whole disks and image files qualify, and anything marked as coming from the
            // vault is left out even if it is one of those kinds.
            if ((kind is ScanTargetKind.WholeDisk or ScanTargetKind.ImageFile)
                && !volume.IsFromVault)
            {
                Sources.Add(volume);
            }
        }
        Raise(nameof(HasSources));
        if (previous is not null && !Sources.Contains(previous))
        {
            // Dropping a vanished source through the setter also cancels any look still running on
            // it.
            SelectedSource = null;
        }
    }

    private VolumeChoice? _selectedSource;

    public VolumeChoice? SelectedSource
    {
        get => _selectedSource;
        set
        {
            // Set returns false for an unchanged value, so choosing the same source again starts
            // no new look; LookAgainCommand exists for that case.
            if (!Set(ref _selectedSource, value)) return;
            Analysis = null;
            Raise(nameof(HasSource));
            CheckDestination();
            if (value is not null)
            {
                // Fire and forget: LookAsync turns cancellation and the read errors it expects
                // into LookError itself.
                _ = LookAsync();
            }
            else
            {
                _lookCancellation?.Cancel();
            }
        }
    }

    public bool HasSource => SelectedSource is not null;

    /// <summary>Browse for a disk image. The new Image volume is selected once the shared refresh has
    /// added it, so the user lands here with the file already chosen.</summary>
    private void OpenImage()
    {
        // The volume count before and after decides whether a file was actually opened; a
        // cancelled dialog leaves the count unchanged and the selection untouched.
        var before = _recover.Volumes.Count;
        _recover.OpenImageFileCommand.Execute(null);
        RefreshSources();
        if (_recover.Volumes.Count != before && _recover.SelectedVolume is { } volume
            && volume.Target?.Kind == ScanTargetKind.ImageFile && Sources.Contains(volume))
        {
            SelectedSource = volume;
        }
    }

    // ---- First look ----

    private CancellationTokenSource? _lookCancellation;
    /// <summary>Each start of a first look, so a slow one cannot overwrite the disk chosen since.</summary>
    private int _look;

    private bool _isLooking;

    public bool IsLooking
    {
        get => _isLooking;
        private set { if (Set(ref _isLooking, value)) RaiseState(); }
    }

    private int _samplesDone;
    /// <summary>
    /// Progress assumes a fixed 64 samples, the same count LookText shows; for example 16 samples
    /// done gives 0.25.
    /// </summary>
    public double LookProgress => _samplesDone / 64d;
    public string LookText => Loc.F("Looking at the disk… {0} of {1} samples", _samplesDone, 64);

    private string _lookError = "";
    public string LookError
    {
        get => _lookError;
        private set { if (Set(ref _lookError, value)) Raise(nameof(HasLookError)); }
    }
    public bool HasLookError => LookError.Length > 0;

    private CctvDiskAnalysis? _analysis;
    public ObservableCollection<CctvVolumeRow> VolumeRows { get; } = [];

    public CctvDiskAnalysis? Analysis
    {
        get => _analysis;
        private set
        {
            // This setter does not compare with the old value, so every assignment rebuilds the
            // rows and raises the full state.
            _analysis = value;
            VolumeRows.Clear();
            if (value is not null)
            {
                foreach (var volume in value.Volumes)
                {
                    // The dash replaces the index only for a single volume at index 0 on a disk
                    // with no partition scheme; one MBR partition at index 0 still shows "0".
                    // Encrypted is tested before Readable, so a volume marked as both shows
                    // Encrypted.
                    VolumeRows.Add(new CctvVolumeRow(
                        // "Whole disk, never partitioned" is not "volume 1" in its Windows sense;
                        // show what the user would call what was found instead.
                        volume.Index == 0 && value.Volumes.Count == 1 && value.Scheme == PartitionScheme.None ? "—" : volume.Index.ToString(),
                        volume.PartitionType,
                        volume.FileSystem,
                        DestinationGuard.FormatBytes(volume.Length),
                        Loc.T(volume.Encrypted ? "Encrypted" : volume.Readable ? "Read By DRE Pro" : "Not Read")));
                }
            }
            RaiseState();
        }
    }

    public bool HasAnalysis => Analysis is not null;

    /// <summary>A first look taken from the source itself, off the UI thread; a newer look or a
    /// cancellation leaves its result unused.</summary>
    private async Task LookAsync()
    {
        var source = SelectedSource;
        // No look is started while the recover screen is scanning, so the two never read the
        // source at once.
        if (source is null || _recover.IsScanning) return;

        _lookCancellation?.Cancel();
        var cancellation = _lookCancellation = new CancellationTokenSource();
        // Each look takes a new number. For example, look 1 starts, the user picks another disk
        // and look 2 starts; when look 1 returns, 1 != 2, so its result, error and busy flag are
        // all ignored.
        var look = ++_look;
        Analysis = null;
        LookError = "";
        _samplesDone = 0;
        Raise(nameof(LookProgress));
        Raise(nameof(LookText));
        IsLooking = true;

        // Progress<int> posts its callbacks to the synchronization context it was created on, so
        // the counter and its property changes are updated on the UI thread.
        var progress = new Progress<int>(done =>
        {
            if (look != _look) return;
            _samplesDone = done;
            Raise(nameof(LookProgress));
            Raise(nameof(LookText));
        });

        try
        {
            var result = await Task.Run(() =>
            {
                // A null reader becomes an IOException, which the filter below shows as LookError;
                // the handle is disposed whether the analysis returns or throws.
                var reader = ScanTargets.Open(source.Target, out var handle, cancellation.Token)
                    ?? throw new IOException(Loc.T("The source could not be opened for reading. Check that it is still connected."));
                try { return CctvDiskAnalyzer.Analyze(reader, progress, cancellation.Token); }
                finally { handle?.Dispose(); }
            }, cancellation.Token);
            // The selection may have changed during the await; only the latest look may publish
            // its analysis.
            if (look != _look) return;
            Analysis = result;
            AuditLog.Info("cctv", $"First look at a {(source.Target.Kind == ScanTargetKind.ImageFile ? "disk image" : "disk")}: {result.Layout}, {result.RecorderSignatures.Count} recorder signatures, {result.SamplesUnreadable} of {result.SamplesTaken} samples unreadable, {result.Took.TotalSeconds:0.0} s.");
        }
        catch (OperationCanceledException)
        {
            // Only the current look reports a stop; a look cancelled because a newer one replaced
            // it ends silently.
            if (look == _look) LookError = Loc.T("Stopped. Nothing was changed.");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException or ArgumentException)
        {
            if (look == _look) LookError = UiError.Text(ex);
        }
        finally
        {
            // The busy flag is cleared only by the latest look, so a superseded look cannot end
            // the busy state of the look that replaced it.
            if (look == _look) IsLooking = false;
        }
    }

    /// <summary>
    /// With no analysis, all four of these flags read false.
    /// </summary>
    public bool UsesFileSystem => Analysis?.Layout == CctvLayout.FileSystem;
    public bool IsUnrecognised => Analysis?.Layout == CctvLayout.Unrecognised;
    public bool IsRecognised => Analysis is not null && Analysis.Layout != CctvLayout.Unrecognised;
    public bool ManyReadErrors => Analysis?.ManyReadErrors ?? false;

    /// <summary>
    /// Case order matters: a recorder layout that carries a read index is matched first, then an
    /// unknown recorder, then any other recorder; what is left, including Unrecognised, falls to
    /// the last arm. Footage times are formatted with the invariant culture so they read the same
    /// in every language.
    /// </summary>
    public string VerdictText => Analysis switch
    {
        null => "",
        { Layout: CctvLayout.FileSystem } => Loc.T("A file system DRE Pro reads: folders and names are recovered, then recordings are grouped by camera and time."),
        { Layout: CctvLayout.RecorderFormat, HikvisionIndex: { } index }
            => index.FootageStart is { } start && index.FootageEnd is { } end
                ? Loc.F("A Hikvision recorder disk. Its index was read: {0} cameras, footage from {1} to {2}. Recordings are recovered by their content, and each is given its camera from the index.", index.Channels.Count(), start.ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture), end.ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture))
                : Loc.F("A Hikvision recorder disk. Its index was read: {0} cameras. Recordings are recovered by their content, and each is given its camera from the index.", index.Channels.Count()),
        { Layout: CctvLayout.RecorderFormat, Recorder: CctvRecorder.Unknown }
            => Loc.T("No file system DRE Pro reads, but recording streams are on the disk: recordings are recovered by their content."),
        { Layout: CctvLayout.RecorderFormat } analysis => Loc.F("A {0} recorder disk format. Its index is not read; recordings are recovered by their content.", analysis.Recorder),
        _ => Loc.T("Neither a file system DRE Pro reads nor any recording stream in the samples taken.")
    };

    /// <summary>
    /// A missing analysis and an unrecognised layout both map to the warning brush.
    /// </summary>
    public string VerdictBrushKey => Analysis?.Layout switch
    {
        CctvLayout.FileSystem => "SuccessBrush",
        CctvLayout.RecorderFormat => "PrimaryBrush",
        _ => "WarningBrush"
    };

    public string SizeText => Analysis is { } a ? DestinationGuard.FormatBytes(a.Length) : "";
    /// <summary>
    /// No analysis gives an empty text; any scheme other than MBR or GPT, None included, reads as
    /// no partition table.
    /// </summary>
    public string PartitionText => Analysis?.Scheme switch
    {
        PartitionScheme.Mbr => "MBR",
        PartitionScheme.Gpt => "GPT",
        null => "",
        _ => Loc.T("No Partition Table")
    };
    /// <summary>
    /// Distinct runs on the formatted text, so two signatures with the same recorder and text are
    /// listed once.
    /// </summary>
    public string RecorderText => Analysis is { } a
        ? (a.RecorderSignatures.Count == 0
            ? Loc.T("None Found")
            : string.Join(", ", a.RecorderSignatures.Select(s => s.Recorder == CctvRecorder.Unknown ? s.Text : $"{s.Recorder} ({s.Text})").Distinct()))
        : "";
    /// <summary>
    /// The list pattern matches any non-empty list of formats seen at least once, giving for
    /// example "H.264: 12 Of 64 Samples"; with none seen it names the sample count instead.
    /// </summary>
    public string StreamsText => Analysis is { } a
        ? (a.Streams.Where(s => s.Samples > 0).ToList() is [_, ..] hit
            ? string.Join(" · ", hit.Select(s => Loc.F("{0}: {1} Of {2} Samples", Loc.T(s.Format), s.Samples, a.SamplesTaken)))
            : Loc.F("None In {0} Samples", a.SamplesTaken))
        : "";

    public string ScanPlanText => Analysis?.Layout switch
    {
        CctvLayout.FileSystem => Loc.T("Deep Scan, video only: the file system's own folders and names first, then every sector by content."),
        CctvLayout.RecorderFormat => Analysis?.HikvisionIndex is not null
            ? Loc.T("RAW scan, video only: every sector read for recordings by their content; then each is given its camera from the recorder's index.")
            : Loc.T("RAW scan, video only: every sector read for recordings by their content, since the recorder's own index is not read."),
        _ => ""
    };

    // ---- Destination ----

    private DestinationCheck? _destinationCheck;

    private string _destination = "";
    public string Destination
    {
        get => _destination;
        // A null assignment is stored as an empty string, which CheckDestination treats as no
        // destination.
        set { if (Set(ref _destination, value ?? "")) CheckDestination(); }
    }

    public string DestinationText => _destinationCheck is { } check ? Loc.T(check.Headline) : Loc.T("Choose a folder on a different drive.");
    public string DestinationBrushKey => _destinationCheck?.Verdict switch
    {
        DestinationVerdict.Safe => "SuccessBrush",
        DestinationVerdict.Caution => "WarningBrush",
        null => "TextSecondaryBrush",
        _ => "DangerBrush"
    };

    /// <summary>
    /// Safe and Caution both allow a start; any other verdict, or no check at all, blocks it.
    /// </summary>
    private bool DestinationOk => _destinationCheck?.Verdict is DestinationVerdict.Safe or DestinationVerdict.Caution;

    private void CheckDestination()
    {
        // No check is made until both a folder and a source exist; the guard is given the source
        // so it can judge the folder against it.
        _destinationCheck = Destination.Length == 0 || SelectedSource is null
            ? null
            : new DestinationGuard().Check(Destination, RecoverViewModel.SourceOf(SelectedSource), null);
        Raise(nameof(DestinationText));
        Raise(nameof(DestinationBrushKey));
        RaiseState();
    }

    private void BrowseDestination()
    {
        var dialog = new OpenFolderDialog { Title = Loc.T("Where Should The Recordings Be Saved?") };
        // ShowDialog returns a nullable bool; only an explicit true changes the destination.
        if (dialog.ShowDialog() == true) Destination = dialog.FolderName;
    }

    // ---- Scan ----

    private bool IsBusy => IsLooking || _recover.IsScanning || _recover.IsRecovering;

    /// <summary>
    /// The normal scan needs a recognised layout, while the raw scan accepts any finished analysis;
    /// both need a usable destination and nothing else running.
    /// </summary>
    public bool CanStart => IsRecognised && !IsBusy && DestinationOk;
    public bool CanStartRaw => HasAnalysis && !IsBusy && DestinationOk;
    public string StartText => Loc.T(UsesFileSystem ? "Start CCTV Scan" : "Start CCTV Scan By Content");

    /// <summary>
    /// Configure the shared recover screen for a video scan and run it, then take the user there.
    /// The existing machinery does the scanning, the video filter and the exports.
    /// </summary>
    private async Task StartAsync(bool byContentOnly)
    {
        var source = SelectedSource;
        if (source is null) return;
        AuditLog.Info("cctv", "CCTV scan started (" + (byContentOnly ? "by content" : "file system and content") + ").");
        // The user is taken to the recover screen before the scan is awaited, so progress is
        // watched there; state is raised once the scan returns so the buttons here re-enable.
        _navigate("Recover");
        await _recover.StartCctvScanAsync(source, byContentOnly, Destination);
        RaiseState();
    }

    // ---- Diagnostic report ----

    private async Task ReportAsync()
    {
        var analysis = Analysis;
        var source = SelectedSource;
        if (analysis is null || source is null) return;
        // For an image the extension is trimmed and upper-cased, so "disk.dd" is described as
        // "Disk image (DD)"; the scan summary is null unless the last scan was of this source.
        var context = new CctvReportContext(
            $"{Services.AppInfo.VersionText} (build {Services.AppInfo.Build})",
            Environment.OSVersion.Version.ToString(),
            source.Target.Kind == ScanTargetKind.ImageFile
                ? $"Disk image ({Path.GetExtension(source.Target.ImagePath).TrimStart('.').ToUpperInvariant()})"
                : "Physical disk",
            ScanSummary());
        // The full version, built with true, is what the dialog shows; the secondary choice
        // recomposes with false.
        var full = CctvDiagnosticReport.Compose(analysis, context, true);

        var choice = await DialogService.ChooseAsync(new ConfirmRequest
        {
            Title = "Review The Diagnostic Report",
            Message = "This is everything the report holds. Nothing is sent from here: save it, then email it to ZalriRio support with the recorder's make and model.",
            Document = full,
            PrimaryText = "Save Report…",
            SecondaryText = "Save Without Hex Samples…",
            CancelText = "Cancel",
            Glyph = MahApps.Metro.IconPacks.PackIconMaterialKind.FileDocumentOutline
        });
        // Only Cancel stops here; Primary saves the version already shown and any other choice
        // saves the recomposed one.
        if (choice == DialogChoice.Cancel) return;
        var text = choice == DialogChoice.Primary ? full : CctvDiagnosticReport.Compose(analysis, context, false);

        var dialog = new SaveFileDialog
        {
            Title = Loc.T("Save The Diagnostic Report"),
            FileName = $"DRE Pro CCTV diagnostic {DateTime.Now:yyyy-MM-dd HHmm}.txt",
            Filter = "Text (*.txt)|*.txt"
        };
        if (dialog.ShowDialog() != true) return;
        try
        {
            // Only file errors of these two kinds become a warning toast; the report stays
            // unsaved.
            await File.WriteAllTextAsync(dialog.FileName, text);
            ToastService.Show(Loc.T("Diagnostic report saved."), Tone.Success);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            ToastService.Show(Loc.F("The report could not be saved: {0}", UiError.Text(ex)), Tone.Warning);
        }
    }

    private CctvScanSummary? ScanSummary()
    {
        var result = _recover.LastScanResult;
        // Reference equality ties the summary to the same volume instance, so a scan of another
        // source is never reported as this one's.
        if (result is null || !ReferenceEquals(_recover.SelectedVolume, SelectedSource)) return null;
        // Video files are counted separately from the total so the summary can show both.
        var videos = result.Files.Count(f => f.Category == FileCategory.Video);
        return new CctvScanSummary(_recover.LastScanMode, result.FileSystem, result.Files.Count, videos,
            _recover.RecordingsWithCameraOrTime, result.ReadErrors, result.Cancelled, result.Duration);
    }

    private void RaiseState()
    {
        Raise(nameof(IsLooking));
        Raise(nameof(HasAnalysis));
        Raise(nameof(UsesFileSystem));
        Raise(nameof(IsUnrecognised));
        Raise(nameof(IsRecognised));
        Raise(nameof(ManyReadErrors));
        Raise(nameof(VerdictText));
        Raise(nameof(VerdictBrushKey));
        Raise(nameof(SizeText));
        Raise(nameof(PartitionText));
        Raise(nameof(RecorderText));
        Raise(nameof(StreamsText));
        Raise(nameof(ScanPlanText));
        Raise(nameof(CanStart));
        Raise(nameof(CanStartRaw));
        Raise(nameof(StartText));
        // Asks WPF to query every command's CanExecute again, since the predicates read state that
        // has no change event of its own.
        CommandManager.InvalidateRequerySuggested();
    }
}
