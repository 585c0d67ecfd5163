/*
 * Drives a read-only sector viewer over the volumes and disks that pass the filter below. Choosing
 * a source opens a reader on the thread pool, works out GPT placement and a list of landmark
 * sectors, then loads the first page. Each page load goes through GoAsync, which hex-dumps and
 * describes the bytes off the UI thread and then fills Lines and Structures. Find and Save run
 * longer jobs that share one cancellation source, _work, which the Stop command cancels. IsBusy
 * gates almost every command, and each change to it makes WPF ask the commands again whether they
 * can run.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using DataRecoveryPro.App.Controls;
using DataRecoveryPro.App.Localization;
using DataRecoveryPro.App.Services;
using DataRecoveryPro.Core.Devices;
using DataRecoveryPro.Core.Diagnosis;
using DataRecoveryPro.Core.Diagnosis.SectorView;
using DataRecoveryPro.Core.Diagnostics;
using DataRecoveryPro.Core.Safety;

namespace DataRecoveryPro.App.ViewModels;

/// <summary>
/// Data for the sector viewer: a page of the source, what its bytes mean
/// and where the structures worth knowing sit. Reads run on the
/// thread pool and two settling quick reads must not paint one on top
/// of the other, having a generation counter that only lets through the
/// last one asked.
/// </summary>
public sealed class SectorViewerViewModel : ObservableObject, IDisposable
{
    public SectorViewerViewModel(ObservableCollection<VolumeChoice> volumes)
    {
        // Only drive letters, disk partitions and whole disks that can be scanned appear. Primary
        // cards sort first, and the rest sort by their card sort key.
        Sources = new ListCollectionView(volumes)
        {
            Filter = o => o is VolumeChoice v
                         && v.Target.Kind is ScanTargetKind.DriveLetter or ScanTargetKind.DiskPartition or ScanTargetKind.WholeDisk
                         && v.Target.CanScan,
        };
        Sources.SortDescriptions.Add(new SortDescription(nameof(VolumeChoice.IsPrimaryCard), ListSortDirection.Descending));
        Sources.SortDescriptions.Add(new SortDescription(nameof(VolumeChoice.CardSortKey), ListSortDirection.Ascending));

        // Every navigation command clamps through GoAsync, so an out-of-range target lands on the
        // first or last sector instead of failing.
        FirstCommand = new RelayCommand(_ => _ = GoAsync(0), _ => IsOpen && !IsBusy);
        PreviousCommand = new RelayCommand(_ => _ = GoAsync(CurrentSector - SectorsPerPage), _ => IsOpen && !IsBusy && CurrentSector > 0);
        NextCommand = new RelayCommand(_ => _ = GoAsync(CurrentSector + SectorsPerPage), _ => IsOpen && !IsBusy && CurrentSector + SectorsPerPage < TotalSectors);
        // Puts the last full page on screen: with 100 sectors and 4 per page this goes to 96 and
        // shows sectors 96 to 99.
        LastCommand = new RelayCommand(_ => _ = GoAsync(Math.Max(0, TotalSectors - SectorsPerPage)), _ => IsOpen && !IsBusy && TotalSectors > 0);
        GoToCommand = new RelayCommand(_ => GoToTyped(), _ => IsOpen && !IsBusy && GoToText.Trim().Length > 0);
        LandmarkCommand = new RelayCommand(
            p => { if (p is SectorLandmark mark) _ = GoAsync(mark.Sector); },
            _ => IsOpen && !IsBusy);
        FindCommand = new RelayCommand(_ => _ = FindAsync(), _ => IsOpen && !IsBusy && SearchText.Length > 0);
        // Only Find and Save create _work, so Stop cancels those two jobs and never an ordinary
        // page read.
        StopCommand = new RelayCommand(_ => _work?.Cancel(), _ => IsBusy);
        CopyHexCommand = new RelayCommand(_ => Copy(HexDump.HexText(_page)), _ => _page.Length > 0);
        CopyTextCommand = new RelayCommand(_ => Copy(string.Join(Environment.NewLine, Lines.Select(l => $"{l.OffsetText}  {l.Hex}  {l.Text}"))), _ => _page.Length > 0);
        SaveCommand = new RelayCommand(_ => _ = SaveAsync(), _ => IsOpen && !IsBusy);
        RefreshCommand = new RelayCommand(_ => _ = GoAsync(CurrentSector), _ => IsOpen && !IsBusy);
    }

    public ObservableCollection<HexLine> Lines { get; } = new();
    public ListCollectionView Sources { get; }
    public ObservableCollection<TemplateSectionRow> Structures { get; } = new();
    public ObservableCollection<SectorLandmark> Landmarks { get; } = new();

    public IReadOnlyList<int> PageSizes { get; } = [1, 2, 4, 8];
    private int _sectorsPerPage = 1;

    private string _goToText = "", _searchText = "";
    private string _saveCountText = "1";
    private bool _searchHex, _searchSectorStart;
    /// <summary>
    /// The status is kept as a delegate, and StatusText calls it each time it is read.
    /// </summary>
    private Func<string> _status = () => "";
    private string _statusBrushKey = "TextSecondaryBrush";
    private ISectorReader? _reader;
    private IDisposable? _owned;
    /// <summary>
    /// The choice an open was started for. OpenAsync compares against it after its await to drop
    /// the result of a selection that has since been replaced.
    /// </summary>
    private VolumeChoice? _openFor;
    /// <summary>
    /// A GPT entries LBA of -1 with zero entries means no GPT was found. SectorTemplates.Describe
    /// receives this to recognise entry sectors.
    /// </summary>
    private SectorContext _context = new(-1, 0);
    private CancellationTokenSource? _work;
    /// <summary>
    /// Raised by each GoAsync call. A finished read whose number no longer matches is discarded, so
    /// only the most recently requested page is shown.
    /// </summary>
    private int _readGeneration;
    private VolumeChoice? _selectedSource;
    private bool _isBusy;
    private long _currentSector;
    /// <summary>
    /// The raw bytes of the shown page. The copy commands can only run while it holds bytes.
    /// </summary>
    private byte[] _page = Array.Empty<byte>();

    public ICommand FirstCommand { get; }
    public ICommand PreviousCommand { get; }
    public ICommand NextCommand { get; }
    public ICommand LastCommand { get; }
    public ICommand GoToCommand { get; }
    public ICommand LandmarkCommand { get; }
    public ICommand FindCommand { get; }
    public ICommand StopCommand { get; }
    public ICommand CopyHexCommand { get; }
    public ICommand CopyTextCommand { get; }
    public ICommand SaveCommand { get; }
    public ICommand RefreshCommand { get; }

    public bool HasStructures => Structures.Count > 0;
    /// <summary>
    /// True when a readable page is showing but no template matched it.
    /// </summary>
    public bool ShowNoStructure => IsOpen && Structures.Count == 0 && _page.Length > 0;

    public VolumeChoice? SelectedSource
    {
        get => _selectedSource;
        set
        {
            // Re-selecting the same source does not reopen it, because Set reports no change.
            if (!Set(ref _selectedSource, value)) return;
            _ = OpenAsync(value);
        }
    }

    /// <summary>
    /// Picks the first listed source when none has been chosen yet.
    /// </summary>
    public void EnsureSelection()
    {
        SelectedSource ??= Sources.Cast<VolumeChoice>().FirstOrDefault();
    }

    public bool IsOpen => _reader is not null;

    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            if (!Set(ref _isBusy, value)) return;
            // Makes WPF re-run every command's CanExecute, which nearly all depend on IsBusy.
            CommandManager.InvalidateRequerySuggested();
        }
    }

    public long CurrentSector
    {
        get => _currentSector;
        private set { if (Set(ref _currentSector, value)) Raise(nameof(PositionText)); }
    }

    public long TotalSectors
    {
        get
        {
            var reader = _reader;
            // Gives 0 when the length is unknown or not positive. For example, 1,000,204,886,016
            // bytes at 512 bytes per sector gives 1,953,525,168 sectors.
            return reader is null || reader.Length <= 0 ? 0 : reader.Length / Math.Max(reader.SectorSize, 1);
        }
    }

    /// <summary>
    /// Falls back to 512 while no source is open, so the position text and byte-offset arithmetic
    /// still have a divisor.
    /// </summary>
    public int SectorSize => _reader?.SectorSize ?? 512;

    public int SectorsPerPage
    {
        get => _sectorsPerPage;
        // Clamped to 1–8 before storing; a change reloads the current sector at the new page
        // length.
        set { if (Set(ref _sectorsPerPage, Math.Clamp(value, 1, 8))) if (IsOpen) _ = GoAsync(CurrentSector); }
    }

    /// <summary>
    /// Shows the last valid sector index (TotalSectors − 1), and "?" when the total is unknown.
    /// </summary>
    public string PositionText => IsOpen
        ? Loc.F("Sector {0} Of {1} · Byte {2} · {3} Bytes Per Sector",
            CurrentSector.ToString("N0", CultureInfo.CurrentCulture), TotalSectors > 0 ? (TotalSectors - 1).ToString("N0", CultureInfo.CurrentCulture) : "?",
            (CurrentSector * SectorSize).ToString("N0", CultureInfo.CurrentCulture), SectorSize)
        : "";

    public string GoToText { get => _goToText; set => Set(ref _goToText, value ?? ""); }
    public string SearchText { get => _searchText; set => Set(ref _searchText, value ?? ""); }
    public bool SearchHex { get => _searchHex; set => Set(ref _searchHex, value); }
    public bool SearchSectorStart { get => _searchSectorStart; set => Set(ref _searchSectorStart, value); }
    public string SaveCountText { get => _saveCountText; set => Set(ref _saveCountText, value ?? ""); }
    public string StatusText => _status();
    public string StatusBrushKey { get => _statusBrushKey; private set => Set(ref _statusBrushKey, value); }

    private void SetStatus(Func<string> status, string brush = "TextSecondaryBrush")
    {
        _status = status;
        StatusBrushKey = brush;
        Raise(nameof(StatusText));
    }

    private async Task OpenAsync(VolumeChoice? choice)
    {
        // Closing first clears _openFor, then the new choice is recorded, so any open still in
        // flight for an earlier choice will see it has been superseded.
        CloseReader();
        _openFor = choice;
        Structures.Clear();
        Landmarks.Clear();
        Lines.Clear();
        _page = Array.Empty<byte>();
        CurrentSector = 0;
        if (choice is null)
        {
            CommandManager.InvalidateRequerySuggested();
            return;
        }

        SetStatus(() => Loc.T("Opening the source read-only…"));
        IsBusy = true;
        try
        {
            var target = choice.Target;
            // Opening, the GPT check and landmark discovery all read the device, so they run
            // together off the UI thread.
            var opened = await Task.Run(() =>
            {
                var reader = ScanTargets.Open(target, out var owned, CancellationToken.None)
                    ?? throw new IOException("The source could not be opened for reading. Check that it is still connected.");
                var context = ContextOf(reader);
                return (reader, owned, context, Landmarks: LandmarksOf(reader, context));
            });
            // Another source was picked while this one opened; the reader built here is disposed
            // and nothing is shown.
            if (!ReferenceEquals(choice, _openFor))
            {
                opened.owned?.Dispose();
                return;
            }
            _reader = opened.reader;
            _owned = opened.owned;
            _context = opened.context;
            foreach (var mark in opened.Landmarks) Landmarks.Add(mark);
            Raise(nameof(IsOpen));
            Raise(nameof(TotalSectors));
            Raise(nameof(SectorSize));
            Raise(nameof(PositionText));
            // IsBusy stays true from the open through this first page load; GoAsync's finally
            // clears it.
            await GoAsync(0);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A failure for a source that is no longer selected is ignored so it cannot overwrite
            // the newer source's status.
            if (!ReferenceEquals(choice, _openFor)) return;
            SetStatus(() => Loc.F("The source could not be opened: {0}", UiError.Text(ex, "sectors")), "WarningBrush");
            IsBusy = false;
        }
    }

    private void CloseReader()
    {
        // Only _owned is disposed; the reader itself is just dropped once its owning resource is
        // released.
        _owned?.Dispose();
        _owned = null;
        _reader = null;
        _openFor = null;
    }

    /// <summary>
    /// What the GPT header of this source says about where its partition
    /// entries sit, or no entries where there is no GPT.
    /// </summary>
    private static SectorContext ContextOf(ISectorReader reader)
    {
        // The GPT header lives in LBA 1, so one sector is read at an offset of one sector size,
        // with a 512-byte floor.
        int size = Math.Max(reader.SectorSize, 512);
        var boot = reader.Read(size, size);
        // Needs at least 92 bytes, the GPT header length, and the "EFI PART" signature; otherwise
        // the result is no GPT.
        if (boot.Length < 92 || Encoding.ASCII.GetString(boot, 0, 8) != "EFI PART")
            return new SectorContext(-1, 0);
        long lba = BitConverter.ToInt64(boot, 72);
        // Bytes 72, 80 and 84 hold the entry array's starting LBA, the entry count and the entry
        // size. The count is capped at 4096.
        int entries = (int)Math.Min(BitConverter.ToUInt32(boot, 80), 4096);
        int entrySize = (int)BitConverter.ToUInt32(boot, 84);
        // An entry array at LBA 0 or 1 would overlap the MBR or header, and entry sizes outside
        // 128–1024 are refused, so both mean no GPT.
        if (lba <= 1 || entrySize < 128 || entrySize > 1024) return new SectorContext(-1, 0);
        return new SectorContext(lba, entries, entrySize);
    }

    private static List<SectorLandmark> LandmarksOf(ISectorReader reader, SectorContext context)
    {
        int size = Math.Max(reader.SectorSize, 1);
        var marks = new List<SectorLandmark> { new(Loc.T("Sector 0 (Boot Sector / MBR)"), 0) };
        // The GPT landmarks are added only when ContextOf accepted a header.
        if (context.GptEntriesLba >= 0)
        {
            marks.Add(new SectorLandmark(Loc.T("GPT Header"), 1));
            marks.Add(new SectorLandmark(Loc.T("GPT Partition Entries"), context.GptEntriesLba));
        }
        // A missing or unreadable partition table only logs at debug level. The root $MFT and
        // last-sector landmarks after the loop are still added.
        try
        {
            foreach (var partition in PartitionTable.Read(reader).Partitions.Take(32))
            {
                long start = partition.StartOffset / size;
                marks.Add(new SectorLandmark(Loc.F("Partition {0} · {1} · Boot Sector", partition.Index, partition.TypeName), start));
                // Example: a partition at 1,048,576 bytes with a length of 104,857,600 and
                // 512-byte sectors gives a last sector of 105,906,176 / 512 − 1 = 206,847.
                if (partition.LengthBytes > size)
                    marks.Add(new SectorLandmark(Loc.F("Partition {0} · Last Sector (Backup Boot Sector)", partition.Index), (partition.StartOffset + partition.LengthBytes) / size - 1));
                if (MftOf(reader, partition.StartOffset) is { } mft)
                    marks.Add(new SectorLandmark(Loc.F("Partition {0} · NTFS $MFT", partition.Index), mft / size));
            }
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or ArgumentException)
        {
            AuditLog.Debug("sectors", "No partition table for landmarks: " + ex.Message);
        }
        // Probes offset 0 as well, for a source that is itself an NTFS volume with no partition
        // table.
        if (MftOf(reader, 0) is { } rootMft)
            marks.Add(new SectorLandmark(Loc.T("NTFS $MFT"), rootMft / size));
        if (reader.Length > size)
            marks.Add(new SectorLandmark(Loc.T("Last Sector"), reader.Length / size - 1));
        return marks;
    }

    /// <summary>
    /// The absolute offset of the $MFT the boot sector of an NTFS volume
    /// names, or null where the block is not one.
    /// </summary>
    private static long? MftOf(ISectorReader reader, long partitionStart)
    {
        var boot = reader.Read(partitionStart, 512);
        if (boot.Length < 512 || Encoding.ASCII.GetString(boot, 3, 4) != "NTFS") return null;
        // Offset 11 holds bytes per sector and byte 13 holds sectors per cluster. Byte values
        // above 128 encode a power of two: 0xF4 (244) gives 1 << 12 = 4096.
        int clusterSectors = BitConverter.ToUInt16(boot, 11);
        int clusterSize = boot[13] <= 128 ? boot[13] : 1 << (256 - boot[13]);
        long cluster = BitConverter.ToInt64(boot, 48);
        // Example: 512 bytes per sector, 8 sectors per cluster and $MFT cluster 786,432 put the
        // $MFT 3,221,225,472 bytes past the partition start.
        long offset = partitionStart + cluster * clusterSectors * clusterSize;
        // The result is rejected unless the sector size is 256–4096, the cluster factor is
        // positive, the cluster is above 0 and, when the length is known, the offset falls inside
        // the source.
        return clusterSectors >= 256 && clusterSectors <= 4096 && clusterSize > 0 && cluster > 0
            && (reader.Length <= 0 || offset < reader.Length) ? offset : null;
    }

    private void GoToTyped()
    {
        // Commas and spaces are removed so grouped input such as "1,048,576" parses.
        string text = GoToText.Trim().Replace(",", "").Replace(" ", "");
        // A trailing b or B is stripped before the 0x check, so in "0x200b" the b marks a byte
        // offset and 0x200 = 512 bytes maps to sector 1 at 512-byte sectors.
        bool byteOffset = text.EndsWith('b') || text.EndsWith('B');
        if (byteOffset) text = text[..^1];
        bool hex = text.StartsWith("0x", StringComparison.OrdinalIgnoreCase);
        if (hex) text = text[2..];
        if (!long.TryParse(text, hex ? NumberStyles.HexNumber : NumberStyles.Integer, CultureInfo.InvariantCulture, out long value) || value < 0)
        {
            SetStatus(() => Loc.T("Type a sector number, 0x and a sector number in hex, or a byte offset ending in b."), "WarningBrush");
            return;
        }
        _ = GoAsync(byteOffset ? value / SectorSize : value);
    }

    private async Task GoAsync(long sector)
    {
        var reader = _reader;
        if (reader is null) return;
        long total = TotalSectors;
        // Clamps to the last sector when the total is known, then to zero: with 100 sectors, a
        // request for 150 reads sector 99.
        if (total > 0) sector = Math.Min(sector, Math.Max(0, total - 1));
        sector = Math.Max(0, sector);
        int generation = ++_readGeneration;
        int length = SectorsPerPage * reader.SectorSize;
        long offset = sector * reader.SectorSize;
        IsBusy = true;
        try
        {
            var (data, lines, structures) = await Task.Run(() =>
            {
                var bytes = reader.Read(offset, length);
                return (bytes, HexDump.Lines(bytes, offset), SectorTemplates.Describe(bytes, sector, _context));
            });
            // A newer request started while this one read, so its results are dropped; the finally
            // block still runs.
            if (generation != _readGeneration) return;
            CurrentSector = sector;
            _page = data;
            Lines.Clear();
            foreach (var line in lines) Lines.Add(line);
            Structures.Clear();
            foreach (var section in structures)
                Structures.Add(new TemplateSectionRow(section.Title, section.Note, section.Fields));
            // An empty read means nothing could be read at this offset. A short read means the
            // page ran past the end or hit unreadable sectors.
            if (data.Length == 0)
                SetStatus(() => Loc.T("This sector could not be read. The drive may have a bad sector here."), "DangerBrush");
            else if (data.Length < length)
                SetStatus(() => Loc.T("Only part of this page could be read; the rest is past the end or unreadable."), "WarningBrush");
            else
                SetStatus(() => "", "TextSecondaryBrush");
        }
        finally
        {
            // RaiseAll refreshes every derived property and command state after each load,
            // including stale or failed ones.
            IsBusy = false;
            RaiseAll();
        }
    }

    private async Task FindAsync()
    {
        var reader = _reader;
        if (reader is null) return;
        // A null pattern means the text did not parse as the chosen format. The message shown
        // assumes hex input.
        byte[]? pattern = HexDump.ParsePattern(SearchText, SearchHex);
        if (pattern is null)
        {
            SetStatus(() => Loc.T("Type hex as pairs of digits, such as 55 AA or 4E544653."), "WarningBrush");
            return;
        }
        _work = new CancellationTokenSource();
        var token = _work.Token;
        // The search starts one byte past the start of the shown sector, so repeating Find moves
        // on past a match at that position: at sector 10 with 512-byte sectors it starts at byte
        // 5,121.
        long from = CurrentSector * reader.SectorSize + 1;
        bool aligned = SearchSectorStart;
        IsBusy = true;
        SetStatus(() => Loc.T("Searching…"));
        // Progress is created here on the UI thread, so its callback updates the status there; the
        // percentage is the bytes read over the total length.
        var progress = new Progress<SectorSearchProgress>(p =>
        {
            string read = DestinationGuard.FormatBytes(p.Offset);
            double percent = p.Length > 0 ? p.Offset * 100.0 / p.Length : 0;
            SetStatus(() => Loc.F("Searching… {0:0}% · {1} read", percent, read));
        });
        try
        {
            long found = await Task.Run(() => SectorSearch.Find(reader, from, pattern, aligned, progress, token), token);
            IsBusy = false;
            if (found < 0)
            {
                SetStatus(() => Loc.T("Not found between here and the end of the source."), "WarningBrush");
                return;
            }
            // Example: a match at byte 5,632 with 512-byte sectors lands on sector 11, byte 0 of
            // it.
            long sector = found / reader.SectorSize;
            await GoAsync(sector);
            int inSector = (int)(found % reader.SectorSize);
            SetStatus(() => Loc.F("Found at byte {0} (sector {1}, byte {2} of it).",
                found.ToString("N0", CultureInfo.CurrentCulture), sector.ToString("N0", CultureInfo.CurrentCulture), inSector), "SuccessBrush");
        }
        catch (OperationCanceledException)
        {
            SetStatus(() => Loc.T("Search stopped."));
        }
        finally
        {
            // Runs on every exit path, so the busy flag and cancellation source are always reset
            // and Stop is disabled again.
            IsBusy = false;
            _work?.Dispose();
            _work = null;
        }
    }

    private static void Copy(string text)
    {
        try
        {
            // The clipboard can be held by another process; that failure surfaces as an
            // ExternalException and becomes a warning toast.
            Clipboard.SetText(text);
            ToastService.Show(Loc.T("Copied."), Tone.Success);
        }
        catch (ExternalException ex)
        {
            ToastService.Show(Loc.F("The clipboard is busy: {0}", UiError.Text(ex, "app")), Tone.Warning);
        }
    }

    private async Task SaveAsync()
    {
        var reader = _reader;
        var choice = SelectedSource;
        if (reader is null || choice is null) return;
        // Commas are allowed, and zero or negative counts are refused. Saving starts at the sector
        // currently shown.
        if (!long.TryParse(SaveCountText.Trim().Replace(",", ""), NumberStyles.Integer, CultureInfo.InvariantCulture, out long count) || count <= 0)
        {
            SetStatus(() => Loc.T("Type how many sectors to save, from the one showing."), "WarningBrush");
            return;
        }
        string? file = FileDialogService.ChooseSave(
            Loc.T("Save Sectors"),
            $"{choice.Target.DisplayName}.sectors.bin",
            Loc.T("Sector Data (*.bin)|*.bin|All Files (*.*)|*.*"));
        if (file is null) return;
        var source = choice.RecoverySource;
        long first = CurrentSector;
        _work = new CancellationTokenSource();
        var token = _work.Token;
        IsBusy = true;
        SetStatus(() => Loc.T("Saving sectors…"));
        try
        {
            // SectorExport.Save receives the selected recovery source along with the file and can
            // refuse the destination through its Check result.
            var result = await Task.Run(() => SectorExport.Save(reader, first, count, file, source, cancellation: token), token);
            var check = result.Check;
            // A refused destination shows its headline as a warning, and nothing is reported as
            // saved.
            if (!check.CanProceed)
            {
                SetStatus(() => Loc.T(check.Headline), "WarningBrush");
                return;
            }
            long sectors = result.Sectors, unreadable = result.Unreadable;
            // Unreadable sectors are still written to the file as zeros, so the toast gives both
            // sizes in bytes.
            if (unreadable > 0)
            {
                SetStatus(() => Loc.F("{0} sectors saved to {1}. {2} could not be read and were written as zeros.",
                    sectors.ToString("N0", CultureInfo.CurrentCulture), file, unreadable.ToString("N0", CultureInfo.CurrentCulture)), "WarningBrush");
                ToastService.Show(Loc.F("{0} saved, {1} zeros.", DestinationGuard.FormatBytes(sectors * reader.SectorSize), DestinationGuard.FormatBytes(unreadable * reader.SectorSize)), Tone.Warning);
            }
            else
            {
                SetStatus(() => Loc.F("{0} sectors saved to {1}.",
                    sectors.ToString("N0", CultureInfo.CurrentCulture), file), "SuccessBrush");
                ToastService.Show(Loc.F("{0} sectors saved.", sectors.ToString("N0", CultureInfo.CurrentCulture)), Tone.Success);
            }
        }
        catch (OperationCanceledException)
        {
            SetStatus(() => Loc.T("Stopped. Nothing was saved."), "WarningBrush");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            SetStatus(() => Loc.F("The sectors could not be saved: {0}", UiError.Text(ex, "sectors")), "WarningBrush");
        }
        finally
        {
            IsBusy = false;
            _work?.Dispose();
            _work = null;
        }
    }

    /// <summary>
    /// Raises every property that depends on the reader or the page, then asks the commands to
    /// requery.
    /// </summary>
    private void RaiseAll()
    {
        Raise(nameof(IsOpen));
        Raise(nameof(TotalSectors));
        Raise(nameof(SectorSize));
        Raise(nameof(PositionText));
        Raise(nameof(HasStructures));
        Raise(nameof(ShowNoStructure));
        CommandManager.InvalidateRequerySuggested();
    }

    /// <summary>
    /// Cancels any running Find or Save, then releases the open source.
    /// </summary>
    public void Dispose()
    {
        _work?.Cancel();
        CloseReader();
    }
}
