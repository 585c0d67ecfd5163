using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Windows.Input;
using DataRecoveryPro.App.Controls;
using DataRecoveryPro.App.Localization;
using DataRecoveryPro.App.Services;
using DataRecoveryPro.Core.Devices;
using DataRecoveryPro.Core.Diagnosis;
using DataRecoveryPro.Core.Diagnostics;
using DataRecoveryPro.Core.Reporting;
using DataRecoveryPro.Core.Safety;
using Microsoft.Win32;

namespace DataRecoveryPro.App.ViewModels;

/// <summary>
/// One partition that a <see cref="LostPartitionFinder"/> found. It owns its text so XAML can bind
/// to plain strings.
/// </summary>
public sealed class FoundPartitionRow(FoundPartition found, int index)
{
    public FoundPartition Model { get; } = found;
    public int Index { get; } = index;

    /// <summary>
    /// The label is appended only when it has at least one character, so an unlabelled partition
    /// reads "Partition 3" with no trailing separator.
    /// </summary>
    public string Name => Loc.F("Partition {0}", Index) + (Model.Label is { Length: > 0 } label ? " · " + label : "");
    public string FileSystem => Model.FileSystem;
    public string SizeText => DestinationGuard.FormatBytes(Model.LengthBytes);
    public string StartText => Model.StartSector.ToString("N0");
    public string EndText => Model.EndSector.ToString("N0");

    public string StatusText => Loc.T(Model.InPartitionTable ? "In Partition Table" : "Lost");
    /// <summary>
    /// Only a partition missing from the table is shown as a warning; one the table still lists is
    /// neutral.
    /// </summary>
    public Tone StatusTone => Model.InPartitionTable ? Tone.Neutral : Tone.Warning;

    public string Evidence => Loc.T(Model.BackupConfirmed
        ? "Boot Sector And Its Backup Agree" : "Boot Sector Found");
}

/// <summary>
/// Finds partitions that the partition table no longer remembers. Nothing is written and no volume
/// is mounted — this page only describes what is there.
/// </summary>
public sealed class LostPartitionsViewModel : ObservableObject
{
    public ObservableCollection<FoundPartitionRow> Results { get; } = [];

    private readonly MainViewModel _shell;
    private CancellationTokenSource? _cancellation;
    /// <summary>
    /// The disk and depth of the last search that started, kept so the report describes that search
    /// even if the selection or toggle has changed since.
    /// </summary>
    private (DiskViewModel Disk, bool Thorough)? _searched;
    private DiskViewModel? _selectedDisk;
    private bool _thorough;
    private bool _isSearching;
    private bool _hasSearched;
    private double _progress;

    /// <summary>
    /// Text is held as a function, not a string, so a language change can produce it again in the
    /// new language.
    /// </summary>
    private Func<string> _status = () => "";
    private Func<string>? _error;

    public LostPartitionsViewModel(MainViewModel shell)
    {
        _shell = shell;

        // The plain search uses whatever depth the Thorough toggle already holds.
        SearchCommand = new RelayCommand(async _ => await SearchAsync(), _ => SelectedDisk is not null && !IsSearching);

        // Two commands for two depths. They share one implementation — the toggle just seeds it —
        // so there is exactly one place the searching happens.
        QuickSearchCommand = new RelayCommand(async _ => { Thorough = false; await SearchAsync(); },
            _ => SelectedDisk is not null && !IsSearching);
        DeepSearchCommand = new RelayCommand(async _ => { Thorough = true; await SearchAsync(); },
            _ => SelectedDisk is not null && !IsSearching);

        // Stop only signals the token; the search itself clears the source and the searching state
        // in its finally.
        StopCommand = new RelayCommand(_ => _cancellation?.Cancel(), _ => IsSearching);

        // The honest reason a partition cannot be recovered is that the scanners cannot see it, and
        // a page called "Lost Partitions" must be able to say: scan it.
        PreviewCommand = new RelayCommand(p => Open(p as FoundPartitionRow, PartitionAction.Browse),
            p => p is FoundPartitionRow && !_shell.Recover.IsScanning);
        RecoverCommand = new RelayCommand(p => Open(p as FoundPartitionRow, PartitionAction.ChooseScan),
            p => p is FoundPartitionRow && !_shell.Recover.IsScanning);
        QuickScanCommand = new RelayCommand(p => Open(p as FoundPartitionRow, PartitionAction.QuickScan),
            p => p is FoundPartitionRow && !_shell.Recover.IsScanning);
        DeepScanCommand = new RelayCommand(p => Open(p as FoundPartitionRow, PartitionAction.DeepScan),
            p => p is FoundPartitionRow && !_shell.Recover.IsScanning);
        // Imaging has no such condition; it is allowed even while Recover is scanning.
        ImageCommand = new RelayCommand(p => Open(p as FoundPartitionRow, PartitionAction.Image),
            p => p is FoundPartitionRow);

        // Export needs a finished search with at least one row, so a report never describes a
        // search still in progress.
        ExportReportCommand = new RelayCommand(async _ => await ExportReportAsync(),
            _ => _searched is not null && Results.Count > 0 && !IsSearching);

        Loc.LanguageChanged += OnLanguageChanged;
    }

