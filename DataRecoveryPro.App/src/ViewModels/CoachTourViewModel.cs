/*
 * Runs a four-step guided tour. Each step names a target key and a side, and the class tracks
 * whether the tour is open and which step is current. The Next, Back and Close commands move the
 * step index, which is always clamped to the step list. Every index change re-raises the derived
 * display properties and fires StepChanged. Closing marks the tour as seen in the app settings and
 * saves them, so ShowOnLaunch skips it afterwards.
 */
using System.Windows.Input;
using DataRecoveryPro.App.Controls;
using DataRecoveryPro.App.Localization;
using DataRecoveryPro.App.Services;

namespace DataRecoveryPro.App.ViewModels;

public sealed record CoachStep(int Number, string Title, string Text, string TargetKey, CoachSide Side);

/// <summary>
/// Drives the four-step orientation built from real controls instead of static screenshots.
/// </summary>
public sealed class CoachTourViewModel : ObservableObject
{
    private bool _isOpen;
    private int _stepIndex;

    public IReadOnlyList<CoachStep> Steps { get; } =
    [
        new(1, "Recover Your Data From This Computer", "Start here. Every drive in this PC is listed, and nothing is written to the one you pick.", "Nav.Locations", CoachSide.Right),
        new(2, "Pick The Drive The Files Were On", "Each card shows how full the drive is. Click one to see its partitions before you scan.", "Locations.Drives", CoachSide.Below),
        new(3, "Or Start From A Folder", "The Desktop, the Recycle Bin, any folder, or a disk image you saved earlier.", "Locations.QuickAccess", CoachSide.Below),
        new(4, "Everything Else Lives Here", "Disk imaging, saved scans, your licence, settings, updates and help.", "Header.More", CoachSide.Below)
    ];

    public CoachTourViewModel()
    {
        NextCommand = new RelayCommand(_ =>
        {
            // On the last step, Next closes the tour instead of advancing. With four steps, the
            // fourth Next click closes it.
            if (StepIndex < Steps.Count - 1) StepIndex++; else Close();
        });
        // Back is disabled on the first step, and the clamp in StepIndex also stops a decrement
        // from going below zero.
        BackCommand = new RelayCommand(_ => StepIndex--, _ => StepIndex > 0);
        CloseCommand = new RelayCommand(_ => Close());
    }

    public ICommand NextCommand { get; }
    public ICommand BackCommand { get; }
    public ICommand CloseCommand { get; }

    public bool IsOpen
    {
        get => _isOpen;
        private set
        {
            // StepChanged fires only when the open state actually changes.
            if (Set(ref _isOpen, value)) StepChanged?.Invoke();
        }
    }

    public int StepIndex
    {
        get => _stepIndex;
        set
        {
            // Out-of-range values are clamped, so 7 becomes 3 with four steps. If the clamped
            // value equals the current one, nothing is raised.
            if (!Set(ref _stepIndex, Math.Clamp(value, 0, Steps.Count - 1))) return;
            Raise(nameof(Current));
            Raise(nameof(StepTitle));
            Raise(nameof(IsLastStep));
            Raise(nameof(NextText));
            Raise(nameof(StepCounter));
            StepChanged?.Invoke();
            // Asks WPF to requery CanExecute, so Back's enabled state follows the new index.
            CommandManager.InvalidateRequerySuggested();
        }
    }

    /// <summary>Fired when the step moves or the tour opens or closes, so the overlay can re-anchor.</summary>
    public event Action? StepChanged;

    public CoachStep Current => Steps[StepIndex];

    public string StepTitle => Loc.F("Step {0}: {1}", Current.Number, Loc.T(Current.Title));

    public bool IsLastStep => StepIndex == Steps.Count - 1;

    public string NextText => IsLastStep ? "Got It" : "Next";

    public string StepCounter => $"{StepIndex + 1} / {Steps.Count}";

    /// <summary>Shown once per install, so returning users never meet it again.</summary>
    public void ShowOnLaunch()
    {
        if (AppSettings.Current.CoachTourSeen) return;
        Start();
    }

    public void Start()
    {
        StepIndex = 0;
        IsOpen = true;
        // Raised explicitly because when the tour is already open at step 0, neither setter raises
        // the event.
        StepChanged?.Invoke();
    }

    public void Close()
    {
        // Returns early when the tour is already closed, so repeated closes don't save the
        // settings again.
        if (!IsOpen) return;
        IsOpen = false;
        AppSettings.Current.CoachTourSeen = true;
        AppSettings.Current.Save();
    }

    /// <summary>For test captures, which need the next window without the first one still over it.</summary>
    internal void HideWithoutSaving() => IsOpen = false;
}
