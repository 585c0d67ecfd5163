using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using DataRecoveryPro.App.Controls;
using DataRecoveryPro.App.Localization;
using DataRecoveryPro.App.Services;
using DataRecoveryPro.Core.Diagnostics;
using DataRecoveryPro.Core.Updates;
using MahApps.Metro.IconPacks;

namespace DataRecoveryPro.App.ViewModels;

/// <summary>
/// Software Update: tells the person whether a newer DRE Pro exists, and installs it when they choose
/// to. Installation is never silent and never automatic - a recovery tool that replaces itself while
/// holding a customer's disk is exactly the sort of thing a forensic examiner has to be able to rule out.
/// </summary>
public sealed class UpdateViewModel : ObservableObject
{
    private readonly UpdateStepRow _stepDownload = new("Download The Update");
    private readonly UpdateStepRow _stepVerify = new("Check Its Signature And Checksum");
    private readonly UpdateStepRow _stepBackup = new("Copy Your Licence, Settings And Scan History Aside");
    private readonly UpdateStepRow _stepInstall = new("Install And Restart DRE Pro");
    private CancellationTokenSource? _download;
    private string? _downloadedPath;

    /// <summary>Shown once, when the last update left a copy behind to go back to.</summary>
    private PreviousProgram? _previous;

    private string _message = "Check whether a newer version of DRE Pro is available.";
    private UpdateState _state;
    private ReleaseInfo? _latest;
    private double _progress;
    private bool _promptWhenFree;
    /// <summary>
    /// Starts at construction time, so the first background retry waits at least ten minutes after
    /// the view model is created.
    /// </summary>
    private DateTime _lastQuietCheckUtc = DateTime.UtcNow;
    /// <summary>
    /// Counts background retries after a quiet check fails. PromptIfWaiting stops retrying at
    /// three, and nothing here resets the count.
    /// </summary>
    private int _quietRetries;

    public UpdateViewModel()
    {
        CheckCommand = new RelayCommand(
            async _ => await CheckAsync(), _ => State != UpdateState.Checking && State != UpdateState.Downloading);
        DownloadCommand = new RelayCommand(
            async _ => await DownloadAndInstallAsync(),
            _ => State == UpdateState.Available || (State == UpdateState.Failed && Latest != null));
        RemindLaterCommand = new RelayCommand(
            _ => { RemindLater(); CloseDialog(); }, _ => State == UpdateState.Available);
        SkipVersionCommand = new RelayCommand(
            _ => { SkipVersion(); CloseDialog(); }, _ => State == UpdateState.Available && !IsSkipped);
        // _download is non-null only while DownloadAsync runs. Outside a download the
        // null-conditional makes this do nothing.
        CancelDownloadCommand = new RelayCommand(_ => _download?.Cancel(), _ => State == UpdateState.Downloading);
        InstallCommand = new RelayCommand(
            async _ => await InstallAsync(confirm: true), _ => State == UpdateState.Ready);
        // Unlike InstallCommand, this one skips the confirmation dialog. It is meant for a place
        // where the person has already confirmed.
        InstallNowCommand = new RelayCommand(
            async _ => await InstallAsync(confirm: false), _ => State == UpdateState.Ready);
        ManualCommand = new RelayCommand(_ =>
        {
            var url = Latest?.DownloadUrl;
            // Falls back to the website when the release carries no download link, or when no
            // check has found a release yet.
            LicenceViewModel.Open(!string.IsNullOrEmpty(url) ? url : AppInfo.WebsiteUrl);
        });
        SupportCommand = new RelayCommand(_ => LicenceViewModel.Open(
            $"Mailto:{AppInfo.SupportEmail}?subject={Uri.EscapeDataString("Update Problem")}"));
        GoBackCommand = new RelayCommand(
            async _ => await GoBackAsync(),
            _ => Previous is not null && State != UpdateState.Checking && State != UpdateState.Downloading);

        Steps = [_stepDownload, _stepVerify, _stepBackup, _stepInstall];
    }

    /// <summary>
    /// What each stage is doing, for the update dialog. The step the download is on carries a spinner;
    /// the rest stay blank until they start, so the dialog always shows where it is and how far along.
    /// </summary>
    public IReadOnlyList<UpdateStepRow> Steps { get; }

