/*
 * Runs a four-step WPF wizard that copies a chosen drive, partition or mounted volume into a disk
 * image file. The source list is a filtered, sorted view over the recover page's volumes. Picking
 * a source, folder or layout restarts a debounced destination check. That check runs off the UI
 * thread and drops any result a newer check has overtaken. Format, split, naming and compression
 * choices build a fresh ImageLayout on every read and are saved to AppSettings on each change.
 * StartAsync checks the folder again, offers to resume or replace, then runs DiskImager on a
 * worker thread with a per-run pause gate and cancellation source that its finally block disposes.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;
using DataRecoveryPro.App.Localization;
using DataRecoveryPro.App.Services;
using DataRecoveryPro.Core.Devices;
using DataRecoveryPro.Core.Devices.Scsi;
using DataRecoveryPro.Core.Diagnostics;
using DataRecoveryPro.Core.Imaging;
using DataRecoveryPro.Core.Integrity;
using DataRecoveryPro.Core.Licensing;
using DataRecoveryPro.Core.Recovery;
using DataRecoveryPro.Core.Safety;
using DataRecoveryPro.Core.Scanning;
using MahApps.Metro.IconPacks;

namespace DataRecoveryPro.App;

public sealed partial class ImagingViewModel : ObservableObject
{
    // ------------------------------------------------- wizard

    public ObservableCollection<WizardStep> Steps { get; } = new()
    {
        new WizardStep(1, "Select Source", "Choose The Drive To Image"),
        new WizardStep(2, "Select Destination", "Choose Where To Save"),
        new WizardStep(3, "Configure", "Set Imaging Options"),
        new WizardStep(4, "Start", "Create Disk Image"),
    };

    /// <summary>
    /// The main view model: its Recover page supplies the volume list and loading flag, it reports
    /// elevation, and ScanImage switches its current page.
    /// </summary>
    private readonly MainViewModel _shell;

    // Waiting this long after the last keystroke means a folder typed letter by letter is checked once,
    // when it is done, instead of once per letter.
    private readonly DispatcherTimer _destinationDebounce;
    /// <summary>
    /// Created fresh by StartAsync for each run and disposed and nulled in its finally block;
    /// StopCommand and the unstable-drive dialog cancel through it, and the null-conditional calls
    /// make them do nothing between runs.
    /// </summary>
    private CancellationTokenSource? _cancellation;
    /// <summary>
    /// The gate shared by DiskImager, the stability monitor and the pause button for one run;
    /// AskAboutUnstableDriveAsync compares it with the gate it was given, so a dialog that outlives
    /// its run changes nothing.
    /// </summary>
    private ScanPauseGate? _pause;

    /// <summary>
    /// The order matters: Sources and the commands come first, then the timer the setters restart,
    /// then the default folder, and InitFormats must run before anything reads SelectedFormat,
    /// whose backing field is null until then.
    /// </summary>
    public ImagingViewModel(MainViewModel shell)
    {
        _shell = shell;

        // The drives come from the recover wizard's list. This page shows them through a view of its own,
        // which can filter and sort without changing the list itself.
        var sources = new ListCollectionView(shell.Recover.Volumes)
        {
            Filter = o => o is VolumeChoice c && c.Target.Kind is ScanTargetKind.DriveLetter or ScanTargetKind.DiskPartition or ScanTargetKind.WholeDisk,
        };
        Sources = sources;
        // Sorting descending on a boolean puts the primary cards first; cards with equal flags
        // then follow CardSortKey in ascending order.
        sources.SortDescriptions.Add(new SortDescription(nameof(VolumeChoice.IsPrimaryCard), ListSortDirection.Descending));
        sources.SortDescriptions.Add(new SortDescription(nameof(VolumeChoice.CardSortKey), ListSortDirection.Ascending));

        SelectSourceCommand = new RelayCommand(p =>
        {
            // Clicks are ignored while a copy runs, so the source cannot change under DiskImager;
            // the setter also suggests a file name and restarts the destination check.
            if (p is VolumeChoice c && !IsRunning) SelectedSource = c;
        });
        // Next clamps at step 4 and is enabled per step by CanGoNext; Back clamps at step 1 and is
        // disabled on step 1 and during a run.
        NextCommand = new RelayCommand(_ => Step = Math.Min(4, Step + 1), _ => CanGoNext);
        BackCommand = new RelayCommand(_ => Step = Math.Max(1, Step - 1), _ => Step > 1 && !IsRunning);
        // Cancel clears the source and any result and returns to step 1; it is disabled mid-run so
        // it cannot discard a live copy's state.
        CancelCommand = new RelayCommand(_ => ResetWizard(), _ => !IsRunning);
        BrowseCommand = new RelayCommand(async _ => await BrowseAsync(), _ => !IsRunning);
        StartCommand = new RelayCommand(async _ => await StartAsync(), _ => CanStart);
        PauseCommand = new RelayCommand(_ => TogglePause(), _ => IsRunning);
        // Stop only requests cancellation; the state is cleared by StartAsync's finally block once
        // DiskImager returns.
        StopCommand = new RelayCommand(_ => _cancellation?.Cancel(), _ => IsRunning);
        // Scanning needs a finished image path and no running copy, because ScanImage hands the
        // file to the recover page and leaves this page.
        ScanImageCommand = new RelayCommand(_ => ScanImage(), _ => LastImagePath is not null && !IsRunning);
        OpenImageFolderCommand = new RelayCommand(_ => OpenFolder(), _ => LastImagePath is not null);
        ToggleAdvancedCommand = new RelayCommand(_ => ShowAdvanced = !ShowAdvanced);

        // Each setter that affects the destination calls Stop then Start, which pushes the tick
        // back by the full interval; only a pause of this length lets it fire.
        _destinationDebounce = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(350) };
        // Stopping inside Tick makes the timer fire once per burst of changes; the check is not
        // awaited, and _checkVersion sorts out checks that overlap.
        _destinationDebounce.Tick += (_, _) => { _destinationDebounce.Stop(); _ = CheckDestinationAsync(); };

        // Start on the drive with the most room that is not the system drive.
        _destinationFolder = _suggestedFolder = DefaultFolder();

        // Saved choices are written to the backing fields directly rather than through the
        // setters, so nothing is raised or saved back to settings while the page is being built.
        InitFormats();

        // The sources follow the recover wizard's list, so this page is told when it is re-read.
        Sources.CollectionChanged += (_, _) => RaiseSourceStates();
        // Loading can finish without the filtered list changing, so the loading and empty
        // placeholders are also refreshed when IsLoadingVolumes changes.
        shell.Recover.PropertyChanged += (_, e) =>
        {
            // Only this one property matters here; other changes on the recover page are ignored.
            if (e.PropertyName == nameof(RecoverViewModel.IsLoadingVolumes)) RaiseSourceStates();
        };

        // The wizard's own strings. The live readouts keep the function that produced their last value,
        // so a translation made after the run finished still reaches the figures on screen.
        Loc.LanguageChanged += OnLanguageChanged;
    }

    /// <summary>
    /// Each property raised here is built through Loc when it is read or from a stored function, so
    /// raising it makes WPF read it again in the new language.
    /// </summary>
    private void OnLanguageChanged()
    {
        Raise(nameof(SourceDisk));
        Raise(nameof(OptionsSummary));
        Raise(nameof(FormatHint));
        Raise(nameof(SplitHint));
        Raise(nameof(EstimatedSizeText));
        Raise(nameof(SavedAsText));
        Raise(nameof(FormatSummary));
        Raise(nameof(DestinationMessage));
        Raise(nameof(Stage));
        Raise(nameof(DoneText));
        Raise(nameof(SpeedText));
        Raise(nameof(RemainingText));
        Raise(nameof(ResultText));
    }

    public ICommand SelectSourceCommand { get; }
    public ICommand NextCommand { get; }
    public ICommand BackCommand { get; }
    public ICommand CancelCommand { get; }
    public ICommand BrowseCommand { get; }
    public ICommand StartCommand { get; }
    public ICommand PauseCommand { get; }
    public ICommand StopCommand { get; }
    public ICommand ScanImageCommand { get; }
    public ICommand OpenImageFolderCommand { get; }
    public ICommand ToggleAdvancedCommand { get; }

    /// <summary>Every drive, partition and mounted volume the wizard can read.</summary>
    public ICollectionView Sources { get; }

    private int _step = 1;
    /// <summary>
    /// The wizard's current page, kept between 1 and 4 by the Next and Back commands.
    /// </summary>
    public int Step
    {
        get => _step;
        set
        {
            // Set returns false when the value is unchanged, so re-setting the same step skips the
            // refresh below.
            if (!Set(ref _step, value)) return;
            // Each WizardStep works out from the current number whether it is done, current or
            // still to come.
            foreach (var s in Steps) s.MoveTo(value);
            Raise(nameof(IsSourceStep)); Raise(nameof(IsDestinationStep));
            Raise(nameof(IsConfigureStep)); Raise(nameof(IsStartStep)); Raise(nameof(NextText));
            // Arriving on the destination page checks at once instead of waiting for the debounce,
            // so its message is current from the start.
            if (value == 2) _ = CheckDestinationAsync();
            // WPF only asks CanExecute again when told to, and Next, Back and Start all depend on
            // the step.
            CommandManager.InvalidateRequerySuggested();
        }
    }

    public bool IsSourceStep => Step == 1;
    public bool IsDestinationStep => Step == 2;
    public bool IsConfigureStep => Step == 3;
    public bool IsStartStep => Step == 4;
    /// <summary>
    /// Step 3 reads Review because step 4 is the summary with the Start button.
    /// </summary>
    public string NextText => Step == 3 ? "Review" : "Next";

    /// <summary>
    /// Step &lt; 4 disables Next on the last page; step 3 always allows it through the default arm,
    /// since its options have no invalid state.
    /// </summary>
    private bool CanGoNext => !IsRunning && Step < 4 && Step switch
    {
        1 => SelectedSource is not null,
        // The name and the place are checked as typed, and the copy waits for a place that is safe to
        // save the image to rather than simply one that exists.
        2 => !DestinationBlocked && FileName.Trim().Length > 0,
        _ => true,
    };

    private bool _showAdvanced;
    public bool ShowAdvanced
    {
        get => _showAdvanced;
        set => Set(ref _showAdvanced, value);
    }

    // ------------------------------------------------- source

    private VolumeChoice? _selectedSource;
    /// <summary>
    /// The source to image; the setter moves the card highlight, suggests a file name and schedules
    /// a destination check.
    /// </summary>
    public VolumeChoice? SelectedSource
    {
        get => _selectedSource;
        set
        {
            var previous = _selectedSource;
            // Set rejects an equal value, so the highlight, name and timer below only react to a
            // real change.
            if (!Set(ref _selectedSource, value)) return;
            // The highlight moves from the previous card to the new one, so at most one card that
            // was chosen here shows as the imaging source.
            if (previous is not null) previous.IsImagingSource = false;
            if (value is not null) value.IsImagingSource = true;

            // A new source replaces any typed name with a fresh suggestion; clearing the source
            // clears the name, which blocks Next on step 2.
            FileName = value is null ? "" : SuggestFileName(value);
            RaiseSource();
            // The destination check depends on the source, because the guard refuses a folder on
            // the drive being read.
            _destinationDebounce.Stop();
            _destinationDebounce.Start();
            CommandManager.InvalidateRequerySuggested();
        }
    }

    /// <summary>
    /// Raises every property derived from SelectedSource, including the SAS ones, since a new
    /// source can change the image length and the SAS hints.
    /// </summary>
    private void RaiseSource()
    {
        Raise(nameof(HasSource)); Raise(nameof(SourceName)); Raise(nameof(SourceFileSystem));
        Raise(nameof(SourceSize)); Raise(nameof(SourceUsed)); Raise(nameof(SourceFree));
        Raise(nameof(SourceDisk)); Raise(nameof(SourceHealth)); Raise(nameof(SourceHealthBrushKey));
        Raise(nameof(SourceKind)); Raise(nameof(SplitHint));
        Raise(nameof(EstimatedSizeText));
        Raise(nameof(SavedAsText)); RaiseSas();
    }

    public bool HasSource => SelectedSource is not null;
    public string SourceName => SelectedSource?.CardTitle ?? "—";
    public string SourceFileSystem => SelectedSource?.CardSubtitle ?? "—";
    public string SourceSize => SelectedSource?.SizeText ?? "—";

    /// <summary>
    /// Used space and its share of the volume; for example a 500 GB volume with 125 GB free shows
    /// 375 GB (75%).
    /// </summary>
    public string SourceUsed
    {
        get
        {
            var v = SelectedSource?.Volume;
            // The "is not > 0" pattern catches a missing volume, a missing size and a zero size,
            // which guards the division below; unknown free space also shows a dash.
            if (v?.SizeInBytes is not > 0 || v.FreeBytes is not { } free) return "—";
            return $"{DestinationGuard.FormatBytes(v.SizeInBytes.Value - free)} ({(double)(v.SizeInBytes.Value - free) / v.SizeInBytes.Value:P0})";
        }
    }

    public string SourceFree
    {
        get
        {
            var v = SelectedSource?.Volume;
            if (v?.SizeInBytes is not > 0 || v.FreeBytes is not { } free) return "—";
            return $"{DestinationGuard.FormatBytes(free)} ({(double)free / v.SizeInBytes.Value:P0})";
        }
    }

    /// <summary>
    /// Built through Loc.F when read, which is why OnLanguageChanged raises it.
    /// </summary>
    public string SourceDisk => SelectedSource?.Disk is { } d ? Loc.F("Disk {0} · {1}", d.Number, d.Model) : "—";

    public string SourceKind => SelectedSource?.Target.Kind switch
    {
        ScanTargetKind.WholeDisk => "Whole Disk, Every Sector",
        ScanTargetKind.DiskPartition => "One Partition",
        ScanTargetKind.DriveLetter => "Mounted Volume",
        _ => "—",
    };

    public string SourceHealth => SelectedSource?.Disk?.Health switch
    {
        DeviceHealthState.Healthy => "Healthy",
        DeviceHealthState.Warning => "Warning",
        DeviceHealthState.Critical => "Failing",
        null => "—",
        _ => "Unknown",
    };

    /// <summary>
    /// Resource keys the view looks up: the health colour follows the same cases as SourceHealth,
    /// with unknown and missing both grey.
    /// </summary>
    public string SourceHealthBrushKey => SelectedSource?.Disk?.Health switch
    {
        DeviceHealthState.Healthy => "SuccessBrush",
        DeviceHealthState.Warning => "WarningBrush",
        DeviceHealthState.Critical => "DangerBrush",
        _ => "TextTertiaryBrush",
    };

    /// <summary>
    /// Selects the partition that starts at the given offset on a disk, or the whole disk when no offset
    /// is given or no partition is found there, and goes back to the first step.
    /// </summary>
    public void SelectSource(int diskNumber, long? partitionOffset)
    {
        // While a copy runs the source is left alone.
        if (IsRunning) return;
        var volumes = _shell.Recover.Volumes;
        // A partition matches when its start is within 1 MiB of the given offset: an offset of
        // 1,048,576 matches a partition at 1,049,000, since the difference of 424 is under
        // 1,048,576.
        var choice = partitionOffset is { } offset
            ? volumes.FirstOrDefault(v => v.DiskNumber == diskNumber && v.Target.Kind == ScanTargetKind.DiskPartition
                                          && Math.Abs(v.Target.StartOffset - offset) < 1024 * 1024)
            : null;
        // With no offset, or no partition near it, the whole disk is chosen; when neither is
        // listed SelectedSource becomes null.
        choice ??= volumes.FirstOrDefault(v => v.DiskNumber == diskNumber && v.Target.Kind == ScanTargetKind.WholeDisk);
        SelectedSource = choice;
        // Returning to the first step shows the selection on the source page.
        Step = 1;
    }

    /// <summary>
    /// Called when the recover wizard's drive list has been (re)read. If the drive being imaged is no
    /// longer listed, the selection is dropped; nothing changes while a copy is running.
    /// </summary>
    public void OnDevicesChanged()
    {
        // A running copy keeps its source even if the list is re-read under it.
        if (IsRunning) return;

        var source = SelectedSource;
        // Contains uses the collection's equality for VolumeChoice; a source missing from the new
        // list is dropped so a vanished drive cannot be imaged.
        if (source is not null && !_shell.Recover.Volumes.Contains(source))
        {
            SelectedSource = null;
        }

        // Refresh applies the filter and sort again to the re-read list.
        Sources.Refresh();
        RaiseSourceStates();
    }

    /// <summary>
    /// The two flags cannot both be true: the recover page's loading flag decides between the
    /// spinner and the "no drives" message.
    /// </summary>
    public bool IsLoadingSources => _shell.Recover.IsLoadingVolumes && Sources.IsEmpty;
    public bool ShowNoSources => !_shell.Recover.IsLoadingVolumes && Sources.IsEmpty;
    public bool NeedsElevation => !_shell.IsElevated;

    private void RaiseSourceStates()
    {
        Raise(nameof(IsLoadingSources));
        Raise(nameof(ShowNoSources));
    }

    // ------------------------------------------------- destination

    private string _destinationFolder = "";
    /// <summary>
    /// The folder the image goes in; it is debounced and then checked, and null becomes an empty
    /// string.
    /// </summary>
    public string DestinationFolder
    {
        get => _destinationFolder;
        set
        {
            // Null is stored as an empty string so ImagePath and the checks never see null.
            if (!Set(ref _destinationFolder, value ?? "")) return;
            Raise(nameof(ImagePath)); Raise(nameof(ImageFileName)); Raise(nameof(SavedAsText));
            // Restarting the timer on each change means a folder typed letter by letter is checked
            // once, after typing stops.
            _destinationDebounce.Stop(); _destinationDebounce.Start();
        }
    }

    private string _fileName = "";
    /// <summary>
    /// The name starts no destination check of its own; it only changes ImagePath and the Next and
    /// Start conditions, which the requery below refreshes.
    /// </summary>
    public string FileName
    {
        get => _fileName;
        set
        {
            if (!Set(ref _fileName, value ?? "")) return;
            Raise(nameof(ImagePath)); Raise(nameof(ImageFileName)); Raise(nameof(SavedAsText));
            CommandManager.InvalidateRequerySuggested();
        }
    }

    /// <summary>The whole path being written, which is what the safety check inspects.</summary>
    public string ImagePath
    {
        get
        {
            // A blank or all-space name gives an empty path, which CanStart treats as nothing to
            // write.
            var name = FileName.Trim();
            if (name.Length == 0) return "";
            // The layout builds the final path from the folder and the trimmed name.
            try { return Layout.PathFor(DestinationFolder, name); }
            catch (ArgumentException) { return ""; }   // a name holding a c:/ style segment is not one to act on
        }
    }

    public string ImageFileName => Path.GetFileName(ImagePath);

    /// <summary>
    /// Held as a function so that a language change re-translates the message on screen.
    /// </summary>
    private Func<string> _destinationMessage =
        () => Loc.T("Choose a folder on a different drive.");
    public string DestinationMessage => _destinationMessage();

    private void SetDestinationMessage(Func<string> message)
    {
        _destinationMessage = message;
        Raise(nameof(DestinationMessage));
    }

    /// <summary>
    /// The Trim drops the joining space when the detail is empty.
    /// </summary>
    private static string Describe(DestinationCheck check)
        => $"{Loc.S(check.Headline)} {Loc.S(check.Detail)}".Trim();

    /// <summary>A fixed phrase built at run time, which only the literal table can translate.</summary>
    private static string Exact(string text) => Loc.Instance.TranslateExact(text);

    /// <summary>
    /// The colour of the destination message, chosen from the last check's verdict.
    /// </summary>
    private string _destinationBrushKey = "TextSecondaryBrush";
    public string DestinationBrushKey
    {
        get => _destinationBrushKey;
        private set => Set(ref _destinationBrushKey, value);
    }

    /// <summary>
    /// Starts blocked, so Next on step 2 stays disabled until a check has passed.
    /// </summary>
    private bool _destinationBlocked = true;
    public bool DestinationBlocked
    {
        get => _destinationBlocked;
        private set { if (Set(ref _destinationBlocked, value)) CommandManager.InvalidateRequerySuggested(); }
    }
    /// <summary>The folder this page suggested itself, so a blocked suggestion can be replaced by a better one.</summary>
    private string _suggestedFolder = "";

    /// <summary>
    /// Each check takes the next number; a check applies its result only if no newer one has
    /// started. When checks 5 and 6 overlap and 5 finishes last, it sees 6 and returns without
    /// touching the screen.
    /// </summary>
    private int _checkVersion;

    /// <summary>
    /// Validates the destination for the current source and layout, shows the verdict, and can move
    /// a blocked suggested folder to a better drive.
    /// </summary>
    private async Task CheckDestinationAsync()
    {
        var version = ++_checkVersion;   // a response that comes back late finds another check under way

        var source = SelectedSource;
        // A missing source or folder blocks at once, without reading any drive.
        if (source is null || string.IsNullOrWhiteSpace(DestinationFolder))
        {
            // The message is re-read from the live SelectedSource, which matches the captured
            // source here since nothing has been awaited yet.
            SetDestinationMessage(SelectedSource is null
                ? () => Loc.T("Choose a source drive first.")
                : () => Loc.T("Choose a folder on a different drive."));
            DestinationBrushKey = "TextSecondaryBrush";
            DestinationBlocked = true;
            return;
        }

        // The folder, length, layout and source are captured on the UI thread, because the worker
        // below must not read view-model state that can change under it.
        var folder = DestinationFolder;
        var length = ImageLength;
        var layout = Layout;
        // A length of zero or less means the size is unknown, so the guard is given no space
        // requirement.
        long? needed = length <= 0 ? null : layout.SpaceNeeded(length);
        var from = RecoverViewModel.SourceOf(source);

        DestinationCheck check;
        try
        {
            // The busy scope is disposed when the worker finishes or throws.
            using (BusyService.Begin("Checking the destination drive…", folder, null))
            {
                // The checks read the destination drive, so they leave the UI thread.
                check = await Task.Run(() =>
                {
                    // The destination guard runs first, and its block wins; after that a SAS
                    // block, then a format or FAT32 block, and otherwise the guard's own verdict,
                    // which may be a caution.
                    var guarded = new DestinationGuard().Check(folder, from, needed);
                    if (guarded.IsBlocked) return guarded;
                    return SasCheck(layout) ?? FormatCheck(folder, layout, length) ?? guarded;
                });
            }
        }
        catch (Exception ex)
        {
            // A check that throws counts as blocked, so a folder that cannot be inspected is never
            // accepted.
            check = new DestinationCheck(DestinationVerdict.Blocked, "The destination could not be checked.", UiError.Text(ex, "app"));
        }

        // A newer check has started; its result, not this one, goes on screen.
        if (version != _checkVersion) return;

        // When the folder this page suggested will not do, the safe drive with the most free space is
        // offered instead.
        if (check.IsBlocked && string.Equals(folder, _suggestedFolder, StringComparison.OrdinalIgnoreCase))
        {
            var places = await SafeLocations.SafeDrivesAsync(from);
            // The version is tested again because SafeDrivesAsync was awaited and a newer check
            // may have started meanwhile.
            if (places is { Count: > 0 } && version == _checkVersion)
            {
                // TryFreeSpace gives 0 for a drive that cannot be read, so such drives sort last.
                var best = places
                    .Select(root => (Root: root, Free: TryFreeSpace(root)))
                    .OrderByDescending(d => d.Free)
                    .Select(d => d.Root)
                    .FirstOrDefault();
                if (best is not null)
                {
                    _suggestedFolder = Path.Combine(best, "Disk Images");
                    DestinationFolder = _suggestedFolder;
                    return;   // setting the folder starts a check of its own
                }
            }
        }

        // The message, block flag and colour are set only for the latest check.
        SetDestinationMessage(() => Describe(check));
        DestinationBlocked = check.IsBlocked;
        DestinationBrushKey = check.Verdict switch
        {
            DestinationVerdict.Caution => "WarningBrush",
            DestinationVerdict.Blocked => "DangerBrush",
            _ => "SuccessBrush",
        };
    }

    /// <summary>
    /// Opens a folder picker that is given the source so the pick can be checked against it,
    /// starting in the current folder when that folder exists.
    /// </summary>
    private async Task BrowseAsync()
    {
        var chosen = await SafeLocations.PickFolderAsync(
            Loc.T("Choose Where To Save The Disk Image — Must Be A Different Drive"),
            RecoverViewModel.SourceOf(SelectedSource), Directory.Exists(DestinationFolder) ? DestinationFolder : null);
        // A cancelled picker returns null and leaves the folder as it was.
        if (chosen is not null) DestinationFolder = chosen;
    }

    /// <summary>
    /// The folder offered first: the fixed or removable drive with the most space free that is not the
    /// system drive, under its own "Disk Images" folder.
    /// </summary>
    private static string DefaultFolder()
    {
        // Suggests a folder on a non-system fixed or removable drive; an empty result makes the
        // destination check ask for a folder.
        try
        {
            // Falls back to "C:" when the variable is not set.
            var system = Environment.GetEnvironmentVariable("SystemDrive") ?? "C:";
            var drive = DriveInfo.GetDrives()
                .Where(d => d.IsReady && d.DriveType is DriveType.Fixed or DriveType.Removable
                            && !d.Name.StartsWith(system, StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(d => d.AvailableFreeSpace)
                .FirstOrDefault();
            // With no candidate drive the result is empty, which CheckDestinationAsync treats as
            // no folder chosen.
            return drive is null ? "" : Path.Combine(drive.RootDirectory.FullName, "Disk Images");
        }
        catch (IOException) { return ""; }
    }

    /// <summary>Free space on a drive, which is what choosing the largest candidate turns on.</summary>
    private static long TryFreeSpace(string root)
    {
        // A drive that is not ready counts as having no free space instead of throwing.
        try { var d = new DriveInfo(root); return d.IsReady ? d.AvailableFreeSpace : 0; }
        catch (IOException) { return 0; }
    }

    /// <summary>
    /// A sensible file name: the source's title with anything a file system refuses replaced, and the
    /// date and time added.
    /// </summary>
    private static string SuggestFileName(VolumeChoice source)
    {
        // A card title of "Data (E:)" turns ':' into '-' to give "Data (E-)", then spaces become
        // dashes and the brackets go, giving "Data-E-", to which a stamp of the local date and
        // time to the minute is added.
        var basis = source.CardTitle;
        foreach (var c in Path.GetInvalidFileNameChars()) basis = basis.Replace(c, '-');
        basis = basis.Replace(' ', '-').Replace("(", "").Replace(")", "");
        return $"{basis}-{DateTime.Now:yyyyMMdd-HHmm}";
    }

    // ------------------------------------------------- options

    private bool _computeHash = true;
    /// <summary>
    /// Turning checksums off also turns verification off, since verifying checks the image against
    /// its checksums.
    /// </summary>
    public bool ComputeHash
    {
        get => _computeHash;
        set
        {
            if (!Set(ref _computeHash, value)) return;
            // Together with VerifyAfter's setter this keeps the rule that VerifyAfter is only true
            // when ComputeHash is.
            if (!value) VerifyAfter = false;
            Raise(nameof(OptionsSummary));
        }
    }

    /// <summary>The checksums to compute. At least one always stays chosen.</summary>
    public bool UseMd5
    {
        get => HasHash(HashKinds.Md5);
        set => ToggleHash(HashKinds.Md5, value);
    }

    public bool UseSha1
    {
        get => HasHash(HashKinds.Sha1);
        set => ToggleHash(HashKinds.Sha1, value);
    }

    public bool UseSha256
    {
        get => HasHash(HashKinds.Sha256);
        set => ToggleHash(HashKinds.Sha256, value);
    }

    public bool UseSha512
    {
        get => HasHash(HashKinds.Sha512);
        set => ToggleHash(HashKinds.Sha512, value);
    }

    private bool HasHash(HashKinds kind) => (_hashes & kind) != 0;

    /// <summary>
    /// Adds or removes one checksum kind, within the demo's limits and without ever leaving the set
    /// empty.
    /// </summary>
    private void ToggleHash(HashKinds kind, bool on)
    {
        // In the demo only SHA-256 can be switched on; any other kind shows the locked prompt,
        // which is not awaited, and stays off.
        if (on && kind != HashKinds.Sha256 && !DemoMode.Allows(ProductFeature.Hashing))
        {
            _ = DemoMode.ShowLockedAsync(ProductFeature.Hashing);
            on = false;
        }
        // A change that would leave no checksum at all is refused, so the last kind chosen cannot
        // be cleared.
        var next = on ? _hashes | kind : _hashes & ~kind;
        if (next != HashKinds.None) _hashes = next;
        // All four boxes are raised even for one change, so a refused click snaps its box back to
        // the stored value.
        foreach (var name in new[] { nameof(UseMd5), nameof(UseSha1), nameof(UseSha256), nameof(UseSha512), nameof(OptionsSummary) })
        {
            Raise(name);
        }
    }

    /// <summary>
    /// Flags of the chosen checksum kinds; SHA-256 alone to start.
    /// </summary>
    private HashKinds _hashes = HashKinds.Sha256;

    /// <summary>Replaces the chosen checksums, as when the demo no longer allows the ones kept from before.</summary>
    private void ToggleHashes(HashKinds only)
    {
        // Assigned directly, without the demo check or the rule that one kind must stay chosen, so
        // callers pass a non-empty set.
        _hashes = only;
        foreach (var name in new[] { nameof(UseMd5), nameof(UseSha1), nameof(UseSha256), nameof(UseSha512), nameof(OptionsSummary) })
        {
            Raise(name);
        }
    }

    /// <summary>
    /// For the EWF format MD5 and SHA-1 are always listed alongside the chosen kinds.
    /// </summary>
    private string HashNames => string.Join(", ",
        HashKind.Each(IsEwf ? _hashes | HashKinds.Md5 | HashKinds.Sha1 : _hashes).Select(HashKind.Name));

    private bool _verifyAfter = true;
    public bool VerifyAfter
    {
        get => _verifyAfter;
        set
        {
            if (!Set(ref _verifyAfter, value)) return;
            // Verifying needs checksums, so turning verification on also turns ComputeHash on.
            if (value) ComputeHash = true;
            Raise(nameof(OptionsSummary));
        }
    }

    private bool _writeInfoFile = true;
    public bool WriteInfoFile
    {
        get => _writeInfoFile;
        set { if (Set(ref _writeInfoFile, value)) Raise(nameof(OptionsSummary)); }
    }

    /// <summary>
    /// Built through Loc when read, which is why OnLanguageChanged raises it.
    /// </summary>
    public string OptionsSummary => string.Join(" · ",
        ComputeHash ? Loc.F("Checksums: {0}", HashNames) : Loc.T("No Hash"),
        Loc.T(VerifyAfter ? "Verified After Creation" : "Not Verified"),
        Loc.T(WriteInfoFile ? "Image Record Saved" : "No Record"));

    private string _description = "";
    public string Description
    {
        get => _description;
        set => Set(ref _description, value ?? "");
    }

    // ------------------------------------------------- progress

    private bool _isRunning;
    public bool IsRunning
    {
        get => _isRunning;
        // Most commands depend on this flag, so a change asks WPF to query them again.
        private set
        {
            if (!Set(ref _isRunning, value)) return;
            Raise(nameof(ShowProgress));
            CommandManager.InvalidateRequerySuggested();
        }
    }

    /// <summary>
    /// Start needs the last step, a source, an unblocked destination and a usable path, and no run
    /// already going.
    /// </summary>
    private bool CanStart => !IsRunning && Step == 4 && SelectedSource is not null
                             && !DestinationBlocked && ImagePath.Length > 0;

    /// <summary>
    /// The progress panel stays visible after a run for as long as its result is shown.
    /// </summary>
    public bool ShowProgress => IsRunning || HasResult;

    private bool _isPaused;
    public bool IsPaused
    {
        get => _isPaused;
        private set
        {
            if (!Set(ref _isPaused, value)) return;
            Raise(nameof(PauseText)); Raise(nameof(PauseGlyph)); Raise(nameof(PauseStateText));
        }
    }

    public string PauseText => IsPaused ? "Resume" : "Pause";

    // The icon swaps rather than the label alone: a ring that goes an in-between colour holds no
    // legible colour for both states, and the symbol is what settles which one it currently is.
    public string PauseGlyph => IsPaused ? "Play" : "Pause";

    /// <summary>
    /// Paused wins over Finished, and Finished wins over Imaging.
    /// </summary>
    public string PauseStateText => IsPaused ? "Paused" : HasResult ? "Finished" : "Imaging";

    private double _progress;
    public double Progress
    {
        get => _progress;
        private set { if (Set(ref _progress, value)) Raise(nameof(PercentText)); }
    }

    /// <summary>
    /// A Progress of 0.4567 reads "45.7%".
    /// </summary>
    public string PercentText => $"{Progress * 100:0.0}%";

    // Held as the way to produce the words rather than as the words themselves, so that when the
    // interface changes language the line being shown is set out again in the new language.
    private Func<string> _stage = () => "";
    public string Stage => _stage();
    /// <summary>
    /// Stores the function that writes the stage line and raises Stage so the view reads it once.
    /// </summary>
    private void SetStage(Func<string> stage) { _stage = stage; Raise(nameof(Stage)); }

    private Func<string> _speedText = () => "—";
    public string SpeedText => _speedText();

    private string _elapsedText = "—";
    public string ElapsedText
    {
        get => _elapsedText;
        private set => Set(ref _elapsedText, value);
    }

    private Func<string> _remainingText = () => "—";
    public string RemainingText => _remainingText();

    private Func<string> _doneText = () => "—";
    public string DoneText => _doneText();

    private string _badText = "0";
    public string BadText
    {
        get => _badText;
        private set => Set(ref _badText, value);
    }

    private Func<string>? _result;
    /// <summary>
    /// An empty string when no run has ended since the last reset.
    /// </summary>
    public string ResultText => _result?.Invoke() ?? "";

    /// <summary>
    /// ResultText is always raised; the properties that depend on whether a result exists are
    /// raised only when that changes.
    /// </summary>
    private void SetResult(Func<string>? result)
    {
        var wasShown = HasResult;
        _result = result;
        Raise(nameof(ResultText));
        if (wasShown == HasResult) return;
        Raise(nameof(HasResult)); Raise(nameof(PauseStateText)); Raise(nameof(ShowProgress));
    }

    public bool HasResult => _result is not null;

    private string _resultBrushKey = "SuccessBrush";
    public string ResultBrushKey
    {
        get => _resultBrushKey;
        private set
        {
            if (!Set(ref _resultBrushKey, value)) return;
            Raise(nameof(ResultTone)); Raise(nameof(ResultGlyph));
        }
    }

    /// <summary>
    /// Tone and glyph both derive from the brush key, so setting ResultBrushKey alone recolours and
    /// re-icons the result.
    /// </summary>
    public string ResultTone => ResultBrushKey switch { "DangerBrush" => "Danger", "WarningBrush" => "Warning", _ => "Success" };
    public string ResultGlyph => ResultBrushKey switch
    {
        "DangerBrush" => "AlertCircleOutline",
        "WarningBrush" => "AlertOutline",
        _ => "CheckCircleOutline",
    };

    private string? _lastImagePath;
    public string? LastImagePath
    {
        get => _lastImagePath;
        // ScanImage and OpenFolder depend on this path, so a change asks WPF to query them again.
        private set { if (Set(ref _lastImagePath, value)) CommandManager.InvalidateRequerySuggested(); }
    }

    // ------------------------------------------------- imaging

    private async Task StartAsync()
    {
        // Checks, confirms and runs one imaging job, then reports how it ended and releases the
        // run's gate and token.
        var source = SelectedSource;
        if (source is null) return;
        // The licence check may refuse disk imaging outright, and then nothing happens.
        if (!await DemoMode.EnsureAsync(ProductFeature.DiskImaging)) return;
        // When the demo does not allow hashing, the checksums fall back to SHA-256 alone before
        // the run.
        if (!DemoMode.Allows(ProductFeature.Hashing) && _hashes != HashKinds.Sha256)
        {
            ToggleHashes(HashKinds.Sha256);
        }

        // Path, layout and length are read once here and used for the whole run.
        var path = ImagePath;
        var layout = Layout;
        var length = ImageLength;
        // The examiner's name is kept in settings for the next image.
        AppSettings.Current.ImageExaminer = Examiner.Trim();
        AppSettings.Current.Save();
        var from = RecoverViewModel.SourceOf(source);

        // The folder is checked once more, right before anything is written to it.
        var check = await SafeLocations.CheckAsync(Path.GetDirectoryName(Path.GetFullPath(path)) ?? path, from, null);
        // A block here is shown both as the destination message and as the run's result, and
        // nothing is written.
        if (check.IsBlocked)
        {
            SetDestinationMessage(() => Describe(check));
            DestinationBrushKey = "DangerBrush";
            DestinationBlocked = true;
            ResultBrushKey = "DangerBrush";
            SetResult(() => Describe(check));
            return;
        }

        var resume = false;
        // Non-null names an earlier unfinished image for this path, layout and length.
        var resumable = DiskImager.ResumableImage(path, layout, length);
        if (resumable is not null)
        {
            // A ".part" ending is hidden in the dialog: "Disk-E.img.part" shows as "Disk-E.img".
            var shown = resumable.EndsWith(".part", StringComparison.Ordinal)
                ? resumable[..^".part".Length]
                : resumable;
            var choice = await DialogService.ChooseAsync(new ConfirmRequest
            {
                Title = "Carry On The Stopped Image?",
                Message = Loc.F("An image of this name was stopped before it finished: {0}.", Path.GetFileName(shown)),
                Consequence = "Carry On reads only what is not in it yet, from the same drive. Start Again reads the whole drive again and replaces it.",
                PrimaryText = "Carry On",
                SecondaryText = "Start Again",
                Glyph = PackIconMaterialKind.Restore,
            });
            // Cancel abandons the start; Primary resumes and Secondary starts again.
            if (choice == DialogChoice.Cancel) return;
            resume = choice == DialogChoice.Primary;
        }

        // A resumed run skips this prompt, since writing into the existing image is the point;
        // Math.Max(1, length) still names the first file when the length is unknown.
        if (!resume && layout.AnyExists(path, Math.Max(1, length)))
        {
            // AnyExists has just reported a file for this path, so First finds one to name in the
            // dialog.
            var existing = layout.FilesFor(path, Math.Max(1, length)).First(File.Exists);
            var replace = await DialogService.ConfirmAsync(new ConfirmRequest
            {
                Title = "Replace The Existing Image?",
                Message = Loc.F("{0} already exists in this folder.", Path.GetFileName(existing)),
                Consequence = "The new image is written over it, and the old one is lost. To keep both, go back and give the new image another name.",
                PrimaryText = "Replace Image",
                IsDanger = true,
                Glyph = PackIconMaterialKind.AlertCircle,
            });
            if (!replace) return;
        }

        // The state from any earlier run is cleared before the worker starts.
        IsRunning = true;
        IsPaused = false;
        SetResult(null);
        Progress = 0;
        BadText = "0";
        SetStage(() => Loc.T("Opening the drive…"));
        LastImagePath = null;
        _cancellation = new CancellationTokenSource();
        _pause = new ScanPauseGate();
        // Token and gate are held in locals, so the worker keeps them even though the finally
        // block nulls the fields.
        var token = _cancellation.Token;
        var gate = _pause;

        var options = new ImagingOptions
        {
            ComputeHash = ComputeHash,
            Hashes = _hashes,
            VerifyAfter = VerifyAfter,
            WriteInfoFile = WriteInfoFile,
            Description = Description,
            Pause = gate,
            Resume = resume,
            Stability = StabilityMonitorFor(source, gate),
            Layout = layout,
        };

        // Progress<T> created here posts each report to the UI thread, so the callback can set
        // bound properties directly.
        var progress = new Progress<ImagingProgress>(p =>
        {
            // A total of zero shows 0% instead of dividing by zero.
            Progress = p.TotalBytes > 0 ? (double)p.BytesDone / p.TotalBytes : 0;
            var done = DestinationGuard.FormatBytes(p.BytesDone);
            var total = DestinationGuard.FormatBytes(p.TotalBytes);
            _doneText = () => Loc.F("{0} Of {1}", done, total);
            // 52,428,800 bytes per second reads "50.0 MB/s"; at zero speed the readout shows
            // Measuring instead.
            var speed = $"{p.BytesPerSecond / 1048576:0.0} MB/s";
            _speedText = p.BytesPerSecond > 0 ? () => speed : () => Loc.T("Measuring…");
            ElapsedText = RecoverViewModel.FormatDuration(p.Elapsed);
            // Time left is bytes remaining over speed: 1,048,576,000 bytes left at 104,857,600 per
            // second is 10 seconds.
            var remaining = p.BytesPerSecond > 0
                ? RecoverViewModel.FormatDuration(TimeSpan.FromSeconds((p.TotalBytes - p.BytesDone) / p.BytesPerSecond))
                : "";
            // Paused wins over the estimate, and no speed yet shows Calculating.
            _remainingText = p.IsPaused ? () => Loc.T("Paused")
                : p.BytesPerSecond > 0 ? () => remaining
                : () => Loc.T("Calculating…");
            Raise(nameof(DoneText));
            Raise(nameof(SpeedText));
            Raise(nameof(RemainingText));
            BadText = $"{p.UnreadableRegions:N0}";
            // The stage line goes in the order paused, verifying, second pass over unreadable
            // areas, then copying.
            SetStage(p.IsPaused ? () => Loc.T("Paused — the image so far is kept. Resume to carry on.")
                : p.IsVerifying ? () => Loc.T("Verifying — reading the image back and checking its hash…")
                : p.Pass == 2 ? () => Loc.T("Going back to the areas that would not read, from both ends…")
                : () => Loc.T("Copying every sector to the image…"));
        });

        // When the app's own data folder is on the drive being read, nothing is written there until the copy ends.
        var holdAppData = SafeLocations.Check(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), from, null).IsBlocked;
        // The hold is released in the finally block, whether the run succeeds, fails or is
        // stopped.
        if (holdAppData) AppDataWriteHold.Set(this, true);

        try
        {
            var result = await Task.Run(() =>
            {
                // The reader is opened on the worker, and whatever it owns is disposed in the
                // finally block even when Create throws.
                var reader = OpenImagingSource(source.Target, out var owned, token);
                try
                {
                    // A null reader turns into a refused-recovery error, which is caught below
                    // with its own message.
                    if (reader is null)
                    {
                        throw new RecoveryRefusedException("The drive could not be opened for reading.",
                            "It may have been unplugged, or it is failing to respond.");
                    }
                    // An unknown length falls back to the reader's own length.
                    return new DiskImager().Create(reader, length > 0 ? length : reader.Length, source.CardTitle,
                        source.DiskNumber, path, options, progress, token);
                }
                finally
                {
                    owned?.Dispose();
                }
            });

            // Set even for a failed or stopped run, so the partial file can still be opened or
            // scanned.
            LastImagePath = result.ImagePath;
            // A stopped run keeps the progress it reached; a finished one shows 100%.
            Progress = result.Cancelled ? Progress : 1;
            var written = DestinationGuard.FormatBytes(result.BytesWritten);
            var file = Path.GetFileName(result.ImagePath);
            // A failure is reported first, even if the run also counts as cancelled.
            var failure = result.Failure;
            if (failure is not null)
            {
                ResultBrushKey = "DangerBrush";
                SetResult(() => Exact(failure) + " " + Loc.F("{0} was written and kept as {1}; it is not a full copy of the drive. Free up space or choose another drive, then image again.", written, file));
            }
            else if (result.Cancelled)
            {
                ResultBrushKey = "WarningBrush";
                // A saved error map means the same source and name can carry the image on later.
                var canCarryOn = result.MapPath is not null;
                SetResult(() => Loc.F("Imaging stopped after {0}. What was copied is kept as {1}, named incomplete so it is never mistaken for a full copy of the drive.", written, file)
                                + (canCarryOn ? " " + Loc.T("Its error map is kept beside it: start again with the same drive and file name to carry it on from where it stopped.") : ""));
            }
            else
            {
                var verified = result.Verified;
                // A failed verification is red, unreadable regions are amber, and a clean read is
                // green.
                ResultBrushKey = verified == false ? "DangerBrush" : result.UnreadableRegions > 0 ? "WarningBrush" : "SuccessBrush";
                var duration = RecoverViewModel.FormatDuration(result.Duration);
                var regions = result.UnreadableRegions;
                var unreadable = DestinationGuard.FormatBytes(result.UnreadableBytes);
                // A result with no file list counts as one file.
                var fileCount = result.Files?.Count ?? 1;
                SetResult(() => Loc.F("Image created: {0} in {1}.", written, duration)
                                + (fileCount > 1 ? " " + Loc.F("It is {0:N0} files; open {1} to scan it.", fileCount, file) : "")
                                + " " + (regions > 0
                                    ? Loc.F("{0:N0} unreadable regions ({1}) were written as zeros.", regions, unreadable)
                                    : Loc.T("Every sector read."))
                                + (verified == true ? " " + Loc.T("Verified: the image matches its checksums.")
                                    : verified == false ? " " + Loc.T("Verification FAILED — the image does not match what was read.")
                                    : ""));
            }
            // The stage line follows the same order as the result: failed, then stopped, then
            // finished.
            SetStage(result.Failure is not null ? () => Loc.T("Failed.")
                : result.Cancelled ? () => Loc.T("Stopped.")
                : () => Loc.T("Finished."));
        }
        catch (RecoveryRefusedException ex)
        {
            // A refused start shows only the refusal's own text, with no generic prefix.
            ResultBrushKey = "DangerBrush";
            SetResult(() => Exact(UiError.Text(ex, "app")));
            SetStage(() => Loc.T("Imaging could not start."));
        }
        catch (Exception ex)
        {
            // Any other error is logged and shown as an unfinished run.
            AuditLog.Error("imaging", "Imaging failed: " + ex.Message);
            ResultBrushKey = "DangerBrush";
            SetResult(() => Loc.F("Imaging Could Not Finish: {0}", UiError.Text(ex, "app")));
            SetStage(() => Loc.T("Failed."));
        }
        finally
        {
            // Runs on every path; IsRunning goes false before the gate and token are disposed and
            // nulled.
            if (holdAppData) AppDataWriteHold.Set(this, false);
            IsRunning = false;
            IsPaused = false;
            _pause?.Dispose();
            _pause = null;
            _cancellation?.Dispose();
            _cancellation = null;
        }
    }

    /// <summary>Watches a drive's reads while it is imaged and pauses the copy when it starts to fail.</summary>
    private MediaStabilityMonitor? StabilityMonitorFor(VolumeChoice source, ScanPauseGate gate)
    {
        // Image files are not watched, so they get no monitor.
        if (source.Target.Kind is ScanTargetKind.ImageFile) return null;

        var monitor = new MediaStabilityMonitor(null);
        // The event may come from the worker thread: the copy is paused at once, and the dialog is
        // posted to the UI dispatcher.
        monitor.BecameUnstable += m =>
        {
            gate.Pause();
            Application.Current?.Dispatcher.InvokeAsync(() => AskAboutUnstableDriveAsync(m, gate));
        };
        return monitor;
    }

    /// <summary>
    /// Asks what to do once the copy has been paused for a failing drive.
    /// </summary>
    private async Task AskAboutUnstableDriveAsync(MediaStabilityMonitor monitor, ScanPauseGate gate)
    {
        // Tested before and after the dialog, so an answer that arrives after the run ended or a
        // new run began changes nothing.
        if (!IsRunning || _pause != gate) return;

        // The button shows Resume, which matches the gate the monitor has already paused.
        IsPaused = true;
        AuditLog.Warning("imaging", "The drive became unstable while it was imaged: " + monitor.Describe());
        var choice = await DialogService.ChooseAsync(new ConfirmRequest
        {
            Title = "This Drive Is Becoming Unstable",
            Message = "Reads of this drive keep failing or stalling, so imaging has been paused to protect it. What was copied is kept.",
            Consequence = "Continuing can make the damage worse. If the data matters, stop here and consult a professional data recovery specialist: the image so far and its error map are kept, and can be carried on later.",
            PrimaryText = "Stop And Keep The Image",
            SecondaryText = "Continue Anyway",
            CancelText = "Stay Paused",
            Glyph = PackIconMaterialKind.Alert,
        });
        if (!IsRunning || _pause != gate) return;

        switch (choice)
        {
            case DialogChoice.Primary:
                // Cancelling and then resuming wakes the paused worker so it can see the
                // cancellation and stop.
                _cancellation?.Cancel();
                gate.Resume();
                break;
            case DialogChoice.Secondary:
                // The monitor is told to continue before the copy resumes.
                monitor.ContinueAnyway();
                gate.Resume();
                IsPaused = false;
                break;
        }
    }

    private void TogglePause()
    {
        // Does nothing between runs, when no gate exists.
        if (_pause is null) return;
        // The gate's own state decides the direction; IsPaused follows it so the button and label
        // match.
        if (_pause.IsPaused)
        {
            _pause.Resume();
            IsPaused = false;
            return;
        }
        _pause.Pause();
        IsPaused = true;
    }

    private void ScanImage()
    {
        if (LastImagePath is null) return;
        // The finished image joins the recover page's list, and that page is shown.
        _shell.Recover.AddImageFile(LastImagePath);
        _shell.CurrentPage = "Recover";
    }

    /// <summary>Opens the folder, and the disk image inside it, selected.</summary>
    private void OpenFolder()
    {
        if (LastImagePath is null) return;
        // Explorer's /select switch opens the folder with the image highlighted; a failure is
        // logged instead of thrown.
        try { Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{LastImagePath}\"") { UseShellExecute = true }); }
        catch (Exception ex) { AuditLog.Warning("ui", "The image folder could not be opened: " + ex.Message); }
    }

    private void ResetWizard()
    {
        // Clearing the source also clears the file name and starts a destination check, through
        // the setter.
        SelectedSource = null;
        SetResult(null);
        Step = 1;
    }

    // ------------------------------------------------- format choice

    private const string RawGroup = "Raw Sector Image";
    private const string ForensicGroup = "Forensic Evidence File";
    private const string VirtualGroup = "Virtual Disk";
    private const string RawHint = "Every sector as it is on the drive, nothing added. Every recovery and forensic tool opens it.";

    /// <summary>
    /// One raw entry for each raw extension, then one entry for each other format; the others carry
    /// "img" as their raw extension.
    /// </summary>
    internal static readonly IReadOnlyList<ImageFormatChoice> FormatList =
    [
        .. ImageLayout.RawExtensions.Select(e => new ImageFormatChoice(RawGroup, "Raw Image", "." + e, RawHint, ImageFormat.Raw, e)),
        new ImageFormatChoice(ForensicGroup, "EnCase Evidence File", ".E01",
            "Compressed, with a checksum for every 32 KB and the image's MD5 and SHA-1 inside it. EnCase, FTK, X-Ways, Autopsy and other forensic tools open it.",
            ImageFormat.Ewf, "img"),
        new ImageFormatChoice(VirtualGroup, "Fixed VHD", ".vhd",
            "Windows attaches it from Disk Management, and Hyper-V runs it. Up to 2,040 GB.",
            ImageFormat.Vhd, "img"),
        new ImageFormatChoice(VirtualGroup, "Fixed VHDX", ".vhdx",
            "Windows 8 and later attach it, and Hyper-V runs it. Up to 64 TB.",
            ImageFormat.Vhdx, "img"),
        new ImageFormatChoice(VirtualGroup, "VMware VMDK", ".vmdk",
            "A small descriptor and the sectors beside it. VMware Workstation, ESXi and VirtualBox open it.",
            ImageFormat.Vmdk, "img"),
        new ImageFormatChoice(VirtualGroup, "VirtualBox VDI", ".vdi",
            "VirtualBox's own disk format, every block allocated.",
            ImageFormat.Vdi, "img"),
    ];

    /// <summary>
    /// Sizes are in MB; 4095 rather than 4096 keeps each piece under FAT32's largest file, which is
    /// one byte short of 4 GiB.
    /// </summary>
    public IReadOnlyList<SegmentSizeChoice> SegmentSizes { get; } =
    [
        new SegmentSizeChoice(650, "650 MB (CD)"),
        new SegmentSizeChoice(1024, "1 GB"),
        new SegmentSizeChoice(2048, "2 GB"),
        new SegmentSizeChoice(4095, "4 GB (FAT32)"),
        new SegmentSizeChoice(8192, "8 GB"),
        new SegmentSizeChoice(16384, "16 GB"),
        new SegmentSizeChoice(32768, "32 GB"),
    ];

    /// <summary>
    /// Index 0 is a single file and 1 is split, matching FileLayoutIndex.
    /// </summary>
    public IReadOnlyList<string> FileLayouts { get; } = ["Single File", "Split Into Segments"];

    /// <summary>
    /// The index is cast to EwfCompression in Layout, and the name is what settings store.
    /// </summary>
    public IReadOnlyList<string> Compressions { get; } = ["None", "Fast", "Best"];

    /// <summary>The formats that can be produced, grouped by kind.</summary>
    public ICollectionView Formats { get; private set; } = null!;

    private void InitFormats()
    {
        // The view groups the formats by their Group text for the format picker.
        var view = new ListCollectionView(FormatList.ToList());
        view.GroupDescriptions.Add(new PropertyGroupDescription(nameof(ImageFormatChoice.Group)));
        Formats = view;

        var settings = AppSettings.Current;

        // A saved format matches by its name, and a raw one also needs its extension; no match
        // falls back to the first entry.
        _format = FormatList.FirstOrDefault(f => f.Format.ToString() == settings.ImageFormat
            && (f.Format != ImageFormat.Raw || f.RawExtension == settings.ImageRawExtension)) ?? FormatList[0];
        // An unknown or zero saved size falls back to 2048 MB.
        _segmentSize = SegmentSizes.FirstOrDefault(z => z.Mb == settings.ImageSegmentMb)
            ?? SegmentSizes.First(z => z.Mb == 2048);
        // Settings store 0 MB for an unsplit image, so any positive size means splitting was on.
        _split = settings.ImageSegmentMb > 0;
        _segmentNaming = Math.Clamp(settings.ImageSegmentNaming, 0, 2);
        // An unknown saved name makes IndexOf return -1, which Math.Max turns into 0 (None).
        _compressionIndex = Math.Max(0, Array.IndexOf(new[] { "None", "Fast", "Best" }, settings.ImageCompression));
        _examiner = settings.ImageExaminer;
    }

    private ImageFormatChoice _format = null!;
    public ImageFormatChoice SelectedFormat
    {
        get => _format;
        set
        {
            // A null from the picker is ignored, since the code here reads SelectedFormat without
            // a null check.
            if (value is null || !Set(ref _format, value)) return;
            RaiseLayout();
        }
    }

    /// <summary>Whether the image is cut into several files.</summary>
    private bool _split;

    public int FileLayoutIndex
    {
        // A format that cannot split shows Single File, but _split is kept, so switching back to a
        // splittable format restores the choice.
        get => !CanSplit || !_split ? 0 : 1;
        set
        {
            // Any index other than 1 means a single file.
            var wantSplit = value == 1;
            if (_split == wantSplit) return;

            _split = wantSplit;
            Raise(nameof(FileLayoutIndex));
            RaiseLayout();
        }
    }

    private SegmentSizeChoice _segmentSize = null!;
    public SegmentSizeChoice SelectedSegmentSize
    {
        get => _segmentSize;
        set
        {
            if (value is null || !Set(ref _segmentSize, value)) return;
            RaiseLayout();
        }
    }

    private int _segmentNaming;
    public int SegmentNamingIndex
    {
        get => _segmentNaming;
        set
        {
            // Negative values are ignored and anything above 2 is capped at 2, the last naming
            // style.
            if (value < 0 || !Set(ref _segmentNaming, Math.Min(value, 2))) return;
            RaiseLayout();
        }
    }

    /// <summary>The ways a split raw image's files can be named.</summary>
    public IReadOnlyList<string> SegmentNamings
    {
        get
        {
            // The examples use the current raw extension: "img" gives "Disk.img.001".
            var raw = SelectedFormat.RawExtension;
            return
            [
                "Disk.001, Disk.002 (FTK Imager, dd)",
                $"Disk.{raw}.001, Disk.{raw}.002",
                $"Disk_001.{raw}, Disk_002.{raw}",
            ];
        }
    }

    /// <summary>
    /// Naming styles apply only to a split raw image.
    /// </summary>
    public bool ShowSegmentNaming => ShowSegmentSize && SelectedFormat.Format == ImageFormat.Raw;

    private int _compressionIndex = 1;
    public int CompressionIndex
    {
        get => _compressionIndex;
        set
        {
            // Out-of-range indexes are clamped to the three compression levels.
            if (!Set(ref _compressionIndex, Math.Clamp(value, 0, 2))) return;
            RaiseLayout();
        }
    }

    // ------------------------------------------------- the case record

    private string _caseNumber = "";
    public string CaseNumber
    {
        get => _caseNumber;
        set => Set(ref _caseNumber, value ?? "");
    }

    private string _evidenceNumber = "";
    public string EvidenceNumber
    {
        get => _evidenceNumber;
        set => Set(ref _evidenceNumber, value ?? "");
    }

    private string _examiner = "";
    public string Examiner
    {
        get => _examiner;
        set => Set(ref _examiner, value ?? "");
    }

    private string _notes = "";
    public string Notes
    {
        get => _notes;
        set => Set(ref _notes, value ?? "");
    }

    /// <summary>
    /// Whether the current format can be split at all, as ImageLayout decides it.
    /// </summary>
    public bool CanSplit => ImageLayout.CanSplit(SelectedFormat.Format);
    public bool IsEwf => SelectedFormat.Format == ImageFormat.Ewf;

    /// <summary>
    /// VMDK splits into extents of a fixed size, so it has no size picker.
    /// </summary>
    public bool ShowSegmentSize => CanSplit && _split && SelectedFormat.Format != ImageFormat.Vmdk;

    /// <summary>What Configure offers and what the image will be named with.</summary>
    public ImageLayout Layout => new()
    {
        Format = SelectedFormat.Format,
        RawExtension = SelectedFormat.RawExtension,
        SegmentBytes = CanSplit && _split
                           ? SelectedFormat.Format == ImageFormat.Vmdk ? 2146435072L : SelectedSegmentSize.Bytes   // VMDK extents are 2047 MB
                           : 0,
        SegmentNaming = (RawSegmentNaming)_segmentNaming,
        Compression = (EwfCompression)CompressionIndex,
        CaseNumber = CaseNumber.Trim(),
        EvidenceNumber = EvidenceNumber.Trim(),
        Examiner = Examiner.Trim(),
        Notes = Notes.Trim(),
    };

    /// <summary>
    /// Translated each time it is read, so it follows the language.
    /// </summary>
    public string FormatHint => Loc.T(SelectedFormat.Hint);

    /// <summary>
    /// The same length the image will hold, so a SAS source kept as whole sectors is counted at its
    /// raw size.
    /// </summary>
    private long SourceLength => ImageLength;

    public string SplitHint
    {
        get
        {
            if (!CanSplit) return Loc.T("VHD, VHDX and VDI images are always one file.");
            if (!_split) return Loc.T("One file holds the whole drive.");
            if (SelectedFormat.Format == ImageFormat.Vmdk) return Loc.T("VMware's own split: 2 GB extents, each its own file, beside the descriptor.");
            if (IsEwf) return Loc.T("A new segment starts before each reaches the size chosen: .E01, .E02 and on.");
            // The count rounds up: 10,737,418,240 bytes in segments of 2,147,483,648 is 5 files,
            // and one more byte makes 6; an unknown length gives no count.
            var count = SourceLength > 0
                ? (int)Math.Max(1, (SourceLength + SelectedSegmentSize.Bytes - 1) / SelectedSegmentSize.Bytes)
                : 0;
            var extension = SelectedFormat.RawExtension;
            // The endings follow the same order as SegmentNamings.
            var naming = _segmentNaming switch
            {
                1 => $".{extension}.001, .{extension}.002",
                2 => $"_001.{extension}, _002.{extension}",
                _ => ".001, .002",
            };
            return count > 0
                ? Loc.F("{0:N0} files of {1} each: {2} and on.", count, SelectedSegmentSize.Name, naming)
                : Loc.F("Files of the size chosen: {0} and on.", naming);
        }
    }

    public string EstimatedSizeText
    {
        get
        {
            if (SourceLength <= 0) return "—";
            // A null from SpaceNeeded means the size cannot be known ahead, as with compression,
            // so the source length is shown as the upper limit.
            return Layout.SpaceNeeded(SourceLength) is { } bytes
                ? DestinationGuard.FormatBytes(bytes)
                : Loc.F("Up to {0}, less as the drive's contents compress", DestinationGuard.FormatBytes(SourceLength));
        }
    }

    public string SavedAsText
    {
        get
        {
            var file = ImagePath;
            if (file.Length == 0) return "—";
            // Math.Max(1, ...) still names the first file when the length is unknown.
            var files = Layout.FilesFor(file, Math.Max(1, SourceLength));
            // A split EWF image is shown as its first two files, since how many follow depends on
            // compression.
            if (IsEwf && Layout.IsSplit)
            {
                return Loc.F("{0}, {1} and on", Path.GetFileName(file),
                    Path.ChangeExtension(Path.GetFileName(file), ".E02"));
            }
            // One file shows its full path, two show both names, and more show the first and last
            // names with the count.
            return files.Count switch
            {
                1 => file,
                2 => $"{Path.GetFileName(files[0])} + {Path.GetFileName(files[1])}",
                _ => Loc.F("{0} … {1} ({2:N0} Files)", Path.GetFileName(files[0]), Path.GetFileName(files[files.Count - 1]), files.Count),
            };
        }
    }

    public string FormatSummary
    {
        get
        {
            // The format name and extension always come first; compression is added only for EWF.
            var parts = new List<string> { $"{Loc.T(SelectedFormat.Name)} ({SelectedFormat.Extension})" };
            if (IsEwf) parts.Add(Loc.F("{0} Compression", Loc.T(Compressions[CompressionIndex])));
            if (CanSplit && _split)
            {
                parts.Add(SelectedFormat.Format == ImageFormat.Vmdk
                    ? Loc.T("2 GB Extents")
                    : Loc.F("Segments Of {0}", SelectedSegmentSize.Name));
            }
            else
            {
                parts.Add(Loc.T("Single File"));
            }
            return string.Join(" · ", parts);
        }
    }

    /// <summary>
    /// Raises everything that depends on the layout, saves the choices to settings and schedules a
    /// destination check.
    /// </summary>
    private void RaiseLayout()
    {
        foreach (var name in new[]
        {
            nameof(CanSplit), nameof(IsEwf), nameof(ShowSegmentSize), nameof(ShowSegmentNaming), nameof(SegmentNamings),
            nameof(FormatHint), nameof(SplitHint), nameof(EstimatedSizeText), nameof(SavedAsText), nameof(SasHint), nameof(SasHintBrushKey),
            nameof(FormatSummary), nameof(OptionsSummary), nameof(ImagePath),
            nameof(ImageFileName), nameof(FileLayoutIndex)
        })
        {
            Raise(name);
        }

        // Remembered for the next run.
        var settings = AppSettings.Current;
        settings.ImageFormat = SelectedFormat.Format.ToString();
        settings.ImageRawExtension = SelectedFormat.RawExtension;
        // Zero marks an unsplit image, which InitFormats reads back as splitting off.
        settings.ImageSegmentMb = CanSplit && _split
            ? SelectedSegmentSize.Mb : 0;
        settings.ImageSegmentNaming = _segmentNaming;
        settings.ImageCompression = Compressions[CompressionIndex];
        settings.Save();

        // Format and splitting change the size ceiling, the FAT32 test and the SAS rule, so the
        // destination is checked again.
        _destinationDebounce.Stop(); _destinationDebounce.Start();
    }

    // ------------------------------------------------- SAS sources

    /// <summary>
    /// Whether the drive being imaged carries protection bytes in each sector beside the host's 512 bytes of data.
    /// </summary>
    public bool IsSasSource => SelectedSource?.Target.Scsi is { Info.HasProtectionBytes: true };

    private int _sasModeIndex;
    public int SasModeIndex
    {
        get => _sasModeIndex;
        set
        {
            // Only 0 and 1 are stored: 1 keeps the host's data alone, and 0 keeps whole sectors.
            if (!Set(ref _sasModeIndex, value == 1 ? 1 : 0)) return;
            RaiseSas();
            // The mode changes ImageLength and the SAS check, so the whole layout is refreshed and
            // re-checked.
            RaiseLayout();
        }
    }

    /// <summary>Whether the whole sectors will be kept, and so need to go in a raw image.</summary>
    private bool KeepsWholeSectors => IsSasSource && _sasModeIndex == 0;

    /// <summary>
    /// What an image of the source will hold: the whole sectors when they are kept, otherwise the host's data alone.
    /// </summary>
    private long ImageLength => KeepsWholeSectors && SelectedSource?.Target.Scsi is { } scsi ? scsi.Info.RawLength
                                                : SelectedSource?.Target.SizeInBytes ?? 0;

    /// <summary>
    /// Empty for any source without SCSI details.
    /// </summary>
    public string SasFormatText => SelectedSource?.Target.Scsi is { } scsi
        ? Loc.F("This SAS drive is formatted with {0}.", scsi.Info.SectorText)
        : "";

    /// <summary>
    /// Three cases: host data only; whole sectors with a format other than raw, which is refused;
    /// and whole sectors in a raw image.
    /// </summary>
    public string SasHint => SelectedSource?.Target.Scsi is not { } scsi ? "" :
        !KeepsWholeSectors ? Loc.T("Only the host's 512-byte data of each sector is saved: any tool opens the image, and the protection bytes are left out.") :
        SelectedFormat.Format != ImageFormat.Raw ? Loc.T("Whole sectors go only in a raw image. Choose Raw Image above, or Host Data Only.") :
        Loc.F("Every sector is saved whole, {0} bytes each, protection bytes included, as PC-3000 SAS saves them. DRE Pro opens the image as the host's disk.", scsi.Info.SectorBytes);

    /// <summary>
    /// Red only in the case the destination check blocks.
    /// </summary>
    public string SasHintBrushKey => KeepsWholeSectors && SelectedFormat.Format != ImageFormat.Raw ? "DangerBrush" : "TextSecondaryBrush";

    private void RaiseSas()
    {
        Raise(nameof(IsSasSource));
        Raise(nameof(SasFormatText));
        Raise(nameof(SasHint));
        Raise(nameof(SasHintBrushKey));
    }

    /// <summary>
    /// Whether the format can hold an image of <paramref name="length"/> bytes in the folder: a
    /// format with a size ceiling (VHD) refuses a larger source, and a FAT32 drive refuses a file
    /// over 4 GB. Null when the image fits.
    /// </summary>
    private static DestinationCheck? FormatCheck(string folder, ImageLayout layout, long length)
    {
        // A null Largest means the format has no size ceiling; an unknown length never trips this
        // test.
        if (length > 0 && layout.Largest is { } largest && length > largest)
            return new DestinationCheck(DestinationVerdict.Blocked,
                Loc.F("This format holds at most {0}.", DestinationGuard.FormatBytes(largest)),
                Loc.T("Choose another image format, such as Raw Image or VHDX."));
        // The FAT32 test runs only when the size ceiling allows the image.
        if (TooLargeForFat32(folder, layout, length))
            return new DestinationCheck(DestinationVerdict.Blocked,
                Loc.T("The destination drive is FAT32, which holds files of up to 4 GB."),
                Loc.T("Split the image into pieces of 4 GB, or save it on an NTFS or exFAT drive."));
        return null;
    }

    /// <summary>
    /// Whether the largest file of the image would pass FAT32's 4 GB limit on the drive that holds
    /// <paramref name="path"/> (a folder or a file). An image whose pieces are small enough, or a
    /// drive that is not FAT32, passes.
    /// </summary>
    internal static bool TooLargeForFat32(string path, ImageLayout layout, long length)
    {
        // A split image's largest file is one segment, or the whole image when that is smaller; an
        // unsplit image is one file of the full length.
        var largestFile = layout.IsSplit ? Math.Min(layout.SegmentBytes, length) : length;
        // Small files pass without asking the drive anything.
        if (largestFile <= ImageLayout.Fat32Largest) return false;
        try
        {
            // The drive is found from the root of the full path, so a relative folder is resolved
            // first.
            var root = Path.GetPathRoot(Path.GetFullPath(path));
            return !string.IsNullOrEmpty(root)
                && new DriveInfo(root).DriveFormat.Equals("FAT32", StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception ex) when (ex is IOException or ArgumentException or UnauthorizedAccessException or NotSupportedException)
        {
            // A drive that cannot be asked is left to the destination guard's own checks.
            return false;
        }
    }

    /// <summary>
    /// Whole sectors go only in a raw image, so any other format is refused while they are kept.
    /// </summary>
    private DestinationCheck? SasCheck(ImageLayout layout)
    {
        // No block unless whole sectors are kept and the format is not raw.
        if (!KeepsWholeSectors || layout.Format == ImageFormat.Raw) return null;
        return new DestinationCheck(DestinationVerdict.Blocked,
            "Whole sectors of this size go only in a raw image.",
            "Choose Raw Image, or choose Host Data Only to save the drive as this format.");
    }

    /// <summary>
    /// Where the source reads from: the whole sectors of a SAS source, and everything else as usual.
    /// </summary>
    private ISectorReader? OpenImagingSource(ScanTarget target, out IDisposable? owned, CancellationToken token)
    {
        // Reads KeepsWholeSectors when called, on the worker thread inside StartAsync.
        if (KeepsWholeSectors)
        {
            // The whole-sector reader is also its own owner, so StartAsync's finally block
            // disposes it.
            var scsi = ScanTargets.OpenWholeSectors(target);
            owned = scsi;
            return scsi;
        }
        // Every other source is opened the usual way, and the opener reports what needs disposing.
        return ScanTargets.Open(target, out owned, token);
    }
}
