using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;
using DataRecoveryPro.App.Services;
using DataRecoveryPro.Core.Diagnostics;
using DataRecoveryPro.Core.Licensing;
using DataRecoveryPro.Core.Organizing;
using DataRecoveryPro.Core.Recovery;
using DataRecoveryPro.Core.Reporting;
using DataRecoveryPro.Core.Safety;
using DataRecoveryPro.Core.Scanning;
using MahApps.Metro.IconPacks;
using Microsoft.Win32;

#pragma warning disable WPF0041

namespace DataRecoveryPro.App.ViewModels;

/// <summary>
/// Finds the files in the chosen folders that are broken in some way and moves
/// or copies them, sorted into folders, so that they can be checked one by one.
/// </summary>
public sealed class DamageFileOrganizerViewModel : ObservableObject
{
    private readonly DispatcherTimer _flush;
    private CancellationTokenSource? _cancellation;
    private int _checked;

    // Set while many rows are ticked at once, so that the ticked count and the
    // commands are refreshed once at the end rather than once per row.
    private bool _bulkTick;
    private bool _readEverything;
    private bool _isScanning;
    private bool _isOrganizing;
    private double _progress;
    private OrganizerFilter _filter;
    public ObservableCollection<string> Folders { get; } = new();
    public ObservableCollection<OrganizerRow> Rows { get; } = new();

    // The report of the last sort, kept so it can be opened.
    private string? _lastReport;
    public static string ConditionName(DamageKind damage) => FileOrganizer.EnglishConditionName(damage);
    /// <summary>Files found by the scan's worker thread, waiting to be added to the grid.</summary>
    private readonly System.Collections.Concurrent.ConcurrentQueue<FileInspection> _arrived = new();

    // The path of the file checked last, shown with the progress.
    private string _current = "";

    // ---- Live progress ---------------------------------------------------

    private string _progressText = "";
    private bool _isIndeterminate = true;
    private string _statusText = "";
    private string _statusBrushKey = "TextSecondaryBrush";
    private string _searchText = "";
    private FileSearchQuery _search = FileSearchQuery.Empty;

    // ---- Results and the filters over them --------------------------------

    // One count per condition, kept as the rows arrive: the totals are read by
    // many properties, and recounting 200,000 rows for each of them would make
    // every arriving row cost a sweep.
    private readonly int[] _counts = new int[Enum.GetValues<DamageKind>().Length];
    private string _destination = "";

    private bool _move = true;
    private bool _correctExtensions = true;