    /// <summary>
    /// Opens the update dialog. Set by the window that owns it; the page's own Install button uses the
    /// same dialog, so updating never depends on the banner on the dashboard being visible.
    /// </summary>
    public Action? RequestShowDialog { get; set; }

    /// <summary>Set by the window that hosts the update dialog, so a command here can close it.</summary>
    public event Action? DialogCloseRequested;

    private void CloseDialog() => DialogCloseRequested?.Invoke();

    public ICommand InstallNowCommand { get; }

    /// <summary>Plain-words title for the update dialog.</summary>
    public string DialogTitle => Latest is not null
        ? Loc.F("DRE Pro {0} Is Available", LatestVersionText)
        : Loc.T("Software Update");

    public string DialogSubtitle => Latest is not null
        ? Loc.F("You have {0}.", CurrentVersion) + (ReleaseMeta.Length > 0 ? " " + ReleaseMeta : "")
        : "";

    /// <summary>Lights the download stages, so the dashboard shows where the update has got to.</summary>
    private void SetSteps(UpdateStepState download, UpdateStepState verify, UpdateStepState backup, UpdateStepState install)
    {
        _stepDownload.State = download;
        _stepVerify.State = verify;
        _stepBackup.State = backup;
        _stepInstall.State = install;
    }

    public PreviousProgram? Previous
    {
        get => _previous;
        private set
        {
            // Set returns false when the value is unchanged. The dependent notifications and the
            // command requery are then skipped.
            if (!Set(ref _previous, value))
            {
                return;
            }

            Raise(nameof(HasPrevious));
            Raise(nameof(GoBackText));
            Raise(nameof(PreviousText));
            // GoBackCommand's CanExecute reads Previous, so WPF has to re-query it when this
            // changes.
            CommandManager.InvalidateRequerySuggested();
        }
    }

    public bool HasPrevious => Previous is not null;

    public string GoBackText
    {
        get
        {
            var p = Previous;
            return p is null ? "" : Loc.F("Go Back To v{0}", p.VersionText);
        }
    }

    public string PreviousText
    {
        get
        {
            var p = Previous;
            return p is null
                ? ""
                : Loc.F(
                    "Version {0} was kept when DRE Pro was last updated. If this version does not work as it should, go back to it. Your licence, settings and scan history are kept, and {1} is kept too, so you can update to it again.",
                    p.VersionText, CurrentVersion);
        }
    }

    public ICommand GoBackCommand { get; }

    /// <summary>Finds out whether there is something to go back to, off the UI thread.</summary>
    public async Task LoadPreviousAsync() =>
        Previous = await Task.Run(UpdateService.FindPrevious);

    private async Task GoBackAsync()
    {
        if (Previous is not { } previous)
        {
            return;
        }

        // Going back swaps the program for an older one, so it has to be a decision made with open eyes,
        // and it has to end back where it began after the swap.
        if (!await DialogService.ConfirmAsync(new ConfirmRequest
        {
            Title = Loc.F("Go Back To v{0}?", previous.VersionText),
            Message = Loc.F("DRE Pro will close and start again as version {0}.", previous.VersionText),
            Consequence = Loc.F(
                "Your licence, settings and scan history are copied aside first and kept. Version {0} is kept as well, and DRE Pro will not offer it at start-up again; you can still install it from Software Update. Finish or pause any scan first.",
                AppInfo.VersionText),
            PrimaryText = "Go Back And Restart",
            Glyph = PackIconMaterialKind.BackupRestore,
        }))
        {
            return;
        }

        // Stop this build from offering itself straight back, which would close the rollback almost at
        // once. Cleared as soon as the newer build has been properly installed.
        var before = AppSettings.Current.SkippedUpdateVersion;
        // This build is marked as skipped before the swap, so once the older build runs it does
        // not offer this one straight back. The old value is kept in before so it can be restored.
        AppSettings.Current.SkippedUpdateVersion = AppInfo.VersionText;
        AppSettings.Current.Save();

        try
        {
            UpdateService.Instance.GoBack(previous);
            // Shutdown runs only if GoBack returned without throwing. On a throw the app stays
            // open on this version.
            Application.Current.Shutdown();
        }
        catch (Exception ex)
        {
            // The rollback did not happen, so the earlier skip choice is put back and saved again.
            AppSettings.Current.SkippedUpdateVersion = before;
            AppSettings.Current.Save();
            AuditLog.Warning("update", "Going back to " + previous.VersionText + " failed: " + ex.Message);
            Message = Loc.F(
                "DRE Pro could not go back to version {0}, and this version stays installed: {1}",
                previous.VersionText, UiError.Text(ex, "app"));
            State = UpdateState.Failed;
            // Previous is reloaded from disk in case the failed attempt changed what is available
            // to go back to.
            await LoadPreviousAsync();
        }
    }