    /// <summary>
    /// Refreshes the page text in the new language. The rows are rebuilt from the same findings so
    /// their text is read again.
    /// </summary>
    private void OnLanguageChanged()
    {
        Raise(nameof(StatusText));
        Raise(nameof(ErrorText));
        // Rows are copied out first because the collection is cleared before the new rows are
        // added.
        var list = Results.ToList();
        Results.Clear();
        foreach (var row in list)
        {
            // New row objects are made so bindings read the translated text again; the finding and
            // its number stay the same.
            Results.Add(new FoundPartitionRow(row.Model, row.Index));
        }
    }

    public ICommand SearchCommand { get; }
    public ICommand QuickSearchCommand { get; }
    public ICommand DeepSearchCommand { get; }
    public ICommand StopCommand { get; }
    public ICommand PreviewCommand { get; }
    public ICommand RecoverCommand { get; }
    public ICommand QuickScanCommand { get; }
    public ICommand DeepScanCommand { get; }
    public ICommand ImageCommand { get; }
    public ICommand ExportReportCommand { get; }

    /// <summary>The one disk list in the app, shared with Recover and Storage.</summary>
    public ObservableCollection<DiskViewModel> Disks => _shell.Disks;

    public DiskViewModel? SelectedDisk
    {
        get => _selectedDisk;
        set
        {
            if (!Set(ref _selectedDisk, value, nameof(SelectedDisk)))
            {
                return;
            }
            // A different disk makes the old results meaningless, so they and the searched flag
            // are cleared; setting the same disk again returns early and keeps them.
            Results.Clear();
            HasSearched = false;
            // The search commands depend on the selected disk, so WPF is asked to query their
            // CanExecute again.
            CommandManager.InvalidateRequerySuggested();
        }
    }

    public bool Thorough
    {
        get => _thorough;
        set => Set(ref _thorough, value, nameof(Thorough));
    }

    public bool IsSearching
    {
        get => _isSearching;
        private set
        {
            if (!Set(ref _isSearching, value))
            {
                return;
            }
            // Both derived flags read IsSearching, so they must be raised with it.
            Raise(nameof(ShowEmpty));
            Raise(nameof(ShowIntro));
            // Search, stop and export all depend on IsSearching, so their enabled state is
            // refreshed.
            CommandManager.InvalidateRequerySuggested();
        }
    }

    public bool HasSearched
    {
        get => _hasSearched;
        private set
        {
            if (!Set(ref _hasSearched, value))
            {
                return;
            }
            Raise(nameof(ShowEmpty));
            Raise(nameof(ShowIntro));
        }
    }

    /// <summary>The intro text and cards show until a search is attempted.</summary>
    public bool ShowIntro => !HasSearched && !IsSearching;

    /// <summary>"Nothing was found", only once a search has finished with nothing to show.</summary>
    public bool ShowEmpty => HasSearched && !IsSearching && Results.Count == 0;

    /// <summary>Results can exist while a search is still running, so this is not the inverse of ShowEmpty.</summary>
    public bool HasResults => Results.Count > 0;

    public double Progress
    {
        get => _progress;
        private set => Set(ref _progress, value);
    }

    public string StatusText => _status();

    private void SetStatus(Func<string> status)
    {
        _status = status;
        Raise(nameof(StatusText));
    }

    public string ErrorText => _error?.Invoke() ?? "";
    public bool HasError => _error is not null;

    private void SetError(Func<string>? error)
    {
        _error = error;
        Raise(nameof(ErrorText));
        Raise(nameof(HasError));
    }

    /// <summary>Called by the shell when the user opens this page, so it always has a disk to search.</summary>
    public void EnsureSelection()
    {
        // A disk that was removed from the shared list is replaced too, not only an empty
        // selection.
        if (SelectedDisk is null || !Disks.Contains(SelectedDisk))
        {
            // With no disks this leaves the selection null, and the search commands stay disabled.
            SelectedDisk = Disks.FirstOrDefault();
        }
    }

