/*
 * Lets the user pick a disk, shows whether Windows currently refuses writes to it, and sets or
 * removes that block through WriteBlocker. Choosing a disk clears the shown state and starts a
 * background read, and the result is kept only if the same disk is still chosen when it arrives.
 * Block and Unblock each run one change through ChangeAsync, which enumerates the disks again on a
 * worker thread, checks that the disk and its identity still match, and maps the engine's outcome
 * to a headline, tone and text. An in-use outcome turns on OfferForce, which enables Block Anyway;
 * that asks for confirmation and repeats the block with force. Setting IsBusy, State or OfferForce
 * re-raises CanBlock and CanUnblock and asks WPF to re-query every command's enabled state.
 */
namespace DataRecoveryPro.App.ViewModels;

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using DataRecoveryPro.Core.Cloning;
using DataRecoveryPro.Core.Devices;
using DataRecoveryPro.Core.Diagnosis;
using MahApps.Metro.IconPacks;

/// <summary>
/// The write block section: reads whether Windows refuses writes to a
/// chosen disk, and sets or removes that block.
/// </summary>
public sealed class WriteBlockViewModel : ObservableObject
{
    /// <summary>
    /// Supplies the disk list and the elevation flag; the constructor subscribes to changes in that
    /// list so the selection follows each rebuild.
    /// </summary>
    private readonly MainViewModel _shell;

    // The disk chosen, held as its number so a chosen disk can be found
    // again after the disk list is rebuilt.
    private int? _chosenNumber;
    private DiskViewModel? _selectedDisk;
    /// <summary>
    /// Null means no read has finished for the chosen disk yet, which the status shows as
    /// "Reading…" and which keeps Block disabled.
    /// </summary>
    private WriteBlockState? _state;
    private bool _isBusy;
    private bool _hasOutcome;
    /// <summary>
    /// True only after an in-use outcome; it gates BlockAnywayCommand.
    /// </summary>
    private bool _offerForce;
    /// <summary>
    /// Starts true, so a block is kept after a restart unless the user turns this off.
    /// </summary>
    private bool _keepAfterRestart = true;
    /// <summary>
    /// The volume names the last in-use outcome reported, named in the Block Anyway confirmation.
    /// </summary>
    private IReadOnlyList<string> _inUse = [];
    private string _outcomeHeadline = "";
    private string _outcomeText = "";
    /// <summary>
    /// One of the tone words that ShowOutcome and ShowStopped set: Info, Success, Warning or
    /// Danger.
    /// </summary>
    private string _outcomeTone = "Info";

    public WriteBlockViewModel(MainViewModel shell)
    {
        _shell = shell;
        // Each command's enabled rule is a property that RaiseCommands re-raises. The plain Block
        // button always passes force as false.
        BlockCommand = new RelayCommand(async _ => await BlockAsync(false), _ => CanBlock);
        BlockAnywayCommand = new RelayCommand(async _ => await BlockAnywayAsync(), _ => CanBlock && OfferForce);
        UnblockCommand = new RelayCommand(async _ => await UnblockAsync(), _ => CanUnblock);
        RefreshStateCommand = new RelayCommand(
            async _ => await ReadStateAsync(),
            _ => SelectedDisk is not null && !IsBusy);
        // Each change to the shell's disk list, including a full rebuild, runs EnsureSelection
        // again.
        _shell.Disks.CollectionChanged += (_, _) => EnsureSelection();
    }

    public ICommand BlockCommand { get; }

    public ICommand BlockAnywayCommand { get; }

    public ICommand UnblockCommand { get; }

    public ICommand RefreshStateCommand { get; }

    public ObservableCollection<DiskViewModel> Disks => _shell.Disks;

    public bool IsElevated => _shell.IsElevated;

    /// <summary>
    /// Keeps a disk selected: the one chosen before, found again by its
    /// number; else a disk that is already blocked; else an external disk
    /// that may be blocked.
    /// </summary>
    public void EnsureSelection()
    {
        // Keeps the current object only if the list still holds it. After a rebuild that replaced
        // it, the lookup below finds the new entry by number.
        if (SelectedDisk is not null && Disks.Contains(SelectedDisk))
        {
            return;
        }

        DiskViewModel? disk = _chosenNumber is { } number
            ? Disks.FirstOrDefault(d => d.Number == number)
            : null;
        // WriteBlocked is nullable, so a disk whose state is unknown does not count as blocked.
        // Each external disk is also run through Refusal, and the first one with no reason is
        // chosen.
        disk ??= Disks.FirstOrDefault(d => d.Model.WriteBlocked == true)
            ?? Disks.FirstOrDefault(d => d.IsExternal && Refusal(d) is null);
        // When nothing matches, this sets the selection to null, which shows the no-selection
        // view.
        SelectedDisk = disk;
    }