    public ICommand CheckCommand { get; }
    public ICommand DownloadCommand { get; }
    public ICommand RemindLaterCommand { get; }

    /// <summary>Shows the Software Update page, so a download chosen from the start-up prompt can be
    /// followed there.</summary>
    public Action? RequestShowPage { get; set; }

    public Func<bool>? CanPrompt { get; set; }
    public ICommand SkipVersionCommand { get; }

    public bool IsSkipped
    {
        get
        {
            var latest = Latest;
            return latest != null
                && string.Equals(AppSettings.Current.SkippedUpdateVersion, latest.VersionText, StringComparison.OrdinalIgnoreCase);
        }
    }
    public ICommand CancelDownloadCommand { get; }
    public ICommand InstallCommand { get; }
    public ICommand ManualCommand { get; }
    public ICommand SupportCommand { get; }

    public string CurrentVersion => AppInfo.VersionLabel;
    public string CurrentBuild => Loc.F("Build {0}", AppInfo.Build);

    public UpdateState State
    {
        get => _state;
        private set
        {
            if (!Set(ref _state, value))
            {
                return;
            }

            // LatestVersionText shows "Checking…" while State is Checking, so it depends on State
            // as well as on Latest.
            Raise(nameof(LatestVersionText));
            Raise(nameof(StateTitle));
            Raise(nameof(StateTone));
            Raise(nameof(StateGlyph));
            CommandManager.InvalidateRequerySuggested();
        }
    }

    public ReleaseInfo? Latest
    {
        get => _latest;
        private set
        {
            if (!Set(ref _latest, value))
            {
                return;
            }

            Raise(nameof(LatestVersionText));
            Raise(nameof(ReleaseNotes));
            Raise(nameof(HasNotes));
            Raise(nameof(ReleaseMeta));
            // IsSkipped compares against Latest, so a new release can change it even when the
            // settings have not changed.
            Raise(nameof(IsSkipped));
            Raise(nameof(DialogTitle));
            Raise(nameof(DialogSubtitle));
        }
    }

    public string LatestVersionText => Latest is { } latest
        ? "v" + latest.VersionText
        : (State == UpdateState.Checking ? "Checking…" : "Not Checked Yet");

    public string ReleaseNotes => Latest?.Notes ?? "";
    public bool HasNotes => ReleaseNotes.Length > 0 && (State == UpdateState.Available
        || State == UpdateState.Ready || State == UpdateState.Downloading);

    public string ReleaseMeta => Latest is { } r
        ? r.Name + (r.PublishedUtc is { } p ? " · " + Loc.F("Released {0:dd MMM yyyy}", p.ToLocalTime()) : "")
          + (r.SizeBytes is { } s ? $" · {s / 1024d / 1024d:0} MB" : "")
        : "";

    public string Message
    {
        get => _message;
        private set => Set(ref _message, value);
    }

    public double Progress
    {
        get => _progress;
        private set => Set(ref _progress, value);
    }

    public string StateTitle => State switch
    {
        UpdateState.Checking => "Checking For Updates…",
        UpdateState.UpToDate => "You Are Up To Date",
        UpdateState.Available => "An Update Is Available",
        UpdateState.Downloading => "Downloading Update…",
        UpdateState.Ready => "Update Ready To Install",
        UpdateState.Failed => "Update Failed",
        UpdateState.Offline => "Update Server Not Reachable",
        _ => "Software Update",
    };

    public Tone StateTone => State switch
    {
        UpdateState.UpToDate or UpdateState.Ready => Tone.Success,
        UpdateState.Available or UpdateState.Downloading => Tone.Primary,
        UpdateState.Failed or UpdateState.Offline => Tone.Danger,
        _ => Tone.Neutral,
    };

