using System.Windows.Input;
using DataRecoveryPro.App.Localization;
using DataRecoveryPro.App.Services;
using MahApps.Metro.IconPacks;

namespace DataRecoveryPro.App.ViewModels;

/// <summary>The guided-tour step list, as immutable data (Rule 4).</summary>
public sealed record TourStep(int Number, string Title, string Text, PackIconMaterialKind Glyph,
    IReadOnlyList<string> Points);

/// <summary>
/// Drives the first-launch welcome and the 5-step guided tour.
/// The welcome appears once, on first launch (Req 10, Rule 9); the tour can be re-opened
/// from the toolbar.
/// </summary>
public sealed class OnboardingViewModel : ObservableObject
{
    private readonly MainViewModel _shell;
    private OnboardingScreen _screen = OnboardingScreen.None;
    private int _stepIndex;

    public OnboardingViewModel(MainViewModel shell)
    {
        _shell = shell;

        StartTourCommand = new RelayCommand(_ => StartTour());
        SkipTourCommand = new RelayCommand(_ => FinishTour());
        // The activation screen is the shell's Licence page, so the overlay closes first.
        ActivateCommand = new RelayCommand(_ => { Close(); _shell.OpenActivateCommand.Execute(null); });
        NextCommand = new RelayCommand(_ =>
        {
            // Next on the last step finishes the tour instead of advancing, so the same button
            // reads "Finish" there.
            if (StepIndex < Steps.Count - 1) StepIndex++;
            else FinishTour();
        });
        // Back is disabled on the first step; the StepIndex setter also clamps, so a stray
        // decrement stays at 0.
        BackCommand = new RelayCommand(_ => StepIndex--, _ => StepIndex > 0);
        SkipActivationCommand = new RelayCommand(_ => Close());
        // A step's Number is 1-based while StepIndex is 0-based, so step 3 maps to index 2;
        // anything that is not a TourStep is ignored.
        GoToStepCommand = new RelayCommand(p =>
        {
            // Jumps straight to one step; Next steps through them in order.
            if (p is TourStep step) StepIndex = step.Number - 1;
        });

        // Activated from anywhere ends onboarding quietly.
        _shell.Licence.Completed += () =>
        {
            // Only closes when the activation screen is the one showing, so activating while the
            // welcome or tour is open leaves them in place.
            if (Screen == OnboardingScreen.Activate) Close();
        };
    }

    /// <summary>
    /// The guided-tour steps. Structured immutable data — never parse the
    /// numbers back out of a rendered string (Rule 4).
    /// </summary>
    public IReadOnlyList<TourStep> Steps { get; } =
    [
        new(1, "Recover Lost Data", "Deleted by mistake, lost after formatting, or on a drive Windows cannot open — DRE Pro finds files and copies them back to safety.",
            PackIconMaterialKind.TrashCanOutline,
            ["Deleted Files And Emptied Recycle Bin", "Formatted And Corrupted Drives", "Photos, Videos, Documents, Archives, And More"]),
        new(2, "Scan HDD, SSD, USB, And Memory Cards", "Every connected drive is listed with its capacity, file system and health. Pick the one the files were on and choose a Quick Scan or a Deep Scan.",
            PackIconMaterialKind.HarddiskPlus,
            ["Internal And External Drives", "USB Flash Drives And SD Cards", "Disk Images You Created Earlier"]),
        new(3, "Preview Before Recovery", "Browse what was found by folder or file type, search by name, and preview pictures and documents to check them before you recover anything.",
            PackIconMaterialKind.MagnifyScan,
            ["Recovery Chance Shown For Every File", "Search, Filter, And Sort", "Preview Images, Text, And Documents"]),
        new(4, "Recover Files Safely", "Drives are only ever read. Recovered files are saved to a different drive you choose, and a report records what was recovered.",
            PackIconMaterialKind.ContentSave,
            ["Read-only scanning — nothing written to the source", "Saving To The Same Drive Is Refused", "A Recovery Report For Every Session"]),
        new(5, "Advanced Recovery Tools", "Find lost partitions, image a failing drive before it gets worse, check Drive Health, and resume long scans where they stopped.",
            PackIconMaterialKind.WrenchOutline,
            ["Lost Partition Search", "Sector-By-Sector Disk Imaging", "Drive Health And Pause / Resume"]),
    ];

