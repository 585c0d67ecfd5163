/*
 * Builds the Partitions page rows for the selected disk. LoadAsync reads the Windows partition
 * layout on a worker thread into _windowsLayout and then re-selects a disk, and the SelectedDisk
 * setter triggers BuildRows. BuildRows joins that layout with the Recover page's scan targets (it
 * uses the targets alone when Windows reports nothing for the disk), inserts unallocated gap rows
 * and picks a default selection. The summary figures are computed from Rows on each read, so every
 * rebuild must raise them. The actions hand the selected disk or partition to the shell's Recover
 * or Imaging view models and switch the current page.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using DataRecoveryPro.App.Localization;
using DataRecoveryPro.App.Services;
using DataRecoveryPro.Core.Devices;
using DataRecoveryPro.Core.Diagnostics;
using DataRecoveryPro.Core.Safety;

namespace DataRecoveryPro.App;

/// <summary>
/// Partitions page: a disk picker, its partition layout (with unallocated
/// space shown as a segment) and a details panel for the selected row.
/// It reuses the Recover page's volume discovery data, joined with the
/// Windows partition layout, so a "partition" is always something the
/// recovery pipeline can actually scan.
/// </summary>
public sealed class PartitionsViewModel : ObservableObject
{
    /// <summary>Gaps smaller than this (16 MiB) are alignment slack, not shown.</summary>
    private const long UnallocatedMinimumBytes = 16L * 1024 * 1024;

    private readonly MainViewModel _shell;
    /// <summary>
    /// _loaded stays false after a failed read, so EnsureLoaded will try again; _loading blocks
    /// overlapping loads.
    /// </summary>
    private bool _loaded;
    private bool _loading;

    private DiskViewModel? _selectedDisk;
    private PartitionRow? _selectedRow;
    private bool _isBusy;
    /// <summary>
    /// The error is kept as a function rather than a string, so ErrorText is re-localized each time
    /// it is read, including after a language switch.
    /// </summary>
    private Func<string>? _error;
    /// <summary>
    /// Empty until the first successful query; for a disk with no entries here, BuildRows uses the
    /// scan targets instead.
    /// </summary>
    private IReadOnlyList<StoragePartition> _windowsLayout = Array.Empty<StoragePartition>();

    public ObservableCollection<PartitionRow> Rows { get; } = new();

    public PartitionsViewModel(MainViewModel shell)
    {
        _shell = shell;
        // Clearing _loaded first means that if this load fails, a later EnsureLoaded still
        // retries.
        RefreshCommand = new RelayCommand(async _ => { _loaded = false; await LoadAsync(); });
        ScanPartitionCommand = new RelayCommand(_ => ScanSelected(),
            _ => SelectedRow is { IsUnallocated: false });
        ScanWholeDiskCommand = new RelayCommand(_ => ScanWholeDisk(), _ => SelectedDisk is not null);
        ImagePartitionCommand = new RelayCommand(_ => ImageSelected(), _ => SelectedDisk is not null);
        OpenInExplorerCommand = new RelayCommand(_ => OpenInExplorer(),
            _ => SelectedRow is { DriveLetter.Length: > 0 });
        DiagnoseCommand = new RelayCommand(_ => _shell.CurrentPage = "Diagnose");
        CopyDetailsCommand = new RelayCommand(_ => CopyDetails(), _ => SelectedRow is not null);
        Loc.LanguageChanged += OnLanguageChanged;

        // A scan elsewhere (or a retry) replaces the layout; keep up.
        shell.Disks.CollectionChanged += (_, _) => RaiseStates();
        // ShowNoDisks depends on IsLoadingDevices, so its bound state must be re-raised when that
        // flag changes.
        shell.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(MainViewModel.IsLoadingDevices))
                RaiseStates();
        };
    }

    // Row labels are built with Loc.T — rebuild on a language switch,
    // or they stay in the old one.
    private void OnLanguageChanged()
    {
        // BuildRows creates new row objects and clears the selection, so the old selection is
        // matched again by start offset; if no row matches, the row BuildRows chose is kept.
        var keep = SelectedRow?.StartOffset;
        BuildRows();
        if (keep is { } offset)
            SelectedRow = Rows.FirstOrDefault(r => r.StartOffset == offset) ?? SelectedRow;
        Raise(nameof(ErrorText));
    }

    public ICommand RefreshCommand { get; }
    public ICommand ScanPartitionCommand { get; }
    public ICommand ScanWholeDiskCommand { get; }
    public ICommand ImagePartitionCommand { get; }
    public ICommand OpenInExplorerCommand { get; }
    public ICommand DiagnoseCommand { get; }
    public ICommand CopyDetailsCommand { get; }

    /// <summary>Drive-like disks, shared with the Status page and the pickers.</summary>
    public ObservableCollection<DiskViewModel> Disks => _shell.Disks;

    public DiskViewModel? SelectedDisk
    {
        get => _selectedDisk;
        set
        {
            // Rows are rebuilt only when the disk actually changes; assigning the same disk does
            // nothing.
            if (!Set(ref _selectedDisk, value))
                return;
            BuildRows();
        }
    }

    public PartitionRow? SelectedRow
    {
        get => _selectedRow;
        set
        {
            if (!Set(ref _selectedRow, value))
                return;
            Raise(nameof(HasSelection));
            // Asks WPF to re-query CanExecute, because the scan, open and copy commands depend on
            // the selected row.
            CommandManager.InvalidateRequerySuggested();
        }
    }

    public bool HasSelection => SelectedRow is not null;

    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            if (!Set(ref _isBusy, value))
                return;
            // The "no disks" and "no partitions" placeholders are hidden while busy, so they are
            // re-raised here.
            RaiseStates();
        }
    }

    /// <summary>
    /// Empty text when there is no error; HasError tests the function itself, not the text.
    /// </summary>
    public string ErrorText => _error?.Invoke() ?? "";
    public bool HasError => _error is not null;
    private void SetError(Func<string>? error)
    {
        _error = error;
        Raise(nameof(ErrorText));
        RaiseStates();
    }

    public bool ShowNoDisks => !IsBusy && !HasError && !_shell.IsLoadingDevices && Disks.Count == 0;
    public bool ShowNoPartitions => !IsBusy && !HasError && SelectedDisk is not null && Rows.Count == 0;

    private void RaiseStates()
    {
        Raise(nameof(HasError));
        Raise(nameof(ShowNoDisks));
        Raise(nameof(ShowNoPartitions));
    }

    // ---- summary figures ----

    public string PartitionCountText => Rows.Count(r => !r.IsUnallocated).ToString();
    /// <summary>
    /// Shows a dash when no disk is selected.
    /// </summary>
    public string DiskCapacityText => SelectedDisk?.CapacityText ?? "—";

    public string DiskUsedText => SumText(r => r.UsedBytes);
    public string DiskFreeText => SumText(r => r.FreeBytes);
    public string UnallocatedText => DestinationGuard.FormatBytes(
        Rows.Where(r => r.IsUnallocated).Sum(r => r.LengthBytes));

    /// <summary>
    /// Partitions with unknown usage (null) are skipped rather than counted as zero; if every value
    /// is unknown, the result is a dash instead of "0".
    /// </summary>
    private string SumText(Func<PartitionRow, long?> pick)
    {
        var values = Rows.Where(r => !r.IsUnallocated).Select(pick)
            .Where(v => v is not null).ToList();
        return values.Count == 0 ? "—" : DestinationGuard.FormatBytes(values.Sum(v => v!.Value));
    }

    /// <summary>
    /// A row type containing "EFI" or "reserved" (case-insensitive) gives "GPT"; any other
    /// non-empty set gives the localized "MBR Or GPT" text.
    /// </summary>
    public string PartitionStyleText
    {
        get
        {
            var types = Rows.Select(r => r.TypeName).ToList();
            if (types.Count == 0)
                return "—";
            // GPT volumes all carry the EFI/reserved markers; anything else
            // on this layout is the classic MBR picture.
            return types.Any(t => t.Contains("EFI", StringComparison.OrdinalIgnoreCase)
                                  || t.Contains("reserved", StringComparison.OrdinalIgnoreCase))
                ? "GPT"
                : Loc.T("MBR Or GPT");
        }
    }

    /// <summary>
    /// Starts the load without awaiting it; it does nothing while a load is running or after one
    /// has succeeded.
    /// </summary>
    public void EnsureLoaded()
    {
        if (!_loaded && !_loading)
            _ = LoadAsync();
    }

    /// <summary>The disk set changed underneath us (a scan ran); re-read.</summary>
    public void Invalidate()
    {
        // Marks the data as stale; it reloads at once only when the Partitions page is showing,
        // otherwise a later EnsureLoaded call re-reads it.
        _loaded = false;
        if (_shell.CurrentPage == "Partitions")
            _ = LoadAsync();
    }

    private async Task LoadAsync()
    {
        if (_loading)
            return;
        _loading = true;
        IsBusy = true;
        SetError(null);
        try
        {
            IReadOnlyList<StoragePartition> layout;
            try
            {
                // The query runs on the thread pool; the await resumes on the UI thread, so the
                // collections and properties below are changed there.
                layout = await Task.Run(StoragePartitions.Query);
                _windowsLayout = layout;
                _loaded = true;

                var keep = SelectedDisk?.Number ?? -1;
                // Clearing the backing field makes the setter see a change even when the same disk
                // number is picked again, so BuildRows runs against the new layout. Without a
                // match, the first disk is chosen.
                _selectedDisk = null;
                SelectedDisk = Disks.FirstOrDefault(d => d.Number == keep) ?? Disks.FirstOrDefault();
                Raise(nameof(Disks));
            }
            catch (Exception ex)
            {
                // On failure the previous _windowsLayout and rows are kept, and _loaded stays
                // false.
                AuditLog.Warning("partitions", $"The partition layout could not be read: {ex.Message}");
                var reason = UiError.Text(ex, "app");
                SetError(() => Loc.F("The partition layout could not be read: {0}", reason));
            }
        }
        finally
        {
            // Runs on success and on failure, so the busy flag and the reentry guard are always
            // cleared.
            _loading = false;
            IsBusy = false;
        }
    }

    private void BuildRows()
    {
        Rows.Clear();
        // Clears the selection before rows are replaced, which also updates HasSelection and the
        // command states.
        SelectedRow = null;
        var disk = SelectedDisk;
        if (disk is null)
        {
            RaiseFigures();
            return;
        }

        // Zero-size entries are dropped, and sorting by offset lets the gap calculation move
        // forward through the disk.
        var windows = _windowsLayout
            .Where(p => p.DiskNumber == disk.Number && p.Size > 0)
            .OrderBy(p => p.Offset)
            .ToList();

        // Each volume's scan target, in offset order — the same sequence
        // the disk-partition fanout will use.
        var volumes = _shell.Recover.Volumes
            .Where(v => v.DiskNumber == disk.Number && v.Target.Kind == ScanTargetKind.DiskPartition)
            .OrderBy(v => v.Target.StartOffset)
            .ToList();

        // One source for rows: the partition layout when Windows reports
        // one, otherwise the scan targets found on the disk.
        IEnumerable<(int Number, long Offset, long Length, string Type, string? DriveLetter, bool IsSystem, bool IsBoot)> layout =
            windows.Count > 0
                ? windows.Select(p => (p.PartitionNumber, p.Offset, p.Size, p.TypeName, p.DriveLetter, p.IsSystem, p.IsBoot))
                : volumes.Select((v, i) => (i + 1, v.Target.StartOffset, v.Target.LengthBytes,
                    v.Target.Detail, v.DriveLetter.Length > 0 ? v.DriveLetter : null, false, false));

        // An unknown disk size counts as 0, so no tail gap row can be added.
        var diskSize = disk.Model.SizeInBytes ?? 0L;
        // cursor is the end of the furthest partition seen so far. Because it starts at 0 and a
        // gap needs cursor > 0, space before the first partition is never shown.
        long cursor = 0;
        // Only partition rows advance this index, so the seventh partition reuses the first of the
        // six colours.
        int brushIndex = 0;

        foreach (var (number, offset, length, type, letter, isSystem, isBoot) in layout)
        {
            // Example: a partition at 1 MiB of 100 MiB sets cursor to 101 MiB; a next partition at
            // 200 MiB leaves 99 MiB, which is above 16 MiB, so an unallocated row starts at 101
            // MiB with 99 MiB length.
            if (offset - cursor > UnallocatedMinimumBytes && cursor > 0)
                Rows.Add(PartitionRow.Unallocated(disk.Number, cursor, offset - cursor, UnallocatedBrush));

            // Volume details are found by drive letter (case-insensitive) in the disk model; a
            // partition without a letter gets no volume.
            var volume = letter is null
                ? null
                : disk.Model.Volumes.FirstOrDefault(v => string.Equals(
                    v.DriveLetter, letter, StringComparison.OrdinalIgnoreCase));
            // Set-membership comes only from a scan target at exactly this offset that is flagged
            // as a member; otherwise it is empty.
            var memberOf = volumes.FirstOrDefault(
                    v => v.Target.StartOffset == offset && v.Target.IsVolumeSetMember)
                ?.Target.MemberOf ?? "";

            Rows.Add(new PartitionRow
            {
                MemberOf = memberOf,
                DiskNumber = disk.Number,
                Number = number,
                StartOffset = offset,
                LengthBytes = length,
                TypeName = type,
                DriveLetter = letter ?? "",
                Volume = volume,
                IsSystemPartition = isSystem,
                IsBootPartition = isBoot,
                MapBrush = Frozen(SegmentColors[brushIndex++ % SegmentColors.Length]),
            });
            // Math.Max keeps cursor from moving backwards when an entry overlaps or lies inside an
            // earlier one.
            cursor = Math.Max(cursor, offset + length);
        }

        // Tail: unallocated space at the end of the disk.
        if (diskSize - cursor > UnallocatedMinimumBytes)
            Rows.Add(PartitionRow.Unallocated(disk.Number, cursor, diskSize - cursor, UnallocatedBrush));

        // Prefers the first row with a drive letter, then the first row of any kind (which may be
        // an unallocated row), or null on an empty disk.
        SelectedRow = Rows.FirstOrDefault(r => r.DriveLetter.Length > 0) ?? Rows.FirstOrDefault();
        RaiseFigures();
    }

    /// <summary>
    /// The summary properties have no backing fields, so bindings refresh only when these
    /// notifications are raised.
    /// </summary>
    private void RaiseFigures()
    {
        Raise(nameof(PartitionCountText));
        Raise(nameof(DiskCapacityText));
        Raise(nameof(DiskUsedText));
        Raise(nameof(DiskFreeText));
        Raise(nameof(UnallocatedText));
        Raise(nameof(PartitionStyleText));
        RaiseStates();
    }

    // ---- actions ----

    private void ScanSelected()
    {
        var row = SelectedRow;
        if (row is null)
            return;
        // && binds tighter than ||: the drive letter is tried first, then disk and offset; the
        // whole disk is scanned only when both fail.
        if (!(row.DriveLetter.Length > 0 && _shell.Recover.SelectDriveLetter(row.DriveLetter)
              || _shell.Recover.SelectPartition(row.DiskNumber, row.StartOffset)))
        {
            // The layout has no scan target for it (EFI, recovery...):
            // scan its disk whole instead — the partition scan walks it.
            ScanWholeDisk();
        }

        _shell.CurrentPage = "Recover";
    }

    private void ScanWholeDisk()
    {
        var disk = SelectedDisk;
        if (disk is null)
            return;
        // If the disk has no whole-disk target, the current Recover selection is left as it is,
        // but deep scan is still switched on.
        var target = _shell.Recover.Volumes.FirstOrDefault(
            v => v.DiskNumber == disk.Number && v.Target.Kind == ScanTargetKind.WholeDisk);
        if (target is not null)
            _shell.Recover.SelectedVolume = target;
        _shell.Recover.IsDeepScan = true;
        _shell.CurrentPage = "Recover";
    }

    private void ImageSelected()
    {
        var disk = SelectedDisk;
        if (disk is null)
            return;
        var row = SelectedRow;
        // Passes the partition's offset for a real partition row, and null for an unallocated row
        // or when no row is selected.
        _shell.Imaging.SelectSource(disk.Number,
            row is { IsUnallocated: false } ? row.StartOffset : null);
        _shell.CurrentPage = "Image";
    }

    private void OpenInExplorer()
    {
        if (SelectedRow is not { DriveLetter.Length: > 0 } row)
            return;
        try
        {
            // A backslash is added to the drive letter to form the path argument; any failure to
            // start is logged and not shown to the user.
            Process.Start(new ProcessStartInfo("explorer.exe", row.DriveLetter + "\\")
                { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            AuditLog.Warning("ui", $"Explorer could not be opened on {row.DriveLetter}: {ex.Message}");
        }
    }

    private void CopyDetails()
    {
        if (SelectedRow is not { } row || SelectedDisk is not { } disk)
            return;
        // Byte counts use N0 grouping in the current culture, and the field labels are fixed
        // English text.
        var text = $"{disk.Title} (Disk {disk.Number})\n{row.Name}\n" +
                   $"File System: {row.FileSystemText}\nLabel: {row.LabelText}\n" +
                   $"Offset: {row.StartOffset:N0} bytes\nSize: {row.LengthBytes:N0} bytes ({row.SizeText})\n" +
                   $"Used: {row.UsedDetailText}\nFree: {row.FreeDetailText}\nType: {row.TypeName}";
        try
        {
            // Clipboard errors are logged and swallowed, so the command never throws into the UI.
            Clipboard.SetText(text);
        }
        catch (Exception ex)
        {
            AuditLog.Warning("ui", $"The clipboard could not be written: {ex.Message}");
        }
    }

    // ---- helpers ----

    /// <summary>Segment colours, mirroring the image page's map.</summary>
    private static readonly Color[] SegmentColors =
    [
        (Color)ColorConverter.ConvertFromString("#8B5CF6"),
        (Color)ColorConverter.ConvertFromString("#1E88E5"),
        (Color)ColorConverter.ConvertFromString("#22C55E"),
        (Color)ColorConverter.ConvertFromString("#F59E0B"),
        (Color)ColorConverter.ConvertFromString("#EC4899"),
        (Color)ColorConverter.ConvertFromString("#14B8A6"),
    ];

    /// <summary>
    /// This single brush is shared by every unallocated row on every disk.
    /// </summary>
    private static readonly Brush UnallocatedBrush = Frozen(
        (Color)ColorConverter.ConvertFromString("#64748B"));

    /// <summary>
    /// A frozen brush cannot be changed, which lets one static instance be shared safely by many
    /// rows and bindings.
    /// </summary>
    private static Brush Frozen(Color color)
    {
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        return brush;
    }
}