    public PackIconMaterialKind StateGlyph => State switch
    {
        UpdateState.UpToDate => PackIconMaterialKind.CheckCircle,
        UpdateState.Available => PackIconMaterialKind.ArrowUpBoldCircle,
        UpdateState.Downloading => PackIconMaterialKind.CloudDownload,
        UpdateState.Ready => PackIconMaterialKind.Restart,
        UpdateState.Failed => PackIconMaterialKind.AlertCircle,
        UpdateState.Offline => PackIconMaterialKind.WifiOff,
        _ => PackIconMaterialKind.Update,
    };

    public bool IsAvailable => State == UpdateState.Available;
    public bool IsReady => State == UpdateState.Ready;

    /// <summary>
    /// Checks once a while in the background, and tells the person only when there is something worth
    /// their time. Downloading and installing still needs a click, because a recovery tool that replaces
    /// itself behind someone's back is not one a forensic examiner can trust.
    /// </summary>
    public async Task CheckAsync(bool quiet = false)
    {
        State = UpdateState.Checking;
        var result = await UpdateService.Instance.CheckAsync();
        Latest = result.Latest;
        Message = result.Message;
        // Any outcome not named here, including ones added later, counts as Failed.
        State = result.Outcome switch
        {
            UpdateCheckOutcome.UpToDate => UpdateState.UpToDate,
            UpdateCheckOutcome.UpdateAvailable => UpdateState.Available,
            UpdateCheckOutcome.Offline => UpdateState.Offline,
            _ => UpdateState.Failed,
        };
        // The State setter does not raise IsAvailable or HasNotes, so they are raised here after every check.
        Raise(nameof(IsAvailable));
        Raise(nameof(HasNotes));

        // Say why nothing is being offered, rather than leaving a skipped version looking identical
        // to a failed check.
        if (State == UpdateState.Available && IsSkipped)
        {
            Message = Loc.F(
                "You chose to skip version {0}, so DRE Pro does not ask about it at start-up. You can still install it here.",
                Latest!.VersionText);
        }

        // Only a quiet check that found a release goes on to prompt. A check the person started
        // just updates the page.
        if (!quiet || State != UpdateState.Available || Latest is null)
        {
            return;
        }

        // Ask once, about a version the person has not chosen to skip or to hear about later.
        var settings = AppSettings.Current;
        if (!UpdatePolicy.ShouldPromptAtStartup(
                Latest.Version, settings.SkippedUpdateVersion, settings.UpdateRemindAfterUtc, DateTime.UtcNow))
        {
            AuditLog.Info("update", "Not asking about " + Latest.VersionText + ": " +
                (IsSkipped ? "the user skipped it." : $"Remind Me Later until {settings.UpdateRemindAfterUtc:yyyy-MM-dd HH:mm} UTC."));
            return;
        }

        // Never interrupt a scan or a copy in progress. Remember the offer, and ask once it is free.
        if (CanPrompt?.Invoke() == false)
        {
            AuditLog.Info("update", "Asking about " + Latest.VersionText + " once the scan or copy in progress is done.");
            _promptWhenFree = true;
            ToastService.Show(
                Loc.F("DRE Pro {0} is available. Open Help & Support → Software Update.", LatestVersionText),
                Tone.Info);
            return;
        }

        await PromptAsync();
    }

    /// <summary>
    /// Called when a scan, copy or verify wraps up: delivers an update offer that was left waiting for
    /// that moment, and retries a quiet check that could not get to the server. Brought in from the app
    /// window, which sees scans start and finish.
    /// </summary>
    public void PromptIfWaiting()
    {
        // The policy is checked again when the offer is delivered, because the person may have
        // skipped the version or chosen Remind Me Later while it was waiting.
        if (_promptWhenFree && State == UpdateState.Available && Latest is { } latest)
        {
            if (CanPrompt?.Invoke() != false)
            {
                // The flag is cleared before the policy check, so a deferred offer is delivered or
                // dropped once, never repeated.
                _promptWhenFree = false;
                var settings = AppSettings.Current;
                if (UpdatePolicy.ShouldPromptAtStartup(
                        latest.Version, settings.SkippedUpdateVersion, settings.UpdateRemindAfterUtc, DateTime.UtcNow))
                {
                    // Not awaited. This runs from scan-completion handling, which should not wait
                    // on a dialog.
                    _ = PromptAsync();
                }
            }

            return;
        }

        // A quiet start-up check that could not get to the server is tried again, a few times, on the
        // scans that happen while the person is there. Not every one: it only repeats once it is at
        // least ten minutes since the last try, and only while checking at start-up is switched on.
        if (State is UpdateState.Offline or UpdateState.Failed
            && _quietRetries < 3
            && DateTime.UtcNow - _lastQuietCheckUtc > TimeSpan.FromMinutes(10)
            && AppSettings.Current.CheckForUpdatesAtStartup)
        {
            _quietRetries++;
            _lastQuietCheckUtc = DateTime.UtcNow;
            _ = CheckAsync(true);
        }
    }

