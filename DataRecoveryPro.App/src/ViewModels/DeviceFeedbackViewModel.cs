/*
 * Drives a four-step wizard that collects read-only diagnostics from chosen disks or disk images,
 * turns them into a feedback package, shows a review, and uploads it after the user gives consent.
 * Step 1 sets the category, scan mode and sample limit. Step 2 fills `_found` and `_package`
 * through `CollectAsync`, and any later change to the inputs clears them through `Invalidate`.
 * Step 3 lists the results in `Summary`, and `SendAsync` moves to step 4 and hands the package to
 * `UploadAsync`. Every long operation switches `IsRunning`, and most commands check `IsIdle`, so
 * the user cannot start two operations at once. The same view model also tracks the count of
 * unsent outbox packages, the submission history and the state of the compatibility definitions.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using System.Windows.Input;
using DataRecoveryPro.App.Localization;
using DataRecoveryPro.App.Services;
using DataRecoveryPro.Core.Devices;
using DataRecoveryPro.Core.Diagnostics;
using DataRecoveryPro.Core.DeviceFeedback;
using DataRecoveryPro.Core.Licensing;
using DataRecoveryPro.Core.Safety;
using Microsoft.Win32;

namespace DataRecoveryPro.App.ViewModels;

/// <summary>
/// Report an unsupported device, in four plain steps -> <see cref="DeviceFeedbackPage"/>.
/// </summary>
public sealed class DeviceFeedbackViewModel : ObservableObject
{
    private readonly MainViewModel _shell;
    /// <summary>
    /// Cancellation source for the collection or upload now running; `StopCommand` cancels it, and
    /// each run creates a new one.
    /// </summary>
    private CancellationTokenSource? _stop;
    /// <summary>
    /// Diagnostics from the last successful collection; null until a collection finishes and again
    /// after `Reset` or `Invalidate`.
    /// </summary>
    private CollectedDiagnostics? _found;
    /// <summary>
    /// Package built from `_found`; `CanLeaveStep` at step 2 and `SendCommand` both need it to be
    /// non-null.
    /// </summary>
    private FeedbackPackage? _package;
    private FeedbackChoice<DeviceCategory> _category;
    private FeedbackChoice<FeedbackScanMode> _scanMode;
    private FeedbackChoice<int> _limit;
    private bool _isRunning;
    private double _progress;
    private bool _stoppedOnErrors;
    private bool _consent;
    private int _unsentCount;
    private int _step = 1;
    private string _progressText = "";
    private string _errorText = "";
    private string _previewJson = "";
    private string _sentRef = "";
    private string _historyText = "";
    private string _definitionsText = "";

    public FeedbackForm Form { get; } = new FeedbackForm();
    public ObservableCollection<FeedbackSourceRow> Sources { get; } = new ObservableCollection<FeedbackSourceRow>();
    public ObservableCollection<KeyValuePair<string, string>> Summary { get; } = new ObservableCollection<KeyValuePair<string, string>>();
    public ObservableCollection<FeedbackHistoryRow> History { get; } = new ObservableCollection<FeedbackHistoryRow>();

    public DeviceFeedbackViewModel(MainViewModel shell)
    {
        _shell = shell;

        Categories = [
            new FeedbackChoice<DeviceCategory>(DeviceCategory.CctvDvr, Loc.T("CCTV, DVR Or NVR")),
            new FeedbackChoice<DeviceCategory>(DeviceCategory.Raid, "RAID"),
            new FeedbackChoice<DeviceCategory>(DeviceCategory.Nas, "NAS"),
            new FeedbackChoice<DeviceCategory>(DeviceCategory.Linux, Loc.T("Linux Drive")),
            new FeedbackChoice<DeviceCategory>(DeviceCategory.Macintosh, Loc.T("macOS Drive")),
            new FeedbackChoice<DeviceCategory>(DeviceCategory.Windows, Loc.T("Windows Drive")),
            new FeedbackChoice<DeviceCategory>(DeviceCategory.Other, Loc.T("Other")),
        ];
        ScanModes = [
            new FeedbackChoice<FeedbackScanMode>(FeedbackScanMode.NotScanned, Loc.T("Not Scanned Yet")),
            new FeedbackChoice<FeedbackScanMode>(FeedbackScanMode.Quick, Loc.T("Explore")),
            new FeedbackChoice<FeedbackScanMode>(FeedbackScanMode.Deep, Loc.T("Deep Scan")),
            new FeedbackChoice<FeedbackScanMode>(FeedbackScanMode.Raw, Loc.T("RAW Scan")),
        ];
        // Values are byte counts: 262144, 1048576 and 4194304. The default chosen below is
        // `Limits[1]`, which is 1 MB.
        Limits = [
            new FeedbackChoice<int>(256 * 1024, "256 KB"),
            new FeedbackChoice<int>(1024 * 1024, "1 MB"),
            new FeedbackChoice<int>(4 * 1024 * 1024, "4 MB"),
        ];
        _category = Categories[0];
        _scanMode = ScanModes[0];
        _limit = Limits[1];

        // `CanLeaveStep` is false at step 3, so Next is disabled there, and the only route to step
        // 4 is `SendCommand`.
        NextCommand = new RelayCommand(_ => Go(Step + 1), _ => IsIdle && CanLeaveStep);
        // Back is only allowed from steps 2 and 3; leaving the done step goes through
        // `StartAnotherCommand` instead.
        BackCommand = new RelayCommand(_ => Go(Step - 1), _ => IsIdle && Step > 1 && Step < 4);
        AddImageCommand = new RelayCommand(_ => AddImage(), _ => IsIdle);
        CollectCommand = new RelayCommand(async _ => await CollectAsync(),
            _ => IsIdle && Sources.Any(s => s.IsChecked));
        StopCommand = new RelayCommand(_ => _stop?.Cancel(), _ => IsRunning);
        // Requiring an empty `SentRef` means a package can be sent only once, until `Reset` clears
        // the reference.
        SendCommand = new RelayCommand(async _ => await SendAsync(),
            _ => IsIdle && _package is not null && Consent && SentRef.Length == 0);
        StartAnotherCommand = new RelayCommand(_ => Reset(), _ => IsIdle);
        RefreshHistoryCommand = new RelayCommand(async _ => await RefreshHistoryAsync(), _ => IsIdle);
        SendUnsentCommand = new RelayCommand(async _ => await SendUnsentAsync(),
            _ => IsIdle && UnsentCount > 0);
        CheckDefinitionsCommand = new RelayCommand(async _ => await CheckDefinitionsAsync(manual: true),
            _ => IsIdle);

        // Any change to the shell's disk list rebuilds the source rows, so a disk that is removed
        // drops out and a new one appears unchecked.
        _shell.Disks.CollectionChanged += (_, _) => EnsureSelection();
        RefreshUnsent();
    }

    // ------------------------------------------------------------------ stepper

    public ICommand NextCommand { get; }
    public ICommand BackCommand { get; }
    public ICommand AddImageCommand { get; }
    public ICommand CollectCommand { get; }
    public ICommand StopCommand { get; }
    public ICommand SendCommand { get; }
    public ICommand StartAnotherCommand { get; }
    public ICommand RefreshHistoryCommand { get; }
    public ICommand SendUnsentCommand { get; }
    public ICommand CheckDefinitionsCommand { get; }

    /// <summary>1 details, 2 source, 3 review, 4 done.</summary>
    public int Step
    {
        get => _step;
        private set
        {
            // `Set` returns false when the value does not change, so the derived flags and the
            // command requery only run on a real step change.
            if (!Set(ref _step, value)) return;
            Raise(nameof(IsStep1));
            Raise(nameof(IsStep2));
            Raise(nameof(IsStep3));
            Raise(nameof(IsStep4));
            // Forces WPF to call every command's CanExecute again, because those conditions depend
            // on `Step` and nothing else would trigger them.
            CommandManager.InvalidateRequerySuggested();
        }
    }

    public bool IsStep1 => Step == 1;
    public bool IsStep2 => Step == 2;
    public bool IsStep3 => Step == 3;
    public bool IsStep4 => Step == 4;

    private bool CanLeaveStep => Step switch
    {
        1 => true,
        2 => _package is not null,
        _ => false,
    };

    private void Go(int step)
    {
        // Out-of-range targets are ignored, so Next or Back can never move outside steps 1 to 4.
        if (step < 1 || step > 4) return;
        // Entering the source step always refreshes the rows from the shell's disks first.
        if (step == 2) EnsureSelection();
        Step = step;
    }

    /// <summary>
    /// Clears the results and the consent but keeps the form, the category, the limit and the
    /// source rows, so the next report starts from the same inputs.
    /// </summary>
    private void Reset()
    {
        _found = null;
        _package = null;
        Consent = false;
        SentRef = "";
        ErrorText = "";
        Summary.Clear();
        PreviewJson = "";
        // `Summary.Clear` does not raise a change for `HasReview` by itself, so it is raised here.
        Raise(nameof(HasReview));
        Go(1);
    }

    // ------------------------------------------------------------------ step 1

    public IReadOnlyList<FeedbackChoice<DeviceCategory>> Categories { get; }
    public IReadOnlyList<FeedbackChoice<FeedbackScanMode>> ScanModes { get; }

    public FeedbackChoice<DeviceCategory> Category
    {
        get => _category;
        set
        {
            if (!Set(ref _category, value)) return;
            Raise(nameof(IsRaid));
            Raise(nameof(IsCctv));
            // A new category makes an existing package out of date. Changing `ScanMode` below does
            // not call `Invalidate`, because its value is only copied into `Form` when collection
            // starts.
            Invalidate();
        }
    }

    /// <summary>The RAID-only fields are shown for these categories (see <see cref="DeviceFeedbackPage"/>).</summary>
    public bool IsRaid => Category.Value is DeviceCategory.Raid or DeviceCategory.Nas;

    /// <summary>The CCTV/DVR fields are shown for this category only.</summary>
    public bool IsCctv => Category.Value == DeviceCategory.CctvDvr;

    public FeedbackChoice<FeedbackScanMode> ScanMode { get => _scanMode; set => Set(ref _scanMode, value); }
    public IReadOnlyList<FeedbackChoice<int>> Limits { get; }
    public FeedbackChoice<int> Limit
    {
        get => _limit;
        set
        {
            if (Set(ref _limit, value)) Invalidate();
        }
    }

    /// <summary>Refreshes the source list from the disks the shell currently sees; called when entering the step.</summary>
    public void EnsureSelection()
    {
        // Only the checked physical disks are remembered, by disk number; after the rebuild every
        // other disk row comes back unchecked.
        var keep = Sources.Where(s => s.IsChecked && !s.IsImage).Select(s => s.DiskNumber).ToHashSet();
        var images = Sources.Where(s => s.IsImage).ToList();   // images the user added survive a refresh
        Sources.Clear();
        foreach (var disk in _shell.Disks)
            Sources.Add(new FeedbackSourceRow
            {
                DiskNumber = disk.Number,
                Title = disk.Title,
                Detail = $"{disk.CapacityText} · {disk.SubtitleText}",
                IsChecked = keep.Contains(disk.Number),
            });
        // Image rows are appended after the disks, keeping their original objects and their
        // checked state.
        foreach (var image in images) Sources.Add(image);
    }

    private void AddImage()
    {
        var dialog = new OpenFileDialog
        {
            Title = Loc.T("Add Disk Image…"),
            Filter = $"{Loc.T("All Files")} (*.*)|*.*",
            CheckFileExists = true,
            Multiselect = true,
        };
        // `ShowDialog` returns a nullable bool, so both cancel (false) and null count as no
        // selection.
        if (dialog.ShowDialog() != true) return;
        foreach (var path in dialog.FileNames)
        {
            // Paths are compared without regard to case, so adding the same image again, even in
            // different letter case, is skipped.
            if (Sources.Any(s => string.Equals(s.ImagePath, path, StringComparison.OrdinalIgnoreCase))) continue;
            Sources.Add(new FeedbackSourceRow
            {
                ImagePath = path,
                Title = Path.GetFileName(path),
                Detail = Loc.T("Disk Image"),
                IsChecked = true,
            });
        }
        // Runs whenever the dialog was accepted, even if every chosen path was a duplicate.
        Invalidate();
    }

    /// <summary>The package must be rebuilt when the inputs change.</summary>
    private void Invalidate()
    {
        if (_package is null) return;
        // The early return above leaves `_found` alone when there is no package; when a package
        // exists, both are dropped together.
        _package = null;
        _found = null;
        Summary.Clear();
        Raise(nameof(HasReview));
        CommandManager.InvalidateRequerySuggested();
    }

    // ------------------------------------------------------------------ step 2

    public bool IsRunning { get => _isRunning; private set { if (Set(ref _isRunning, value)) { Raise(nameof(IsIdle)); CommandManager.InvalidateRequerySuggested(); } } }
    public bool IsIdle => !IsRunning;
    public double Progress { get => _progress; private set => Set(ref _progress, value); }
    public string ProgressText { get => _progressText; private set => Set(ref _progressText, value); }
    /// <summary>Alias for the status bar, which binds <c>StatusText</c>.</summary>
    public string StatusText => ProgressText;
    public string ErrorText { get => _errorText; private set { if (Set(ref _errorText, value)) Raise(nameof(HasError)); } }
    public bool HasError => ErrorText.Length > 0;

    private async Task CollectAsync()
    {
        // Returns without doing anything if the demo or licence check does not allow this feature.
        if (!await DemoMode.EnsureAsync(ProductFeature.DeviceFeedback)) return;
        var chosen = Sources.Where(s => s.IsChecked).ToList();
        if (chosen.Count == 0) { ErrorText = Loc.T("Choose at least one drive or disk image."); return; }
        // The chosen category and scan mode are written into the shared `Form` just before
        // collection, so the package records the values in use at this moment.
        Form.Category = Category.Value;
        Form.ScanMode = ScanMode.Value;

        var category = Category.Value;
        // `Limit.Value` is a byte count, for example 1048576 for "1 MB", and it becomes the cap on
        // sampled sector bytes.
        var limits = new CollectionLimits { MaxSampleBytes = Limit.Value };

        ErrorText = "";
        IsRunning = true;
        Progress = 0;
        ProgressText = Loc.T("Collecting…");
        _stop = new CancellationTokenSource();
        var token = _stop.Token;
        // `Progress<T>` captures the UI synchronisation context when it is created here, so its
        // callback can set bound properties even though the collector reports from a worker
        // thread. A report of 45 percent sets `Progress` to 0.45.
        var progress = new Progress<CollectionProgress>(p =>
        {
            Progress = p.Percent / 100.0;
            ProgressText = Loc.S(p.Step);
            Raise(nameof(StatusText));
        });
        AuditLog.Info("device-feedback", $"Collecting diagnostics from {chosen.Count} source(s), {category}, limit {Limit.Text}, read-only.");

        // Each opened reader is recorded as soon as it is opened, so the finally block disposes
        // all of them even when a later source fails to open or the collector throws.
        var opened = new List<IDisposable>();
        try
        {
            _found = await Task.Run(() =>
            {
                var sources = new List<FeedbackSource>();
                // Sources are numbered 0, 1, 2 and so on, in the order of the checked rows.
                var index = 0;
                foreach (var row in chosen)
                {
                    ISectorReader reader;
                    if (row.IsImage)
                    {
                        var image = ImageFileReader.Open(row.ImagePath!, out var error)
                            ?? throw new InvalidOperationException(error ?? Loc.T("The image could not be opened."));
                        opened.Add(image);
                        reader = image;
                    }
                    else
                    {
                        // A physical disk that cannot be opened stops the whole collection with an
                        // `InvalidOperationException`, which the handler below turns into
                        // `ErrorText`.
                        var raw = RawVolumeReader.OpenPhysicalDisk(row.DiskNumber)
                            ?? throw new InvalidOperationException(Loc.F("Disk {0} could not be opened for reading. Opening a whole disk needs administrator rights: restart DRE Pro as administrator.", row.DiskNumber));
                        opened.Add(raw);
                        reader = raw;
                    }
                    sources.Add(new FeedbackSource(reader, index++, row.Title));
                }
                // The token reaches both `Task.Run` and the collector, so Stop works before the
                // worker starts and while it is running; either way it ends in
                // `OperationCanceledException`.
                return new DiagnosticCollector(limits).Collect(sources, category, progress, token);
            }, token);

            // The package records the app version and the OS version string together with the form
            // and the diagnostics.
            _package = FeedbackPackage.Build(Form, _found, AppInfo.VersionText, Environment.OSVersion.VersionString);
            BuildSummary(_found, _package);
            Go(3);
        }
        catch (OperationCanceledException)
        {
            ErrorText = Loc.T("Stopped. Nothing was sent.");
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException or UnauthorizedAccessException or InvalidDataException)
        {
            ErrorText = UiError.Text(ex);
            AuditLog.Warning("device-feedback", "Collection failed: " + ex.Message);
        }
        finally
        {
            // Readers are disposed before `IsRunning` goes false, so the disks are released by the
            // time the buttons are enabled again.
            foreach (var d in opened) d.Dispose();
            IsRunning = false;
            ProgressText = "";
            Raise(nameof(StatusText));
        }
    }

    // ------------------------------------------------------------------ step 3

    public bool HasReview => Summary.Count > 0;
    public string PreviewJson { get => _previewJson; private set => Set(ref _previewJson, value); }
    public bool StoppedOnErrors { get => _stoppedOnErrors; private set => Set(ref _stoppedOnErrors, value); }

    public bool Consent
    {
        get => _consent;
        set { if (Set(ref _consent, value)) CommandManager.InvalidateRequerySuggested(); }
    }

    /// <summary>
    /// Rebuilds the review table. Empty partition and marker lists show a dash. Marker names are
    /// de-duplicated and capped at eight, so markers named A, A and B show as "A, B". The "Already
    /// Recognised" row only appears when the definitions matched something.
    /// </summary>
    private void BuildSummary(CollectedDiagnostics f, FeedbackPackage p)
    {
        Summary.Clear();
        Add(Loc.T("Detected File System"), f.DetectedFileSystem);
        Add(Loc.T("Support"), f.Support switch
        {
            SupportLevel.Supported => Loc.T("Supported"),
            SupportLevel.PartiallySupported => Loc.T("Partly Supported"),
            SupportLevel.NotSupported => Loc.T("Not Supported"),
            _ => Loc.T("Unknown"),
        });
        Add(Loc.T("Drives"), f.Disks.Count.ToString());
        Add(Loc.T("Partitions"), f.Partitions.Count == 0 ? "—" : string.Join(", ", f.Partitions.Select(x => x.FileSystem)));
        Add(Loc.T("Signatures Found"), f.Markers.Count == 0 ? "—"
            : string.Join(", ", f.Markers.Select(m => m.Name).Distinct().Take(8)));
        Add(Loc.T("Unknown Headers"), f.UnknownMarkers.Count.ToString());
        Add(Loc.T("Sector Samples"), $"{f.Samples.Count} · {DestinationGuard.FormatBytes(f.SampleBytes)}");
        Add(Loc.T("Read Errors"), f.Errors.Count.ToString());
        if (f.KnownByDefinitions.Count > 0) Add(Loc.T("Already Recognised"), string.Join(", ", f.KnownByDefinitions));
        Add(Loc.T("Package Size"), DestinationGuard.FormatBytes(p.Bytes.Length));
        // Set here because it comes from the diagnostics, which are not stored in `Summary`.
        StoppedOnErrors = f.StoppedOnReadErrors;
        PreviewJson = p.PreviewJson;
        // `HasReview` is derived from `Summary.Count`, so it has to be raised after the rows are
        // added.
        Raise(nameof(HasReview));
    }

    // ------------------------------------------------------------------ step 4

    /// <summary>Reference shown after a successful send; empty until then.</summary>
    public string SentRef { get => _sentRef; private set { if (Set(ref _sentRef, value)) { Raise(nameof(SentText)); Raise(nameof(IsSent)); } } }
    public bool IsSent => SentRef.Length > 0;
    public string SentText => IsSent
        ? Loc.F("Sent. Your reference is {0}. The team reviews it and the status shows below.", SentRef)
        : "";

    private async Task SendAsync()
    {
        // Repeats the conditions of `SendCommand`, so a direct call without a package or without
        // consent does nothing.
        if (_package is null || !Consent) return;
        if (!await DemoMode.EnsureAsync(ProductFeature.DeviceFeedback)) return;
        // The page moves to step 4 before the upload. If the upload fails, the user stays on step
        // 4 with `ErrorText` set and `SentRef` still empty.
        Go(4);
        var result = await UploadAsync(_package);
        if (result is not null)
        {
            SentRef = result;
            // History is only refreshed after a successful send, so the new reference can appear
            // in the list.
            await RefreshHistoryAsync();
        }
    }

    /// <summary>
    /// Shared by single and outbox sends. Returns the server's reference on success and null after
    /// a cancel or a `FeedbackException`, writing the reason to `ErrorText`.
    /// </summary>
    private async Task<string?> UploadAsync(FeedbackPackage package)
    {
        ErrorText = "";
        IsRunning = true;
        Progress = 0;
        ProgressText = Loc.T("Sending…");
        _stop = new CancellationTokenSource();
        var progress = new Progress<UploadProgress>(u =>
        {
            Progress = u.Percent / 100.0;
            ProgressText = Loc.S(u.Step);
            Raise(nameof(StatusText));
        });
        try
        {
            var client = new FeedbackClient(AppInfo.LicenseServerUrl);
            // The server address comes from `AppInfo.LicenseServerUrl`; cancelling `_stop` through
            // `StopCommand` aborts the upload.
            var result = await client.SubmitAsync(package, progress, _stop.Token);
            AuditLog.Info("device-feedback", $"Sent device feedback {result} ({package.Bytes.Length} bytes).");
            return result;
        }
        catch (OperationCanceledException)
        {
            ErrorText = Loc.T("Stopped. The package is kept and can be sent later.");
            return null;
        }
        catch (FeedbackException ex)
        {
            ErrorText = Loc.F("Not sent: {0}", UiError.Text(ex));
            AuditLog.Warning("device-feedback", "Sending failed: " + ex.Message);
            return null;
        }
        finally
        {
            IsRunning = false;
            ProgressText = "";
            Raise(nameof(StatusText));
            // The outbox count is read again after every attempt, whether it succeeded or not, so
            // the unsent badge stays current.
            RefreshUnsent();
        }
    }

    // ------------------------------------------ unsent packages and past submissions

    public int UnsentCount { get => _unsentCount; private set { if (Set(ref _unsentCount, value)) { Raise(nameof(HasUnsent)); Raise(nameof(UnsentText)); } } }
    public bool HasUnsent => UnsentCount > 0;
    public string UnsentText => Loc.F("Unsent Packages: {0}", UnsentCount);

    private void RefreshUnsent()
    {
        // An I/O failure while reading the outbox shows zero unsent packages instead of an error.
        try { UnsentCount = FeedbackClient.PendingInOutbox().Count; }
        catch (IOException) { UnsentCount = 0; }
    }

    private async Task SendUnsentAsync()
    {
        if (!await DemoMode.EnsureAsync(ProductFeature.DeviceFeedback)) return;
        // Each upload goes through `UploadAsync`, so each one switches `IsRunning` and replaces
        // `_stop`, and Stop cancels only the package currently being sent.
        foreach (var package in FeedbackClient.PendingInOutbox())
        {
            if (await UploadAsync(package) is null) break;     // a failure is shown and the rest stay for later
        }
        // Runs even when the loop stopped early, so packages that were already sent show in the
        // history.
        await RefreshHistoryAsync();
    }

    public bool HasHistory => History.Count > 0;
    public string HistoryText { get => _historyText; private set => Set(ref _historyText, value); }

    public async Task RefreshHistoryAsync()
    {
        // History is never fetched in demo mode or when the feature is not allowed; the list and
        // its text then stay as they were.
        if (!DemoMode.Allows(ProductFeature.DeviceFeedback) || DemoMode.IsDemo) return;
        try
        {
            var items = await new FeedbackClient(AppInfo.LicenseServerUrl).HistoryAsync();
            // The list is only cleared after a fetch succeeds, so a `FeedbackException` keeps the
            // previous rows and shows the error in `HistoryText` instead.
            History.Clear();
            foreach (var item in items) History.Add(new FeedbackHistoryRow(item));
            HistoryText = History.Count == 0 ? Loc.T("No submissions yet.") : "";
        }
        catch (FeedbackException ex)
        {
            HistoryText = UiError.Text(ex);
        }
        // Raised on both paths, since `History` changes do not raise `HasHistory` by themselves.
        Raise(nameof(HasHistory));
    }

    // ------------------------------------------ compatibility definitions

    public string DefinitionsText
    {
        get => _definitionsText;
        private set => Set(ref _definitionsText, value);
    }

    private void ShowDefinitions()
    {
        var d = CompatDefinitionStore.Shared.Current;
        // A definitions version of 0 is treated as "nothing downloaded"; any other version shows
        // with its number of formats.
        DefinitionsText = d.Version == 0
            ? Loc.T("No compatibility definitions downloaded yet.")
            : Loc.F("Version {0} in use · {1} formats", d.Version, d.Formats.Count);
    }

    public async Task CheckDefinitionsAsync(bool manual)
    {
        // The local state is shown first, so the text is filled even when the update below is
        // skipped in demo mode.
        ShowDefinitions();
        if (!DemoMode.Allows(ProductFeature.DeviceFeedback) || DemoMode.IsDemo) return;
        try
        {
            var before = CompatDefinitionStore.Shared.Current.Version;
            // The version is compared before and after the update; a change is written to the
            // audit log.
            var after = await CompatDefinitionStore.Shared.UpdateAsync(new FeedbackClient(AppInfo.LicenseServerUrl), AppInfo.VersionText);
            if (after != before) AuditLog.Info("device-feedback", $"Compatibility definitions {before} -> {after}.");
            ShowDefinitions();
            // "Up to date" is only added when the user started the check and the version did not
            // change, so automatic checks stay quiet.
            if (manual && after == before) DefinitionsText = DefinitionsText + " · " + Loc.T("Up to date.");
        }
        catch (Exception ex) when (ex is FeedbackException or InvalidDataException or IOException or UnauthorizedAccessException)
        {
            // A failed update is logged and never blocks collection.
            AuditLog.Warning("device-feedback", "Definitions update refused or failed: " + ex.Message);
            // Automatic checks only write to the log; the reason is shown in the text only for a
            // manual check.
            if (manual) DefinitionsText = DefinitionsText + " · " + Loc.F("Not updated: {0}", UiError.Text(ex));
        }
    }

    /// <summary>Runs when the page is shown; the history is fetched at most once per visit.</summary>
    public async Task OnShownAsync()
    {
        // These local refreshes run on every call, so sources, the unsent count and the
        // definitions text are current each time the page appears.
        EnsureSelection();
        RefreshUnsent();
        ShowDefinitions();
        // Once `_shownOnce` is set, nothing in this class clears it, so on this instance the
        // network fetches of history and definitions only run on the first call.
        if (_shownOnce) return;
        _shownOnce = true;
        await RefreshHistoryAsync();
        await CheckDefinitionsAsync(manual: false);
    }

    /// <summary>
    /// Set by the first `OnShownAsync` call and never reset in this class.
    /// </summary>
    private bool _shownOnce;

    /// <summary>
    /// Adds one label and value row to `Summary`, which is the table on the review page.
    /// </summary>
    private void Add(string label, string value) => Summary.Add(new KeyValuePair<string, string>(label, value));
}