    /// <summary>The disk the block applies to.</summary>
    public DiskViewModel? SelectedDisk
    {
        get => _selectedDisk;
        set
        {
            // Set returns false when the value is unchanged, so choosing the same object again
            // neither re-reads the state nor clears it.
            if (!Set(ref _selectedDisk, value))
            {
                return;
            }

            // Only a change of disk number clears the last outcome. A rebuilt entry for the same
            // disk keeps it, and setting null keeps _chosenNumber so that EnsureSelection can find
            // the disk again.
            if (value is not null && value.Number != _chosenNumber)
            {
                _chosenNumber = value.Number;
                ClearOutcome();
            }

            Raise(nameof(RefusalText));
            Raise(nameof(HasRefusal));
            Raise(nameof(HasNoSelection));
            // The old disk's state must not stay on screen for the new one. Setting null also
            // disables Block and Unblock until the read returns.
            State = null;
            if (value is not null)
            {
                // Started without awaiting it, because a property setter cannot await.
                // ReadStateAsync drops the result if the selection has moved by then.
                _ = ReadStateAsync();
            }
        }
    }

    public bool HasNoSelection => SelectedDisk is null;

    /// <summary>
    /// Why the chosen disk cannot be blocked, or nothing.
    /// </summary>
    private static string? Refusal(DiskViewModel disk) =>
        WriteBlocker.Refusal(disk.Model, WriteTestEnvironment.ThisPc([
            AppContext.BaseDirectory,
            Services.UpdateService.DataFolder,
        ]));

    /// <summary>
    /// Recomputed on every read: the refusal environment is built again from the app and data
    /// folders each time. HasRefusal and CanBlock go through this property.
    /// </summary>
    public string RefusalText =>
        SelectedDisk is { } disk && Refusal(disk) is { } reason
            ? Localization.Loc.T(reason)
            : "";

    public bool HasRefusal => RefusalText.Length > 0;

    /// <summary>What Windows itself reports about this disk's writing.</summary>
    public WriteBlockState? State
    {
        get => _state;
        private set
        {
            // The dependent properties are raised even when Set reports no change.
            Set(ref _state, value);
            Raise(nameof(HasState));
            Raise(nameof(StatusLabel));
            Raise(nameof(StatusBrushKey));
            Raise(nameof(StateText));
            RaiseCommands();
        }
    }

    public bool HasState => State is not null;

    /// <summary>
    /// Arm order decides the label. A state that is On and also protected by the drive shows
    /// "Write-Blocked", and the last arm covers any status other than On, NotConfirmed or Off when
    /// the drive does not refuse writes itself.
    /// </summary>
    public string StatusLabel => State switch
    {
        { Status: WriteBlockStatus.On } => "Write-Blocked",
        { Status: WriteBlockStatus.NotConfirmed } => "Not Confirmed",
        { ProtectedByTheDrive: true } => "Locked By The Drive",
        { Status: WriteBlockStatus.Off } => "Not Blocked",
        null => "Reading…",
        _ => "State Not Read",
    };

    /// <summary>
    /// Uses the same arm order as StatusLabel, so the colour and the label always agree.
    /// </summary>
    public string StatusBrushKey => State switch
    {
        { Status: WriteBlockStatus.On } => "SuccessBrush",
        { Status: WriteBlockStatus.NotConfirmed } => "WarningBrush",
        { ProtectedByTheDrive: true } => "InfoBrush",
        _ => "TextSecondaryBrush",
    };

    /// <summary>
    /// NotConfirmed is split by Writable. If the disk reports true or nothing, the text blames the
    /// disk itself. Only when Writable is false does it list the volumes whose ReadOnly is false.
    /// </summary>
    public string StateText => State switch
    {
        { Status: WriteBlockStatus.On } blocked => blocked.Volumes.Count == 0
            ? Localization.Loc.F("Windows refuses every write to Disk {0}, from any program.", blocked.DiskNumber)
            : Localization.Loc.F(
                "Windows refuses every write to Disk {0}, from any program. Mounted read-only: {1}.",
                blocked.DiskNumber,
                VolumeNames(blocked.Volumes.Select(v => v.Name))),
        // The box is set, but Windows still reports the disk writable.
        { Status: WriteBlockStatus.NotConfirmed } @partial when @partial.Writable != false =>
            Localization.Loc.T("The read-only attribute is set, but the disk still reports itself writable. Do not rely on the block."),
        { Status: WriteBlockStatus.NotConfirmed } @partial =>
            Localization.Loc.F(
                "The disk refuses writes, but {0} is still mounted writable. Do not rely on the block until it shows read-only.",
                VolumeNames(@partial.Volumes.Where(v => v.ReadOnly == false).Select(v => v.Name))),
        { ProtectedByTheDrive: true } =>
            Localization.Loc.T("The drive itself refuses writes: a memory card's lock switch does this. DRE Pro's block is not set."),
        { Status: WriteBlockStatus.Off } =>
            Localization.Loc.T("Programs on this PC, Windows included, can write to this drive."),
        null => "",
        _ => Localization.Loc.T("The drive's state could not be read. Reading it needs administrator rights."),
    };