    /// <summary>
    /// The decision that stays in the hands of the person. Anything else risks a customer installing
    /// software unwittingly, which a forensic environment cannot tolerate at all.
    /// </summary>
    private async Task PromptAsync()
    {
        if (Latest is not { } latest)
        {
            return;
        }
        // When a window hosts the update dialog, the offer is shown there instead of in a plain prompt.
        if (RequestShowDialog is { } showDialog)
        {
            // All steps are reset, so a dialog opened after an earlier attempt does not show that
            // attempt's progress.
            SetSteps(UpdateStepState.Todo, UpdateStepState.Todo, UpdateStepState.Todo, UpdateStepState.Todo);
            _stepDownload.Detail = latest.SizeBytes is { } size
                ? Loc.F("{0:0} MB from {1}", size / 1024d / 1024d, AppInfo.WebsiteText)
                : "";
            showDialog();
            return;
        }
        var notes = latest.Notes.Trim();
        const int MaxNotes = 600;
        // Notes longer than 600 characters are cut to 600, trailing whitespace is removed, and an
        // ellipsis is added.
        if (notes.Length > MaxNotes)
        {
            // Trimmed for the dialog; the full notes are on the Software Update page and one click away.
            notes = notes[..MaxNotes].TrimEnd() + "…";
        }

        var choice = await DialogService.ChooseAsync(new ConfirmRequest
        {
            Title = Loc.F("DRE Pro {0} Is Available", LatestVersionText),
            Message = Loc.F("You have {0}. The update is downloaded from {1} and installed only after its publisher signature is checked.", CurrentVersion, AppInfo.WebsiteText),
            Consequence = notes,
            PrimaryText = "Download And Install",
            SecondaryText = "Skip This Version",
            CancelText = "Remind Me Later",
            Glyph = PackIconMaterialKind.Update,
        });

        // Anything other than Primary or Secondary, including closing the dialog, is treated as
        // Remind Me Later, so the prompt does not return at the next start-up.
        switch (choice)
        {
            case DialogChoice.Primary:
                {
                    // The page is shown before the download starts, so its progress can be
                    // followed there rather than nowhere.
                    RequestShowPage?.Invoke();
                    await DownloadAndInstallAsync();
                    break;
                }
            case DialogChoice.Secondary:
                SkipVersion();
                break;
            default:
                RemindLater();
                break;
        }
    }

    private void RemindLater()
    {
        // The reminder delay comes from UpdatePolicy. The message below states it as 3 days, so
        // the two have to be changed together.
        AppSettings.Current.UpdateRemindAfterUtc = DateTime.UtcNow + UpdatePolicy.RemindLaterDelay;
        AppSettings.Current.Save();
        Message = "DRE Pro will remind you about this update in 3 days. You can install it from here at any time.";
    }

    private void SkipVersion()
    {
        if (Latest is null)
        {
            return;
        }
        AppSettings.Current.SkippedUpdateVersion = Latest.VersionText;
        AppSettings.Current.Save();
        Raise(nameof(IsSkipped));
        CommandManager.InvalidateRequerySuggested();
        AuditLog.Info("update", "Version " + Latest.VersionText + " skipped by the user.");
        Message = Loc.F("You chose to skip version {0}, so DRE Pro does not ask about it at start-up. You can still install it here.",
            Latest.VersionText);
    }

