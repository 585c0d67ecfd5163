/*
 * Drives the disk-copy page. It reads the source disk's partition layout, lets the operator pick a
 * mode, the partitions and a target, and rebuilds either a ClonePlan or the exact-copy checks
 * after every change, so the page and the Start command's availability stay current. Reload feeds
 * Replan and RefreshExact, and Replan also uses Windows' shrink limits, which MeasureWindowsAsync
 * fills in later. StartAsync or StartExactAsync asks the operator to confirm, copies the settings
 * into plain values and runs Run/Copy or RunToImage/RunToDisk on a worker thread. The cancellation
 * source and pause gate for that work exist only while IsRunning is true. Finish or FinishExact
 * then turns the result into the result texts and refreshes the device list.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;
using DataRecoveryPro.App.Controls;
using DataRecoveryPro.App.Localization;
using DataRecoveryPro.App.Services;
using DataRecoveryPro.Core.Cloning;
using DataRecoveryPro.Core.Devices;
using DataRecoveryPro.Core.Diagnosis;
using DataRecoveryPro.Core.Diagnostics;
using DataRecoveryPro.Core.Imaging;
using DataRecoveryPro.Core.Integrity;
using DataRecoveryPro.Core.Licensing;
using DataRecoveryPro.Core.Safety;
using DataRecoveryPro.Core.Scanning;
using MahApps.Metro.IconPacks;

namespace DataRecoveryPro.App.ViewModels;

/// <summary>
/// Copies one disk onto another — the whole disk, or just Windows' partitions —
/// saves a disk as an image file, and makes or restores exact sector-by-sector
/// images.
/// </summary>
public sealed partial class CloneViewModel : ObservableObject
{
    /// <summary>
    /// The main view model. It supplies the disk list, the Recover page's volumes, the busy flags
    /// of the other pages that block a start, and the device refresh command run after every job.
    /// </summary>
    private readonly MainViewModel _shell;
    /// <summary>
    /// Created at the start of each run and disposed and set to null in that run's finally block.
    /// While it is null, the Stop command and the unstable-source dialog have nothing to cancel.
    /// </summary>
    private CancellationTokenSource? _cancellation;
    /// <summary>
    /// The current run's pause gate. AskAboutUnstableSourceAsync compares against this reference to
    /// tell whether a dialog still belongs to the run that is going on.
    /// </summary>
    private ScanPauseGate? _pause;
    /// <summary>
    /// The source layout with drive letters attached. It stays null when there is no source, when
    /// the disk cannot be opened, when it has no table, or after an I/O error; Replan and the
    /// capacity getters then show nothing.
    /// </summary>
    private DiskLayout? _layout;
    private DiskViewModel? _sourceDisk;
    private DiskViewModel? _targetDisk;
    /// <summary>
    /// Cleared whenever the target changes, so the erase warning must be confirmed again for each
    /// disk.
    /// </summary>
    private bool _acknowledged;
    private string _imagePath;
    private bool _imageAsVhd;
    /// <summary>
    /// The most recent plan. A null Refusal is what CanStart, FitText and NewWindowsText treat as
    /// "this can run".
    /// </summary>
    private ClonePlan? _plan;
    /// <summary>
    /// Set only when StartExactAsync refuses a FAT32 destination. It lets an edit of ExactImagePath
    /// clear that refusal without clearing the refusals RefreshExact produces.
    /// </summary>
    private bool _fatRefused;
    /// <summary>
    /// The path reported by the last exact run. ResultImage uses it in ExactToImage mode, because
    /// there the format can change the file name.
    /// </summary>
    private string? _resultImagePath;

    public CloneViewModel(MainViewModel shell)
    {
        _shell = shell;
        // CanStart is re-evaluated after each CommandManager.InvalidateRequerySuggested call.
        // Replan, RefreshExact, Acknowledged and IsRunning all make that call.
        StartCommand = new RelayCommand(async _ => await StartAsync(), _ => CanStart);
        // Stop only signals the token. The run's own finally block clears the running state once
        // the worker returns.
        StopCommand = new RelayCommand(_ => _cancellation?.Cancel(), _ => IsRunning);
        PauseCommand = new RelayCommand(_ => TogglePause(), _ => IsRunning);
        BrowseImageCommand = new RelayCommand(async _ => await BrowseImageAsync(), _ => !IsRunning);
        RefreshCommand = new RelayCommand(_ => Reload(), _ => !IsRunning);

        // Enabled only while the result image exists, so GetDirectoryName always receives a real
        // path here.
        OpenImageFolderCommand = new RelayCommand(_ => RecoverViewModel.OpenInExplorer(Path.GetDirectoryName(ResultImage)!),
            _ => File.Exists(ResultImage));
        // Hands the finished image to the Recover page, switches the shell to that page, and opens
        // its scan-type step.
        ScanImageCommand = new RelayCommand(_ =>
        {
            _shell.Recover.AddImageFile(ResultImage);
            _shell.CurrentPage = "Recover";
            _shell.Recover.ShowStep(RecoverFlow.ScanType);
        }, _ => File.Exists(ResultImage) && !IsRunning);
        BrowseExactImageCommand = new RelayCommand(async _ => await BrowseExactImageAsync(), _ => !IsRunning);
        BrowseRestoreImageCommand = new RelayCommand(_ => BrowseRestoreImage(), _ => !IsRunning);
        // Clearing IsFinished and IsRunning brings ShowSetup back. Reload then rereads the source,
        // because the copy may have changed the disks.
        NewCloneCommand = new RelayCommand(_ =>
        {
            IsFinished = false;
            Acknowledged = false;
            Reload();
        }, _ => !IsRunning);

        // The default image path is in the user's Documents folder, named with today's date and
        // the .img extension to match ImageAsVhd = false.
        _imagePath = DefaultImagePath();
    }

    public ICommand StartCommand { get; }
    public ICommand StopCommand { get; }
    public ICommand PauseCommand { get; }
    public ICommand BrowseImageCommand { get; }
    public ICommand RefreshCommand { get; }
    public ICommand OpenImageFolderCommand { get; }
    public ICommand ScanImageCommand { get; }
    public ICommand NewCloneCommand { get; }
    public ICommand BrowseExactImageCommand { get; }
    public ICommand BrowseRestoreImageCommand { get; }

    /// <summary>The image a run produced: the exact image's own path, or the
    /// image file path otherwise.</summary>
    private string ResultImage => Mode == CloneMode.ExactToImage ? _resultImagePath ?? "" : ImagePath;

    /// <summary>
    /// This is the shell's own collection, so disks added or removed there appear here without a
    /// copy.
    /// </summary>
    public ObservableCollection<DiskViewModel> Disks => _shell.Disks;

    // ---- What to copy --------------------------------------------------

    /// <summary>Chooses the disk to copy.</summary>
    public void SelectSource(int diskNumber)
    {
        // Ignored during a run, so the source and plan cannot change under a copy that is in
        // progress.
        if (IsRunning) return;
        // An unknown disk number leaves the current selection as it is.
        var disk = Disks.FirstOrDefault(d => d.Number == diskNumber);
        if (disk is not null) SourceDisk = disk;
    }

    public void EnsureSelection()
    {
        // If the chosen source has left the disk list, it prefers the disk Windows runs from, then
        // the first disk. Setting SourceDisk calls Reload; otherwise Reload runs directly so the
        // table is read afresh.
        if (IsRunning) return;
        if (SourceDisk is null || !Disks.Contains(SourceDisk))
            SourceDisk = Disks.FirstOrDefault(IsSystemDisk) ?? Disks.FirstOrDefault();
        else
            Reload();
    }

    public CloneMode Mode
    {
        get => _mode;
        set
        {
            // Set returns false when the value is unchanged, and then nothing below is recomputed.
            if (!Set(ref _mode, value)) return;
            foreach (var p in new[]
            {
                nameof(IsMigrate), nameof(IsWholeDisk), nameof(IsImage), nameof(HasDiskTarget),
                nameof(StartText), nameof(StartGlyph), nameof(JobTitle)
            }) Raise(p);

            // The order matters. The partition ticks are set first, Replan then reads them through
            // Chosen, and RaiseExact finally runs RefreshExact for the exact modes.
            ApplyModeToPartitions();
            Replan();
            RaiseExact();
        }
    }

    /// <summary>
    /// A radio-button style pair: only true changes Mode. The false written by the button being
    /// unchecked is ignored, so the bindings do not undo each other.
    /// </summary>
    public bool IsMigrate { get => Mode == CloneMode.MigrateSystem; set { if (value) Mode = CloneMode.MigrateSystem; } }

    public bool IsWholeDisk { get => Mode == CloneMode.WholeDisk; set { if (value) Mode = CloneMode.WholeDisk; } }

    public bool IsImage { get => Mode == CloneMode.ImageFile; set { if (value) Mode = CloneMode.ImageFile; } }

    /// <summary>
    /// False for the two modes that write a file. ExactToDisk and both plan modes write to a disk.
    /// </summary>
    public bool HasDiskTarget => Mode is not (CloneMode.ImageFile or CloneMode.ExactToImage);

    private CloneMode _mode;

    // ---- The source ----------------------------------------------------

    public DiskViewModel? SourceDisk
    {
        get => _sourceDisk;
        set
        {
            if (!Set(ref _sourceDisk, value)) return;
            // Targets leaves out the source, so the list has to be raised again for the new one.
            Raise(nameof(Targets));
            // A target that is now the source is dropped, so one disk cannot be both.
            if (TargetDisk is not null && value is not null && TargetDisk.Number == value.Number) TargetDisk = null;
            // Reload rebuilds the rows, the plan and the exact checks for the new source.
            Reload();
        }
    }
    
    /// <summary>
    /// Reads, for example, "GPT (UEFI) · 4 partitions · 512 GB". It is empty until a layout has
    /// been read.
    /// </summary>
    public string SourceSummary => _layout is null ? ""
        : Loc.F("{0} · {1} partitions · {2}",
            _layout.Scheme == PartitionScheme.Gpt ? "GPT (UEFI)" : "MBR (BIOS)",
            _layout.Partitions.Count, DestinationGuard.FormatBytes(_layout.DiskLength));

    public ObservableCollection<ClonePartitionRow> Partitions { get; } = new();

    /// <summary>Reads the source disk's partition table again and rebuilds the
    /// rows, the plan and the exact-copy checks.</summary>
    private void Reload()
    {
        // Everything is cleared first, so each early return below leaves no stale rows, layout or
        // error.
        Partitions.Clear();
        _layout = null;
        _noTable = false;
        ErrorText = "";
        var source = SourceDisk;
        if (source is null)
        {
            // With no source, Replan and RefreshExact still run so they clear their own output.
            Replan();
            RefreshExact();
            return;
        }

        try
        {
            // Opened with a 512-byte sector argument only to read the table. A null reader is
            // taken as "could not open", and the message asks for elevation.
            using var disk = RawVolumeReader.OpenPhysicalDisk(source.Number, 512);
            if (disk is null)
            {
                ErrorText = Loc.T("The source disk could not be opened. Restart DRE Pro as administrator and try again.");
                Replan();
                RefreshExact();
                return;
            }

            // The size the device model reports is preferred, and the reader's length is used only
            // when the model gives none.
            var length = source.Model.SizeInBytes ?? disk.Length;
            var layout = ClonePlanner.ReadLayout(disk, length);
            if (layout is null)
            {
                // Recorded so that HasError hides this message while an exact mode is chosen.
                _noTable = true;
                ErrorText = Loc.T("This disk has no partition table that can be cloned.");
                Replan();
                RefreshExact();
                return;
            }

            // Letters keyed by byte offset let WithLetters tag each partition, and WindowsLetter
            // picks which one holds Windows.
            var letters = LettersOnDisk(source);
            _layout = ClonePlanner.WithLetters(layout, letters, WindowsLetter(letters.Values));
            // Each row is given Replan as its callback.
            foreach (var partition in _layout.Partitions) Partitions.Add(new ClonePartitionRow(partition, Replan));
            // Applies the mode's ticks once the rows exist. Replan below then plans from them.
            ApplyModeToPartitions();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            ErrorText = UiError.Text(ex, "app");
        }

        // These last steps also run after a caught I/O error, with _layout still null.
        Raise(nameof(SourceSummary));
        // Started and not awaited. The method returns at once when there is no lettered Windows
        // partition or when that letter has already been measured.
        _ = MeasureWindowsAsync();
        Replan();
        RefreshExact();
    }

    /// <summary>The drive letters of the disk's volumes, by the byte offset at
    /// which each starts on the disk.</summary>
    private Dictionary<long, string> LettersOnDisk(DiskViewModel disk)
    {
        var letters = new Dictionary<long, string>();
        foreach (var volume in disk.Model.Volumes)
        {
            var letter = volume.DriveLetter;
            // Volumes without a letter cannot be matched to a device path and are skipped.
            if (letter is not { Length: > 0 }) continue;
            // The letter is stripped of any trailing backslash and colon and given a single colon
            // again, so "C:\" and "C:" both become "\\.\C:". A volume can report extents on
            // several disks.
            foreach (var (diskNumber, offset, _) in DeviceEnumerator.GetVolumeExtents(@"\\.\" + letter.TrimEnd('\\', ':') + ":"))
            {
                // Only extents on this disk count. TryAdd keeps the first letter found at a given
                // offset.
                if (diskNumber == disk.Number) letters.TryAdd(offset, letter.TrimEnd('\\'));
            }
        }

        // The Recover page's drive-letter volumes on this disk fill any offsets not found above.
        // Entries already present are kept.
        foreach (var volume in _shell.Recover.Volumes.Where(v =>
                     v.DiskNumber == disk.Number && v.Target.Kind == ScanTargetKind.DriveLetter && v.DriveLetter.Length > 0))
        {
            letters.TryAdd(volume.Target.StartOffset, volume.DriveLetter.TrimEnd('\\'));
        }
        return letters;
    }

    /// <summary>The letter of the volume Windows is on: the running system's
    /// drive when it is among them, or else the first that holds a Windows
    /// registry.</summary>
    private static string? WindowsLetter(IEnumerable<string> letters)
    {
        // SystemDrive holds the running system's drive, such as "C:".
        var running = Environment.GetEnvironmentVariable("SystemDrive");
        var list = letters.ToList();
        // Compared with colons removed and case ignored. The environment's own string is returned,
        // not the list entry.
        if (running is { Length: > 0 }
            && list.Any(l => string.Equals(l.TrimEnd(':'), running.TrimEnd(':'), StringComparison.OrdinalIgnoreCase)))
            return running;

        // Otherwise each letter is probed for the registry hive file under
        // Windows\System32\config. A letter that throws while probed counts as not holding it.
        return list.FirstOrDefault(l =>
        {
            try
            {
                // Normalises the letter to a root such as "D:\" before the path is combined.
                return File.Exists(Path.Combine(l.TrimEnd('\\', ':') + ":\\", "Windows", "System32", "config", "SYSTEM"));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
            {
                return false;
            }
        });
    }

    /// <summary>Windows' own volume on the source, if it has a drive letter.</summary>
    private LayoutPartition? WindowsPartition
        => _layout?.Partitions.FirstOrDefault(p => p.Role == PartitionRole.Windows && p.DriveLetter.Length > 0);

    /// <summary>Asks Windows how small its volume can be made, and how much of
    /// it is in use, once per volume.</summary>
    private async Task MeasureWindowsAsync()
    {
        // Skips when this letter already has limits. A measurement that produced no limits is
        // tried again on the next Reload.
        var windows = WindowsPartition;
        if (windows is null || (windows.DriveLetter == _limitsLetter && _limits is not null)) return;

        var letter = windows.DriveLetter;
        // The letter is recorded before the await, so a call for another letter that starts
        // meanwhile makes this one's result stale; that result is dropped below.
        _limitsLetter = letter;
        _limits = null;
        _measuring = true;
        // Raised now so "Measuring…" appears while the query runs.
        RaiseCapacity();
        try
        {
            // Both queries run on the thread pool so the page does not stall while Windows
            // answers.
            var (limits, used) = await Task.Run(() =>
            {
                long inUse = 0;
                try
                {
                    var drive = new DriveInfo(letter);
                    // Used space is total minus the free space available to this user. For
                    // example, a 500 GB volume with 320 GB available gives 180 GB in use. Errors
                    // leave it at 0.
                    inUse = drive.TotalSize - drive.AvailableFreeSpace;
                }
                catch (Exception ex) when (ex is IOException or ArgumentException or UnauthorizedAccessException)
                {
                }
                // The query has no cancellation, and its result may be null. Replan then cannot
                // offer a shrink.
                return (PartitionResize.Query(letter, CancellationToken.None), inUse);
            });
            // If the recorded letter changed while awaiting, this result belongs to an old source
            // and is dropped. The finally block still runs.
            if (_limitsLetter != letter) return;
            _limits = limits;
            _windowsUsed = used;
        }
        finally
        {
            // Whether or not the measurement succeeded, the flag is cleared and the plan is
            // rebuilt, so the Fit and Refusal texts move past "Measuring…".
            _measuring = false;
            Replan();
        }
    }

    /// <summary>The drive letter whose resize limits were last measured.</summary>
    private string _limitsLetter = "";
    /// <summary>
    /// Windows' resize limits for _limitsLetter. Min is the floor under any shrink, and null means
    /// they are not known.
    /// </summary>
    private ResizeLimits? _limits;
    /// <summary>What Windows says it is using on its volume: shrinking cannot
    /// get below it.</summary>
    private long _windowsUsed;

    /// <summary><c>true</c> while these are being measured.</summary>
    private bool _measuring;

    /// <summary>Windows' volume reduced to make it fit, once <see cref="Replan"/>
    /// has chosen that. <c>null</c> while it fits as it is.</summary>
    private long? _shrinkTo;

    /// <summary>Kept above Windows' reported minimum when the volume is shrunk.</summary>
    private const long ShrinkHeadroom = 2L << 30;

    /// <summary>
    /// Shown only for modes that write to a disk, once a layout exists.
    /// </summary>
    public bool HasCapacity => HasDiskTarget && _layout is not null && !IsExactMode;

    /// <summary>Only in a migration, to show what Windows' own volume takes.</summary>
    public bool ShowWindowsCapacity => IsMigrate
        && WindowsPartition is { } w && Partitions.Any(r => r.IsIncluded && r.Model.Index == w.Index);

    /// <summary>The partitions ticked to be copied.</summary>
    private List<LayoutPartition> Chosen
        => Partitions.Where(r => r.IsIncluded).Select(r => r.Model).ToList();

    public string SourceCapacityText
    {
        get
        {
            // An em dash stands in until a layout exists.
            if (_layout is null) return "—";
            // A whole-disk copy needs room up to the end of its last partition.
            if (Mode == CloneMode.WholeDisk) return DestinationGuard.FormatBytes(_layout.EndOfLastPartition);
            // Other modes need only the chosen partitions' total length, without alignment or
            // reserves.
            return DestinationGuard.FormatBytes(Chosen.Sum(p => p.LengthBytes));
        }
    }

    public string SourceCapacityLabel => Mode == CloneMode.WholeDisk
        ? Loc.T("Partitions End At") : Loc.T("Partitions To Copy");

    public string SourceCapacityCaption => _layout is null ? ""
        : Mode != CloneMode.WholeDisk
            ? (IsMigrate && WindowsPartition is null
                ? Loc.T("Windows was not found on this disk — tick what to copy")
                : Loc.F("{0} Of {1} Partitions · Not The Whole Disk", Chosen.Count, _layout.Partitions.Count))
            : Loc.F("On A {0} Disk", DestinationGuard.FormatBytes(_layout.DiskLength));

    /// <summary>
    /// What the chosen partitions need in space on the target — their own
    /// length, and a smaller Windows when it can be made smaller. Uses Windows'
    /// measured minimum, or its used space, or its full size when it cannot
    /// say either.
    /// </summary>
    private long? WindowsNeedsBytes
    {
        get
        {
            // Null when no layout is read or nothing is ticked, and the text then shows an em
            // dash.
            if (_layout is null) return null;
            var chosen = Chosen;
            if (chosen.Count == 0) return null;
            // Fixed overhead is the layout's head reserve, plus 1 MiB, plus its tail reserve.
            long headroom = ClonePlanner.HeadReserve(_layout) + (1L << 20) + ClonePlanner.TailReserve(_layout);
            var windows = WindowsPartition;
            if (windows is null || chosen.All(p => p.Index != windows.Index))
            {
                // When Windows is not among the chosen, every chosen partition is rounded up to a
                // whole MiB at full size.
                return headroom + chosen.Sum(p => RoundUpToMiB(p.LengthBytes));
            }
            // Windows' share is the smaller of its size and its floor plus 2 GiB. The floor is the
            // measured minimum, or else the used space. For example, a 200 GiB volume with a 40
            // GiB minimum needs 42 GiB.
            long windowsSize = _limits is not null
                ? Math.Min(windows.LengthBytes, _limits.Min + ShrinkHeadroom)
                : _windowsUsed > 0
                    ? Math.Min(windows.LengthBytes, _windowsUsed + ShrinkHeadroom)
                    : windows.LengthBytes;
            // Adds Windows' MiB-rounded share to the other chosen partitions, each rounded to a
            // MiB at full size.
            return headroom + RoundUpToMiB(windowsSize) + chosen.Where(p => p.Index != windows.Index).Sum(p => RoundUpToMiB(p.LengthBytes));
        }
    }

    /// <summary>
    /// "Measuring…" shows only until limits arrive. A stale value is replaced, not hidden.
    /// </summary>
    public string WindowsNeedsText => _measuring && _limits is null ? Loc.T("Measuring…")
        : WindowsNeedsBytes is { } n ? DestinationGuard.FormatBytes(n) : "—";

    public string WindowsNeedsCaption => WindowsPartition is not { } w ? ""
        : _limits is not null ? Loc.F("{0} At Its Smallest, With Room To Work", w.DriveLetter)
        : _windowsUsed > 0 ? Loc.F("Estimated From The Space Used On {0}", w.DriveLetter)
        : "";

    public string WindowsSizeText => WindowsPartition is { } w ? DestinationGuard.FormatBytes(w.LengthBytes) : "—";

    public string WindowsUsedText => _windowsUsed > 0
        ? Loc.F("{0} Used", DestinationGuard.FormatBytes(_windowsUsed)) : "";

    /// <summary>
    /// Unlike WindowsNeedsText, this shows "Measuring…" whenever a measurement is running, even
    /// over known limits.
    /// </summary>
    public string WindowsMinText => _measuring ? Loc.T("Measuring…")
        : _limits is { } l ? DestinationGuard.FormatBytes(l.Min)
        : WindowsPartition is not null ? Loc.T("Not Known") : "—";

    public string WindowsMinCaption => Loc.F("Smallest Possible: {0}", WindowsMinText);

    public string TargetCapacityText => TargetDisk?.CapacityText ?? Loc.T("Choose A Target");

    /// <summary>
    /// Windows' volume as planned on the target, and what would be free on it.
    /// </summary>
    public string NewWindowsText
    {
        get
        {
            // Needs a plan that was accepted and a lettered Windows partition.
            if (_plan is not { Refusal: null } p || WindowsPartition is not { } w) return "—";
            // The plan's entry for Windows' index gives its planned length. After a shrink, this
            // is the reduced size WithWindowsSize put in. Without an entry, the original length is
            // used.
            long size = p.Partitions.FirstOrDefault(x => x.Source.Index == w.Index)?.Source.LengthBytes ?? w.LengthBytes;
            // Free space is the planned size minus the used space, floored at 0, and it is shown
            // only when usage is known.
            return _windowsUsed > 0
                ? Loc.F("{0} · {1} Free", DestinationGuard.FormatBytes(size),
                    DestinationGuard.FormatBytes(Math.Max(0, size - _windowsUsed)))
                : DestinationGuard.FormatBytes(size);
        }
    }

    /// <summary>
    /// Mentioned only when more than 64 MiB is left past the plan's TargetEnd on the target.
    /// </summary>
    public string LeftOverText => _plan is { Refusal: null } p && p.TargetLength - p.TargetEnd > 64L << 20
        ? Loc.F("{0} left unallocated — extend C: into it in Disk Management",
                DestinationGuard.FormatBytes(p.TargetLength - p.TargetEnd)) : "";

    public bool HasLeftOver => LeftOverText.Length > 0;

    /// <summary>
    /// Whether the copy fits, as it is or reduced.
    /// </summary>
    public string FitText => TargetDisk is null
        ? Loc.T("Choose A Target Disk")
        : _plan is not { Refusal: null }
            ? _measuring ? Loc.T("Measuring…") : Loc.T("Too Small")
            : _shrinkTo is not null
                ? Loc.T("Fits Once C: Is Made Smaller")
                : Loc.T("Fits As It Is");

    /// <summary>
    /// Neutral while measuring, so a plan that is refused for now does not flash red.
    /// </summary>
    public Tone FitTone => TargetDisk is null || _measuring ? Tone.Neutral
        : _plan is not { Refusal: null } ? Tone.Danger
        : _shrinkTo is not null ? Tone.Info : Tone.Success;

    public string ShrinkText => _shrinkTo is { } s && WindowsPartition is { } w
        ? Loc.F("{0} is made smaller, from {1} to {2}, just before the copy, using Windows' own Shrink Volume — your files stay where they are. It gets its full size back on this PC when the copy ends.",
            w.DriveLetter, DestinationGuard.FormatBytes(w.LengthBytes), DestinationGuard.FormatBytes(s))
        : "";

    public bool HasShrink => ShrinkText.Length > 0;

    /// <summary>
    /// Every capacity value is a computed getter, so all of them have to be raised by hand whenever
    /// their inputs change.
    /// </summary>
    private void RaiseCapacity()
    {
        foreach (var p in new[]
        {
            nameof(HasCapacity), nameof(ShowWindowsCapacity), nameof(SourceCapacityText), nameof(SourceCapacityLabel),
            nameof(SourceCapacityCaption), nameof(WindowsNeedsText), nameof(WindowsNeedsCaption), nameof(WindowsSizeText),
            nameof(WindowsUsedText), nameof(WindowsMinText), nameof(WindowsMinCaption), nameof(TargetCapacityText),
            nameof(NewWindowsText), nameof(LeftOverText), nameof(HasLeftOver), nameof(FitText), nameof(FitTone),
            nameof(ShrinkText), nameof(HasShrink)
        }) Raise(p);
    }

    private void ApplyModeToPartitions()
    {
        // True when any row has the Windows role, whatever the mode.
        var isMigrate = Partitions.Any(p => p.Model.Role == PartitionRole.Windows);
        foreach (var p in Partitions)
        {
            // A whole-disk copy takes every partition, so the rows are locked.
            p.IsLocked = Mode == CloneMode.WholeDisk;
            // Whole disk ticks every row. On a disk with a Windows partition, other modes tick
            // only rows marked IsSystem; on a disk without one, every row is ticked.
            p.SetQuietly(Mode == CloneMode.WholeDisk || (isMigrate ? p.IsSystem : true));
        }
    }

    /// <summary>Disks that may be written to: never the one Windows runs from,
    /// nor the source, nor (for a restore) the disk the image is on.</summary>
    public IEnumerable<DiskViewModel> Targets => Mode == CloneMode.ExactToDisk
        ? Disks.Where(d => !IsSystemDisk(d) && !ImageDiskNumbers().Contains(d.Number)).ToList()
        : Disks.Where(d => d.Number != SourceDisk?.Number && !IsSystemDisk(d)).ToList();

    public DiskViewModel? TargetDisk
    {
        get => _targetDisk;
        set
        {
            if (!Set(ref _targetDisk, value)) return;
            // A new target needs its own confirmation, so the acknowledgement is cleared.
            Acknowledged = false;
            Raise(nameof(TargetWarning));
            Raise(nameof(HasTargetWarning));
            Replan();
            // The exact restore's size, sector-size and write-block checks depend on the target.
            if (IsExactToDisk) RefreshExact();
        }
    }

    /// <summary>
    /// The target's current volumes are listed after the erase warning when it has any.
    /// </summary>
    public string TargetWarning => TargetDisk is null
        ? ""
        : Loc.F("Everything on Disk {0} ({1}, {2}) will be erased and replaced.",
            TargetDisk.Number, TargetDisk.Title, TargetDisk.CapacityText)
            + (TargetDisk.Model.Volumes.Count > 0
                ? " " + Loc.F("It holds {0} now.", string.Join(", ", TargetDisk.Model.Volumes.Select(v => v.Display)))
                : "");

    /// <summary>
    /// Hidden in the modes that write only to a file.
    /// </summary>
    public bool HasTargetWarning => TargetWarning.Length > 0 && HasDiskTarget;

    public bool Acknowledged
    {
        get => _acknowledged;
        set
        {
            // The acknowledgement is part of CanStart, so the Start command is re-queried.
            if (Set(ref _acknowledged, value)) CommandManager.InvalidateRequerySuggested();
        }
    }

    public string ImagePath
    {
        get => _imagePath;
        // Null becomes "", so the Trim in CanStart never sees null. Replanning also re-queries
        // command availability.
        set { if (Set(ref _imagePath, value ?? "")) Replan(); }
    }

    public bool ImageAsVhd
    {
        get => _imageAsVhd;
        set
        {
            if (!Set(ref _imageAsVhd, value)) return;
            // Switching format swaps the extension. The ImagePath setter then replans.
            ImagePath = Path.ChangeExtension(ImagePath, value ? ".vhd" : ".img");
        }
    }

    /// <summary>
    /// Image the whole disk rather than the chosen partitions.
    /// </summary>
    private bool _imageWholeDisk;

    public bool ImageWholeDisk
    {
        get => _imageWholeDisk;
        set
        {
            if (!Set(ref _imageWholeDisk, value)) return;
            // On, every row is ticked; off, only rows marked IsSystem are. Replan then sizes the
            // image from the new selection.
            foreach (var p in Partitions) p.SetQuietly(value || p.IsSystem);
            Replan();
        }
    }

    private static string DefaultImagePath()
        => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            $"Windows Backup {DateTime.Now:yyyy-MM-dd}.img");

    private async Task BrowseImageAsync()
    {
        // FilterIndex is 1-based: 1 selects .img and 2 selects .vhd, matching the current format.
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = Loc.T("Save The Image As"),
            Filter = "Raw Disk Image (*.img)|*.img|Virtual Hard Disk, Fixed (*.vhd)|*.vhd",
            FilterIndex = ImageAsVhd ? 2 : 1,
            FileName = Path.GetFileName(ImagePath),
            InitialDirectory = Path.GetDirectoryName(ImagePath),
        };
        var source = SourceDisk is { } d ? RecoverySource.Disk(d.Number) : RecoverySource.None;
        var path = await SafeLocations.PickSaveFileAsync(dialog, source);
        if (path is null) return;

        // The field is set directly, bypassing the ImageAsVhd setter, so the picked path is not
        // passed through ChangeExtension. The format follows the extension chosen in the dialog.
        _imageAsVhd = path.EndsWith(".vhd", StringComparison.OrdinalIgnoreCase);
        Raise(nameof(ImageAsVhd));
        ImagePath = path;
    }

    /// <summary>
    /// Passed to CloneOptions.UsedSpaceOnly for plan copies. Exact copies do not use it.
    /// </summary>
    public bool UsedSpaceOnly { get => _usedSpaceOnly; set => Set(ref _usedSpaceOnly, value); }

    private bool _usedSpaceOnly = true;

    /// <summary>
    /// Used by both the plan copy and the exact copy.
    /// </summary>
    public bool Verify { get => _verify; set => Set(ref _verify, value); }
    private bool _verify;

    /// <summary>
    /// Changes where the planner puts the recovery partition on the target, so it replans.
    /// </summary>
    public bool RecoveryAtEnd { get => _recoveryAtEnd; set { if (Set(ref _recoveryAtEnd, value)) Replan(); } }
    private bool _recoveryAtEnd = true;

    /// <summary>
    /// Both are filled by Blocks from Replan: the source from its layout, the target from the plan.
    /// </summary>
    public ObservableCollection<LayoutBlock> SourceBlocks { get; } = new();
    public ObservableCollection<LayoutBlock> TargetBlocks { get; } = new();

    public string PlanText { get => _planText; private set => Set(ref _planText, value); }
    private string _planText = "";

    public string RefusalText { get => _refusalText; private set { if (Set(ref _refusalText, value)) Raise(nameof(HasRefusal)); } }
    private string _refusalText = "";

    public bool HasRefusal => RefusalText.Length > 0;

    public string ErrorText { get => _errorText; private set { if (Set(ref _errorText, value)) Raise(nameof(HasError)); } }
    private string _errorText = "";

    /// <summary>A "no partition table" error is not shown while an exact copy
    /// is chosen: Exact copies the raw sectors and never needed the table's
    /// contents.</summary>
    public bool HasError => ErrorText.Length > 0 && !(_noTable && IsExactMode);

    /// <summary>
    /// Set by Reload when the source has no partition table that can be read.
    /// </summary>
    private bool _noTable;

    private void Replan()
    {
        // Everything is reset first, so each early return leaves no plan, and CanStart stays
        // false.
        _plan = null;
        _shrinkTo = null;
        SourceBlocks.Clear();
        TargetBlocks.Clear();
        PlanText = "";
        RefusalText = "";
        // The exact modes and a missing layout need no plan. Only the capacity values and commands
        // are refreshed.
        if (_layout is null || IsExactMode) { RaiseCapacity(); CommandManager.InvalidateRequerySuggested(); return; }

        // Colours are assigned by position and repeat from the sixth partition on.
        string[] brushes = { "PrimaryBrush", "InfoBrush", "PrimaryPressedBrush", "WarningBrush", "TextSecondaryBrush" };
        // Keyed by partition Index, so a partition has the same colour in the source and target
        // bars.
        var colour = _layout.Partitions.Select((p, i) => (p, brush: brushes[i % brushes.Length]))
            .ToDictionary(x => x.p.Index, x => x.brush);

        // The source bar spans the whole disk length.
        Blocks(SourceBlocks, _layout.Partitions.Select(p => (p.Description, p.StartOffset, p.LengthBytes, colour[p.Index])),
            _layout.DiskLength);

        var chosen = Chosen;

        // An image file is as long as the partitions it holds need; a disk is
        // as long as it is.
        long? targetLength = Mode == CloneMode.ImageFile ? null : TargetDisk?.Model.SizeInBytes;
        // An image file is sized from the plan itself, so it has no disk to refuse it.
        if (Mode == CloneMode.ImageFile)
        {
            // For partitions, the first plan uses twice the disk length just to learn TargetEnd.
            // That end plus the tail reserve and 1 MiB is rounded up to a MiB and planned again.
            // With a TargetEnd of 100 GiB and a 16,896-byte tail, the final length is 102,402 MiB.
            _plan = ImageWholeDisk
                ? ClonePlanner.PlanWholeDisk(_layout, _layout.DiskLength)
                : ClonePlanner.PlanPartitions(_layout, chosen,
                    Align(ClonePlanner.PlanPartitions(_layout, chosen, _layout.DiskLength * 2, false).TargetEnd
                          + ClonePlanner.TailReserve(_layout) + (1L << 20), 1L << 20), false);
        }
        else if (targetLength is { } tl)
        {
            // A write-blocked target is refused before planning, so _plan stays null.
            if (TargetDisk!.Model.WriteBlocked == true)
            {
                RefusalText = Loc.T("This disk is write-blocked. Take the block off on the Write Blocker page to copy onto it.");
                CommandManager.InvalidateRequerySuggested();
                return;
            }
            // A target that reports a different sector size is refused. One that reports none is
            // not checked.
            if (TargetDisk.Model.BytesPerSector is { } o && o != _layout.SectorSize)
            {
                RefusalText = Loc.F("The source uses {0}-byte sectors and the target {1}-byte sectors; a sector-by-sector copy between them would not start.",
                    _layout.SectorSize, o);
                CommandManager.InvalidateRequerySuggested();
                return;
            }
            // A whole-disk plan needs room for everything up to the last partition's end. A
            // migration plans only the ticked partitions.
            _plan = Mode == CloneMode.WholeDisk
                ? ClonePlanner.PlanWholeDisk(_layout, tl)
                : ClonePlanner.PlanPartitions(_layout, chosen, tl, RecoveryAtEnd);

            // A Windows migration that does not fit can fit once Windows' volume
            // is made smaller with Windows' own Shrink Volume: the job shrinks it
            // first and gives the size back afterwards.
            if (Mode == CloneMode.MigrateSystem && _plan.Refusal is not null && _layout.Scheme == PartitionScheme.Gpt
                && WindowsPartition is { } windows && chosen.Any(p => p.Index == windows.Index))
            {
                // The largest Windows size at which the chosen partitions would fit this target,
                // or 0.
                long fits = FitWindows(_layout, chosen, windows, tl, RecoveryAtEnd);
                // A shrink is offered only when limits are known, the fit is at least Windows'
                // minimum plus 2 GiB, and it is truly smaller than today's volume.
                if (_limits is not null && fits > 0 && fits >= _limits.Min + ShrinkHeadroom && fits < windows.LengthBytes)
                {
                    // The plan is rebuilt with Windows at the fitting size. _shrinkTo tells
                    // StartAsync to shrink before copying.
                    var (layout, chosenFit) = WithWindowsSize(_layout, chosen, windows, fits);
                    _plan = ClonePlanner.PlanPartitions(layout, chosenFit, tl, RecoveryAtEnd);
                    _shrinkTo = fits;
                }
                else if (_limits is { } tooSmall)
                {
                    // The other chosen partitions are counted at full length as the boot and
                    // recovery share.
                    long reserved = chosen.Where(p => p.Index != windows.Index).Sum(p => p.LengthBytes);
                    // The record's with expression keeps the refused plan and replaces only its
                    // message, so the target blocks are still drawn.
                    _plan = _plan with
                    {
                        Refusal = Loc.F(
                            "Windows needs at least {0} on the new disk ({1} for {2} and {3} for the boot and recovery partitions), and the target holds {4}. Choose a larger target disk, or free up space on {2} first.",
                            DestinationGuard.FormatBytes(tooSmall.Min + ShrinkHeadroom + reserved),
                            DestinationGuard.FormatBytes(tooSmall.Min + ShrinkHeadroom), windows.DriveLetter,
                            DestinationGuard.FormatBytes(reserved), DestinationGuard.FormatBytes(tl))
                          + " " + Loc.T("To free space: empty the Recycle Bin, run Disk Cleanup, move large files to another drive, or turn off hibernation (its file is as large as the PC's memory).")
                          // Windows' minimum can lie well above the used space
                          // when some of the volume's files cannot be moved.
                          + (_windowsUsed > 0 && tooSmall.Min > _windowsUsed + (4L << 30)
                                ? " " + Loc.F("Windows can only make {0} as small as {1}, because some of its files cannot be moved.",
                                      windows.DriveLetter, DestinationGuard.FormatBytes(tooSmall.Min))
                                : "")
                    };
                }
                else if (_measuring)
                {
                    // Limits are still coming, so the refusal only says so. MeasureWindowsAsync
                    // replans when they arrive.
                    _plan = _plan with
                    {
                        Refusal = Loc.F("Measuring how small {0} can be made, so Windows fits on the target…", windows.DriveLetter)
                    };
                }
                else
                {
                    // Windows gave no limits, so the operator is told to shrink the volume by hand
                    // and read the disk again.
                    _plan = _plan with
                    {
                        Refusal = Loc.F("{0} is {1} and the target holds {2}. Windows did not say how small {0} can be made ({3}), so it cannot be made smaller automatically. Shrink {0} in Disk Management (right-click it, Shrink Volume), then choose Read The Disk Again — or choose a larger target.",
                            windows.DriveLetter, DestinationGuard.FormatBytes(windows.LengthBytes),
                            DestinationGuard.FormatBytes(tl), _windowsUsed > 0
                                ? Loc.F("{0} Is In Use", DestinationGuard.FormatBytes(_windowsUsed))
                                : Loc.T("Its Used Space Is Not Known"))
                    };
                }
            }
        }
        // Target blocks are drawn even for a refused plan, so the bar shows what would not fit.
        if (_plan is { } pl)
        {
            Blocks(TargetBlocks, pl.Partitions.Select(p => (p.Source.Description, p.TargetOffset, p.Source.LengthBytes,
                    colour[p.Source.Index])), pl.TargetLength);
            RefusalText = pl.Refusal ?? "";
            // The summary appears only for an accepted plan, and the planner's Note is appended
            // when there is one.
            PlanText = pl.Refusal is null
                ? Loc.F("{0} partition(s), {1}, onto {2}.", pl.Partitions.Count,
                    DestinationGuard.FormatBytes(pl.PartitionBytes), DestinationGuard.FormatBytes(pl.TargetLength))
                  + (pl.Note is { } n ? " " + n : "")
                : "";
        }

        // Every path that reaches here ends with the capacity values raised and the commands
        // re-queried.
        RaiseCapacity();
        CommandManager.InvalidateRequerySuggested();
    }

    /// <summary>
    /// Rounds up to a multiple. For example, Align(1,500,000, 1,048,576) is 2,097,152, and a value
    /// already aligned is unchanged.
    /// </summary>
    private static long Align(long value, long alignment) => (value + alignment - 1) / alignment * alignment;

    /// <summary>
    /// A disk counts as the system disk when any of its volume letters, with the trailing backslash
    /// removed, equals SystemDrive, ignoring case.
    /// </summary>
    private static bool IsSystemDisk(DiskViewModel disk)
        => disk.Model.Volumes.Any(v => string.Equals(v.DriveLetter?.TrimEnd('\\'),
            Environment.GetEnvironmentVariable("SystemDrive"), StringComparison.OrdinalIgnoreCase));

    // ---- Running -------------------------------------------------------

    public string StartText => Mode switch
    {
        CloneMode.MigrateSystem => Loc.T("Migrate Windows"),
        CloneMode.WholeDisk => Loc.T("Clone Disk"),
        CloneMode.ExactToDisk => Loc.T("Write Image To Disk"),
        CloneMode.ExactToImage => Loc.T("Create Exact Image"),
        _ => Loc.T("Create Image")
    };

    public PackIconMaterialKind StartGlyph => (Mode is CloneMode.ImageFile or CloneMode.ExactToImage)
        ? PackIconMaterialKind.DatabaseExport : PackIconMaterialKind.HarddiskPlus;

    /// <summary>
    /// Beyond this page's own checks, a start also waits while the Recover page scans or recovers
    /// or the Imaging page runs.
    /// </summary>
    private bool CanStart
        => !IsRunning && (IsExactMode
            ? CanStartExact
            : _plan is { Refusal: null } && _layout is not null
              && (Mode == CloneMode.ImageFile ? ImagePath.Trim().Length > 0 : TargetDisk is not null && Acknowledged))
           && !_shell.Recover.IsScanning && !_shell.Recover.IsRecovering && !_shell.Imaging.IsRunning;

    public bool IsRunning
    {
        get => _isRunning;
        private set
        {
            // Only a real change refreshes ShowSetup and the commands.
            if (!Set(ref _isRunning, value)) return;
            // ShowSetup is computed from IsRunning and IsFinished.
            Raise(nameof(ShowSetup));
            CommandManager.InvalidateRequerySuggested();
        }
    }

    private bool _isRunning;

    /// <summary>
    /// The result panel replaces the setup panel while this is true. NewCloneCommand clears it.
    /// </summary>
    public bool IsFinished { get => _isFinished; private set { if (Set(ref _isFinished, value)) Raise(nameof(ShowSetup)); } }
    private bool _isFinished;

    public bool ShowSetup => !IsRunning && !IsFinished;

    public double Progress { get => _progress; private set => Set(ref _progress, value); }
    private double _progress;

    public string Stage { get => _stage; private set => Set(ref _stage, value); }
    private string _stage = "";

    public string ProgressText { get => _progressText; private set => Set(ref _progressText, value); }
    private string _progressText = "";

    public bool IsPaused { get => _isPaused; private set { if (Set(ref _isPaused, value)) Raise(nameof(PauseText)); } }
    private bool _isPaused;

    public string PauseText => IsPaused ? Loc.T("Resume") : Loc.T("Pause");

    public string ResultTitle { get => _resultTitle; private set => Set(ref _resultTitle, value); }
    private string _resultTitle = "";

    public string ResultText { get => _resultText; private set => Set(ref _resultText, value); }
    private string _resultText = "";

    public Tone ResultTone { get => _resultTone; private set => Set(ref _resultTone, value); }
    private Tone _resultTone = Tone.Success;

    public string NextSteps { get => _nextSteps; private set => Set(ref _nextSteps, value); }
    private string _nextSteps = "";

    /// <summary>Whether a saved image is there to open or scan.</summary>
    public bool ResultIsImage => Mode is CloneMode.ImageFile or CloneMode.ExactToImage && File.Exists(ResultImage);

    // ---- Running -------------------------------------------------------

    /// <summary>What to say when the source itself reports a problem.</summary>
    private static string SourceHealthWarning(DiskViewModel source)
        => source.Model.Health switch
        {
            DeviceHealthState.Warning => Loc.T("The source disk reports a health warning. If it is failing, image it first with Create Disk Image, which can be stopped and carried on.") + " ",
            DeviceHealthState.Critical => Loc.T("The source disk reports that it is failing. A clone reads all of it at once; image it first with Create Disk Image, which can be stopped and carried on, and clone from a healthy copy.") + " ",
            _ => ""
        };

    /// <summary>Stops before the first write when the disk under a target
    /// number is no longer the one the operator confirmed.</summary>
    private static void EnsureSameTarget(TargetIdentity? confirmed, int targetNumber)
    {
        // Image-file jobs pin no target, so there is nothing to compare.
        if (confirmed is null) return;
        // The disks are enumerated afresh, so a disk swapped since the confirmation is compared,
        // not the cached model.
        var disk = new DeviceEnumerator().EnumerateDisks().FirstOrDefault(d => d.Number == targetNumber);
        var mismatch = confirmed.Mismatch(disk);
        if (mismatch is null) return;
        // The exception leaves the worker, reaches the caller's catch and ends the job as a
        // failure before any write.
        AuditLog.Warning("clone", "The clone was stopped before writing: " + mismatch);
        throw new InvalidOperationException(Loc.F("Disk {0} is no longer the disk you confirmed: it was unplugged or replaced. Nothing was written. Choose the target again.", targetNumber));
    }

    /// <summary>A monitor that pauses the copy when the source becomes
    /// unstable, and asks the operator what to do.</summary>
    private MediaStabilityMonitor StabilityMonitorFor(ScanPauseGate? gate)
    {
        var monitor = new MediaStabilityMonitor(null);
        // The gate is paused at once inside the event. The dialog is posted to the UI dispatcher
        // without waiting, so whoever raised the event is not held.
        monitor.BecameUnstable += m =>
        {
            gate?.Pause();
            Application.Current?.Dispatcher.InvokeAsync(() => AskAboutUnstableSourceAsync(m, gate));
        };
        return monitor;
    }

    private async Task AskAboutUnstableSourceAsync(MediaStabilityMonitor monitor, ScanPauseGate? gate)
    {
        // Ignored when the run has ended or a new run with a different gate has started.
        if (gate is null || !IsRunning || _pause != gate) return;
        IsPaused = true;
        AuditLog.Warning("clone", "The source disk became unstable during the copy: " + monitor.Describe());
        var choice = await DialogService.ChooseAsync(new ConfirmRequest
        {
            Title = Loc.T("The Source Disk Is Becoming Unstable"),
            Message = Loc.T("Reads of the source disk keep failing or stalling, so the copy has been paused to protect it."),
            Consequence = Loc.T("Continuing can make the damage worse. Stopping leaves the target blank and the source untouched. If the data matters, consult a professional data recovery specialist, or image the disk with Create Disk Image, which can be stopped and carried on."),
            PrimaryText = Loc.T("Stop The Copy"),
            SecondaryText = Loc.T("Continue Anyway"),
            CancelText = Loc.T("Stay Paused"),
            Glyph = PackIconMaterialKind.AlertCircle
        });
        // Checked again after the dialog, because the run may have ended while the operator was
        // asked.
        if (!IsRunning || _pause != gate) return;

        switch (choice)
        {
            // Stop cancels first and then resumes, so the paused copy wakes up and sees the
            // cancellation.
            case DialogChoice.Primary:
                _cancellation?.Cancel();
                gate.Resume();
                break;
            // Continue tells the monitor to carry on and releases the gate. Stay Paused falls
            // through, leaving the gate paused for the Pause button to resume.
            case DialogChoice.Secondary:
                monitor.ContinueAnyway();
                gate.Resume();
                IsPaused = false;
                break;
        }
    }

    private void TogglePause()
    {
        // Nothing to toggle when no run is going on.
        if (_pause is null) return;
        if (_pause.IsPaused)
        {
            _pause.Resume();
            IsPaused = false;
            return;
        }
        _pause.Pause();
        IsPaused = true;
    }

    private async Task StartAsync()
    {
        if (IsExactMode)
        {
            await StartExactAsync();
            return;
        }

        // The plan and layout are copied into locals, so a Replan during the dialogs below does
        // not change what runs.
        var plan = _plan;
        if (plan is null || plan.Refusal is not null || _layout is null) return;
        var layout = _layout;
        if (SourceDisk is not { } source) return;

        // Returns without running when the feature is not available.
        if (!await DemoMode.EnsureAsync(ProductFeature.DiskClone)) return;

        // What the operator is shown a model and serial for: what is about to
        // be written to must still be that disk.
        TargetIdentity? confirmedTarget = null;

        if (Mode == CloneMode.ImageFile)
        {
            // A source that already reports a problem is imaged while everything
            // that can still be read from it can be: asked about, not refused.
            var warning = SourceHealthWarning(source);
            if (warning.Length > 0 && !await DialogService.ConfirmAsync(new ConfirmRequest
            {
                Title = Loc.T("The Source Disk Reports A Health Problem"),
                Message = warning.Trim(),
                PrimaryText = Loc.T("Create Image Anyway"),
                Glyph = PackIconMaterialKind.AlertCircleOutline
            })) return;

            // The destination folder is checked against the source disk and the plan's length.
            var directory = Path.GetDirectoryName(Path.GetFullPath(ImagePath));
            var target = new DestinationGuard().Check(directory ?? "", source.Number, plan.TargetLength);
            // A blocked destination is explained in ErrorText and nothing starts.
            if (target.IsBlocked) { ErrorText = Loc.S(target.Headline) + " " + Loc.S(target.Detail); return; }
            // An existing file is never overwritten, so the run is refused.
            if (File.Exists(ImagePath)) { ErrorText = Loc.T("A file with that name already exists. Choose another name; nothing is overwritten."); return; }
        }
        else
        {
            var target = TargetDisk!;
            // What the operator is shown is what gets written to: the disk
            // they are naming here is pinned by its model and serial and is
            // re-checked once more, just before the first write.
            confirmedTarget = TargetIdentity.Of(target.Model);
            // The dialog includes the source's health warning, the target's current volumes and,
            // when a shrink is planned, its description.
            if (!await DialogService.ConfirmAsync(new ConfirmRequest
            {
                Title = Mode == CloneMode.WholeDisk
                    ? Loc.F("Erase Disk {0} And Clone?", target.Number) : Loc.F("Erase Disk {0} And Migrate?", target.Number),
                
                Message = Loc.F("{0} ({1}) will be erased and replaced with a copy of Disk {2}.",
                    target.Title, target.CapacityText, source.Number),
                
                Consequence = SourceHealthWarning(source) + TargetWarning + " "
                    + (HasShrink
                        ? ShrinkText + " " + Loc.T("Erasing the target cannot be undone; your files on the source are not touched.")
                        : Loc.T("This cannot be undone. Nothing on the source disk is changed.")),

                PrimaryText = Loc.T("Erase And Copy"),
                CancelText = Loc.T("Cancel"),
                IsDanger = true,
                Glyph = PackIconMaterialKind.HarddiskRemove
            })) return;
        }
        // From here on, the finally block below resets the running state whatever happens.
        ErrorText = "";
        IsRunning = true;
        IsFinished = false;
        IsPaused = false;
        Progress = 0;
        Stage = Loc.T("Preparing…");
        ProgressText = "";
        // A fresh cancellation source and pause gate for each run. The pause gate is also what
        // CloneOptions and the stability monitor use.
        _cancellation = new CancellationTokenSource();
        _pause = new ScanPauseGate();
        var token = _cancellation.Token;

        // Settings are copied into locals, so a change on the page during the run does not reach
        // the worker.
        var mode = Mode;
        var usedOnly = UsedSpaceOnly;
        var verify = Verify;
        var vhd = ImageAsVhd;
        var imagePath = ImagePath;
        // Image-file mode has no target and passes -1.
        var targetNumber = TargetDisk?.Number ?? -1;

        // One volume at a time is shrunk, only ever Windows', only with Windows'
        // own Shrink Volume, and it is given back in every case — including a
        // cancellation.
        var shrink = _shrinkTo is { } sz && WindowsPartition is { } w
            ? new Shrink(w.DriveLetter, w.LengthBytes, sz, layout,
                Partitions.Where(r => r.IsIncluded).Select(r => r.Model.Index).ToHashSet(), plan.TargetLength,
                RecoveryAtEnd)
            : null;
        // Cleared so a note from an earlier shrink is not shown for this run.
        _restoreNote = "";

        // Progress created on the UI thread posts each report back to it. For example, 30 GB left
        // at 150 MB/s gives 200 s, shown as "0:03:20".
        var progress = new Progress<CloneProgress>(p =>
        {
            Progress = p.BytesTotal > 0 ? (double)p.BytesDone / p.BytesTotal : 0;
            Stage = p.IsVerifying ? Loc.T("Verifying The Copy") : p.Stage;
            var eta = p.BytesPerSecond > 0 && p.BytesTotal > p.BytesDone
                ? TimeSpan.FromSeconds((p.BytesTotal - p.BytesDone) / p.BytesPerSecond).ToString(@"h\:mm\:ss") : "—";
            ProgressText = Loc.F("{0} of {1} · {2}/s · {3} left", DestinationGuard.FormatBytes(p.BytesDone),
                    DestinationGuard.FormatBytes(p.BytesTotal), DestinationGuard.FormatBytes((long)p.BytesPerSecond), eta)
                + (p.UnreadableRegions > 0 ? " · " + Loc.F("{0} unreadable sectors skipped", p.UnreadableRegions) : "");
        });
        // Paired with the Release in the finally block, so it is released on every path.
        PowerManagement.Acquire();
        AuditLog.Info("clone", $"{mode} of Disk {source.Number} to {(mode == CloneMode.ImageFile ? imagePath : $"Disk {targetNumber}")} started.");

        try
        {
            // A source that becomes unstable pauses the copy and asks what to do.
            var stability = StabilityMonitorFor(_pause);
            // The copy runs on the thread pool with plain values only, and the stability monitor
            // already feeds the run's gate.
            var result = await Task.Run(() => Run(plan, source.Number, mode, targetNumber, imagePath, vhd, usedOnly, verify,
                progress, token, shrink, confirmedTarget, stability));
            Finish(result, mode, imagePath, targetNumber);
        }
        catch (Exception ex)
        {
            // Any exception becomes a failed CloneResult carrying a readable message, so Finish
            // always runs.
            AuditLog.Error("clone", "Clone could not run: " + ex.Message);
            Finish(new CloneResult(false, false, 0, 0, UiError.Text(ex, "app"), TimeSpan.Zero), mode, imagePath, targetNumber);
        }
        finally
        {
            // Disposes the gate and token source and nulls them, so Stop and Pause do nothing once
            // IsRunning is false.
            PowerManagement.Release();
            _pause?.Dispose();
            _pause = null;
            _cancellation?.Dispose();
            _cancellation = null;
            IsRunning = false;
        }
    }

    private CloneResult Run(ClonePlan plan, int sourceNumber, CloneMode mode, int targetNumber,
        string imagePath, bool vhd, bool usedOnly, bool verify, IProgress<CloneProgress> progress,
        CancellationToken token, Shrink? shrink, TargetIdentity? confirmedTarget, MediaStabilityMonitor? stability)
    {
        // The first identity check comes before the shrink, so a swapped disk stops the job before
        // the source is changed.
        EnsureSameTarget(confirmedTarget, targetNumber);
        // Without a shrink, this goes straight to the copy with the plan built on the page.
        if (shrink is null) return Copy(plan, sourceNumber, mode, targetNumber, imagePath, vhd, usedOnly, verify, progress, token, confirmedTarget, stability);

        // A one-step progress report, so the stage reads as the shrink while it runs.
        progress.Report(new CloneProgress(0, 1,
            Loc.F("Making {0} Smaller With Windows' Shrink Volume ({1})",
                shrink.Letter, DestinationGuard.FormatBytes(shrink.NewSize)), 0, 0, TimeSpan.Zero, false));
        // The shrink runs before the try, so the restore below runs only after this call has
        // returned.
        PartitionResize.Resize(shrink.Letter, shrink.NewSize, token);

        try
        {
            // The disk is read again once Windows' volume is smaller, and the
            // copy is planned from what it now holds.
            ClonePlan shrunk;
            // The table is read again after the shrink, at the original disk length.
            using (var disk = RawVolumeReader.OpenPhysicalDisk(sourceNumber, 512) ?? throw new IOException(Loc.T("The source disk could not be opened.")))
            {
                var layout = ClonePlanner.ReadLayout(disk, shrink.Layout.DiskLength)
                    ?? throw new InvalidOperationException(Loc.T("The source disk's partition table could not be read after the shrink."));
                // Letters come from the layout before the shrink, keyed by start offset.
                // WithLetters then matches them by start offset on the new layout.
                var letters = shrink.Layout.Partitions.Where(p => p.DriveLetter.Length > 0)
                    .ToDictionary(p => p.StartOffset, p => p.DriveLetter);
                var withLetters = ClonePlanner.WithLetters(layout, letters, shrink.Letter);
                // The partitions are picked by the indexes ticked on the page.
                var chosen = withLetters.Partitions.Where(p => shrink.Chosen.Contains(p.Index)).ToList();
                // Planned again from the real shrunk layout, onto the same target length and
                // recovery placement.
                shrunk = ClonePlanner.PlanPartitions(withLetters, chosen, shrink.TargetLength, shrink.RecoveryAtEnd);
            }
            // A refusal now becomes an exception, but the finally block below still gives Windows
            // its size back.
            if (shrunk.Refusal is { } refusal) throw new InvalidOperationException(refusal);
            return Copy(shrunk, sourceNumber, mode, targetNumber, imagePath, vhd, usedOnly, verify, progress, token,
                confirmedTarget, stability);
        }
        finally
        {
            // Windows' volume is given its size back whatever happened to the
            // copy; where that fails, the operator is told how to do it by hand.
            progress.Report(new CloneProgress(1, 1,
                Loc.F("Giving {0} Its Full Size Back", shrink.Letter), 0, 0, TimeSpan.Zero, false));
            try
            {
                // Restores to the smaller of the original size and the maximum Windows now
                // reports. If the query gives no limits, the original size is used.
                var max = PartitionResize.Query(shrink.Letter, CancellationToken.None)?.Max ?? shrink.OriginalSize;
                PartitionResize.Resize(shrink.Letter, Math.Min(shrink.OriginalSize, max), CancellationToken.None);
                // Written on the worker thread. Finish reads it on the UI thread after the await.
                _restoreNote = Loc.F("{0} on this PC has its full size back ({1}).",
                    shrink.Letter, DestinationGuard.FormatBytes(Math.Min(shrink.OriginalSize, max)));
            }
            catch (Exception ex) when (ex is InvalidOperationException or IOException)
            {
                // Only these two exception types are caught. The note then tells the operator how
                // to extend the volume by hand.
                AuditLog.Warning("clone", $"{shrink.Letter} could not be given its size back: {ex.Message}");
                _restoreNote = Loc.F("{0} on this PC is still smaller: open Disk Management, right-click {0} and choose Extend Volume to give it its space back.",
                    shrink.Letter);
            }
        }
    }

    /// <summary>
    /// The copy itself, from the source disk or its volumes' shadow copies onto
    /// a disk or an image file.
    /// </summary>
    private CloneResult Copy(ClonePlan plan, int sourceNumber, CloneMode mode, int targetNumber,
        string imagePath, bool vhd, bool usedOnly, bool verify, IProgress<CloneProgress> progress,
        CancellationToken token, TargetIdentity? confirmedTarget, MediaStabilityMonitor? stability)
    {
        // A second check, just before the first write: the disk a target
        // number names right now is still the one the operator agreed to.
        EnsureSameTarget(confirmedTarget, targetNumber);

        // Neither the source itself nor the disk Windows is running from is
        // ever written to.
        if (mode != CloneMode.ImageFile && targetNumber == sourceNumber)
            throw new InvalidOperationException(Loc.T("A disk cannot be cloned onto itself. Choose another target disk."));
        // Checked again here, on the worker, against the disks the system drive lies on at this
        // moment.
        if (mode != CloneMode.ImageFile)
        {
            var running = Environment.GetEnvironmentVariable("SystemDrive");
            if (running is { Length: > 0 } && DeviceEnumerator.GetDiskNumbersForVolume(running).Contains(targetNumber))
                throw new InvalidOperationException(Loc.T("The target is the disk Windows is running from, and it is never written to. Choose another target disk."));
        }

        // The source is opened with a 512-byte sector argument, and a null reader becomes an
        // IOException.
        using var source = RawVolumeReader.OpenPhysicalDisk(sourceNumber, 512)
            ?? throw new IOException(Loc.T("The source disk could not be opened."));
        // Shadow readers keyed by partition Index. Partitions without an entry are read from the
        // raw disk.
        var shadows = new Dictionary<int, (VolumeShadow Shadow, RawVolumeReader Reader)>();
        try
        {
            // A volume in use is copied from a Volume Shadow Copy of it, which
            // is frozen the instant it is taken, so the copy is consistent.
            foreach (var partition in plan.Partitions.Where(p => p.Source.DriveLetter.Length > 0))
            {
                // A one-step report names the volume while its shadow copy is taken.
                progress.Report(new CloneProgress(0, 1,
                    Loc.F("Taking A Shadow Copy Of {0}", partition.Source.DriveLetter), 0, 0, TimeSpan.Zero, false));
                try
                {
                    var shadow = VolumeShadow.Create(partition.Source.DriveLetter);
                    var reader = RawVolumeReader.OpenPath(shadow.DevicePath, plan.Source.SectorSize);
                    // A shadow that cannot be opened is released at once, and that partition falls
                    // back to the disk.
                    if (reader is null) { shadow.Dispose(); continue; }
                    shadows[partition.Source.Index] = (shadow, reader);
                }
                catch (Exception ex) when (ex is InvalidOperationException or System.Management.ManagementException
                    or UnauthorizedAccessException)
                {
                    // A volume that cannot be shadowed is copied from the disk.
                    AuditLog.Warning("clone", $"No shadow copy of {partition.Source.DriveLetter}: {ex.Message}. It is copied from the disk directly.");
                }
            }

            // The image file is created at the plan's TargetLength with the source's sector size,
            // and the disk target is opened with that same sector size.
            IDiskTarget target = mode == CloneMode.ImageFile
                ? new ImageFileTarget(imagePath, plan.TargetLength, plan.Source.SectorSize, vhd)
                : PhysicalDiskTarget.Open(targetNumber, plan.Source.SectorSize);

            using (target)
            {
                // A disk that stops answering is paused and asked about,
                // rather than left to pin one request after another.
                var cloner = new DiskCloner();
                // Each partition's reader is its shadow reader when one exists. Null means the
                // cloner reads it from the source disk.
                return cloner.Run(plan, source, p => shadows.TryGetValue(p.Source.Index, out var s) ? s.Reader : null, target,
                    new CloneOptions { UsedSpaceOnly = usedOnly, Verify = verify, Pause = _pause,
                        Stability = stability }, progress, token);
            }
        }
        finally
        {
            // Each reader is disposed before its shadow, on every path, including exceptions from
            // the cloner.
            foreach (var (shadow, reader) in shadows.Values)
            {
                reader.Dispose();
                shadow.Dispose();
            }
        }
    }

    /// <summary>
    /// Set by Run when a shrink was done, and empty otherwise. Finish appends it to every outcome.
    /// </summary>
    private string _restoreNote = "";

    private void Finish(CloneResult result, CloneMode mode, String imagePath, Int32 targetNumber)
    {
        IsFinished = true;

        // The stretches written as zeros are kept in the audit log.
        if (result.Unreadable is { Count: > 0 } zones)
        {
            // Up to 200 stretches are written, each as a hex offset and a byte length, with an
            // ellipsis when there are more.
            AuditLog.Warning("clone",
                $"{result.UnreadableRegions:N0} unreadable source sectors were written as zeros, in {zones.Count:N0} stretches on the target: "
                + string.Join(", ", zones.Take(200).Select(z => $"0x{z.Offset:X} (+{z.Length:N0} B)"))
                + (zones.Count > 200 ? ", …" : "."));
        }

        // The image may now exist, so the button's visibility is refreshed.
        Raise(nameof(ResultIsImage));
        if (result.Completed)
        {
            // Unreadable sectors or a failed verification make the result a warning. A run that
            // was not verified reports Verified as null and stays a success.
            ResultTone = result.UnreadableRegions > 0 || result.Verified == false ? Tone.Warning : Tone.Success;
            // ImageFile falls to the default title. The exact modes finish in FinishExact.
            ResultTitle = mode switch
            {
                CloneMode.MigrateSystem => Loc.T("Windows Was Migrated"),
                CloneMode.WholeDisk => Loc.T("The Disk Was Cloned"),
                _ => Loc.T("The Image Was Created")
            };

            // Only the parts that apply are added: duration, the shrink note, unreadable sectors
            // and the verification outcome.
            ResultText = string.Concat(new[]
            {
                Loc.F("{0} copied in {1}.", DestinationGuard.FormatBytes(result.BytesCopied), result.Duration.ToString(@"h\:mm\:ss")),
                _restoreNote.Length > 0 ? " " + _restoreNote : "",
                result.UnreadableRegions > 0
                    ? " " + Loc.F("{0} sectors of the source could not be read and were written as zeros.", result.UnreadableRegions)
                    : "",
                result.Verified == true ? " " + Loc.T("Every copied byte was read back and matched.") : "",
                result.Verified == false ? " " + Loc.T("Verification found a difference — do not rely on this copy.") : ""
            });

            // For image files, the advice depends on the extension of the path actually used. For
            // disks, it is the boot advice.
            NextSteps = mode == CloneMode.ImageFile
                ? (imagePath.EndsWith(".vhd", StringComparison.OrdinalIgnoreCase)
                    ? Loc.T("Double-click the VHD in File Explorer to open it as a drive, or attach it to a Hyper-V virtual machine to start it.")
                    : Loc.T("Scan the image here to recover files from it, or keep it as a sector-by-sector backup."))
                : Loc.T("To start from the new disk: shut down, disconnect the old disk (or choose the new one first in the PC's boot menu), and start the PC. Windows will start from the new disk. Then use Disk Management's Extend Volume on C: to use any spare space. Keep both disks connected only once the old one has been wiped or reformatted: two copies of the same disk confuse Windows.");

            ToastService.Show(ResultTitle, ResultTone);
        }
        else if (result.Cancelled)
        {
            // A cancelled disk copy has already removed the target's partitions, so the text says
            // the disk is blank.
            ResultTone = Tone.Warning;
            ResultTitle = Loc.T("Stopped");
            ResultText = mode == CloneMode.ImageFile
                ? Loc.T("The image is incomplete and should be deleted.")
                : Loc.F("Disk {0} was left blank — its old partitions were already removed. Run the clone again to finish it.", targetNumber);
            if (_restoreNote.Length > 0) ResultText += " " + _restoreNote;
            NextSteps = "";
        }
        else
        {
            // The failure text is the worker's message when there is one.
            ResultTone = Tone.Danger;
            ResultTitle = Loc.T("The Copy Could Not Finish");
            ResultText = (result.Failure ?? Loc.T("Something stopped the copy."))
                         + (_restoreNote.Length > 0 ? " " + _restoreNote : "");
            // After a shrink, the source's volume size was changed, so only "files were not
            // touched" is claimed.
            NextSteps = _restoreNote.Length > 0
                ? Loc.T("Your files on the source disk were not touched.")
                : Loc.T("Nothing on the source disk was changed.");
        }

        // Refreshes the device list, because the target's partitions and volumes have changed.
        _shell.RefreshDevicesCommand.Execute(null);
    }

    public string JobTitle => Mode switch
    {
        CloneMode.MigrateSystem => "Migrating Windows",
        CloneMode.WholeDisk => "Cloning Disk",
        CloneMode.ExactToDisk => "Writing Image To Disk",
        CloneMode.ExactToImage => "Creating Exact Disk Image",
        _ => "Creating OS Image"
    };

    // ---- Exact copy ----------------------------------------------------

    public bool IsExactToImage { get => Mode == CloneMode.ExactToImage; set { if (value) Mode = CloneMode.ExactToImage; } }

    /// <summary>
    /// Like the other mode flags, only true changes the mode.
    /// </summary>
    public bool IsExactToDisk { get => Mode == CloneMode.ExactToDisk; set { if (value) Mode = CloneMode.ExactToDisk; } }

    /// <summary>
    /// The two modes that copy raw sectors and need no partition plan.
    /// </summary>
    public bool IsExactMode => Mode is CloneMode.ExactToImage or CloneMode.ExactToDisk;

    public bool IsPlanMode => !IsExactMode;

    /// <summary>
    /// Restoring an image needs no source disk, so the source picker is hidden for it.
    /// </summary>
    public bool HasDiskSource => Mode != CloneMode.ExactToDisk;

    private void RaiseExact()
    {
        foreach (var p in new[]
        {
            nameof(IsExactToImage), nameof(IsExactToDisk), nameof(IsExactMode), nameof(IsPlanMode), nameof(HasDiskSource),
            nameof(Targets), nameof(HasTargetWarning), nameof(HasCapacity), nameof(HasError)
        }) Raise(p);
        // RefreshExact runs after the flags are raised, so its checks match the new mode.
        RefreshExact();
    }

    /// <summary>The formats an exact image is saved in, grouped as on the
    /// Image File page so the two stay alike.</summary>
    public ICollectionView ExactFormats
    {
        get
        {
            // Built once on first use, grouped by each choice's Group.
            if (_exactFormats is null)
            {
                var view = new ListCollectionView(ImagingViewModel.FormatList.ToList());
                view.GroupDescriptions.Add(new PropertyGroupDescription(nameof(ImageFormatChoice.Group)));
                _exactFormats = view;
            }
            return _exactFormats;
        }
    }

    private ICollectionView? _exactFormats;

    public ImageFormatChoice ExactFormat
    {
        get => _exactFormat;
        set
        {
            // Null is ignored. A new format rewrites the path through the format's PathFor,
            // keeping the folder and the name.
            if (value is null || !Set(ref _exactFormat, value)) return;
            ExactImagePath = ExactLayout.PathFor(Path.GetDirectoryName(ExactImagePath) ?? "", Path.GetFileName(ExactImagePath));
            Raise(nameof(ExactFormatHint));
        }
    }

    /// <summary>
    /// Starts with the first entry of the shared format list.
    /// </summary>
    private ImageFormatChoice _exactFormat = ImagingViewModel.FormatList[0];

    public string ExactFormatHint => Loc.Instance.TranslateExact(ExactFormat.Hint);

    /// <summary>
    /// Built afresh on each read from the current format choice.
    /// </summary>
    private ImageLayout ExactLayout => new() { Format = ExactFormat.Format, RawExtension = ExactFormat.RawExtension };

    public string ExactImagePath
    {
        get => _exactImagePath;
        set
        {
            if (!Set(ref _exactImagePath, value ?? "")) return;
            // Editing the path clears a FAT32 refusal, since the new path may be on another drive.
            if (_fatRefused) { _fatRefused = false; ExactRefusal = ""; }
            CommandManager.InvalidateRequerySuggested();
        }
    }

    /// <summary>
    /// Like the plan image, it defaults to Documents with today's date.
    /// </summary>
    private string _exactImagePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
        $"Exact Disk Image {DateTime.Now:yyyy-MM-dd}.img");

    /// <summary>
    /// The saved range depends on the scope, so the exact checks are recomputed.
    /// </summary>
    public bool BootRecordsOnly { get => _bootRecordsOnly; set { if (Set(ref _bootRecordsOnly, value)) { Raise(nameof(WholeDiskScope)); RefreshExact(); } } }

    private bool _bootRecordsOnly;

    /// <summary>
    /// The inverse of BootRecordsOnly, for the other radio button.
    /// </summary>
    public bool WholeDiskScope { get => !BootRecordsOnly; set => BootRecordsOnly = !value; }

    public bool UseShadowCopy { get => _useShadowCopy; set => Set(ref _useShadowCopy, value); }

    private bool _useShadowCopy = true;

    /// <summary>Whether the source has a volume with a drive letter that a
    /// shadow copy could freeze.</summary>
    public bool HasMountedVolumes
        => SourceDisk is { } d && d.Model.Volumes.Any(v => !string.IsNullOrEmpty(v.DriveLetter));

    /// <summary>
    /// Offered only for a whole-disk exact image of a source with lettered volumes.
    /// </summary>
    public bool ShowShadowOption => IsExactToImage && HasMountedVolumes && !BootRecordsOnly;

    private async Task BrowseExactImageAsync()
    {
        var layout = ExactLayout;
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = Loc.T("Save The Image As"),
            Filter = $"{Loc.Instance.TranslateExact(ExactFormat.Name)} (*.{layout.Extension})|*.{layout.Extension}",
            FileName = Path.GetFileName(ExactImagePath),
            InitialDirectory = Path.GetDirectoryName(ExactImagePath),
        };
        var source = SourceDisk is { } d ? RecoverySource.Disk(d.Number) : RecoverySource.None;
        var path = await SafeLocations.PickSaveFileAsync(dialog, source);
        if (path is null) return;

        // The picked path is passed through the format's PathFor, so it takes the format's own
        // naming.
        ExactImagePath = layout.PathFor(Path.GetDirectoryName(path) ?? "", Path.GetFileName(path));
    }

    public string RestoreImagePath
    {
        get => _restoreImagePath;
        set
        {
            if (!Set(ref _restoreImagePath, value ?? "")) return;
            // Targets leaves out the image's own disks, so the list is raised for the new path.
            Raise(nameof(Targets));
            // A target the image is stored on would have the restore aimed at itself.
            if (TargetDisk is { } t && ImageDiskNumbers().Contains(t.Number)) TargetDisk = null;
            // Reads the new image and rechecks it against the target.
            RefreshExact();
        }
    }

    private string _restoreImagePath = "";
    private string _restoreFormat = "";

    private void BrowseRestoreImage()
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = Loc.T("Choose An Image File"),
            Filter = "All Files (*.*)|*.*|Raw And Split Images (*.img;*.dd;*.raw;*.bin;*.dsk;*.ima;*.001)|*.img;*.dd;*.raw;*.bin;*.dsk;*.ima;*.001|Forensic Evidence (*.E01)|*.E01|Virtual Disks (*.vhd;*.vhdx;*.vmdk;*.vdi;*.hds;*.qcow2;*.qcow)|*.vhd;*.vhdx;*.vmdk;*.vdi;*.hds;*.qcow2;*.qcow|Apple Disk Images (*.dmg;*.sparseimage)|*.dmg;*.sparseimage|CD And DVD Images (*.iso;*.cue;*.nrg;*.mdf)|*.iso;*.cue;*.nrg;*.mdf",
            CheckFileExists = true
        };
        // CheckFileExists means only an existing file can be returned.
        if (dialog.ShowDialog() == true) RestoreImagePath = dialog.FileName;
    }

    /// <summary>The disks the chosen image's own drive lies on: restoring onto
    /// one of them would overwrite the image as it is read, so they are kept
    /// off the targets list.</summary>
    private HashSet<int> ImageDiskNumbers()
    {
        try
        {
            // An empty path makes GetFullPath throw an ArgumentException, which is caught below
            // and gives no disks.
            var root = Path.GetPathRoot(Path.GetFullPath(RestoreImagePath));
            // Only roots of the form "D:\" are looked up. UNC and other roots yield an empty set.
            if (root is { Length: >= 2 } && root[1] == ':')
            {
                var found = new HashSet<int>();
                // root[..2] is just the letter and colon, such as "D:".
                foreach (var number in DeviceEnumerator.GetDiskNumbersForVolume(root[..2])) found.Add(number);
                return found;
            }
        }
        catch (Exception ex) when (ex is ArgumentException or IOException or NotSupportedException) { }
        return [];
    }
    /// <summary>
    /// Passed to RestoreOptions for the exact restore.
    /// </summary>
    public bool UseWholeDisk { get => _useWholeDisk; set => Set(ref _useWholeDisk, value); }

    private bool _useWholeDisk = true;

    /// <summary>
    /// Also passed to RestoreOptions. When set, RunToDisk's extend callback may grow the last
    /// partition.
    /// </summary>
    public bool ExtendLastPartition { get => _extendLastPartition; set => Set(ref _extendLastPartition, value); }

    private bool _extendLastPartition = true;

    public ObservableCollection<BootCheckRow> BootChecks { get; } = [];

    public string BootSummary { get => _bootSummary; private set => Set(ref _bootSummary, value); }
    private string _bootSummary = "";

    public string SectorRangeText { get => _sectorRangeText; private set => Set(ref _sectorRangeText, value); }
    private string _sectorRangeText = "";

    public string RestoreImageText { get => _restoreImageText; private set => Set(ref _restoreImageText, value); }
    private string _restoreImageText = "";

    /// <summary>The chosen image's length, shown beside the target's size.</summary>
    private long _restoreLength;
    /// <summary>
    /// The image reader's problem text when the image could not be opened.
    /// </summary>
    private string? _restoreRefusal;

    /// <summary>What the chosen image's own partition table describes: the
    /// whole disk, only the boot records, or nothing readable at all.</summary>
    private DiskLayoutShape _restoreShape;

    private enum DiskLayoutShape { Unknown, Whole, BootOnly, NoTable, Truncated }

    /// <summary>The image's own sector size, read from its GPT. <c>null</c>
    /// for an image without one, which has no record of the size.</summary>
    private int? _restoreSectorSize;

    /// <summary>
    /// Negative when the target is smaller than the image, and 0 outside an exact restore or before
    /// an image is read.
    /// </summary>
    public long ExtraBytes => IsExactToDisk && _restoreLength > 0 && TargetDisk?.Model.SizeInBytes is { } t
        ? t - _restoreLength
        : 0;

    /// <summary>
    /// Shown only for at least 1 MiB of extra space, and never for a boot-records-only image.
    /// </summary>
    public bool HasExtraSpace => ExtraBytes >= 1L << 20 && _restoreShape != DiskLayoutShape.BootOnly;

    public string ExtraSpaceText => HasExtraSpace
        ? Loc.F("The target is {0} larger than the image. The image is written to the start of the disk; the extra space follows it.",
            DestinationGuard.FormatBytes(ExtraBytes))
        : "";

    public bool IsBootOnlyImage => IsExactToDisk && _restoreShape == DiskLayoutShape.BootOnly;

    /// <summary>
    /// The last sector is the length divided by the sector size, minus one. A 1 MiB image with
    /// 512-byte sectors ends at sector 2,047.
    /// </summary>
    public string BootOnlyText => IsBootOnlyImage
        ? Loc.F("This image holds only the boot records (sector 0 to {0}). Only those sectors are written; the partitions already on the target are left as they are.",
            (_restoreLength / (_restoreSectorSize ?? 512) - 1).ToString("N0"))
        : "";

    /// <summary>Why the exact copy cannot start as chosen.</summary>
    public string ExactRefusal { get => _exactRefusal; private set { if (Set(ref _exactRefusal, value)) Raise(nameof(HasExactRefusal)); } }
    private string _exactRefusal = "";

    /// <summary>
    /// Hidden outside the exact modes, even while text is set.
    /// </summary>
    public bool HasExactRefusal => IsExactMode && ExactRefusal.Length > 0;

    private void RefreshExact()
    {
        // Everything shown is reset first, including the FAT32 flag, so a refresh starts from
        // nothing.
        BootChecks.Clear();
        BootSummary = "";
        SectorRangeText = "";
        ExactRefusal = "";
        _fatRefused = false;

        // Plan modes only raise the size values, which then read as empty.
        if (!IsExactMode) { RaiseExactSizes(); return; }

        if (IsExactToImage)
        {
            if (SourceDisk is { } source)
            {
                // Uses the sector size the model reports when it is positive, and 512 otherwise.
                int sector = source.Model.BytesPerSector is > 0 and var s ? s : 512;
                // The disk is opened on the UI thread for every refresh and closed when this block
                // ends.
                using var reader = RawVolumeReader.OpenPhysicalDisk(source.Number, sector);
                if (reader is null) ExactRefusal = Loc.T("The source disk could not be opened. Restart DRE Pro as administrator and try again.");
                else
                {
                    // Prefers the reader's length, then the model's size, then 0.
                    var length = reader.Length > 0 ? reader.Length : source.Model.SizeInBytes ?? 0;
                    // In boot-records-only scope, the range shown is just the boot area.
                    var savedLength = BootRecordsOnly ? BootRecords.BootAreaLength(reader, length) : length;
                    SectorRangeText = RangeText(savedLength, sector);
                    ShowBoot(BootRecords.Inspect(reader, length));
                }
            }
        }
        else if (IsExactToDisk)
        {
            // The restore state is reset on every refresh, so a removed or changed image leaves
            // nothing behind.
            _restoreLength = 0;
            _restoreShape = DiskLayoutShape.Unknown;
            _restoreRefusal = null;
            _restoreSectorSize = null;
            RestoreImageText = "";
            if (RestoreImagePath.Length > 0 && File.Exists(RestoreImagePath))
            {
                using var reader = ImageFileReader.Open(RestoreImagePath, out var problem);
                if (reader is null) _restoreRefusal = problem ?? "";
                else
                {
                    _restoreLength = reader.Length;
                    _restoreFormat = reader.Format;
                    // The image's own table decides its sector size and shape.
                    var layout = ClonePlanner.ReadLayout(reader, reader.Length);
                    // Only a GPT image has a sector size of its own; for any
                    // other the target disk's is used.
                    _restoreSectorSize = layout is { Scheme: PartitionScheme.Gpt } l ? l.SectorSize : null;
                    // What the image holds: the whole disk, only its boot
                    // records, or less than its own table describes.
                    _restoreShape = BootRecords.ShapeOf(layout, reader.Length) switch
                    {
                        ImageShape.WholeDisk => DiskLayoutShape.Whole,
                        ImageShape.BootRecordsOnly => DiskLayoutShape.BootOnly,
                        ImageShape.Truncated => DiskLayoutShape.Truncated,
                        _ => DiskLayoutShape.NoTable
                    };
                    // The format name is translated and the image's length appended.
                    RestoreImageText = Loc.Instance.TranslateExact(_restoreFormat) + " · " + DestinationGuard.FormatBytes(_restoreLength);
                    SectorRangeText = RangeText(_restoreLength, _restoreSectorSize ?? 512);
                    ShowBoot(BootRecords.Inspect(reader, reader.Length));
                }
            }

            // The first matching check wins: an image that will not open, then a truncated image,
            // then the target's size, sector size and write block.
            if (_restoreRefusal is { } refusal) 
                ExactRefusal = Loc.F("This image cannot be written: {0}", refusal);
            else if (_restoreShape == DiskLayoutShape.Truncated) 
                ExactRefusal = Loc.T("The image ends before its last partition does, so it is incomplete. Restoring it would leave a broken partition.");
            else if (TargetDisk is { } target && _restoreLength > 0)
            {
                // A target of unknown size skips the size check.
                if (target.Model.SizeInBytes is { } size && size < _restoreLength)
                    ExactRefusal = Loc.F("The image holds {0} and the target disk {1}. A sector-by-sector restore needs a disk at least as large as the image.",
                        DestinationGuard.FormatBytes(_restoreLength), DestinationGuard.FormatBytes(size));
                else if (_restoreSectorSize is { } s && target.Model.BytesPerSector is { } t && s != t)
                    ExactRefusal = Loc.F("The source uses {0}-byte sectors and the target {1}-byte sectors; a sector-by-sector copy between them would not start.", s, t);
                else if (target.Model.WriteBlocked == true)
                    ExactRefusal = Loc.T("This disk is write-blocked. Take the block off on the Write Blocker page to copy onto it.");
            }
        }

        RaiseExactSizes();
        CommandManager.InvalidateRequerySuggested();
    }

    /// <summary>
    /// The last sector is floored at 0. For example, 256,060,514,304 bytes of 512-byte sectors
    /// reads "Sectors 0 to 500,118,191".
    /// </summary>
    private static string RangeText(long bytes, int sector)
        => Loc.F("Sectors 0 to {0} ({1}, {2}-byte sectors)", Math.Max(0, bytes / sector - 1).ToString("N0"),
            DestinationGuard.FormatBytes(bytes), sector);

    private static string Reason(ExactCopyResult result)
    {
        // A result without a format key carries its message as plain text.
        if (result.FailureFormat is null) return result.Failure;
        // String arguments are translated too, and other values are passed as they are.
        var args = result.FailureArgs.Select(a => a is string s ? Loc.S(s) : a).ToArray();
        try
        {
            // A translation whose placeholders do not fit falls back to the
            // untranslated message.
            return string.Format(CultureInfo.CurrentCulture, Loc.Instance.TranslateExact(result.FailureFormat), args);
        }
        catch (FormatException)
        {
            return result.Failure;
        }
    }

    private void ShowBoot(BootRecordReport report)
    {
        // The two known boot modes are mapped to display text, and anything else reads as no boot
        // loader.
        var boot = report.BootMode switch { "UEFI" => "UEFI", "BIOS (Legacy)" => Loc.T("BIOS (Legacy)"), _ => Loc.T("No Boot Loader") };
        BootSummary = (report.Scheme == "None" ? Loc.T("None") : report.Scheme) + " · " + boot;

        foreach (var check in report.Checks)
        {
            // Each check state maps to a tone and icon. Any other state shows as information.
            var (tone, glyph) = check.State switch
            {
                BootCheckState.Good => (Tone.Success, PackIconMaterialKind.CheckCircle),
                BootCheckState.Warning => (Tone.Warning, PackIconMaterialKind.AlertCircleOutline),
                BootCheckState.Bad => (Tone.Danger, PackIconMaterialKind.CloseCircle),
                _ => (Tone.Info, PackIconMaterialKind.InformationOutline)
            };
            // Each check's text is a format string filled with its own arguments.
            BootChecks.Add(new BootCheckRow(Loc.F(check.Text, check.Args), tone, glyph));
        }
    }

    private void RaiseExactSizes()
    {
        foreach (var p in new[]
        {
            nameof(ExtraBytes), nameof(HasExtraSpace), "IsGptImage", nameof(ExtraSpaceText), nameof(IsBootOnlyImage),
            nameof(BootOnlyText), nameof(HasExactRefusal), nameof(HasMountedVolumes), nameof(ShowShadowOption)
        }) Raise(p);
    }

    /// <summary>
    /// Image mode needs a source and a path. Restore mode needs a target, the acknowledgement and
    /// an image that was read with a non-zero length. Both need no refusal.
    /// </summary>
    private bool CanStartExact => IsExactToImage
        ? SourceDisk is not null && ExactImagePath.Trim().Length > 0 && !HasExactRefusal
        : TargetDisk is not null && Acknowledged && _restoreLength > 0 && !HasExactRefusal;

    private async Task StartExactAsync()
    {
        // An exact copy is a licensed feature, checked once, up front.
        if (!await DemoMode.EnsureAsync(ProductFeature.DiskClone)) return;

        // Stop on unreadable sectors is the default. Zero-fill is used otherwise, and Verify
        // applies to both.
        var options = new ExactCopyOptions { OnUnreadable = StopOnUnreadable ? UnreadableSectorPolicy.Stop : UnreadableSectorPolicy.ZeroFill, Verify = Verify };
        var exactMode = Mode;
        // What the operator is shown is what gets written to: the disk
        // they are naming here is pinned by its model and serial and is
        // re-checked once more, just before the first write.
        TargetIdentity? confirmedTarget = null;
        // -1 when no target is chosen, as in image mode.
        var targetNumber = TargetDisk?.Number ?? -1;

        if (exactMode == CloneMode.ExactToImage)
        {
            var source = SourceDisk!;
            // The FAT32 check is skipped for boot-records-only images and uses the model's size,
            // or 0 when none is given.
            if (!BootRecordsOnly && ImagingViewModel.TooLargeForFat32(ExactImagePath, ExactLayout, source.Model.SizeInBytes ?? 0))
            {
                ExactRefusal = Loc.T("The destination drive is FAT32, which holds files of up to 4 GB.") + " "
                    + Loc.T("Save the image on an NTFS or exFAT drive.");
                // Marked so that changing the path clears this refusal.
                _fatRefused = true;
                RaiseExactSizes();
                return;
            }

            var warning = SourceHealthWarning(source);
            if (warning.Length > 0 && !await DialogService.ConfirmAsync(new ConfirmRequest
            {
                Title = Loc.T("The Source Disk Reports A Health Problem"),
                Message = warning.Trim(),
                PrimaryText = Loc.T("Create Image Anyway"),
                Glyph = PackIconMaterialKind.AlertCircleOutline
            })) return;
        }
        else
        {
            // The target is pinned by identity before the dialog, and RunToDisk checks it again
            // before writing.
            var target = TargetDisk!;
            confirmedTarget = TargetIdentity.Of(target.Model);
            if (!await DialogService.ConfirmAsync(new ConfirmRequest
            {
                Title = Loc.F("Erase Disk {0} And Write The Image?", target.Number),
                Message = IsBootOnlyImage
                    ? Loc.F("The boot records of {0} ({1}) will be replaced with the ones in the image. Its partitions are left as they are.", target.Title, target.CapacityText)
                    : Loc.F("{0} ({1}) will be erased and every sector of the image written to it, from sector 0.", target.Title, target.CapacityText),
                Consequence = TargetWarning + " " + Loc.T("This cannot be undone. Nothing on the source disk is changed."),
                PrimaryText = IsBootOnlyImage ? Loc.T("Write Boot Records") : Loc.T("Erase And Write"),
                CancelText = Loc.T("Cancel"),
                IsDanger = true,
                Glyph = PackIconMaterialKind.HarddiskRemove
            })) return;
        }

        // From here on, the finally block below resets the running state.
        ErrorText = "";
        IsRunning = true;
        IsFinished = false;
        IsPaused = false;
        Progress = 0;
        Stage = Loc.T("Preparing…");
        ProgressText = "";
        _cancellation = new CancellationTokenSource();
        _pause = new ScanPauseGate();
        var token = _cancellation.Token;

        // The stage text comes from the mode, not from the worker's Stage value.
        var progress = new Progress<CloneProgress>(p =>
        {
            Progress = p.BytesTotal > 0 ? (double)p.BytesDone / p.BytesTotal : 0;
            Stage = p.IsVerifying ? Loc.T("Verifying The Copy") : exactMode == CloneMode.ExactToDisk ? Loc.T("Writing Every Sector") : Loc.T("Copying Every Sector");
            var eta = p.BytesPerSecond > 0 && p.BytesTotal > p.BytesDone
                ? TimeSpan.FromSeconds((p.BytesTotal - p.BytesDone) / p.BytesPerSecond).ToString(@"h\:mm\:ss") : "—";
            ProgressText = Loc.F("{0} of {1} · {2}/s · {3} left", DestinationGuard.FormatBytes(p.BytesDone),
                    DestinationGuard.FormatBytes(p.BytesTotal), DestinationGuard.FormatBytes((long)p.BytesPerSecond), eta)
                + (p.UnreadableRegions > 0 ? " · " + Loc.F("{0} sectors of the source could not be read and were written as zeros.", p.UnreadableRegions) : "");
        });

        // A source that becomes unstable while it is imaged pauses the copy
        // through the copy's own pause gate and asks what to do.
        var stability = StabilityMonitorFor(_pause);
        // The pause gate goes to both directions. The stability monitor watches only a source disk
        // being imaged.
        options = options with { Pause = _pause, Stability = exactMode == CloneMode.ExactToImage ? stability : null };

        // Everything arrives as plain values: nothing of the DiskViewModel
        // crosses onto the copy thread.
        var sourceNumber = SourceDisk?.Number ?? -1;
        // Falls back to 512 when the model gives no positive sector size.
        var sourceSector = SourceDisk?.Model.BytesPerSector is > 0 and var b ? b : 512;
        var sourceLength = SourceDisk?.Model.SizeInBytes ?? 0;
        var sourceLabel = SourceDisk is { } s ? Loc.F("Disk {0} · {1}", s.Number, s.Title) : "";
        var layout = ExactLayout;
        var imagePath = ExactImagePath.Trim();
        var restorePath = RestoreImagePath;
        var scope = BootRecordsOnly ? ExactScope.BootRecords : ExactScope.Whole;
        var shadows = UseShadowCopy;
        // Lettered partitions come from the plan layout. With no layout, the list is empty and no
        // shadows are taken.
        var shadowParts = _layout?.Partitions.Where(p => p.DriveLetter.Length > 0).ToList() ?? [];
        var restore = new RestoreOptions { UseWholeDisk = UseWholeDisk, ExtendLastPartition = ExtendLastPartition };

        PowerManagement.Acquire();
        AuditLog.Info("clone", exactMode == CloneMode.ExactToImage
            ? $"Exact image of Disk {sourceNumber} to '{imagePath}' started ({scope})."
            : $"Exact restore of '{restorePath}' to Disk {targetNumber} started.");

        ExactCopyResult result;
        try
        {
            result = await Task.Run(() => exactMode == CloneMode.ExactToImage
                ? RunToImage(sourceNumber, sourceSector, sourceLength, sourceLabel, imagePath, layout, scope,
                    shadows, shadowParts, options, progress, token)
                : RunToDisk(restorePath, targetNumber, confirmedTarget, restore, options, progress, token));
        }
        catch (Exception ex)
        {
            AuditLog.Error("clone", "The exact copy could not run: " + ex.Message);
            // Any exception becomes a failed result carrying a readable message.
            result = new ExactCopyResult(false, false, 0, 0, 0, [], null, null, UiError.Text(ex, "app"), TimeSpan.Zero, null);
        }
        finally
        {
            PowerManagement.Release();
            _pause?.Dispose();
            _pause = null;
            _cancellation?.Dispose();
            _cancellation = null;
            IsRunning = false;
        }

        // Called after the finally block, so IsRunning is already false when the result is shown.
        FinishExact(result, exactMode, targetNumber);
    }

    private static ExactCopyResult RunToImage(int sourceNumber, int sector, long length, string label,
        string imagePath, ImageLayout layout, ExactScope scope, bool useShadows, IReadOnlyList<LayoutPartition> mounted,
        ExactCopyOptions options, IProgress<CloneProgress> progress, CancellationToken token)
    {
        using var disk = RawVolumeReader.OpenPhysicalDisk(sourceNumber, sector)
            ?? throw new IOException(Loc.T("The source disk could not be opened."));
        // The opened disk's own length replaces the model's size when it is positive.
        if (disk.Length > 0) length = disk.Length;
        var shadows = new List<(VolumeShadow Shadow, RawVolumeReader Reader, LayoutPartition Part)>();
        try
        {
            // Volume Shadow Copies freeze each volume, so live volumes are
            // copied consistently while the machine keeps running. The raw
            // disk's boot records are still read from the disk itself.
            if (useShadows && scope == ExactScope.Whole)
            {
                foreach (var part in mounted)
                {
                    // Reports empty progress while each shadow is taken.
                    progress.Report(new CloneProgress(0, 1, "", 0, 0, TimeSpan.Zero, false));
                    try
                    {
                        var shadow = VolumeShadow.Create(part.DriveLetter);
                        var reader = RawVolumeReader.OpenPath(shadow.DevicePath, sector);
                        // A shadow whose device cannot be opened is released, and that volume is
                        // read from the disk.
                        if (reader is null) { shadow.Dispose(); continue; }
                        shadows.Add((shadow, reader, part));
                    }
                    catch (Exception ex) when (ex is InvalidOperationException or System.Management.ManagementException or UnauthorizedAccessException)
                    {
                        AuditLog.Warning("clone", $"No shadow copy of {part.DriveLetter}: {ex.Message}. It is read from the disk directly.");
                    }
                }
            }
            // With shadows, reads in each volume's byte range come from its shadow and the rest
            // from the disk. Otherwise the disk is read directly.
            ISectorReader read = shadows.Count == 0 ? disk
                : new ShadowOverlayReader(disk, [.. shadows.Select(s => (s.Part.StartOffset, s.Part.LengthBytes, (ISectorReader)s.Reader))]);
            return ExactDiskJobs.DiskToImage(read, length, label, sourceNumber, imagePath, layout, scope, options, progress, token);
        }
        finally
        {
            // Each reader is disposed before its shadow, also when the job throws.
            foreach (var (shadow, reader, _) in shadows) { reader.Dispose(); shadow.Dispose(); }
        }
    }

    private static ExactCopyResult RunToDisk(string imagePath, int targetNumber, TargetIdentity? confirmed,
        RestoreOptions restore, ExactCopyOptions options, IProgress<CloneProgress> progress, CancellationToken token)
    {
        // The identity check runs first, on the worker, before anything is opened.
        EnsureSameTarget(confirmed, targetNumber);

        // The disk Windows is running from is never written to.
        if (Environment.GetEnvironmentVariable("SystemDrive") is { Length: > 0 } running
            && DeviceEnumerator.GetDiskNumbersForVolume(running).Contains(targetNumber))
            throw new InvalidOperationException(Loc.T("The target is the disk Windows is running from, and it is never written to. Choose another target disk."));
        // A restore onto the image's own disk would destroy the image before
        // it was read.
        var root = Path.GetPathRoot(Path.GetFullPath(imagePath));
        // A restore onto the disk holding the image is refused here as well as in Targets, because
        // the lists may have changed since.
        if (root is { Length: >= 2 } && root[1] == ':'
            && DeviceEnumerator.GetDiskNumbersForVolume(root[..2]).Contains(targetNumber))
            throw new InvalidOperationException(Loc.T("The image is on the target disk. Choose another target disk, or move the image to another drive first."));

        // An image that will not open throws its problem text, or the path when there is none.
        using var image = ImageFileReader.Open(imagePath, out var problem) ?? throw new IOException(problem ?? imagePath);
        // The target's sector size comes from a fresh enumeration, and 512 is used when none is
        // reported.
        int sector = new DeviceEnumerator().EnumerateDisks()
                .FirstOrDefault(d => d.Number == targetNumber)?.BytesPerSector is > 0 and var b ? b : 512;
        using var target = PhysicalDiskTarget.Open(targetNumber, sector);
        // The restore is handed a callback that extends the last partition from a given offset on
        // the target.
        return ExactDiskJobs.ImageToDisk(image, target, restore, options,
            offset => PartitionResize.ExtendOnDisk(targetNumber, offset, token), progress, token);
    }

    /// <summary>
    /// Stop and zero-fill are one setting shown as two radio buttons, so the other one is raised
    /// too.
    /// </summary>
    public bool StopOnUnreadable { get => _stopOnUnreadable; set { if (Set(ref _stopOnUnreadable, value)) Raise(nameof(ZerosOnUnreadable)); } }
    private bool _stopOnUnreadable = true;

    public bool ZerosOnUnreadable { get => !StopOnUnreadable; set => StopOnUnreadable = !value; }

    private void FinishExact(ExactCopyResult result, CloneMode mode, int targetNumber)
    {
        IsFinished = true;
        // Kept even when null, so ResultImage follows this run's outcome.
        _resultImagePath = result.ImagePath;
        Raise(nameof(ResultIsImage));

        // Each hash becomes its own "name: hex" line, appended to the result text.
        var hashes = result.Hashes is { Count: > 0 } h ? "\n" + string.Join("\n", h.Select(x => x.Name + ": " + x.Hex)) : "";
        if (result.Completed)
        {
            // A completed copy that is not exact, for example with zero-filled sectors, is shown
            // as a warning.
            ResultTone = result.IsExact ? Tone.Success : Tone.Warning;
            ResultTitle = mode == CloneMode.ExactToImage
                ? Loc.T("The Exact Image Was Created")
                : Loc.T("The Image Was Written To The Disk");
            // The last sector is the total bytes divided by the sector size, minus one, and
            // floored at 0.
            var lines = new List<string>
            {
                Loc.F("Every sector, 0 to {0}, was copied in {1}.",
                    Math.Max(0, result.TotalBytes / result.SectorSize - 1).ToString("N0"), result.Duration.ToString(@"h\:mm\:ss"))
            };
            if (result.UnreadableSectors > 0)
                lines.Add(Loc.F("{0} sectors of the source could not be read and were written as zeros.", result.UnreadableSectors));
            if (result.Verified == true) lines.Add(Loc.T("Every copied byte was read back and matched."));
            if (result.Verified == false) lines.Add(Loc.T("Verification found a difference — do not rely on this copy."));
            // Only E01 images carry stored hashes to compare. Null means there was nothing to
            // compare.
            if (result.MatchesStoredHashes == true) lines.Add(Loc.T("The hashes match the ones stored in the E01 when it was made."));
            if (result.MatchesStoredHashes == false) lines.Add(Loc.T("The hashes do not match the ones stored in the E01: the image may be damaged."));
            if (result.TableMovedToEnd) lines.Add(Loc.T("The backup GPT was moved to the end of the disk."));
            if (result.RecoveryMoved) lines.Add(Loc.T("The recovery partition was moved to the end of the disk."));
            if (result.ExtendedTo is { } size) lines.Add(Loc.F("The last partition was extended to {0}.", DestinationGuard.FormatBytes(size)));
            if (result.ExtendProblem is { } problem) lines.Add(Loc.F("The last partition was not extended: {0} Extend it in Disk Management.", Loc.Instance.TranslateExact(problem)));
            ResultText = string.Join(" ", lines) + hashes;
            NextSteps = mode == CloneMode.ExactToImage
                ? Loc.T("Keep the image and its .txt record together; the record holds its hashes. To restore it, choose Image To Disk (Exact).")
                : Loc.T("Shut down, disconnect the old disk (or choose the restored one first in the boot menu) and start the PC from it. Keep two copies of the same disk connected only once one has been wiped: Windows takes the second one offline.");
            ToastService.Show(ResultTitle, ResultTone);
        }
        else if (result.Cancelled)
        {
            ResultTone = Tone.Warning;
            ResultTitle = Loc.T("Stopped");
            ResultText = mode == CloneMode.ExactToImage
                ? Loc.T("The image is incomplete and should be deleted.")
                : Loc.F("Disk {0} was left blank — its old partitions were already removed. Run the clone again to finish it.", targetNumber);
            NextSteps = "";
        }
        else
        {
            ResultTone = Tone.Danger;
            ResultTitle = Loc.T("The Copy Could Not Finish");
            ResultText = (Reason(result) ?? Loc.T("Something stopped the copy.")) + hashes;
            // A failure at a known sector points the operator to the zero-fill choice. Other
            // failures say the source is unchanged.
            NextSteps = result.FailedAtSector is not null
                ? Loc.T("The source has a sector that will not read. To copy the rest, choose Write Zeros, Log It And Continue — the copy is then not exact, and the record lists every sector written as zeros. If the data matters, consult a professional data recovery specialist.")
                : Loc.T("Nothing on the source disk was changed.");
        }

        // Refreshes the device list, since the target disk now holds different partitions.
        _shell.RefreshDevicesCommand.Execute(null);
    }

    /// <summary>
    /// Rounds up to a whole MiB: 1 byte becomes 1,048,576, 1,048,576 stays as it is, and 0 stays 0.
    /// </summary>
    internal static long RoundUpToMiB(long b) => (b + (1L << 20) - 1) / (1L << 20) * (1L << 20);

    /// <summary>Lays partitions out as blocks across a disk of the given length,
    /// with the free stretches between them that are more than half a percent
    /// of it.</summary>
    internal static void Blocks(ObservableCollection<LayoutBlock> into,
        IEnumerable<(string Name, long Offset, long Length, string Brush)> parts, long total)
    {
        // Tracks the furthest end reached so far, so gaps are measured from there.
        long end = 0;
        foreach (var (name, offset, length, brush) in parts.OrderBy(p => p.Offset))
        {
            // A gap shows only when it is larger than total/200. On a 1,000 GB disk, that means
            // gaps over 5 GB.
            if (offset - end > total / 200)
                into.Add(new LayoutBlock(Loc.T("Free"), DestinationGuard.FormatBytes(offset - end), offset - end, "TextTertiaryBrush"));
            into.Add(new LayoutBlock(Loc.Instance.TranslateExact(name), DestinationGuard.FormatBytes(length), length, brush));
            // Max keeps an overlapping or nested partition from moving the end backwards.
            end = Math.Max(end, offset + length);
        }
        // Free space after the last partition follows the same half-percent rule.
        if (total - end > total / 200)
            into.Add(new LayoutBlock(Loc.T("Free"), DestinationGuard.FormatBytes(total - end), total - end, "TextTertiaryBrush"));
    }

    /// <summary>
    /// The largest MiB-aligned size for Windows' volume, tried in steps of
    /// 64 MiB, at which the chosen partitions fit the target; 0 when none does.
    /// </summary>
    private static long FitWindows(DiskLayout layout, IReadOnlyList<LayoutPartition> chosen, LayoutPartition windows,
        long targetLength, bool recoveryAtEnd)
    {
        // How far the full plan, plus the tail reserve, overruns the target. A negative value
        // means it already fits and is treated as 0.
        long plan = ClonePlanner.PlanPartitions(layout, chosen, targetLength, recoveryAtEnd).TargetEnd
                    + ClonePlanner.TailReserve(layout) - targetLength;
        // The first size tried is Windows' length minus the overrun and 16 MiB, floored to a MiB.
        // For example, 204,800 MiB overrunning by 10,240 MiB starts at 194,544 MiB.
        var size = (windows.LengthBytes - Math.Max(0, plan) - (1L << 24)) / (1L << 20) * (1L << 20);
        const long Step = 1L << 26; // 64 MiB
        // At most 64 tries, each 64 MiB smaller, so the search reaches at most 4 GiB below the
        // first size and stops at 0.
        for (var i = 0; i < 64 && size > 0; i++, size -= Step)
        {
            var (l, c) = WithWindowsSize(layout, chosen, windows, size);
            // The first size whose plan is accepted is returned, which is the largest one tried.
            if (ClonePlanner.PlanPartitions(l, c, targetLength, recoveryAtEnd).Refusal is null) return size;
        }
        return 0;
    }

    private static (DiskLayout Layout, List<LayoutPartition> Chosen) WithWindowsSize(DiskLayout layout,
        IReadOnlyList<LayoutPartition> chosen, LayoutPartition windows, long size)
    {
        // The record's with expression makes a copy with the new length, and the original
        // partition is left unchanged.
        var smaller = windows with { LengthBytes = size };
        // The layout and the chosen list both get the smaller copy, so the planner sees one
        // consistent Windows partition.
        var partitions = layout.Partitions.Select(p => p.Index == windows.Index ? smaller : p).ToList();
        var kept = chosen.Select(p => p.Index == windows.Index ? smaller : p).ToList();
        return (layout with { Partitions = partitions }, kept);
    }

    /// <summary>
    /// Windows' own volume and what it needs done on it. <c>TargetLength</c> is
    /// what the copy must fit — kept so the planner's arithmetic can be done a
    /// second time for the smaller volume.
    /// </summary>
    private sealed record Shrink(string Letter, long OriginalSize, long NewSize, DiskLayout Layout,
        HashSet<int> Chosen, long TargetLength, bool RecoveryAtEnd);
}