    /// <summary>Volume names said as letters, or a sentence for a volume with none.</summary>
    private static string VolumeNames(IEnumerable<string> names) =>
        string.Join(", ", names.Select(n => n.Length == 2 && n[1] == ':' ? n : Localization.Loc.T("A volume with no letter")));

    /// <summary>Reads the chosen disk's state on a thread of its own.</summary>
    private async Task ReadStateAsync()
    {
        DiskViewModel? disk = SelectedDisk;
        if (disk is null)
        {
            return;
        }

        // The number is taken before the await so the later check compares against the disk that
        // was actually read.
        int number = disk.Number;
        // Task.Run keeps the possibly slow query off the UI thread, and the code after the await
        // continues on the captured context.
        WriteBlockState state = await Task.Run(() => WriteBlocker.Read(number));

        // The selection may have moved while the disk was being asked.
        if (SelectedDisk?.Number == number)
        {
            State = state;
        }
    }

    /// <summary>Whether Windows is asked to keep the block after a restart.</summary>
    public bool KeepAfterRestart
    {
        get => _keepAfterRestart;
        set => Set(ref _keepAfterRestart, value);
    }

    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            // Changes are raised only on a real transition, and they also enable or disable the
            // commands, since each enabled rule tests IsBusy.
            if (!Set(ref _isBusy, value))
            {
                return;
            }