    private OrganizerRow? _selectedRow;
    private int _layoutIndex;
    public DamageFileOrganizerViewModel()
    {
        LookFor = new[]
        {
            new LookForOption(DamageKind.StartDamaged,
                "Its start (header) is blank, overwritten or another file's.",
                isOn: true, LookForChanged),
            new LookForOption(DamageKind.PartlyDamaged,
                "It starts right but breaks partway: a blank stretch, another file's data or a broken structure.",
                isOn: true, LookForChanged),
            new LookForOption(DamageKind.EndMissing,
                "It is sound as far as it goes, but its end (footer) is missing.",
                isOn: true, LookForChanged),
            new LookForOption(DamageKind.Empty,
                "Every part of it that was read is blank (all zeros or all FF): its data never reached the drive or was erased.",
                isOn: true, LookForChanged),
            new LookForOption(DamageKind.Unreadable,
                "Part of it cannot be read: the drive gave a read error.",
                isOn: true, LookForChanged),
            new LookForOption(DamageKind.WrongExtension,
                "Its contents are a different type from its extension; give it the suggested extension and it will open.",
                isOn: false, LookForChanged),
        };

        // "Files Looked For" is the conditions being looked for, and so is a
        // predicate over them; "All Files" follows, then one filter for each
        // condition in the enum's order.
        var filters = new List<OrganizerFilter> { new("Files Looked For", IsLookedFor) };

        filters.Add(new OrganizerFilter("All Files", kind => true));
// This assumes Filters[0] is "Files Looked For" and Filters[1] is "All Files". ShowAll and
// ShowAllCommand rely on that order by index.
filters.AddRange(Enum.GetValues<DamageKind>().Select(k => new OrganizerFilter(ConditionName(k), x => x == k)));

        Filters = filters;
        _filter = Filters[0];

        // One view over the rows, filtered by both the condition and the text.
        Results = new ListCollectionView(Rows)
        {
            Filter = o => o is OrganizerRow r && Shows(r),
        };

        AddFolderCommand = new RelayCommand(_ => AddFolders(), _ => !IsBusy);
        AddDriveCommand = new RelayCommand(p => { if (p is OrganizerDrive d) AddFolder(d.Root); },
                                           _ => !IsBusy);
        RemoveFolderCommand = new RelayCommand(p => { if (p is string f) Folders.Remove(f); }, _ => !IsBusy);
        ScanCommand = new RelayCommand(async _ => await ScanAsync(),
                                       _ => Folders.Count > 0 && !IsBusy);
        StopCommand = new RelayCommand(_ => _cancellation?.Cancel(), _ => IsBusy);
        ChooseDestinationCommand = new RelayCommand(_ => ChooseDestination(), _ => !IsBusy);
        // Commands requery on CommandManager.InvalidateRequerySuggested, so tick, busy,
        // destination and row changes all raise it. The Any() walk runs on each requery.
        OrganizeCommand = new RelayCommand(async _ => await OrganizeAsync(),
                                           _ => !IsBusy && Destination.Length > 0
                                                        && Rows.Any(r => r.IsTicked));
        RepairCommand = new RelayCommand(async _ => await RepairAsync(),
            _ => !IsBusy && Destination.Length > 0
                         && Rows.Any(r => r.IsTicked && FileRepairStage.CanTry(r.File)));

        TickShownCommand = new RelayCommand(_ => TickShown(true), _ => !IsBusy && !Results.IsEmpty);
        UntickShownCommand = new RelayCommand(_ => TickShown(false), _ => !IsBusy && !Results.IsEmpty);
        SaveReportCommand = new RelayCommand(async _ => await SaveReportAsync(),
                                             _ => !IsBusy && Rows.Count > 0);
        OpenDestinationCommand = new RelayCommand(_ => Open(Destination), _ => Directory.Exists(Destination));
        OpenReportCommand = new RelayCommand(_ => Open(LastReport), _ => LastReport is not null && File.Exists(LastReport));
        // The row passed in wins, as from a context menu on a row. Otherwise the selected row is
        // used.
        ShowInFolderCommand = new RelayCommand(p => ShowInFolder(p as OrganizerRow ?? SelectedRow), _ => SelectedRow is not null);
        // The command is enabled only when something is hiding rows: there is search text, or the
        // filter is not "All Files".
        ShowAllCommand = new RelayCommand(_ => ShowAll(), _ => SearchText.Length > 0 || Filter != Filters[1]);

        // HasFolders follows the collection rather than a setter.
        Folders.CollectionChanged += (_, _) =>
        {
            Raise(nameof(HasFolders));
            CommandManager.InvalidateRequerySuggested();
        };

        // Arriving files are added in 200 ms batches, so the grid and the figures update about
        // five times a second however fast files are checked.
        _flush = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(200) };
        _flush.Tick += (_, _) => Flush();
        // These two texts are built from translated formats, so they are raised again when the
        // language changes.
        Localization.Loc.LanguageChanged += () =>
        {
            Raise(nameof(MatchText));
            Raise(nameof(TickedText));
        };
    }

    public ICommand AddFolderCommand { get; }
    public ICommand AddDriveCommand { get; }
    public ICommand RemoveFolderCommand { get; }
    public ICommand ScanCommand { get; }
    public ICommand StopCommand { get; }
    public ICommand ChooseDestinationCommand { get; }
    public ICommand OrganizeCommand { get; }
    public ICommand RepairCommand { get; }
    public ICommand TickShownCommand { get; }
    public ICommand UntickShownCommand { get; }
    public ICommand SaveReportCommand { get; }
    public ICommand OpenDestinationCommand { get; }
    public ICommand OpenReportCommand { get; }
    public ICommand ShowInFolderCommand { get; }
    public ICommand ShowAllCommand { get; }
    public bool HasFolders => Folders.Count > 0;
    private void AddFolders()
    {
        var dialog = new OpenFolderDialog
        {
            Title = Localization.Loc.T("Choose Folders To Check"),
            Multiselect = true,
        };

        if (dialog.ShowDialog() != true)
        {
            return;
        }

        foreach (string folder in dialog.FolderNames)
        {
            AddFolder(folder);
        }
    }

    /// <summary>The drives that are ready to be read, offered to <see cref="AddDriveCommand"/> to add whole.</summary>
    public IReadOnlyList<OrganizerDrive> Drives => DriveInfo.GetDrives()
        .Where(d => d.IsReady && d.DriveType is DriveType.Fixed or DriveType.Removable)
        .Select(d => new OrganizerDrive(d.RootDirectory.FullName,
            d.VolumeLabel.Length > 0 ? $"{d.VolumeLabel} ({d.Name.TrimEnd('\\')})" : d.Name.TrimEnd('\\')))
        .ToList();

    /// <summary>
    /// Adds a folder, unless it is inside one already listed, and drops the listed
    /// folders inside it; overlapping folders would read the same files twice.
    /// </summary>
    public void AddFolder(string folder)
    {
        // The trailing separator makes the prefix tests below match whole folder names only: with
        // "C:\Data\" listed, "C:\Data2\" is not taken to be inside it. A drive root such as "C:\"
        // keeps a single separator.
        string full = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;

        // Case is ignored because Windows paths are compared without case. An exact duplicate also
        // starts with itself, so it is dropped here.
        if (Folders.Any(f => full.StartsWith(f, StringComparison.OrdinalIgnoreCase)))
        {
            return; // already inside a folder that is being checked
        }

        // ToList takes a snapshot first, because removing from Folders while enumerating it would
        // throw.
        foreach (string existing in Folders.Where(f => f.StartsWith(full, StringComparison.OrdinalIgnoreCase)).ToList())
        {
            Folders.Remove(existing);
        }

        Folders.Add(full);
    }

    // ---- What to look for ------------------------------------------------
    /// <summary>Which of the ways a file can be damaged to look for.</summary>
    public IReadOnlyList<LookForOption> LookFor { get; }
    /// <summary>Whether files in this condition are being looked for; also the first filter.</summary>
    private bool IsLookedFor(DamageKind damage)
        => LookFor.Any(o => o.IsOn && o.Kind == damage);

    private void LookForChanged()
    {
        // While a scan runs, rows are ticked from the options as they arrive in Flush, so the
        // existing rows are not re-ticked here.
        if (IsBusy)
        {
            return; // a scan in flight judges each file as it arrives
        }

        // Deferred: each tick change recounts the ticked rows and requeries the
        // commands, so raising it per row would cost O(n²).
        _bulkTick = true;
        try
        {
            foreach (OrganizerRow row in Rows)
            {
                // Re-ticking drops any hand-made ticks. Each row ends up ticked exactly when its
                // condition is looked for.
                row.IsTicked = IsLookedFor(row.File.Damage);
            }
        }
        finally
        {
            _bulkTick = false;
        }

        RaiseFigures();
        Refresh();
    }
    public bool ReadEverything
    {
        get => _readEverything;
        set => Set(ref _readEverything, value);
    }
    /// <summary>A scan is running.</summary>
    public bool IsScanning
    {
        get => _isScanning;
        private set
        {
            if (Set(ref _isScanning, value))
            {
                BusyChanged();
            }
        }
    }

    /// <summary>Files are being moved, copied or repaired.</summary>
    public bool IsOrganizing
    {
        get => _isOrganizing;
        private set
        {
            if (Set(ref _isOrganizing, value))
            {
                BusyChanged();
            }
        }
    }

    public bool IsBusy => IsScanning || IsOrganizing;
    private void BusyChanged()
    {
        Raise(nameof(IsBusy));
        Raise(nameof(ShowEmptyState));
        Raise(nameof(ShowNoMatches));
        CommandManager.InvalidateRequerySuggested();
    }
    public string ProgressText
    {
        get => _progressText;
        private set => Set(ref _progressText, value);
    }

    public double Progress
    {
        get => _progress;
        private set => Set(ref _progress, value);
    }

    public bool IsIndeterminate
    {
        get => _isIndeterminate;
        private set => Set(ref _isIndeterminate, value);
    }

    public string StatusText
    {
        get => _statusText;
        private set
        {
            if (Set(ref _statusText, value))
            {
                Raise(nameof(HasStatus));
            }
        }
    }

    public bool HasStatus => StatusText.Length > 0;

    /// <summary>
    /// Which theme brush colours the status line: green on success, amber when
    /// stopped or partly done, red on failure.
    /// </summary>
    public string StatusBrushKey
    {
        get => _statusBrushKey;
        private set => Set(ref _statusBrushKey, value);
    }

    private async Task ScanAsync()
    {
        if (!await DemoMode.EnsureAsync(ProductFeature.DamageOrganizer))
        {
            return;
        }

        Rows.Clear();
        // The running counts must be zeroed along with the rows. Count() and every summary box
        // read them instead of the rows.
        Array.Clear(_counts);
        // The queue is drained as well as the rows cleared, so that files left over from a stopped
        // scan cannot be flushed into the new results.
        while (_arrived.TryDequeue(out _)) { }

        _checked = 0;
        _current = "";
        RaiseFigures();
        StatusText = "";
        LastReport = null;
        IsIndeterminate = true;
        ProgressText = Localization.Loc.T("Looking for files…");
        IsScanning = true;

        _cancellation = new CancellationTokenSource();
        var token = _cancellation.Token;
        var roots = Folders.ToList();
        // The destination is excluded so that files already sorted into it are not checked again
        // as if they were sources.
        string? exclude = Destination.Length > 0 ? Destination : null;
        // The option is copied into a local so that changing it during the scan does not affect
        // the worker.
        bool readEverything = ReadEverything;
        AuditLog.Info("organizer", $"Checking files in {string.Join(", ", roots)}{(readEverything ? ", every byte" : "")}.");

        _flush.Start();
        try
        {
            // This callback runs on the worker thread. It only queues the file and bumps the
            // counter with Interlocked, and the timer adds the rows on the UI thread. Touching
            // Rows from here would throw because Rows belongs to the UI thread.
            await Task.Run(() => FileOrganizer.ScanAsync(roots, exclude, readEverything, file =>
            {
                Interlocked.Increment(ref _checked);
                // The path is written without a lock. It is only display text, and a slightly
                // stale name is harmless.
                _current = file.Path;
                _arrived.Enqueue(file);
            }, token), token);

            // A final flush after the scan ends, so that files queued since the last timer tick
            // reach the grid before the totals are reported.
            Flush();
            Report(Localization.Loc.F("{0:N0} files checked: {1:N0} healthy and {2:N0} with a problem.",
                Rows.Count, Count(s => s == DamageKind.None), Count(s => s != DamageKind.None)),
                "TextSecondaryBrush");
        }
        catch (OperationCanceledException)
        {
            // A stopped or failed scan still flushes, so the files found before it stopped are
            // listed.
            Flush();
            Report(Localization.Loc.F("Stopped after {0:N0} files. The files checked so far are listed.", Rows.Count),
                   "WarningBrush");
        }
        catch (Exception ex)
        {
            Flush();
            AuditLog.Warning("organizer", "Checking files stopped: " + ex.GetType().Name + ": " + ex.Message);
            Report(Localization.Loc.F("Checking stopped: {0}", UiError.Text(ex)), "DangerBrush");
        }
        finally
        {
            // The timer is stopped before IsScanning is cleared. Flush only updates the progress
            // text while IsScanning is set.
            _flush.Stop();
            _cancellation.Dispose();
            _cancellation = null;
            IsScanning = false;
        }
        AuditLog.Info("organizer", $"Checked {Rows.Count:N0} files; {Count(s => s != DamageKind.None):N0} have a problem.");
    }

    /// <summary>Adds what has arrived to the grid, on the UI thread.</summary>
    private void Flush()
    {
        int added = 0;
        while (_arrived.TryDequeue(out var file))
        {
            var row = new OrganizerRow(file) { IsTicked = IsLookedFor(file.Damage) };
            row.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(OrganizerRow.IsTicked))
                {
                    TickChanged();
                }
            };
            Rows.Add(row);
            // The enum value is used as the index into _counts. This holds only while DamageKind
            // values run from 0 without gaps, because the array is sized from the number of enum
            // members.
            _counts[(int)file.Damage]++;
            added++;
        }

        // The figures are raised once per batch rather than once per row: at
        // 200,000 rows a recount per row freezes the window for the whole scan.
        if (added > 0)
        {
            RaiseFigures();
        }

        if (IsScanning && IsIndeterminate)
        {
            // Volatile.Read is used because the worker thread increments _checked with
            // Interlocked.
            ProgressText = Localization.Loc.F("{0:N0} files checked", Volatile.Read(ref _checked))
                         + (_current.Length > 0 ? " · " + Path.GetFileName(_current) : "");
        }
    }

    private void Report(string text, string brushKey)
    {
        StatusText = text;
        StatusBrushKey = brushKey;
    }
    public ListCollectionView Results { get; }
    public IReadOnlyList<OrganizerFilter> Filters { get; }
    public OrganizerFilter Filter
    {
        get => _filter;
        set
        {
            if (value is not null && Set(ref _filter, value))
            {
                Refresh();
            }
        }
    }

    public string SearchText
    {
        get => _searchText;
        set
        {
            if (!Set(ref _searchText, value ?? ""))
            {
                return;
            }

            _search = FileSearchQuery.Parse(_searchText);
            Refresh();
        }
    }
    public OrganizerRow? SelectedRow
    {
        get => _selectedRow;
        set
        {
            if (Set(ref _selectedRow, value))
            {
                Raise(nameof(HasSelection));
                CommandManager.InvalidateRequerySuggested();
            }
        }
    }

    public bool HasSelection => SelectedRow is not null;
    private bool Shows(OrganizerRow row)
        => _filter.Includes(row.File.Damage) && _search.Matches(row.File.Name, row.File.Path);

    /// <summary>Refilter the grid and update what depends on it.</summary>
    private void Refresh()
    {
        Results.Refresh();
        Raise(nameof(MatchText));
        Raise(nameof(ShowNoMatches));
        CommandManager.InvalidateRequerySuggested();
    }

    /// <summary>Clear the search and show everything again.</summary>
    private void ShowAll()
    {
        SearchText = "";
        Filter = Filters[1];
    }

    /// <summary>The message shown when there is genuinely nothing to show.</summary>
    /// <remarks>
    /// A separate flag rather than the grid's IsEmpty, because a filter that
    /// matches nothing must say so: an empty table that looks identical either
    /// way is how a search gets abandoned as having found nothing.
    /// </remarks>
    public bool ShowEmptyState => Rows.Count == 0 && !IsBusy;

    /// <summary>
    /// This needs at least one row, so it never shows together with ShowEmptyState. It is hidden
    /// while busy because rows are still arriving.
    /// </summary>
    public bool ShowNoMatches => Rows.Count > 0 && Results.IsEmpty && !IsBusy;

