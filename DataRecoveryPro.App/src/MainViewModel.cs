using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Windows.Input;
using System.Windows.Threading;
using DataRecoveryPro.App.Theming;
using DataRecoveryPro.App.ViewModels;
using DataRecoveryPro.Core.Devices;
using DataRecoveryPro.Core.Licensing;

namespace DataRecoveryPro.App;

public sealed class MainViewModel : ObservableObject
{
    private readonly DeviceEnumerator _enumerator = new();
    private readonly DispatcherTimer _clock;
    private readonly DispatcherTimer _licenceCheckIn;
    private readonly DispatcherTimer _updateCheck;
    private DispatcherTimer? _updatePrompt;
    private bool _updateDialogOpen;
    private DiskViewModel? _selectedHealthDisk;
    private DataRecoveryPro.App.Services.ConfirmRequest? _activeDialog;
    private readonly DispatcherTimer _jobsTimer;

    public RecoverViewModel Recover { get; } = new();
    public DiagnoseViewModel Diagnose { get; } = new();
    public PartitionsViewModel Partitions { get; }
    public ImagingViewModel Imaging { get; }
    public LicenceViewModel Licence { get; } = new();
    public SettingsViewModel Settings { get; }
    public HelpViewModel Help { get; } = new();

    /// Open the application a second time, normally on another device.
    public ICommand NewWindowCommand { get; } = new RelayCommand(_ =>
    {
        if (!Services.AppInstance.OpenNewWindow())
            Services.ToastService.Show("A new window could not be opened. The details are in the log.",
                DataRecoveryPro.App.Controls.Tone.Warning);
    });

    /// What every operation in the application is running on, whatever page
    /// it was started from — the source of the toolbar notice and the Stop Work
    /// button (<c>DREPRO-REFACTOR-3.md</c> §5.4).
    public DataRecoveryPro.App.Services.BusyService Busy =>
        DataRecoveryPro.App.Services.BusyService.Current;

    public UpdateViewModel Update { get; } = new();
    public OnboardingViewModel Onboarding { get; }
    public CoachTourViewModel Tour { get; } = new();
    public LostPartitionsViewModel LostPartitions { get; }
    public RaidBuilderViewModel Raid { get; }
    public CloneViewModel Clone { get; }
    public FileTreeViewModel FolderTree { get; }
    public SectorViewerViewModel Sectors { get; }
    public IosBackupViewModel IosBackup { get; } = new();
    public DamageFileOrganizerViewModel Organizer { get; } = new();
    public CctvRecoveryViewModel Cctv { get; }
    public SessionsViewModel Sessions { get; }
    public WriteTestViewModel WriteTest { get; }
    public HashViewModel Hash { get; }
    public DeviceFeedbackViewModel DeviceFeedback { get; }
    public WriteBlockViewModel WriteBlock { get; }

