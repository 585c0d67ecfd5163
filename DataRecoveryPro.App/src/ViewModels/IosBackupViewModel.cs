/*
 * Lists iPhone and iPad backups found on this PC or in a chosen folder. It opens one, using its
 * password when it is encrypted, and groups the backup's files into categories with counts and
 * sizes. It then copies the ticked categories out to a folder the user picks. Opening and copying
 * run on Task.Run. Refresh, Browse, Open and Extract are disabled while busy, and Stop works only
 * while busy. Choosing a different backup drops the opened backup, its categories and the typed
 * password, so Open must run again before Extract can be used.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using System.Windows.Input;
using DataRecoveryPro.App.Localization;
using DataRecoveryPro.App.Services;
using DataRecoveryPro.Core.Licensing;
using DataRecoveryPro.Core.Mobile;
using DataRecoveryPro.Core.Safety;

namespace DataRecoveryPro.App.ViewModels;

/// <summary>One iPhone/iPad backup on this PC.</summary>
public sealed record IosBackupRow(IosBackupSummary Summary)
{
    public string Title => Summary.Title;
    public string Detail => Summary.Detail;
    public string SizeText => DestinationGuard.FormatBytes(Summary.SizeOnDisk);
    public bool Encrypted => Summary.Encrypted;
}

/// <summary>One type of personal content, with how many files are behind it and a tick to include it.</summary>
public sealed class IosCategoryRow : ObservableObject
{
    private long _bytes;

    public IosCategoryRow(string name, int files, long bytes)
    {
        _bytes = bytes;
        Name = name;
        Files = files;
        // Categories that have files start ticked, and empty ones start unticked.
        _include = files > 0;
    }

    /// <summary>The plain name of the category.</summary>
    public string Name { get; }

    /// <summary>What the screen shows (translated).</summary>
    public string Title => Loc.T(Name);
    public int Files { get; }

    /// <summary>
    /// The count is grouped for the current culture, so 1234 files shows as "1,234 files · "
    /// followed by the formatted size.
    /// </summary>
    public string Detail => Loc.F("{0} files · {1}", Files.ToString("N0", System.Globalization.CultureInfo.CurrentCulture),
                                  DestinationGuard.FormatBytes(_bytes));

    private bool _include;
    public bool Include { get => _include; set => Set(ref _include, value); }
}

/// <summary>
/// Reads an iPhone or iPad backup on this PC and pulls the personal content out of it, by category.
/// An encrypted backup needs the password it was made with.
///
/// The I/O runs off the UI thread; the screen shows how many files have been copied out of how
/// many, and can be stopped at any time.
/// </summary>
public sealed class IosBackupViewModel : ObservableObject
{
    /// <summary>
    /// This exists only while an extraction runs. StopCommand cancels it, and ExtractAsync disposes
    /// and clears it in its finally block.
    /// </summary>
    private CancellationTokenSource? _stop;
    /// <summary>
    /// The backup read by OpenAsync. It is null until Open succeeds and is reset whenever the
    /// selection changes, and Extract needs it.
    /// </summary>
    private IosBackup? _open;
    /// <summary>
    /// The folder the last extraction wrote to, set even when the copy was stopped part-way. Show
    /// Files uses it only while that folder still exists.
    /// </summary>
    private string? _lastDestination;

    public ObservableCollection<IosBackupRow> Backups { get; } = new();
    public ObservableCollection<IosCategoryRow> Categories { get; } = new();

    /// <summary>The backup's password, if it has one. It is never written anywhere.</summary>
    public string Password { get; set; } = "";

    public IosBackupViewModel()
    {
        RefreshCommand = new RelayCommand(_ => Refresh(), _ => !IsBusy);
        BrowseCommand = new RelayCommand(_ => Browse(), _ => !IsBusy);
        // Open needs a selected backup and, if that backup is encrypted, a non-empty password.
        OpenCommand = new RelayCommand(async _ => await OpenAsync(), _ => !IsBusy && Selected is not null && (!Selected.Encrypted || Password.Length > 0));
        // Extract needs an opened backup and at least one ticked category that has files.
        ExtractCommand = new RelayCommand(async _ => await ExtractAsync(), _ => !IsBusy && _open is not null && Categories.Any(c => c.Include && c.Files > 0));
        StopCommand = new RelayCommand(_ => _stop?.Cancel(), _ => IsBusy && _stop is not null);
        ShowFilesCommand = new RelayCommand(_ => ShowFolder(), _ => _lastDestination is not null && Directory.Exists(_lastDestination));
    }

    public ICommand RefreshCommand { get; }
    public ICommand BrowseCommand { get; }
    public ICommand OpenCommand { get; }
    public ICommand ExtractCommand { get; }
    public ICommand StopCommand { get; }
    public ICommand ShowFilesCommand { get; }

    private IosBackupRow? _selected;
    public IosBackupRow? Selected
    {
        get => _selected;
        set
        {
            // Set returns false when the value is unchanged, and then the opened backup and
            // password are kept.
            if (!Set(ref _selected, value)) return;
            _open = null;
            Categories.Clear();
            // The password is cleared so one typed for one backup is not carried over to the next.
            Password = "";
            Error = null;
            Status = value is null ? "" : value.Encrypted
                ? Loc.T("This backup is encrypted. Enter the password it was made with, then select Open Backup.")
                : Loc.T("Select Open Backup to read its list of files.");
            Raise(nameof(HasOpenBackup));
            Raise(nameof(NeedsPassword));
            // The Open and Extract conditions read state that bindings do not report, so the
            // command buttons are told to check their conditions again.
            CommandManager.InvalidateRequerySuggested();
        }
    }

    /// <summary>The password box is only for an encrypted backup that is not open yet.</summary>
    public bool NeedsPassword => Selected?.Encrypted == true && _open is null;
    public bool HasOpenBackup => _open is not null;
    public bool HasBackups => Backups.Count > 0;

    public void PasswordChanged(string value)
    {
        // Password raises no change notification of its own, so a requery is forced for Open's
        // password condition.
        Password = value;
        CommandManager.InvalidateRequerySuggested();
    }

    private bool _isBusy;
    public bool IsBusy { get => _isBusy; private set { if (Set(ref _isBusy, value)) CommandManager.InvalidateRequerySuggested(); } }

    private double _progress;
    public double Progress { get => _progress; private set => Set(ref _progress, value); }

    private string _status = "";
    public string Status { get => _status; private set => Set(ref _status, value); }

    private string? _error;
    public string? Error { get => _error; private set { if (Set(ref _error, value)) Raise(nameof(HasError)); } }
    public bool HasError => !string.IsNullOrEmpty(Error);

    /// <summary>Asks this PC where its iPhone and iPad backups are, if asking has not happened yet.</summary>
    public void EnsureLoaded()
    {
        // Backups are listed only when none are shown and nothing is running, so coming back to
        // the screen keeps the current list.
        if (Backups.Count == 0 && !IsBusy) Refresh();
    }

    private void Refresh() => Show(IosBackup.Find(IosBackup.DefaultRoots()), keepSelection: true);

    private void Show(IReadOnlyList<IosBackupSummary> found, bool keepSelection)
    {
        var before = Selected?.Summary.Folder;
        Backups.Clear();
        foreach (var b in found) Backups.Add(new IosBackupRow(b));
        Raise(nameof(HasBackups));
        // With keepSelection, the row for the previously selected folder is chosen again if it is
        // still listed. Otherwise the first backup is chosen, or null when the list is empty.
        Selected = Backups.FirstOrDefault(b => keepSelection && b.Summary.Folder == before) ?? Backups.FirstOrDefault();
        // This is written after Selected is set, because setting Selected to null clears Status.
        if (Backups.Count == 0)
            Status = Loc.T("No iPhone or iPad backups were found in the usual places on this PC. Select Choose Folder to open one from another folder or a recovered drive.");
    }

    private void Browse()
    {
        var dialog = new Microsoft.Win32.OpenFolderDialog
        {
            Title = Loc.T("Choose a backup folder, or a folder that holds backups")
        };
        if (dialog.ShowDialog(Application.Current?.MainWindow) != true) return;
        var found = IosBackup.Find([dialog.FolderName]);
        if (found.Count == 0)
        {
            Error = Loc.T("No iPhone or iPad backup is in that folder. A backup folder holds Manifest.plist and Manifest.db (or Manifest.mbdb).");
            return;
        }
        Error = null;
        // Merges what was found into the list: rows for other folders stay, while rows for the
        // same folders are replaced by the fresh entries, which go at the end.
        Show(Backups.Select(b => b.Summary).Where(b => found.All(f => f.Folder != b.Folder)).Concat(found).ToList(), keepSelection: false);
        // Selects the first backup found in the chosen folder rather than the first row in the
        // list.
        Selected = Backups.FirstOrDefault(b => b.Summary.Folder == found[0].Folder);
    }

    private async Task OpenAsync()
    {
        // The row and password are captured before the await, so later changes do not affect what
        // is being opened.
        var row = Selected;
        if (row is null) return;
        IsBusy = true; Error = null;
        Status = Loc.T("Reading the backup's list of files…");
        var password = Password;
        try
        {
            // Reading runs off the UI thread, and the results are applied after the await returns
            // to the calling context.
            var backup = await Task.Run(() => IosBackup.Open(row.Summary.Folder, password));
            _open = backup;
            Categories.Clear();
            foreach (var name in IosBackup.Categories)
            {
                // Each row counts the files that IosBackup.Category maps to its name. A file whose
                // category is not in IosBackup.Categories appears in no row.
                var files = backup.Files.Where(f => IosBackup.Category(f) == name).ToList();
                Categories.Add(new IosCategoryRow(name, files.Count, files.Sum(f => f.Size)));
            }
            Status = Loc.F("{0} files in this backup. Tick what to copy out, then select Copy Files Out.",
                           backup.Files.Count.ToString("N0", System.Globalization.CultureInfo.CurrentCulture));
        }
        catch (IosBackupException e)
        {
            // Messages from IosBackupException are translated as they are, while I/O and
            // permission errors are worded by UiError. Any other exception is not caught.
            Error = Loc.T(e.Message);
            Status = "";
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Error = UiError.Text(e, "ios-backup");
            Status = "";
        }
        finally
        {
            IsBusy = false;
            // These depend on _open, so they are raised whether or not the open succeeded.
            Raise(nameof(HasOpenBackup));
            Raise(nameof(NeedsPassword));
        }
    }

    private async Task ExtractAsync()
    {
        var backup = _open;
        if (backup is null) return;
        // Returns without copying when DemoMode.EnsureAsync reports false.
        if (!await DemoMode.EnsureAsync(ProductFeature.RecoverFiles)) return;

        var parent = await SafeLocations.PickFolderAsync(Loc.T("Choose where to copy the files out to"), RecoverySource.None);
        if (parent is null) return;
        // The files go into a subfolder named from the backup's title through SafeName, under the
        // chosen folder.
        var destination = Path.Combine(parent, IosBackup.SafeName(backup.Summary.Title));
        // The ticked names are copied into a set now, so changing ticks during the copy does not
        // change what is copied.
        var chosen = Categories.Where(c => c.Include).Select(c => c.Name).ToHashSet();

        _stop = new CancellationTokenSource();
        IsBusy = true; Error = null; Progress = 0;
        var progress = new Progress<(int done, int total, long bytes)>(p =>
        {
            // Progress is a fraction from 0 to 1, so 30 of 120 files gives 0.25. With a total of 0
            // it stays at 0 instead of dividing by zero.
            Progress = p.total == 0 ? 0 : (double)p.done / p.total;
            Status = Loc.F("Copying {0} of {1} files ({2})…", p.done.ToString("N0", System.Globalization.CultureInfo.CurrentCulture), p.total.ToString("N0", System.Globalization.CultureInfo.CurrentCulture),
                           DestinationGuard.FormatBytes(p.bytes));
        });
        try
        {
            var token = _stop.Token;
            var result = await Task.Run(() => backup.Extract(destination,
                f => chosen.Contains(IosBackup.Category(f)), progress, token));
            _lastDestination = destination;
            // The message is prefixed with "Stopped." when the copy was cancelled, and it adds the
            // missing and failed sentences only when those counts are above zero.
            Status = (result.Cancelled ? Loc.T("Stopped.") + " " : "") + Loc.F("{0} files copied out ({1}) to {2}.", result.Written.ToString("N0", System.Globalization.CultureInfo.CurrentCulture), DestinationGuard.FormatBytes(result.Bytes), destination)
                   + (result.Missing > 0 ? " " + Loc.F("{0} files the list names are not in the backup.", result.Missing.ToString("N0", System.Globalization.CultureInfo.CurrentCulture)) : "")
                   + (result.Failed > 0 ? " " + Loc.F("{0} files could not be copied; the log says why.", result.Failed.ToString("N0", System.Globalization.CultureInfo.CurrentCulture)) : "");
            // A stopped copy leaves the bar at its last reported fraction.
            if (!result.Cancelled) Progress = 1;
        }
        catch (IosBackupException e) { Error = Loc.T(e.Message); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Error = UiError.Text(e, "ios-backup");
        }
        finally { _stop.Dispose(); _stop = null; IsBusy = false; }
    }

    private void ShowFolder()
    {
        if (_lastDestination is null) return;
        // The path is quoted so that a folder with spaces is passed as a single argument.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", $"\"{_lastDestination}\"") { UseShellExecute = true });
    }

    /// <summary>
    /// Raising with an empty name marks every property as changed, so bindings read the translated
    /// texts again.
    /// </summary>
    public void RefreshLanguage() => Raise(string.Empty);
}
