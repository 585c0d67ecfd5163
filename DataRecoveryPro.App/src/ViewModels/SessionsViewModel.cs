/*
 * Lists the saved scan files and the recovery history for one page, and carries out actions on
 * each saved scan. RefreshAsync reads the list off the UI thread, fills Scans, reloads History,
 * and then inspects each scan that is not in use, one at a time, to fill in its summary and
 * condition. A newer refresh cancels an older one through the shared _checking source. Each action
 * runs through a RelayCommand whose CanExecute reads IsWorking or RecoverBusy. Rename and both
 * deletes are refused while AppDataWriteHold is held. History reloads whenever RecoverViewModel
 * raises HistoryChanged.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using DataRecoveryPro.App.Controls;
using DataRecoveryPro.App.Localization;
using DataRecoveryPro.App.Services;
using DataRecoveryPro.Core.Diagnostics;
using DataRecoveryPro.Core.Licensing;
using DataRecoveryPro.Core.Recovery;
using DataRecoveryPro.Core.Reporting;
using DataRecoveryPro.Core.Safety;
using DataRecoveryPro.Core.Scanning;
using MahApps.Metro.IconPacks;
using Microsoft.Win32;

namespace DataRecoveryPro.App.ViewModels;

/// <summary>
/// Saved Scans: what the operator has saved, and the recoveries that came out of it.
///
/// This is where a scan is revisited without running any drive again. A scan can be
/// opened, renamed, exported, reported on, or deleted from here; re-inspecting one means
/// reading only its saved information, and never scans the drive it belonged to.
/// </summary>
public sealed class SessionsViewModel : ObservableObject
{
    public ObservableCollection<SavedScanRow> Scans { get; } = [];
    public ObservableCollection<HistoryRow> History { get; } = [];

    public ICommand RefreshCommand { get; }
    public ICommand OpenFileCommand { get; }
    public ICommand OpenFolderCommand { get; }
    public ICommand OpenCommand { get; }
    public ICommand RenameCommand { get; }
    public ICommand SaveRenameCommand { get; }
    public ICommand CancelRenameCommand { get; }
    public ICommand ExportCommand { get; }
    public ICommand ExportReportCommand { get; }
    public ICommand DeleteCommand { get; }
    public ICommand DeleteHistoryCommand { get; }

    /// <summary>The folder the scans live in.</summary>
    public string Folder => _store.Folder;
    public bool HasScans => Scans.Count > 0;
    /// <summary>
    /// Reads IsLoading, so an empty page is not offered while the list is still being read.
    /// </summary>
    public bool HasNoScans => !IsLoading && Scans.Count == 0;
    public bool HasHistory => History.Count > 0;

    /// <summary>
    /// One scan gives the singular text; any other count, zero included, is formatted with N0, so
    /// 1234 becomes "1,234 saved scans" in an English culture.
    /// </summary>
    public string CountText => Scans.Count == 1 ? Loc.T("1 saved scan") : Loc.F("{0:N0} saved scans", Scans.Count);
    bool _isLoading;
    /// <summary>
    /// HasNoScans depends on IsLoading, so it is raised whenever IsLoading actually changes.
    /// </summary>
    public bool IsLoading { get => _isLoading; private set { if (Set(ref _isLoading, value)) Raise(nameof(HasNoScans)); } }

    bool _isWorking;
    /// <summary>
    /// Makes WPF ask every command's CanExecute again, so buttons that read IsWorking are disabled
    /// and enabled as work starts and ends.
    /// </summary>
    public bool IsWorking { get => _isWorking; private set { if (Set(ref _isWorking, value)) CommandManager.InvalidateRequerySuggested(); } }

    readonly MainViewModel _shell;
    readonly ScanCheckpointStore _store = new();
    /// <summary>
    /// Token of the most recent refresh; each refresh cancels it and replaces it.
    /// </summary>
    CancellationTokenSource? _checking;

    public SessionsViewModel(MainViewModel shell)
    {
        _shell = shell;
        RefreshCommand = new RelayCommand(async _ => await RefreshAsync());
        OpenFileCommand = new RelayCommand(_ => _shell.LoadSavedScanCommand.Execute(null));
        OpenFolderCommand = new RelayCommand(_ => _shell.OpenFolderCommand.Execute(_store.Folder));
        // Opening is refused while the Recover page is scanning or recovering; OpenAsync checks
        // this again when it runs.
        OpenCommand = new RelayCommand(async p => await OpenAsync(p as SavedScanRow), p => p is SavedScanRow r && r.CanOpen && !RecoverBusy);
        RenameCommand = new RelayCommand(p => BeginRename(p as SavedScanRow), p => p is SavedScanRow r && r.CanOpen && !r.IsRenaming && !IsWorking);
        SaveRenameCommand = new RelayCommand(async p => await SaveRenameAsync(p as SavedScanRow), _ => !IsWorking);
        // Stops editing and keeps what was saved.
        CancelRenameCommand = new RelayCommand(p => { if (p is SavedScanRow r) r.IsRenaming = false; });
        ExportCommand = new RelayCommand(async p => await ExportAsync(p as SavedScanRow), p => p is SavedScanRow r && r.CanOpen && !IsWorking);
        ExportReportCommand = new RelayCommand(async p => await ExportReportAsync(p as SavedScanRow), p => p is SavedScanRow r && r.CanOpen && !IsWorking);
        // Rows that cannot be opened can still be deleted; only the active scan is protected.
        DeleteCommand = new RelayCommand(async p => await DeleteAsync(p as SavedScanRow), p => p is SavedScanRow r && !r.IsActive && !IsWorking);
        DeleteHistoryCommand = new RelayCommand(async p => await DeleteHistoryAsync(p as HistoryRow), p => p is HistoryRow && !IsWorking);

        // Static event, so a history change made from the Recover side reloads this page's History
        // list.
        RecoverViewModel.HistoryChanged += LoadHistory;
    }

    /// <summary>Whether a scan or recovery is already running, which refuses opening another scan.</summary>
    bool RecoverBusy => _shell.Recover.IsScanning || _shell.Recover.IsRecovering;

    // ---- Loading ----

    public async Task RefreshAsync()
    {
        // Cancelling the old token stops the previous refresh at its next check, and the local
        // copy keeps this refresh's own token after _checking is replaced.
        _checking?.Cancel();
        var checking = _checking = new CancellationTokenSource();

        IsLoading = true;
        // Cleaning up an interrupted save writes into AppData, so it does not run under a hold.
        bool mayWrite = !AppDataWriteHold.IsHeld;
        // The state file Recover is using now; the row matching it is marked active, is skipped by
        // inspection and cannot be deleted.
        string? active = _shell.Recover.ActiveStateFile;

        // The scans are listed first, quickly, and the slower read of each one follows.
        // That way the page is usable at once, and the badges fill in behind it.
        IReadOnlyList<SavedScanEntry> entries;
        try
        {
            entries = await Task.Run(() =>
            {
                if (mayWrite)
                    _store.CleanUpInterruptedSaves(TimeSpan.FromMinutes(10));
                return _store.Entries();
            });
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A listing failure is logged and shown as an empty list instead of propagating.
            AuditLog.Warning("sessions", $"The saved scans could not be listed: {ex.Message}");
            entries = [];
        }
        // A newer refresh has started, so this one leaves the list and IsLoading to it.
        if (checking.IsCancellationRequested)
            return;

        Scans.Clear();
        // Paths are compared case-insensitively, as Windows paths are.
        foreach (var entry in entries)
            Scans.Add(new SavedScanRow(entry, active != null
                && string.Equals(entry.Path, active, StringComparison.OrdinalIgnoreCase)));
        // Cleared before the lists are raised, so HasNoScans can turn true for an empty folder.
        IsLoading = false;
        RaiseLists();

        LoadHistory();

        // One at a time, because each read opens a file; a newer refresh stops this one.
        foreach (var row in Scans.ToList())
        {
            if (checking.IsCancellationRequested)
                return;
            if (row.IsActive)
                continue;
            // mayWrite is passed on, so inspection also avoids writing while the hold is on.
            var (summary, condition) = await Task.Run(() => _store.Inspect(row.Entry, mayWrite));
            if (checking.IsCancellationRequested)
                return;

            // A scan whose state could not be read keeps the summary it was shown with.
            if (summary != null)
                row.Summary = summary;
            // The condition is always updated, even when no summary could be read.
            row.Condition = condition;
        }
    }

    void LoadHistory()
    {
        // Cleared first; if reading fails partway, rows added before the failure stay and the rest
        // are missing.
        History.Clear();
        try
        {
            foreach (var session in RecoverViewModel.History.All())
                History.Add(new HistoryRow(session));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            AuditLog.Warning("sessions", $"The recovery history could not be read: {ex.Message}");
        }
        Raise(nameof(HasHistory));
    }

    void RaiseLists()
    {
        Raise(nameof(HasScans));
        Raise(nameof(HasNoScans));
        Raise(nameof(CountText));
    }

    // ---- Actions ----

    async Task OpenAsync(SavedScanRow? row)
    {
        // Checked again because the state can change between CanExecute and the call.
        if (row == null || !row.CanOpen || RecoverBusy)
            return;
        AuditLog.Info("sessions", $"Saved scan '{Path.GetFileName(row.Path)}' opened from the Saved Scans page.");
        await _shell.Recover.OpenScanStateAsync(row.Path);
    }

    /// <summary>
    /// Turns the row into a small text box, pre-filled with the name it has now.
    ///
    /// Only one row is ever in rename mode at a time.
    /// </summary>
    void BeginRename(SavedScanRow? row)
    {
        if (row == null)
            return;

        // Clearing every row first keeps a single row in edit mode.
        foreach (var other in Scans)
            other.IsRenaming = false;

        row.RenameText = row.Title;
        row.IsRenaming = true;
    }

    /// <summary>
    /// Saves the new name into the scan's state file, tells the Recover page about it,
    /// and shows the new name on the row.
    /// </summary>
    async Task SaveRenameAsync(SavedScanRow? row)
    {
        if (row == null || !row.IsRenaming)
            return;

        // The name is trimmed, and edit mode is left before the comparison, so an unchanged name
        // just closes the box without writing anything.
        string name = row.RenameText.Trim();
        row.IsRenaming = false;
        if (name == row.Title)
            return;

        // Checked after the box has closed, so the typed name is dropped when the hold is on.
        if (AppDataWriteHold.IsHeld)
        {
            ToastService.Show(Loc.T("Saved scans cannot be changed while DRE Pro's own folder is on the drive being recovered."), Tone.Warning);
            return;
        }

        IsWorking = true;
        try
        {
            var condition = await Task.Run(() => _store.Rename(row.Path, name));
            // Only Verified counts as success; any other condition is shown on the row.
            if (condition == SavedScanCondition.Verified)
            {
                // Recover is told first, so its view of the scan shows the same name.
                _shell.Recover.SavedScanRenamed(row.Path, name);
                // A row not yet inspected has no summary, so one is built from an empty checkpoint
                // for the with-expression; a blank name becomes null, e.g. "  " trims to "" and is
                // stored as null.
                row.Summary = (row.Summary ?? ScanSummary.Of(new ScanCheckpoint()))
                    with { Name = name.Length > 0 ? name : null };

                row.Condition = SavedScanCondition.Verified;
                return;
            }

            row.Condition = condition;
            ToastService.Show(Loc.T("The scan could not be renamed: its file is damaged or cannot be read."), Tone.Danger);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            ToastService.Show(Loc.F("The scan could not be renamed: {0}", UiError.Text(ex)), Tone.Danger);
        }
        finally { IsWorking = false; }
    }

    /// <summary>
    /// Writes a copy of the scan and its checksum beside it, for safekeeping on another
    /// disk; the scan itself is left where it was.
    /// </summary>
    async Task ExportAsync(SavedScanRow? row)
    {
        if (row == null || !row.CanOpen)
            return;

        var dialog = new SaveFileDialog
        {
            Title = Loc.T("Export This Scan — On A Different Drive From The One Scanned"),
            Filter = $"{Loc.T("DRE Pro Scan State")} (*{".drpscan"})|*{".drpscan"}",
            FileName = SafeName(row.Title) + ".drpscan",
            OverwritePrompt = true,
        };
        // The drive the scan came from is looked up by its target key and handed to the picker
        // along with the dialog; a null result means no file was chosen.
        string? file = await SafeLocations.PickSaveFileAsync(dialog, _shell.Recover.SourceForSavedScan(row.Summary?.TargetKey));
        if (file == null)
            return;

        IsWorking = true;
        try
        {
            // Export is static and writes only to the chosen file and its checksum, so the AppData
            // hold is not checked here.
            var condition = await Task.Run(() => ScanCheckpointStore.Export(row.Path, file));
            if (condition == SavedScanCondition.Verified)
            {
                ToastService.Show(Loc.F("Scan exported to {0}, with its checksum beside it.", file), Tone.Success);
                return;
            }

            // A failed export marks the row with the condition found, so its badge shows the
            // damage.
            row.Condition = condition;
            ToastService.Show(Loc.T("The scan was not exported: its file is damaged or cannot be read."), Tone.Danger);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            ToastService.Show(Loc.F("The scan could not be exported: {0}", UiError.Text(ex)), Tone.Danger);
        }
        finally { IsWorking = false; }
    }

    /// <summary>
    /// Writes the HTML report for a saved scan, built from its saved state, which is
    /// loaded again inside the task.
    /// </summary>
    async Task ExportReportAsync(SavedScanRow? row)
    {
        if (row == null || !row.CanOpen)
            return;

        // Gated before the dialog, so a refused feature never opens a save prompt.
        if (!await DemoMode.EnsureAsync(ProductFeature.ExportListing))
            return;

        var dialog = new SaveFileDialog
        {
            Title = Loc.T("Export HTML Report — On A Different Drive From The One Scanned"),
            Filter = Loc.T("HTML Report") + " (*.html)|*.html",
            FileName = $"Scan Report {SafeName(row.Title)} {DateTime.Now:yyyy-MM-dd HHmm}.html",
            OverwritePrompt = true,
        };
        var source = _shell.Recover.SourceForSavedScan(row.Summary?.TargetKey);
        string? file = await SafeLocations.PickSaveFileAsync(
            dialog,
            source);
        if (file == null)
            return;

        IsWorking = true;
        // A single token is shared by the busy overlay and the task; both are disposed when the
        // method returns.
        using var cancel = new CancellationTokenSource();
        using var busy = BusyService.Begin("Writing the report…", null, cancel);
        try
        {
            DestinationCheck check = await Task.Run(() =>
            {
                // The state is loaded again here rather than taken from the row; a null load
                // becomes InvalidDataException, which the catch below turns into a message.
                var checkpoint = _store.Load(row.Path)
                    ?? throw new InvalidDataException("The scan's file is damaged or cannot be read.");

                return ScanReport.Export(
                    ScanReport.ResultOf(checkpoint),
                    checkpoint.Mode,
                    ScanReport.TitleOf(checkpoint),
                    file,
                    source,
                    null,
                    null,
                    null,
                    cancel.Token);
            }, cancel.Token);

            // The destination check refused the chosen file; its headline is shown and nothing
            // else is reported.
            if (check.IsBlocked)
            {
                ToastService.Show(Loc.T(check.Headline), Tone.Danger);
                return;
            }

            AuditLog.Info("report", $"Report of saved scan '{row.Path}' written to '{file}'.");
            ToastService.Show(Loc.F("Report saved to {0}", file), Tone.Success);
            try
            {
                // Opens the report in the default program; a failure is only logged, because the
                // file is already saved.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(file) { UseShellExecute = true });
            }
            catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
            {
                AuditLog.Warning("report", $"The report was saved but could not be opened: {ex.Message}");
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation from the busy overlay ends up here.
            ToastService.Show(Loc.T("The report was cancelled. Nothing was saved."), Tone.Info);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                                   or OutOfMemoryException or ArgumentException or InvalidDataException)
        {
            ToastService.Show(Loc.F("The report could not be saved: {0}", UiError.Text(ex, "report")), Tone.Danger);
        }
        finally { IsWorking = false; }
    }

    async Task DeleteAsync(SavedScanRow? row)
    {
        // The scan Recover is using is never deleted.
        if (row == null || row.IsActive)
            return;

        bool yes = await DialogService.ConfirmAsync(new ConfirmRequest
        {
            Title = "Delete This Saved Scan?",
            Message = Loc.F("\"{0}\" will be deleted from this computer.", row.Title),
            Consequence = "The drive is not touched, and neither are the files you recovered "
                        + "from it. The scan can no longer be opened or resumed.",
            PrimaryText = "Delete",
            IsDanger = true,
            Glyph = PackIconMaterialKind.DeleteOutline,
        });
        if (!yes)
            return;

        // The hold is checked after the confirmation, so the dialog is still shown first.
        if (AppDataWriteHold.IsHeld)
        {
            ToastService.Show(Loc.T("Saved scans cannot be changed while DRE Pro's own folder is on the drive being recovered."), Tone.Warning);
            return;
        }

        IsWorking = true;
        try
        {
            // False means the files could not be removed; the row then stays in the list.
            bool ok = await Task.Run(() => _store.DeleteFiles(row.Path));
            if (ok)
            {
                AuditLog.Info("sessions", $"Saved scan '{Path.GetFileName(row.Path)}' deleted by the operator.");
                // The refresh loop works from a snapshot, so removing the row here does not
                // disturb it.
                Scans.Remove(row);
                RaiseLists();
            }
            else
            {
                ToastService.Show(Loc.T("The saved scan could not be deleted. It may be open in another program."), Tone.Warning);
            }
        }
        finally { IsWorking = false; }
    }

    async Task DeleteHistoryAsync(HistoryRow? row)
    {
        if (row == null)
            return;

        bool yes = await DialogService.ConfirmAsync(new ConfirmRequest
        {
            Title = "Remove From The History?",
            Message = "This entry will be removed from the recovery history.",
            Consequence = "Only the entry goes. The files you recovered, the reports and "
                        + "any saved scan are not touched.",
            PrimaryText = "Remove",
            Glyph = PackIconMaterialKind.TrashCanOutline,
        });
        if (!yes)
            return;

        if (AppDataWriteHold.IsHeld)
        {
            ToastService.Show(Loc.T("Saved scans cannot be changed while DRE Pro's own folder is on the drive being recovered."), Tone.Warning);
            return;
        }

        // The entry is removed from storage first, then from the visible list.
        await Task.Run(() => RecoverViewModel.History.Delete(row.Session.Id));
        History.Remove(row);
        Raise(nameof(HasHistory));
    }

    static string SafeName(string name)
    {
        char[] invalid = Path.GetInvalidFileNameChars();
        // Each character that is invalid in a file name becomes '_', e.g. "a:b " becomes "a_b "
        // and then "a_b" after trimming.
        string safe = new(name.Select(c => invalid.Contains(c) ? '_' : c).ToArray());
        // A name that is empty or only whitespace falls back to "Scan".
        return safe.Trim().Length > 0 ? safe.Trim() : "Scan";
    }
}
