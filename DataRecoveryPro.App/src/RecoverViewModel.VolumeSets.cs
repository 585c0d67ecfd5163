using System.Collections.ObjectModel;
using System.IO;
using DataRecoveryPro.App.Controls;
using DataRecoveryPro.App.Localization;
using DataRecoveryPro.App.Services;
using DataRecoveryPro.Core.Devices;
using DataRecoveryPro.Core.Devices.Volumes;
using DataRecoveryPro.Core.Diagnostics;
using DataRecoveryPro.Core.Licensing;
using DataRecoveryPro.Core.Safety;
using DataRecoveryPro.Core.Scanning;
using MahApps.Metro.IconPacks;
using static DataRecoveryPro.App.Localization.Loc;

namespace DataRecoveryPro.App;

/// <summary>
/// The Recover page. The drive to scan is already chosen — the scan starts where the operator
/// pressed Recover beside it — so there is no command bar here: the scan, the previews and the
/// recovery are what is left.
/// </summary>
public sealed partial class RecoverViewModel : ObservableObject
{
    /// <summary>
    /// Reopens a saved scan: its drive is selected again and, if the scan had not finished, the
    /// operator chooses whether to carry on from where it stopped or look at what it found.
    /// Nothing on the drive is touched until they choose to resume.
    /// </summary>
    public async Task OpenScanStateAsync(string path)
    {
        // The drive list must be complete before the scan's drive can be looked up in it.
        while (IsLoadingVolumes) await Task.Delay(100);
        ScanCheckpoint? checkpoint;
        // The file is read on a thread of its own: it may come from a drive that is asleep
        // or failing.
        using (BusyService.Begin("Opening the saved scan…", Path.GetFileName(path)))
        {
            checkpoint = await Task.Run(() => _store.Load(path));
        }
        // Load gives null rather than throwing for a file it cannot read, so the page stops here
        // and nothing else is changed.
        if (checkpoint is null)
        {
            ToastService.Show("That file is not a readable DRE Pro saved scan, or it was saved by a newer version.", Tone.Danger);
            return;
        }

        var drive = VolumeForSavedScan(checkpoint);
        if (drive is not null)
            SelectedVolume = drive;
        RequestShowPage?.Invoke();
        // Both fields take the path. The scan on show and any resume of it then write back to the
        // file that was opened, not to a new one.
        _stateFile = path;
        _resumePath = path;
        RaiseStateFile();

        // Resuming is offered only when the scan's drive is connected. A finished scan, or one
        // whose drive is missing, goes straight to its results.
        if (!checkpoint.IsFinished && drive is not null)
        {
            // Fraction is a share from 0 to 1, so 0.437 reads "44% through". When it is null, the
            // stop point is given as the file-system pass instead.
            var uncertain = checkpoint.Fraction is { } done
                ? Loc.F("{0:0}% through", done * 100)
                : T("in its file-system pass");
            var offer = await DialogService.ConfirmAsync(new ConfirmRequest
            {
                Title = "Resume This Scan?",
                Message = Loc.F("This {0} scan of {1} stopped {2}, with {3} found.", T(checkpoint.Mode.ToString()), checkpoint.TargetTitle, uncertain, FileCountText(checkpoint.Files.Count)),
                Consequence = "Resuming carries on from the last position it saved; nothing already found is lost. Or look at the files it found so far first — you can resume from there too.",
                PrimaryText = "Resume Scan",
                CancelText = "Show Files Found",
                Glyph = (PackIconMaterialKind)5316,
            });
            if (offer)
            {
                // These are set before ScanAsync, so anything that reads the last checkpoint or
                // mode during the resumed scan sees this one.
                _lastCheckpoint = checkpoint;
                _lastModeRequested = checkpoint.Mode;
                await ScanAsync(checkpoint.Mode, checkpoint);
                return;
            }
        }

        await ShowCheckpointResultsAsync(checkpoint);
        // This is set after ShowCheckpointResultsAsync so it replaces whatever summary that call
        // left.
        if (drive is null)
            ResultSummary = Loc.F("The drive this scan was taken on ({0}) is not connected. The files are listed, but previewing, recovering and resuming need that drive.", checkpoint.TargetTitle);
    }

