/*
 * Builds the recovery page's view model and handles choosing what to scan. The constructor gives
 * every collection, text and flag its starting value, and creates the commands, whose CanExecute
 * checks mostly read the scanning and recovering flags. It also wires three dispatcher timers that
 * pace the live result list, filter refreshes and destination checks. The scan type string drives
 * both the mode StartScanCommand starts and ReadyToScanText. A volume can be selected by drive
 * letter or by disk and offset, and an opened disk image becomes a new VolumeChoice in Volumes,
 * which two filtered views split into primary and other cards.
 */
using DataRecoveryPro.App.Controls;
using DataRecoveryPro.App.Localization;
using DataRecoveryPro.App.Services;
using DataRecoveryPro.Core.Devices;
using DataRecoveryPro.Core.Devices.Images;
using DataRecoveryPro.Core.Recovery;
using DataRecoveryPro.Core.Scanning;
using DataRecoveryPro.Core.Reporting;
using DataRecoveryPro.Core.Devices.Volumes;
using DataRecoveryPro.Core.Diagnostics;
using DataRecoveryPro.Core.Preview;
using DataRecoveryPro.Core.Sanitization;
using System.Collections;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Win32;

namespace DataRecoveryPro.App;

/*
 * The recovery page takes a recovery from beginning to end: choose a drive,
 * scan it, choose what to restore, put it back.
 */