/// <summary>"8 of 12,400 shown"; empty while there are no rows.</summary>
    public string MatchText => Rows.Count == 0
        ? ""
        : Localization.Loc.F("{0:N0} of {1:N0} shown", Results.Count, Rows.Count);

    // ---- The summary boxes -------------------------------------------------

    /// <summary>The files in the conditions chosen, from the running counts.</summary>
    private int Count(Func<DamageKind, bool> which)
    {
        int total = 0;
        for (int i = 0; i < _counts.Length; i++)
        {
            if (which((DamageKind)i))
            {
                total += _counts[i];
            }
        }

        return total;
    }

    public string CheckedText => $"{Rows.Count:N0}";
    public string HealthyText => Count(kind => kind == DamageKind.None).ToString("N0");
    public string StartDamagedText => Count(kind => kind == DamageKind.StartDamaged).ToString("N0");
    public string PartlyDamagedText => Count(kind => kind == DamageKind.PartlyDamaged).ToString("N0");
    public string EndMissingText => Count(kind => kind == DamageKind.EndMissing).ToString("N0");
    public string EmptyText => Count(kind => kind == DamageKind.Empty).ToString("N0");
    public string UnreadableText => Count(kind => kind == DamageKind.Unreadable).ToString("N0");
    public string WrongExtensionText => Count(kind => kind == DamageKind.WrongExtension).ToString("N0");
    public string UnknownText => Count(kind => kind == DamageKind.NotJudged).ToString("N0");
    /// <summary>
    /// The ticked count walks every row. It is raised once per batch or bulk tick, never per row
    /// while _bulkTick is set.
    /// </summary>
    public string TickedText => Localization.Loc.F("{0:N0} ticked", Rows.Count(r => r.IsTicked));

    /// <summary>
    /// Recounts what the filters, the options and the summary boxes display.
    /// </summary>
    /// <remarks>
    /// Runs per batch of arriving rows while a scan is on, so it counts from the
    /// running totals rather than walking the rows — a walk is what made a
    /// 200,000-file scan uninterruptibly slow.
    /// </remarks>
    private void RaiseFigures()
    {
        foreach (OrganizerFilter filter in Filters)
        {
            // Each filter's count is summed from the running totals with the filter's own
            // predicate. "Files Looked For" therefore follows the current options.
            filter.Count = Count(filter.Includes);
        }

        // Each option shows how many files are in its condition.
        foreach (LookForOption option in LookFor)
        {
            option.Count = Count(k => k == option.Kind);
        }

        foreach (string name in new[] { nameof(CheckedText), nameof(HealthyText), nameof(StartDamagedText),
                     nameof(PartlyDamagedText), nameof(EndMissingText), nameof(EmptyText),
                     nameof(UnreadableText), nameof(WrongExtensionText), nameof(UnknownText),
                     nameof(TickedText), nameof(MatchText), nameof(ShowEmptyState), nameof(ShowNoMatches) })
        {
            Raise(name);
        }

        CommandManager.InvalidateRequerySuggested();
    }

    /// <summary>Ticks or unticks every file currently on screen.</summary>
    private void TickShown(bool ticked)
    {
        // The flag is cleared in finally. If a setter threw, it would otherwise stay set and every
        // later tick change would go uncounted.
        _bulkTick = true;
        try
        {
            // Only rows that pass the current filter and search are changed. Hidden rows keep
            // their ticks.
            foreach (OrganizerRow row in Results.Cast<OrganizerRow>())
            {
                row.IsTicked = ticked;
            }
        }
        finally
        {
            _bulkTick = false;
        }
        TickChanged();
    }

    private void TickChanged()
    {
        if (_bulkTick)
        {
            return; // the caller recounts once, at the end
        }

        Raise(nameof(TickedText));
        CommandManager.InvalidateRequerySuggested();
    }
    public string Destination
    {
        get => _destination;
        set
        {
            if (Set(ref _destination, value ?? ""))
            {
                Raise(nameof(HasDestination));
                CommandManager.InvalidateRequerySuggested();
            }
        }
    }

    public bool HasDestination => Destination.Length > 0;
