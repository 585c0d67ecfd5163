/*
 * Backs the drive-check page. It lists physical disks on a background thread, lets the user pick a
 * disk and a thoroughness profile, and runs the diagnosis on a background thread with progress
 * reports and cancellation. When the check ends, it fills observable collections for health rows,
 * surface rows, map cells and speed bars. IsBusy, IsChecking, ErrorText and HasResult together
 * decide which page state shows, through RaiseStates, while _errorIsList records which operation
 * RetryCommand repeats. A check sets IsChecking before IsBusy so that no busy overlay appears
 * while it runs.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using DataRecoveryPro.App.Services;
using DataRecoveryPro.App.ViewModels;
using DataRecoveryPro.Core.Devices;
using DataRecoveryPro.Core.Diagnosis;
using DataRecoveryPro.Core.Diagnostics;

namespace DataRecoveryPro.App
{
    /// <summary>
    /// Checks a drive for trouble before any data is read: the state of its read/write
    /// surface, its own failure counters, its temperature, its life used, and how fast
    /// its data really moves.
    /// </summary>
    public sealed class DiagnoseViewModel : ObservableObject
    {
        /// <summary>
        /// Created once and reused for every refresh and every check.
        /// </summary>
        private readonly DeviceEnumerator _enumerator = new DeviceEnumerator();
        private readonly DriveDoctor _doctor = new DriveDoctor();

        public ObservableCollection<DiskChoice> Disks { get; } = new ObservableCollection<DiskChoice>();

        private DiagnosisProfile _profile;
        /// <summary>
        /// Set after the first listing attempt, whether it worked or failed, so "no drives" is not
        /// shown before the list has been read.
        /// </summary>
        private bool _listed;

        private string _errorTitle = "";
        private string _errorText = "";
        /// <summary>
        /// True when the current error came from listing and false when it came from a check;
        /// RetryCommand uses it to repeat the failed operation.
        /// </summary>
        private bool _errorIsList;

        private DiskChoice? _selectedDisk;
        /// <summary>
        /// Exists only while a check runs: StopCommand cancels it, and DiagnoseAsync disposes it
        /// and sets it back to null when it finishes.
        /// </summary>
        private CancellationTokenSource? _stop;
        private bool _isChecking;
        private double _progressFraction;
        private string _progressText = "";
        private string _timeLeftText = "";
        private bool _isBusy;
        /// <summary>
        /// Handle returned by BusyService.Begin, held only while the drives are being listed;
        /// disposing it ends the overlay.
        /// </summary>
        private IDisposable? _busyScope;

        private bool _hasResult;
        private string _headline = "";
        private string _conditionLabel = "";
        private string _conditionBrushKey = "TextBrush";
        private string _explanation = "";
        public ObservableCollection<string> NextSteps { get; } = new ObservableCollection<string>();

        public ObservableCollection<string> Findings { get; } = new ObservableCollection<string>();
        private string _warning = "";

        public ObservableCollection<DiagnosisStat> HealthStats { get; } = new ObservableCollection<DiagnosisStat>();
        public ObservableCollection<DiagnosisStat> SurfaceStats { get; } = new ObservableCollection<DiagnosisStat>();
        public ObservableCollection<SurfaceCellView> MapCells { get; } = new ObservableCollection<SurfaceCellView>();
        public ObservableCollection<SpeedBarView> SpeedBars { get; } = new ObservableCollection<SpeedBarView>();
        private string _speedRangeText = "";
        /// <summary>
        /// Starts true, so recovery is offered until a finished check reports ConsultSpecialist.
        /// </summary>
        private bool _offerRecovery = true;

        public DiagnoseViewModel()
        {
            // These can-execute predicates are re-queried when the IsBusy, IsChecking and
            // SelectedDisk setters call CommandManager.InvalidateRequerySuggested.
            RefreshCommand = new RelayCommand(async _ => await LoadDisksAsync(), _ => !IsBusy);
            DiagnoseCommand = new RelayCommand(async _ => await DiagnoseAsync(), _ => CanDiagnose);
            // Enabled only while a check runs; the null-conditional call does nothing if no token
            // source exists.
            StopCommand = new RelayCommand(_ => _stop?.Cancel(), _ => IsChecking);
            RetryCommand = new RelayCommand(async _ =>
            {
                if (_errorIsList) await LoadDisksAsync(); else await DiagnoseAsync();
            }, _ => !IsBusy);

            // Listing starts at construction without being awaited; failures are caught and shown
            // inside LoadDisksAsync.
            _ = LoadDisksAsync();
        }

        public ICommand RefreshCommand { get; }
        public ICommand DiagnoseCommand { get; }
        public ICommand RetryCommand { get; }
        public ICommand StopCommand { get; }

        /// <summary>How thorough the next check is.</summary>
        public DiagnosisProfile Profile
        {
            get => _profile;
            set
            {
                // Set returns false when the value is unchanged, so the dependent notifications
                // fire only on a real change.
                if (!Set(ref _profile, value)) return;
                Raise(nameof(IsQuick));
                Raise(nameof(IsStandard));
                Raise(nameof(IsAdvanced));
                Raise(nameof(ProfileHint));
            }
        }

        /// <summary>
        /// Radio-button style flags: a setter ignores false, so unchecking one button leaves the
        /// profile alone and only the newly checked button changes it.
        /// </summary>
        public bool IsQuick { get => Profile == DiagnosisProfile.Quick; set { if (value) Profile = DiagnosisProfile.Quick; } }
        public bool IsStandard { get => Profile == DiagnosisProfile.Standard; set { if (value) Profile = DiagnosisProfile.Standard; } }
        public bool IsAdvanced { get => Profile == DiagnosisProfile.Advanced; set { if (value) Profile = DiagnosisProfile.Advanced; } }

        /// <summary>
        /// The default arm covers Quick and any other profile value.
        /// </summary>
        public string ProfileHint => Profile switch
        {
            DiagnosisProfile.Standard => "About 2 minutes. Read speed at 8 places, thousands of spread reads, each one timed, and the drive's health report read again afterwards.",
            DiagnosisProfile.Advanced => "About 5 minutes. Read speed at 16 places across the drive, then spread reads for the rest of the time.",
            _ => "Under a minute. Read speed at 4 places, a few dozen reads spread across the drive, and the drive's own health report."
        };

        /// <summary>
        /// Not raised when Disks changes; it is re-raised through RaiseStates when IsBusy drops at
        /// the end of listing. For example, a successful listing that found nothing leaves _listed
        /// true, Count 0, no error and not busy, so this is true.
        /// </summary>
        public bool ShowNoDrives => _listed && Disks.Count == 0 && !HasError && !IsBusy;

        /// <summary>True before any check has been run: the page still says what it does.</summary>
        public bool ShowIntro => !HasResult && !HasError && !ShowNoDrives && !IsChecking;

        public string ErrorTitle { get => _errorTitle; private set => Set(ref _errorTitle, value); }

        public string ErrorText
        {
            get => _errorText;
            private set
            {
                // HasError and both page-state flags are derived from ErrorText, so they are
                // raised only when the text really changes.
                if (!Set(ref _errorText, value)) return;
                Raise(nameof(HasError));
                RaiseStates();
            }
        }

        public bool HasError => ErrorText.Length > 0;

        /// <summary>
        /// Re-raises the two flags that read HasError, IsBusy, IsChecking and HasResult; each of
        /// those setters calls it.
        /// </summary>
        private void RaiseStates()
        {
            Raise(nameof(ShowNoDrives));
            Raise(nameof(ShowIntro));
        }

        /// <summary>The drive to check.</summary>
        public DiskChoice? SelectedDisk
        {
            get => _selectedDisk;
            set
            {
                if (!Set(ref _selectedDisk, value)) return;
                Raise(nameof(CanDiagnose));
                // Makes DiagnoseCommand re-evaluate CanDiagnose as soon as a disk is picked or
                // cleared.
                CommandManager.InvalidateRequerySuggested();
            }
        }

        public bool CanDiagnose => SelectedDisk != null && !IsBusy;

        /// <summary>True while the surface check itself is running.</summary>
        public bool IsChecking
        {
            get => _isChecking;
            private set
            {
                if (!Set(ref _isChecking, value)) return;
                // StopCommand's enablement depends on this value, so the commands are re-queried.
                CommandManager.InvalidateRequerySuggested();
                RaiseStates();
            }
        }

        public double ProgressFraction { get => _progressFraction; private set => Set(ref _progressFraction, value); }
        public string ProgressText { get => _progressText; private set => Set(ref _progressText, value); }
        public string TimeLeftText { get => _timeLeftText; private set => Set(ref _timeLeftText, value); }

        private void ShowProgress(DiagnosisProgress progress)
        {
            // Called directly to reset the display and, during a check, through the Progress
            // object built on the UI thread, so the updates land on that thread.
            ProgressFraction = progress.Fraction;
            ProgressText = Localization.Loc.F("{0:N0} reads, {1:N0} failed, {2:N0} slow",
                progress.Reads, progress.FailedReads, progress.SlowReads);

            // For example, a 2:00 budget with 0:45 elapsed shows "Up to 1:15 left". Once elapsed
            // time reaches the budget, the text is cleared instead of going negative.
            TimeSpan left = progress.Budget - progress.Elapsed;
            TimeLeftText = left > TimeSpan.Zero ? Localization.Loc.F("Up to {0} left", Clock(left)) : "";
        }

        /// <summary>
        /// Minutes are not wrapped at 60: 75 seconds gives "1:15" and 65 minutes 5 seconds gives
        /// "65:05".
        /// </summary>
        private static string Clock(TimeSpan span)
            => $"{(int)span.TotalMinutes}:{span.Seconds:00}";

        public bool IsBusy
        {
            get => _isBusy;
            private set
            {
                if (!Set(ref _isBusy, value)) return;
                Raise(nameof(CanDiagnose));
                CommandManager.InvalidateRequerySuggested();

                // Listing the drives brings up an overlay; a running check does not.
                if (value && !IsChecking)
                {
                    // Only one overlay scope is held at a time, so a repeated true never starts a
                    // second one that would lack a matching Dispose.
                    if (_busyScope == null)
                        _busyScope = BusyService.Begin("Listing the drives…");
                }
                else
                {
                    // Any false value, or true while a check runs, ends the overlay if one is
                    // open.
                    _busyScope?.Dispose();
                    _busyScope = null;
                }

                RaiseStates();
            }
        }

        private async Task LoadDisksAsync()
        {
            IsBusy = true;
            ErrorText = "";
            try
            {
                // Enumeration runs on the thread pool so the UI stays responsive; the collection
                // changes after the await run back on the UI context.
                IReadOnlyList<PhysicalDisk> disks = await Task.Run(() => _enumerator.EnumerateDisks());
                // Cleared first so that a refresh replaces the list instead of appending to it.
                Disks.Clear();
                foreach (PhysicalDisk d in disks)
                    Disks.Add(new DiskChoice(d));

                // Prefers the first removable disk and otherwise the last one listed, or null when
                // there are none. For example, [internal disk, USB stick] selects the stick, and
                // [disk0, disk1] with neither removable selects disk1.
                SelectedDisk = Disks.FirstOrDefault(d => d.Model.IsRemovable) ?? Disks.LastOrDefault();
            }
            catch (Exception ex)
            {
                AuditLog.Error("diagnose", $"The drive list could not be read: {ex.Message}");
                // A failed listing clears the list, the selection and any old result so that no
                // stale disk can be checked or shown.
                Disks.Clear();
                SelectedDisk = null;
                HasResult = false;
                _errorIsList = true;
                ErrorTitle = "Drives Could Not Be Listed";
                ErrorText = UiError.Text(ex, "app");
            }
            finally
            {
                // In finally, so a failure also counts as listed and the error view replaces the
                // intro.
                _listed = true;
                // Cleared last: this ends the overlay and re-raises the page states after the list
                // or the error is in place.
                IsBusy = false;
            }
        }

        public bool HasResult { get => _hasResult; private set { if (Set(ref _hasResult, value)) RaiseStates(); } }
        public string Headline { get => _headline; private set => Set(ref _headline, value); }
        public string ConditionLabel { get => _conditionLabel; private set => Set(ref _conditionLabel, value); }
        public string ConditionBrushKey { get => _conditionBrushKey; private set => Set(ref _conditionBrushKey, value); }
        public string Explanation { get => _explanation; private set => Set(ref _explanation, value); }

        public string Warning
        {
            get => _warning;
            private set { if (Set(ref _warning, value)) Raise(nameof(HasWarning)); }
        }

        public bool HasWarning => Warning.Length > 0;
        /// <summary>
        /// Both flags are computed from collection counts that raise nothing themselves, so
        /// DiagnoseAsync and ShowSurface raise them explicitly after changing the collections.
        /// </summary>
        public bool HasSurface => SurfaceStats.Count > 0;
        public bool HasSpeeds => SpeedBars.Count > 0;
        public string SpeedRangeText { get => _speedRangeText; private set => Set(ref _speedRangeText, value); }

        /// <summary>
        /// Whether recovery is offered for this drive. It is not when the check says a
        /// professional should be consulted.
        /// </summary>
        public bool OfferRecovery { get => _offerRecovery; private set => Set(ref _offerRecovery, value); }

        private async Task DiagnoseAsync()
        {
            // Captured once, so changing the selection while the check runs does not change which
            // disk is diagnosed.
            DiskChoice? choice = SelectedDisk;
            if (choice == null)
                return;

            // A new token source for each check, so a cancellation from an earlier check cannot
            // carry over.
            _stop = new CancellationTokenSource();
            // Must come before IsBusy, so the IsBusy setter sees a running check and opens no
            // overlay.
            IsChecking = true;
            IsBusy = true;
            HasResult = false;
            ErrorText = "";
            Headline = "Checking the drive…";
            Explanation = "";
            NextSteps.Clear();
            Findings.Clear();
            HealthStats.Clear();
            SurfaceStats.Clear();
            MapCells.Clear();
            SpeedBars.Clear();
            SpeedRangeText = "";
            Raise(nameof(HasSurface));
            Raise(nameof(HasSpeeds));
            Warning = "";
            // Shows a zero-progress state with the profile's full budget, so the time-left text
            // appears before the first report arrives.
            ShowProgress(new DiagnosisProgress("", 0, TimeSpan.Zero,
                DiagnosisOptions.BudgetOf(Profile), 0, 0, 0));

            var options = new DiagnosisOptions
            {
                Profile = Profile,
                Progress = new Progress<DiagnosisProgress>(ShowProgress),
                Cancellation = _stop.Token
            };

            try
            {
                // Runs on the thread pool with the chosen disk and its volumes; cancellation
                // through the token surfaces as OperationCanceledException.
                DriveDiagnosis result = await Task.Run(() => _doctor.Diagnose(choice.Model, choice.Model.Volumes, options));

                Headline = result.Headline;
                ConditionLabel = result.ConditionLabel;
                Explanation = result.Explanation;
                // Healthy maps to the success brush, the four severe conditions to the danger
                // brush, NotReadable to the secondary text brush, and any other condition to the
                // warning brush.
                ConditionBrushKey = result.Condition switch
                {
                    DriveCondition.Healthy => "SuccessBrush",
                    DriveCondition.Failing or DriveCondition.MechanicalFault or DriveCondition.DataAtRisk or DriveCondition.ElectronicsSuspected => "DangerBrush",
                    DriveCondition.NotReadable => "TextSecondaryBrush",
                    _ => "WarningBrush"
                };

                foreach (string step in result.NextSteps) NextSteps.Add(step);
                foreach (DiagnosticFinding f in result.Findings) Findings.Add(f.Detail);

                // Arms are tested in order, so only the most severe warning shows:
                // ConsultSpecialist outranks ImageFirst, which outranks RepairWouldDestroyData.
                Warning = result switch
                {
                    { ConsultSpecialist: true } =>
                        "Stop reading this drive. It is too unstable for software to keep reading safely, and every further read risks the data on it. If the data matters, consult a professional data recovery specialist.",
                    { ImageFirst: true } =>
                        "Image this drive before anything else reads it again. Every additional pass over a failing drive costs reads it may not have left.",
                    { RepairWouldDestroyData: true } =>
                        "Do not format, initialise or repair this drive yet. Every one of those writes to it, and writing is what turns a recoverable case into an unrecoverable one. Recover the data first, then repair.",
                    _ => ""
                };

                // Changes only when a check completes; a stopped or failed check keeps the
                // previous value.
                OfferRecovery = !result.ConsultSpecialist;

                ShowHealth(result.Health);
                ShowSurface(result.Surface);
                // Set last, so the result view appears only after every collection has been
                // filled.
                HasResult = true;
            }
            catch (OperationCanceledException)
            {
                // A stop leaves HasResult false and sets no error, so the page returns to its
                // intro state once IsChecking clears.
                AuditLog.Info("diagnose", "Drive Check was stopped before it read the drive.");
            }
            catch (Exception ex)
            {
                AuditLog.Error("diagnose", $"Diagnosis failed: {ex.Message}");
                _errorIsList = false;
                ErrorTitle = "The Drive Could Not Be Checked";
                ErrorText = UiError.Text(ex, "app");
            }
            finally
            {
                // Either order ends with no overlay, because a false IsBusy always disposes the
                // scope.
                IsBusy = false;
                IsChecking = false;
                _stop.Dispose();
                // Cleared so that StopCommand's call does nothing once the check is over.
                _stop = null;
            }
        }

        /// <summary>
        /// The last argument of each DiagnosisStat flags the row as a concern; a null report adds
        /// no rows.
        /// </summary>
        private void ShowHealth(DataRecoveryPro.Core.Devices.Health.DriveHealth? health)
        {
            if (health == null)
                return;

            // With no health sources, a single "not reported" row replaces all the others.
            if (health.Sources.Count == 0)
            {
                HealthStats.Add(new DiagnosisStat(
                    "Health Report",
                    Localization.Loc.T("Not Reported By This Drive"), false));
                return;
            }

            HealthStats.Add(new DiagnosisStat(
                "Windows Verdict",
                Localization.Loc.T(health.State switch
                {
                    DeviceHealthState.Healthy => "Healthy",
                    DeviceHealthState.Warning => "Warning",
                    DeviceHealthState.Critical => "Unhealthy",
                    _ => "Not Reported"
                }),
                health.State == DeviceHealthState.Critical || health.State == DeviceHealthState.Warning));

            // The thresholds are: remaining health below 50 (49 flagged, 50 not), temperature of
            // 70 °C or more, endurance used of 90 % or more, and any media error above zero.
            if (health.HealthPercent is int h)
                HealthStats.Add(new DiagnosisStat("Remaining Health", $"{h} %", h < 50));

            if (health.TemperatureCelsius is int t)
                HealthStats.Add(new DiagnosisStat("Temperature", $"{t} °C", t >= 70));

            if (health.WearPercent is int w)
                HealthStats.Add(new DiagnosisStat("Endurance Used", $"{w} %", w >= 90));

            if (health.PowerOnHours is long hours)
                HealthStats.Add(new DiagnosisStat("Power-On Hours", hours.ToString("N0"), false));

            if (health.MediaErrors is long errors)
                HealthStats.Add(new DiagnosisStat("Media Errors", errors.ToString("N0"), errors > 0));

            // Added whenever sources exist, even when the optional values above were missing.
            HealthStats.Add(new DiagnosisStat(
                "Damaged Sectors Recorded",
                Localization.Loc.T(health.HasMediaDefects ? "Yes" : "None Reported"),
                health.HasMediaDefects));
        }

        private void ShowSurface(SurfaceReport? surface)
        {
            if (surface == null)
                return;

            // The profile name is localised from the enum's ToString text.
            SurfaceStats.Add(new DiagnosisStat("Profile", Localization.Loc.T(surface.Profile.ToString()), false));
            // Only an Unstable ending is flagged; any end value not listed shows as Complete.
            SurfaceStats.Add(new DiagnosisStat("Result", Localization.Loc.T(surface.End switch
            {
                SurfaceCheckEnd.TimeLimit => "Time Limit Reached",
                SurfaceCheckEnd.Cancelled => "Stopped Early",
                SurfaceCheckEnd.Unstable => "Stopped To Protect The Drive",
                _ => "Complete"
            }), surface.End == SurfaceCheckEnd.Unstable));
            SurfaceStats.Add(new DiagnosisStat("Reads", surface.Reads.ToString("N0"), false));
            SurfaceStats.Add(new DiagnosisStat("Failed Reads", surface.FailedReads.ToString("N0"), surface.FailedReads > 0));
            SurfaceStats.Add(new DiagnosisStat("Slow Reads", surface.SlowReads.ToString("N0"), surface.SlowReads > 0));
            // Flagged at 5 seconds or more and shown in whole milliseconds; exactly 5 s shows as
            // 5,000 ms and is flagged.
            SurfaceStats.Add(new DiagnosisStat("Longest Read",
                Localization.Loc.F("{0:N0} ms", surface.LongestRead.TotalMilliseconds),
                surface.LongestRead >= TimeSpan.FromSeconds(5)));
            // P2 gives a percentage with two decimals, so 0.0123 shows as about 1.23 percent in
            // the current culture's format.
            SurfaceStats.Add(new DiagnosisStat("Share Of Drive Read",
                surface.CoveredFraction.ToString("P2"), false));
            SurfaceStats.Add(new DiagnosisStat("Time Taken", Clock(surface.Duration), false));

            // Map cells are added even when no speed samples exist.
            foreach (SurfaceCellView cell in SurfaceViews.Cells(surface.Map))
                MapCells.Add(cell);

            // With no speed samples, no bars are added and SpeedRangeText stays empty from the
            // reset at the start of the check.
            if (surface.Speeds.Count > 0)
            {
                foreach (SpeedBarView bar in SurfaceViews.Bars(surface.Speeds))
                    SpeedBars.Add(bar);
                SpeedRangeText = SurfaceViews.RangeText(surface.Speeds);
            }

            // Raised after filling, because the count-based flags do not observe the collections.
            Raise(nameof(HasSurface));
            Raise(nameof(HasSpeeds));
        }
    }
}