    public MainViewModel()
    {
        Partitions = new PartitionsViewModel(this);
        Imaging = new ImagingViewModel(this);
        Settings = new SettingsViewModel(this);
        Onboarding = new OnboardingViewModel(this);
        LostPartitions = new LostPartitionsViewModel(this);
        Raid = new RaidBuilderViewModel(this);
        Clone = new CloneViewModel(this);
        FolderTree = new FileTreeViewModel(this);
        Sectors = new SectorViewerViewModel(Recover.Volumes);
        Sessions = new SessionsViewModel(this);
        WriteTest = new WriteTestViewModel(this);
        Hash = new HashViewModel(this);
        DeviceFeedback = new DeviceFeedbackViewModel(this);
        WriteBlock = new WriteBlockViewModel(this);

        // The dialog service shows requests through ActiveDialog on this window. Each new request
        // replaces the one held.
        Services.DialogService.Host = request => ActiveDialog = request;
        Recover.FlowChanged += flow =>
        {
            // Scanning and recovery live on the Recover page.
            if (flow is RecoverFlow.Scanning or RecoverFlow.Recovering
                     or RecoverFlow.Complete or RecoverFlow.Results)
                if (CurrentPage is not ("Recover" or "Preview" or "DeepRecovery")) CurrentPage = "Recover";
            // The title and breadcrumb depend on Flow, so they are raised on every flow change,
            // not just on page switches.
            Raise(nameof(Breadcrumb)); Raise(nameof(HasBreadcrumb)); Raise(nameof(PageTitle));
        };
        Recover.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName is nameof(RecoverViewModel.IsScanning) or nameof(RecoverViewModel.IsRecovering))
                Raise(nameof(ActivityText));
            // The taskbar button's progress state (§5.3) follows the same
            // flags that decide the footer widget, so the two never disagree.
            if (e.PropertyName is nameof(RecoverViewModel.IsScanning) or nameof(RecoverViewModel.IsRecovering)
                 or nameof(RecoverViewModel.IsPaused) or nameof(RecoverViewModel.IsProgressIndeterminate))
                Raise(nameof(TaskbarProgressState));
            // The inline Back button stays visible mid-scan: the single way out
            // of a running scan now that the page masthead is gone (§1.2).
            if (e.PropertyName is nameof(RecoverViewModel.Flow)
                 or nameof(RecoverViewModel.IsScanning) or nameof(RecoverViewModel.IsRecovering))
                Raise(nameof(ShowFlowBack));
            if (e.PropertyName == nameof(RecoverViewModel.Flow)) RaiseFullScreen();
            if (e.PropertyName == nameof(RecoverViewModel.IsPreviewFullScreen))
            {
                Raise(nameof(IsPreviewFullScreen));
                Raise(nameof(ShowShellChrome));
                Raise(nameof(SidebarWidth));
            }
        };
        // Background priority keeps the 300 ms job poll behind input and rendering. The footer and
        // job list refresh about three times a second at most.
        _jobsTimer = new DispatcherTimer(DispatcherPriority.Background)
        { Interval = TimeSpan.FromMilliseconds(300) };
        _jobsTimer.Tick += (_, _) => RefreshJobs();
        _jobsTimer.Start();
        OpenJobCommand = new RelayCommand(p =>
        {
            if (p is RunningJob job) ShowPage(job.Page);
        });

        // USB can announce several events for one plug-in, so act once the
        // burst has settled rather than on every notification.
        _deviceSettle = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1500) };
        _deviceSettle.Tick += async (_, _) =>
        {
            // The timer is stopped before the await, so it does not tick again while the reload
            // runs. It restarts only on the next device notification.
            _deviceSettle.Stop();
            await AutoRefreshDevicesAsync();
        };

        // Works even when the Windows event is unavailable: a handle that
        // stops answering is seen directly, and the work can ride it out.
        Core.Devices.DriveWatch.Changed += e =>
            System.Windows.Application.Current?.Dispatcher.BeginInvoke(
                new Action(() => OnDriveWatch(e)));

        ShowPrivacyCommand = new RelayCommand(async _ =>
            await DataRecoveryPro.App.Services.DialogService.ShowDocumentAsync(
                "Privacy Notice", DataRecoveryPro.App.Services.LegalText.Privacy));

        ShowTermsCommand = new RelayCommand(async _ =>
            await DataRecoveryPro.App.Services.DialogService.ShowDocumentAsync(
                "Licence Agreement", DataRecoveryPro.App.Services.LegalText.Terms));

        OpenWebsiteCommand = new RelayCommand(_ =>
            LicenceViewModel.Open(DataRecoveryPro.App.Services.AppInfo.WebsiteUrl));
        BuyCommand = new RelayCommand(_ =>
            LicenceViewModel.Open(DataRecoveryPro.App.Services.AppInfo.BuyUrl));
        ToggleSidebarCommand = new RelayCommand(_ =>
        {
            DataRecoveryPro.App.Services.AppSettings.Current.CompactSidebar =
                !DataRecoveryPro.App.Services.AppSettings.Current.CompactSidebar;
            DataRecoveryPro.App.Services.AppSettings.Current.Save();
            RefreshSidebarMode();
        });
        StartRecoveryCommand = new RelayCommand(_ =>
        {
            CurrentPage = "Recover";
            // Existing results are kept. The flow returns to its current step, so a finished scan
            // is not thrown away by starting again.
            Recover.ShowStep(Recover.HasResults ? Recover.Flow : RecoverFlow.SelectDrive);
        });
        ViewGuideCommand = new RelayCommand(_ =>
        {
            Help.ShowCategory("Recovery Guide");
            CurrentPage = "Help";
        });

        NavigateCommand = new RelayCommand(p => ShowPage(p as string ?? DefaultPage));
        Cctv = new CctvRecoveryViewModel(Recover, ShowPage);
        CloseSettingsCommand = new RelayCommand(_ => IsSettingsOpen = false);
        RefreshDevicesCommand = new RelayCommand(async _ => await LoadDevicesAsync());

        ToggleThemeCommand = new RelayCommand(_ =>
        {
            // Settings → General → Appearance is the one place to choose a
            // theme; the title-bar button toggles between the two.
            if (ThemeManager.Current == AppTheme.Dark) Settings.ThemeLight = true;
            else Settings.ThemeDark = true;
        });
        ThemeManager.ThemeChanged += _ =>
        {
            Raise(nameof(ThemeGlyph));
            Raise(nameof(ThemeMenuText));
            Raise(nameof(LogoSource));
            Raise(nameof(IsDarkTheme));
            Raise(nameof(IsLightTheme));
        };
        OpenActivateCommand = new RelayCommand(_ =>
        {
            CurrentPage = "Licence";
            if (!Licence.IsActive) Licence.ShowActivateCommand.Execute(null);
        });
        // The licence changes out from under this window — the background
        // check-in ending a seat, or another window dealing with it. One place
        // re-reads the licence rather than each of those reaching in.
        LicenseManager.Instance.LicenseChanged +=
            _ => System.Windows.Application.Current?.Dispatcher.BeginInvoke(RaiseLicenseProperties);
        // Demo mode's activation link goes through the same command as the account button, so both
        // open the Licence page the same way.
        Services.DemoMode.OpenActivation = () => OpenActivateCommand.Execute(null);
        RestartAsAdministratorCommand = new RelayCommand(_ => AdminRelauncher.Restart(
            workInProgress: Recover.IsScanning || Recover.IsRecovering));

        ScanVolumeCommand = new RelayCommand(p =>
        {
            // Tiles pass a VolumeTileViewModel from the Recover Data dashboard,
            // and a VolumeChoice from the sidebar pickers.
            var chosen = p is VolumeTileViewModel tile && Recover.SelectDriveLetter(tile.Volume.DriveLetter);
            if (!chosen && p is VolumeChoice choice)
            {
                Recover.SelectedVolume = choice;
                chosen = true;
            }

            CurrentPage = "Recover";
            Recover.ShowStep(chosen ? RecoverFlow.ScanType : RecoverFlow.SelectDrive);
        });
        StartScanTypeCommand = new RelayCommand(p =>
        {
            switch (p as string)
            {
                case "Deep": Recover.IsDeepScan = true; break;
                case "Custom": Recover.IsCustomScan = true; break;
                default: Recover.IsStandardScan = true; break;
            }
            CurrentPage = "Recover";
            Recover.ShowStep(RecoverFlow.SelectDrive);
        });
        OpenImageToScanCommand = new RelayCommand(_ =>
        {
            CurrentPage = "Recover";
            Recover.OpenImageFileCommand.Execute(null);
        });
        OpenVaultCommand = new RelayCommand(_ =>
        {
            CurrentPage = "Recover";
            Recover.OpenVault();
        });

        // A saved scan is recovered from like any other: it shows its files,
        // the destination check interrogates what is left, and Copy verifies.
        LoadSavedScanCommand = new RelayCommand(_ =>
        {
            CurrentPage = "Recover";
            Recover.OpenScanFileCommand.Execute(null);
        });

        // A ready-made disk image on the Disk Images list goes straight to
        // scanning: the file is added to the same source list, so the rest of
        // the flow is exactly what it would be for "Open Disk Image…".
        OpenDiskImageCommand = new RelayCommand(_ =>
        {
            CurrentPage = "Recover";
            Recover.OpenImageFileCommand.Execute(null);
            // The flow moves to ScanType only if a file target ended up selected. A cancelled
            // picker leaves the current step as it was.
            if (Recover.SelectedVolume?.Target.Kind == ScanTargetKind.ImageFile)
                Recover.ShowStep(RecoverFlow.ScanType);
        });
        DeleteDiskImageCommand = new RelayCommand(async p => await DeleteDiskImageAsync(p as Services.DiskImageFile));

        // The two ways of scanning a ready-made image: the whole disk in one
        // deep pass (what the recovery of a drive amounts to, down to the
        // hidden and lost partitions), or a single recognised filesystem.
        ScanWholeDiskCommand = new RelayCommand(p =>
        {
            if (p is not DiskViewModel disk) return;
            // The disk's own entry on the source list is its full target.
            var whole = Recover.Volumes.FirstOrDefault(v =>
                v.DiskNumber == disk.Number && v.Target.Kind == ScanTargetKind.WholeDisk);
            if (whole is null) return;
            Recover.SelectedVolume = whole;
            Recover.IsDeepScan = true;
            CurrentPage = "Recover";
            Recover.ShowStep(RecoverFlow.ScanType);
        });
        ScanDiskImageCommand = new RelayCommand(p =>
        {
            if (p is not Services.DiskImageFile image) return;
            Recover.AddImageFile(image.Path);
            CurrentPage = "Recover";
            Recover.ShowStep(RecoverFlow.ScanType);
        });

        // The modulo arithmetic wraps both ways. With 6 tips, next from 5 gives 0, and previous
        // from 0 gives (0 - 1 + 6) % 6 = 5. Adding Count before the modulo keeps the result from
        // going negative.
        NextTipCommand = new RelayCommand(_ => TipIndex = (TipIndex + 1) % Tips.Count);
        PreviousTipCommand = new RelayCommand(_ => TipIndex = (TipIndex - 1 + Tips.Count) % Tips.Count);
        OpenFolderCommand = new RelayCommand(p => OpenFolder(p as string));

        InitialiseNavigation();

        // A physical disk handle cannot be asked for its size, so the scan
        // needs a disk to size it from; this lets it fetch one on demand.
        Recover.RequestDeviceRefresh = LoadDevicesAsync;
        // Brings the Recover page forward when the recovery flow asks for it.
        Recover.RequestShowPage = () =>
        {
            if (CurrentPage is not ("Recover" or "Preview")) CurrentPage = "Recover";
        };

        Recover.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName is nameof(RecoverViewModel.FilesFoundText)
                               or nameof(RecoverViewModel.HasResults))
            {
                Raise(nameof(FilesFoundCountText));
                Raise(nameof(FilesFoundSubText));
            }
        };

        // Anything the application writes to its log — a recovery, an imaging,
        // a clone — shows up in Recent Activity, whichever page it came from.
        Core.Diagnostics.AuditLog.Written += OnAuditWritten;

        _clock = new DispatcherTimer { Interval = TimeSpan.FromSeconds(20) };
        _clock.Tick += (_, _) => RaiseClock();
        _clock.Start();

        _ = LoadDevicesAsync();
        _ = LoadActivityAsync();
        _ = LoadSystemFactsAsync();

        // Licence and update servers: this shop's endpoint unless overridden.
        LicenseManager.DefaultServerUrl = DataRecoveryPro.App.Services.AppInfo.LicenseServerUrl;
        LicenseManager.ProductVersion = DataRecoveryPro.App.Services.AppInfo.VersionText;

        // Last time's inconclusive update, if any, goes to the audit log and why.
        UpdateViewModel.ReportLastUpdate();

        // "Install Update" on the prompt opens the Software Update page.
        Update.RequestShowPage = () => ShowPage("Update");
        // Update prompts wait until no job is running and the recovery flow is back at drive
        // selection.
        Update.CanPrompt = () => !HasRunningJobs
                              && Recover.Flow == RecoverFlow.SelectDrive;
        Update.RequestShowDialog = ShowUpdateDialogWhenReady;

        // And the check itself runs out of the box, once. The dialog is not
        // opened here: <c>App.OnStartup</c> may be about to show the licence
        // agreement or make this window fatal, and an already-visible update
        // dialog would own the screen.
        if (Services.AppSettings.Current.CheckForUpdatesAtStartup)
            Update.CheckAsync(quiet: true);

        // Check again every few hours, and prompt when the window has been
        // free for a while — so after a recovery the popup waits for the
        // operator to come back rather than firing mid-job.
        _updateCheck = new DispatcherTimer { Interval = TimeSpan.FromHours(4) };
        _updateCheck.Tick += (_, _) =>
        {
            // A periodic check is skipped while a check, download or install is already in
            // progress, so checks never overlap.
            if (Services.AppSettings.Current.CheckForUpdatesAtStartup && Update.State
                    is not UpdateState.Checking and not UpdateState.Downloading
                              and not UpdateState.Installing)
                Update.CheckAsync(quiet: true);
        };
        _updateCheck.Start();

        _updatePrompt = new DispatcherTimer { Interval = TimeSpan.FromSeconds(20) };
        _updatePrompt.Tick += (_, _) => Update.PromptIfWaiting();
        _updatePrompt.Start();

        // Licence seat management: report a revoked licence or runaway seat,
        // and keep this install's seat claimed while the app is open.
        CheckInLicence();

        // Check in every few hours as well as at launch: the seat's heartbeat
        // in the licence database is what keeps a seat "in use"; without this
        // a session that stays open for days looks idle and clean-up could
        // release a seat still in use.
        _licenceCheckIn = new DispatcherTimer { Interval = TimeSpan.FromHours(6) };
        // Each tick starts its own check-in. CheckInLicence returns at once when no key is stored.
        _licenceCheckIn.Tick += (_, _) => CheckInLicence();
        _licenceCheckIn.Start();
    }

    /// Give the update dialog a free moment, but not forever. A wait of
    /// minutes ends with a toast instead, so a scan that runs for a day does
    /// not leave the installer half a day away.
    private async void ShowUpdateDialogWhenReady()
    {
        // Only one waiting loop runs at a time. Further requests while it waits or while the
        // dialog is open return at once. The finally block clears the flag on every exit path.
        if (_updateDialogOpen) return;
        _updateDialogOpen = true;
        try
        {
            // Half a second × 1200 = ten minutes.
            for (var attempt = 0; attempt < 1200; attempt++)
            {
                var owner = System.Windows.Application.Current?.MainWindow;
                // Only once the main window is loaded, visible, not minimised
                // and not already showing a dialog of its own.
                if (owner is not null && owner.IsLoaded && owner.IsVisible
                        && !HasDialogOpen(owner) && owner.WindowState != System.Windows.WindowState.Minimized)
                {
                    await Task.Delay(1500);     // let the main view settle first
                    // The check is repeated after the delay, because another dialog may have
                    // opened during the 1.5 s pause.
                    if (!HasDialogOpen(owner))
                    {
                        var dialog = new Views.UpdateDialog(Update) { Owner = owner, Topmost = true };
                        // The dialog is topmost only until it first loses focus. After that it no
                        // longer covers other applications.
                        dialog.Deactivated += (_, _) => dialog.Topmost = false;
                        Core.Diagnostics.AuditLog.Info("update",
                            $"Update popup shown for {Update.LatestVersionText}.");
                        dialog.ShowDialog();   // modal: no work can start under it
                        return;
                    }
                }
                else await Task.Delay(500);
            }

            Core.Diagnostics.AuditLog.Info("update",
                $"Update popup not shown for {Update.LatestVersionText}: "
                + "no free moment in ten minutes.");
            Services.ToastService.Show(Localization.Loc.F(
                "DRE Pro {0} is available. Open Help & Support → Software Update.",
                Update.LatestVersionText), DataRecoveryPro.App.Controls.Tone.Info);
        }
        catch (Exception ex)
        {
            Core.Diagnostics.AuditLog.Warning("update",
                "The update popup could not be shown: " + ex.Message);
            Services.ToastService.Show(Localization.Loc.F(
                "DRE Pro {0} is available. Open Help & Support → Software Update.",
                Update.LatestVersionText), DataRecoveryPro.App.Controls.Tone.Info);
        }
        finally { _updateDialogOpen = false; }
    }

    private static bool HasDialogOpen(System.Windows.Window owner)
    {
        // Any visible owned window counts, whatever its kind. This covers dialogs shown with this
        // window as owner.
        foreach (System.Windows.Window w in owner.OwnedWindows)
            if (w.IsVisible) return true;
        return false;
    }

    /// Check the stored licence against the server (if configured) so an admin
    /// revocation or a runaway seat is reported here, and so this install's
    /// seat heartbeat keeps it claimed in the database while the app is open.
    /// Fire-and-forget, like the other server calls; offline is fine.
    private static void CheckInLicence()
    {
        // The check runs only when a key is stored, whether current or legacy. An unlicensed copy
        // makes no server call. The task is discarded, so a failure never reaches this window.
        if (LicenseManager.Instance.Current.LicenseKey.Length > 0
         || LicenseManager.Instance.LegacyKey is not null)
            _ = LicenseManager.Instance.ValidateAsync();
    }

    // ----- commands ---------------------------------------------------------

    public ICommand ShowPrivacyCommand { get; }
    public ICommand ShowTermsCommand { get; }
    public ICommand OpenWebsiteCommand { get; }
    public ICommand BuyCommand { get; }
    public ICommand ToggleSidebarCommand { get; }
    public ICommand StartRecoveryCommand { get; }
    public ICommand ViewGuideCommand { get; }
    public ICommand OpenDiskImageCommand { get; }
    public ICommand DeleteDiskImageCommand { get; }
    public ICommand ScanDiskImageCommand { get; }
    public ICommand ScanWholeDiskCommand { get; }

    /// "No Drives Detected" once enumeration has finished and nothing was
    /// found; the prompt to refresh and elevate before that.
    public bool ShowNoDrives => !IsLoadingDevices && Disks.Count == 0;

    /// The disk shown on Drive Health; the first disk when none is picked.
    public DiskViewModel? SelectedHealthDisk
    {
        // A picked disk that has disappeared after a refresh falls back to the first disk, or to
        // null when there are none. The field itself is not cleared.
        get => _selectedHealthDisk is not null && Disks.Contains(_selectedHealthDisk)
            ? _selectedHealthDisk : Disks.FirstOrDefault();
        set => Set(ref _selectedHealthDisk, value);
    }

    /// The dialog being asked, if any. One at a time — concurrent awaiters
    /// would otherwise all see the newest handler's answer.
    public DataRecoveryPro.App.Services.ConfirmRequest? ActiveDialog
    {
        get => _activeDialog;
        // HasDialog is raised only when the value actually changes.
        private set { if (Set(ref _activeDialog, value)) Raise(nameof(HasDialog)); }
    }

    public bool HasDialog => ActiveDialog is not null;

    public ObservableCollection<Services.ToastItem> Toasts => Services.ToastService.Items;

    public string ProductShortName => Services.AppInfo.ShortName;
    public string ProductFullName => Services.AppInfo.FullName;
    public string ProductName => Services.AppInfo.ProductName;
    public string Tagline => Services.AppInfo.Tagline;
    public string MadeIn => Services.AppInfo.MadeIn;
    public string VersionLabel => Services.AppInfo.VersionLabel;
    public string BuildText => Localization.Loc.F("Build {0}", Services.AppInfo.Build);
    public string ComputerName => Services.AppInfo.ComputerName;
    public string CopyrightText => Services.AppInfo.Copyright;
    public string WebsiteText => Services.AppInfo.WebsiteUrl.Replace("https://", "").TrimEnd('/');

    /// Confirm before leaving. A scan is checkpointed every 30 seconds, so
    /// stopping one is recoverable, but the operator should say so (§5.2).
    /// The question can be switched off under Settings → General → Behaviour.
    public async Task<bool> ConfirmExitAsync()
    {
        // Only these jobs count as busy here. Device feedback does not trigger the busy warning.
        var busy = Recover.IsScanning || Recover.IsRecovering || Imaging.IsRunning
                 || Clone.IsRunning || Raid.IsBusy
                 || LostPartitions.IsSearching || WriteTest.IsRunning || Hash.IsRunning;
        // When idle, the question is asked only if the setting is on. When busy, it is always
        // asked.
        if (!busy && !DataRecoveryPro.App.Services.AppSettings.Current.ConfirmOnExit) return true;

        return await DataRecoveryPro.App.Services.DialogService.ConfirmAsync(busy
            ? new()
            {
                Title = "Are You Sure You Want To Exit?",
                Message = Localization.Loc.F(
                    "The current operation is still running: {0}.", Localization.Loc.T(ActivityText)),
                Consequence = Recover.IsScanning
                    ? "Exiting stops it. A scan's place is saved every 30 seconds; choose Resume Scan later to carry on from there."
                    : WriteTest.IsRunning
                        ? "Exiting stops the write test. The disk has already been erased and holds only test data."
                        : Hash.IsRunning
                            ? "Exiting stops the hash. Nothing was written to the source; start it again to get a value."
                            : "Exiting stops it. Files already written are kept; the rest are not recovered.",
                PrimaryText = "Exit Application",
                CancelText = "Continue Operation",
                IsDanger = true,
                Glyph = MahApps.Metro.IconPacks.PackIconMaterialKind.ExitToApp,
            }
            : new()
            {
                Title = "Exit DRE Pro?",
                Message = "DRE Pro will close.",
                Consequence = "You can turn this question off in Settings → General.",
                PrimaryText = "Exit",
                Glyph = MahApps.Metro.IconPacks.PackIconMaterialKind.ExitToApp,
            });
    }

    /// The inline Back button on the Recover page, shown once past drive
    /// selection.
    public bool ShowFlowBack =>
        CurrentPage == "Recover" && Recover.Flow != RecoverFlow.SelectDrive;

    /// What the Windows taskbar button shows while a scan or recovery runs
    /// (§5.3). A paused job says so rather than going blank.
    public System.Windows.Shell.TaskbarItemProgressState TaskbarProgressState =>
        !(Recover.IsScanning || Recover.IsRecovering)
            ? System.Windows.Shell.TaskbarItemProgressState.None
            : Recover.IsPaused
                ? System.Windows.Shell.TaskbarItemProgressState.Paused
                : Recover.IsProgressIndeterminate
                    ? System.Windows.Shell.TaskbarItemProgressState.Indeterminate
                    : System.Windows.Shell.TaskbarItemProgressState.Normal;
    public ICommand NavigateCommand { get; }
    public ICommand CloseSettingsCommand { get; }
    public ICommand RefreshDevicesCommand { get; }
    public ICommand ToggleThemeCommand { get; }
    public ICommand OpenActivateCommand { get; }
    public ICommand RestartAsAdministratorCommand { get; }
    public ICommand ScanVolumeCommand { get; }
    public ICommand StartScanTypeCommand { get; }
    public ICommand OpenImageToScanCommand { get; }
    public ICommand OpenVaultCommand { get; }
    public ICommand LoadSavedScanCommand { get; }
    public ICommand NextTipCommand { get; }
    public ICommand PreviousTipCommand { get; }
    public ICommand OpenFolderCommand { get; }

    // ----- licence ----------------------------------------------------------

    public bool IsActivated => LicenseManager.Instance.Current.IsActivated;

    /// The Licence & Activation page's status card reads from the one licence
    /// model — the same source the sidebar and the account pill use — so the
    /// page can never say Unlicensed while the sidebar says Licensed.
    public string LicenceStatusText => Licence.StatusText;
    public Controls.Tone LicenceTone => Licence.StatusTone;

    /// Sidebar header, e.g. "Licence: Licensed".
    public string LicenceHeaderText => Localization.Loc.F("Licence: {0}", LicenceStatusText);
    public string LicenceSeatsText
    {
        get
        {
            var info = LicenseManager.Instance.Current;
            // Seat counts are shown only when the plan has a positive limit and reports its count.
            // Otherwise the licence detail text is shown.
            return info?.MaxActivations is > 0 && info.ActiveActivations is not null
                ? Localization.Loc.F(info.MaxActivations == 1 ? "{0} / {1} Device" : "{0} / {1} Devices",
                    info.ActiveActivations, info.MaxActivations)
                : Licence.StatusDetail;
        }
    }

    public string LicenseBadgeText => IsActivated
        ? LicenseManager.Instance.Current.PlanName ?? ""
        : "Free Evaluation (Activate)";

    public string EditionText => IsActivated
        ? Localization.Loc.F("{0} Edition", LicenseManager.Instance.Current.PlanName)
        : Localization.Loc.T("Free Evaluation");

    public string LicenseStateText => IsActivated ? "Activated" : "Not Activated";

    public string LicenseDetailText => IsActivated
        ? (LicenseManager.Instance.Current.ExpiresAt is { } exp
            ? Localization.Loc.F("Valid Until {0}", exp.ToString("dd MMM yyyy"))
            : "Licence Active")
        : "Activate To Unlock Recovery";

    public string LicenseTooltip => IsActivated
        ? Localization.Loc.F("Activated for {0} ({1})\nClick to view or manage licence.",
              LicenseManager.Instance.Current.LicensedTo, LicenseManager.Instance.Current.LicensedToEmail)
        : Localization.Loc.T("Running in free mode. Click to activate with your licence key.");

    public string UserDisplayName
    {
        get
        {
            // An activated licence with no holder name falls back to the Windows sign-in name, as
            // an unlicensed copy does.
            var name = IsActivated ? LicenseManager.Instance.Current.LicensedTo : null;
            if (string.IsNullOrEmpty(name))
                name = Environment.UserName; // the Windows sign-in name
            // Names are cut to 22 characters plus an ellipsis. For example, a 30-character name
            // shows its first 22 characters followed by "…".
            return name!.Length <= 22 ? name : name[..22] + "…";
        }
    }

    /// First name only, for the window header — the full name is in the account
    /// pill and in Settings.
    public string UserFirstName =>
        UserDisplayName.Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault()
        ?? UserDisplayName;

    /// <summary>
    /// The first character is upper-cased with the invariant culture, so the initial does not
    /// change with the UI language.
    /// </summary>
    public string UserInitial => UserDisplayName.Length > 0
        ? UserDisplayName[..1].ToUpperInvariant()
        : "?";

    public string AccountButtonText => IsActivated ? UserFirstName : Localization.Loc.T("Activate");
    public bool ShowBuyButton => !IsActivated;

    // ----- demo mode --------------------------------------------------------

    /// Free evaluation rather than a licensed copy: everything shows, and what
    /// is marked DEMO VERSION is exactly what needs a licence.
    public bool IsDemoMode => !IsActivated;

    public string DemoModeTooltip =>
        "Free evaluation: scanning, the full list of recoverable files and previews marked DEMO VERSION " +
        "work. Saving files, disk imaging and cloning need a licence. Click to activate.";

    private void RaiseLicenseProperties()
    {
        RaisePageLock();
        Raise(nameof(IsActivated));
        Raise(nameof(IsDemoMode));
        Raise(nameof(AccountButtonText));
        Raise(nameof(ShowBuyButton));
        Raise(nameof(LicenceStatusText));
        Raise(nameof(LicenceTone));
        Raise(nameof(LicenceHeaderText));
        Raise(nameof(LicenceSeatsText));
        Raise(nameof(WelcomeText));
        Raise(nameof(LicenseBadgeText));
        Raise(nameof(LicenseTooltip));
        Raise(nameof(EditionText));
        Raise(nameof(LicenseStateText));
        Raise(nameof(LicenseDetailText));
        Raise(nameof(UserDisplayName));
        Raise(nameof(UserFirstName));
        Raise(nameof(UserInitial));
    }

    // ----- navigation -------------------------------------------------------

    private const string DefaultPage = "Home";

    /// <summary>
    /// Both startup fields are set from the same normalised startup page. "Settings" opens the
    /// overlay over the default page, and any other name becomes the first page.
    /// </summary>
    private bool _isSettingsOpen = Normalise(App.StartupPage) == "Settings";
    private string _currentPage = Normalise(App.StartupPage) is { } first && first != "Settings"
        ? first : DefaultPage;

    public bool IsSettingsOpen
    {
        get => _isSettingsOpen;
        set => Set(ref _isSettingsOpen, value);
    }

    /// The page currently shown. "Settings" never lands here — Settings is an
    /// overlay (<see cref="IsSettingsOpen"/>) and page switching never changes it.
    public string CurrentPage
    {
        get => _currentPage;
        set
        {
            // Null, empty and old page names are normalised first, so everything below compares
            // against current names only.
            var page = Normalise(value) ?? DefaultPage;
            if (page == "Settings")
            {
                IsSettingsOpen = true;   // overlay, no page change
                return;
            }

            // Any real page switch closes the Settings overlay, even if the page then turns out to
            // be unchanged.
            IsSettingsOpen = false;
            var previous = _currentPage;
            // Setting the current page again returns early. History, lazy loading and group
            // opening run only on an actual change.
            if (!Set(ref _currentPage, page)) return;

            // The page being left is recorded before the new page's loaders run, so history holds
            // the page left, not the page arriving.
            RememberPage(previous);
            OnPageShown(page);
            OpenGroupFor(page);
            Raise(nameof(ShowFlowBack));
            RaiseFullScreen();

            // Preview full-screen is only meaningful on the preview page; drop
            // it everywhere else so leaving preview always restores the sidebar.
            if (page is not ("Recover" or "Preview" or "DeepRecovery")) Recover.IsPreviewFullScreen = false;

            Raise(nameof(PageTitle));
            Raise(nameof(Breadcrumb));
            Raise(nameof(HasBreadcrumb));
            RaisePageLock();
        }
    }

    /// Clicking "Recover Data" while a scan or recovery runs returns to its
    /// progress rather than restarting the drive walk.
    private void ShowPage(string page)
    {
        if (page == "Recover" && (Recover.IsScanning || Recover.IsRecovering))
            Recover.ShowStep(RecoverFlow.Scanning);
        CurrentPage = page;
    }

    /// <summary>
    /// Returns null for null or empty input. The callers then fall back to the default page.
    /// </summary>
    private static string? Normalise(string page) => page switch
    {
        null or "" => null,           // closing Settings with nothing else open
        "Dashboard" => DefaultPage,   // old name during the rename
        "Results" => "Preview",       // old name for what Preview & Recover is now
        "Reports" => "Export",
        _ => page
    };

    /// Runs whenever a page becomes current — from the sidebar, from the home
    /// tiles, or from a command — so lazily-loaded pages need no wiring at the
    /// navigation call site (Clone never loaded while only ShowPage knew of
    /// it).
    public void OnPageShown(string page)
    {
        // Every page switch runs these checks, whatever started it. Each loader is responsible for
        // being cheap when it runs again.
        if (page == "Partitions") Partitions.EnsureLoaded();
        if (page == "LostPartitions") LostPartitions.EnsureSelection();
        if (page == "Raid") Raid.EnsureSelection();
        if (page == "Cctv") Cctv.EnsureSelection();
        if (page == "Clone") Clone.EnsureSelection();
        if (page == "ImageRecovery") _ = RefreshDiskImagesAsync();
        // The Preview page is the recovery flow's results step.
        if (page == "Preview") Recover.ShowStep(RecoverFlow.Results);

        // Deep Recovery preselects a deep scan while no work is running.
        if (page == "DeepRecovery" && !Recover.IsScanning && !Recover.IsRecovering
            && Recover.Flow is RecoverFlow.SelectDrive or RecoverFlow.ScanType)
            Recover.IsDeepScan = true;

        // The licence page always opens on the page that explains the offer,
        // whatever screen it was last left on. Only on arrival: going back to
        // the page later must not rip the activation form out of the middle
        // of what somebody is typing.
        if (page == "Licence" && Licence.Screen is LicenceScreen.Online or LicenceScreen.Offline)
            Licence.Screen = LicenceScreen.Overview;
        // Only an idle updater checks on arrival. The list of previous versions is reloaded on
        // every visit.
        if (page == "Update" && Update.State == UpdateState.Idle)
            Update.CheckAsync();              // opening the page shows the current news
        if (page == "Update") Update.LoadPreviousAsync();
        if (page == "Diagnose" && Diagnose.Disks.Count == 0)
            Diagnose.RefreshCommand.Execute(null);   // first visit self-populates; never auto-scans

        if (page == "FolderTree") FolderTree.EnsureSelection();
        if (page == "Sectors") Sectors.EnsureSelection();
        if (page == "IosBackup") IosBackup.EnsureLoaded();
        if (page == "Sessions") _ = Sessions.RefreshAsync();   // re-read, inc. sidecars written mid-visit
        if (page == "WriteTest") WriteTest.EnsureSelection();
        if (page == "Hash") Hash.EnsureSelection();
        if (page == "WriteBlock") WriteBlock.EnsureSelection();
        if (page == "DeviceFeedback") _ = DeviceFeedback.OnShownAsync();
    }

    public string PageTitle
    {
        get => Localization.Loc.T(PageTitleEnglish);
    }

    private string PageTitleEnglish => CurrentPage switch
    {
        "Recover" or "Preview" or "DeepRecovery" => Recover.Flow switch
        {
            RecoverFlow.SelectDrive => CurrentPage == "DeepRecovery" ? "Deep Recovery" : "Recover Data",
            RecoverFlow.ScanType => "Scan Type",
            RecoverFlow.Scanning => "Scanning",
            RecoverFlow.Results => "Scan Results",
            RecoverFlow.Destination => "Recovery Location",
            RecoverFlow.Recovering => "Recovering Files",
            _ => "Recovery Complete",
        },
        "Home" => "Home",
        "ScanDrives" => "Scan Drives",
        "LostPartitions" => "Partition Recovery",
        "Raid" => "RAID Recovery",
        "ImageRecovery" => "Disk Image Recovery",
        // "Advanced Recovery" rather than "Advanced", so the title never
        // matches the sidebar group's own name.
        "Advanced" => "Advanced Recovery",
        "Health" => "Drive Health",
        "Tools" => "Disk Tools",
        "Image" => "Create Disk Image",
        "Clone" => "Clone & Migrate",
        "Partitions" => "Partition Information",
        "Diagnose" => "Drive Check",
        "WriteTest" => "Write Test",
        "Hash" => "Hash & Verify",
        "DeviceFeedback" => "Device Feedback",
        "WriteBlock" => "Write Blocker",
        "FolderTree" => "Folder Tree",
        "Sectors" => "Sector Viewer",
        "IosBackup" => "iPhone Backup",
        "Organizer" => "Damage File Organizer",
        "Cctv" => "CCTV Recovery",
        "Sessions" => "Saved Scans",
        "Logs" => "Activity Log",
        "Export" => "Save & Export",
        "Licence" => "Licence",
        "Settings" => "Settings",
        "Help" => "Help & Support",
        "Update" => "Software Update",
        _ => "Recover Data",
    };

    // ----- navigation tree --------------------------------------------------

    /// The group a page belongs to, named as the sidebar displays it —
    /// English, which is what <c>PageTitle</c> is compared in; showing a page
    /// opens that group's panel (§4.2).
    public static string GroupOf(string page) => page switch
    {
        "Recover" or "Preview" or "ScanDrives" or "LostPartitions"
            or "Raid" or "Cctv" or "DeepRecovery" or "ImageRecovery"
            or "Advanced" or "Sessions" or "Organizer" or "IosBackup" => "Recovery",
        "Sectors" or "Partitions" or "FolderTree" or "WriteBlock" or "DeviceFeedback"
            or "Hash" or "Diagnose" or "WriteTest" or "Health" or "Tools"
            or "Image" or "Clone" => "Drive Tools",
        "Export" => "Recovered Files",
        "Licence" or "Help" or "Logs" or "Settings" or "Update" => "Account & Support",
        _ => ""
    };

    /// The group above the current page. The page title already
    /// names where the operator is, so this is a plain label, not a link, and
    /// is empty when it would only repeat the title.
    public string Breadcrumb
    {
        get
        {
            // Pages in the Recover flow and the Disk Tools pages name their own crumb instead of
            // the sidebar group.
            var inGroup = CurrentPage switch
            {
                "Recover" => "Recover Data",
                "Preview" => "Preview & Recover",
                "DeepRecovery" => "Deep Recovery",
                "Sectors" or "Image" or "Partitions" or "FolderTree" or "WriteBlock"
                    or "Diagnose" or "WriteTest" or "Hash" or "DeviceFeedback" => "Disk Tools",
                _ => GroupOf(CurrentPage),
            };
            // The crumb is compared with the English title, because both are untranslated at this
            // point. It is translated only when shown.
            return inGroup.Length == 0 || inGroup == PageTitleEnglish
                ? ""
                : Localization.Loc.T(inGroup);
        }
    }

    public bool HasBreadcrumb => Breadcrumb.Length > 0;

    // ----- theme ------------------------------------------------------------

    /// Glyph for the title-bar theme button: sun = switch to Light.
    public string ThemeGlyph =>
        ThemeManager.Current == AppTheme.Dark ? "WeatherSunny" : "WeatherNight";
    public string ThemeMenuText => Localization.Loc.T(ThemeManager.Current == AppTheme.Dark ? "Light Theme" : "Dark Theme");

    /// The raster in the header / title bar: /Assets/Brand/drepro-logo-{dark|light}.png.
    public string LogoSource =>
        ThemeManager.Current == AppTheme.Dark ? "/Assets/Brand/drepro-logo-dark.png" : "/Assets/Brand/drepro-logo-light.png";

    public bool IsDarkTheme
    {
        get => ThemeManager.Current == AppTheme.Dark;
        set
        {
            // The theme is toggled only on a real change, because ToggleTheme flips the theme and
            // does not set a given value.
            if (value == IsDarkTheme) return;
            ThemeManager.ToggleTheme();
            Raise(nameof(IsDarkTheme));
            Raise(nameof(IsLightTheme));
            Raise(nameof(ThemeGlyph));
            Raise(nameof(ThemeMenuText));
            Raise(nameof(LogoSource));
        }
    }
    public bool IsLightTheme { get => !IsDarkTheme; set => IsDarkTheme = !value; }

    // ----- clock ------------------------------------------------------------

    public string GreetingText => DateTime.Now.Hour switch
    {
        < 12 => "Good Morning,",
        < 17 => "Good Afternoon,",
        _ => "Good Evening,",
    };

    public string TodayDayText => DateTime.Now.ToString("dddd");
    public string TodayDateText => DateTime.Now.ToString("dd MMM yyyy");
    public string TimeText => DateTime.Now.ToString("hh:mm tt");

    private void RaiseClock()
    {
        Raise(nameof(GreetingText));
        Raise(nameof(TodayDayText));
        Raise(nameof(TodayDateText));
        Raise(nameof(TimeText));
    }

    // ----- footer activity widgets ------------------------------------------
    // One running indicator per activity, each opening its own page — a user
    // in Diagnose while a recovery runs sees the recovery still going.

    public ObservableCollection<RunningJob> RunningJobs { get; } = new();

    public bool HasRunningJobs => RunningJobs.Count > 0;

    public ICommand OpenJobCommand { get; }

    private void RefreshJobs()
    {
        var now = new List<RunningJob>(4);
        if (Recover.IsScanning)
            now.Add(new RunningJob("scan", "Scanning", Recover.ScanningDriveText,
                Recover.ProgressFraction, Recover.IsProgressIndeterminate,
                "Magnify", "Recover"));
        if (Recover.IsRecovering)
            now.Add(new RunningJob("recover", "Recovering Files", Recover.CurrentRecoveryFile,
                Recover.ProgressFraction, false,
                "BackupRestore", "Recover"));
        if (Imaging.IsRunning)
            now.Add(new RunningJob("image", "Creating Disk Image", Imaging.Stage,
                Imaging.Progress, false, "ContentCopy", "Image"));
        if (Clone.IsRunning)
            now.Add(new RunningJob("clone", Clone.JobTitle, Clone.Stage,
                Clone.Progress, false, "HarddiskPlus", "Clone"));
        if (LostPartitions.IsSearching)
            now.Add(new RunningJob("partitions", "Searching Partitions", LostPartitions.StatusText,
                LostPartitions.Progress, false, "ChartDonut", "LostPartitions"));
        if (Raid.IsBusy)
            now.Add(new RunningJob("raid", "RAID Recovery", Raid.StatusText,
                Raid.Progress, false, "Server", "Raid"));
        if (WriteTest.IsRunning)
            now.Add(new RunningJob("write-test", "Write Test", WriteTest.StatusText,
                WriteTest.Progress, false, "HarddiskRemove", "WriteTest"));
        if (Hash.IsRunning)
            now.Add(new RunningJob("hash", "Hash & Verify", Hash.StatusText,
                Hash.Progress, false, "Pound", "Hash"));
        if (DeviceFeedback.IsRunning)
            now.Add(new RunningJob("device-feedback", "Device Feedback", DeviceFeedback.StatusText,
                DeviceFeedback.Progress, false, "MessageAlertOutline", "DeviceFeedback"));

        // Drop finished jobs first so their indexes in the collection line up
        // with the snapshot below.
        for (var i = RunningJobs.Count - 1; i >= 0; i--)
            if (now.All(j => j.Key != RunningJobs[i].Key)) RunningJobs.RemoveAt(i);

        foreach (var job in now)
        {
            // A job that is still running is updated in place, not replaced. Bindings on its
            // footer widget keep the same object, and the item is not re-created on every tick.
            var existing = RunningJobs.FirstOrDefault(j => j.Key == job.Key);
            if (existing is not null) existing.Update(job);
            else RunningJobs.Add(job);
        }
        Raise(nameof(HasRunningJobs));
        RefreshFooterActivity();
    }

    // ----- persistent footer activity (DREPRO-UI.md §6.2) -------------------

    private bool _footerBusy;
    private double _footerFraction;
    private bool _footerIndeterminate;
    private bool _footerPaused;
    private string _footerPercent = "";
    private string _footerTitle = "";
    private string _footerDetail = "";
    private string _footerPage = "Recover";

    /// True while a scan, recovery or imaging job runs — the footer's
    /// persistent activity area (§6.2) appears only then.
    public bool FooterBusy
    {
        get => _footerBusy;
        private set => Set(ref _footerBusy, value);
    }
    public double FooterFraction
    {
        get => _footerFraction;
        private set => Set(ref _footerFraction, value);
    }
    public bool FooterIndeterminate
    {
        get => _footerIndeterminate;
        private set => Set(ref _footerIndeterminate, value);
    }
    public bool FooterPaused
    {
        get => _footerPaused;
        private set => Set(ref _footerPaused, value);
    }
    public string FooterPercent
    {
        get => _footerPercent;
        private set => Set(ref _footerPercent, value);
    }
    public string FooterTitle
    {
        get => _footerTitle;
        private set => Set(ref _footerTitle, value);
    }
    public string FooterDetail
    {
        get => _footerDetail;
        private set => Set(ref _footerDetail, value);
    }
    public string FooterPage
    {
        get => _footerPage;
        private set => Set(ref _footerPage, value);
    }

    /// Keep the footer activity line in step with whatever operation is
    /// running, so the operator can see progress from any page (§6.2).
    private void RefreshFooterActivity()
    {
        // Placeholder and status strings are passed through unchanged. Only a real estimate gets
        // "Left" added, so the footer never reads "Paused Left". The comparison is with the
        // translated text, because that is what the view model supplies.
        static string Left(string remaining) => remaining is "—" or ""
                                                     || remaining == Localization.Loc.T("Paused")
                                                     || remaining == Localization.Loc.T("Calculating…")
            ? remaining
            : Localization.Loc.F("{0} Left", remaining);

        // Scan is checked first, then recovery, then imaging. When several run at once, the footer
        // shows only the first one found.
        if (Recover.IsScanning)
        {
            ShowFooter(Recover.IsPaused ? "Scan Paused" : Recover.ScanTypeText, "Recover",
                Recover.ProgressFraction, Recover.IsProgressIndeterminate, Recover.IsPaused,
                RecoverViewModel.FilesText(Recover.AllTile.Count),
                Recover.FoundSizeText, Recover.ElapsedText, Left(Recover.RemainingText), Recover.SpeedText);
            return;
        }
        if (Recover.IsRecovering)
        {
            ShowFooter(Recover.IsRecoveryPaused ? "Recovery Paused" : "Recovering Files", "Recover",
                Recover.ProgressFraction, false, Recover.IsRecoveryPaused,
                Localization.Loc.F("{0} Files", Recover.RecoveryCountText),
                Recover.RecoveryElapsedText, Left(Recover.RecoveryRemainingText));
            return;
        }
        if (Imaging.IsRunning)
        {
            ShowFooter("Creating Disk Image", "Image", Imaging.Progress, false, false, Imaging.Stage);
            return;
        }

        // FooterBusy is cleared only when none of the three checks above matched. The other footer
        // values keep their last contents while hidden.
        FooterBusy = false;
    }

    private void ShowFooter(string title, string page, double fraction, bool indeterminate,
        bool paused, params string[] parts)
    {
        FooterTitle = Localization.Loc.T(title);
        FooterPage = page;
        FooterFraction = Math.Clamp(fraction, 0, 1);
        FooterIndeterminate = indeterminate;
        FooterPaused = paused;
        // The fraction is clamped to 0–1 first. For example, 0.4567 shows "45.7%", while 1.0 or
        // more shows "100%" rather than "100.0%". Indeterminate progress shows no percentage.
        FooterPercent = indeterminate ? "" : FooterFraction >= 1 ? "100%" : $"{FooterFraction * 100:0.0}%";
        // Blank parts and the placeholders "—" and "Nothing Yet" are dropped, so the detail never
        // shows empty separators.
        FooterDetail = string.Join("  ·  ", parts.Where(p => !string.IsNullOrWhiteSpace(p)
            && p is not ("—" or "Nothing Yet")));
        FooterBusy = true;
    }

    public string ActivityText => Localization.Loc.T(Recover.IsScanning ? "Scan In Progress"
                                                   : Recover.IsRecovering ? "Recovery In Progress"
                                                   : Imaging.IsRunning ? "Disk Imaging In Progress"
                                                   : WriteTest.IsRunning ? "Write Test In Progress"
                                                   : Hash.IsRunning ? "Hashing In Progress"
                                                   : "Ready");

    // ----- responsive sidebar -----------------------------------------------

    private double _windowWidth = 1400;

    public void OnWindowWidth(double width)
    {
        _windowWidth = width;
        RefreshSidebarMode();
    }

    /// <summary>
    /// The sidebar is compact when the user asked for it, or when the window is narrower than 1180
    /// px.
    /// </summary>
    public void RefreshSidebarMode() =>
        IsSidebarCompact = Services.AppSettings.Current.CompactSidebar || _windowWidth < 1180;

    private bool _isSidebarCompact;
    public bool IsSidebarCompact
    {
        get => _isSidebarCompact;
        private set
        {
            if (!Set(ref _isSidebarCompact, value)) return;
            Raise(nameof(SidebarWidth));
        }
    }

    /// Zero at the recovery decision points (§1.2): the operator is making a
    /// choice, and a list of other things to be distracted by sits beside it.
    public double SidebarWidth =>
        IsFullScreenFlow || IsPreviewFullScreen ? 0 : (IsSidebarCompact ? 80 : 262);

    /// Preview full-screen counts only on the recovery pages.
    public bool IsPreviewFullScreen => IsRecoverPage && Recover.IsPreviewFullScreen;

    public bool ShowShellChrome => !IsPreviewFullScreen;

    /// The recovery flow from scanning onwards takes the whole window.
    public bool IsFullScreenFlow => CurrentPage == "Recover"
        && Recover.Flow is RecoverFlow.Scanning or RecoverFlow.Results or RecoverFlow.Destination
                        or RecoverFlow.Recovering or RecoverFlow.Complete;

    public bool ShowSidebar => !IsFullScreenFlow;

    private void RaiseFullScreen()
    {
        Raise(nameof(IsFullScreenFlow));
        Raise(nameof(ShowSidebar));
        Raise(nameof(SidebarWidth));
    }

    // ----- sidebar groups ---------------------------------------------------

    private bool _navRecovery = true;
    private bool _navAdvanced;
    private bool _navDriveTools;
    private bool _navFiles;
    private bool _navAccount;
    private bool _navSupport;

    public bool NavRecoveryOpen
    {
        get => _navRecovery;
        set => Set(ref _navRecovery, value);
    }
    public bool NavAdvancedOpen
    {
        get => _navAdvanced;
        set => Set(ref _navAdvanced, value);
    }
    public bool NavDriveToolsOpen
    {
        get => _navDriveTools;
        set => Set(ref _navDriveTools, value);
    }
    public bool NavFilesOpen
    {
        get => _navFiles;
        set => Set(ref _navFiles, value);
    }
    public bool NavAccountOpen
    {
        get => _navAccount;
        set => Set(ref _navAccount, value);
    }
    public bool NavSupportOpen
    {
        get => _navSupport;
        set => Set(ref _navSupport, value);
    }

    /// Opens the sidebar group holding the page just shown.
    private void OpenGroupFor(string page)
    {
        switch (GroupOf(page))
        {
            case "Recovery": NavRecoveryOpen = true; break;
            case "Advanced": NavAdvancedOpen = true; break;
            case "Drive Tools": NavDriveToolsOpen = true; break;
            case "Recovered Files": NavFilesOpen = true; break;
            case "Account & Support": NavAccountOpen = true; break;
        }
    }

    private DataRecoveryPro.App.Services.SystemFactsSnapshot? _system;

    public DataRecoveryPro.App.Services.SystemFactsSnapshot? SystemFacts
    {
        get => _system;
        private set => Set(ref _system, value);
    }

    private async Task LoadSystemFactsAsync()
    {
        try
        {
            SystemFacts = await Task.Run(Services.SystemFactsSnapshot.Read);
        }
        catch (Exception ex)
        {
            Core.Diagnostics.AuditLog.Debug("system", "System facts could not be read: " + ex.Message);
        }
    }

    public string PoweredBy => Services.AppInfo.PoweredBy;

    /// The signed-in name, for the dashboard greeting.
    public string WelcomeText => Localization.Loc.F("Welcome Back, {0}",UserFirstName);

    public ObservableCollection<Services.DiskImageFile> DiskImages { get; } = new();

    public bool HasDiskImages => DiskImages.Count > 0;

    public async Task RefreshDiskImagesAsync()
    {
        // The folder is scanned off the UI thread. The collection is then replaced on the UI
        // thread after the await.
        var found = await Task.Run(() => Services.DiskImageFile.Find(Imaging.DestinationFolder, Imaging.LastImagePath));

        DiskImages.Clear();
        foreach (var f in found) DiskImages.Add(f);
        Raise(nameof(HasDiskImages));
    }

    private async Task DeleteDiskImageAsync(Services.DiskImageFile? image)
    {
        if (image is null) return;

        // The .txt certificate beside it records what the image contained, so
        // it goes with the image rather than being left behind to confuse.
        if (!await Services.DialogService.ConfirmAsync(new()
            {
                Title = "Delete Disk Image?",
                Message = Localization.Loc.F("{0} ({1}) will be permanently deleted from {2}.", image.Name, image.SizeText, image.Folder),
                Consequence = "The drive it was copied from is not touched. Any scan of this image can no longer be reopened, and the image cannot be recovered from the Recycle Bin.",
                PrimaryText = "Delete Image",
                IsDanger = true,
                Glyph = MahApps.Metro.IconPacks.PackIconMaterialKind.TrashCanOutline,
            })) return;

        try
        {
            System.IO.File.Delete(image.Path);
            // Both sidecar naming styles are tried, "image.ext.txt" and "image.txt", plus a .json
            // file. Each is deleted only if it exists.
            foreach (var sidecar in new[] { image.Path + ".txt",
                                            System.IO.Path.ChangeExtension(image.Path, ".txt"),
                                            System.IO.Path.ChangeExtension(image.Path, ".json") })
                if (System.IO.File.Exists(sidecar)) System.IO.File.Delete(sidecar);

            Core.Diagnostics.AuditLog.Info("imaging",
                $"Disk image '{image.Path}' deleted by the operator.");
            Services.ToastService.Show("Disk image deleted.", DataRecoveryPro.App.Controls.Tone.Success);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Services.ToastService.Show(Localization.Loc.F(
                "The image could not be deleted: {0}",
                Services.UiError.Text(ex)), DataRecoveryPro.App.Controls.Tone.Danger);
        }
        // The list is re-read after a successful delete and after a failed one, so it matches what
        // is on disk.
        await RefreshDiskImagesAsync();
    }

    /// What else the machine is doing with a drive — a read, write or rebuild.
    /// Null when nothing is.
    public string? DriveJobRunning() => Recover.IsScanning ? "Scanning"
        : Recover.IsRecovering ? "Recovering Files"
        : Imaging.IsRunning ? "Creating Disk Image"
        : Clone.IsRunning ? "Clone & Migrate"
        : LostPartitions.IsSearching ? "Searching Partitions"
        : Raid.IsBusy ? "RAID Recovery"
        : Diagnose.IsChecking ? "Drive Check"
        : Hash.IsRunning ? "Hash & Verify"
        : null;

    // ----- devices ----------------------------------------------------------

    public ObservableCollection<DiskViewModel> Disks { get; } = new();
    public ObservableCollection<VolumeTileViewModel> VolumeTiles { get; } = new();

    private bool _isLoadingDevices;
    private bool _isWaitingForDrive;
    private string _driveWaitText = "";
    private int? _listedDriveCount;
    private string? _driveListError;
    private int _loadingGeneration;
    private readonly DispatcherTimer _deviceSettle;

    public bool IsLoadingDevices
    {
        get => _isLoadingDevices;
        private set { if (Set(ref _isLoadingDevices, value)) Raise(nameof(ShowNoDrives)); }
    }

    /// A drive in use dropped out and the work is waiting for it to return.
    public bool IsWaitingForDrive
    {
        get => _isWaitingForDrive;
        private set => Set(ref _isWaitingForDrive, value);
    }

    public string DriveWaitText
    {
        get => _driveWaitText;
        private set => Set(ref _driveWaitText, value);
    }

    private void OnDriveWatch(DriveWatchEvent e)
    {
        switch (e.State)
        {
            case DriveWatchState.Waiting:
                IsWaitingForDrive = true;
                // The remaining time is shown as minutes and two-digit seconds. For example, 2 min
                // 5 s reads "2:05".
                DriveWaitText = Localization.Loc.F(
                    "Drive disconnected — waiting for it to come back · {0}:{1:00} left. Reconnect it (another USB port or cable if it keeps dropping out); the work resumes where it stopped. Nothing is marked unreadable meanwhile. Stop gives up and keeps what was found.",
                    (int)e.Remaining.TotalMinutes, e.Remaining.Seconds);
                return;
            case DriveWatchState.Found:
                IsWaitingForDrive = false;
                Services.ToastService.Show("The drive is back. The work resumed where it stopped.",
                    DataRecoveryPro.App.Controls.Tone.Success);
                return;
            case DriveWatchState.Lost:
                IsWaitingForDrive = false;
                Services.ToastService.Show("The drive did not come back. The work stopped; what was found is kept.",
                    DataRecoveryPro.App.Controls.Tone.Warning);
                return;
        }
    }

    public string DeviceSummary => _driveListError is { } error
        ? Localization.Loc.F("Drives Could Not Be Listed: {0}", error)
        : _listedDriveCount switch
        {
            null => Localization.Loc.T("Looking for drives…"),
            0 => Localization.Loc.T("No drives detected."),
            1 => Localization.Loc.T("1 drive detected."),
            var count => Localization.Loc.F("{0} drives detected.", count),
        };

    private void SetDeviceSummary(int? count, string? error = null)
    {
        _listedDriveCount = count;
        _driveListError = error;
        Raise(nameof(DeviceSummary));
    }

    public bool IsElevated { get; } = DeviceEnumerator.IsElevated();

    public int SignatureFormatCount { get; } = Core.Signatures.SignatureCatalog.All.Count;

    public string ElevationNotice => IsElevated
        ? "Running with administrator rights."
        : "Not running as administrator — physical drives cannot be opened for scanning.";

    /// Windows reported a device change; refresh once the burst has settled.
    public void OnDeviceChangeNotified()
    {
        // Stop followed by Start restarts the 1.5 s interval. Each new notification in a burst
        // pushes the refresh back, so one refresh runs after the last event.
        _deviceSettle.Stop();
        _deviceSettle.Start();
    }

    private async Task AutoRefreshDevicesAsync()
    {
        // Titles are taken by key before and after the reload. Any key that appears or disappears
        // becomes a Connected or Removed toast, so a refresh that changes nothing shows no toast.
        var before = DiskTitles(Disks);
        await LoadDevicesAsync();
        var after = DiskTitles(Disks);

        foreach (var (key, title) in after)
            if (!before.ContainsKey(key))
                Services.ToastService.Show(Localization.Loc.F("Drive Connected: {0}", title),
                    DataRecoveryPro.App.Controls.Tone.Success);
        foreach (var (key, title) in before)
            if (!after.ContainsKey(key))
                Services.ToastService.Show(Localization.Loc.F("Drive Removed: {0}", title),
                    DataRecoveryPro.App.Controls.Tone.Warning);

        // Drive Check re-reads only if it has been opened before (its list is not empty) and its
        // command can run now. A check that is in progress is never restarted by a plug-in.
        if (Diagnose.Disks.Count > 0 && Diagnose.RefreshCommand.CanExecute(null))
            Diagnose.RefreshCommand.Execute(null);
        LostPartitions.EnsureSelection();
    }

    private async Task LoadDevicesAsync()
    {
        // Each refresh takes a new generation number. A refresh that finishes after a newer one
        // has started returns without touching the lists, so an older enumeration can never
        // overwrite a newer one.
        var generation = ++_loadingGeneration;
        IsLoadingDevices = true;
        SetDeviceSummary(null);
        Recover.BeginLoadingVolumes();
        try
        {
            var disks = await Task.Run(() => _enumerator.EnumerateDisks());
            // The check comes straight after the only await before the lists are rebuilt. If it
            // moved further down, a stale result could clear and refill Disks while the newer
            // refresh was still running.
            if (generation != _loadingGeneration) return;   // a newer refresh has taken over

            Core.Diagnostics.AuditLog.Info("devices",
                $"Device inventory refreshed: {disks.Count} physical {(disks.Count == 1 ? "disk" : "disks")} Detected.");
            foreach (var disk in disks)
            {
                var view = new DiskViewModel(disk);
                Core.Diagnostics.AuditLog.Info("devices",
                    $"Disk {disk.Number}: {view.TypeText} · {view.Title} · S/N {view.SerialText} · FW {view.FirmwareText} · {view.BusText} · {view.FormFactorText} · {view.RpmText} · {view.ConnectionText}"
                    + (view.HasUsb ? $" · Via {view.UsbDeviceText}, USB S/N {view.UsbSerialText}, Hubs: {view.HubsText}" : "")
                    + (view.HasReportedAs ? " · Windows Calls It " + view.ReportedAsText : "")
                    + " · Identity From " + (disk.Identity?.Source ?? "Windows")
                    + " · Health " + Services.DriveHealthScale.Text(disk, "Image")
                    + (disk.HealthDetail.Sources.Count > 0
                        ? " From " + string.Join(", ", disk.HealthDetail.Sources) + "."
                        : "."));
            }

            // The logged view models above are thrown away, and fresh ones are added here. The
            // list is cleared before it is refilled, so bindings never see old and new disks
            // together.
            Disks.Clear();
            foreach (var disk in disks) Disks.Add(new DiskViewModel(disk));

            // One tile per drive letter, in letter order.
            VolumeTiles.Clear();
            // The same letter can appear under more than one disk. Grouping without regard to case
            // keeps only the first tile, so "c" and "C" make one tile and the letters sort as A,
            // C, D.
            foreach (var tile in Disks.SelectMany(d => d.VolumeTiles)
                         .Where(t => !string.IsNullOrEmpty(t.Volume.DriveLetter))
                         .GroupBy(t => t.Volume.DriveLetter, StringComparer.OrdinalIgnoreCase)
                         .Select(g => g.First())
                         .OrderBy(t => t.Volume.DriveLetter, StringComparer.OrdinalIgnoreCase))
                VolumeTiles.Add(tile);

            SetDeviceSummary(disks.Count);
            RaiseDeviceFigures();
            Raise(nameof(SelectedHealthDisk));
            Raise(nameof(ShowNoDrives));

            // Volumes are loaded only after Disks is rebuilt. The Partitions and Imaging pages are
            // then told that the devices changed, so they re-read from the new set.
            await Recover.LoadVolumesAsync(disks);
            Partitions.Invalidate();
            Imaging.OnDevicesChanged();
        }
        catch (Exception ex)
        {
            // On failure the count is cleared and the error text is stored. DeviceSummary then
            // shows the error instead of a count. Disks keeps whatever the last successful refresh
            // left.
            SetDeviceSummary(null, Services.UiError.Text(ex));
        }
        finally
        {
            // Only the newest refresh clears the loading flag. An older refresh that ends first
            // leaves the spinner up for the one still running.
            if (generation == _loadingGeneration) IsLoadingDevices = false;
        }
    }

    /// A disk's identity across refreshes: serial, name and size.
    internal static string DiskKey(DiskViewModel disk) =>
        $"{disk.Model.SerialNumber}|{disk.Title}|{disk.Model.SizeInBytes}";

    /// Each disk's title by its key; identical disks are told apart by a count.
    internal static Dictionary<string, string> DiskTitles(IEnumerable<DiskViewModel> disks)
    {
        // An ordinal comparer is used so that keys differing only in case or culture count as
        // different disks.
        var titles = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var disk in disks)
        {
            var key = DiskKey(disk);
            // Counting starts at 2 so that the second identical disk gets "key#2". Three identical
            // drives give "key", "key#2" and "key#3". The suffix depends on enumeration order, so
            // the order must stay the same between refreshes.
            var copy = 2;
            while (titles.ContainsKey(key))
            {
                key = $"{DiskKey(disk)}#{copy}";
                copy++;
            }
            titles[key] = disk.Title;
        }
        return titles;
    }

    // ----- dashboard figures ------------------------------------------------

    public string TotalDrivesText => Disks.Count.ToString();

    public string DrivesBreakdownText
    {
        get
        {
            var external = Disks.Count(d => d.IsExternal);
            return Localization.Loc.F("{0} Internal  |  {1} External", Disks.Count - external, external);
        }
    }

    /// <summary>
    /// Disks with no known size count as 0 bytes in the total.
    /// </summary>
    public string TotalCapacityText =>
        Core.Safety.DestinationGuard.FormatBytes(Disks.Sum(d => d.Model.SizeInBytes ?? 0));

    public string VolumesCountText => VolumeTiles.Count == 1
        ? "Across 1 Drive Letter"
        : Localization.Loc.F("Across {0} Drive Letters", VolumeTiles.Count);

    public string FilesFoundCountText => Recover.HasResults ? Recover.FilesFoundText : "0";

    public string FilesFoundSubText => Recover.HasResults ? "In The Current Scan" : "No Scan Run Yet";

    /// <summary>
    /// "Ready" needs elevation, at least one disk, and no unreadable disk. Without elevation the
    /// status reads "Limited", and otherwise "Check Drives".
    /// </summary>
    public string SystemReadyText =>
        IsElevated && Disks.Count > 0 && Disks.All(d => d.Model.Read != ReadState.Unreadable)
            ? "Ready"
            : !IsElevated ? "Limited" : "Check Drives";

    public string SystemReadySubText => !IsElevated
        ? "Not Running As Administrator"
        : Localization.Loc.F("Administrator · {0} Of {1} Drives Readable",
            Disks.Count(d => d.Model.Read != ReadState.Unreadable), Disks.Count);

    public int HealthyCount => Disks.Count(d => d.Model.Health == DeviceHealthState.Healthy);
    public int WarningCount => Disks.Count(d => d.Model.Health == DeviceHealthState.Warning);
    public int CriticalCount => Disks.Count(d => d.Model.Health == DeviceHealthState.Critical);
    public int UnknownHealthCount => Disks.Count(d => d.Model.Health == DeviceHealthState.Unknown);

    public double[] HealthValues => new double[] { HealthyCount, WarningCount, CriticalCount, UnknownHealthCount };

    /// <summary>
    /// With no disks every percentage is 0, which avoids dividing by zero.
    /// </summary>
    public double HealthyPercent => Disks.Count == 0 ? 0 : 100.0 * HealthyCount / Disks.Count;
    public double WarningPercent => Disks.Count == 0 ? 0 : 100.0 * WarningCount / Disks.Count;
    public double CriticalPercent => Disks.Count == 0 ? 0 : 100.0 * CriticalCount / Disks.Count;

    /// <summary>
    /// The arcs are stacked. With 60% healthy and 25% warning, warning starts at 60 and critical at
    /// 85.
    /// </summary>
    public double WarningArcStart => HealthyPercent;
    public double CriticalArcStart => HealthyPercent + WarningPercent;

    public string HealthHeadline =>
        Disks.Count == 0 ? "No Drives"
        : CriticalCount > 0
            ? Localization.Loc.F(CriticalCount == 1 ? "{0} Drive Is Failing" : "{0} Drives Are Failing", CriticalCount)
        : WarningCount > 0
            ? Localization.Loc.F(WarningCount == 1 ? "{0} Drive Needs Attention" : "{0} Drives Need Attention", WarningCount)
        : UnknownHealthCount == Disks.Count ? "Health Not Reported"
        : "All Drives Report Healthy";

    private void RaiseDeviceFigures()
    {
        foreach (var name in new[]
                 {
                     nameof(TotalDrivesText), nameof(DrivesBreakdownText), nameof(TotalCapacityText),
                     nameof(VolumesCountText), nameof(SystemReadyText), nameof(SystemReadySubText),
                     nameof(HealthyCount), nameof(WarningCount), nameof(CriticalCount),
                     nameof(UnknownHealthCount), nameof(HealthyPercent), nameof(WarningPercent),
                     nameof(CriticalPercent), nameof(WarningArcStart), nameof(CriticalArcStart),
                     nameof(HealthHeadline), nameof(HealthValues),
                 })
            Raise(name);
    }

    // ----- recent activity --------------------------------------------------

    private const int ActivityShown = 6;

    public ObservableCollection<ActivityItem> RecentActivity { get; } = new();

    public bool HasRecentActivity => RecentActivity.Count > 0;

    /// The newest entries of the last few daily logs.
    private async Task LoadActivityAsync()
    {
        try
        {
            var items = await Task.Run(() =>
            {
                var found = new List<ActivityItem>();
                var folder = Path.GetDirectoryName(Core.Diagnostics.AuditLog.LogFilePath);
                if (folder is null || !Directory.Exists(folder)) return found;

                // File names are sorted in descending order as strings, so the newest dated logs
                // come first. At most seven files are read.
                foreach (var file in Directory.GetFiles(folder, "drp-*.log").OrderByDescending(f => f).Take(7))
                {
                    string[] lines;
                    try
                    {
                        // The file is opened with ReadWrite sharing, so the log that is being
                        // written to can still be read.
                        using var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                        using var reader = new StreamReader(stream);
                        lines = reader.ReadToEnd().Split('\n');
                    }
                    catch (IOException) { continue; }

                    // Lines are read newest first. Reading stops as soon as six entries are found,
                    // even in the middle of a file.
                    for (var i = lines.Length - 1; i >= 0 && found.Count < ActivityShown; i--)
                        if (ActivityItem.TryParseLine(lines[i]) is { } item) found.Add(item);
                    if (found.Count >= ActivityShown) break;
                }
                return found;
            });

            RecentActivity.Clear();
            foreach (var item in items) RecentActivity.Add(item);
            Raise(nameof(HasRecentActivity));
        }
        catch (Exception ex)
        {
            Core.Diagnostics.AuditLog.Debug("ui", "Recent activity could not be read: " + ex.Message);
        }
    }

    private void OnAuditWritten(Core.Diagnostics.LogEntry entry)
    {
        // Entries that ActivityItem cannot turn into an item are left out of Recent Activity.
        var item = ActivityItem.From(entry.Timestamp, entry.Category, entry.Message);
        if (item is null) return;

        System.Windows.Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
        {
            // New entries go on top, and the list is trimmed back to six.
            RecentActivity.Insert(0, item);
            while (RecentActivity.Count > ActivityShown) RecentActivity.RemoveAt(RecentActivity.Count - 1);
            Raise(nameof(HasRecentActivity));
        }));
    }

    // ----- tips -------------------------------------------------------------

    private int _tipIndex;

    public IReadOnlyList<string> Tips { get; } =
    [
        "Always recover your files to a different drive from the one you are scanning.",
        "Stop using a drive the moment you notice files are missing. Every write can overwrite them.",
        "Run a Quick Scan first. It keeps original names and folders, and usually takes seconds.",
        "A Deep Scan can be paused, closed and resumed later from exactly where it stopped.",
        "On a failing drive, create a disk image first and scan the image instead of the drive.",
        "Preview a file before recovering it — a picture that previews will almost always open.",
    ];

    public int TipIndex
    {
        get => _tipIndex;
        set { if (Set(ref _tipIndex, value)) Raise(nameof(CurrentTip)); }
    }

    /// <summary>
    /// TipIndex only changes through the two wrapping commands, so it stays within the tip list.
    /// </summary>
    public string CurrentTip => Tips[TipIndex];

    // ----- folders ----------------------------------------------------------

    public string LogsFolder => Path.GetDirectoryName(Core.Diagnostics.AuditLog.LogFilePath) ?? "";

    public string SavedScansFolder => new Core.Scanning.ScanCheckpointStore(null).Folder;

    public string AppVersionText => Localization.Loc.F("Version {0}", Services.AppInfo.VersionText);

    private static void OpenFolder(string? folder)
    {
        if (string.IsNullOrWhiteSpace(folder)) return;
        try
        {
            Directory.CreateDirectory(folder);
            Process.Start(new ProcessStartInfo("explorer.exe", "\"" + folder + "\"") { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            Core.Diagnostics.AuditLog.Warning("ui", "The folder could not be opened: " + ex.Message);
        }
    }

    // ----- page lock --------------------------------------------------------

    /// The licensed feature the current page belongs to, if any.
    private DataRecoveryPro.Core.Licensing.ProductFeature? CurrentPageFeature =>
        DataRecoveryPro.Core.Licensing.Editions.ForPage(CurrentPage);

    private Core.Licensing.LockedText? CurrentLock {
        get {
            // Nothing is locked when demo mode shows every page, or on the Write Blocker page
            // while a disk is blocked.
            if(Services.DemoMode.ShowsEveryPage || StaysOpen) return null;
            var feature = CurrentPageFeature;
            return feature is { } f && !Services.DemoMode.Allows(f)
                   ? Services.DemoMode.Gate.Locked(f)
                   : null;
        }
    }

    /// The Write Blocker page stays open while any disk is write-blocked.
    private bool StaysOpen => CurrentPage == "WriteBlock"
        && Disks.Any(d => d.IsWriteBlocked);

    public bool IsCurrentPageLocked => CurrentLock is not null;
    public string LockedPageTitle   => CurrentLock is { } l ? Localization.Loc.T(l.Title) : "";

    public string LockedPageMessage => CurrentLock is { } l ? Localization.Loc.T(l.Message) : "";

    public string LockedPageAdvice => CurrentLock is { } l ? Localization.Loc.T(l.Advice) : "";

    public string LockedPageEdition => CurrentLock is { } l
        ? Core.Licensing.Editions.ProductName(l.Needed) : "";

    /// <summary>
    /// An evaluation lock or no lock offers Activate and Buy. A lock outside evaluation offers
    /// Upgrade and Check Now.
    /// </summary>
    public string LockedPagePrimaryText =>
        Localization.Loc.T(CurrentLock is { InEvaluation: false } ? "Upgrade" : "Activate");

    public string LockedPageSecondaryText =>
        Localization.Loc.T(CurrentLock is { InEvaluation: false } ? "Check Now" : "Buy Now");

    private ICommand? _lockedPrimaryCommand;
    private ICommand? _lockedSecondaryCommand;

    public ICommand LockedPagePrimaryCommand => _lockedPrimaryCommand ??= new RelayCommand(_ =>
    {
        if (CurrentLock is { InEvaluation: false }) Services.DemoMode.Upgrade();
        else Services.DemoMode.OpenActivation?.Invoke();
    });

    public ICommand LockedPageSecondaryCommand => _lockedSecondaryCommand ??= new RelayCommand(async _ =>
    {
        if (CurrentLock is { InEvaluation: false } && CurrentPageFeature is { } feature)
             await Services.DemoMode.CheckNowAsync(feature);
        else Services.DemoMode.BuyNow();
    });

    /// Re-raised on every page switch, licence change and plan re-read, so a
    /// locked page appears the instant navigation completes.
    private void RaisePageLock()
    {
        Raise(nameof(IsCurrentPageLocked));
        Raise(nameof(LockedPageTitle));
        Raise(nameof(LockedPageMessage));
        Raise(nameof(LockedPageAdvice));
        Raise(nameof(LockedPageEdition));
        Raise(nameof(LockedPagePrimaryText));
        Raise(nameof(LockedPageSecondaryText));
    }

    // ----- back / home ------------------------------------------------------

    private const int MaxHistory = 40;
    private readonly List<string> _history = new();
    private bool _goingBack;

    public ICommand GoBackCommand { get; private set; } = null!;
    public ICommand GoHomeCommand { get; private set; } = null!;
    public ICommand ShowDrivesCommand { get; private set; } = null!;
    public ICommand OpenHelpCommand { get; private set; } = null!;

    /// The footer language menu; the choice is saved in the settings.
    public ICommand SetLanguageCommand { get; private set; } = null!;

    /// Every language the operator can choose.
    public System.Collections.Generic.IReadOnlyList<DataRecoveryPro.App.Localization.LanguageInfo>
        Languages => DataRecoveryPro.App.Localization.Loc.Languages;

    /// The language in use — drives the footer picker.
    public DataRecoveryPro.App.Localization.LanguageInfo CurrentLanguage =>
        DataRecoveryPro.App.Localization.Loc.Instance.Language;

    public DataRecoveryPro.App.Localization.LanguageInfo SelectedLanguage
    {
        get => DataRecoveryPro.App.Localization.Loc.Instance.Language;
        set
        {
            // Null and the current language are ignored, so a picker re-binding does not save
            // settings again.
            if (value is not null && value != DataRecoveryPro.App.Localization.Loc.Instance.Language)
                SetLanguageCommand.Execute(value);
        }
    }

    private void InitialiseNavigation()
    {
        GoBackCommand = new RelayCommand(_ => GoBack(), _ => CanGoBack);
        GoHomeCommand = new RelayCommand(_ => GoHome());
        ShowDrivesCommand = new RelayCommand(_ => ShowDrives());
        OpenHelpCommand = new RelayCommand(p => { Help.ShowCategory(p as string ?? ""); CurrentPage = "Help"; });
        SetLanguageCommand = new RelayCommand(p =>
        {
            if (p is not DataRecoveryPro.App.Localization.LanguageInfo lang) return;

            // Persist the choice, then switch.
            Services.AppSettings.Current.Language = lang.Code;
            Services.AppSettings.Current.Save();
            DataRecoveryPro.App.Localization.Loc.Instance.SetLanguage(lang.Code);
        });

        // Imaging from the Recover Data flow preselects the same source on the
        // Create Disk Image page.
        Recover.RequestCreateImage = volume =>
        {
            CurrentPage = "Image";
            // If the volume is not among the imaging sources, the current source is kept.
            Imaging.SelectedSource = Imaging.Sources.Cast<VolumeChoice>()
                .FirstOrDefault(v => v.Key == volume.Key) ?? Imaging.SelectedSource;
        };

        // Scanning a doomed drive first usually ends in a ten-minute pause;
        // the health view is the place to make that decision.
        Recover.RequestDriveHealth = number =>
        {
            CurrentPage = "Health";
            // Show this disk's health.
            var disk = Disks.FirstOrDefault(d => d.Number == number);
            if (disk is not null) SelectedHealthDisk = disk;
        };

        Recover.RequestLostPartitions = number =>
        {
            CurrentPage = "LostPartitions";
            var disk = Disks.FirstOrDefault(d => d.Number == number);
            if (disk is not null) LostPartitions.SelectedDisk = disk;
        };
        Recover.RequestClone = number =>
        {
            CurrentPage = "Clone";
            Clone.SelectSource(number);
        };

        // A tour step that points at the drive list brings the drive list up.
        Tour.StepChanged += () =>
        {
            // Only tour steps whose target key starts with "Locations." bring up the drive list,
            // and only from outside the recovery pages.
            if (Tour.IsOpen && Tour.Current.TargetKey.StartsWith("Locations.", StringComparison.Ordinal)
                && !IsRecoverPage) ShowDrives();
        };

        // Page titles and breadcrumbs are translated, and the widgets keep
        // their own content — rebuild it on a language switch.
        Localization.Loc.LanguageChanged += OnLanguageChanged;

        Recover.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName is nameof(RecoverViewModel.Flow)
                               or nameof(RecoverViewModel.LocationView)
                               or nameof(RecoverViewModel.IsScanning)
                               or nameof(RecoverViewModel.IsRecovering))
                RaiseNavigation();
        };
    }

    private void RememberPage(string previous)
    {
        // GoBack sets _goingBack, so stepping back does not push the page it leaves. A null or
        // empty name is never stored.
        if (_goingBack || string.IsNullOrEmpty(previous)) return;
        if (_history.Count > 0 && _history[^1] == previous) return;   // re-showing the same page

        _history.Add(previous);
        // History is capped at 40 entries by dropping the oldest, so a long session does not grow
        // it without bound.
        if (_history.Count > MaxHistory) _history.RemoveAt(0);
        RaiseNavigation();
    }

    private bool IsRecoverPage => CurrentPage is "Recover" or "Preview" or "DeepRecovery";

    /// <summary>
    /// Back is available everywhere except Home with no history, no open overlay and no recovery
    /// step to undo.
    /// </summary>
    public bool CanGoBack =>
        IsSettingsOpen || (IsRecoverPage && Recover.CanStepBack) || _history.Count > 0 || !IsHome;

    public bool IsHome => CurrentPage == DefaultPage;

    public void GoBack()
    {
        // Back is applied in this order: close the overlay, step within the recovery flow, pop
        // page history, then go Home.
        if (IsSettingsOpen) { IsSettingsOpen = false; return; }

        // Step back within the recovery flow first — Next never stacks
        // navigation entries (DREPRO-BACKLOG.md Q-2).
        if (IsRecoverPage && Recover.CanStepBack)
        {
            Recover.StepBack();
            RaiseNavigation();
            return;
        }

        // Then page-to-page history.
        while (_history.Count > 0)
        {
            // Entries equal to the current page are skipped. Popping continues until a different
            // page is found, or history runs out and GoHome is called.
            var target = _history[^1];
            _history.RemoveAt(_history.Count - 1);
            if (target == CurrentPage) continue;

            _goingBack = true;
            // The flag is reset in finally, so an exception in a page loader cannot leave history
            // recording switched off.
            try { CurrentPage = target; }
            finally { _goingBack = false; }
            RaiseNavigation();
            return;
        }

        GoHome();
    }

    /// The header's Home button: back to the Home dashboard.
    public void GoHome()
    {
        IsSettingsOpen = false;
        CurrentPage = DefaultPage;
        RaiseNavigation();
    }

    /// Drive switcher: back to the disk list without losing scans.
    public void ShowDrives()
    {
        IsSettingsOpen = false;
        if (!IsRecoverPage) CurrentPage = "Recover";
        Recover.GoHome();
        RaiseNavigation();
    }

    private void RaiseNavigation()
    {
        Raise(nameof(CanGoBack));
        Raise(nameof(IsHome));
        Raise(nameof(PageTitle));
        Raise(nameof(Breadcrumb));
        Raise(nameof(HasBreadcrumb));
        // This asks WPF to re-query CanExecute, so the Back button picks up the new CanGoBack.
        System.Windows.Input.CommandManager.InvalidateRequerySuggested();
    }

    /// Rebuild what is displayed when the language changes. Everything here is
    /// rebuilt rather than patched, so no label is left in the old language.
    private void OnLanguageChanged()
    {
        // An empty property name re-reads every binding.
        Raise(string.Empty);

        foreach (var disk in Disks) disk.RefreshLanguage();
        Recover.RefreshLanguage();
    }
}