    public ICommand StartTourCommand { get; }
    public ICommand SkipTourCommand { get; }
    public ICommand ActivateCommand { get; }
    public ICommand NextCommand { get; }
    public ICommand BackCommand { get; }
    public ICommand SkipActivationCommand { get; }
    public ICommand GoToStepCommand { get; }

    // ---- which screen is showing -----------------------------------------

    public OnboardingScreen Screen
    {
        get => _screen;
        // The Is* flags are computed from Screen, so they are raised only when the screen actually
        // changes.
        private set { if (Set(ref _screen, value)) { Raise(nameof(IsOpen)); Raise(nameof(IsWelcome)); Raise(nameof(IsTour)); Raise(nameof(IsActivate)); } }
    }

    public bool IsOpen => Screen != OnboardingScreen.None;
    public bool IsWelcome => Screen == OnboardingScreen.Welcome;
    public bool IsTour => Screen == OnboardingScreen.Tour;
    public bool IsActivate => Screen == OnboardingScreen.Activate;

    // ---- tour progress ----------------------------------------------------

    public int StepIndex
    {
        get => _stepIndex;
        // The value is clamped to 0..Steps.Count-1 before storing, so Current never indexes out of
        // range. Requery is forced so Back re-evaluates its can-execute at the new index.
        set { if (Set(ref _stepIndex, System.Math.Clamp(value, 0, Steps.Count - 1))) { Raise(nameof(Current)); Raise(nameof(IsLastStep)); Raise(nameof(NextText)); Raise(nameof(StepCounter)); CommandManager.InvalidateRequerySuggested(); } }
    }

    public TourStep Current => Steps[StepIndex];
    public bool IsLastStep => StepIndex == Steps.Count - 1;
    public string NextText => IsLastStep ? "Finish" : "Next";

    public string StepCounter => Loc.F("Step {0} Of {1}", StepIndex + 1, Steps.Count);

    /// <summary>Shows the welcome screen, once, on a genuine first launch (Rule 9).</summary>
    public void ShowIfFirstRun()
    {
        // Once WelcomeCompleted is saved, later launches skip the welcome; the tour stays
        // reachable through StartTour.
        if (!AppSettings.Current.WelcomeCompleted)
            Screen = OnboardingScreen.Welcome;
    }

    // ---- commands ---------------------------------------------------------

    public void StartTour()
    {
        StepIndex = 0;
        Raise(nameof(Current));               // StepIndex may not change if we're already on step 0
        Screen = OnboardingScreen.Tour;
    }

    private void FinishTour()
    {
        // Both flags are saved before branching, so finishing counts as completing the welcome
        // whether activation follows or not.
        AppSettings.Current.TourCompleted = true;
        AppSettings.Current.WelcomeCompleted = true;
        AppSettings.Current.Save();

        // The tour ends at activation (Req 10) when the app still isn't activated,
        // so the user has somewhere to go. When it IS activated there's nothing to
        // do here, so just close.
        if (!_shell.Licence.IsActive)
            ShowActivation();
        else
            Close();
    }

    private void ShowActivation()
    {
        AppSettings.Current.WelcomeCompleted = true;
        AppSettings.Current.Save();
        // The licence dialog is switched to its activate view before this screen shows, so the two
        // agree when it appears.
        _shell.Licence.ShowActivateCommand.Execute(null);
        Screen = OnboardingScreen.Activate;
    }

    public void Close()
    {
        // Closing by any route marks the welcome done, so skipping activation also stops it
        // reappearing.
        AppSettings.Current.WelcomeCompleted = true;
        AppSettings.Current.Save();
        Screen = OnboardingScreen.None;
        // Resets the licence dialog so a later open does not start on the activation view left
        // from onboarding.
        _shell.Licence.Screen = LicenceScreen.Overview;  // hand the dialog back cleanly
    }

    /// <summary>
    /// Forces a screen open for <b>screenshot review only</b>. The first launch opens
    /// <see cref="OnboardingScreen.Welcome"/> from <see cref="ShowIfFirstRun"/>.
    /// </summary>
    internal void ShowForReview(OnboardingScreen screen) => Screen = screen;

    /// <summary>Closes a screen that was opened for review.</summary>
    internal void HideAfterReview() => Screen = OnboardingScreen.None;
}
