/*
 * Drives the licence pages: an overview of the current licence, online activation with a licence
 * key, offline activation with a machine code and activation key, online or offline deactivation,
 * and the success and error pages. The Screen property selects the page, the commands move between
 * pages, and ShowSuccess and ShowError turn each outcome into a page while remembering where Try
 * Again and Back should return. Every status property is computed from LicenseManager.Current on
 * each read, and RaiseStatus refreshes them together after an operation or a LicenseChanged event.
 * IsBusy wraps each long operation, disabling commands through their CanExecute checks and holding
 * a BusyService scope until it ends. Clipboard, file and shell helpers catch their failures and
 * report them as toasts instead of throwing.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Input;
using DataRecoveryPro.App.Controls;
using DataRecoveryPro.App.Localization;
using DataRecoveryPro.App.Services;
using DataRecoveryPro.Core.Licensing;
using DataRecoveryPro.Core.Reporting;
using DataRecoveryPro.Core.Diagnostics;
using MahApps.Metro.IconPacks;

namespace DataRecoveryPro.App.ViewModels
{
    /// <summary>
    /// The licence screens: an overview, online and offline activation, and the
    /// success and error pages. Activation runs against <see cref="LicenseManager"/>,
    /// which is what the rest of the app already asks — so nothing else changes
    /// shape when this screen activates the key.
    /// </summary>
    public sealed class LicenceViewModel : ObservableObject
    {
        /// <summary>
        /// Every licence read and action goes through this one shared manager instance, so the
        /// properties here and the rest of the app see the same state.
        /// </summary>
        private readonly LicenseManager _licence = LicenseManager.Instance;

        public LicenceViewModel()
        {
            // The handler queues RaiseStatus on the UI dispatcher, so bound properties are
            // refreshed on the UI thread whatever thread raised LicenseChanged; when
            // Application.Current is null the refresh is skipped.
            _licence.LicenseChanged += _ =>
                System.Windows.Application.Current?.Dispatcher.BeginInvoke(new Action(RaiseStatus));

            // Opening activation lands on the online page and starts a reachability check without
            // awaiting it, so the page shows at once while the connection line reads as checking.
            ShowActivateCommand  = new RelayCommand(_ => { Screen = LicenceScreen.Online; _ = CheckConnectionAsync(); });
            ShowOnlineCommand    = new RelayCommand(_ => { Screen = LicenceScreen.Online; _ = CheckConnectionAsync(); });
            ShowOfflineCommand   = new RelayCommand(_ => ShowOffline());
            // Each command guarded by !IsBusy relies on the IsBusy setter calling
            // InvalidateRequerySuggested, which is what re-enables it once an operation ends.
            BackToOverviewCommand = new RelayCommand(_ => Screen = LicenceScreen.Overview, _ => !IsBusy);

            ActivateOnlineCommand = new RelayCommand(async _ => await ActivateOnlineAsync(),
                _ => !IsBusy);
            // Disabled while a check is in progress, which stops a second overlapping check; the
            // Connection setter invalidates the requery so the button comes back when the check
            // finishes.
            CheckConnectionCommand = new RelayCommand(async _ => await CheckConnectionAsync(),
                _ => Connection != ConnectionState.Checking);
            // ReadClipboard returns null when there is no text or the clipboard is busy, and the
            // ?? keeps the current input unchanged in that case instead of blanking it.
            PasteLicenceKeyCommand = new RelayCommand(_ => KeyInput = ReadClipboard() ?? KeyInput);
            CopyMachineCodeCommand = new RelayCommand(_ => Copy(MachineCode, "Machine code copied. Paste it into your account."));
            // The suggested file name starts with the computer name, for example
            // NAME-machine-code.txt.
            SaveMachineCodeCommand = new RelayCommand(async _ => await SaveTextAsync(MachineCode, $"{AppInfo.ComputerName}-machine-code.txt", "Save The Machine Code"));
            // Asks the manager for a fresh machine code, unlike ShowOffline which asks with fresh:
            // false; the setter passes the value through ScreenshotPrivacy.Identifier.
            NewMachineCodeCommand  = new RelayCommand(_ => MachineCode = _licence.GetMachineCode(fresh: true));
            PasteActivationKeyCommand = new RelayCommand(_ => ActivationKeyInput = ReadClipboard() ?? ActivationKeyInput);
            LoadActivationKeyCommand  = new RelayCommand(_ => LoadKeyFromFile());
            ActivateOfflineCommand = new RelayCommand(async _ => await ActivateOfflineAsync(),
                _ => !IsBusy);
            // Opens the portal when one is configured, otherwise the website; an empty PortalUrl
            // string is what selects the fallback.
            OpenAccountCommand = new RelayCommand(_ =>
                Open(AppInfo.PortalUrl.Length > 0 ? AppInfo.PortalUrl : AppInfo.WebsiteUrl));
            TryAgainCommand   = new RelayCommand(async _ => await TryAgainAsync(), _ => !IsBusy);
            // Returns to the page recorded by the last ShowError call, which starts as Overview.
            ErrorBackCommand  = new RelayCommand(_ => Screen = _errorBackTo, _ => !IsBusy);
            ContactSupportCommand = new RelayCommand(_ => ContactSupport());
            // Enabled only while a licence key is held, so copying never runs with an empty key.
            CopyLicenceCommand = new RelayCommand(
                _ => Copy(Info.LicenseKey, "Licence key copied to the clipboard."),
                _ => HasLicence);
            // Both deactivation commands need a held licence and an idle screen; RaiseStatus
            // requeries them when the licence changes.
            DeactivateCommand = new RelayCommand(async _ => await DeactivateOnlineAsync(), _ => HasLicence && !IsBusy);
            DeactivateOfflineCommand = new RelayCommand(async _ => await DeactivateOfflineAsync(), _ => HasLicence && !IsBusy);
            // A string passed as the command parameter is copied in place of the current
            // DeactivationCode; any other parameter falls back to the current code.
            CopyDeactivationCodeCommand = new RelayCommand(p =>
                Copy(p as string ?? DeactivationCode, "Deactivation code copied. Paste it into your account."));
            // The file name carries the computer name and the local time to the minute
            // (yyyyMMdd-HHmm), so several saved codes from the same computer get distinct names.
            SaveDeactivationCodeCommand = new RelayCommand(async _ => await SaveTextAsync(DeactivationFileText,
                $"{AppInfo.ComputerName}-deactivation-{DateTime.Now:yyyyMMdd-HHmm}.txt",
                "Save The Deactivation Code"));
            // The screen is reset to Overview before Completed is raised, so the next visit starts
            // on the overview page rather than the success page.
            DoneCommand = new RelayCommand(_ => { Screen = LicenceScreen.Overview; Completed?.Invoke(); });
        }

        /// <summary>Raised when the operator leaves the screen for good.</summary>
        public event Action? Completed;

        public ICommand ShowActivateCommand { get; }
        public ICommand ShowOnlineCommand { get; }
        public ICommand ShowOfflineCommand { get; }
        public ICommand BackToOverviewCommand { get; }
        public ICommand ActivateOnlineCommand { get; }
        public ICommand CheckConnectionCommand { get; }
        public ICommand PasteLicenceKeyCommand { get; }
        public ICommand CopyMachineCodeCommand { get; }
        public ICommand SaveMachineCodeCommand { get; }
        public ICommand NewMachineCodeCommand { get; }
        public ICommand PasteActivationKeyCommand { get; }
        public ICommand LoadActivationKeyCommand { get; }
        public ICommand ActivateOfflineCommand { get; }
        public ICommand OpenAccountCommand { get; }
        public ICommand TryAgainCommand { get; }
        public ICommand ErrorBackCommand { get; }
        public ICommand ContactSupportCommand { get; }
        public ICommand CopyLicenceCommand { get; }
        public ICommand DeactivateCommand { get; }
        public ICommand DeactivateOfflineCommand { get; }
        public ICommand CopyDeactivationCodeCommand { get; }
        public ICommand SaveDeactivationCodeCommand { get; }
        public ICommand DoneCommand { get; }

        // ---- navigation ----------------------------------------------------

        private LicenceScreen _screen;

        /// <summary>Which page is showing.</summary>
        public LicenceScreen Screen
        {
            get => _screen;
            set
            {
                // Set returns false when the value is unchanged, so the derived tab flags are
                // raised and the validation line is cleared only on a real page change.
                if (!Set(ref _screen, value)) return;
                Raise(nameof(IsOnlineTab));
                Raise(nameof(IsOfflineTab));
                Raise(nameof(ShowMethodTabs));
                // Any page change clears a validation message, so a message from one page never
                // shows on another.
                ValidationText = "";
            }
        }

        /// <summary>Whether the online activation page is showing; setting it
        /// switches to that page.</summary>
        public bool IsOnlineTab
        {
            get => Screen == LicenceScreen.Online;
            // Not guarded by the current page: setting it while already online leaves the screen
            // as is but starts another connection check.
            set { if (value) ShowOnlineCommand.Execute(null); }
        }

        public bool IsOfflineTab
        {
            get => Screen is LicenceScreen.Offline or LicenceScreen.OfflineVerifying;
            // Guarded so that selecting the offline tab while a key is being verified does not
            // call ShowOffline and pull the screen back from OfflineVerifying to Offline.
            set { if (value && !IsOfflineTab) ShowOfflineCommand.Execute(null); }
        }

        /// <summary>The method switcher shows on the online and offline
        /// activation pages, including while an offline key is verified.</summary>
        public bool ShowMethodTabs
            => Screen is LicenceScreen.Online or LicenceScreen.Offline or LicenceScreen.OfflineVerifying;

        /// <summary>
        /// _busyScope holds the handle from BusyService.Begin for as long as IsBusy is true.
        /// </summary>
        private bool _isBusy;
        private IDisposable? _busyScope;

        /// <summary>
        /// True while an activation or deactivation is running, so an overlay covers
        /// the page and the operator does not start the same thing twice.
        /// </summary>
        public bool IsBusy
        {
            get => _isBusy;
            private set
            {
                if (!Set(ref _isBusy, value)) return;
                // Re-evaluates every command's CanExecute, so the !IsBusy checks take effect at
                // once instead of waiting for the next input event.
                CommandManager.InvalidateRequerySuggested();
                if (value)
                    _busyScope ??= BusyService.Begin("Working on your licence…");
                else
                {
                    // Disposing the scope ends the busy overlay; clearing the field lets the next
                    // busy period begin a new scope, which ??= would otherwise skip.
                    _busyScope?.Dispose();
                    _busyScope = null;
                }
            }
        }

        // ---- overview ------------------------------------------------------

        private string _validationText = "";

        public string ValidationText
        {
            get => _validationText;
            private set
            {
                // HasValidation is derived from the text, so it is raised only when the text
                // actually changes.
                if (Set(ref _validationText, value))
                    Raise(nameof(HasValidation));
            }
        }

        public bool HasValidation => ValidationText.Length > 0;

        /// <summary>
        /// Read from the manager on every access rather than cached, so each status property
        /// reflects the latest licence once RaiseStatus tells the bindings to read again.
        /// </summary>
        private LicenseInfo Info => _licence.Current;
        public bool HasLicence => !string.IsNullOrWhiteSpace(Info.LicenseKey);
        public bool IsActive => Info.IsActivated;
        /// <summary>
        /// The manager reports a due online confirmation with the status string "checkin"; a clock
        /// problem uses "clock".
        /// </summary>
        private bool IsCheckInDue => Info.Status == "checkin";

        /// <summary>
        /// Order matters: activation wins first, then a clock problem, then expiry, then a due
        /// check-in, and anything else reads as Trial, so an expired licence whose status is
        /// "clock" shows the clock message.
        /// </summary>
        public string StatusText => Info.IsActivated
            ? Loc.T("Active")
            : Info.Status == "clock"
                ? Loc.T("Check Date And Time")
                : Info.IsExpired
                    ? Loc.T("Expired")
                    : (IsCheckInDue ? Loc.T("Check-In Needed") : Loc.T("Trial"));

        /// <summary>
        /// Clock problems and expiry are shown as danger; a due check-in and the trial share the
        /// warning tone.
        /// </summary>
        public Tone StatusTone => Info.IsActivated
            ? Tone.Success
            : (Info.IsExpired || Info.Status == "clock" ? Tone.Danger : Tone.Warning);

        public string StatusDetail
        {
            get
            {
                if (Info.IsActivated)
                    return Info.ExpiresAt is { } until
                        ? Loc.F("Valid Until {0}", until.ToLocalTime().ToString("dd MMM yyyy"))
                        : Loc.T("Perpetual Licence");
                // Same precedence as StatusText; for an expired licence with no expiry date the
                // placeholder becomes empty and Trim removes the space left before it.
                return Info.Status == "clock" ? Loc.T("This computer's clock shows an earlier time than DRE Pro last saw. Set the correct date and time.") : Info.IsExpired ? Loc.F("Expired {0}", Info.ExpiresAt?.ToLocalTime().ToString("dd MMM yyyy") ?? "").Trim() : IsCheckInDue ? Loc.T("Waiting to be confirmed online") : Loc.T("Free trial — activate with your licence key");
            }
        }

        /// <summary>True whenever this computer is not activated — the evaluation,
        /// a lapsed licence, a due check-in or a clock problem.</summary>
        public bool NeedsAttention => !Info.IsActivated;

        /// <summary>The line under Needs Your Attention: what failed, why, and what to
        /// do about it.</summary>
        public string AttentionText
        {
            get
            {
                // An activated computer has nothing to explain, so the line is empty and the
                // attention section has no text.
                if (Info.IsActivated)
                    return "";
                if (Info.Status == "clock")
                    return Loc.T("The licence waits until this computer's date and time are correct. Set them, then restart DRE Pro.");
                if (Info.IsExpired)
                    return Loc.F("Your licence ran out on {0}. DRE Pro is back to the free evaluation: scanning and the watermarked preview still work, and your scans, results and settings are kept. Renew to carry on recovering on this computer with the same key.",
                        Info.ExpiresAt?.ToLocalTime().ToString("dd MMM yyyy") ?? "");
                // When no check-in date is known, the localized word "activation" is used in the
                // date's place, so the sentence still reads as a sentence.
                return IsCheckInDue
                    ? Loc.F("DRE Pro confirms the licence online every couple of weeks, and this computer has not been online to do so since {0}. Connect to the internet and choose Check Again; nothing else is needed.",
                        Info.CheckedAt?.ToLocalTime().ToString("dd MMM yyyy") ?? Loc.T("activation"))
                    : Loc.T("This is the free evaluation: it scans, lists and previews with a watermark. Buy a licence to recover files, or activate the key you have.");
            }
        }

        /// <summary>Renew is offered when the plan has run out, a check-in is due,
        /// or the plan is inside the fortnight before it ends.</summary>
        public bool ShowRenew => HasLicence
            && Info.ExpiresAt is { } ends
            && (Info.IsExpired || IsCheckInDue || ends <= DateTime.UtcNow.AddDays(14));

        /// <summary>Buy is offered whenever this computer is not activated, unless
        /// the clock is the problem.</summary>
        public bool ShowBuyNow => !Info.IsActivated && Info.Status != "clock";

        /// <summary>
        /// Check Again only makes sense with a key to confirm and when the clock is not the cause,
        /// matching the rule that hides Buy on a clock problem.
        /// </summary>
        public bool ShowCheckAgain => HasLicence && !Info.IsActivated && Info.Status != "clock";

        /// <summary>
        /// The three overview commands are created on first read and then reused, so the bindings
        /// always get the same instance.
        /// </summary>
        private ICommand? _buyNowCommand;
        public ICommand BuyNowCommand => _buyNowCommand ??= new RelayCommand(_ =>
            Open(AppInfo.BuyUrl));

        private ICommand? _renewCommand;
        /// <summary>
        /// The trailing slash is trimmed before "/licenses" is appended, so a portal address ending
        /// in '/' does not produce a double slash; with no portal the buy page is used.
        /// </summary>
        public ICommand RenewCommand => _renewCommand ??= new RelayCommand(_ =>
            Open(AppInfo.PortalUrl.Length > 0
                ? AppInfo.PortalUrl.TrimEnd('/') + "/licenses"
                : AppInfo.BuyUrl));

        private ICommand? _checkAgainCommand;
        public ICommand CheckAgainCommand => _checkAgainCommand ??= new RelayCommand(
            async _ => await CheckAgainAsync(), _ => !IsBusy);

        /// <summary>
        /// Asks the manager to confirm the licence online, refreshes every status property, then
        /// reports the outcome as a toast; finally clears IsBusy even if validation throws.
        /// </summary>
        private async Task CheckAgainAsync()
        {
            IsBusy = true;
            try
            {
                var result = await _licence.ValidateAsync();
                RaiseStatus();
                // The outcome is read from _licence.Current rather than from result, so the toast
                // matches what the refreshed overview now shows.
                if (_licence.Current.IsActivated)
                    ToastService.Show(Loc.F("Licence confirmed. Valid until {0}.",
                        _licence.Current.ExpiresAt?.ToLocalTime().ToString("dd MMM yyyy") ?? Loc.T("Perpetual")), Tone.Success);
                else
                    ToastService.Show(Loc.T(result.Message), Tone.Warning);
            }
            finally { IsBusy = false; }
        }

        public string ProductText => AppInfo.FullName;
        /// <summary>
        /// MaskedKey comes from the manager; without a key the field reads Not Activated.
        /// </summary>
        public string MaskedKeyText => HasLicence ? Info.MaskedKey : Loc.T("Not Activated");
        /// <summary>What the licence grants, or Free Evaluation while no key is held.</summary>
        public string PlanText => HasLicence ? Info.PlanName : Loc.T("Free Evaluation");
        public string LicenceTypeText => HasLicence
            ? (Info.ExpiresAt.HasValue ? Loc.F("Time-Limited · Until {0}", Info.ExpiresAt.Value.ToLocalTime().ToString("dd MMM yyyy")) : Loc.T("Perpetual"))
            : Loc.T("Trial");
        /// <summary>
        /// Times on the overview use a 12-hour clock with AM/PM, converted from the stored time to
        /// local time.
        /// </summary>
        public string ActivatedOnText => Info.ActivatedAt is { } at
            ? at.ToLocalTime().ToString("dd MMM yyyy, hh:mm tt")
            : Loc.T("Not Available");
        public string ComputerText => AppInfo.ComputerName;
        /// <summary>
        /// The hardware identifier is passed through ScreenshotPrivacy.Identifier before display,
        /// unlike the text written into a saved deactivation file.
        /// </summary>
        public string HardwareIdText => ScreenshotPrivacy.Identifier(_licence.HardwareIdText);
        /// <summary>Who the licence was issued to, with the address the key names,
        /// or not available.</summary>
        public string LicensedToText => HasLicence && Info.LicensedTo.Length > 0
            ? (Info.LicensedToEmail.Length > 0 ? Info.LicensedTo + " (" + Info.LicensedToEmail + ")" : Info.LicensedTo)
            : Loc.T("Not Available");
        /// <summary>How this computer was activated — offline with a machine code,
        /// or online.</summary>
        public string MethodText => HasLicence
            ? (Info.ActivationMethod == "offline" ? Loc.T("Offline (Machine Code)") : Loc.T("Online"))
            : Loc.T("Not Activated");
        /// <summary>Seats in use against the allowance the key carries, unlimited
        /// when the key sets no allowance, or not available.</summary>
        public string SeatsText => Info.MaxActivations is > 0 && Info.ActiveActivations is not null
            ? Loc.F("{0} of {1} computers activated", Info.ActiveActivations, Info.MaxActivations)
            : (Info.MaxActivations is null && HasLicence
                ? Loc.T("Unlimited Computers")
                : Loc.T("Not Available"));
        public string LastCheckedText => Info.CheckedAt is { } checkedAt
            ? checkedAt.ToLocalTime().ToString("dd MMM yyyy, hh:mm tt")
            : Loc.T("Not Available");
        /// <summary>
        /// The scheme and any trailing slash are removed so the address reads as plain text in
        /// sentences such as the saved deactivation instructions.
        /// </summary>
        public string AccountUrl => (AppInfo.PortalUrl.Length > 0 ? AppInfo.PortalUrl : AppInfo.WebsiteUrl)
            .Replace("https://", "").Replace("http://", "").TrimEnd('/');

        public IReadOnlyList<OfflineDeactivation> RecentDeactivations => _licence.RecentDeactivations;
        /// <summary>
        /// Past offline deactivations are offered only when no licence is held, so the list does
        /// not sit beside an active key.
        /// </summary>
        public bool HasRecentDeactivations => RecentDeactivations.Count > 0 && !HasLicence;

        /// <summary>
        /// Raises change notifications for every property derived from the current licence; a new
        /// licence-dependent property must be added to this list, or its binding will keep showing
        /// the old value.
        /// </summary>
        private void RaiseStatus()
        {
            foreach (var p in new[] {nameof(HasLicence), nameof(IsActive), nameof(StatusText), nameof(StatusTone),
                         nameof(StatusDetail), nameof(MaskedKeyText), nameof(PlanText), nameof(LicenceTypeText), nameof(ActivatedOnText), nameof(LicensedToText),
                         nameof(MethodText), nameof(SeatsText), nameof(LastCheckedText),
                         nameof(RecentDeactivations), nameof(HasRecentDeactivations), nameof(NeedsAttention),
                         nameof(AttentionText), nameof(ShowRenew), nameof(ShowBuyNow), nameof(ShowCheckAgain)}) Raise(p);
            // HasLicence feeds the CanExecute of the copy and deactivate commands, so they are
            // requeried after the notifications.
            CommandManager.InvalidateRequerySuggested();
        }

        // ---- connection ----------------------------------------------------

        private ConnectionState _connection;

        /// <summary>Whether the license server answered a quick reachability check.</summary>
        public ConnectionState Connection
        {
            get => _connection;
            private set
            {
                // ConnectionText, ConnectionTone and the CanExecute of CheckConnectionCommand all
                // depend on this value, so each is refreshed on a change.
                if (!Set(ref _connection, value)) return;
                Raise(nameof(ConnectionText));
                Raise(nameof(ConnectionTone));
                CommandManager.InvalidateRequerySuggested();
            }
        }

        /// <summary>
        /// Any state other than Connected or Unavailable, including Checking, shows the checking
        /// text with a neutral tone.
        /// </summary>
        public string ConnectionText => Connection switch
        {
            ConnectionState.Connected => Loc.T("Connected To The Licence Server"),
            ConnectionState.Unavailable => Loc.T("Licence Server Not Reachable"),
            _ => Loc.T("Checking connection…"),
        };

        public Tone ConnectionTone => Connection switch
        {
            ConnectionState.Connected => Tone.Success,
            ConnectionState.Unavailable => Tone.Danger,
            _ => Tone.Neutral,
        };

        public async Task CheckConnectionAsync()
        {
            // Setting Checking first disables the check command and shows the checking text while
            // the server is asked; the result then sets Connected or Unavailable.
            Connection = ConnectionState.Checking;
            Connection = await _licence.CanReachServerAsync() ? ConnectionState.Connected : ConnectionState.Unavailable;
        }

        // ---- online activation ----------------------------------------------

        /// <summary>The pasted licence key, trimmed.</summary>
        private string _keyInput = "";
        public string KeyInput
        {
            get => _keyInput;
            // A null value becomes empty and the text is trimmed before storing, and the
            // validation line clears only when the stored value changes.
            set { if (Set(ref _keyInput, (value ?? "").Trim())) ValidationText = ""; }
        }

        /// <summary>
        /// An empty key sets a validation message without going busy or contacting the server;
        /// otherwise the manager's result is turned into the success page or an error page that
        /// returns to the online page.
        /// </summary>
        private async Task ActivateOnlineAsync()
        {
            if (KeyInput.Trim().Length == 0)
            {
                ValidationText = Loc.T("Paste the licence key from your purchase email.");
                return;
            }

            IsBusy = true;
            try
            {
                var result = await _licence.ActivateAsync(licenseKey: KeyInput);
                if (result.Success)
                    ShowSuccess(result.WasAlreadyActive, "online");
                else
                    ShowError(result.Failure, result.Message, LicenceScreen.Online);
            }
            finally
            {
                // Cleared before any caller continues, so Try Again can run this method again
                // straight after it returns.
                IsBusy = false;
            }
        }

        // ---- offline activation ---------------------------------------------

        private string _machineCode = "";

        /// <summary>This computer's machine code, as shown for offline activation.</summary>
        public string MachineCode
        {
            get => _machineCode;
            // The stored value is whatever ScreenshotPrivacy.Identifier returns for the manager's
            // code, and that stored value is what gets copied and saved.
            private set => Set(ref _machineCode, ScreenshotPrivacy.Identifier(value));
        }

        private string _activationKeyInput = "";
        public string ActivationKeyInput
        {
            get => _activationKeyInput;
            // Unlike KeyInput this is not trimmed on entry, so the text box keeps what was pasted;
            // ActivateOfflineAsync trims it before use.
            set { if (Set(ref _activationKeyInput, value ?? "")) ValidationText = ""; }
        }

        /// <summary>The steps shown while an activation key is verified, in order.</summary>
        public ObservableCollection<VerificationCheck> Checks { get; } = new()
        {
            new VerificationCheck("The Key Is Complete And Typed Correctly"),
            new VerificationCheck("Signed By The DRE Pro Licence Server"),
            new VerificationCheck("Issued For This Computer's Machine Code"),
            new VerificationCheck("Licence Is Valid And Not Expired"),
            new VerificationCheck("Locked To This Computer And Saved"),
        };

        /// <summary>
        /// Loads the existing machine code (fresh: false) before switching pages, so the offline
        /// page opens with a code to show.
        /// </summary>
        private void ShowOffline()
        {
            MachineCode = _licence.GetMachineCode(fresh: false);
            Screen = LicenceScreen.Offline;
        }

        /// <summary>
        /// Runs the offline key check and animates Checks as a step-by-step verification: steps
        /// before the failing one turn green, the failing step turns red, later steps stay neutral,
        /// then the success or error page follows.
        /// </summary>
        private async Task ActivateOfflineAsync()
        {
            var key = ActivationKeyInput.Trim();
            if (key.Length == 0)
            {
                ValidationText = Loc.T("Paste the activation key your account gave for this computer's machine code.");
                return;
            }

            // Resetting every step to neutral removes the marks of any earlier attempt before the
            // new run begins.
            foreach (var check in Checks)
                check.Tone = Tone.Neutral;
            Screen = LicenceScreen.OfflineVerifying;
            IsBusy = true;

            LicenseActivationResult result;
            try
            {
                // ActivateWithKey is synchronous, so it runs on the thread pool to keep the UI
                // responsive while it works.
                result = await Task.Run(() => _licence.ActivateWithKey(key));

                // The failure is mapped to the index of the step shown as failed; a success or an
                // already-active result uses Checks.Count, one past the last step, so every step
                // turns green. Unlisted failures land on index 3, the validity step.
                var failedAt = result.Success || result.WasAlreadyActive ? Checks.Count
                    : result.Failure switch
                    {
                        LicenseFailure.InvalidResponseFile or LicenseFailure.SignatureInvalid => 0,
                        LicenseFailure.WrongKindOfResponse => 1,
                        LicenseFailure.WrongMachine => 2,
                        LicenseFailure.FileError => 4,
                        _ => 3,
                    };

                // Example with WrongMachine (index 2): after 220 ms step 0 turns green, then step
                // 1, then step 2 turns red and the loop stops, with steps 3 and 4 left neutral; a
                // success takes five steps, 1100 ms, plus the final 350 ms pause.
                for (var i = 0; i < Checks.Count; i++)
                {
                    await Task.Delay(220);
                    if (i < failedAt) Checks[i].Tone = Tone.Success;
                    else if (i == failedAt) { Checks[i].Tone = Tone.Danger; break; }
                }
                await Task.Delay(350);
            }
            finally
            {
                // Busy ends before navigation, so the result page opens with its commands already
                // enabled.
                IsBusy = false;
            }

            if (result.Success)
            {
                // The key is cleared only on success; after a failure it is kept so Try Again can
                // reuse it without pasting again.
                ActivationKeyInput = "";
                ShowSuccess(result.WasAlreadyActive, "offline");
            }
            else
            {
                ShowError(result.Failure, result.Message, LicenceScreen.Offline);
            }
        }

        /// <summary>
        /// Cancelling the dialog changes nothing; a file that cannot be read leaves the current
        /// input as is and shows a warning, while other exception types are not caught here.
        /// </summary>
        private void LoadKeyFromFile()
        {
            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Title = Loc.T("Open The Activation Key"),
                Filter = "Text (*.txt)|*.txt|All Files (*.*)|*.*",
                CheckFileExists = true,
            };
            if (dialog.ShowDialog() != true) return;
            try { ActivationKeyInput = File.ReadAllText(dialog.FileName).Trim(); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                ToastService.Show(Loc.F("The file could not be read: {0}", UiError.Text(ex)), Tone.Warning);
            }
        }

        // ---- deactivation ----------------------------------------------------

        private string _deactivationCode = "";
        /// <summary>
        /// Left at default until an offline deactivation runs; DeactivatedAtText treats the default
        /// as no deactivation yet.
        /// </summary>
        private DateTime _deactivatedAt;

        /// <summary>The offline deactivation code being shown. Set once the
        /// licence has been removed, and never regenerated — the operator may
        /// copy or save it as many times as needed, and pasting it twice frees
        /// one seat, not two.</summary>
        public string DeactivationCode
        {
            get => _deactivationCode;
            private set => Set(ref _deactivationCode, value);
        }

        /// <summary>
        /// The on-screen time includes seconds and AM/PM, converted to local time.
        /// </summary>
        public string DeactivatedAtText => _deactivatedAt == default ? "" : _deactivatedAt.ToLocalTime().ToString("dd MMM yyyy, hh:mm:ss tt");

        /// <summary>What goes into a saved file — the code, with enough text
        /// around it that the support team can read it months later.</summary>
        private string DeactivationFileText =>
            "DRE Pro — Offline Deactivation Code" + Environment.NewLine +
            $"Computer: {AppInfo.ComputerName} (Hardware ID {_licence.HardwareIdText})" + Environment.NewLine +
            $"Deactivated: {_deactivatedAt.ToLocalTime():dd MMM yyyy, HH:mm:ss} ({_deactivatedAt:u})" + Environment.NewLine +
            Environment.NewLine +
            DeactivationCode + Environment.NewLine + Environment.NewLine +
            "Sign in to your account at " + AccountUrl +
            ", open Licences, choose Offline Deactivation, and paste the code above.";

        /// <summary>
        /// Confirms with the operator first, and a cancel returns before going busy. A successful
        /// online deactivation shows a toast; a lost connection offers offline deactivation
        /// instead; any other failure shows the server's reason in a dialog.
        /// </summary>
        private async Task DeactivateOnlineAsync()
        {
            if (!await DialogService.ConfirmAsync(new ConfirmRequest
            {
                Title = Loc.T("Deactivate Licence?"),
                Message = Loc.F("DRE Pro will be deactivated on {0}, and its activation returned to your licence.", AppInfo.ComputerName),
                Consequence = Loc.T("You can activate another computer with it. This computer goes back to the free evaluation. Scans, recovered files, and reports are not affected."),
                PrimaryText = Loc.T("Deactivate Online"), IsDanger = true, Glyph = MahApps.Metro.IconPacks.PackIconMaterialKind.LinkVariantOff,
            })) return;

            IsBusy = true;
            try
            {
                var result = await _licence.DeactivateAsync();
                if (result.Success)
                    ToastService.Show(Loc.T("Licence deactivated. Its seat is free for another computer."), Tone.Success);
                else if (result.Failure == LicenseFailure.InternetUnavailable)
                {
                    // Nothing was changed — say what the operator's two options are.
                    if (await DialogService.ConfirmAsync(new ConfirmRequest
                    {
                        Title = Loc.T("No Internet — Deactivate Offline?"),
                        Message = Loc.T("The licence server could not be reached."),
                        Consequence = Loc.T("Deactivating offline removes the licence here now and gives you a deactivation code. Paste it into your account from any computer with internet to free the seat."),
                        PrimaryText = Loc.T("Deactivate Offline"), CancelText = Loc.T("Keep Licence"),
                        IsDanger = true, Glyph = MahApps.Metro.IconPacks.PackIconMaterialKind.WifiOff,
                    })) DoDeactivateOffline();
                }
                else
                    await DialogService.InformAsync(Loc.T("Deactivation Refused"), result.Message);
            }
            finally { IsBusy = false; RaiseStatus(); }
        }

        /// <summary>
        /// Only the confirmation is awaited here; the removal itself is the synchronous
        /// DoDeactivateOffline, shared with the fallback path of DeactivateOnlineAsync.
        /// </summary>
        private async Task DeactivateOfflineAsync()
        {
            if (!await DialogService.ConfirmAsync(new ConfirmRequest
            {
                Title = Loc.T("Deactivate Offline?"),
                Message = Loc.F("The licence will be removed from {0} now, without an internet connection.", AppInfo.ComputerName),
                Consequence = Loc.T("You get a deactivation code, stamped with this moment. Paste it into your account from any computer with internet and the seat is freed for another computer. Until then the seat stays counted."),
                PrimaryText = Loc.T("Deactivate Offline"), IsDanger = true, Glyph = MahApps.Metro.IconPacks.PackIconMaterialKind.LinkVariantOff,
            })) return;
            DoDeactivateOffline();
        }

        private void DoDeactivateOffline()
        {
            // A null record means there was no licence to remove, which ends with a warning and no
            // page change.
            var record = _licence.DeactivateOffline();
            if (record is null)
            {
                ToastService.Show(Loc.T("There is no licence on this computer to deactivate."), Tone.Warning);
                return;
            }

            // This is the only place the deactivation code and time are set, so copying or saving
            // afterwards always uses the same code.
            DeactivationCode = record.Code;
            _deactivatedAt = record.DeactivatedAtUtc;
            // DeactivatedAtText is computed from the field rather than a property setter, so its
            // notification is raised by hand.
            Raise(nameof(DeactivatedAtText));
            RaiseStatus();
            // Status is refreshed before the page switch, so the overview is already current when
            // the operator returns to it.
            Screen = LicenceScreen.Deactivated;
            AuditLog.Info("licensing", "Offline deactivation code shown to the operator.");
        }

        // ---- success and error pages ------------------------------------------

        private bool _wasAlreadyActive;
        public bool WasAlreadyActive
        {
            get => _wasAlreadyActive;
            // SuccessTitle and SuccessMessage are derived from this flag, so both are raised when
            // it changes.
            private set { if (Set(ref _wasAlreadyActive, value)) { Raise(nameof(SuccessTitle)); Raise(nameof(SuccessMessage)); } }
        }

        public string SuccessTitle => WasAlreadyActive ? Loc.T("Licence Already Activated") : Loc.T("Activation Successful");

        public string SuccessMessage => WasAlreadyActive
            ? Loc.T("This computer already holds this licence. Nothing was changed and no additional activation was used.")
            : Loc.F("{0} is activated on {1}. Thank you for choosing DRE Pro.", AppInfo.FullName, AppInfo.ComputerName);

        private string _successNote = "";
        public string SuccessNote
        {
            get => _successNote;
            // HasSuccessNote is raised together with a change of the note.
            private set { if (Set(ref _successNote, value)) Raise(nameof(HasSuccessNote)); }
        }
        public bool HasSuccessNote => SuccessNote.Length > 0;

        /// <summary>
        /// Sets the already-active flag before the page switch so the success page shows the right
        /// title, clears the online key, refreshes status, and writes the outcome and method to the
        /// audit log.
        /// </summary>
        private void ShowSuccess(bool alreadyActive, string method)
        {
            WasAlreadyActive = alreadyActive;
            // Cleared each time, so a note from an earlier result does not carry over to this one.
            SuccessNote = "";
            KeyInput = "";
            RaiseStatus();
            Screen = LicenceScreen.Success;
            AuditLog.Info("licensing", $"Activation screen: {(alreadyActive ? "already active" : "activated")} ({method}).");
        }

        private string _errorTitle = "";
        private string _errorMessage = "";
        private string _errorAction = "";
        private PackIconMaterialKind _errorGlyph = PackIconMaterialKind.AlertCircleOutline;

        /// <summary>The page the error returns to.</summary>
        private LicenceScreen _errorBackTo = LicenceScreen.Overview;
        /// <summary>
        /// Remembered for TryAgainAsync, which treats some failures differently from others.
        /// </summary>
        private LicenseFailure _failure = LicenseFailure.None;

        public string ErrorTitle { get => _errorTitle; private set => Set(ref _errorTitle, value); }
        public string ErrorMessage { get => _errorMessage; private set => Set(ref _errorMessage, value); }
        public string ErrorAction { get => _errorAction; private set => Set(ref _errorAction, value); }
        public PackIconMaterialKind ErrorGlyph { get => _errorGlyph; private set => Set(ref _errorGlyph, value); }

        private bool _offerOffline;
        /// <summary>Whether the error page should steer toward offline activation
        /// — the inputs were fine and only the reach to the server failed.</summary>
        public bool OfferOffline { get => _offerOffline; private set => Set(ref _offerOffline, value); }

        /// <summary>
        /// Records the failure and the page to return to, then fills the error page from a fixed
        /// table: each failure kind gets a title, an icon and an advice line, with a general
        /// fallback for any other kind.
        /// </summary>
        private void ShowError(LicenseFailure failure, string serverMessage, LicenceScreen backTo)
        {
            _failure = failure;
            _errorBackTo = backTo;
            // Offline activation is suggested only when the server could not be reached, since
            // every other failure also applies to an offline attempt.
            OfferOffline = failure is LicenseFailure.InternetUnavailable;

            // InvalidResponseFile and SignatureInvalid share one entry, matching their shared
            // first step in the offline checks.
            var (title, glyph, action) = failure switch
            {
                LicenseFailure.InvalidKey => ("Licence Key Not Recognised", PackIconMaterialKind.LinkVariantOff,
                    "Check the key in your purchase email and paste it again. Every character must match."),
                LicenseFailure.Expired => ("Licence Expired", PackIconMaterialKind.CalendarAlert,
                    "Renew the licence in your account, then activate again."),
                LicenseFailure.Suspended => ("Licence Unavailable", PackIconMaterialKind.BlockHelper,
                    "This licence has been suspended or revoked. Contact support to find out why and how to restore it."),
                LicenseFailure.ActivationLimitReached => ("Activation Limit Reached", PackIconMaterialKind.MonitorMultiple,
                    "Deactivate DRE Pro on a computer you no longer use — from its Licence screen, or in your account — then try again."),
                LicenseFailure.AlreadyActivated => ("Computer Already Activated", PackIconMaterialKind.MonitorLock,
                    "This computer is activated with a different licence. Deactivate that licence first, or activate with that key."),
                LicenseFailure.InternetUnavailable => ("Internet Unavailable", PackIconMaterialKind.WifiOff,
                    "Check the network connection and try again, or activate offline with this computer's machine code."),
                LicenseFailure.InvalidResponseFile or LicenseFailure.SignatureInvalid => ("Activation Key Not Readable", PackIconMaterialKind.FileAlertOutline,
                    "Copy the activation key from your account again and paste all of it."),
                LicenseFailure.WrongKindOfResponse => ("Key Is Not For This Computer", PackIconMaterialKind.KeyRemove,
                    "Paste this computer's machine code into your account — the one shown on this screen — and use the key it gives back."),
                LicenseFailure.WrongMachine => ("Key Does Not Match This Machine Code", PackIconMaterialKind.LinkOff,
                    "Paste this computer's current machine code into your account again and use the new key."),
                LicenseFailure.ClockAhead => ("Check The Date And Time", PackIconMaterialKind.ClockAlertOutline,
                    "Set this computer's date and time correctly, then try again."),
                LicenseFailure.FileError => ("The Licence Could Not Be Saved", PackIconMaterialKind.HarddiskRemove,
                    "Run DRE Pro as administrator and try again."),
                _ => ("Activation Could Not Be Completed", PackIconMaterialKind.AlertCircleOutline,
                    "Try again in a few minutes. If it keeps failing, contact support with the time it happened."),
            };

            // Title and advice are localized here, while the server message is shown exactly as
            // received.
            ErrorTitle = Loc.T(title);
            ErrorGlyph = glyph;
            ErrorAction = Loc.T(action);
            ErrorMessage = serverMessage;
            Screen = LicenceScreen.Error;
        }

        /// <summary>Returns to the page that failed, keeping its inputs so there is
        /// nothing to paste again. A network failure retries the network itself.</summary>
        private async Task TryAgainAsync()
        {
            // Two cases retry at once with the kept input: an online attempt that failed for lack
            // of internet is rechecked and resubmitted, and an offline key that failed on the
            // clock is verified again.
            switch (_errorBackTo)
            {
                case LicenceScreen.Online when KeyInput.Trim().Length > 0 && _failure
                    is LicenseFailure.InternetUnavailable:
                    Screen = LicenceScreen.Online;
                    await CheckConnectionAsync();
                    // CheckConnectionAsync is awaited first, so the connection line is up to date
                    // before the activation attempt starts.
                    await ActivateOnlineAsync();
                    return;

                case LicenceScreen.Offline when ActivationKeyInput.Trim().Length > 0 && _failure is LicenseFailure.ClockAhead:
                    // ActivateOfflineAsync moves to the verifying page itself, so no page is set
                    // here first.
                    await ActivateOfflineAsync();
                    return;
            }

            // Every other case returns to the failed page with its input kept; for example an
            // unrecognised online key goes back to the online page and rechecks the connection but
            // does not resubmit.
            Screen = _errorBackTo;
            if (_errorBackTo == LicenceScreen.Online) await CheckConnectionAsync();
        }

        // ---- clipboard, files, the outside world -------------------------------

        /// <summary>
        /// The clipboard, but never allowed to crash the app: Windows lets another
        /// program hold it open, and Clipboard.GetText then throws. A refused paste
        /// is a non-event — the text box is right there to type into.
        /// </summary>
        private static string? ReadClipboard()
        {
            // The text is trimmed, and null is returned when the clipboard holds no text.
            try { return Clipboard.ContainsText() ? Clipboard.GetText().Trim() : null; }
            catch (System.Runtime.InteropServices.ExternalException)
            {
                // ExternalException is what the clipboard API throws when the clipboard cannot be
                // opened; other exception types are not caught.
                ToastService.Show(Loc.T("The clipboard is busy. Try again."), Tone.Warning);
                return null;
            }
        }

        private static void Copy(string? text, string message)
        {
            // Nothing to copy means no clipboard access and no toast.
            if (string.IsNullOrEmpty(text)) return;
            try
            {
                Clipboard.SetText(text);
                ToastService.Show(Loc.T(message), Tone.Success);
            }
            catch (Exception ex)
            {
                // Any exception from SetText is reported as a busy clipboard, and the clipboard is
                // left as it was.
                ToastService.Show(Loc.F("The clipboard is busy: {0}", UiError.Text(ex)), Tone.Warning);
            }
        }

        /// <summary>Saves text to a file the operator chose in a save dialog.</summary>
        private static async Task SaveTextAsync(string? text, string fileName, string title)
        {
            // Empty text ends here, before any dialog opens.
            if (string.IsNullOrEmpty(text)) return;

            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                Title = Loc.T(title),
                Filter = "Text (*.txt)|*.txt",
                FileName = fileName,
                DefaultExt = ".txt",
            };

            // The dialog is shown through SafeLocations.PickSaveFileAsync with its active source,
            // and a null path, meaning no file was chosen, writes nothing.
            var path = await SafeLocations.PickSaveFileAsync(dialog, SafeLocations.ActiveSource);
            if (path is null) return;

            try
            {
                File.WriteAllText(path, text);
                ToastService.Show(Loc.F("Saved To {0}", path), Tone.Success);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Only IO and access errors are caught; both end in a danger toast with the
                // reason, and the file is not written.
                ToastService.Show(Loc.F("The file could not be saved: {0}", UiError.Text(ex)), Tone.Danger);
            }
        }

        private static void ContactSupport()
        {
            // Subject and body are percent-encoded with EscapeDataString, so spaces, line breaks
            // and ampersands in them cannot break the mailto query string.
            var subject = Uri.EscapeDataString($"{AppInfo.FullName} {AppInfo.VersionLabel} — Licence Help");
            var body = Uri.EscapeDataString(
                $"\n\nComputer: {AppInfo.ComputerName}" +
                $"\nHardware ID: {LicenseManager.Instance.HardwareIdText}" +
                $"\nVersion: {AppInfo.VersionLabel} (Build {AppInfo.Build})\n");
            Open($"mailto:{AppInfo.SupportEmail}?subject={subject}&body={body}");
        }

        internal static void Open(string? target)
        {
            // A null or blank target is ignored quietly.
            if (string.IsNullOrWhiteSpace(target)) return;
            try
            {
                // UseShellExecute lets the shell choose the handler, which is what makes both web
                // addresses and mailto targets open.
                Process.Start(new ProcessStartInfo(target) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                // Any failure to start a handler becomes a warning toast instead of an exception.
                ToastService.Show(Loc.F("That could not be opened: {0}", UiError.Text(ex)), Tone.Warning);
            }
        }
    }
}