    /// <summary>
    /// Copies the scan that is on show to a file the operator chooses, on a drive other than
    /// the one scanned.
    /// </summary>
    private async Task SaveScanAsAsync()
    {
        var checkpoint = _lastCheckpoint;
        if (checkpoint is null) return;
        if (!await DemoMode.EnsureAsync(ProductFeature.SaveScanFile)) return;
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = "Save This Scan — On A Different Drive From The One Scanned",
            Filter = "DRE Pro Saved Scan (*.drpscan)|*.drpscan",
            FileName = SafeFolderName(checkpoint.TargetTitle) + " " + checkpoint.SavedUtc.ToLocalTime().ToString("yyyy-MM-dd HHmm") + ".drpscan",
        };
        // The scan's own drive is excluded outright — on the drive the scan was read from, the
        // copy would land on the data the operator is trying to protect. Any other drive, fixed
        // or removable, is offered.
        var source = SourceOf(FindVolume(checkpoint.TargetKey)).Union(CurrentSource);
        var path = await SafeLocations.PickSaveFileAsync(dialog, source);
        if (path is null) return;
        try
        {
            _store.SaveAs(checkpoint, path);
            ToastService.Show(Loc.F("Scan saved to {0}", path), Tone.Success);
            AuditLog.Info("recover", $"Scan saved to '{path}'.");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            ToastService.Show(Loc.F("The scan could not be saved: {0}", UiError.Text(ex)), Tone.Danger);
        }
    }

    /// <summary>
    /// The scan file of the scan that is running now — offered to the Scans page, whose window
    /// may open while the scan finishes. The file exists from the moment the scan takes place.
    /// </summary>
    internal string? ActiveStateFile => IsScanning ? _stateFile : null;

    /// <summary>
    /// The Scans page renamed a saved scan. When that scan is the one on show too, take the
    /// new name here as well — the two must not disagree about what a scan is called.
    /// </summary>
    internal void SavedScanRenamed(string path, string name)
    {
        var checkpoint = _lastCheckpoint;
        if (checkpoint is not null
            && string.Equals(_stateFile, path, StringComparison.OrdinalIgnoreCase))
            checkpoint.Name = string.IsNullOrWhiteSpace(name) ? null : name.Trim();
    }

    /// <summary>
    /// Where a recovery from a scan of this target would land back: the target's own source
    /// where it is among the drives shown, together with the source of the scan on show.
    /// </summary>
    internal RecoverySource SourceForSavedScan(string? targetKey)
        => targetKey is null ? CurrentSource : SourceOf(FindVolume(targetKey)).Union(CurrentSource);

    internal void StopScanWithoutAsking()
    {
        _scanCancellation?.Cancel();
        _pauseGate?.Resume(); // a paused scan must be let go so it can notice the stop
    }

    internal HashSet<string> SavedScanIds()
    {
        // With no store folder yet, there are no saved scans, and the empty set means none.
        if (!Directory.Exists(_store.Folder)) return [];
        return Directory.GetFiles(_store.Folder, "*.drpscan").ToHashSet(StringComparer.OrdinalIgnoreCase);
    }

    internal async Task ForgetSavedScansExceptAsync(HashSet<string> keep)
        => await Task.Run(() =>
        {
            // The ids are full file paths, and only the ones missing from keep are deleted. The
            // work runs off the UI thread because each delete touches the disk.
            foreach (var file in SavedScanIds().Where(f => !keep.Contains(f)))
                _store.DeleteFiles(file);
        });

    /// <summary>
    /// The drive's own behaviour judged while a scan is on it. Only a real drive qualifies:
    /// vault images, image files and volume sets are not watched, as a stall or a retry on
    /// them is not the drive's weakness.
    /// </summary>
    private MediaStabilityMonitor? StabilityMonitorFor(VolumeChoice volume, int session)
    {
        // No monitor is returned for these kinds, so a scan on them is never paused for stability.
        if (volume.IsFromVault || volume.Target.Kind is ScanTargetKind.ImageFile or ScanTargetKind.VirtualVolume)
            return null;
        var monitor = new MediaStabilityMonitor();
        // The gate is taken now, so an event from this monitor pauses the scan it was created for,
        // even if _pauseGate is replaced by a later scan.
        var gate = _pauseGate;
        monitor.BecameUnstable += m =>
        {
            // The pause happens at once on whatever thread raised the event, so reads stop before
            // the dialog exists. The question itself is posted to the UI thread.
            gate?.Pause();
            _ = System.Windows.Application.Current?.Dispatcher.InvokeAsync(
                async () => await AskAboutUnstableDriveAsync(m, session));
        };
        return monitor;
    }

    /// <summary>
    /// Called when a drive turns unstable mid-scan (slow reads, an error streak — see
    /// <see cref="MediaStabilityMonitor"/>). The scan is already parked on its gate; the
    /// operator chooses whether to stop or to carry on at their own risk.
    /// </summary>
    private async Task AskAboutUnstableDriveAsync(MediaStabilityMonitor monitor, int session)
    {
        // The dialog is posted, not run inline. By the time it runs, this scan may have ended or a
        // new session may have begun, and a stale event must not pause that one.
        if (session != _scanSession || !IsScanning || _pauseGate is null) return;
        _driveWasUnstable = true;
        IsPaused = true;
        Stage = "Paused to protect the drive: reads keep failing or stalling.";
        RemainingText = T("Paused");
        Log(T("The drive became unstable and the scan was paused.") + " " + monitor.Describe());

        // This question interrupts a scan the program paused itself, so a modal is expected here.
        var choice = await DialogService.ChooseAsync(new ConfirmRequest
        {
            Title = "This Drive Is Becoming Unstable",
            Message = "Reads of this drive keep failing or stalling, so the scan has been paused to protect it. Everything found so far is kept.",
            Consequence = "Continuing can make the damage worse. If the data matters, stop here and consult a professional data recovery specialist. If you go on yourself, make a disk image first and scan the image, so the drive is read only once.",
            PrimaryText = "Stop And Keep Results",
            SecondaryText = "Continue Anyway",
            CancelText = "Stay Paused",
            Glyph = (PackIconMaterialKind)201,
        });
        // Checked again because the dialog can stay open for a long time. The scan may have been
        // stopped or replaced while the operator was deciding.
        if (session != _scanSession || !IsScanning || _pauseGate is null) return;

        switch (choice)
        {
            case DialogChoice.Primary:
                AuditLog.Warning("recover", "Scan stopped by the operator because the drive became unstable.");
                Log(T("Scan stopped to protect the drive. If the data matters, consult a professional data recovery specialist."));
                _scanCancellation?.Cancel();
                // The gate is opened after cancelling so the parked scan wakes, sees the
                // cancellation and stops with its results kept.
                _pauseGate.Resume();
                ToastService.Show(T("Scan stopped to protect the drive. The files found so far stay listed."), Tone.Warning);
                break;
            case DialogChoice.Secondary:
                // This is called before the gate reopens, so the monitor accepts the current
                // state. A further worsening still raises BecameUnstable again.
                monitor.ContinueAnyway();
                Log(T("Scanning continues on an unstable drive at your choice. It pauses again if the drive gets worse."));
                _pauseGate.Resume();
                IsPaused = false;
                Stage = "Resuming…";
                _sinceReport.Restart(); // the quiet while the scan was paused is not a stall
                break;
            default: // Cancel / Esc / closed → stay paused, decide later.
                AuditLog.Info("recover", "Scan left paused after the drive became unstable.");
                break;
        }
    }

    // -- RAID AND VOLUME SETS ---------------------------------------------------------------
    //
    // The search looks for RAID and volume sets across the drives and opened images, and the
    // saved arrays are listed beside them. Re-running the search swaps the listing and keeps
    // the selection when the same set is still there.

    public ObservableCollection<VolumeChoice> VolumeSetLocations { get; }

    public string VolumeSetHeader => Loc.F("RAID And Volume Sets ({0})", VolumeSetLocations.Count);

    public bool HasVolumeSetLocations => VolumeSetLocations.Count > 0;

    /// <summary>
    /// Only single-file images are searched. Segmented images and targets without an image path are
    /// left out, and a path listed twice is searched once, compared without regard to case.
    /// </summary>
    private List<string> ImagePathsForVolumeSets()
        => Volumes.Where(v => v.Target.Kind == ScanTargetKind.ImageFile
                  && v.Target.ImageSegments is null && v.Target.ImagePath.Length > 0)
                  .Select(v => v.Target.ImagePath).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

    private async Task RefreshVolumeSetsAsync()
    {
        // The volume list is what a running scan or recovery reads from, so it is left as it is
        // until they end.
        if (IsScanning || IsRecovering) return;     // never change what a running scan reads
        // Each run takes a new version. When an older search finishes after a newer one has
        // started, the check below throws its result away.
        var version = ++_volumeSetVersion;
        var disks = _volumeSetDisks;
        var images = ImagePathsForVolumeSets();
        VolumeSetListing found;
        IReadOnlyList<ScanTarget> raids;
        try
        {
            (found, raids) = await Task.Run(() =>
                (ScanTargets.EnumerateVolumeSets(disks, images), ConfiguredRaidTargets(disks, true)));
        }
        catch (Exception ex)
        {
            // The array search is best-effort, but the operation itself must not fail without
            // leaving a trace.
            AuditLog.Warning("volumes", "The search for RAID and volume sets could not finish: "
                + ex.Message);
            return;
        }
        // The state is checked again after the await: a scan may have started while the search ran
        // off the UI thread.
        if (version != _volumeSetVersion || IsScanning || IsRecovering) return; // superseded

        var existing = Volumes.Where(v => v.IsVolumeSet).ToList();
        var known = existing.Select(v => v.Key).ToHashSet(StringComparer.Ordinal);
        // The selection is restored only when it was a set. Any other selection is never removed
        // below, so it stays as it is.
        var selectedKey = SelectedVolume is { IsVolumeSet: true } sel ? sel.Key : null;

        foreach (var old in existing) Volumes.Remove(old);
        // A saved array is a scan target the same way a found one is.
        foreach (var t in found.Targets.Concat(raids)) Volumes.Add(new VolumeChoice(t));
        if (selectedKey is not null)
            SelectedVolume = FindVolume(selectedKey); // null if that set is not there now

        // Only sets found by the search count as new. Saved arrays are listed but never announced,
        // and a set listed before the search is not announced again.
        var newSets = found.Targets.Count(t => !known.Contains(ScanTargets.KeyFor(t)));
        if (newSets > 0)
            ToastService.Show(newSets == 1
                ? T("A RAID or volume set was found across the opened images and disks. It is listed under RAID And Volume Sets.")
                : Loc.F("{0} RAID or volume sets were found across the opened images and disks. They are listed under RAID And Volume Sets.", newSets),
                Tone.Success);
        LogVolumeSets(found.Targets);
    }

    public RaidDefinitionStore RaidStore { get; }

    /// <summary>
    /// The saved arrays put together from the given drives — with their partitions after
    /// each array where asked, which reads each array's partition table.
    /// </summary>
    private IReadOnlyList<ScanTarget> ConfiguredRaidTargets(
        IReadOnlyList<PhysicalDisk>? disks, bool withPartitions = false)
    {
        try
        {
            var arrays = ScanTargets.ForConfiguredRaids(RaidStore.All().Select(s => s.Definition), disks);
            // Without partitions, no partition table is read, which keeps this call quick enough
            // for the UI thread.
            if (!withPartitions) return arrays;
            // The list order is: the array, then its partitions where it has any.
            var targets = new List<ScanTarget>();
            // Prepend keeps each array ahead of its own partitions: array A with P1 and P2, then
            // array B, gives A, P1, P2, B.
            targets.AddRange(arrays.SelectMany(a => ScanTargets.PartitionsOfRaid(a).Prepend(a)));
            return targets;
        }
        catch (Exception ex)
        {
            // The listing is best-effort like the search it follows, but the operation itself
            // must not fail without leaving a trace.
            AuditLog.Warning("raid", "The saved arrays could not be listed: " + ex.Message);
            return [];
        }
    }

    /// <summary>
    /// Sets the saved arrays in the scan list to what is there now — removed ones gone,
    /// added ones listed — and keeps the selection where it is, or moves it to the
    /// requested array. Returns that array when the selection landed on it.
    /// </summary>
    public VolumeChoice? RefreshConfiguredRaids(string? selectKey = null)
    {
        if (IsScanning || IsRecovering) return null;
        var selectedKey = SelectedVolume?.Key;
        // Every target built on a saved array is removed, the arrays and their partitions alike.
        // The partitions come back later through AddRaidPartitionsAsync.
        foreach (var old in Volumes.Where(v => v.Target.Raid is not null).ToList())
            Volumes.Remove(old);
        var arrays = ConfiguredRaidTargets(_volumeSetDisks);
        foreach (var t in arrays) Volumes.Add(new VolumeChoice(t));
        // hidden while the array is the only source
        Raise(nameof(HasOtherVolumes));
        // This runs without being awaited. Partitions appear when their tables have been read, and
        // a later refresh supersedes this fill.
        _ = AddRaidPartitionsAsync(arrays);

        // The requested array is looked up by the key a volume-set target with that VolumeKey
        // would have, so it matches the key the array was listed under.
        var selected = selectKey is null ? null
            : FindVolume(ScanTargets.KeyFor(new ScanTarget { Kind = ScanTargetKind.VirtualVolume, Title = "", Detail = "", Group = "", VolumeKey = selectKey }));
        if (selected is not null)
            SelectedVolume = selected;
        else if (selectedKey is not null)
        {
            var p = FindVolume(selectedKey);
            // If the earlier selection is no longer listed, SelectedVolume is not changed here.
            if (p is not null) SelectedVolume = p; // a removed one stays as is
        }
        RaidsChanged?.Invoke();
        return selected;
    }

    /// <summary>Raised when the saved arrays in the scan list have been listed again.</summary>
    public event Action? RaidsChanged;

    /// <summary>
    /// The physical drive a scan's recorded identity points at, whatever number its
    /// bus gives it now. Model and serial only.
    /// </summary>
    private static string? IdentityOf(VolumeChoice volume)
        => ScanCheckpoint.IdentityOf(volume.Disk?.Model, volume.Disk?.SerialNumber);

    /// <summary>
    /// The drive the saved scan's physical identity points at, when its disk number has
    /// changed — the same drive on a different controller position.
    /// </summary>
    private VolumeChoice? MovedDrive(ScanCheckpoint checkpoint)
    {
        if (checkpoint.DeviceIdentity is null) return null;
        // A drive key is "disk|number|…" with at least five parts. For example, "disk|3|x|y|z" and
        // "disk|5|x|y|z" differ only in the disk number and match when model and serial agree.
        var from = checkpoint.TargetKey.Split('|');
        if (from.Length < 5 || from[0] != "disk") return null;
        foreach (var candidate in Volumes)
        {
            var to = candidate.Key.Split('|');
            if (to.Length >= 5 && to[0] == "disk"
                && to.AsSpan(2).SequenceEqual(from.AsSpan(2)) // the key apart from the disk number
                && IdentityOf(candidate) == checkpoint.DeviceIdentity)
            {
                AuditLog.Info("recover", $"Saved scan '{checkpoint.TargetTitle}' found its drive as {candidate.Display} (the disk number changed).");
                return candidate;
            }
        }
        return null;
    }

    private VolumeChoice? VolumeForSavedScan(ScanCheckpoint checkpoint)
    {
        if (FindVolume(checkpoint.TargetKey) is { } volume)
        {
            var identity = IdentityOf(volume);
            // A drive with no readable identity, or a scan that recorded none, is accepted on its
            // key alone. Only two identities that are present and differ reject the match.
            if (identity is not null && checkpoint.DeviceIdentity is { } expected && identity != expected)
            {
                AuditLog.Warning("recover", $"Saved scan '{checkpoint.TargetTitle}' was taken on another drive than {volume.Display}; not matched.");
                // The same drive may sit behind a different number now; search on the
                // drive's own identity before declaring the scan lost.
                return MovedDrive(checkpoint);
            }
            return volume;
        }
        if (MovedDrive(checkpoint) is { } moved) return moved;
        // An array is rebuilt only from a layout the scan kept, and never while a scan or recovery
        // is reading the volume list.
        if (checkpoint.RaidSource is not { } source || IsScanning || IsRecovering) return null;
        ScanTarget? rebuilt;
        try
        {
            rebuilt = ScanTargets.ForSavedScan(source, checkpoint.TargetKey,
                                               checkpoint.TargetTitle, _volumeSetDisks);
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
        {
            AuditLog.Warning("raid", "The array of the saved scan '" + checkpoint.TargetTitle
                + "' could not be put together again: " + ex.Message);
            return null;
        }
        if (rebuilt is null)
        {
            AuditLog.Warning("raid", "The layout kept in the saved scan '" + checkpoint.TargetTitle
                + "' does not give the array it was taken on.");
            return null;
        }
        var arrays = new VolumeChoice(rebuilt);
        // The rebuilt array is added to the list so FindVolume and the selection can reach it like
        // any other target.
        Volumes.Add(arrays);
        Raise(nameof(HasOtherVolumes));
        AuditLog.Info("raid", "'" + rebuilt.Title + "' put together again from the layout kept "
            + "in its saved scan; it is no longer among the saved arrays.");
        ToastService.Show(T("This scan's array is no longer saved on the RAID page. It was "
            + "put together again from the layout the scan kept."), Tone.Success);
        return arrays;
    }

    /// <summary>
    /// Appends each saved array's partitions to the list, after the array: reading an
    /// array's partition table reads the array, so this has to be off the UI thread, and
    /// a fill superseded by another one is discarded. Only partitions of arrays still
    /// listed are offered.
    /// </summary>
    private async Task AddRaidPartitionsAsync(IReadOnlyList<ScanTarget> arrays)
    {
        // The version rises even for an empty list, so an earlier fill still running is discarded.
        var version = ++_raidPartitionVersion;
        if (arrays.Count == 0) return;
        List<ScanTarget> partitions;
        try
        {
            partitions = await Task.Run(() =>
                arrays.SelectMany(a => ScanTargets.PartitionsOfRaid(a)).ToList());
        }
        catch (Exception ex)
        {
            // The listing is best-effort like the search and the array listing it follows,
            // but the operation itself must not fail without leaving a trace.
            AuditLog.Warning("raid", "The partitions of the saved arrays could not be read: " + ex.Message);
            return;
        }
        if (version != _raidPartitionVersion || IsScanning || IsRecovering) return; // superseded
        foreach (var partition in partitions)
        {
            var choice = new VolumeChoice(partition);
            // A partition is added only once, and only while the array it belongs to is still
            // listed. An array removed during the read does not leave its partitions behind.
            if (FindVolume(choice.Key) is null
                && Volumes.Any(v => v.Target.Raid is not null && v.Target.VolumeKey == partition.PartitionOf))
            {
                Volumes.Add(choice);
                // When the selection carries this partition's key, it is moved to the instance now
                // in the list.
                if (SelectedVolume?.Key == choice.Key) SelectedVolume = choice;
            }
        }
        Raise(nameof(HasOtherVolumes));
    }

    private static void LogVolumeSets(IEnumerable<ScanTarget> targets)
    {
        var sets = targets.Where(t => t.Kind == ScanTargetKind.VirtualVolume).ToList();
        // Found saved arrays are not volume sets, so with none of those, nothing is logged.
        if (sets.Count == 0) return;
        AuditLog.Info("volumes", $"{sets.Count} volume set(s) offered as scan targets: "
            + string.Join("; ", sets.Select(t =>
                $"{t.Title} ({(t.VolumeSet?.StateText)}, disks {string.Join(", ", t.SourceDiskNumbers)})")));
    }

    public bool SelectedIsVolumeSet => SelectedVolume?.IsVolumeSet == true;

    /// <summary>
    /// The heading of the card over the set: how intact it is — or that it cannot be assembled.
    /// </summary>
    public string SelectedVolumeSetHeading => SelectedVolume?.Target.VolumeSet is not { } vs ? ""
        : vs.CanAssemble
            ? vs.IsPartial ? "Partial volume set — only the members found can be read."
            : vs.IsDegraded ? "Degraded volume set — assembled from the members that are left."
            : "Volume set — assembled from its members."
        : "This volume set cannot be assembled.";

    public string SelectedVolumeSetText => SelectedVolume?.VolumeSetSummary ?? "";

    /// <summary>
    /// The tone follows the heading: Danger when the set cannot be assembled, Warning when partial
    /// or degraded, and Info otherwise or when nothing is a set.
    /// </summary>
    public string SelectedVolumeSetTone => SelectedVolume?.Target.VolumeSet is not { } vs ? "Info"
        : vs.CanAssemble ? (vs.IsPartial || vs.IsDegraded ? "Warning" : "Info") : "Danger";

    private void RaiseVolumeSetSelection()
    {
        // Every property derived from the selected set is raised together so the card never shows
        // a heading from one set with the text of another.
        Raise(nameof(SelectedIsVolumeSet));
        Raise(nameof(SelectedVolumeSetHeading));
        Raise(nameof(SelectedVolumeSetText));
        Raise(nameof(SelectedVolumeSetTone));
    }
}