public sealed partial class RecoverViewModel : ObservableObject
{
    /// <summary>
    /// Some steps must follow others here: FilesView is created only after the collections above,
    /// the tiles are filled only after CategoryChoices exists, and the Initialise calls run last,
    /// once every collection, timer and command is in place. The timers and the thumbnail loader
    /// use the dispatcher of the thread running this constructor.
    /// </summary>
    public RecoverViewModel()
    {
        InternalDisks = [];
        ExternalDisks = [];
        _resultsScopeText = "";
        // A saved layout name that does not parse falls back to the tiles layout.
        _layout = Enum.TryParse<ResultsLayout>(AppSettings.Current.ResultsViewMode, out var saved) ? saved : ResultsLayout.Tiles;
        _history = [];
        // Index 0 of each filter list is its caption, such as File Type, Date Modified or File
        // Size, and the choices follow. The category labels after it match the labels given to
        // CategoryChoices below.
        CategoryFilters =
        [
            "File Type",
            "Photos",
            "Videos",
            "Audio",
            "Documents",
            "Emails",
            "Archives",
            "Other Files",
        ];
        DateFilters =
        [
            "Date Modified",
            "Today",
            "Last 7 Days",
            "Last 30 Days",
            "This Year",
            "Older",
            "No Date",
        ];
        SizeFilters =
        [
            "File Size",
            "Under 100 KB",
            "100 KB To 1 MB",
            "1 MB To 100 MB",
            "Over 100 MB",
        ];
        _cctvStatus = "";
        _engine = new ScanEngine();
        _store = new ScanCheckpointStore(null);
        _lastFileSystem = "unknown";
        _listedIds = [];
        _bySpot = [];
        _rowsById = [];
        _listedStarts = [];
        _tilesByCategory = [];
        _unlisted = [];
        _scanType = "Deep";
        IsElevated = DeviceEnumerator.IsElevated();
        Volumes = [];

        // Step numbers run from 1 to 4, and _currentStep starts at 1, the first of them.
        Steps =
        [
            new CaseStep(1, "Choose The Drive"),
            new CaseStep(2, "Scan It"),
            new CaseStep(3, "Pick The Files"),
            new CaseStep(4, "Recover And Report"),
        ];

        _currentStep = 1;
        _files = [];
        _stage = "Choose a drive and start a scan.";
        _phaseText = "";
        _gaugeCaption = "";
        _isProgressIndeterminate = true;
        _currentOffsetText = "0x0000000000";
        _currentSectorText = "—";
        _currentFileText = "";
        _elapsedText = "—";
        _remainingText = "—";
        _speedText = "—";
        _scannedText = "—";

        CategoryTiles = [];
        SectorCells = [];
        RecentFinds = [];
        // The queue gets HexWindowLines as its initial capacity only; it starts with no lines in
        // it, and _hexLines starts empty.
        _hexWindow = new Queue<string>(HexWindowLines);
        _hexLines = "";
        _resultSummary = "";
        _sinceReport = new Stopwatch();
        _speedClock = new Stopwatch();
        _sectorSize = 512;
        // -1 lies outside the cell indexes 0 to SectorMapCells - 1 filled below, so no cell is
        // current at the start.
        _mapCurrent = -1;
        // This is only the starting gap between live folder tree rebuilds; the flush timer
        // replaces it after each rebuild.
        _liveTreeEvery = TimeSpan.FromSeconds(10);
        _checkProgressText = "";
        RecentFiles = [];
        _mapAhead = new PriorityQueue<long, long>();
        _shown = [];
        _searchText = "";
        _search = FileSearchQuery.Empty;
        ConfidenceFilters = ["Recovery Chance", "Excellent Or Good", "Partial Only"];
        MethodFilters = ["Found Any Way", "Deleted File Records", "Found By Content"];
        FolderRoots = [];
        _openVaults = [];
        _destination = "";
        _destinationMessage = "Choose a folder on a different drive.";
        _destinationBrushKey = "TextSecondaryBrush";
        // The destination starts empty and blocked, paired with the prompt set in
        // _destinationMessage.
        _destinationBlocked = true;
        _recoverySummary = "";
        _reportSummary = "";
        DriveGroups = [];
        // The comparison is ordinal and ignores case, so C:\Photos and c:\photos count as one
        // folder.
        _foldersSeen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        _recoveryClock = new Stopwatch();
        FlowSteps = StepItem.Create("Select Drive", "Scan Type", "Scan", "Results", "Recover");
        _flow = RecoverFlow.SelectDrive;
        ScanLog = [];
        _scanErrorText = "";
        _isPreviewOpen = true;
        SortOptions = ["Sort By Name", "Sort By Size", "Sort By Date", "Sort By Recovery Chance", "Sort By Type"];
        // Counting from 0 (Name, Size, Date), index 3 of SortOptions is Sort By Recovery Chance,
        // the starting sort.
        _sortIndex = 3;
        DestinationSuggestions = [];
        _currentRecoveryFile = "";
        _recoveredBytesText = "0 B";
        _recoveryRemainingText = Loc.T("Calculating…");
        _recoveryElapsedText = "0s";
        _completeMessage = "";
        _completeFilesText = "—";
        _completeDataText = "—";
        _completeDurationText = "—";
        _lastRecoveryFolder = "";
        _reportPath = "";
        InternalLocations = [];
        ExternalLocations = [];
        OpenedLocations = [];
        QuickAccess = [];
        _mediaFailureText = "";

        _preview = new PreviewService();
        // Dispatcher.CurrentDispatcher is the dispatcher of the thread running this constructor,
        // so the loader is tied to that thread.
        _thumbnails = new ThumbnailLoader(Dispatcher.CurrentDispatcher);
        _mediaLock = new object();
        _previewTextContent = "";
        _previewCaption = "";
        _previewNote = "";
        _previewFacts = "";
        _previewTab = "Preview";
        _hexText = "";
        _previewZoom = 1.0;
        _arrangingStage = "";
        ScanVolumes = [];
        _volumes = [];
        TypeRoots = [];
        _includeFileSystemFilesInTypes = true;
        StatusFilters = ["File Status",
            "Recoverable Only", "Deleted Only", "Existing Only", "Reconstructed Only", "Damaged Only",
            "Zeroed By The Drive (TRIM)", "Overwritten", "Damaged Records", "Fragments",
            "System And Temporary Files", "Duplicate Copies"];
        _volumeSetDisks = [];
        VolumeSetLocations = [];
        RaidStore = new RaidDefinitionStore();
        // Each command's second lambda is its CanExecute check. The scan, pause, stop and recovery
        // commands are enabled from CanScan, CanRecover and the scanning and recovering flags.
        ScanQuickCommand = new RelayCommand(async _ => await ScanAsync(ScanMode.Quick), _ => CanScan);
        ScanDeepCommand = new RelayCommand(async _ => await ScanAsync(ScanMode.Deep), _ => CanScan);
        PauseResumeCommand = new RelayCommand(_ => TogglePause(), _ => IsScanning);
        StopScanCommand = new RelayCommand(async _ => await ConfirmStopScanAsync(), _ => IsScanning);
        ChooseDestinationCommand = new RelayCommand(async _ => await ChooseDestinationAsync());
        RecoverCommand = new RelayCommand(async _ => await ConfirmAndRecoverAsync(), _ => CanRecover);
        StopRecoveryCommand = new RelayCommand(async _ => await ConfirmCancelRecoveryAsync(), _ => IsRecovering);
        SelectAllCommand = new RelayCommand(_ => SetVisibleSelected(true));
        SelectNoneCommand = new RelayCommand(_ => SetVisibleSelected(false));
        // Nothing happens when no handler has been assigned to RequestDeviceRefresh, and the
        // command is disabled while a scan runs.
        RefreshVolumesCommand = new RelayCommand(async _ =>
        {
            if (RequestDeviceRefresh is { } refresh) await refresh();
        }, _ => !IsScanning);
        OpenVaultCommand = new RelayCommand(_ => OpenVault(), _ => !IsScanning && !IsRecovering);
        StartNewCaseCommand = new RelayCommand(_ => StartNewCase(), _ => !IsScanning && !IsRecovering);
        ExportHtmlCommand = new RelayCommand(async _ => await ExportReportAsync(ReportFormat.Html), _ => HasReport);
        ExportJsonCommand = new RelayCommand(async _ => await ExportReportAsync(ReportFormat.Json), _ => HasReport);
        ExportCsvCommand = new RelayCommand(async _ => await ExportReportAsync(ReportFormat.Csv), _ => HasReport);
        ResumeSavedScanCommand = new RelayCommand(async _ => await ResumeSavedScanAsync(), _ => ShowResumeScan);
        DiscardSavedScanCommand = new RelayCommand(async _ => await DiscardSavedScanAsync(), _ => ShowResumeScan);
        OpenScanFileCommand = new RelayCommand(async _ => await OpenScanFileAsync(),
            _ => !IsScanning && !IsRecovering);
        // Saving needs a checkpoint from an earlier scan and no scan in progress.
        SaveScanAsCommand = new RelayCommand(async _ => await SaveScanAsAsync(),
            _ => _lastCheckpoint is not null && !IsScanning);
        // This command has no CanExecute check, so it is always enabled; whether a scan or
        // recovery is under way is passed as the argument.
        RestartAsAdministratorCommand = new RelayCommand(
            _ => AdminRelauncher.Restart(IsScanning || IsRecovering));
        ToggleLiveResultsCommand = new RelayCommand(_ => ShowLiveResults = !ShowLiveResults);
        ClearFiltersCommand = new RelayCommand(_ => ClearFilters());
        // ChooseCategories is called with no argument for everything. The other two commands pass
        // fixed lists: Document and Archive, or Photo, Video and Audio.
        SelectEverythingCommand = new RelayCommand(_ => ChooseCategories(), _ => !IsScanning);
        SelectDocumentsCommand = new RelayCommand(
            _ => ChooseCategories([FileCategory.Document, FileCategory.Archive]),
            _ => !IsScanning);
        SelectMultimediaCommand = new RelayCommand(
            _ => ChooseCategories([FileCategory.Photo, FileCategory.Video, FileCategory.Audio]),
            _ => !IsScanning);

        // Each choice reports its own changes through OnCategoryChoiceChanged.
        CategoryChoices =
        [
            new CategoryChoice(FileCategory.Photo, "Photos", GlyphFor(FileCategory.Photo), OnCategoryChoiceChanged),
            new CategoryChoice(FileCategory.Video, "Videos", GlyphFor(FileCategory.Video), OnCategoryChoiceChanged),
            new CategoryChoice(FileCategory.Audio, "Audio", GlyphFor(FileCategory.Audio), OnCategoryChoiceChanged),
            new CategoryChoice(FileCategory.Document, "Documents", GlyphFor(FileCategory.Document), OnCategoryChoiceChanged),
            new CategoryChoice(FileCategory.Email, "Emails", GlyphFor(FileCategory.Email), OnCategoryChoiceChanged),
            new CategoryChoice(FileCategory.Archive, "Archives", GlyphFor(FileCategory.Archive), OnCategoryChoiceChanged),
            new CategoryChoice(FileCategory.Other, "Other Files", GlyphFor(FileCategory.Other), OnCategoryChoiceChanged),
        ];

        // AllTile has a null category and sits first in CategoryTiles. The loop then adds one tile
        // per choice in the same order and indexes each in _tilesByCategory, so a category maps
        // straight to its tile.
        AllTile = new CategoryTile(null, "All Files", "FileMultipleOutline");
        CategoryTiles.Add(AllTile);

        foreach (var choice in CategoryChoices)
        {
            var tile = new CategoryTile(choice.Category, choice.Label, choice.Glyph);
            _tilesByCategory[choice.Category] = tile;
            CategoryTiles.Add(tile);
        }

        _selectedCategoryTile = AllTile;

        // One SectorCell is made per map position, and its Index, 0 to SectorMapCells - 1, matches
        // its place in SectorCells.
        for (var i = 0; i < SectorMapCells; i++)
        {
            SectorCells.Add(new SectorCell { Index = i });
        }

        // A parameter that is not a SectorCell sets SelectedSectorCell to null.
        SelectSectorCellCommand = new RelayCommand(p => SelectedSectorCell = p as SectorCell);

        FilesView = CreateView(Files);

        // One timer drives every counter on the page.
        _clock = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
        // The timer is created here but not started.
        _clock.Tick += (_, _) => TickClock();

        // Filtering a list of this size must not redraw it on every keystroke.
        _filterDebounce = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
        // Stopping first means each Start gives one refresh 250 ms later, not a refresh every 250
        // ms.
        _filterDebounce.Tick += (_, _) =>
        {
            _filterDebounce.Stop();
            RefreshFilter();
        };

        // While a scan runs with live results shown, this moves the files found
        // since the last tick into the list and, less often, rebuilds the folder
        // tree. Each pause is spaced by how long the previous pass took.
        _listFlush = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        // The timer stops itself at the start of each tick and restarts only at the very end, so
        // two passes never overlap. Any early return leaves it stopped.
        _listFlush.Tick += async (_, _) =>
        {
            _listFlush.Stop();
            if (!IsScanning || !ShowLiveResults) return;

            var started = Stopwatch.GetTimestamp();
            var adding = _unlisted.Count;
            await FlushUnlistedAsync();
            var took = Stopwatch.GetElapsedTime(started);

            if (took.TotalMilliseconds >= 200)
            {
                // Only flushes that take 200 ms or more are logged.
                AuditLog.Info("recover", $"Live list: {adding:N0} files added to {Files.Count:N0} in {took.TotalMilliseconds:N0} ms.");
            }

            // This check repeats after each await, because the scan may end, or live results may
            // be hidden, while the flush runs.
            if (!IsScanning || !ShowLiveResults) return;

            // A rebuild needs both a file count that changed since the last build and
            // _liveTreeEvery elapsed since that build finished.
            if (Files.Count != _liveTreeFiles && Stopwatch.GetElapsedTime(_liveTreeAt) >= _liveTreeEvery)
            {
                var treeStarted = Stopwatch.GetTimestamp();
                _liveTreeFiles = Files.Count;
                await BuildTreesAsync();
                _liveTreeAt = Stopwatch.GetTimestamp();
                var treeTook = Stopwatch.GetElapsedTime(treeStarted);
                AuditLog.Info("recover", $"Live folder tree: {Files.Count:N0} files in {treeTook.TotalMilliseconds:N0} ms.");
                // The next gap is ten times the build time, kept between 10 and 120 seconds. A 2 s
                // build gives 20 s, a 0.5 s build gives the 10 s floor, and a 15 s build gives the
                // 120 s cap.
                _liveTreeEvery = TimeSpan.FromMilliseconds(Math.Clamp(treeTook.TotalMilliseconds * 10, 10_000, 120_000));

                if (!IsScanning || !ShowLiveResults) return;
            }

            // took measures the flush alone, not the tree build. The next tick waits five times
            // that, kept between 1 and 30 seconds: 300 ms gives 1.5 s, 50 ms gives the 1 s floor,
            // and 10 s gives the 30 s cap.
            _listFlush.Interval = TimeSpan.FromMilliseconds(Math.Clamp(took.TotalMilliseconds * 5, 1_000, 30_000));
            _listFlush.Start();
        };

        _destinationDebounce = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(300) };
        // Like the filter timer, this fires once per start. The evaluation is started without
        // being awaited, so the tick returns at once.
        _destinationDebounce.Tick += (_, _) =>
        {
            _destinationDebounce.Stop();
            _ = EvaluateDestinationAsync();
        };

