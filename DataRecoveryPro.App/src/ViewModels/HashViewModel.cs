/*
 * Works out hashes of a plain file, of the disk held inside an evidence image, or of a whole
 * physical disk, and checks them against a pasted value and against any hashes the image carries.
 * ChooseFile or the disk list sets the source, and the ticked kinds plus any needed kinds decide
 * what is computed. StartAsync copies the settings, runs the Hasher on a background thread with
 * progress and cancellation, then builds the checks and hands everything to ShowResult. ShowResult
 * fills the Values and Checks rows and raises the result properties. SaveReportAsync writes the
 * kept _result and _checks, and only after a run that was not stopped.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using DataRecoveryPro.App.Controls;
using DataRecoveryPro.App.Localization;
using DataRecoveryPro.App.Services;
using DataRecoveryPro.Core.Devices;
using DataRecoveryPro.Core.Diagnostics;
using DataRecoveryPro.Core.Integrity;
using DataRecoveryPro.Core.Licensing;
using DataRecoveryPro.Core.Safety;
using Microsoft.Win32;

namespace DataRecoveryPro.App.ViewModels;

/// <summary>
/// Works out the MD5, SHA-1, SHA-256 and SHA-512 of a file or a whole drive, reading the source only.
/// </summary>
public sealed partial class HashViewModel : ObservableObject
{
    /// <summary>
    /// Owner of the shared disk list; the constructor subscribes to its changes.
    /// </summary>
    private readonly MainViewModel _shell;
    /// <summary>
    /// Exists only while a run is going: StopCommand cancels it, and the finally block of
    /// StartAsync disposes it and sets it back to null.
    /// </summary>
    private CancellationTokenSource? _stop;

    public ObservableCollection<HashValueRow> Values { get; } = new();
    public ObservableCollection<HashCheckRow> Checks { get; } = new();

    public HashViewModel(MainViewModel shell)
    {
        _shell = shell;
        // These CanExecute predicates are read again whenever RaiseCanStart or RaiseResult calls
        // CommandManager.InvalidateRequerySuggested.
        ChooseFileCommand = new RelayCommand(_ => ChooseFile(), _ => IsIdle);
        StartCommand = new RelayCommand(async _ => await StartAsync(), _ => CanStart);
        StopCommand = new RelayCommand(_ => _stop?.Cancel(), _ => IsRunning);
        // Saving is offered only for a finished run that was not stopped; SaveReportAsync checks
        // the same thing again.
        SaveReportCommand = new RelayCommand(async _ => await SaveReportAsync(), _ => _result is { Cancelled: false });
        CopyValueCommand = new RelayCommand(p => Copy(p as string), null);
        // Puts one "Name: Hex" line per computed value on the clipboard.
        CopyAllCommand = new RelayCommand(
            _ => Copy(string.Join(Environment.NewLine, Values.Select(v => v.Name + ": " + v.Hex))),
            _ => Values.Count > 0);
        // Each time the disk list changes, the selection is kept if it is still listed or replaced
        // by EnsureSelection.
        _shell.Disks.CollectionChanged += (_, _) => EnsureSelection();
    }

    public ICommand ChooseFileCommand { get; }
    public ICommand StartCommand { get; }
    public ICommand StopCommand { get; }
    public ICommand SaveReportCommand { get; }
    public ICommand CopyValueCommand { get; }
    public ICommand CopyAllCommand { get; }

    /// <summary>What to work out the hashes of.</summary>
    public string FilePath
    {
        get => _filePath;
        // Set returns false when the value is unchanged, so the dependent properties are raised
        // only on a real change.
        private set { if (!Set(ref _filePath, value)) return; Raise(nameof(HasFile)); RaiseSource(); }
    } string _filePath = "";
    public bool HasFile => FilePath.Length > 0;
    /// <summary>
    /// Non-empty only when ChooseFile read the chosen file as an image of a format not starting
    /// with "Raw"; IsContainer depends on it.
    /// </summary>
    private string _imageFormat = "";
    /// <summary>
    /// Hashes carried inside the chosen image, or empty for any other file.
    /// </summary>
    private IReadOnlyList<HashValue> _stored = Array.Empty<HashValue>();

    /// <summary>Drive or file.</summary>
    public bool IsDrive
    {
        get => _isDrive;
        set { if (!Set(ref _isDrive, value)) return; Raise(nameof(IsFile)); RaiseSource(); }
    } bool _isDrive;
    /// <summary>
    /// Setting IsFile to false does nothing; only setting IsDrive to true switches to drive mode.
    /// </summary>
    public bool IsFile { get => !IsDrive; set { if (value) IsDrive = false; } }

    /// <summary>Disks.</summary>
    public ObservableCollection<DiskViewModel> Disks => _shell.Disks;

    /// <summary>
    /// Remembers the number of the disk last chosen, so a rebuilt disk list can select the same
    /// disk again even though its objects are new.
    /// </summary>
    private int? _chosenNumber;
    /// <summary>
    /// Picks, in order: the current disk if still listed, the listed disk with the remembered
    /// number, the first external disk, then the first disk. Example: the current disk is gone, 2
    /// is remembered, and the list holds 0 (internal) and 1 (external): 1 is chosen. An empty list
    /// gives null.
    /// </summary>
    public void EnsureSelection()
    {
        if (SelectedDisk != null && Disks.Contains(SelectedDisk)) return;
        SelectedDisk = (_chosenNumber != null ? Disks.FirstOrDefault(d => d.Number == _chosenNumber) : null)
                     ?? Disks.FirstOrDefault(d => d.IsExternal) ?? Disks.FirstOrDefault();
    }

    public DiskViewModel? SelectedDisk
    {
        get => _selectedDisk;
        set
        {
            if (!Set(ref _selectedDisk, value)) return;
            // A null selection keeps the remembered number, so the earlier choice can come back.
            if (value != null) _chosenNumber = value.Number;
            RaiseSource();
        }
    } DiskViewModel? _selectedDisk;

    /// <summary>An evidence image of a drive, hashed as the disk it holds.</summary>
    public bool IsContainer => IsFile && _imageFormat.Length > 0;
    public bool HashContents { get => _hashContents; set { if (Set(ref _hashContents, value)) RaiseSource(); } }
    private bool _hashContents = true;
    public string ImageFormatText => _imageFormat;
    /// <summary>
    /// Stored hashes apply only when the image's contents are hashed, not when the image file's own
    /// bytes are.
    /// </summary>
    public bool HasStoredHashes => IsContainer && HashContents && _stored.Count > 0;
    public string StoredHashesText => _stored.Count == 0 ? "" : Loc.F(
        "This evidence file carries the {0} its imager worked out. They are checked against the disk it holds.",
        string.Join(", ", _stored.Select(s => s.Name)));
    /// <summary>
    /// A change of source can change IsContainer, HasStoredHashes and CanStart, because
    /// KindsToWorkOut reads HasStoredHashes.
    /// </summary>
    private void RaiseSource()
    {
        Raise(nameof(IsContainer)); Raise(nameof(HasStoredHashes));
        RaiseCanStart();
    }

    /// <summary>Chooses a file or a drive's image. Nothing about the choice changes the file.</summary>
    private void ChooseFile()
    {
        var dialog = new OpenFileDialog
        {
            Title = Loc.T("Choose A File To Hash"),
            Filter = Loc.T("All Files") + " (*.*)|*.*",
            CheckFileExists = true
        };
        if (dialog.ShowDialog() != true) return;

        // Reset before inspecting, so the format and hashes of an earlier file never stay attached
        // to this one, even when inspection throws.
        _imageFormat = "";
        _stored = Array.Empty<HashValue>();
        try
        {
            var (format, _, error) = ImageFileReader.Inspect(dialog.FileName);
            // A format whose name starts with "Raw" is hashed as a plain file.
            if (error == null && !format.StartsWith("Raw", StringComparison.OrdinalIgnoreCase))
            {
                _imageFormat = format;
                // Opened briefly only to read the hashes it carries, and disposed at the end of
                // this block.
                using var evidence = ImageFileReader.Open(dialog.FileName, 512);
                _stored = evidence?.StoredHashes ?? Array.Empty<HashValue>();
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            // A file whose header will not read as an image is still hashed as a plain file.
            AuditLog.Debug("hash", $"'{dialog.FileName}' was not read as an image: {ex.Message}");
        }

        // IsDrive and the image fields are set before FilePath, so the RaiseSource call in the
        // FilePath setter sees the new values.
        IsDrive = false;
        FilePath = dialog.FileName;
        // These two are not raised by any setter, so they are raised here by hand.
        Raise(nameof(ImageFormatText));
        Raise(nameof(StoredHashesText));
    }

    /// <summary>What to work out.</summary>
    public bool UseMd5 { get => Has(HashKinds.Md5); set => Toggle(HashKinds.Md5, value); }
    public bool UseSha1 { get => Has(HashKinds.Sha1); set => Toggle(HashKinds.Sha1, value); }
    public bool UseSha256 { get => Has(HashKinds.Sha256); set => Toggle(HashKinds.Sha256, value); }
    public bool UseSha512 { get => Has(HashKinds.Sha512); set => Toggle(HashKinds.Sha512, value); }

    /// <summary>
    /// HashKinds is used as a set of bits, one for each algorithm.
    /// </summary>
    private bool Has(HashKinds kind) => (_kinds & kind) != 0;
    private void Toggle(HashKinds kind, bool on)
    {
        // Sets or clears the one bit; CanStart is raised too, because clearing the last bit can
        // leave nothing to work out.
        _kinds = on ? (_kinds | kind) : (_kinds & ~kind);
        Raise(nameof(UseMd5)); Raise(nameof(UseSha1)); Raise(nameof(UseSha256)); Raise(nameof(UseSha512));
        RaiseCanStart();
    }

    /// <summary>
    /// Only SHA-256 is ticked at first.
    /// </summary>
    private HashKinds _kinds = HashKinds.Sha256;

    /// <summary>An MD5, SHA-1, SHA-256 or SHA-512 value to check, with or without the name on it.</summary>
    public string Expected
    {
        get => _expected;
        // The three derived properties all read Expected.
        set { if (!Set(ref _expected, value)) return; Raise(nameof(ExpectedText)); Raise(nameof(ExpectedTone)); Raise(nameof(HasExpectedText)); }
    } string _expected = "";

    public string ExpectedText
    {
        get
        {
            // A blank entry gives no message, so HasExpectedText is false.
            if (string.IsNullOrWhiteSpace(Expected)) return "";
            var parsed = HashVerifier.Parse(Expected);
            return parsed == null
                ? Loc.T("This is not an MD5, SHA-1, SHA-256 or SHA-512 value: those are 32, 40, 64 or 128 hexadecimal digits.")
                : Loc.F("Read as a {0} value. It is worked out too, even if not ticked.", HashKind.Name(parsed.Value.Kind));
        }
    }
    public string ExpectedTone => HashVerifier.Parse(Expected) == null ? "Warning" : "Info";
    public bool HasExpectedText => ExpectedText.Length > 0;

    /// The kinds to work out: ticked ones plus one any value to check or imager digest needs.
    private HashKinds KindsToWorkOut()
    {
        var kinds = _kinds;
        // When Parse reads the entry, its kind is added even if that box is not ticked.
        if (HashVerifier.Parse(Expected) is var (expected, _)) kinds |= expected;
        if (HasStoredHashes) foreach (var stored in _stored) kinds |= stored.Kind;
        return kinds;
    }

    // ---- running ----------------------------------------------------------------------

    private RecoverySource _reportSource = RecoverySource.None;

    /// <summary>Whether a hash can start: nothing running, a source chosen (a file or a disk), and at least one kind of value to work out.</summary>
    public bool CanStart => !IsRunning && (IsDrive ? SelectedDisk is not null : HasFile) && KindsToWorkOut() != default;

    /// <summary>
    /// InvalidateRequerySuggested makes WPF ask every command's CanExecute again.
    /// </summary>
    private void RaiseCanStart() { Raise(nameof(CanStart)); CommandManager.InvalidateRequerySuggested(); }
    public bool IsRunning { get => _isRunning; private set { if (!Set(ref _isRunning, value)) return; Raise(nameof(IsIdle)); RaiseCanStart(); } }
    private bool _isRunning;
    public bool IsIdle    => !IsRunning;

    public double Progress    { get => _progress;     private set => Set(ref _progress, value); }
    private double _progress;
    public string ProgressText { get => _progressText; private set => Set(ref _progressText, value); }
    private string _progressText = "";
    public string SourceText   { get => _sourceText;   private set => Set(ref _sourceText, value); }
    private string _sourceText = "";
    public string StatusText   => ProgressText;

    public string ErrorText { get => _errorText; private set { if (Set(ref _errorText, value)) Raise(nameof(HasError)); } }
    private string _errorText = "";
    public bool HasError => ErrorText.Length > 0;

    private async Task StartAsync()
    {
        // Checked again, because the command can run after the state has moved on.
        if (!CanStart) return;
        // The run stops here if DemoMode does not allow hashing.
        if (!await DemoMode.EnsureAsync(ProductFeature.Hashing)) return;
        // Settings are copied into locals before the background work, so edits made in the UI
        // during a run do not change what is hashed or checked.
        var kinds = KindsToWorkOut();
        var expected = Expected;
        bool drive = IsDrive;
        bool contents = IsContainer && HashContents;
        var path = FilePath;
        var disk = SelectedDisk;
        var stored = HasStoredHashes ? _stored : Array.Empty<HashValue>();

        SourceText = drive && disk != null ? disk.ToString() : path;
        // Records what is being read, for use later when the report's save location is picked.
        _reportSource = drive && disk != null ? RecoverySource.Disk(disk.Number) : RecoverySource.ImageFile(path);
        ErrorText = "";
        // Clears the last result first, which also disables Save and Copy All until the new result
        // arrives.
        ClearResult();
        IsRunning = true;
        Progress = 0;
        ProgressText = Loc.T("Starting…");
        Raise(nameof(StatusText));

        _stop = new CancellationTokenSource();
        var token = _stop.Token;
        // Progress<T> posts to the context it was created on, so these properties are set on the
        // UI thread. Example: 1 GiB done of 4 GiB gives 0.25; a total of zero gives 0 instead of a
        // division.
        var progress = new Progress<HashProgress>(p =>
        {
            Progress = p.TotalBytes > 0 ? (double)p.BytesDone / p.TotalBytes : 0;
            ProgressText = Loc.F("{0} of {1} · {2}/s · {3}",
                DestinationGuard.FormatBytes(p.BytesDone), DestinationGuard.FormatBytes(p.TotalBytes),
                DestinationGuard.FormatBytes((long)p.BytesPerSecond), Clock(p.Elapsed));
            Raise(nameof(StatusText));
        });

        AuditLog.Info("hash", $"Hashing {SourceText} ({string.Join(", ", HashKind.Each(kinds).Select(HashKind.Name))}), read-only.");
        // Paired with the Release in the finally block, whatever way the run ends.
        PowerManagement.Acquire();
        try
        {
            // Task.Run keeps the reading and hashing off the UI thread.
            var result = await Task.Run(() =>
            {
                if (drive)
                {
                    // A disk that will not open throws InvalidOperationException, which the catch
                    // below turns into ErrorText.
                    using var reader = RawVolumeReader.OpenPhysicalDisk(disk!.Number)
                        ?? throw new InvalidOperationException(Loc.F(
                            "Disk {0} could not be opened for reading. Opening a whole disk needs administrator rights: restart DRE Pro as administrator.", disk.Number));
                    // A device stream that reports no length is read to the disk's own size.
                    long length = reader.Length > 0 ? reader.Length : disk.Model.SizeInBytes ?? 0;
                    return Hasher.HashReader(reader, kinds, progress, token, length);
                }
                if (contents)
                {
                    // The evidence the disk was imaged into, hashed as the disk rather than as the
                    // bytes that hold it.
                    using var evidence = ImageFileReader.Open(path, out var why)
                        ?? throw new InvalidOperationException(why ?? Loc.T("The image could not be opened."));
                    // The with expression copies the result and changes only its Source label.
                    var hashed = Hasher.HashReader(evidence, kinds, progress, token) with
                    {
                        Source = path + " (" + evidence.Format + ", the disk it holds)"
                    };
                    return hashed;
                }
                // Neither a drive nor an image's contents: the file's own bytes are hashed.
                return Hasher.HashFile(path, kinds, progress, token);
            });

            var checks = new List<HashCheck>();
            // A stopped run is not checked, because its values cover only part of the source.
            if (!result.Cancelled)
            {
                // A null from Check adds nothing to the list.
                var check = HashVerifier.Check(result, expected, "Given");
                if (check != null) checks.Add(check);
                // Each hash carried by the image is checked on its own, labelled as stored in the
                // file.
                foreach (var imagers in stored)
                {
                    var stored_ = HashVerifier.Check(result, imagers.Hex, "Stored In The E01");
                    if (stored_ != null) checks.Add(stored_);
                }
            }
            // After the await, this code runs back on the UI context, so the row collections can
            // be changed here.
            ShowResult(result, checks);

            AuditLog.Info("hash", result.Cancelled
                ? $"Hashing {SourceText} was stopped after {result.Length:N0} bytes."
                : "Hashed " + SourceText + ": " + string.Join(", ", result.Values.Select(v => v.Name + " " + v.Hex))
                  + (checks.Count > 0 ? "; " + string.Join(", ", checks.Select(c => $"{c.Name} ({c.From}) {HashReport.Verdict(c.Result)}")) : "")
                  + (result.Unreadable.Count > 0 ? $"; {result.UnreadableBytes:N0} unreadable bytes hashed as zeros." : "."));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException or ArgumentException or InvalidDataException)
        {
            AuditLog.Error("hash", "Hashing " + SourceText + " could not run: " + ex.Message);
            ErrorText = UiError.Text(ex, "app");
        }
        finally
        {
            // Runs on success, on error and after Stop: the power hold is released and the token
            // source disposed before IsRunning is cleared, which turns the commands back on.
            PowerManagement.Release();
            _stop.Dispose();
            _stop = null;
            IsRunning = false;
        }
    }

    /// <summary>
    /// Example: 1 h 2 min 3 s gives "1:02:03", and 75 s gives "1:15".
    /// </summary>
    private static string Clock(TimeSpan span) => span.TotalHours >= 1
        ? span.ToString(@"h\:mm\:ss") : span.ToString(@"m\:ss");

    // ---- result -----------------------------------------------------------------------

    private HashResult? _result;
    private IReadOnlyList<HashCheck> _checks = Array.Empty<HashCheck>();

    public bool HasResult    => _result != null;
    public bool HasChecks    => Checks.Count > 0;
    public bool WasStopped   => _result is { Cancelled: true };

    /// <summary>
    /// The order matters: a stopped run comes first, then any mismatch; "Every Value Matches" needs
    /// at least one check and all of them matching; everything else, including no checks, falls to
    /// the last case.
    /// </summary>
    public string Headline => _result switch
    {
        null => "",
        { Cancelled: true } => "Hashing Was Stopped",
        _ when _checks.Any(c => c.Result == HashMatch.Mismatch) => "A Value Does Not Match",
        _ when _checks.Count > 0 && _checks.All(c => c.Result == HashMatch.Match) => "Every Value Matches",
        _ => "Hashes Worked Out"
    };

    /// <summary>
    /// Unlike Headline, any checks without a mismatch count as success, even if not all of them
    /// matched; a null result takes the last case.
    /// </summary>
    public string HeadlineBrushKey => _result switch
    {
        { Cancelled: true } => "TextSecondaryBrush",
        _ when _checks.Any(c => c.Result == HashMatch.Mismatch) => "DangerBrush",
        _ when _checks.Count > 0 => "SuccessBrush",
        _ => "PrimaryBrush"
    };

    /// <summary>
    /// A stopped run reports only how far it got; a finished one adds a mismatch warning when any
    /// check failed.
    /// </summary>
    public string SummaryText => _result switch
    {
        null => "",
        { Cancelled: true } r => Loc.F("Stopped after {0}. No value is given: a hash of part of the source is not a hash of it.",
            DestinationGuard.FormatBytes(r.Length)),
        var r => Loc.F("{0} read in {1}. Nothing was written to the source.",
            DestinationGuard.FormatBytes(r.Length), Clock(r.Duration))
              + (_checks.Any(c => c.Result == HashMatch.Mismatch)
                  ? " " + Loc.T("A value that does not match means the source is not what that value was taken of: it has changed, or it is a different file or drive.")
                  : "")
    };

    public bool HasUnreadable => _result?.Unreadable is { Count: > 0 };
    /// <summary>
    /// These counts come from the result's list of places that would not read.
    /// </summary>
    public string UnreadableText => _result is { Unreadable.Count: > 0 } r
        ? Loc.F("{0} in {1} places would not read. They were hashed as zeros, as an image of this drive holds them, so these values are the values of its image. The report lists where.",
            DestinationGuard.FormatBytes(r.UnreadableBytes), r.Unreadable.Count)
        : "";

    // ---- Report -----------------------------------------------------------------------

    private void ShowResult(HashResult result, IReadOnlyList<HashCheck> checks)
    {
        // The fields are kept for SaveReportAsync and Headline, and the rows are rebuilt from
        // scratch before everything is raised.
        _result = result;
        _checks = checks;
        Values.Clear();
        foreach (var v in result.Values) Values.Add(new HashValueRow(v));
        Checks.Clear();
        foreach (var c in checks) Checks.Add(new HashCheckRow(c));
        RaiseResult();
    }

    private void ClearResult()
    {
        _result = null;
        _checks = Array.Empty<HashCheck>();
        Values.Clear();
        Checks.Clear();
        RaiseResult();
    }

    /// <summary>
    /// Raises every property that depends on _result or _checks, then re-queries the commands, so
    /// Save and Copy All follow the new state.
    /// </summary>
    private void RaiseResult()
    {
        foreach (var n in new[] { nameof(HasResult), nameof(HasChecks), nameof(WasStopped), nameof(Headline),
            nameof(HeadlineBrushKey), nameof(SummaryText), nameof(HasUnreadable), nameof(UnreadableText) }) Raise(n);
        CommandManager.InvalidateRequerySuggested();
    }

    private async Task SaveReportAsync()
    {
        // Copied to a local so the report is written from the result that was checked here.
        var result = _result;
        if (result == null || result.Cancelled) return;

        var dialog = new SaveFileDialog
        {
            Title = Loc.T("Save The Hash Report — On A Different Drive"),
            Filter = Loc.T("Text Report") + " (*.txt)|*.txt|" + Loc.T("CSV For A Spreadsheet") + " (*.csv)|*.csv",
            FileName = SafeName(IsDrive ? SelectedDisk is { } d ? Loc.F("Disk {0}", d.Number) : Path.GetFileName(FilePath) : Path.GetFileName(FilePath))
                       + " " + Loc.T("Hashes") + " " + DateTime.Now.ToString("yyyy-MM-dd HHmm") + ".txt"
        };
        // Returns null when no location was picked, and the method then ends without writing.
        var target = await SafeLocations.PickSaveFileAsync(dialog, _reportSource);
        if (target == null) return;

        try
        {
            HashReport.Write(target, result, _checks, null, AppInfo.VersionText);
            ToastService.Show(Loc.F("Report saved to {0}", target), Tone.Success);
            AuditLog.Info("hash", "Hash report saved to '" + target + "'.");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            ToastService.Show(Loc.F("The report could not be saved: {0}", UiError.Text(ex, "app")), Tone.Danger);
        }
    }

    /// <summary>
    /// Each character that Windows does not allow in a file name becomes '_', for example "a:b"
    /// becomes "a_b", and the result is then trimmed.
    /// </summary>
    private static string SafeName(string name)
    {
        foreach (var c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
        return name.Trim();
    }

    /// <summary>
    /// Empty or null text is ignored; a clipboard failure is logged as a warning instead of being
    /// shown.
    /// </summary>
    private static void Copy(string? text)
    {
        if (string.IsNullOrEmpty(text)) return;
        try { Clipboard.SetText(text); ToastService.Show(Loc.T("Copied."), Tone.Success); }
        catch (ExternalException ex) { AuditLog.Warning("hash", "The value could not be copied: " + ex.Message); }
    }

    // ---- guided tour ------------------------------------------------------------------

    internal void ShowSampleForTour(HashResult result, IReadOnlyList<HashCheck> checks, string source)
    {
        SourceText = source;
        ShowResult(result, checks);
    }

    /// <summary>
    /// Clears the sample in the same way as the start of a real run.
    /// </summary>
    internal void ClearSampleForTour() => ClearResult();
}