/// <summary>Move the ticked files into the folders.</summary>
    /// <remarks>
    /// True means a move, and is the default: copies need free space equal to
    /// the ticked files.
    /// </remarks>
    public bool Move
    {
        get => _move;
        set
        {
            if (Set(ref _move, value))
            {
                Raise(nameof(Copy));
            }
        }
    }

    public bool Copy
    {
        get => !Move;
        set => Move = !value;
    }

    /// <summary>
    /// How much structure the destination keeps, as an index for binding;
    /// <see cref="Layout"/> reads it as the enum.
    /// </summary>
    public int LayoutIndex
    {
        get => _layoutIndex;
        set
        {
            // Values outside OrganizeLayout are ignored, so the cast in Layout always yields a
            // defined member.
            if (Enum.IsDefined(typeof(OrganizeLayout), value))
            {
                Set(ref _layoutIndex, value);
            }
        }
    }

    private OrganizeLayout Layout => (OrganizeLayout)_layoutIndex;

    /// <summary>
    /// Give a file the extension of its real contents rather than the one it
    /// was written with. A file whose contents say "JPG" but which is named
    /// ".tmp" is otherwise invisible to every program that would open it.
    /// </summary>
    public bool CorrectExtensions
    {
        get => _correctExtensions;
        set => Set(ref _correctExtensions, value);
    }

    public string? LastReport
    {
        get => _lastReport;
        private set
        {
            if (Set(ref _lastReport, value))
            {
                Raise(nameof(HasReport));
                CommandManager.InvalidateRequerySuggested();
            }
        }
    }

    public bool HasReport => LastReport is not null;
    private void ChooseDestination()
    {
        var dialog = new OpenFolderDialog
        {
            Title = Localization.Loc.T("Choose Where To Put The Sorted Files"),
        };

        if (Directory.Exists(Destination))
        {
            dialog.InitialDirectory = Destination;
        }

        if (dialog.ShowDialog() == true)
        {
            Destination = dialog.FolderName;
        }
    }
    private async Task OrganizeAsync()
    {
        // The ticked files are snapshotted once. The count, the size and the work below all use
        // this same list.
        var files = Rows.Where(r => r.IsTicked).Select(r => r.File).ToList();
        if (files.Count == 0 || Destination.Length == 0)
        {
            return;
        }

        string destination = Path.GetFullPath(Destination);
        // Sorting files that are already inside the destination is refused. They could be moved
        // into their own subfolders, or be counted and sorted twice.
        if (InsideDestination(files, destination))
        {
            Report(Localization.Loc.T("Some ticked files are already inside the destination folder. Choose a destination outside the folders being sorted."), "DangerBrush");
            return;
        }

        // Only copying needs the space checked.
        long toCopy = files.Sum(f => f.Size);
        // Moves are not checked for space. If the free space cannot be read, FreeBytes returns
        // null and the copy goes ahead unchecked. Example: 3 GB free against 5 GB of ticked files
        // is refused.
        if (!Move && FreeBytes(destination) is { } free && free < toCopy)
        {
            Report(Localization.Loc.F("The destination has {0} free, and copying the ticked files needs {1}.",
                                      DestinationGuard.FormatBytes(free), DestinationGuard.FormatBytes(toCopy)),
                   "DangerBrush");
            return;
        }

        var layout = Layout;
        bool asTree = layout == OrganizeLayout.SourceTree;
        bool confirmed = await DialogService.ConfirmAsync(new ConfirmRequest
        {
            Title = Move ? "Move Files" : "Copy Files",
            Message = asTree
                ? Localization.Loc.F(Move
                    ? "Move {0:N0} files ({1}) into {2}, keeping their folder tree?"
                    : "Copy {0:N0} files ({1}) into {2}, keeping their folder tree?",
                    files.Count, DestinationGuard.FormatBytes(toCopy), destination)
                : Localization.Loc.F(Move
                    ? "Move {0:N0} files ({1}) into {2}, sorted into a folder for each status?"
                    : "Copy {0:N0} files ({1}) into {2}, sorted into a folder for each status?",
                    files.Count, DestinationGuard.FormatBytes(toCopy), destination),
            Consequence = !Move
                ? "The originals stay where they are. A report of every copy is saved with the copies."
                : asTree
                    ? "The files leave the folders they are in now and keep the same folder tree inside the destination. Files in Windows' own folders are not moved. A report of every move is saved with them."
                    : "The files leave the folders they are in now. Each keeps the folders above it inside its status folder, and a report of every move is saved with them.",
            PrimaryText = Move ? "Move Files" : "Copy Files",
Glyph = PackIconMaterialKind.ContentCopy,
        });

        if (!confirmed)
        {
            return;
        }

        var options = new OrganizeOptions
        {
            Destination = destination,
            Move = Move,
            Layout = Layout,
            CorrectExtensions = CorrectExtensions,
            ConditionFolder = kind => Localization.Loc.T(ConditionName(kind)),
            TypeFolder = category => Localization.Loc.T(FileOrganizer.EnglishTypeFolder(category)),
        };

        IsIndeterminate = false;
        Progress = 0;
        ProgressText = Localization.Loc.F(Move ? "Moving {0:N0} files…" : "Copying {0:N0} files…", files.Count);
        IsOrganizing = true;

        _cancellation = new CancellationTokenSource();
        var token = _cancellation.Token;

        // One report per file rather than per byte.
        var progress = new Progress<int>(done =>
        {
            // done counts finished files, from 0 to files.Count. With 40 files, done = 10 gives 25
            // %. The list is never empty here because of the early return above.
            Progress = 100.0 * done / files.Count;
            ProgressText = Localization.Loc.F(Move ? "Moved {0:N0} of {1:N0} files" : "Copied {0:N0} of {1:N0} files", done, files.Count);
        });

        AuditLog.Info("organizer", $"{(Move ? "Moving" : "Copying")} {files.Count:N0} files into {destination}.");
        try
        {
            var (results, report) = await Task.Run(() => FileOrganizer.Organize(files, options, progress, token), token);
            LastReport = report;

            // Moving takes the moved files out of the list: left there
            // they would still be ticked and so moved a second time on
            // the next press of the button.
            int failed = results.Count(r => !r.Done);
            if (Move)
            {
                // Only files actually moved are removed, matched by their FileInspection. Rows
                // whose move failed stay listed, still ticked, and can be retried.
                var gone = results.Where(r => r.Done).Select(r => r.File).ToHashSet();
                var kept = Rows.Where(r => !gone.Contains(r.File)).ToList();

                // DeferRefresh holds back the view's refiltering until the list has been rebuilt.
                // The counts are rebuilt from the rows kept, so they match the new Rows exactly.
                using (Results.DeferRefresh())
                {
                    Rows.Clear();
                    Array.Clear(_counts);
                    foreach (var row in kept)
                    {
                        Rows.Add(row);
                        _counts[(int)row.File.Damage]++;
                    }
                }

                RaiseFigures();
            }

            // The total is results.Count, not files.Count. The figure reflects what Organize
            // returned.
            string message = Localization.Loc.F(Move ? "{0:N0} files moved into {1}." : "{0:N0} files copied into {1}.",
                                                results.Count - failed, destination);

            if (failed > 0)
            {
                Report(message + " " + Localization.Loc.F("{0:N0} could not be: the report lists each one and why.", failed), "WarningBrush");
                ToastService.Show(message, Controls.Tone.Warning);
            }
            else
            {
                Report(message, "SuccessBrush");
                ToastService.Show(message, Controls.Tone.Success);
            }

            AuditLog.Info("organizer", $"Organized {results.Count - failed:N0} files into {destination}; {failed:N0} failed. Report: {report ?? "not written"}.");
        }
        catch (OperationCanceledException)
        {
            // A stop does not prune moved rows. Files already moved stay in the list until the
            // next scan.
            Report(Localization.Loc.T("Stopped. The files already moved or copied are in the destination; no report was written."), "WarningBrush");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            AuditLog.Warning("organizer", "Organizing failed: " + ex.Message);
            Report(Localization.Loc.F("The files could not be organized: {0}", UiError.Text(ex)), "DangerBrush");
        }
        finally
        {
            // This runs after the awaited work, so the source is disposed only once nothing can
            // still be using its token.
            _cancellation.Dispose();
            _cancellation = null;
            IsOrganizing = false;
            IsIndeterminate = true;
        }
    }

    /// <summary>Whether any ticked file already sits inside the destination.</summary>
    private static bool InsideDestination(IEnumerable<FileInspection> files, string destination)
        => files.Any(f => string.Equals(Path.GetDirectoryName(f.Path), destination, StringComparison.OrdinalIgnoreCase)
                       || f.Path.StartsWith(destination.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar,
                                            StringComparison.OrdinalIgnoreCase));
    private async Task RepairAsync()
    {
        // Only ticked rows FileRepairStage can try are taken. The others are left unchanged.
        var rows = Rows.Where(r => r.IsTicked && FileRepairStage.CanTry(r.File)).ToList();
        if (rows.Count == 0 || Destination.Length == 0)
        {
            return;
        }

        string destination = Path.GetFullPath(Destination);

        // Repairing into the folder being sorted would feed the copies back in for checking.
        if (InsideDestination(rows.Select(r => r.File), destination))
        {
            Report(Localization.Loc.T("Some ticked files are already inside the destination folder. Choose a destination outside the folders being sorted."), "DangerBrush");
            return;
        }

        bool confirmed = await DialogService.ConfirmAsync(new ConfirmRequest
        {
            Title = "Repair Copies",
            Message = Localization.Loc.F("Repair copies of {0:N0} files into {1}?", rows.Count, Path.Combine(destination, "Repaired")),
            Consequence = "The originals are only read, and stay exactly as they are. Each copy is checked again afterwards, and only a copy that checks whole is marked Validated.",
            PrimaryText = "Repair Copies",
            Glyph = PackIconMaterialKind.MagicStaff,
        });

        if (!confirmed)
        {
            return;
        }

        IsIndeterminate = false;
        Progress = 0;
        ProgressText = Localization.Loc.F("Repairing {0:N0} files…", rows.Count);
        IsOrganizing = true;

        _cancellation = new CancellationTokenSource();
        var token = _cancellation.Token;

        // One report per file rather than per byte.
        var progress = new Progress<(OrganizerRow Row, RepairAttempt Attempt, int Done)>(p =>
        {
            // Progress<T> runs this on the UI thread, which is where the row's repair result may
            // be set.
            p.Row.SetRepair(p.Attempt);
            Progress = 100.0 * p.Done / rows.Count;
            ProgressText = Localization.Loc.F("Repaired {0:N0} of {1:N0} files", p.Done, rows.Count);
        });

        AuditLog.Info("organizer", $"Repairing copies of {rows.Count:N0} files into {Path.Combine(destination, "Repaired")}.");

        var attempts = new List<RepairAttempt>();
        try
        {
            await Task.Run(() =>
            {
                IProgress<(OrganizerRow Row, RepairAttempt Attempt, int Done)> report = progress;
                // Files are repaired one at a time in order. The token is checked between files,
                // so a stop takes effect after the current file at the latest.
                for (int i = 0; i < rows.Count; i++)
                {
                    token.ThrowIfCancellationRequested();
                    var attempt = FileRepairStage.Repair(rows[i].File, destination, token);
                    // The list is filled on the worker thread and read after the await. The lock
                    // guards each Add.
                    lock (attempts)
                    {
                        attempts.Add(attempt);
                    }

                    report.Report((rows[i], attempt, i + 1));
                }
            }, token);
        }
        catch (OperationCanceledException)
        {
            // Kept: the rows listed below as repaired still have their copies on disk.
        }
        finally
        {
            _cancellation.Dispose();
            _cancellation = null;
            IsOrganizing = false;
            IsIndeterminate = true;
        }

        // Counted from the attempts made, so a stopped run reports only what was done.
        int validated = attempts.Count(a => a.Stage == OrganizerStage.Validated);
        int saved = attempts.Count(a => a.Stage is OrganizerStage.Repaired);
        int unrepairable = attempts.Count(a => a.Stage == OrganizerStage.NotRepairable);
        string message = Localization.Loc.F("{0:N0} repaired copies check whole; {1:N0} were saved but still need checking; {2:N0} could not be repaired.", validated, saved, unrepairable);
        // Green only when every ticked file was attempted and every attempt validated. Anything
        // else, including a stop, shows amber.
        Report(attempts.Count < rows.Count ? Localization.Loc.T("Stopped.") + " " + message : message,
               validated == attempts.Count && attempts.Count == rows.Count ? "SuccessBrush" : "WarningBrush");
        ToastService.Show(message, validated > 0 ? Controls.Tone.Success : Controls.Tone.Warning);
        AuditLog.Info("organizer", $"Repair finished: {validated:N0} validated, {saved:N0} saved with problems, {unrepairable:N0} not repairable.");
    }
    private async Task SaveReportAsync()
    {
        var dialog = new SaveFileDialog
        {
            Title = Localization.Loc.T("Save Report"),
            Filter = Localization.Loc.T("Web Page") + " (*.html)|*.html|" + Localization.Loc.T("CSV Spreadsheet") + " (*.csv)|*.csv",
            FileName = $"Damage File Report {DateTime.Now:yyyy-MM-dd HHmm}",
            DefaultExt = ".html",
            AddExtension = true,
        };

        if (dialog.ShowDialog() != true)
        {
            return;
        }

        string path = dialog.FileName;

        // Follows the file's extension: anything but .csv is written as a web page.
        bool html = !path.EndsWith(".csv", StringComparison.OrdinalIgnoreCase);
        // The rows are copied to an array on the UI thread first. The worker must not enumerate
        // Rows while the grid may change it.
        var files = Rows.Select(r => r.File).ToArray();
        Func<DamageKind, string> status = kind => Localization.Loc.T(ConditionName(kind));

        using var cancel = new CancellationTokenSource();
        try
        {
            using (BusyService.Begin("Writing the report…", Path.GetFileName(path), cancel))
            {
                var refusal = await Task.Run(() =>
                {
                    if (!html)
                    {
                        // Entries are written with no destination, so the CSV lists where each
                        // file is now.
                        FileOrganizer.WriteReport(path, files.Select(f => new OrganizedFile(f, null, null)), status, true);
                        return null; // CSV: no preview, no destination to police

                    }

                    var tree = FileOrganizerTree.Build(files, status,
                        Localization.Loc.T("Checked Files"), cancel.Token);

                    // The export checks where it writes and reports a refused place.
                    return FileTreeHtmlWriter.Export(tree, path, RecoverySource.None, null, null, null, cancel.Token);
                }, cancel.Token);

                // A null refusal, as from the CSV path, counts as success.
                if (refusal is not null && refusal.IsBlocked)
                {
                    Report(Localization.Loc.T(refusal.Headline), "DangerBrush");
                    return;
                }
            }

        // LastReport is set only after a successful write, so Open Report never points at a
        // blocked or partial file.
        LastReport = path;
        ToastService.Show(Localization.Loc.T("Report saved."), Controls.Tone.Success);
        }
        catch (OperationCanceledException)
        {
            ToastService.Show(Localization.Loc.T("The report was cancelled. Nothing was saved."), Controls.Tone.Info);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or OutOfMemoryException)
        {
            AuditLog.Warning("organizer", $"The report could not be saved to '{path}': {ex}");
            Report(Localization.Loc.F("The report could not be saved: {0}", UiError.Text(ex)), "DangerBrush");
        }
    }
    private static long? FreeBytes(string folder)
    {
        try
        {
            // The free space of the volume the destination folder is on, a volume mounted in a
            // folder included; null when it cannot be read.
            return DestinationGuard.TryGetFreeSpace(folder);
        }
        catch (Exception ex) when (ex is IOException or ArgumentException or UnauthorizedAccessException)
        {
            return null; // an unknown remains unknown, and nothing is assumed about it
        }
    }

    /// <summary>Opens a file or a folder with the shell.</summary>
    private static void Open(string? path)
    {
        try
        {
            // Failures are only logged. A missing or unopenable path does nothing rather than
            // interrupt the user.
            Process.Start(new ProcessStartInfo(path!) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            AuditLog.Debug("organizer", $"Could not open '{path}': " + ex.Message);
        }
    }

    private static void ShowInFolder(OrganizerRow? row)
    {
        // A file that has been moved or deleted since the scan is skipped, so Explorer is not
        // opened on nothing.
        if (row is null || !File.Exists(row.File.Path))
        {
            return;
        }

        try
        {
            // The path is quoted so that names with spaces or commas still select the right file.
            Process.Start("explorer.exe", "/select,\"" + row.File.Path + "\"");
        }
        catch (Exception ex)
        {
            AuditLog.Debug("organizer", $"Could not show '{row.File.Path}': " + ex.Message);
        }
    }
}

#pragma warning restore WPF0041