        // Both views filter the same Volumes collection on IsPrimaryCard, so each VolumeChoice
        // appears in exactly one of them. Only the primary view is sorted, by CardSortKey, while
        // OtherVolumes keeps the order of Volumes.
        PrimaryVolumes = new ListCollectionView(Volumes)
        {
            Filter = o => o is VolumeChoice v && v.IsPrimaryCard,
        };

        ((ListCollectionView)PrimaryVolumes).SortDescriptions.Add(
            new SortDescription(nameof(VolumeChoice.CardSortKey), ListSortDirection.Ascending));

        OtherVolumes = new ListCollectionView(Volumes)
        {
            Filter = o => o is VolumeChoice v && !v.IsPrimaryCard,
        };

        // Anything other than a VolumeChoice is ignored, as is any call made while scanning or
        // recovering.
        SelectVolumeCommand = new RelayCommand(p =>
        {
            if (p is VolumeChoice v && !IsScanning && !IsRecovering)
            {
                SelectedVolume = v;
            }
        });

        ScanChosenCommand = new RelayCommand(p =>
        {
            if (p is not VolumeChoice v || IsScanning || IsRecovering)
            {
                return;
            }

            // The volume is selected before the CanScan check, so a drive that cannot be scanned
            // still becomes the selection; only its Note is shown as a warning.
            SelectedVolume = v;

            // Arriving from the chooser, the scan is already wanted, so the flow
            // moves on without a further step of its own.
            if (!v.Target.CanScan)
            {
                ToastService.Show(v.Note, Controls.Tone.Warning);
                return;
            }

            // Continue runs only when its own CanExecute check allows it.
            if (ContinueCommand.CanExecute(null))
            {
                ContinueCommand.Execute(null);
            }
        });