    /// <summary>
    /// Reads the chosen disk's partition table, then searches the disk for file systems the
    /// table no longer names. The disk is opened for reading only.
    /// </summary>
    private async Task SearchAsync()
    {
        if (SelectedDisk is not { } disk)
        {
            return;
        }

        Results.Clear();
        // Recorded before the search runs, so a cancelled or failed search still counts as the
        // last one searched.
        _searched = (disk, Thorough);
        SetError(null);
        IsSearching = true;
        Progress = 0;
        SetStatus(() => Loc.T("Opening the disk read-only…"));

        var cts = _cancellation = new CancellationTokenSource();
        var token = cts.Token;
        var depth = Thorough ? PartitionSearchDepth.Thorough : PartitionSearchDepth.Fast;

        var progress = new Progress<PartitionSearchProgress>(p =>
        {
            Progress = p.Fraction;
            // The fraction runs 0 to 1, so 0.25 is shown as "25%".
            var percent = p.Fraction * 100;
            var read = DestinationGuard.FormatBytes(p.Offset);
            var count = p.Found;
            // The values are copied into locals so the status function repeats this report's
            // numbers after a language change.
            SetStatus(() => Loc.F("Searching… {0:0}% · {1} Read · {2} Found", percent, read, count));
        });

        // The search reports each partition as it finds one, so the table is not empty until it
        // finishes. Each row is added the moment it is reported, across the UI-thread boundary
        // like every other progress report here, until the final list replaces them.
        var listed = false;
        var live = new Progress<FoundPartition>(f =>
        {
            // After the final list arrives, a live report that lands late across the thread
            // boundary must not add a duplicate row.
            if (!listed)
            {
                // Live rows are numbered in arrival order; the final list renumbers from 1 in its
                // own order.
                Results.Add(new FoundPartitionRow(f, Results.Count + 1));
            }
            Raise(nameof(HasResults));
            Raise(nameof(ShowEmpty));
        });

        // A search can run long, so it cannot leave the machine asleep underneath it.
        // Released in the finally below, whatever the search ended as.
        PowerManagement.Acquire();
        try
        {
            IReadOnlyList<FoundPartition> found;
            try
            {
                found = await Task.Run(() =>
                {
                    // A null reader is turned into an access error so it is handled together with
                    // a denied open.
                    using var reader = RawVolumeReader.OpenPhysicalDisk(disk.Number)
                        ?? throw new UnauthorizedAccessException("The disk could not be opened for reading.");
                    var table = PartitionTable.Read(reader);
                    // The size the disk reports is preferred; the reader's length is used only
                    // when it has none.
                    var diskBytes = disk.Model.SizeInBytes ?? reader.Length;
                    return new LostPartitionFinder().Search(reader, diskBytes, depth, table.Partitions,
                        progress, token, partition => ((IProgress<FoundPartition>)live).Report(partition));
                }, token);
                // Set before the final rows are added so any late live report is ignored from here
                // on.
                listed = true;

                // The live rows are replaced wholesale, so the final list decides both the order
                // and the numbers.
                Results.Clear();
                var index = 1;
                foreach (var partition in found)
                {
                    Results.Add(new FoundPartitionRow(partition, index++));
                }

                var lost = found.Count(f => !f.InPartitionTable);
                var total = found.Count;
                SetStatus(total == 0
                    ? () => Loc.T("No file systems were found on this disk.")
                    : () => Loc.F("{0} file system(s) found — {1} not in the partition table.", total, lost));
                if (found.Count > 0)
                {
                    // A search that found nothing shows only the status, not a success toast.
                    ToastService.Show(StatusText, Tone.Success);
                }
            }
            catch (OperationCanceledException)
            {
                SetStatus(() => Loc.T("Search stopped. Partitions found before it stopped are listed."));
                // Rows added live before cancelling are kept, as the status says.
                return;
            }
            catch (UnauthorizedAccessException)
            {
                // The same exception means different things: without elevation the cause is
                // rights, with it the disk itself.
                SetError(_shell.IsElevated
                    ? () => Loc.T("The disk could not be opened. It may have been disconnected, or it is not responding.")
                    : () => Loc.T("Searching a disk needs administrator rights. Restart DRE Pro as administrator."));
                return;
            }
            catch (Exception ex)
            {
                AuditLog.Warning("partitions", "Lost-partition search failed: " + ex.Message);
                SetError(() => Loc.F("The Search Could Not Finish: {0}", UiError.Text(ex, "app")));
                return;
            }
        }
        finally
        {
            // Runs for every outcome, including the early returns in the catches, so the power
            // request and token source are always released.
            PowerManagement.Release();
            cts.Dispose();
            _cancellation = null;
            // Set even after a failure or cancel, so the intro gives way to the results or empty
            // state.
            HasSearched = true;
            IsSearching = false;
            Raise(nameof(HasResults));
            Raise(nameof(ShowEmpty));
        }
    }

