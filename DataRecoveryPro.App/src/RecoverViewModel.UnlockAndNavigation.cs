/*
 * Drives the recovery wizard's step navigation, and the unlocking of encrypted volumes before a
 * scan. The Flow property holds the current step: its setter re-raises every derived step flag and
 * the stepper index, starts work tied to certain steps, and fires FlowChanged. StepBackAsync and
 * the commands built in InitialiseFlow move it. ConfirmEncryptedTargetAsync decides before a scan
 * whether to offer an unlock. Each Unlock*Async method probes the volume or drive, tries a stored
 * key where it has one, then shows a password dialog whose callback tests each attempt. A
 * successful unlock ends by rebuilding the device list through ApplyUnlockedVolumeAsync or
 * RefreshAfterUnlockAsync.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using DataRecoveryPro.App.Controls;
using DataRecoveryPro.App.Localization;
using DataRecoveryPro.App.Services;
using DataRecoveryPro.App.Views;
using DataRecoveryPro.Core.Devices;
using DataRecoveryPro.Core.Devices.Identity;
using DataRecoveryPro.Core.Diagnostics;
using DataRecoveryPro.Core.Encryption;
using DataRecoveryPro.Core.Encryption.Hardware;
using MahApps.Metro.IconPacks;

namespace DataRecoveryPro.App
{
    public sealed partial class RecoverViewModel : ObservableObject
    {
        /// <summary>Fired after the step changes (for the on-screen announcement and screen readers).</summary>
        public event Action<RecoverFlow>? FlowChanged;

        /// <summary>One-based position in the stepper; destination and recovery both show as step five.</summary>
        public int StepperIndex =>
            Flow switch { RecoverFlow.SelectDrive => 1, RecoverFlow.ScanType => 2, RecoverFlow.Scanning => 3, RecoverFlow.Results => 4, RecoverFlow.Complete => 6, _ => 5 };

        /// <summary>
        /// Each of these step flags, together with IsLocationsLanding and IsDriveDetailStep, is
        /// re-raised by the Flow setter. A new flag derived from Flow must be added to that list,
        /// or bindings on it will not update.
        /// </summary>
        public bool IsSelectDriveStep => Flow == RecoverFlow.SelectDrive;

        public bool IsScanTypeStep => Flow == RecoverFlow.ScanType;

        public bool IsScanningStep => Flow == RecoverFlow.Scanning;

        public bool IsResultsStep => Flow == RecoverFlow.Results;

        public bool IsDestinationStep => Flow == RecoverFlow.Destination;

        public bool IsRecoveringStep => Flow == RecoverFlow.Recovering;

        public bool IsCompleteStep => Flow == RecoverFlow.Complete;

        /// <summary>Back leads out of the visible panel: from the large preview to the file list, from results
        /// to the scan, and from scan type to choosing where to scan.</summary>
        public bool CanStepBack {
            get {
                // While a recovery runs, Back is unavailable whatever the panel. Otherwise, Flow
                // at SelectDrive on the Locations landing with no maximized preview gives false,
                // and any later step, or the drive detail, gives true.
                if (IsRecovering)
                {
                    return false;
                }

                // On the Locations landing there is nothing to go back to; from the drive detail, Back
                // returns to the landing.
                return IsPreviewMaximized || Flow != RecoverFlow.SelectDrive || LocationView == LocationView.DriveDetail;
            }
        }

        /// <summary>
        /// Returns true only after the volume is unlocked and the device list rebuilt. It returns
        /// false when the metadata cannot be read, which also shows a warning toast, or when the
        /// dialog is cancelled, which shows nothing.
        /// </summary>
        private async Task<bool> UnlockCoreStorageAsync(VolumeChoice choice)
        {
            // Set through the out parameter inside the worker lambda and released in the finally,
            // so the opened source is closed on every path, including early returns and
            // exceptions.
            IDisposable? owned = null;
            try
            {
                // Opening for inspection may read the Core Storage metadata at the head and tail of
                // the partition. It must not freeze the window on the way in.
                CoreStorageVolume? volume;
                // The busy indicator ends with this using block, before any toast or dialog
                // appears.
                using (BusyService.Begin("Checking the drive's encryption…", choice.CardTitle))
                {
                    volume = await Task.Run(() =>
                    {
                        // A reader that is already a CoreStorageReader supplies its volume
                        // directly. Any other non-null reader is parsed with
                        // CoreStorageVolume.TryOpen, and a null reader gives a null volume.
                        ISectorReader reader = ScanTargets.Open(choice.Target, out owned);
                        return reader is CoreStorageReader core
                            ? core.Volume
                            : reader == null ? null : CoreStorageVolume.TryOpen(reader);
                    });
                }

                // An encrypted volume without a readable context cannot be unlocked, so it is
                // handled like an unreadable one; an unencrypted volume passes on.
                if (volume == null || (volume.Encrypted && !volume.HasContext))
                {
                    ToastService.Show("The Core Storage metadata could not be read, so this volume cannot be unlocked. A Deep Scan still finds what is not encrypted.", Tone.Warning);
                    return false;
                }

                // A non-null reader means a key already known opens the volume, so no password is
                // asked for. The reader only serves as that test and is disposed straight away.
                CoreStorageReader? opened = volume.OpenWithKnownKey();
                if (opened != null)
                {
                    opened.Dispose();
                    await ApplyUnlockedVolumeAsync(choice, null, null);
                    return true;
                }

                var dialog = new EncryptionUnlockDialog(
                    new PasswordScheme(
                        "Unlock A FileVault Volume",
                        "Enter the password of a user of this Mac, or its 24-character recovery key with the dashes. DRE Pro decrypts the volume as it reads it and changes nothing on the drive.",
                        Array.Empty<string>(),
                        (password, _, __) =>
                        {
                            // The dialog runs this callback once per attempt, and it returns
                            // (opened, message); a null result from Unlock is treated as success.
                            // The volume's own name is shown when non-empty, else the card title.
                            // On failure the hints are joined, so two hints A and B appear as "A ·
                            // B".
                            if (volume.Unlock(password) == null)
                            {
                                return (true, Loc.F("Unlocked: {0} (Core Storage, FileVault). DRE Pro reads it decrypted, read-only.", volume.Name.Length > 0 ? volume.Name : choice.CardTitle));
                            }

                            if (volume.Hints.Count <= 0)
                            {
                                return (false, Loc.T("That password does not open this volume. Passwords are case-sensitive."));
                            }

                            return (false, Loc.F("That password does not open this volume. Passwords are case-sensitive. The owner's hint: {0}", string.Join(" · ", volume.Hints)));
                        }),
                    choice.CardTitle)
                {
                    Owner = Application.Current?.MainWindow
                };
                // Anything but an explicit true, including closing the window, counts as cancel
                // and leaves the volume as it was.
                if (dialog.ShowDialog() != true)
                {
                    return false;
                }

                AuditLog.Info("corestorage", choice.CardTitle + " unlocked by DRE Pro (Core Storage FileVault volume) at the operator's request; read-only, key held in memory for this session.");
                ToastService.Show(dialog.ResultMessage, Tone.Success);

                // Release the opened source before the devices are re-enumerated and added again.
                owned?.Dispose();
                // Nulling the field after disposing it keeps the finally from disposing the same
                // source a second time.
                owned = null;
                await ApplyUnlockedVolumeAsync(choice, null, null);
                return true;
            }
            finally
            {
                owned?.Dispose();
            }
        }

        /// <summary>
        /// Same shape as UnlockCoreStorageAsync: probe on a worker thread under a busy indicator,
        /// try a known key, then ask. A header that cannot be parsed shows an explanatory dialog
        /// instead of a toast.
        /// </summary>
        private async Task<bool> UnlockLuksAsync(VolumeChoice choice)
        {
            IDisposable? owned = null;
            try
            {
                LuksVolume? luks;
                using (BusyService.Begin("Checking the drive's encryption…", choice.CardTitle))
                {
                    luks = await Task.Run(() =>
                    {
                        ISectorReader? source = ScanTargets.Open(choice.Target, out owned);
                        return source == null ? null : LuksVolume.TryOpen(source);
                    });
                }

                // A null here covers both a source that could not be opened and a header TryOpen
                // could not parse.
                if (luks == null)
                {
                    await ShowCannotUnlockLuksAsync();
                    return false;
                }

                LuksReader? opened = luks.OpenWithKnownKey();
                if (opened != null)
                {
                    opened.Dispose();
                    await ApplyUnlockedVolumeAsync(choice, null, null);
                    return true;
                }

                var dialog = new EncryptionUnlockDialog(
                    new PasswordScheme(
                        "Unlock A LUKS Volume",
                        "Enter the passphrase of this Linux LUKS volume, as typed when the disk or NAS volume is unlocked (for a QNAP volume, the password set in QTS), or choose its key file. DRE Pro decrypts it as it reads it and changes nothing on the drive.",
                        Array.Empty<string>(),
                        (password, _, __) =>
                        {
                            using LuksReader? reader = luks.Unlock(password);
                            // The reader only proves the passphrase and is disposed when the
                            // callback returns. The passphrase as typed is tried first. Only when
                            // that fails are the forms from UnlockQnap tried, and a success there
                            // reports its own message.
                            if (reader != null)
                            {
                                return (true, Loc.F("Unlocked: LUKS{0} · {1}. DRE Pro reads it decrypted, read-only.", luks.Version, luks.Cipher));
                            }

                            using LuksReader? qnap = UnlockQnap(luks, password);
                            return qnap == null
                                ? (false, "That passphrase does not open any key slot of this volume. Passphrases are case-sensitive.")
                                : (true, Loc.F("Unlocked: LUKS{0} · {1} (QNAP volume password). DRE Pro reads it decrypted, read-only.", luks.Version, luks.Cipher));
                        })
                    {
                        // Each byte form produced from the chosen file is tried in turn, and the
                        // first that opens a key slot wins; every reader is disposed at the end of
                        // its iteration. A file that yields no forms fails with the message below.
                        UnlockWithFile = (file, _) =>
                        {
                            foreach (byte[] candidate in NasKeys.LuksKeyForms(file))
                            {
                                using LuksReader? reader = luks.UnlockWithKeyFile(candidate);
                                if (reader != null)
                                {
                                    return (true, Loc.F("Unlocked with its key file: LUKS{0} · {1}. DRE Pro reads it decrypted, read-only.", luks.Version, luks.Cipher));
                                }
                            }

                            return (false, "That key file does not open any key slot of this volume.");
                        },
                        KeyFileHint = "A key file exported from the NAS: a Synology recovery key (.rkey), a QNAP volume key (.key), or a cryptsetup key file.",
                        KeyFileFilter = Loc.T("Key Files") + " (*.key;*.rkey;*.bin)|*.key;*.rkey;*.bin"
                    },
                    choice.CardTitle)
                {
                    Owner = Application.Current?.MainWindow
                };

                if (dialog.ShowDialog() != true)
                {
                    return false;
                }

                AuditLog.Info("luks", $"{choice.CardTitle} unlocked by DRE Pro (LUKS{luks.Version}, {luks.Cipher}) at the operator's request; read-only, key held in memory for this session.");
                ToastService.Show(dialog.ResultMessage, Tone.Success);

                // Release the opened source before the devices are re-enumerated and added again.
                owned?.Dispose();
                owned = null;
                await ApplyUnlockedVolumeAsync(choice, null, null);
                return true;
            }
            finally
            {
                owned?.Dispose();
            }
        }

        /// <summary>
        /// Returns the first reader that opens the volume, or null, and the caller owns a returned
        /// reader and must dispose it. For a version 1 volume every candidate from QnapPassphrases
        /// is tried in order; for any other version, such as 2, only the first is.
        /// </summary>
        private static LuksReader? UnlockQnap(LuksVolume luks, string password)
        {
            var forms = NasKeys.QnapPassphrases(password);

            // Only a version 1 volume tries the alternative forms; any other version tries the
            // password as typed.
            if (luks.Version != 1)
            {
                forms = forms.Take(1);
            }

            foreach (var candidate in forms)
            {
                LuksReader? reader = luks.Unlock(candidate);
                if (reader != null)
                {
                    return reader;
                }
            }

            return null;
        }

        private async Task<bool> UnlockWdSecurityAsync(VolumeChoice choice)
        {
            // The elevation check comes first, so no dialog is shown when the unlock could not be
            // sent anyway.
            if (!IsElevated)
            {
                ToastService.Show("Unlocking a WD drive needs administrator rights. Restart DRE Pro as administrator.", Tone.Warning);
                return false;
            }

            // IsLocked is nullable: only a definite true together with that phrase in the detail
            // text stops here. An unknown lock state goes on to the warning.
            if (choice.Target.IsLocked == true
                && choice.Target.EncryptionDetail.Contains("refuses more attempts", StringComparison.Ordinal))
            {
                ToastService.Show("The drive refuses more attempts after too many wrong passwords. Unplug it, plug it in again, then try once more.", Tone.Warning);
                return false;
            }

            // The warning must be accepted before any password is sent; Cancel or closing it
            // returns false with nothing sent to the drive.
            if (!await DialogService.ConfirmAsync(new ConfirmRequest
                {
                    Title = "Unlock This WD Drive?",
                    Message = "DRE Pro sends the password to the drive's own enclosure, as WD Security does. A password set on a Mac works here too.",
                    Consequence = "The enclosure allows five wrong passwords; after that it must be unplugged and plugged in again before it accepts another. Unlocking changes nothing on the drive, and DRE Pro never resets or erases it. Do not use WD's own \"reset\" or \"erase\" option: it destroys the key and every file with it.",
                    PrimaryText = "Continue",
                    CancelText = "Cancel",
                    Glyph = PackIconMaterialKind.LockOutline,
                }))
            {
                return false;
            }

            // The disk number is copied into a local, so every attempt in the callback opens the
            // same disk. The device is opened afresh for each attempt and closed when the callback
            // returns, and a null device fails the attempt without calling Unlock.
            int disk = choice.DiskNumber;
            var dialog = new EncryptionUnlockDialog(
                new PasswordScheme(
                    "Unlock A WD Drive",
                    "Enter the password set for this drive in WD Security, WD Discovery or WD Drive Utilities.",
                    Array.Empty<string>(),
                    (password, _, __) =>
                    {
                        using WindowsScsiDevice? device = WindowsScsiDevice.Open(disk, WdSecurity.IsApproved);
                        if (device == null)
                        {
                            return (false, "The drive could not be opened for reading.");
                        }

                        WdUnlockResult result = WdSecurity.Unlock(device, password);
                        if (result.Unlocked)
                        {
                            // Disk properties are refreshed only after a successful unlock; the
                            // result's own message goes back to the dialog either way.
                            device.RefreshDiskProperties();
                        }

                        return (result.Unlocked, result.Message);
                    }),
                choice.CardTitle)
            {
                Owner = Application.Current?.MainWindow
            };
            if (dialog.ShowDialog() != true)
            {
                return false;
            }

            AuditLog.Info("wd-security", choice.CardTitle + " unlocked through its WD Security bridge at the operator's request.");
            ToastService.Show(dialog.ResultMessage, Tone.Success);
            // Unlike the volume unlocks, this path rebuilds through RefreshAfterUnlockAsync with
            // the card's key, after a fixed pause of 1500 milliseconds.
            await Task.Delay(1500);
            await RefreshAfterUnlockAsync(choice.Key);
            return true;
        }

        /// <summary>
        /// Builds a serial string for the disk. When the identify data has at least 40 bytes, bytes
        /// 20 to 39 are read two at a time with each pair swapped. For example, bytes 20 and 21
        /// holding 'B' and 'A' give "AB", for 20 characters in all.
        /// </summary>
        private static string DriveSerialForHash(int disk)
        {
            try
            {
                using var port = WindowsAtaPort.Open(disk);
                byte[]? identify = port?.Identify();
                if (identify is { Length: >= 40 })
                {
                    var serial = new StringBuilder(20);
                    for (var i = 20; i < 40; i += 2)
                    {
                        serial.Append((char)identify[i + 1]).Append((char)identify[i]);
                    }

                    return serial.ToString();
                }
            }
            catch (Exception exc) when (exc is IOException or UnauthorizedAccessException or InvalidOperationException)
            {
                AuditLog.Debug("tcg", $"Disk {disk}: serial not read for the password hash: {exc.Message}");
            }

            // No raw access, so the identifier the rest of the application already trusts.
            string? fallback = DriveIdentifier.Identify(disk).Serial;
            return (fallback ?? "").Trim().PadRight(20);
        }

        /// <summary>
        /// Both buttons only close the dialog; the caller awaits it and ignores the answer.
        /// </summary>
        private Task<bool> ShowCannotUnlockLuksAsync() => DialogService.ConfirmAsync(new ConfirmRequest
        {
            Title = "This LUKS Volume Cannot Be Unlocked Here",
            Message = "The partition starts with a LUKS signature, but its header could not be read, or it uses a cipher or key derivation DRE Pro does not have yet.",
            Consequence = "Create a disk image first. The image can be unlocked on Linux with cryptsetup and the passphrase.",
            PrimaryText = "OK",
            CancelText = "Close",
            Glyph = PackIconMaterialKind.Lock,
        });

        // After an unlock the volume's contents are now reachable, so everything that was showing
        // the locked version is rebuilt.
        private async Task RefreshAfterUnlockAsync(string key)
        {
            // The refresh delegate is optional, and without one the device list is left alone. The
            // volume is then looked up again by key, so the selection points at what the list now
            // holds. An unknown key leaves the selection as it was.
            if (RequestDeviceRefresh is { } refresh)
            {
                await refresh();
            }

            VolumeChoice? rebuilt = FindVolume(key);
            if (rebuilt != null)
            {
                SelectedVolume = rebuilt;
            }
        }

        /// <summary>
        /// Returns whether a scan of the volume should go ahead. An unencrypted volume gives true
        /// at once. An unlockable volume that is locked, or whose state is unknown, asks to unlock,
        /// giving true only if the operator accepts and UnlockSelectedAsync succeeds. An
        /// unlockable, known-unlocked volume gives true, and one that cannot be unlocked asks
        /// whether to scan anyway.
        /// </summary>
        private async Task<bool> ConfirmEncryptedTargetAsync(VolumeChoice volume)
        {
            ScanTarget target = volume.Target;
            if (!target.IsEncrypted)
            {
                return true;
            }

            // Scanning a volume that is not known to be unlocked reads only encrypted data, so
            // offer to unlock it rather than scanning.
            if (target.CanUnlock && target.IsLocked != false)
            {
                // The && short-circuits, so UnlockSelectedAsync runs only when the operator chose
                // Unlock.
                return await DialogService.ConfirmAsync(new ConfirmRequest
                {
                    Title = "This Volume Is Locked",
                    Message = Loc.F("{0} is encrypted with {1}.", volume.CardTitle, target.Encryption),
                    Consequence = "Its files can be scanned once it is unlocked with its password, recovery key or key file. DRE Pro decrypts it as it reads it and changes nothing on the drive. Scanning it locked reads only encrypted data, and finds nothing.",
                    PrimaryText = "Unlock",
                    CancelText = "Cancel",
                    Glyph = PackIconMaterialKind.LockOutline,
                }) && await UnlockSelectedAsync();
            }

            return target.CanUnlock || await DialogService.ConfirmAsync(new ConfirmRequest
            {
                Title = "Encryption DRE Pro Cannot Unlock Yet",
                Message = Loc.F("{0} is encrypted with {1}.", volume.CardTitle, target.Encryption),
                Consequence = target.EncryptionDetail + " A scan will report the volume and skip its encrypted contents rather than list noise as files.",
                PrimaryText = "Scan Anyway",
                CancelText = "Cancel",
                Glyph = PackIconMaterialKind.Lock,
            });
        }


        /// <summary>
        /// The six labels line up with StepperIndex values 1 to 6, which is why Destination and
        /// Recovering share the fifth label.
        /// </summary>
        public IReadOnlyList<StepItem> FlowSteps { get; } =
        [
            new StepItem(Loc.T("Choose Drive")), new StepItem(Loc.T("Scan Option")), new StepItem(Loc.T("Scanning")), new StepItem(Loc.T("See Results")), new StepItem(Loc.T("Files Saved")), new StepItem(Loc.T("Done")),
        ];

        /// <summary>
        /// Builds every command and the starting view state. The command properties stay null until
        /// this runs, so it must come before they are used.
        /// </summary>
        private void InitialiseFlow()
        {
            // Pulled from the settings once. Read from Current on later renders, the checkbox
            // value would stop tracking the user while the engine built this very run.
            AppSettings settings = AppSettings.Current;
            // The setting can only switch deep scan on; when it is off, IsDeepScan keeps whatever
            // it already holds.
            if (settings.DefaultDeepScan)
            {
                IsDeepScan = true;
            }

            // These go straight into backing fields, so no property-change notification is raised
            // for them here.
            _showFolderTree = settings.ShowFolderTreeByDefault;
            _confidenceFilterIndex = settings.HidePoorChanceByDefault ? 1 : 0;

            // Continue needs a selected volume whose target can be scanned, with no scan or
            // recovery running; a null SelectedVolume fails the pattern and disables it.
            ContinueCommand = new RelayCommand(_ => Flow = RecoverFlow.ScanType,
                _ => SelectedVolume is { Target.CanScan: true } && !IsScanning && !IsRecovering);

            FlowBackCommand = new RelayCommand(_ => GoBack(), _ => !IsRecovering);
            GoToDestinationCommand = new RelayCommand(_ => EnterDestination(),
                _ => SelectedCount > 0 && !IsScanning && !IsRecovering);

            BackToResultsCommand = new RelayCommand(_ => Flow = RecoverFlow.Results,
                _ => !IsRecovering);

            // Starting over runs StartNewCaseCommand directly; its own CanExecute is not
            // consulted, only the scanning and recovering checks here.
            NewRecoveryCommand = new RelayCommand(_ => StartNewCaseCommand.Execute(null), _ => !IsScanning && !IsRecovering);

            // Recover one found file: check only its row, then go straight to Choose Folder,
            // skipping the full results list.
            RecoverSingleFileCommand = new RelayCommand(param =>
            {
                // An explicit row from the command parameter wins; otherwise the current selection
                // is used, and with neither the command does nothing.
                FoundFileViewModel? target = param as FoundFileViewModel ?? SelectedFile;
                if (target is null)
                {
                    return;
                }

                if (!MayRecover())
                {
                    return;
                }

                // Single-file recovery means one file: untick whatever earlier scans had
                // checked, or Recover All would still mean "everything".
                foreach (FoundFileViewModel f in Files)
                {
                    // Rows are set quietly and the selection is refreshed once afterwards.
                    // Comparison is by reference, so only the target row stays checked, and a
                    // target not in Files leaves none checked.
                    f.SetSelectedQuietly(ReferenceEquals(f, target));
                }

                RefreshSelection();
                EnterDestination();
            }, _ => !IsScanning && !IsRecovering);

            // The left pane previews the current file automatically; this button is the manual
            // retry when the first format-specific preview stops short.
            PreviewNowCommand = new RelayCommand(_ => LoadPreviewAsync(SelectedFile),
                _ => SelectedFile is not null);
            ClosePreviewCommand = new RelayCommand(_ => IsPreviewOpen = false);
            OpenPreviewCommand = new RelayCommand(_ => IsPreviewOpen = true);
            PauseRecoveryCommand = new RelayCommand(_ => ToggleRecoveryPause(), _ => IsRecovering);
            // Directory.Exists returns false for a null or missing path, so the button stays
            // disabled until the last recovery folder exists.
            OpenRecoveredFolderCommand = new RelayCommand(
                _ => OpenInExplorer(LastRecoveryFolder),
                _ => Directory.Exists(LastRecoveryFolder));
            ViewReportCommand = new RelayCommand(async _ => await OpenReportAsync(), _ => HasReport);

            // Picking a suggested destination fills the folder field without taking any
            // navigation away: the operator still reaches Start Recovery themselves.
            UseSuggestionCommand = new RelayCommand(param =>
            {
                if (param is DestinationSuggestion suggestion)
                {
                    // The destination is the suggestion's root, then a fixed folder name, then the
                    // volume's card title made folder-safe, followed by the current date and time
                    // as yyyy-MM-dd HHmm. With no selected volume the title is "Recovery", and a
                    // parameter of any other type changes nothing.
                    string root = suggestion.Root;
                    #pragma warning disable MA0003
                    string name = "DRE Pro Recovered";
                    #pragma warning restore MA0003
                    Destination = Path.Combine(root, name, $"{SafeFolderName(SelectedVolume?.CardTitle ?? "Recovery")} {DateTime.Now:yyyy-MM-dd HHmm}");
                }
            });

            // A choice made on one scan type stays made when the operator goes back to the
            // tiles, so switching between Standard, Deep and Specific costs one click.
            ChooseScanCommand = new RelayCommand(param =>
            {
                // "Deep" and "Signature" pick those modes. Any other string, or a parameter that
                // is not a string and so becomes null, falls to Standard.
                switch (param as string)
                {
                    case "Deep": IsDeepScan = true; break;
                    case "Signature": IsCustomScan = true; break;
                    default: IsStandardScan = true; break;
                }
            });

            // Read from the current settings into the backing field, so no notification is raised
            // here; ApplySort runs last.
            _isPreviewOpen = AppSettings.Current.ShowPreviewPanel;
            ApplySort();
        }

        #region flow navigation

        public ICommand ContinueCommand { get; private set; } = null!;
        public ICommand FlowBackCommand { get; private set; } = null!;
        public ICommand GoToDestinationCommand { get; private set; } = null!;
        public ICommand BackToResultsCommand { get; private set; } = null!;
        public ICommand NewRecoveryCommand { get; private set; } = null!;
        public ICommand RecoverSingleFileCommand { get; private set; } = null!;
        public ICommand PreviewNowCommand { get; private set; } = null!;
        public ICommand ClosePreviewCommand { get; private set; } = null!;
        public ICommand OpenPreviewCommand { get; private set; } = null!;
        public ICommand PauseRecoveryCommand { get; private set; } = null!;
        public ICommand OpenRecoveredFolderCommand { get; private set; } = null!;
        public ICommand ViewReportCommand { get; private set; } = null!;
        public ICommand UseSuggestionCommand { get; private set; } = null!;
        public ICommand ChooseScanCommand { get; private set; } = null!;
        #endregion

        public RecoverFlow Flow {
            get => _flow;
            set
            {
                // Set returns false for an unchanged value, and then nothing else happens: no
                // flags are raised, no work starts and FlowChanged does not fire.
                if (!Set(ref _flow, value))
                {
                    return;
                }

                Raise(nameof(StepperIndex));
                foreach (string p in new[] { nameof(IsSelectDriveStep), nameof(IsScanTypeStep), nameof(IsScanningStep), nameof(IsResultsStep), nameof(IsDestinationStep), nameof(IsRecoveringStep), nameof(IsCompleteStep), nameof(IsLocationsLanding), nameof(IsDriveDetailStep) })
                {
                    Raise(p);
                }

                if (value == RecoverFlow.Destination)
                {
                    RefreshSuggestions();
                }

                // Entering scan options with a drive selected counts its known bad sectors on a
                // worker thread. The key is copied first, so a later change of selection does not
                // alter which entry is read. The continuation runs on the synchronization context
                // current here, which FromCurrentSynchronizationContext requires to exist, so the
                // setter must run on the UI thread.
                if (value == RecoverFlow.ScanType && SelectedVolume is { } chosen)
                {
                    string key = chosen.Key;
                    _ = Task.Run(() => BadSectorMap.PeekCount(BadSectorMap.DefaultFolder, key))
                            .ContinueWith(t => SetKnownBadSectors(t.Result), TaskScheduler.FromCurrentSynchronizationContext());
                }

                // Back, Continue and Recover All are gated on state the step change does not raise.
                CommandManager.InvalidateRequerySuggested();
                // FlowChanged fires last, after every dependent property has been raised, so
                // handlers see the new step's flags already set.
                FlowChanged?.Invoke(value);
            }
        }

        /// <summary>
        /// The returned task is discarded; StepBackAsync resets its own flag in its finally.
        /// </summary>
        private void GoBack() => _ = StepBackAsync();

        public async Task StepBackAsync()
        {
            // The flag stops a second Back, such as a double click, from starting while the first
            // is still awaiting a dialog.
            if (!CanStepBack || _steppingBack)
            {
                return;
            }

            _steppingBack = true;
            try
            {
                // Each press undoes one level, in this order: a maximized preview first, then a
                // folder inside the results, then the step itself.
                if (IsPreviewMaximized)
                {
                    IsPreviewMaximized = false;
                }
                else if (Flow == RecoverFlow.Results && GoBackFolderCommand.CanExecute(null))
                {
                    // Inside a folder the back button goes up a level first; the results and
                    // the scan behind them stand still.
                    GoBackFolderCommand.Execute(null);
                }
                else
                {
                    switch (Flow)
                    {
                        case RecoverFlow.SelectDrive:
                            // Back from the drive detail returns to the Locations landing, same left pane.
                            LocationView = LocationView.Locations;
                            break;
                        case RecoverFlow.ScanType:
                            // Back from scan option leaves for the detail view the drive was picked
                            // from, the left pane turns back with it, and returning there does not
                            // count as a new pick: a configuration set for the drive stays put.
                            LocationView = LocationView.DriveDetail;
                            Flow = RecoverFlow.SelectDrive;
                            break;
                        case RecoverFlow.Scanning:
                            // Results reached through explore are left through LeaveExploreAsync
                            // instead of the scan steps. A finished scan with no results goes
                            // straight back to scan options; with results, the operator must
                            // confirm leaving.
                            if (_resultsFromExplore)
                            {
                                await LeaveExploreAsync();
                            }
                            else if (IsScanning)
                            {
                                // A running scan is a process that is writing to disk and logging,
                                // so stepping off it is a decision and not an accident.
                                if (await AskLeaveScanAsync(running: true))
                                {
                                    Flow = RecoverFlow.ScanType;
                                }
                            }
                            else if (!HasResults || await AskLeaveScanAsync(running: false))
                            {
                                Flow = RecoverFlow.ScanType;
                            }

                            break;
                        case RecoverFlow.Results:
                            if (_resultsFromExplore)
                            {
                                await LeaveExploreAsync();
                            }
                            else if (IsScanning)
                            {
                                // While the scan still runs, Back from results returns to the live
                                // scanning view with live results switched off, and asks nothing.
                                ShowLiveResults = false;
                                Flow = RecoverFlow.Scanning;
                            }
                            else if (!HasResults || await AskLeaveScanAsync(running: false))
                            {
                                Flow = RecoverFlow.ScanType;
                            }

                            break;
                        case RecoverFlow.Destination:
                        case RecoverFlow.Complete:
                            // Destination and Complete return to the results when there are any,
                            // else to scan options. Recovering has no case, so Back there changes
                            // nothing.
                            Flow = HasResults ? RecoverFlow.Results : RecoverFlow.ScanType;
                            break;
                    }
                }
            }
            finally
            {
                // Reset and requery happen even if a dialog or LeaveExploreAsync throws, so a
                // failed step never leaves Back blocked.
                _steppingBack = false;
                CommandManager.InvalidateRequerySuggested();
            }
        }
    }
}