            Raise(nameof(IsIdle));
            RaiseCommands();
        }
    }

    public bool IsIdle => !IsBusy;

    /// <summary>
    /// Needs a state that has been read and is not already On. A NotConfirmed or Off state allows
    /// another attempt.
    /// </summary>
    public bool CanBlock => IsElevated
        && SelectedDisk is not null
        && !HasRefusal
        && !IsBusy
        && State is { } s
        && s.Status != WriteBlockStatus.On;

    /// <summary>
    /// The Unblock button's rule. Only a read-only attribute that is
    /// actually set can be cleared.
    /// </summary>
    public bool CanUnblock => IsElevated
        && SelectedDisk is not null
        && !IsBusy
        && State?.Attribute == true;

    private void RaiseCommands()
    {
        Raise(nameof(CanBlock));
        Raise(nameof(CanUnblock));
        // Raising the properties alone only updates bindings, while this call makes WPF ask every
        // ICommand's CanExecute again.
        CommandManager.InvalidateRequerySuggested();
    }

    /// <summary>
    /// Reachable only while OfferForce is true, so _inUse holds the volumes from the last in-use
    /// outcome.
    /// </summary>
    private async Task BlockAnywayAsync()
    {
        DiskViewModel? disk = SelectedDisk;
        if (disk is null)
        {
            return;
        }

        bool confirmed = await Services.DialogService.ConfirmAsync(new Services.ConfirmRequest
        {
            Title = Localization.Loc.F("Block Disk {0} Anyway?", disk.Number),
            Message = Localization.Loc.F(
                "{0} is open in another program. Blocking anyway closes that program's files on it.",
                VolumeNames(_inUse)),
            Consequence = Localization.Loc.T("Anything those programs have not saved yet cannot be saved to this drive any more. Save and close what you can first."),
            PrimaryText = Localization.Loc.T("Block Anyway"),
            CancelText = Localization.Loc.T("Cancel"),
            IsDanger = true,
            Glyph = PackIconMaterialKind.Lock,
        });
        // On cancel nothing changes: OfferForce and the last outcome stay as they were.
        if (confirmed)
        {
            await BlockAsync(true);
        }
    }

    /// <summary>
    /// Block and Unblock share ChangeAsync. Only blocking can pass force.
    /// </summary>
    private Task BlockAsync(bool force) => ChangeAsync(true, force);

    private async Task UnblockAsync()
    {
        DiskViewModel? disk = SelectedDisk;
        if (disk is null)
        {
            return;
        }

        // Unblocking always asks for confirmation first and never forces.
        bool confirmed = await Services.DialogService.ConfirmAsync(new Services.ConfirmRequest
        {
            Title = Localization.Loc.F("Remove The Block From Disk {0}?", disk.Number),
            Message = Localization.Loc.T("Every program on this PC, Windows included, will be able to write to this drive again. Windows may write to it as soon as the block is off."),
            Consequence = Localization.Loc.T("A program reading a file on it has to open the file again."),
            PrimaryText = Localization.Loc.T("Remove Block"),
            CancelText = Localization.Loc.T("Cancel"),
            Glyph = PackIconMaterialKind.LockOpenVariant,
        });
        if (confirmed)
        {
            await ChangeAsync(false, false);
        }
    }

    /// <summary>
    /// Carries out one change. The engine calls run on a thread of their
    /// own; the outcome is put where the view shows it.
    /// </summary>
    private async Task ChangeAsync(bool block, bool force)
    {
        DiskViewModel? disk = SelectedDisk;
        if (disk is null)
        {
            return;
        }

        // The disk as chosen, so the change can check it is still the same one.
        var chosen = new TargetIdentity(disk.Number, disk.SizeBytes, disk.LogicalSectorBytes);
        // Captured on the UI thread along with chosen and number, so the worker reads no
        // view-model state.
        bool persist = KeepAfterRestart;
        int number = disk.Number;

        // Disables all four commands for the duration: Block, Block Anyway and Unblock through
        // CanBlock and CanUnblock, and Refresh through its own IsBusy test.
        IsBusy = true;
        WriteBlockOutcome outcome;
        try
        {
            outcome = await Task.Run(() =>
            {
                // Enumerated again, on this thread: the disk must still be
                // exactly the one chosen.
                PhysicalDisk actual = new DeviceEnumerator().EnumerateDisks()
                    .FirstOrDefault(d => d.Number == number);
                if (chosen.Mismatch(actual) is { } problem)
                {
                    // Whatever mismatch is reported, the same message is thrown, and it becomes
                    // the "Nothing Was Changed" text through the catch below.
                    throw new InvalidOperationException(Localization.Loc.F(
                        "Disk {0} is no longer the disk you chose. Nothing was changed: choose it again.",
                        number));
                }

                // A disk this PC cannot do without is refused.
                if (block
                    && WriteBlocker.Refusal(actual, WriteTestEnvironment.ThisPc([
                        AppContext.BaseDirectory,
                        Services.UpdateService.DataFolder,
                    ])) is { } reason)
                {
                    throw new InvalidOperationException(
                        Localization.Loc.T(reason) + " " + Localization.Loc.T("Nothing was changed."));
                }

                // Passes the persist flag as it was when the change began, even if the user
                // toggles it while the change is running.
                return block
                    ? WriteBlocker.Block(actual, persist: persist, force: force)
                    : WriteBlocker.Unblock(actual);
            });
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or IOException
            or UnauthorizedAccessException or OperationCanceledException)
        {
            // After a failure the disk may be partly changed, so the real state is read again
            // while the message is shown.
            _ = ReadStateAsync();
            ShowStopped(ex.Message);
            IsBusy = false;
            return;
        }

        // The disk may have vanished while the calls ran.
        if (SelectedDisk?.Number == number)
        {
            // If the selection moved during the change, this outcome is not shown, because the
            // setter has already cleared the display and started a read for the new disk.
            _ = ReadStateAsync();
            ShowOutcome(outcome, block);
        }

        // Reached on both success paths, and the catch resets IsBusy itself before returning.
        IsBusy = false;
    }

    // What the last change recorded. Cleared by choosing another disk,
    // because then it no longer describes anything.
    public bool HasOutcome
    {
        get => _hasOutcome;
        private set => Set(ref _hasOutcome, value);
    }

    public string OutcomeHeadline
    {
        get => _outcomeHeadline;
        private set => Set(ref _outcomeHeadline, value);
    }

    public string OutcomeText
    {
        get => _outcomeText;
        private set => Set(ref _outcomeText, value);
    }

    public string OutcomeTone
    {
        get => _outcomeTone;
        private set => Set(ref _outcomeTone, value);
    }

    public bool OfferForce
    {
        get => _offerForce;
        private set
        {
            if (Set(ref _offerForce, value))
            {
                RaiseCommands();
            }
        }
    }

    private void ClearOutcome()
    {
        HasOutcome = false;
        OfferForce = false;
        _inUse = [];
    }

    /// <summary>A change the calls themselves refused, caught at the call site.</summary>
    private void ShowStopped(string text)
    {
        // Used for exceptions thrown at the call site, such as a mismatch or a refusal, rather
        // than for problems the engine reports in its outcome.
        OutcomeHeadline = "Nothing Was Changed";
        OutcomeText = text;
        OutcomeTone = "Danger";
        HasOutcome = true;
    }

    private void ShowOutcome(WriteBlockOutcome outcome, bool block)
    {
        // Volumes may be null, which gives an empty list. For example, the names "E:" and "Data"
        // become "E:, A volume with no letter".
        string volumes = VolumeNames(outcome.Volumes ?? []);
        (OutcomeHeadline, OutcomeTone) = outcome.Problem switch
        {
            WriteBlockProblem.None => (
                block ? "Writes Are Blocked" : "The Block Is Off",
                "Success"),
            WriteBlockProblem.InUse => (
                "Nothing Was Changed",
                outcome.Problem == WriteBlockProblem.InUse ? "Warning" : "Danger"),
            WriteBlockProblem.VolumeNotPrepared or WriteBlockProblem.Refused => (
                "Nothing Was Changed",
                "Danger"),
            WriteBlockProblem.DriveRefusesWrites => ("The Block Is Off", "Info"),
            _ => ("Not Confirmed", "Warning"),
        };
        // None is split by the block flag, and for a block, by KeepAfterRestart. KeepAfterRestart
        // is read here at the end of the change, not at its start. A problem not listed here falls
        // back to the engine's Failure text, or to an empty string.
        OutcomeText = outcome.Problem switch
        {
            WriteBlockProblem.None when block => KeepAfterRestart
                ? Localization.Loc.T("Confirmed by Windows: the disk refuses writes and every volume on it is read-only. Windows was asked to keep the block after a restart. If the drive is unplugged and plugged in again, check its state here before using it: Windows may drop the block.")
                : Localization.Loc.T("Confirmed by Windows: the disk refuses writes and every volume on it is read-only, until the PC restarts. If the drive is unplugged and plugged in again, check its state here before using it: Windows may drop the block."),
            WriteBlockProblem.None => Localization.Loc.T("Confirmed by Windows: the disk accepts writes again."),
            WriteBlockProblem.InUse => Localization.Loc.F(
                "{0} is in use by another program (an open File Explorer window counts). Close it, then try again, or choose Block Anyway.",
                volumes),
            WriteBlockProblem.VolumeNotPrepared => Localization.Loc.F(
                "{0} could not be prepared. Close any program using it, then try again.",
                volumes),
            WriteBlockProblem.Refused => Localization.Loc.T("Windows refused the change. Close any program using the drive and try again, or restart the PC and try again."),
            WriteBlockProblem.DiskStillWritable => Localization.Loc.T("Windows accepted the setting, but the disk still reports itself writable. This drive may not support the block, so do not rely on it."),
            WriteBlockProblem.VolumeStillWritable => Localization.Loc.F(
                "The disk refuses writes, but {0} is still mounted writable. Do not rely on the block until it shows read-only.",
                volumes),
            WriteBlockProblem.StillBlocked => Localization.Loc.T("Windows accepted the change, but the disk still reports itself read-only."),
            WriteBlockProblem.DriveRefusesWrites => Localization.Loc.T("The block is off, but the drive itself refuses writes. A memory card's lock switch does this."),
            _ => outcome.Failure ?? "",
        };
        // Kept for the Block Anyway confirmation. Every other outcome replaces it, usually with an
        // empty list.
        _inUse = outcome.InUse ?? [];
        // Any outcome other than InUse hides Block Anyway again.
        OfferForce = outcome.Problem == WriteBlockProblem.InUse;
        HasOutcome = true;
    }

    // For the guided tour: what the section shows once a disk has been
    // reported write-blocked, without blocking one.
    internal void ShowSampleForTour()
    {
        // A made-up state that never touches WriteBlocker. With no disk selected it uses a fixed
        // disk number.
        State = new WriteBlockState(
            SelectedDisk?.Number ?? 2,
            Attribute: true,
            Writable: false,
            Volumes: [new VolumeBlockState(@"E:", true)]);
        // Shows the success outcome as a real block would, worded for the current KeepAfterRestart
        // setting. OfferForce goes off because the problem is None.
        ShowOutcome(
            new WriteBlockOutcome(true, State, [], null, WriteBlockProblem.None, null, null),
            block: true);
    }

    internal void ClearSampleForTour()
    {
        // Removes the sample outcome and state, then reads the real state. With no disk selected
        // the read returns at once and the status stays "Reading…".
        ClearOutcome();
        State = null;
        _ = ReadStateAsync();
    }
}