    private async Task DownloadAndInstallAsync()
    {
        // Choosing to install counts as having chosen the version too, so the skip does not linger.
        AppSettings.Current.SkippedUpdateVersion = null;
        // The remind-later time is cleared along with the skip, so neither choice holds back later
        // offers once this download is chosen.
        AppSettings.Current.UpdateRemindAfterUtc = null;
        AppSettings.Current.Save();
        Raise(nameof(IsSkipped));
        await DownloadAsync();

        // Downloads approved from start-up can finish after the dialog is closed. Resume the same
        // verified install; an explicitly opened dialog still leaves the final two-step gate intact.
        if (State == UpdateState.Ready && !IsDialogOpen)
        {
            // Even this automatic continuation passes confirm: true, so nothing installs without
            // the person clicking Install.
            await InstallAsync(confirm: true);
        }
    }

    /// <summary>Set by the window that shows the update dialog, so a finished background download
    /// does not try to install behind a dialog that has since been opened.</summary>
    public bool IsDialogOpen { get; set; }

    /// <summary>For the guided tour: shows the update page as it looks while there is something to
    /// install, without going anywhere near the network. Downloading, Ready and Failed each look
    /// different here, so a change to those screens shows up as the picture it produces.</summary>
    internal void ShowSampleForTour(
        ReleaseInfo release, UpdateState state, double progress = 0, string message = "")
    {
        Latest = release;
        Progress = progress;
        Message = message;
        // Progress is a fraction from 0 to 1. At 0.25 of 104,857,600 bytes this reads "25.0 MB of
        // 100.0 MB".
        _stepDownload.Detail = release.SizeBytes is { } size
            ? (state == UpdateState.Available
                ? Loc.F("{0:0} MB from {1}", size / 1024d / 1024d, AppInfo.WebsiteText)
                : Loc.F("{0:0.0} MB of {1:0.0} MB", progress * size / 1024d / 1024d, size / 1024d / 1024d))
            : "";
        _stepVerify.Detail = state == UpdateState.Ready
            ? Loc.T("Signed by Fabrikam Forensics for this version, and it matches its published checksum.")
            : "";
        switch (state)
        {
            case UpdateState.Downloading:
                SetSteps(UpdateStepState.Now, UpdateStepState.Todo, UpdateStepState.Todo, UpdateStepState.Todo);
                break;
            case UpdateState.Ready:
                SetSteps(UpdateStepState.Done, UpdateStepState.Done, UpdateStepState.Todo, UpdateStepState.Todo);
                break;
            case UpdateState.Failed:
                SetSteps(UpdateStepState.Done, UpdateStepState.Failed, UpdateStepState.Todo, UpdateStepState.Todo);
                break;
            default:
                SetSteps(UpdateStepState.Todo, UpdateStepState.Todo, UpdateStepState.Todo, UpdateStepState.Todo);
                break;
        }

        // State is set after the steps and details, so anything reacting to the change sees a
        // finished picture.
        State = state;
        // HasNotes depends on State, but the State setter does not raise it.
        Raise(nameof(HasNotes));
    }

    /// <summary>Tells the person once, after an update, what happened: it worked, or it did not and the
    /// old version is still there. Nothing is said when there is no update to report.</summary>
    public static void ReportLastUpdate()
    {
        UpdateReconcileResult outcome;
        try
        {
            outcome = UpdateService.ReconcileLastUpdate();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Only file errors are swallowed here. Any other exception from reconciling still
            // propagates.
            return;  // a failed tidy-up is not worth telling anyone about
        }

        switch (outcome.Outcome)
        {
            case UpdateReconcileOutcome.Installed:
                ToastService.Show(Loc.F("DRE Pro was updated to {0}. Your licence, settings and scan history were kept.", AppInfo.VersionLabel), Tone.Success);
                break;

            case UpdateReconcileOutcome.NotInstalled:
                // Reached only while this build is still the old one, so the copy taken before the
                // install is what is running, just as it was before the attempt.
                ToastService.Show(Loc.F("The update to v{0} did not finish. {1} is still installed and working; you can try again from Software Update.", outcome.Pending.ToVersion, AppInfo.VersionLabel), Tone.Warning);
                break;
        }
    }

