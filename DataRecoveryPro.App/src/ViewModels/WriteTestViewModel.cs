/*
 * Runs a destructive write-and-read-back test on one physical disk and turns its report into the
 * text, stats, surface map and speed bars the page binds to. Selection, the mode and the
 * "understood" tick gate StartCommand through CanTick and CanStart, and any change of disk clears
 * the tick. StartAsync checks demo mode, other drive jobs and the user's confirmation on the UI
 * thread. It then re-checks the live disk and runs WriteVerifyTest on a worker thread, feeding
 * progress back through a Progress callback. ShowResult picks one verdict from the report and
 * refills every result collection; the screen tour also calls it with a sample report.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Windows.Input;
using DataRecoveryPro.App.Localization;
using DataRecoveryPro.App.Services;
using DataRecoveryPro.Core.Cloning;
using DataRecoveryPro.Core.Devices;
using DataRecoveryPro.Core.Diagnosis;
using DataRecoveryPro.Core.Diagnostics;
using DataRecoveryPro.Core.Licensing;
using DataRecoveryPro.Core.Safety;

namespace DataRecoveryPro.App.ViewModels;

/// <summary>
/// A test that erases the whole disk: every block it covers is written, then read
/// back. It has to be ticked and confirmed, and before the first write the live
/// disk is checked again against the one that was confirmed.
/// </summary>
public sealed class WriteTestViewModel : ObservableObject
{
    private readonly MainViewModel _shell;
    private CancellationTokenSource? _stop;
    /// <summary>
    /// Disk number of the last non-null selection, kept so the same disk can be picked again after
    /// the disk list is rebuilt.
    /// </summary>
    private int? _chosenNumber;
    private DiskViewModel? _selectedDisk;
    private WriteTestMode _mode;
    private bool _understood;
    private bool _isRunning;
    private double _progress;
    private bool _hasResult;
    private string _stage = "";
    private string _progressText = "";
    private string _errorText = "";
    private string _headline = "";
    private string _verdict = "";
    private string _verdictBrushKey = "SuccessBrush";
    private string _verdictLabel = "";

    public WriteTestViewModel(MainViewModel shell)
    {
        _shell = shell;

        // The can-execute delegate reads CanStart, so the command is only enabled once a disk
        // without a refusal is selected, the tick is set and nothing is running.
        StartCommand = new RelayCommand(async _ => await StartAsync(), _ => CanStart);
        // Cancelling only signals the token handed to the test in WriteTestOptions; the run ends
        // and is cleaned up in StartAsync's finally block.
        StopCommand = new RelayCommand(_ => _stop?.Cancel(), _ => IsRunning);
        OpenDiskManagementCommand = new RelayCommand(_ => OpenDiskManagement());

        // Each refresh of the shell's disk list can drop the selected disk, so selection is
        // re-resolved on every change.
        _shell.Disks.CollectionChanged += (_, _) => EnsureSelection();
    }

    public ObservableCollection<DiagnosisStat> Stats { get; } = new();
    public ObservableCollection<SurfaceCellView> MapCells { get; } = new();
    public ObservableCollection<SpeedBarView> WriteBars { get; } = new();
    public ObservableCollection<SpeedBarView> ReadBars { get; } = new();

    public ICommand StartCommand { get; }
    public ICommand StopCommand { get; }
    public ICommand OpenDiskManagementCommand { get; }

    public ObservableCollection<DiskViewModel> Disks => _shell.Disks;

    /// <summary>Someone has to be looking at a disk to erase it.</summary>
    public void EnsureSelection()
    {
        // The current choice is kept while it is still one of the listed disks, so a refresh does
        // not move the user to another disk.
        if (SelectedDisk is not null && Disks.Contains(SelectedDisk))
        {
            return;
        }

        // A remembered choice first, then the first external disk that may be tested.
        var remembered = _chosenNumber is { } number
            ? Disks.FirstOrDefault(d => d.Number == number) : null;

        // Falls back to the first external disk the guard accepts; if there is none, the selection
        // becomes null and nothing can be started.
        SelectedDisk = remembered
            ?? Disks.FirstOrDefault(d => d.IsExternal && Refusal(d) is null);
    }

    public DiskViewModel? SelectedDisk
    {
        get => _selectedDisk;
        set
        {
            // Set returns false when the value is unchanged, so re-selecting the same disk keeps
            // the tick.
            if (!Set(ref _selectedDisk, value))
            {
                return;
            }

            if (value is not null)
            {
                // A null selection leaves the remembered number alone, so EnsureSelection can
                // return to that disk if it reappears.
                _chosenNumber = value.Number;
            }

            // The tick confirms one specific disk, so any change of disk clears it and the user
            // has to confirm again.
            Understood = false;
            Raise(nameof(RefusalText));
            Raise(nameof(HasRefusal));
            Raise(nameof(UnderstoodText));
            RaiseCanStart();
        }
    }

    /// <summary>
    /// Returns a reason the disk may not be tested, or null when it may; the environment describes
    /// this PC, including the app's own folder and its data folder.
    /// </summary>
    private static string? Refusal(DiskViewModel disk) =>
        WriteTestGuard.Refusal(disk.Model, WriteTestEnvironment.ThisPc(
            AppContext.BaseDirectory, UpdateService.DataFolder));

    /// <summary>
    /// Empty rather than null, so HasRefusal can test the length and the view can bind to it
    /// directly.
    /// </summary>
    public string RefusalText => SelectedDisk is { } disk ? Refusal(disk) ?? "" : "";
    public bool HasRefusal => RefusalText.Length > 0;

    public WriteTestMode Mode
    {
        get => _mode;
        set
        {
            if (!Set(ref _mode, value))
            {
                return;
            }

            Raise(nameof(IsSample));
            Raise(nameof(IsFull));
            Raise(nameof(ModeHint));
        }
    }

    public bool IsSample
    {
        get => Mode == WriteTestMode.Quick;
        // Setting false is ignored, so a radio button being unchecked cannot change the mode; only
        // the button being checked sets it.
        set { if (value) Mode = WriteTestMode.Quick; }
    }

    public bool IsFull
    {
        get => Mode == WriteTestMode.Full;
        set { if (value) Mode = WriteTestMode.Full; }
    }

    public string ModeHint => Mode == WriteTestMode.Full
        ? "Every sector is written, then every sector is read back. Hours on a large drive; the most thorough test, and the surest way to find a card that holds less than it claims."
        : "About 5 minutes. Blocks spread evenly over the whole drive are written, then read back. Enough to catch most fake-capacity cards and widespread damage.";

    public bool Understood
    {
        get => _understood;
        set { if (Set(ref _understood, value)) RaiseCanStart(); }
    }

    public string UnderstoodText => SelectedDisk is { } disk
        ? Loc.F("I understand that everything on Disk {0} ({1}, {2}) will be erased",
            disk.Number, disk.Title, disk.CapacityText)
        : Loc.T("Choose a disk first.");

    /// <summary>
    /// The tick box is usable only when a disk is chosen, the guard has no objection and no test is
    /// running.
    /// </summary>
    public bool CanTick => SelectedDisk is not null && !HasRefusal && !IsRunning;
    public bool CanStart => CanTick && Understood;

    private void RaiseCanStart()
    {
        Raise(nameof(CanTick));
        Raise(nameof(CanStart));
        // The UI is asked to re-query can-execute, so the Start and Stop buttons follow these
        // changes without waiting for other input.
        CommandManager.InvalidateRequerySuggested();
    }

    public bool IsRunning
    {
        get => _isRunning;
        private set
        {
            if (!Set(ref _isRunning, value))
            {
                return;
            }

            Raise(nameof(IsIdle));
            RaiseCanStart();
        }
    }

    public bool IsIdle => !IsRunning;
    public double Progress { get => _progress; private set => Set(ref _progress, value); }
    public string Stage { get => _stage; private set => Set(ref _stage, value); }
    public string ProgressText { get => _progressText; private set => Set(ref _progressText, value); }
    /// <summary>
    /// Stage holds an untranslated key, and this translates it; the progress callback raises
    /// StatusText itself because changing Stage does not.
    /// </summary>
    public string StatusText => Loc.T(Stage);

    public string ErrorText
    {
        get => _errorText;
        private set { if (Set(ref _errorText, value)) Raise(nameof(HasError)); }
    }

    public bool HasError => ErrorText.Length > 0;

    private async Task StartAsync()
    {
        // Re-checked here because the command can run while CanStart is false, for example when
        // triggered directly from code.
        if (SelectedDisk is not { } disk || !CanStart)
        {
            return;
        }

        if (!await DemoMode.EnsureAsync(ProductFeature.DriveTest))
        {
            return;
        }

        // Returns the name of another running drive job, or null; only one job may use the drives
        // at a time.
        var otherJob = _shell.DriveJobRunning();
        if (otherJob is not null)
        {
            ErrorText = Loc.F("{0} is running. Let it finish, or stop it, before testing a disk by writing to it.", Loc.T(otherJob));
            return;
        }

        // What was confirmed, to be checked against the live disk before the first write.
        var confirmed = TargetIdentity.Of(disk.Model);

        // Returning early before any state changes leaves the page exactly as it was when the user
        // cancels.
        if (!await DialogService.ConfirmAsync(new ConfirmRequest
        {
            Title = Loc.F("Erase Disk {0} And Test It?", disk.Number),
            Message = Loc.F("Everything on {0} ({1}) will be erased: every file and every partition.",
                disk.Title, disk.CapacityText),
            Consequence = Loc.T("Nothing erased by this test can be recovered afterwards, by DRE Pro or by anything else. When it finishes, the disk is left empty, ready to be set up again."),
            PrimaryText = Loc.T("Erase And Test"),
            CancelText = Loc.T("Cancel"),
            IsDanger = true,
            Glyph = MahApps.Metro.IconPacks.PackIconMaterialKind.HarddiskRemove,
        }))
        {
            return;
        }

        ErrorText = "";
        HasResult = false;
        IsRunning = true;
        Progress = 0;
        Stage = "Preparing…";
        ProgressText = "";
        // Created per run and disposed in the finally block; StopCommand reaches it through _stop.
        _stop = new CancellationTokenSource();

        // Progress is constructed on the UI thread, so its callback is posted back there and may
        // set bound properties directly.
        var options = new WriteTestOptions
        {
            Mode = Mode,
            Cancellation = _stop.Token,
            Progress = new Progress<WriteTestProgress>(p =>
            {
                Progress = p.Fraction;
                Stage = p.Stage;
                ProgressText = Loc.F("{0:N0} blocks written · {1:N0} read back · {2:N0} problems · {3}",
                    p.BlocksWritten, p.BlocksVerified, p.Problems, Clock(p.Elapsed));
                Raise(nameof(StatusText));
            }),
        };

        // Number and sector size are read here, on the UI thread, so the worker never touches the
        // view model; 512 is used when the disk does not report a sector size.
        var number = disk.Number;
        var sectorSize = disk.Model.BytesPerSector ?? 512;
        // Paired with Release in the finally block, so it is released however the run ends.
        PowerManagement.Acquire();
        AuditLog.Warning("write-test",
            $"Write test confirmed for Disk {number} ({Mode}); the disk is being erased.");

        try
        {
            var report = await Task.Run(() =>
            {
                // The disk as it is now, not as it was when the page was opened.
                var now = new DeviceEnumerator().EnumerateDisks()
                    .FirstOrDefault(d => d.Number == number);
                // The disk is enumerated again on the worker; a changed identity, or a disk that
                // is gone, throws before the target is opened, so nothing is written.
                if (confirmed.Mismatch(now) is { } changed)
                {
                    throw new InvalidOperationException(
                        Loc.F("Disk {0} is no longer the disk you confirmed ({1}). Nothing was written.", number, changed));
                }

                // The guard runs again on the live disk, since its state may have changed while
                // the dialog was open.
                if (WriteTestGuard.Refusal(now, WriteTestEnvironment.ThisPc(
                        AppContext.BaseDirectory, UpdateService.DataFolder)) is { } stillRefused)
                {
                    throw new InvalidOperationException(
                        Loc.T(stillRefused) + " " + Loc.T("Nothing was written."));
                }

                // The target is disposed when the lambda returns, both after a normal finish and
                // after an exception thrown by the test.
                using var target = PhysicalDiskTarget.Open(number, sectorSize);
                return WriteVerifyTest.Run(target, options);
            });

            ShowResult(report);
        }
        catch (Exception ex)
        {
            AuditLog.Error("write-test", $"The write test on Disk {number} could not run: {ex.Message}");
            // Every failure, including the two identity checks above, ends up in ErrorText and the
            // audit log; no result is shown.
            ErrorText = UiError.Text(ex, "app");
        }
        finally
        {
            PowerManagement.Release();
            _stop.Dispose();
            _stop = null;
            IsRunning = false;
            // Clearing the tick means a second run needs a fresh confirmation; the device refresh
            // picks up the disk's new, empty layout.
            Understood = false;
            _shell.RefreshDevicesCommand.Execute(null);
        }
    }

    /// <summary>
    /// Hours appear only from one hour up: 75 minutes shows as 1:15:00, and 95 seconds as 1:35.
    /// </summary>
    private static string Clock(TimeSpan span) =>
        span.TotalHours >= 1 ? span.ToString(@"h\:mm\:ss") : span.ToString(@"m\:ss");

    public bool HasResult { get => _hasResult; private set => Set(ref _hasResult, value); }
    public string Headline { get => _headline; private set => Set(ref _headline, value); }
    public string Verdict { get => _verdict; private set => Set(ref _verdict, value); }
    public string VerdictBrushKey { get => _verdictBrushKey; private set => Set(ref _verdictBrushKey, value); }
    public string VerdictLabel { get => _verdictLabel; private set => Set(ref _verdictLabel, value); }

    private string _writeRangeText = "";
    private string _readRangeText = "";
    public string WriteRangeText { get => _writeRangeText; private set => Set(ref _writeRangeText, value); }
    public string ReadRangeText { get => _readRangeText; private set => Set(ref _readRangeText, value); }

    private string _afterText = "";
    public string AfterText { get => _afterText; private set => Set(ref _afterText, value); }

    private void ShowResult(WriteTestReport r)
    {
        var size = DestinationGuard.FormatBytes(r.Capacity);

        // Verdicts are checked in order: fake capacity wins over counted problems, problems win
        // over a stop, and only a run with blocks written, no problems and no cancellation counts
        // as passed.
        if (r.LooksFakeCapacity)
        {
            VerdictLabel = "Fake Capacity";
            VerdictBrushKey = "DangerBrush";
            Headline = "This Drive Holds Less Than It Claims";
            Verdict = r.RealCapacity is { } real
                ? Loc.F("It reports {0}, but only about {1} actually keeps what is written to it. Do not store anything you need on it; a drive like this loses files without warning. If it is new, ask the seller for a refund.", size, DestinationGuard.FormatBytes(real))
                : Loc.F("It reports {0}, but writes past some point land on earlier data or are lost. Do not store anything you need on it.", size);
        }
        else if (r.Problems > 0)
        {
            VerdictLabel = "Problems Found";
            VerdictBrushKey = "DangerBrush";
            Headline = "This Drive Did Not Keep What Was Written To It";
            Verdict = Loc.F("{0:N0} of {1:N0} blocks could not be written, could not be read back, or came back different. Do not trust this drive with data you need.", r.Problems, r.BlocksWritten)
                      + (r.End == WriteTestEnd.TooManyErrors ? " " + Loc.T("The test stopped after repeated errors, rather than wear the drive further.") : "");
        }
        else if (r.End == WriteTestEnd.Cancelled || r.BlocksWritten == 0)
        {
            VerdictLabel = "Stopped";
            VerdictBrushKey = "TextSecondaryBrush";
            Headline = "The Test Was Stopped";
            Verdict = Loc.F("{0:N0} blocks were written and read back before it stopped, all correctly. That is too little to judge the whole drive.", r.BlocksVerified);
        }
        else
        {
            VerdictLabel = "No Problems Found";
            VerdictBrushKey = "SuccessBrush";
            Headline = "Every Block Came Back Exactly As Written";
            Verdict = r.Mode == WriteTestMode.Full
                ? Loc.F("All {0} were written and read back without an error. The drive holds what it claims.", size)
                : Loc.F("{0:N0} blocks spread over all {1} were written and read back without an error. A full test checks every sector.", r.BlocksVerified, size);
        }

        Stats.Clear();
        Stats.Add(new DiagnosisStat("Test", Loc.T(r.Mode == WriteTestMode.Full ? "Every Sector" : "Spread Sample")));
        Stats.Add(new DiagnosisStat("Result", Loc.T(r.End switch
        {
            WriteTestEnd.TimeLimit => "Time Limit Reached",
            WriteTestEnd.Cancelled => "Stopped Early",
            WriteTestEnd.TooManyErrors => "Stopped After Repeated Errors",
            _ => "Complete",
        }), IsConcern: r.End == WriteTestEnd.TooManyErrors));
        Stats.Add(new DiagnosisStat("Reported Size", size));
        if (r.RealCapacity is { } realSize)
        {
            Stats.Add(new DiagnosisStat("Real Size, About", DestinationGuard.FormatBytes(realSize), IsConcern: true));
        }

        Stats.Add(new DiagnosisStat("Blocks Written", r.BlocksWritten.ToString("N0")));
        // Blocks counted as verified still include those that came back wrong or misplaced; for
        // example, 1,000 verified with 3 wrong and 2 misplaced gives 995, and the result is
        // clamped so it never goes below zero.
        Stats.Add(new DiagnosisStat("Read Back Correctly", Math.Max(0, r.BlocksVerified - r.WrongData - r.Misplaced).ToString("N0")));
        Stats.Add(new DiagnosisStat("Write Failures", r.WriteFailures.ToString("N0"), IsConcern: r.WriteFailures > 0));
        Stats.Add(new DiagnosisStat("Read Failures", r.ReadFailures.ToString("N0"), IsConcern: r.ReadFailures > 0));
        // Wrong and misplaced blocks are shown together as one figure here.
        Stats.Add(new DiagnosisStat("Wrong Data Read Back", (r.WrongData + r.Misplaced).ToString("N0"), IsConcern: r.WrongData + r.Misplaced > 0));
        // Speed rows appear only when the report has a figure, so a run that stopped early may
        // show neither.
        if (r.WriteMegabytesPerSecond is { } ws)
        {
            Stats.Add(new DiagnosisStat("Write Speed", Loc.F("{0:N1} MB/s", ws)));
        }

        if (r.ReadMegabytesPerSecond is { } rs)
        {
            Stats.Add(new DiagnosisStat("Read Speed", Loc.F("{0:N1} MB/s", rs)));
        }

        Stats.Add(new DiagnosisStat("Time Taken", Clock(r.Duration)));

        // Each collection is cleared before refilling, so a second run or a tour sample replaces
        // the earlier result rather than adding to it.
        MapCells.Clear();
        foreach (var c in SurfaceViews.Cells(r.Map))
        {
            MapCells.Add(c);
        }

        WriteBars.Clear();
        foreach (var b in SurfaceViews.Bars(r.WriteSpeeds))
        {
            WriteBars.Add(b);
        }

        ReadBars.Clear();
        foreach (var b in SurfaceViews.Bars(r.ReadSpeeds))
        {
            ReadBars.Add(b);
        }

        WriteRangeText = SurfaceViews.RangeText(r.WriteSpeeds);
        ReadRangeText = SurfaceViews.RangeText(r.ReadSpeeds);

        // After this test the disk holds no usable partitions; say how to use it again.
        AfterText = r.Cleared
            ? Loc.T("The disk is now empty and has no partitions. To use it again, create a partition in Disk Management, or format it from File Explorer when Windows offers to.")
            : Loc.T("The start and end of the disk could not be cleared, so it may still hold test data. To use it again, delete its partitions and create a new one in Disk Management.");

        // Set last, so the result panel appears only after every field and collection has been
        // filled.
        HasResult = true;
    }

    private static void OpenDiskManagement()
    {
        try
        {
            // Shell execution is needed because diskmgmt.msc is a console file opened through its
            // file association, not an executable.
            Process.Start(new ProcessStartInfo("diskmgmt.msc") { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            // A failure is logged only; the page shows no error for it.
            AuditLog.Warning("write-test", "Disk Management could not be opened: " + ex.Message);
        }
    }

    // The screen tour fills the page in with a sample result rather than running a test.
    internal void ShowSampleForTour(WriteTestReport report) => ShowResult(report);
    /// <summary>
    /// Only hides the result panel; the sample's values stay until the next ShowResult.
    /// </summary>
    internal void ClearSampleForTour() => HasResult = false;
}
