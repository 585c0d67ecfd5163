/*
 * Backs the recovery page's drive list: it builds the commands the drive and partition cards bind
 * to, and it starts quick, deep, file-table and folder-limited scans. Each scan entry point stores
 * its choice in SelectedVolume and in fields such as _browseMode or _scanScope, awaits ScanAsync
 * with only a mode, and resets those fields in a finally block so the next scan starts clean.
 * Saved-scan lookup matches stored summaries by target key, or by device identity plus place, off
 * the UI thread, and falls back to a file picker. A PropertyChanged hook re-raises the computed
 * banner and empty-state properties, and RefreshDiskSections splits the drive groups into internal
 * and external lists.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using DataRecoveryPro.App.Controls;
using DataRecoveryPro.App.Localization;
using DataRecoveryPro.App.Services;
using DataRecoveryPro.Core.Devices;
using DataRecoveryPro.Core.Diagnostics;
using DataRecoveryPro.Core.Licensing;
using DataRecoveryPro.Core.Organizing.Cctv;
using DataRecoveryPro.Core.Preview;
using DataRecoveryPro.Core.Recovery;
using DataRecoveryPro.Core.Reporting;
using DataRecoveryPro.Core.Sanitization;
using DataRecoveryPro.Core.Scanning;

namespace DataRecoveryPro.App;

/// <summary>Drives the recovery tab: pick a device, scan it, list what was found.</summary>
public sealed partial class RecoverViewModel : ObservableObject
{
    /// <summary>
    /// Folder path relative to the drive root, with no leading or trailing backslash. It is set
    /// only for the length of ScanFolderAsync and is null at all other times.
    /// </summary>
    private string? _scanScope;
    private string? _scanScopeTitle;
    /// <summary>
    /// True only while BrowseAsync awaits its scan. It is a plain field with no notification, so
    /// code that changes it raises IsBrowsing and LiveBannerText by hand.
    /// </summary>
    private bool _browseMode;
    private bool _resultsFromExplore;
    /// <summary>
    /// An empty string means the whole drive is in scope. HasResultsScope tests its length.
    /// </summary>
    private string _resultsScopeText;
    private ResultsLayout _layout;
    private ICommand _openFolderCommand;
    private ICommand _upCommand;
    private readonly List<FolderNode> _history;
    private bool _goingBack;
    private ICommand _backCommand;
    private int _categoryFilterIndex;
    private int _dateFilterIndex;
    private int _sizeFilterIndex;
    private RelayCommand _dismissResultsHintCommand;
    private RelayCommand _goHomeCommand;
    private RelayCommand _invertSelectionCommand;
    private RelayCommand _showGridViewCommand;
    private RelayCommand _showListViewCommand;
    private CctvCatalog _cctvCatalog;
    private CancellationTokenSource _cctvCancellation;
    private bool _isOrganizingCctv;
    private string _cctvStatus;
    private bool _cctvPageScan;
    private RelayCommand _organizeCctvCommand;
    private RelayCommand _cancelCctvCommand;
    public const int SectorMapCells = 800;
    private const int RecentFindsShown = 8;
    private readonly ScanEngine _engine;
    private readonly ScanCheckpointStore _store;
    private CancellationTokenSource _scanCancellation;
    private CancellationTokenSource _stopRepairs;
    private CancellationTokenSource _recoverCancellation;
    private ScanPauseGate _pauseGate;
    private ScanResult _lastScan;
    private ScanCheckpoint _lastCheckpoint;
    private string _lastFileSystem;
    private ScanMode _lastMode;
    private int _scanSession;
    private bool _acceptProgress;
    private readonly HashSet<int> _listedIds;
    private readonly Dictionary<(long, string, string), FoundFileViewModel> _bySpot;
    private readonly Dictionary<int, FoundFileViewModel> _rowsById;
    private readonly HashSet<(long, FileCategory)> _listedStarts;
    private int _foldedIn;
    private readonly Dictionary<FileCategory, CategoryTile> _tilesByCategory;
    private readonly DispatcherTimer _clock;
    private readonly DispatcherTimer _filterDebounce;
    private readonly List<FoundFileViewModel> _unlisted;
    private readonly DispatcherTimer _listFlush;
    private int _selectedCount;
    private long _selectedBytes;
    private readonly DispatcherTimer _destinationDebounce;
    private int _destinationCheckVersion;
    private string _scanType;
    private VolumeChoice _selectedVolume;
    private bool _listExistingFiles;
    private long _knownBadSectors;
    private bool _isLoadingVolumes;
    private int _currentStep;
    private bool _showLiveResults;
    private BulkObservableCollection<FoundFileViewModel> _files;
    private bool _isScanning;
    private bool _isPaused;
    private string _stage;
    private string _gaugeCaption;
    private const int HexWindowLines = 6;
    private readonly Queue<string> _hexWindow;
    private readonly Stopwatch _sinceReport;
    private TimeSpan _elapsedAtReport;
    private long _totalBytes;
    private long _bytesRead;
    private long _speedBytesAt;
    private readonly Stopwatch _speedClock;
    private double _bytesPerSecond;
    private int _sectorSize;
    private int _mapScannedTo;
    private int _mapCurrent;
    private ScanPhase _phase;
    private double? _listingFraction;
    private int _liveTreeFiles;
    private long _liveTreeAt;
    private TimeSpan _liveTreeEvery;
    private bool _scanStarting;
    private ScanMode _lastModeRequested;
    private string _checkProgressText;
    private const int RecentFileLimit = 4;
    private long _mapTotal;
    private readonly PriorityQueue<long, long> _mapAhead;
    private readonly BulkObservableCollection<FoundFileViewModel> _shown;
    private int _viewStamp;
    private int _shownGeneration;
    private bool _filterQueued;
    private const int FilterOffThreadAbove = 20000;
    private ListCollectionView _filesViewOnce;
    private FileSearchQuery _search;
    private bool _showFolderTree;
    private FolderNode _selectedFolder;
    private bool _filterRunning;
    private bool _filterAgain;
    private int _shownAt;
    private readonly List<VaultSectorReader> _openVaults;
    private string _destination;
    private string _destinationMessage;
    private string _destinationBrushKey;
    private bool _destinationBlocked;
    private bool _isRecovering;
    private string _recoverySummary;
    private RecoveryReport _lastReport;
    private string _reportSummary;
    private DriveGroup _selectedDriveGroup;
    private bool _groupsQueued;
    private CancellationTokenSource _duplicateSearch;
    private ICommand _findDuplicatesCommand;
    private bool _isFindingDuplicates;
    private int _duplicatePercent;
    private bool _hasEcryptfsFiles;
    private ICommand _unlockEcryptfsCommand;
    private const long KeyFileLimit = 4096L;
    private ICommand _unlockCommand;
    private ICommand _veraCryptCommand;
    private readonly HashSet<string> _foldersSeen;
    private DateTime _scanStartedUtc;
    private readonly Stopwatch _recoveryClock;
    private ScanPauseGate _recoverPause;
    private long _recoveryBytesTotal;
    private RecoverFlow _flow;
    private bool _resultsSettled;
    private bool _steppingBack;
    private int _foldersFound;
    private ScanOutcome _scanOutcome;
    private string _scanErrorText;
    private bool _isPreviewOpen;
    private bool _showFilterBar;
    private int _sortIndex;
    private const int RankAbove = 50000;
    private int _orderStamp;
    private int _suggestionsVersion;
    private int _recoveredSoFar;
    private int _recoveryTotal;
    private string _currentRecoveryFile;
    private string _recoveredBytesText;
    private string _recoveryRemainingText;
    private string _recoveryElapsedText;
    private bool _isRecoveryPaused;
    private RecoveryTree _recoveryTree;
    private RecoveryResultKind _recoveryResult;
    private string _completeMessage;
    private string _completeFilesText;
    private string _completeDataText;
    private string _completeDurationText;
    private string _lastRecoveryFolder;
    private string _reportPath;
    private bool _createRecoveryReport;
    private RecoverySession _session;
    private LocationView _locationView;
    private bool _locationsQueued;
    private CancellationTokenSource _lengthRead;
    private bool _previewPlayDirect;
    private string _previewInputFormat;
    private TimeSpan _previewLengthHint;
    private string _mediaFailureText;
    private const int HexPageBytes = 4096;
    private readonly PreviewService _preview;
    private readonly ThumbnailLoader _thumbnails;
    private CancellationTokenSource _previewCancellation;
    private PdfPages _pdf;
    private Uri _mediaUri;
    private ISectorReader _mediaReader;
    private IDisposable _mediaOwned;
    private readonly object _mediaLock;
    private FilePreview _lastPreview;
    private FoundFileViewModel _selectedFile;
    private PreviewKind? _previewKind;
    private BitmapSource _previewImage;
    private string _previewTextContent;
    private DataView _previewTable;
    private Uri _previewMediaUri;
    private BitmapSource _previewThumbnail;
    private string _previewCaption;
    private string _previewNote;
    private string _previewFacts;
    private bool _isPreviewLoading;
    private string _previewTab;
    private long _hexOffset;
    private string _hexText;
    private int _pdfPageCount;
    private int _pdfPageIndex;
    private bool _isPreviewMaximized;
    private bool _isPreviewFullScreen;
    private double _previewZoom;
    private ICommand _openWithPasswordCommand;
    private bool _isArranging;
    private string _arrangingStage;
    private IReadOnlyList<ScannedVolume> _volumes;
    private FolderNode _selectedTypeNode;
    private bool _includeFileSystemFilesInTypes;
    private bool _includeSubfolders;
    private int _statusFilterIndex;
    private int _treeGeneration;
    private ICommand _activateCommand;
    private ICommand _buyNowCommand;
    private bool _holdingAppData;
    private ICommand _exportScanReportCommand;
    private bool _driveWasUnstable;
    private const int ManagedStateFilesKept = 20;
    private string _chosenStateFile;
    private string _stateFile;
    private string _resumePath;
    private ResumeRefusedException _resumeRefusal;
    private IReadOnlyList<PhysicalDisk> _volumeSetDisks;
    private int _volumeSetVersion;
    private int _raidPartitionVersion;

    /// <summary>Drives inside this machine.</summary>
    public ObservableCollection<DriveGroup> InternalDisks { get; }

    /// <summary>Drives attached from outside.</summary>
    public ObservableCollection<DriveGroup> ExternalDisks { get; }

    /// <summary>
    /// Computed, so RefreshDiskSections raises it after refilling ExternalDisks.
    /// </summary>
    public bool HasExternalDisks => ExternalDisks.Count > 0;

    /// <summary>
    /// Names the folder or drive in scope — nothing at all when the whole drive was scanned.
    /// </summary>
    public string ResultsScopeText
    {
        get => _resultsScopeText;
        // HasResultsScope depends on this value, so it is raised only when Set returns true for a
        // new value.
        private set
        {
            if (Set(ref _resultsScopeText, value))
            {
                Raise(nameof(HasResultsScope));
            }
        }
    }

    public bool HasResultsScope => ResultsScopeText.Length > 0;

    /// <summary>True while the file table of a location is being read.</summary>
    public bool IsBrowsing => _browseMode && IsScanning;

    /// <summary>
    /// Reads _browseMode directly. The IsScanning hook and BrowseAsync's finally block raise it,
    /// because _browseMode has no notification of its own.
    /// </summary>
    public string LiveBannerText => _browseMode
        ? Loc.T("Reading The File Table —")
        : Loc.T("Scan Still Running —");

    /// <summary>
    /// PercentText is filled into the localized pattern, for example "Scan still running — 42% ·
    /// new files …" when PercentText is "42%".
    /// </summary>
    public string LiveBannerLine => _browseMode
        ? Loc.F("Reading the file table — {0} · new files are added as they are found.", PercentText)
        : Loc.F("Scan still running — {0} · new files are added as they are found.", PercentText);

    public ICommand QuickScanCommand { get; private set; } = null!;

    public ICommand DeepScanCommand { get; private set; } = null!;

    /// <summary>Reads the file table of the given location.</summary>
    public ICommand BrowseCommand { get; private set; } = null!;

    /// <summary>
    /// Takes one manually-added entry off the list. Offered only there, and not while a
    /// scan or a recovery is running.
    /// </summary>
    public ICommand RemoveLocationCommand { get; private set; } = null!;

    /// <summary>Opens the detail view of a drive and its partitions.</summary>
    public ICommand OpenDriveCommand { get; private set; } = null!;

    /// <summary>Hands the whole drive to the scan-type step at once.</summary>
    public ICommand ScanDiskCommand { get; private set; } = null!;

    /// <summary>Opens the File Table of the whole drive.</summary>
    public ICommand BrowseDiskCommand { get; private set; } = null!;

    /// <summary>Turns the whole drive into an image file, to be scanned later.</summary>
    public ICommand CreateImageCommand { get; private set; } = null!;

    /// <summary>Reads how the highlighted drive is keeping itself together.</summary>
    public ICommand DriveHealthCommand { get; private set; } = null!;

    /// <summary>Looks the highlighted drive over for partitions now missing.</summary>
    public ICommand FindLostPartitionsCommand { get; private set; } = null!;

    /// <summary>Copies the highlighted drive onto another, before changing anything.</summary>
    public ICommand CloneDiskCommand { get; private set; } = null!;

    /// <summary>Hands the highlighted partition's drive root to Explorer.</summary>
    public ICommand OpenInExplorerCommand { get; private set; } = null!;

    public ICommand ResumeSavedScanForCommand { get; private set; } = null!;

#pragma warning disable CS3003
    /// <summary>Opens the disk-image builder, already pointed at this location.</summary>
    public Action<VolumeChoice>? RequestCreateImage { get; set; }

    /// <summary>Opens drive health for this drive.</summary>
    public Action<int>? RequestDriveHealth { get; set; }

    /// <summary>Opens lost-partition recovery for this drive.</summary>
    public Action<int>? RequestLostPartitions { get; set; }

    /// <summary>Opens sector-level cloning with this drive as the source.</summary>
    public Action<int>? RequestClone { get; set; }
#pragma warning restore CS3003

    /// <summary>
    /// Replaces each null! command placeholder, so this must run before any binding or caller uses
    /// the commands. Most can-execute checks go through CanStartScan.
    /// </summary>
    private void InitialiseActions()
    {
        QuickScanCommand = new RelayCommand(async p =>
        {
            // CanStartScan is checked again here because the command can still run after the state
            // changed since the button was last enabled.
            if (p is VolumeChoice choice && CanStartScan())
            {
                // ScanAsync receives only the mode, so the chosen volume reaches it through
                // SelectedVolume, which must be set first.
                SelectedVolume = choice;
        IsStandardScan = true;
                await ScanAsync(ScanMode.Quick);
            }
        }, _ => CanStartScan());

        // Same as the quick-scan command, except it sets IsDeepScan and runs ScanMode.Deep.
        DeepScanCommand = new RelayCommand(async p =>
        {
            if (p is VolumeChoice choice && CanStartScan())
            {
                SelectedVolume = choice;
        IsDeepScan = true;
                await ScanAsync(ScanMode.Deep);
            }
        }, _ => CanStartScan());

        BrowseCommand = new RelayCommand(async p =>
        {
            // No CanStartScan check here, because BrowseAsync itself returns early while a scan or
            // a recovery runs.
            if (p is VolumeChoice choice) await BrowseAsync(choice);
        }, _ => CanStartScan());

        // Only image files and virtual volumes can be removed. RemoveLocation repeats the kind
        // check, so a call with any other kind does nothing.
        RemoveLocationCommand = new RelayCommand(
            p => RemoveLocation(p as VolumeChoice),
            p => p is VolumeChoice { Target.Kind: ScanTargetKind.ImageFile or ScanTargetKind.VirtualVolume }
                 && CanStartScan());

        OpenDriveCommand = new RelayCommand(p =>
        {
            if (p is not DriveGroup group || !CanStartScan())
            {
                return;
            }
            // Set before the partition choice below, so the drive-detail view opens on this group.
            SelectedDriveGroup = group;

            // Keep the partition already working on when the drive still holds it.
            var current = SelectedVolume;
            if (current is null || !group.Contains(current))
            {
                // Picks the first partition that has a drive letter, then any partition, then the
                // whole disk. For a group with an unlettered recovery partition and C:, C: is
                // chosen.
                SelectedVolume = group.Partitions.FirstOrDefault(v => v.DriveLetter.Length > 0)
                                 ?? group.Partitions.FirstOrDefault()
                                 ?? group.WholeDisk;
            }
            // Switching the view comes last, after the group and volume it shows are already set.
            LocationView = LocationView.DriveDetail;
        }, _ => CanStartScan());

        ScanDiskCommand = new RelayCommand(p =>
        {
            // The pattern both checks for a group and binds a non-null WholeDisk. Groups without a
            // whole-disk entry are ignored.
            if (p is not DriveGroup { WholeDisk: { } whole } || !CanStartScan())
            {
                return;
            }
            SelectedVolume = whole;
            // Moves the flow to the scan-type step without starting a scan, so the user still
            // picks quick or deep.
            Flow = RecoverFlow.ScanType;
        }, p => p is DriveGroup { HasWholeDisk: true } && CanStartScan());

        BrowseDiskCommand = new RelayCommand(async p =>
        {
            if (p is DriveGroup { WholeDisk: { } whole })
            {
                // The whole-disk entry goes through the same file-table read as a single
                // partition.
                await BrowseAsync(whole);
            }
        }, p => p is DriveGroup { HasWholeDisk: true } && CanStartScan());

        // Images, volume sets and locations are excluded — they are not disks to image.
        CreateImageCommand = new RelayCommand(p =>
        {
            // A DriveGroup stands for its whole disk. If the group has none, choice is null and
            // nothing is requested.
            var choice = p as VolumeChoice ?? (p as DriveGroup)?.WholeDisk;
            if (choice is not null)
            {
                // The image builder is reached only through this callback, and nothing happens
                // while no handler is attached.
                RequestCreateImage?.Invoke(choice);
            }
        }, p =>
        {
            // Any VolumeChoice qualifies unless its target is an image file, a location or a
            // virtual volume.
            if (p is VolumeChoice { Target.Kind: not (ScanTargetKind.ImageFile or ScanTargetKind.Location or ScanTargetKind.VirtualVolume) })
            {
                return true;
            }
            return p is DriveGroup group && group.HasWholeDisk;
        });

        // No can-execute delegate is passed here, unlike the scan commands. OpenDriveHealth
        // receives the raw command parameter.
        DriveHealthCommand = new RelayCommand(OpenDriveHealth);

        FindLostPartitionsCommand = new RelayCommand(FindLostPartitions);

        // Enabled for a drive group that has a Disk, or for a volume with a DiskNumber of zero or
        // more. A negative DiskNumber disables cloning.
        CloneDiskCommand = new RelayCommand(CloneDrive,
            p => (p as DriveGroup)?.Disk is not null
                || (p is VolumeChoice { DiskNumber: >= 0 }));

        OpenInExplorerCommand = new RelayCommand(p =>
        {
            if (p is VolumeChoice { DriveLetter: { Length: > 0 } letter })
            {
                // Trailing backslashes are trimmed before one is added, so both "E:" and "E:\"
                // become "E:\".
                OpenInExplorer(letter.TrimEnd('\\') + @"\");
            }
        }, p => p is VolumeChoice { DriveLetter.Length: > 0 });

        ResumeSavedScanForCommand = new RelayCommand(async p =>
        {
            if (!CanStartScan())
            {
                return;
            }
            // CanStartScan is rechecked before the lookup, which may end by opening a scan state.
            await ResumeSavedScanForAsync(p);
        }, _ => CanStartScan());

        // Moving between scanning and its results flips what fills the page.
        PropertyChanged += (_, e) =>
        {
            // IsBrowsing, LiveBannerText, ShowResultsLoading and ShowResultsEmpty are computed
            // from IsScanning and have no setters that notify. Raising LiveBannerText here
            // re-enters this handler and raises LiveBannerLine through the next check.
            if (e.PropertyName == nameof(IsScanning))
            {
                Raise(nameof(IsBrowsing));
                Raise(nameof(LiveBannerText));
                Raise(nameof(ShowResultsLoading));
                Raise(nameof(ShowResultsEmpty));
            }
            if (e.PropertyName is nameof(PercentText) or nameof(LiveBannerText))
            {
                Raise(nameof(LiveBannerLine));
            }
            // The two empty-state flags also depend on HasResults, so they must follow its changes
            // as well.
            if (e.PropertyName == nameof(HasResults))
            {
                Raise(nameof(ShowResultsLoading));
                Raise(nameof(ShowResultsEmpty));
            }
        };
    }

    /// <summary>
    /// Finds the newest saved scan of this same drive and opens it. When there is none,
    /// the user is asked to choose a scan file instead.
    /// </summary>
    private async Task ResumeSavedScanForAsync(object? target)
    {
        // When demo mode refuses the saved-scan feature, the method stops before any lookup or
        // picker.
        if (!await DemoMode.EnsureAsync(ProductFeature.SaveScanFile))
        {
            return;
        }

        string? file;
        // For a drive group, the whole-disk key goes first and then every partition key.
        // OfType<string> drops the null when the group has no whole disk.
        var keys = (target switch
        {
            VolumeChoice c => new List<string> { c.Key },
            DriveGroup g => g.Partitions.Select(p => p.Key).Prepend(g.WholeDisk?.Key).OfType<string>().ToList(),
            _ => new List<string>(),
        });
        // Built the same way as keys, but keeps the VolumeChoice objects, because IdentityOf needs
        // them.
        var targets = target switch
        {
            VolumeChoice c => new List<VolumeChoice> { c },
            DriveGroup g => g.Partitions.Prepend(g.WholeDisk).OfType<VolumeChoice>().ToList(),
            _ => new List<VolumeChoice>(),
        };
        // Volumes whose identity comes back null are left out, so they can match only by key.
        var identities = targets.Select(IdentityOf).OfType<string>().ToHashSet();
        // Places are compared ignoring case, both in this set and in the key test below.
        var places = keys.Select(PlaceOf).ToHashSet(StringComparer.OrdinalIgnoreCase);

        // The busy indicator stays up until Task.Run finishes, because the using block encloses
        // the await.
        using (BusyService.Begin("Looking for saved scans…"))
        {
            file = await Task.Run(() =>
            {
                try
                {
                    // && binds tighter than ||, so a summary matches either by target key or by
                    // having an identity in the set together with a place in the set. Summaries
                    // are ordered newest first, and FirstOrDefault(File.Exists) skips entries
                    // whose file is gone.
                    return _store.Summaries()
                        .Where(s => keys.Contains(s.TargetKey, StringComparer.OrdinalIgnoreCase)
                                    || s.DeviceIdentity is { } id && identities.Contains(id)
                                       && places.Contains(PlaceOf(s.TargetKey)))
                        .OrderByDescending(s => s.SavedUtc)
                        .Select(s => s.Path)
                        .FirstOrDefault(File.Exists);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    AuditLog.Debug("recover", "Saved scans could not be listed: " + ex.Message);
                    return null;
                }
            });
        }

        // Opening a found state returns at once, so the toast and picker below run only when
        // nothing matched.
        if (file is not null)
        {
            await OpenScanStateAsync(file);
            return;
        }

        ToastService.Show(Loc.T("No saved scan was found for this drive. Choose a scan file to open."), Tone.Info);
        await OpenScanFileAsync();
    }

    /// <summary>True while a scan runs and nothing has been found yet.</summary>
    public bool ShowResultsLoading => IsScanning && !HasResults;

    /// <summary>True when nothing has been scanned or opened at all.</summary>
    public bool ShowResultsEmpty => !IsScanning && !HasResults;

    /// <summary>Runs the File Table read and hands the result to the viewer.</summary>
    public async Task BrowseAsync(VolumeChoice volume)
    {
        if (IsScanning || IsRecovering)
        {
            return;
        }

        SelectedVolume = volume;
        // Must be true before ScanAsync runs, so IsBrowsing and both banner texts use the
        // file-table wording while the scan runs.
        _browseMode = true;
        // The scope text is not cleared afterwards, so the results keep their "File Table" title.
        ResultsScopeText = Loc.T("File Table");
        try
        {
            await ScanAsync(ScanMode.Quick);
        }
        finally
        {
            // Runs even when the scan throws, so a later scan is never labelled as a file-table
            // read.
            _browseMode = false;
            Raise(nameof(IsBrowsing));
            Raise(nameof(LiveBannerText));
        }
    }

    /// <summary>
    /// Runs a quick scan of the drive that holds <paramref name="fullPath"/>, narrowed to
    /// that folder, with the results titled <paramref name="title"/>.
    /// </summary>
    private async Task ScanFolderAsync(string fullPath, string title)
    {
        if (IsScanning || IsRecovering)
        {
            return;
        }

        // Whitespace or empty paths stop here with a warning naming the title. This happens before
        // any path parsing.
        if (string.IsNullOrWhiteSpace(fullPath))
        {
            ToastService.Show(Loc.F("{0} could not be located on this machine.", title), Tone.Warning);
            return;
        }

        // For "D:\Photos\Trip" the root is "D:\" and letter is "D:". A relative path gives an
        // empty root and is refused below.
        var root = Path.GetPathRoot(fullPath) ?? "";
        var letter = root.TrimEnd('\\');
        if (letter.Length == 0)
        {
            ToastService.Show(Loc.F("{0} is not on a lettered drive, so it cannot be scanned this way.", title),
                Tone.Warning);
            return;
        }

        // A DiskPartition entry with that letter is preferred. Any other entry with the same
        // letter is only a fallback. Letters are compared ignoring case.
        var volume = Volumes.FirstOrDefault(v => v.Target.Kind == ScanTargetKind.DiskPartition
                && string.Equals(v.DriveLetter, letter, StringComparison.OrdinalIgnoreCase))
            ?? Volumes.FirstOrDefault(v => string.Equals(v.DriveLetter, letter, StringComparison.OrdinalIgnoreCase));
        if (volume is null)
        {
            ToastService.Show(Loc.F("The drive {0} that holds {1} is not in the list. Refresh the drives and try again.",
                letter, title), Tone.Warning);
            return;
        }

        SelectedVolume = volume;
        // A folder scan is always a standard scan that also lists existing files, whatever options
        // were set before.
        IsStandardScan = true;
        ListExistingFiles = true;
        // Continuing the example, the scope becomes "Photos\Trip": the root is cut off and the
        // remaining backslashes are trimmed.
        _scanScope = fullPath.Substring(root.Length).Trim('\\');
        _scanScopeTitle = title;
        ResultsScopeText = title;
        // The audit line records the volume, the narrowed folder and the title before the scan
        // starts.
        AuditLog.Info("recover", $"Scan of {volume.Display} narrowed to '{_scanScope}' ({title}).");
        try
        {
            await ScanAsync(ScanMode.Quick);
        }
        finally
        {
            _scanScope = null;
            _scanScopeTitle = null;
        }
    }

    /// <summary>Takes a manually added entry off the list.</summary>
    private void RemoveLocation(VolumeChoice? volume)
    {
        // Repeats the command's kind check, so physical drives and locations are never removed,
        // even through a direct call.
        if (volume is null || volume.Target.Kind is not (ScanTargetKind.ImageFile or ScanTargetKind.VirtualVolume))
        {
            return;
        }
        // The list is not changed while a scan or a recovery may still use an entry.
        if (IsScanning || IsRecovering)
        {
            return;
        }

        // Captured before Remove, because the selection can no longer be tied to the removed entry
        // afterwards.
        var wasSelected = ReferenceEquals(SelectedVolume, volume);
        Volumes.Remove(volume);
        // Removing a virtual volume starts a refresh of the volume sets without awaiting it, so
        // the user is not held up.
        if (volume.Target.Kind is ScanTargetKind.VirtualVolume)
        {
            // A set's remaining disks go back on the list.
            RefreshVolumeSetsAsync();
        }
        // The cleared selection leaves the scan-type step with nothing to show, so the flow
        // returns home from that step.
        if (wasSelected)
        {
            SelectedVolume = null;
            if (Flow is RecoverFlow.ScanType)
            {
                GoHome();
            }
        }
        // The toast says that only the list entry went away and the image file on disk is
        // untouched.
        ToastService.Show(Loc.F("{0} was removed from the list. The file itself was not changed.",
            volume.CardTitle), Tone.Success);
        AuditLog.Info("recover", "'" + volume.Display + "' removed from the drive list.");
    }

    private void RefreshDiskSections()
    {
        // Clears and refills the existing collections instead of replacing them, so the instances
        // bound to the view stay the same.
        void Fill(ObservableCollection<DriveGroup> target, IEnumerable<DriveGroup> source)
        {
            target.Clear();
            foreach (var group in source)
            {
                target.Add(group);
            }
        }

        // Image groups go into neither list. Every other group goes to exactly one, depending on
        // IsExternal.
        Fill(InternalDisks, DriveGroups.Where(g => !g.IsImages && !g.IsExternal));
        Fill(ExternalDisks, DriveGroups.Where(g => !g.IsImages && g.IsExternal));

        // These four properties are computed from the refilled lists, so they are raised after
        // both fills.
        Raise(nameof(HasExternalDisks));
        Raise(nameof(HasAnyLocation));
        Raise(nameof(InternalHeader));
        Raise(nameof(ExternalHeader));
    }
}