    private async Task DownloadAsync()
    {
        if (Latest is not { } latest)
        {
            return;
        }

        State = UpdateState.Downloading;
        Progress = 0;
        Message = Loc.F("Downloading {0}…", latest.FileName);
        SetSteps(UpdateStepState.Now, UpdateStepState.Todo, UpdateStepState.Todo, UpdateStepState.Todo);
        _stepVerify.Detail = "";
        // A new token source is made for each download. It is disposed in finally, which is where
        // the Cancel command's reference ends.
        _download = new CancellationTokenSource();
        // Progress<double> is created here on the UI thread, so its callbacks run there and can
        // update bound properties. Without a size, 0.42 shows as "42%".
        var progress = new Progress<double>(p =>
        {
            Progress = p;
            _stepDownload.Detail = latest.SizeBytes is { } total
                ? Loc.F("{0:0.0} MB of {1:0.0} MB", p * total / 1024.0 / 1024.0, total / 1024.0 / 1024.0)
                : Loc.F("{0:0}%", p * 100);
        });
        try
        {
            _downloadedPath = await UpdateService.Instance.DownloadAsync(latest, progress, _download.Token,
                verifying: () => Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    _stepDownload.State = UpdateStepState.Done;
                    _stepVerify.State = UpdateStepState.Now;
                })));
            Message = "Downloaded and verified. Install it now — DRE Pro will close while the new version installs.";
            // Download and verify both succeeded, so both are set to Done regardless of whether
            // the posted onVerifying update has run yet.
            SetSteps(UpdateStepState.Done, UpdateStepState.Done, UpdateStepState.Todo, UpdateStepState.Todo);
            _stepVerify.Detail = Loc.T("Signed by Fabrikam Forensics for this version, and it matches its published checksum.");
            State = UpdateState.Ready;
        }
        catch (OperationCanceledException)
        {
            Message = "Download cancelled.";
            SetSteps(UpdateStepState.Todo, UpdateStepState.Todo, UpdateStepState.Todo, UpdateStepState.Todo);
            _stepDownload.Detail = "";
            // A cancelled download goes back to Available, not Failed, so the offer and its
            // commands stay as they were before the download.
            State = UpdateState.Available;
        }
        catch (Exception ex)
        {
            Message = Loc.F("The update could not be downloaded: {0}", UiError.Text(ex, "app"));
            // The failure is blamed on whichever stage was running: verify if it had started,
            // otherwise download.
            if (_stepVerify.State == UpdateStepState.Now)
            {
                _stepVerify.State = UpdateStepState.Failed;
            }
            else
            {
                _stepDownload.State = UpdateStepState.Failed;
            }
            State = UpdateState.Failed;
        }
        finally
        {
            _download.Dispose();
            // Nulling the source makes CancelDownloadCommand do nothing after the download ends.
            _download = null;
            // The State setter does not raise IsReady or IsAvailable, so they are raised here on
            // every exit path.
            Raise(nameof(IsReady));
            Raise(nameof(IsAvailable));
        }
    }

    private async Task InstallAsync(bool confirm)
    {
        // Installing needs a file from a completed DownloadAsync in this session, plus the release
        // it belongs to.
        if (_downloadedPath is not { } path || Latest is null)
        {
            return;
        }

        // Plain words, told in advance. Nothing installs while this app holds a recovery in progress.
        if (confirm && !await DialogService.ConfirmAsync(new ConfirmRequest
        {
            Title = "Install Update?",
            Message = Loc.F("DRE Pro will close and version {0} will start installing.", LatestVersionText),
            Consequence = "Your licence, settings and scan history are copied aside first and kept. DRE Pro starts again by itself when the install is done. Finish or pause any scan before installing.",
            PrimaryText = "Install And Restart",
            Glyph = PackIconMaterialKind.Update,
        }))
        {
            return;
        }

        // Backup is marked as in progress before Launch. If Launch throws, the catch marks that
        // step as failed.
        SetSteps(UpdateStepState.Done, UpdateStepState.Done, UpdateStepState.Now, UpdateStepState.Todo);
        try
        {
            UpdateService.Instance.Launch(path, Latest);
            SetSteps(UpdateStepState.Done, UpdateStepState.Done, UpdateStepState.Done, UpdateStepState.Now);
            // The app shuts down only after the installer has launched, so a launch failure leaves
            // this version running and able to report the error.
            Application.Current.Shutdown();
        }
        catch (Exception ex)
        {
            Message = Loc.F("The installer could not be started: {0}", UiError.Text(ex, "app"));
            _stepBackup.State = UpdateStepState.Failed;
            State = UpdateState.Failed;
        }
    }
}