    /// <summary>Writes what this disk search found as an HTML report, saved on another drive.</summary>
    private async Task ExportReportAsync()
    {
        // Both a completed search and at least one row are needed; otherwise there is nothing to
        // report.
        if (_searched is not var (disk, thorough) || Results.Count == 0)
        {
            return;
        }
        // A disk with no model name is titled by its type instead.
        var title = !string.IsNullOrWhiteSpace(disk.Model.Model) ? disk.Model.Model! : DriveDescription.TypeText(disk.Model);

        var dialog = new SaveFileDialog
        {
            Title = Loc.T("Export HTML Report — On A Different Drive From The One Scanned"),
            Filter = Loc.T("HTML Report") + " (*.html)|*.html",
            FileName = $"Lost Partitions {DateTime.Now:yyyy-MM-dd HHmm}.html",
            OverwritePrompt = true,
        };
        var source = RecoverySource.Disk(disk.Model.Number);
        // The scanned disk is passed as the source so the save location can be checked against it;
        // a null result means nothing is saved.
        var saveTo = await SafeLocations.PickSaveFileAsync(dialog, source);
        if (saveTo is not { } file)
        {
            return;
        }
        // The rows' findings are taken on the UI thread, before the background export, because the
        // collection belongs to that thread.
        var found = Results.Select(r => r.Model).ToList();

        try
        {
            var verdict = await Task.Run(() => PartitionReport.Export(
                file, source, title, disk.Model.SizeInBytes ?? 0, found, thorough));
            // A blocked verdict means the report was not written, so no success is shown and the
            // file is not opened.
            if (verdict.IsBlocked)
            {
                ToastService.Show(Loc.T(verdict.Headline), Tone.Danger);
                return;
            }
            ToastService.Show(Loc.F("Report saved to {0}", file), Tone.Success);

            // The report is for someone to hand on, so show it. A failure to open it is not a
            // failure to save it.
            try
            {
                // Shell execution opens the file in whatever program handles .html.
                Process.Start(new ProcessStartInfo(file) { UseShellExecute = true });
            }
            catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
            {
                AuditLog.Warning("report", "The report was saved but could not be opened: " + ex.Message);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            ToastService.Show(Loc.F("The report could not be saved: {0}", UiError.Text(ex, "report")), Tone.Danger);
        }
    }

    private enum PartitionAction { Browse, ChooseScan, QuickScan, DeepScan, Image }

    /// <summary>
    /// Hands one found partition to Recover so the user can browse it, scan it or image it there.
    /// The partition is read where it lies, so nothing is written.
    /// </summary>
    private void Open(FoundPartitionRow? row, PartitionAction action)
    {
        // A command parameter that is not a row, or no searched disk, does nothing. The rows
        // belong to the disk that was searched, which may differ from the current selection.
        if (row is null || _searched is not var (disk, _))
        {
            return;
        }

        var recover = _shell.Recover;
        var target = new ScanTarget
        {
            Kind = ScanTargetKind.DiskPartition,
            Title = Loc.F("{0} ({1}, {2}) — On Disk {3}", row.Name, row.FileSystem, row.SizeText, disk.Number),
            Detail = row.FileSystem,
            SizeInBytes = row.Model.LengthBytes,
            Group = "Internal Drives",
            DiskNumber = disk.Number,
            StartOffset = row.Model.StartOffset,
            LengthBytes = row.Model.LengthBytes,
            Note = row.Model.InPartitionTable
                ? ""
                : Loc.T("Found by the lost-partition search. It is scanned in place; nothing is written to the disk."),
        };

        // One shared list in Recover holds every source by its key, so re-opening the same
        // partition selects the one already there instead of adding a duplicate.
        var volume = recover.Volumes.FirstOrDefault(v => v.Key == ScanTargets.KeyFor(target))
                  ?? new VolumeChoice(target);
        if (!recover.Volumes.Contains(volume))
        {
            recover.Volumes.Add(volume);
        }
        // Selected before the action runs, so Recover acts on this partition.
        recover.SelectedVolume = volume;

        switch (action)
        {
            case PartitionAction.Browse:
                _shell.CurrentPage = "Recover";
                _ = recover.BrowseAsync(volume);
                break;
            case PartitionAction.QuickScan:
                _shell.CurrentPage = "Recover";
                recover.QuickScanCommand.Execute(volume);
                break;
            case PartitionAction.DeepScan:
                _shell.CurrentPage = "Recover";
                recover.DeepScanCommand.Execute(volume);
                break;
            case PartitionAction.Image:
                // Imaging does not switch pages; the user stays on this page.
                recover.CreateImageCommand.Execute(volume);
                break;
            default:
                // Choose-scan only opens Recover at the scan-type step and starts nothing.
                recover.Flow = RecoverFlow.ScanType;
                _shell.CurrentPage = "Recover";
                break;
        }
    }
}