        // Standard maps to a quick scan; Deep and Custom both start a deep scan.
        StartScanCommand = new RelayCommand(async _ => await ScanAsync(IsStandardScan ? ScanMode.Quick : ScanMode.Deep), _ => CanScan);
        OpenImageFileCommand = new RelayCommand(_ => OpenImageFile(), _ => !IsScanning && !IsRecovering);

        InitialiseFlow();
        InitialiseScanState();
        InitialiseDriveGroups();
        InitialiseLocations();
        InitialiseActions();
        InitialisePreview();
        InitialiseSafety();
    }

    /// <summary>
    /// Re-reads the physical drives.
    /// </summary>
    public Func<Task>? RequestDeviceRefresh { get; set; }

    /// <summary>Brings the main page forward. Set by the window.</summary>
    public Action? RequestShowPage { get; set; }

    public ICommand SelectVolumeCommand { get; }

    public ICommand ScanChosenCommand { get; }

    public ICommand StartScanCommand { get; }

    public ICommand OpenImageFileCommand { get; }

    public ICollectionView PrimaryVolumes { get; }

    public ICollectionView OtherVolumes { get; }

    /// <summary>
    /// This is evaluated on each read, over Volumes itself rather than the filtered view.
    /// </summary>
    public bool HasOtherVolumes => Volumes.Any(v => !v.IsPrimaryCard);

    /// <summary>
    /// Setting any of these three flags to false does nothing; only assigning true changes
    /// _scanType.
    /// </summary>
    public bool IsStandardScan
    {
        get => _scanType == "Standard";
        set { if (value) SetScanType("Standard"); }
    }

    public bool IsDeepScan
    {
        get => _scanType == "Deep";
        set { if (value) SetScanType("Deep"); }
    }

    public bool IsCustomScan
    {
        get => _scanType == "Custom";
        set { if (value) SetScanType("Custom"); }
    }

    /// <summary>
    /// All three flags are raised so that the one that was true now reads false. ReadyToScanText is
    /// raised too, since it depends on the type.
    /// </summary>
    private void SetScanType(string type)
    {
        if (_scanType == type) return;
        _scanType = type;
        Raise(nameof(IsStandardScan));
        Raise(nameof(IsDeepScan));
        Raise(nameof(IsCustomScan));
        Raise(nameof(ReadyToScanText));
    }

    /// <summary>
    /// Standard is shown as Quick Scan and Deep as Deep Scan; any other type, Custom included, is
    /// shown as RAW Scan. The text is joined to the selected card's title with " · ".
    /// </summary>
    public string ReadyToScanText
        => SelectedVolume is { } v
            ? Loc.T(_scanType == "Standard" ? "Quick Scan" : _scanType == "Deep" ? "Deep Scan" : "RAW Scan") + " · " + v.CardTitle
            : Loc.T("Choose a drive to scan.");

    /// <summary>
    /// Selects the drive with the given letter. An unmatched letter just leaves
    /// the page as it was.
    /// </summary>
    public bool SelectDriveLetter(string letter)
    {
        // A null or empty letter returns false at once. So does a call made while a volume is
        // selected, a scan runs and CanScan is false.
        if (string.IsNullOrEmpty(letter) || (!CanScan && SelectedVolume is not null && IsScanning))
        {
            return false;
        }

        // Targets of the drive-letter kind win; only if none has the letter is another volume with
        // it used. The comparison ignores case, so "d" matches "D".
        var match = Volumes.FirstOrDefault(v => v.Target.Kind == ScanTargetKind.DriveLetter
                && string.Equals(v.DriveLetter, letter, StringComparison.OrdinalIgnoreCase))
            ?? Volumes.FirstOrDefault(v => string.Equals(v.DriveLetter, letter, StringComparison.OrdinalIgnoreCase));

        if (match is null) return false;
        SelectedVolume = match;
        return true;
    }

    /// <summary>
    /// Selects the entry on the given disk that starts at the given offset.
    /// Nothing matching is a handled case: the earlier selection simply remains.
    /// </summary>
    public bool SelectPartition(int diskNumber, long offset)
    {
        // The first drive-letter entry on that disk whose start lies within 1 MiB (1,048,576
        // bytes) of the offset wins. For example, an offset of 1,048,576 matches a start of
        // 1,050,000, which is 1,424 bytes away.
        var match = Volumes.FirstOrDefault(v => v.DiskNumber == diskNumber
            && v.Target.Kind == ScanTargetKind.DriveLetter
            && Math.Abs(v.Target.StartOffset - offset) < 1024 * 1024);

        if (match is null) return false;
        SelectedVolume = match;
        return true;
    }

    private void OpenImageFile()
    {
        var picker = new OpenFileDialog
        {
            Title = Loc.T("Open A Disk Image, Evidence File Or Extraction To Scan"),
            Filter = "All Files (*.*)|*.*|"
                + "Raw And Split Images (*.img;*.dd;*.raw;*.bin;*.dsk;*.ima;*.001;*.000;*.aa)|*.img;*.dd;*.raw;*.bin;*.dsk;*.ima;*.001;*.000;*.aa|"
                + "Forensic Evidence (*.E01;*.S01)|*.E01;*.S01|"
                + "Virtual Disks (*.vhd;*.vhdx;*.avhd;*.avhdx;*.vmdk;*.vdi;*.hds;*.qcow2;*.qcow)|*.vhd;*.vhdx;*.avhd;*.avhdx;*.vmdk;*.vdi;*.hds;*.qcow2;*.qcow|"
                + "Apple Disk Images (*.dmg;*.sparseimage;Info.plist)|*.dmg;*.sparseimage;Info.plist|"
                + "CD And DVD Images (*.iso;*.cue;*.bin;*.img;*.nrg;*.mdf;*.mds)|*.iso;*.cue;*.bin;*.img;*.nrg;*.mdf;*.mds|"
                + "Memory Images (*.lime;*.mem;*.vmem)|*.lime;*.mem;*.vmem|"
                + "Mobile Extractions (*.zip;*.ufdr;*.ofb;*.tar)|*.zip;*.ufdr;*.ofb;*.tar",
            CheckFileExists = true,
            Multiselect = true,
        };

        // ShowDialog returns a nullable bool; false and null both end here with nothing added.
        if (picker.ShowDialog() is not true) return;

        // The chosen files are sorted by name, so a .000/.001 first segment
        // comes first.
        var chosen = picker.FileNames.OrderBy(f => f, StringComparer.OrdinalIgnoreCase).ToList();

        // Several files that do not form one recognised set are joined as segments in sorted
        // order. A single file, or a whole recognised set, goes to AddImageFile with only its
        // first name after sorting.
        if (chosen.Count > 1 && !SameRecognisedSet(chosen))
        {
            AddImageSegments(chosen);
            return;
        }

        AddImageFile(chosen[0]);
    }

    /// <summary>
    /// Whether every chosen file belongs to the raw split set (.000/.001/… or
    /// .aa/.ab/…) or the EnCase .E01 set named after the first file.
    /// </summary>
    private static bool SameRecognisedSet(IReadOnlyList<string> files)
    {
        // Both candidate sets are derived from the first sorted file. The test passes when all
        // files belong to one set, or all belong to the other.
        var raw   = SegmentNames.RawSet(files[0]);
        var ewf= SegmentNames.EwfSet(files[0]);

        return files.All(f => raw.Contains(f, StringComparer.OrdinalIgnoreCase))
            || files.All(f => ewf.Contains(f, StringComparer.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Presents the chosen pieces as one image, opening exactly the pieces that
    /// were chosen. The pieces travel with the target afterwards, so a saved
    /// scan reopens the same set.
    /// </summary>
    private void AddImageSegments(IReadOnlyList<string> pieces)
    {
        // The reader is disposed when the method returns. It is used only to learn the total
        // length and to probe for sealing; the target keeps the paths.
        using var probe = ImageFileReader.OpenSegments(pieces, out var reason, 512);

        // reason may be null, in which case a general message is shown instead.
        if (probe is null)
        {
            ToastService.Show(reason ?? "The files could not be opened.", Controls.Tone.Warning);
            return;
        }

        var size =probe.Length;
        // Three pieces named disk.001, disk.002 and disk.003 give the title "disk.001 + 2".
        var title     =$"{Path.GetFileName(pieces[0])} + {pieces.Count - 1}";
        // The probe result may be null. Then Encryption and IsLocked stay null and
        // EncryptionDetail is empty.
        var sealed_   = ScanTargets.ProbeSealed(probe);

        var target = new ScanTarget
        {
            Kind         = ScanTargetKind.ImageFile,
            Title        = title,
            Detail       = SealedDetail(
                               Loc.F("Raw Image ({0} Segments)", pieces.Count), sealed_),
            Encryption   = sealed_?.Encryption,
            IsLocked     = sealed_?.Locked,
            UnlockedByDrePro  = sealed_?.UnlockedByDrePro == true,
            EncryptionDetail  = sealed_?.Detail ?? "",
            SizeInBytes  = size,
            Group        = "Disk Images",
            ImagePath    = pieces[0],
            ImageSegments= pieces,
            Note         = Loc.F("Raw Image ({0} Segments): {1}",
                pieces.Count, string.Join(", ", pieces.Select(Path.GetFileName))),
        };

        var choice = new VolumeChoice(target);

        // Adding to Volumes places the new entry in PrimaryVolumes or OtherVolumes according to
        // its IsPrimaryCard.
        Volumes.Add(choice);
        SelectedVolume = choice;
        Stage = "Image opened. Choose the scan type, then scan it as you would a drive.";
        AuditLog.Info("recover", $"{pieces.Count} files opened as one raw image: {string.Join(", ", pieces)}.");
        // The volume set refresh is started without being awaited, and RequestShowPage does
        // nothing if the window has not set it.
        _ = RefreshVolumeSetsAsync();
        RequestShowPage?.Invoke();
    }
}
