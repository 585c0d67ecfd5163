/*
 * Builds the drive list, opens disk images as scan targets, and keeps the scan setup state that
 * the view binds to. LoadVolumesAsync lists targets off the UI thread, falling back to one listing
 * per disk when the whole listing is too slow, then rebuilds Volumes with opened images kept and
 * restores a selection. Assigning SelectedVolume marks the chosen row, includes the partitions of
 * a chosen whole disk, raises the dependent properties and calls OnSourceChanged. The bad-sector
 * options live in AppSettings.Current and are saved on each change. The layout flags derive from
 * IsScanning, ShowLiveResults and HasResults, and RaiseLayout raises them together.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Windows.Threading;
using DataRecoveryPro.App.Controls;
using DataRecoveryPro.App.Localization;
using DataRecoveryPro.App.Services;
using DataRecoveryPro.Core.Devices;
using DataRecoveryPro.Core.Recovery;
using DataRecoveryPro.Core.Diagnostics;
using DataRecoveryPro.Core.Scanning;

namespace DataRecoveryPro.App;

/// <summary>
/// Drives the recovery case: pick a drive → scan → choose files and a
/// destination → recover. Owns the volume picker, scan-mode choice, scan,
/// and recovery.
/// </summary>
public sealed partial class RecoverViewModel : ObservableObject
{
    /// <summary>Opens an image file read-only, or null when it cannot be read.</summary>
    static ImageFileReader? TryOpenImage(string path)
    {
        // Only these four exception types become null. Any other exception from opening the image
        // propagates to the caller.
        try
        {
            return ImageFileReader.Open(path, 512);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                                      or InvalidDataException or NotSupportedException)
        {
            // A null reader means AddImageFile records no encryption state and skips looking for
            // sealed partitions.
            return null;
        }
    }

    /// <summary>The detail line of an image row, with its encryption state when it has one.</summary>
    static string SealedDetail(string format, SealedState? sealedWith) =>
        sealedWith is null ? format
      : sealedWith.Locked == true ? $"{format} · {sealedWith.Encryption} · {Loc.T("Locked")}"
      : sealedWith.Locked == false && sealedWith.UnlockedByDrePro
            ? $"{format} · {sealedWith.Encryption} · {Loc.T("Unlocked By DRE Pro")}"
      : $"{format} · {sealedWith.Encryption}";

    /// <summary>
    /// Open a disk image file as a volume and select it. An image already in the
    /// list is selected again rather than added twice. The image is only read.
    /// </summary>
    public void AddImageFile(string path)
    {
        // A non-null unreadable message refuses the image before anything is added, so the list
        // and the selection stay as they were.
        var (description, length, unreadable) = ImageFileReader.Inspect(path, false);
        if (unreadable is not null)
        {
            Stage = "That image cannot be scanned directly.";
            ToastService.Show(unreadable, Tone.Warning);
            AuditLog.Info("recover", $"Disk image '{path}' not added: {unreadable}");
            return;
        }

        // Only the whole-image row, at StartOffset 0, counts as an existing entry. The path is
        // compared ignoring case, so the same file opened with different casing is selected again
        // rather than added twice.
        var existing = Volumes.FirstOrDefault(v => v.Target.Kind == ScanTargetKind.ImageFile
                                                && v.Target.StartOffset == 0
                                                && string.Equals(v.Target.ImagePath, path, StringComparison.OrdinalIgnoreCase));
        if (existing is null)
        {
            // An image that is itself an encrypted disk should say so, exactly as the drive does.
            // Read once, close at once.
            SealedState? sealedWith;
            // This stays empty unless the image opens and the whole image is not itself sealed.
            // Partitions are probed only in that case.
            IReadOnlyList<(int Number, long Start, long Length, SealedState S)> multiple =
                Array.Empty<(int Number, long Start, long Length, SealedState S)>();
            // The reader is disposed when this block ends, so the image is closed before any row
            // is built. A null reader is allowed in using.
            using (var reader = TryOpenImage(path))
            {
                // ProbeSealed runs only when the image opened; otherwise sealedWith stays null.
                sealedWith = reader is null ? null : ScanTargets.ProbeSealed(reader);
                if (reader is not null && sealedWith is null)
                    multiple = ScanTargets.SealedPartitions(reader);
            }

            // This is the row for the whole image. Its Note warns when ".incomplete" appears
            // anywhere in the path, ignoring case; otherwise the Note reads "description: path".
            var target = new ScanTarget
            {
                Kind = ScanTargetKind.ImageFile,
                Title = Path.GetFileName(path),
                Detail = SealedDetail(description, sealedWith),
                Encryption = sealedWith?.Encryption,
                IsLocked = sealedWith?.Locked,
                UnlockedByDrePro = sealedWith?.UnlockedByDrePro ?? false,
                EncryptionDetail = sealedWith?.Detail ?? "",
                SizeInBytes = length,
                Group = "Disk Images",
                ImagePath = path,
                // A half-finished image is the kind of thing that needs saying: it looks complete until the
                // scan reaches the point where imaging stopped.
                Note = path.Contains(".incomplete", StringComparison.OrdinalIgnoreCase)
                    ? Loc.F("Incomplete image — imaging stopped before the end, so the rest of the drive is not in it. {0}", path)
                    : $"{Loc.S(description)}: {path}"
            };
            // existing is reassigned so that the new row, or a partition chosen below, is the one
            // selected at the end.
            existing = new VolumeChoice(target);
            Volumes.Add(existing);

            // Encrypted partitions inside the image are offered as windows into the same image.
            foreach (var (number, start, partitionLength, s) in multiple)
            {
                // Each partition row reads the same image file, restricted to the window from
                // StartOffset for LengthBytes.
                var p = new ScanTarget
                {
                    Kind             = ScanTargetKind.ImageFile,
                    Title            = Loc.F("{0} · Partition {1}", Path.GetFileName(path), number),
                    Detail           = SealedDetail(description, s),
                    Encryption       = s.Encryption,
                    IsLocked         = s.Locked,
                    UnlockedByDrePro = s.UnlockedByDrePro,
                    EncryptionDetail = s.Detail,
                    SizeInBytes      = partitionLength,
                    StartOffset      = start,
                    LengthBytes      = partitionLength,
                    Group            = "Disk Images",
                    ImagePath        = path,
                    Note             = $"{description}: {path}",
                };
                // For example, a 100 GB image with exactly one sealed 60 GB partition gives 60 >
                // 100/2 = 50, so the partition row is selected instead of the whole image. With
                // two or more partitions, the whole-image row stays selected.
                var choice = new VolumeChoice(p);
                Volumes.Add(choice);
                // A single partition that fills most of the image is the one to select.
                if (multiple.Count == 1 && partitionLength > length / 2)
                    existing = choice;
            }

            // This is started without being awaited, so the selection below does not wait for it.
            RefreshVolumeSetsAsync();
        }

        // This runs for new and existing images alike, so adding an image that is already listed
        // selects it again. Assigning the property runs the full SelectedVolume setter.
        SelectedVolume = existing;
        Stage = "Image opened. Choose the scan type, then scan it as you would a drive.";
        AuditLog.Info("recover", $"Disk image '{path}' opened for scanning.");
        RequestShowPage?.Invoke();
    }

    // MARK: - Commands

    public ICommand ScanQuickCommand { get; }
    public ICommand ScanDeepCommand { get; }
    public ICommand PauseResumeCommand { get; }
    public ICommand StopScanCommand { get; }
    public ICommand ChooseDestinationCommand { get; }
    public ICommand RecoverCommand { get; }
    public ICommand StopRecoveryCommand { get; }
    public ICommand SelectAllCommand { get; }
    public ICommand SelectNoneCommand { get; }
    public ICommand RefreshVolumesCommand { get; }
    public ICommand OpenVaultCommand { get; }
    /// <summary>Throw the finished case away and start again, without restarting the app.</summary>
    public ICommand StartNewCaseCommand { get; }
    public ICommand ExportHtmlCommand { get; }
    public ICommand ExportJsonCommand { get; }
    public ICommand ExportCsvCommand { get; }
    public ICommand ResumeSavedScanCommand { get; }
    public ICommand DiscardSavedScanCommand { get; }
    public ICommand OpenScanFileCommand { get; }
    public ICommand SaveScanAsCommand { get; }
    public ICommand RestartAsAdministratorCommand { get; }
    public ICommand ToggleLiveResultsCommand { get; }
    public ICommand ClearFiltersCommand { get; }
    public ICommand SelectEverythingCommand { get; }
    public ICommand SelectDocumentsCommand { get; }
    public ICommand SelectMultimediaCommand { get; }

    public bool IsElevated { get; }

    /// <summary>The icon shown for a row of a given category.</summary>
    internal static string GlyphFor(FileCategory category) => category switch
    {
        FileCategory.Photo     => "ImageOutline",
        FileCategory.Video     => "VideoOutline",
        FileCategory.Audio     => "MusicNoteOutline",
        FileCategory.Document  => "FileDocumentOutline",
        FileCategory.Email     => "EmailOutline",
        FileCategory.Archive   => "ZipBoxOutline",
        _                      => "FileOutline",
    };

    // MARK: - Volume picker

    public ObservableCollection<VolumeChoice> Volumes { get; }

    /// <summary>
    /// Selecting a row runs every side effect in the setter, including OnSourceChanged. Clearing it
    /// to null unmarks the old row and clears all inclusion flags.
    /// </summary>
    public VolumeChoice? SelectedVolume
    {
        get => _selectedVolume;
        set
        {
            var previous = _selectedVolume;
            // Set returns false when the value is unchanged. Assigning the same choice again
            // therefore returns here without resetting ListExistingFiles or calling
            // OnSourceChanged.
            if (!Set(ref _selectedVolume, value)) return;

            // The IsSelected flags on the rows are kept in step with this property, so only the
            // chosen row is marked.
            if (previous is not null) previous.IsSelected = false;
            if (value    is not null) value.IsSelected = true;

            // Choosing a whole disk takes the volumes and partitions on that disk along with it.
            var wholeDiskScan = value?.Target is { } chosen
                                && chosen.Kind == ScanTargetKind.WholeDisk
                                && value.DiskNumber >= 0;

            // Every row is recomputed, so moving away from a whole disk clears the flags it set.
            // For example, choosing whole disk 1 includes the drive-letter and partition rows
            // whose DiskNumber is 1, but not rows on disk 0 and not the chosen row itself.
            foreach (var v in Volumes)
                v.IsIncludedInSelection = wholeDiskScan && !ReferenceEquals(v, value)
                    && v.DiskNumber == value!.DiskNumber
                    && v.Target.Kind is ScanTargetKind.DriveLetter
                                     or ScanTargetKind.DiskPartition;

            Raise(nameof(CanScan));
            Raise(nameof(SelectedVolumeSummary));
            Raise(nameof(ReadyToScanText));
            // DefaultListsExisting returns true for every choice, so this becomes true whenever a
            // row is selected and false when the selection is cleared.
            ListExistingFiles = value is not null && DefaultListsExisting(value);
            Raise(nameof(SelectedIsEncrypted));
            Raise(nameof(SelectedEncryptionText));
            Raise(nameof(SelectedCanUnlock));
            Raise(nameof(SelectedCanTryVeraCrypt));
            RaiseVolumeSetSelection();

            // OnSourceChanged runs after all the raises. InvalidateRequerySuggested then makes the
            // commands re-evaluate whether they can run.
            OnSourceChanged();
            CommandManager.InvalidateRequerySuggested();
        }
    }

    public bool ListExistingFiles
    {
        get => _listExistingFiles;
        set => Set(ref _listExistingFiles, value);
    }

    // MARK: - Bad sectors

    public bool SkipBadSectors
    {
        get => AppSettings.Current.SkipBadSectors;
        set
        {
            // The unchanged case returns early, which avoids a settings save. A real change is
            // saved at once and kept across cases; the two setters below follow the same pattern.
            if (AppSettings.Current.SkipBadSectors == value) return;
            AppSettings.Current.SkipBadSectors = value;
            AppSettings.Current.Save();
            Raise(nameof(SkipBadSectors));
        }
    }

    public bool MapBadSectorsInReverse
    {
        get => AppSettings.Current.MapBadSectorsInReverse;
        set
        {
            if (AppSettings.Current.MapBadSectorsInReverse == value) return;
            AppSettings.Current.MapBadSectorsInReverse = value;
            AppSettings.Current.Save();
            Raise(nameof(MapBadSectorsInReverse));
        }
    }

    public bool RepairMedia
    {
        get => AppSettings.Current.RepairMedia;
        set
        {
            if (AppSettings.Current.RepairMedia == value) return;
            AppSettings.Current.RepairMedia = value;
            AppSettings.Current.Save();
            Raise(nameof(RepairMedia));
        }
    }

    /// <summary>
    /// N0 formats the count with group separators and no decimals, for example 12345 as "12,345"
    /// under an English culture.
    /// </summary>
    public string KnownBadSectorsText =>
        Loc.F("{0:N0} bad sectors are already mapped on this drive. They will not be read again.", _knownBadSectors);

    public bool HasKnownBadSectors => _knownBadSectors > 0;

    /// <summary>
    /// Both dependent properties are raised because each one reads _knownBadSectors.
    /// </summary>
    void SetKnownBadSectors(long count)
    {
        _knownBadSectors = count;
        Raise(nameof(KnownBadSectorsText));
        Raise(nameof(HasKnownBadSectors));
    }

    /// <summary>
    /// The argument is not read; the result is true for every choice.
    /// </summary>
    static bool DefaultListsExisting(VolumeChoice v) => true;

    /// <summary>One line describing the chosen drive.</summary>
    public string SelectedVolumeSummary
    {
        get
        {
            // A vault row and a plain row are worded differently, and a note is appended after "
            // ·  ". For example, "E: — NTFS, 64 GB  ·  note".
            var v = SelectedVolume;
            if (v is null)
                return Loc.T(IsLoadingVolumes ? "Looking for drives…" : "No drive selected.");

            return (v.IsFromVault
                       ? Loc.F("{0} — {1}, {2}, Inside A Recovery Vault", v.DisplayText, v.FileSystemText, v.SizeText)
                       : $"{v.DisplayText} — {v.FileSystemText}, {v.SizeText}")
                 + (v.HasNote ? "  ·  " + v.Note : "");
        }
    }

    public bool IsLoadingVolumes
    {
        get => _isLoadingVolumes;
        private set
        {
            // The summary is raised here because its text for an empty selection depends on the
            // loading state.
            if (Set(ref _isLoadingVolumes, value))
                Raise(nameof(SelectedVolumeSummary));
        }
    }

    /// <summary>
    /// This lets a caller show "Looking for drives…" before the disk list is ready.
    /// </summary>
    public void BeginLoadingVolumes() => IsLoadingVolumes = true;

    /// <summary>
    /// Rebuilds the drive list off the UI thread. Opened images and containers are kept.
    /// When the whole list takes too long, each disk is listed on its own and a disk that
    /// does not answer is left out.
    /// </summary>
    public async Task LoadVolumesAsync(IReadOnlyList<PhysicalDisk> disks)
    {
        // The flag is set before the early return below, and the finally block clears it on every
        // path, including that return and any failure.
        IsLoadingVolumes = true;
        try
        {
            // The list is left untouched while a scan or recovery is running.
            if (IsScanning || IsRecovering) return;

            // The key is remembered so the same target can be selected again after the list is
            // rebuilt.
            var previousKey = SelectedVolume?.Key;
            // Image rows are taken aside and appended again after the rebuilt rows from the disks.
            var kept = Volumes.Where(v => v.Target.Kind is ScanTargetKind.ImageFile).ToList();
            var images = ImagePathsForVolumeSets();

            // The whole listing, including the configured RAID targets, is materialised with
            // ToList inside the task, so the work runs on the thread pool and not on the UI
            // thread.
            var everything = Task.Run(() => ScanTargets.Enumerate(disks, images, default)
                                                       .Concat(ConfiguredRaidTargets(disks, true))
                                                       .ToList());
            List<ScanTarget> targets;
            // If the delay wins, the slow listing is left running and its result is never read.
            if (await Task.WhenAny(everything, Task.Delay(WholeListTimeout)) == everything)
            {
                targets = await everything;
            }
            else
            {
                AuditLog.Warning("devices",
                    $"The drive list took longer than {WholeListTimeout.TotalSeconds:N0} s; listing each disk on its own.");

                // In the fallback, each disk is listed on its own with no image paths and no RAID
                // targets.
                var perDisk = disks
                    .Select(d => (d, Task.Run(() => ScanTargets.Enumerate([d], null, default).ToList())))
                    .ToList();
                // One OneDiskTimeout covers all the disks together, not each disk in turn.
                await Task.WhenAny(Task.WhenAll(perDisk.Select(p => p.Item2)), Task.Delay(OneDiskTimeout));

                targets = new List<ScanTarget>();
                var silent = new List<int>();
                foreach (var (disk, listing) in perDisk)
                {
                    // A faulted or unfinished listing counts as silent. For example, with disks 0,
                    // 1 and 2 where disk 2 hangs, the targets come from disks 0 and 1, and Stage
                    // reports that Disk 2 is not answering.
                    if (listing.IsCompletedSuccessfully) targets.AddRange(listing.Result);
                    else silent.Add(disk.Number);
                }

                if (silent.Count > 0)
                {
                    AuditLog.Warning("devices", "Disk " + string.Join(", ", silent) + " did not answer; left out of the drive list.");
                    Stage = Loc.F("Disk {0} is not answering, so it is left out of the drive list. Try another cable or USB port, then refresh.",
                                  string.Join(", ", silent));
                }
            }

            // The disk list is stored for the volume-set lookups.
            _volumeSetDisks = disks;
            // The field is written directly so the setter's side effects do not run while the list
            // is cleared. Because the field is null, the assignment further down always counts as
            // a change.
            _selectedVolume = null;
            Volumes.Clear();
            foreach (var target in targets)
            {
                var choice = new VolumeChoice(target);
                // Each row is attached to the disk with the matching Number, or to null when no
                // disk matches.
                choice.Attach(disks.FirstOrDefault(d => d.Number == target.DiskNumber));
                Volumes.Add(choice);
            }
            foreach (var v in kept)
                Volumes.Add(v);

            Raise(nameof(HasOtherVolumes));
            LogVolumeSets(targets);

            // The selection is chosen in this order: the previous key, then the first removable
            // candidate, then the first non-whole-disk row with a drive letter, then the first
            // row. It is null when the list is empty.
            var select = previousKey is null ? null : FindVolume(previousKey);
            select ??= Volumes.FirstOrDefault(v => v.IsRemovableCandidate)
                    ?? Volumes.FirstOrDefault(v => v.Target.Kind != ScanTargetKind.WholeDisk && v.DriveLetter.Length > 0)
                    ?? Volumes.FirstOrDefault();
            SelectedVolume = select;
        }
        catch (Exception ex)
        {
            // A failure is logged and shown on the status line, and the finally block below still
            // clears the loading flag.
            AuditLog.Error("devices", "Drive list could not be built: " + ex.Message);
            Stage = Loc.F("The drives could not be listed: {0}", UiError.Text(ex, "app"));
        }
        finally
        {
            IsLoadingVolumes = false;
        }
    }

    /// <summary>
    /// Keys are compared ignoring case.
    /// </summary>
    VolumeChoice? FindVolume(string targetKey) =>
        Volumes.FirstOrDefault(v => string.Equals(v.Key, targetKey, StringComparison.OrdinalIgnoreCase));

    // MARK: - What to recover

    public ObservableCollection<CategoryChoice> CategoryChoices { get; }

    public string WhatToRecoverText
    {
        get
        {
            // For example, if Photo and Video are the only chosen categories out of several, the
            // text is their localized labels joined as "Photos, Videos".
            var chosen = CategoryChoices.Where(c => c.IsSelected).ToList();
            if (chosen.Count == CategoryChoices.Count) return Loc.T("Everything");
            if (chosen.Count == 0) return Loc.T("Nothing chosen — pick at least one kind of file");
            return string.Join(", ", chosen.Select(c => Loc.T(c.Label)));
        }
    }

    /// <summary>
    /// CanScan is raised here because it needs at least one chosen category.
    /// </summary>
    void OnCategoryChoiceChanged()
    {
        Raise(nameof(WhatToRecoverText));
        Raise(nameof(CanScan));
        CommandManager.InvalidateRequerySuggested();
    }

    /// <summary>Selects the given categories only; null selects every one.</summary>
    void ChooseCategories(FileCategory[]? only = null)
    {
        // A null argument selects every category; otherwise only the categories in the array are
        // selected and the rest are cleared.
        foreach (var c in CategoryChoices)
            c.IsSelected = only is null || only.Contains(c.Category);
    }

    /// <summary>The chosen categories, or null when every one is chosen.</summary>
    IReadOnlyCollection<FileCategory>? SelectedCategories()
    {
        // Null means no category filter. An empty list is returned when nothing is chosen and the
        // collection is not empty.
        var chosen = CategoryChoices.Where(c => c.IsSelected).Select(c => c.Category).ToList();
        return chosen.Count != CategoryChoices.Count ? chosen : null;
    }

    // MARK: - Steps and layout

    public ObservableCollection<CaseStep> Steps { get; }

    public int CurrentStep
    {
        get => _currentStep;
        private set
        {
            // Each step is moved to the new value, and the finished flag is raised because it
            // derives from this value.
            if (!Set(ref _currentStep, value)) return;
            foreach (var step in Steps)
                step.MoveTo(value);
            Raise(nameof(IsCaseFinished));
        }
    }

    /// <summary>
    /// The case counts as finished from step 4 onward.
    /// </summary>
    public bool IsCaseFinished => CurrentStep >= 4;

    public bool ShowLiveResults
    {
        get => _showLiveResults;
        set
        {
            // While scanning, this switches the Flow. Turning it on loads the list and, during a
            // scan, starts a one-second flush timer. Turning it off always stops the timer.
            if (!Set(ref _showLiveResults, value)) return;

            if (IsScanning)
                Flow = value ? RecoverFlow.Results : RecoverFlow.Scanning;

            if (value)
            {
                ShowLiveListAsync();
                if (IsScanning)
                {
                    _listFlush.Interval = TimeSpan.FromSeconds(1);
                    _listFlush.Start();
                }
            }
            else
            {
                _listFlush.Stop();
            }
            RaiseLayout();
        }
    }

    /// <summary>
    /// While scanning, either the dashboard or the results show, chosen by ShowLiveResults. After a
    /// scan, the results show if there are any, otherwise the empty state. The destination shows
    /// only after a scan that found files.
    /// </summary>
    public bool ShowDashboard => IsScanning && !ShowLiveResults;
    public bool ShowResults => HasResults && (!IsScanning || ShowLiveResults);
    public bool ShowEmptyState => !IsScanning && !HasResults;
    public bool ShowDestination => HasResults && !IsScanning;

    public string LiveResultsButtonText =>
        ShowLiveResults ? "Back To Scan Progress" : "View Files Found So Far";

    void RaiseLayout()
    {
        Raise(nameof(ShowDashboard));
        Raise(nameof(ShowResults));
        Raise(nameof(ShowEmptyState));
        Raise(nameof(ShowDestination));
        Raise(nameof(LiveResultsButtonText));
        Raise(nameof(ShowResumeScan));
        Raise(nameof(ShowStoppedBanner));
    }

    // MARK: - Scan state

    public BulkObservableCollection<FoundFileViewModel> Files
    {
        get => _files;
        private set
        {
            // A new collection resets the CCTV state and gets a fresh view.
            if (!Set(ref _files, value)) return;
            ResetCctv();
            FilesView = CreateView(value);
        }
    }

    public bool IsScanning
    {
        get => _isScanning;
        private set
        {
            // Scan and recover availability and the layout all depend on this flag. The filter is
            // refreshed once the scan ends.
            if (!Set(ref _isScanning, value)) return;
            Raise(nameof(CanScan));
            Raise(nameof(CanRecover));
            RaiseLayout();
            CommandManager.InvalidateRequerySuggested();
            if (!value) RefreshFilter();
        }
    }

    public bool IsPaused
    {
        get => _isPaused;
        private set
        {
            // The button text and glyph are raised because both follow the paused state.
            if (!Set(ref _isPaused, value)) return;
            Raise(nameof(PauseResumeText));
            Raise(nameof(PauseResumeGlyph));
        }
    }

    public string PauseResumeText => Loc.T(IsPaused ? "Resume" : "Pause");
    public string PauseResumeGlyph => IsPaused ? "Play" : "Pause";

    /// <summary>
    /// A scan needs no work running, a scannable target and at least one chosen category.
    /// </summary>
    public bool CanScan =>
        !IsScanning && !IsRecovering
        && SelectedVolume?.Target is { CanScan: true }
        && CategoryChoices.Any(c => c.IsSelected);

    /// <summary>The status line. Logged while a scan or recovery runs.</summary>
    public string Stage
    {
        get => _stage;
        private set
        {
            // The text is logged only when it changed and a scan or recovery is running.
            if (Set(ref _stage, value) && (IsScanning || IsRecovering))
                Log(value);
        }
    }

    public string GaugeCaption
    {
        // An empty caption falls back to the localized "Scanning".
        get => _gaugeCaption.Length > 0 ? _gaugeCaption : Loc.T("Scanning");
        private set => Set(ref _gaugeCaption, value);
    }
}
