using System.Windows;
using System.Windows.Input;
using MahApps.Metro.IconPacks;
using DataRecoveryPro.App.Controls;
using DataRecoveryPro.App.Localization;
using DataRecoveryPro.App.Services;
using DataRecoveryPro.App.Views;
using DataRecoveryPro.Core.Devices;
using DataRecoveryPro.Core.Diagnostics;
using DataRecoveryPro.Core.Encryption;
using DataRecoveryPro.Core.Recovery;
using DataRecoveryPro.Core.Safety;
using DataRecoveryPro.Core.Scanning;

namespace DataRecoveryPro.App;

public sealed partial class RecoverViewModel : ObservableObject
{
  // -------------------------------------------------------------------------------------------------------
  // the volumes card. The flat list of partitions gave no way to tell several passports or two
  // identical laptops apart, so the card now groups what is connected by its DRIVE. Each group is a bordered
  // panel with the drive's own header (its name, size, make and model, and where it is plugged in) followed
  // by the volumes selection cards on it. Virtual drives, disk images and volume sets get groups of their own.
  // -------------------------------------------------------------------------------------------------------

  /// <summary>Wires the handlers that rebuild the groups and keep the selected group in step with the volume.</summary>
  private void InitialiseDriveGroups()
  {
    // Changes raised from the background refresh are marshalled to the UI, but they can arrive in quick
    // succession, so they are coalesced into one rebuild once the UI gets the chance.
    Volumes.CollectionChanged += (_, _) => QueueGroupRebuild();
    PropertyChanged += (_, e) =>
    {
      if (e.PropertyName == nameof(SelectedVolume))
        SyncGroupToVolume();
    };
  }

  private void QueueGroupRebuild()
  {
    // Only one rebuild is ever waiting at a time: further changes before it runs are folded into
    // it, since it reads the whole Volumes list when it runs.
    if (_groupsQueued)
      return;

    _groupsQueued = true;
    // With no running application there is no dispatcher; the flag then stays set and no later
    // rebuild is queued.
    System.Windows.Application.Current?.Dispatcher.BeginInvoke(
      System.Windows.Threading.DispatcherPriority.Background,
      new System.Action(() =>
      {
        // The flag is cleared before the rebuild, so a change raised during the rebuild queues
        // another one instead of being lost.
        _groupsQueued = false;
        RebuildDriveGroups();
      }));
  }

  /// <summary>Regroups the volumes by the drive they are on, keeping the operator's selection in place.</summary>
  private void RebuildDriveGroups()
  {
    // The key is kept, not the object, because every rebuild creates new DriveGroup instances;
    // matching by key is what finds "the same drive" again.
    string? keep = _selectedDriveGroup?.Key;

    List<DriveGroup> groups = new();

    // The physical drives, by disk number.
    foreach (IGrouping<int, VolumeChoice> g in
      Volumes.Where(l => l.DiskNumber >= 0 && l.Target.Kind is not (ScanTargetKind.VirtualVolume or ScanTargetKind.ImageFile))
             .GroupBy(p => p.DiskNumber)
             .OrderBy(g => g.Key))
    {
      // The first volume that carries a PhysicalDisk supplies the header; the group can still be
      // built with a null disk when none of its volumes has one.
      PhysicalDisk? disk = g.Select(q => q.Disk).FirstOrDefault(d => d != null);
      groups.Add(new DriveGroup($"disk:{g.Key}", disk, g.ToList(), isVolumeSets: false));
    }

    // The volume sets form one group of their own.
    List<VolumeChoice> sets = Volumes.Where(l => l.IsVolumeSet).ToList();
    if (sets.Count > 0)
      groups.Add(new DriveGroup("volumesets", null, sets, isVolumeSets: true));

    // Disk images form the last group, where there is one.
    List<VolumeChoice> images = Volumes.Where(l => !l.IsVolumeSet
                                                   && (l.DiskNumber < 0 || l.Target.Kind is ScanTargetKind.VirtualVolume or ScanTargetKind.ImageFile)).ToList();
    if (images.Count > 0)
      groups.Add(new DriveGroup("images", null, images, isVolumeSets: false));

    // Order of the groups: external drives first (0), then internal drives (1), then the volume
    // sets (2), then the images (3); within a rank the disk number breaks ties. For example, a USB
    // drive on disk 3 comes before the internal disk 0.
    groups = groups.OrderBy(g => g.IsVolumeSets ? 2 : g.IsImages ? 3 : g.IsExternal ? 0 : 1)
                   .ThenBy(g => g.DiskNumber)
                   .ToList();

    DriveGroups.Clear();
    foreach (DriveGroup g in groups)
      DriveGroups.Add(g);

    // Follow the drive the selected volume is on; failing that whatever drive the operator was on, then the first.
    _selectedDriveGroup = null;
    VolumeChoice? selected = SelectedVolume;
    // The selected volume's own drive wins over the group the operator had open, so picking a
    // volume always shows its drive; the first group is only the fallback when neither is found,
    // and pick is null when there are no groups.
    DriveGroup? pick = (selected != null ? groups.FirstOrDefault(g => g.Contains(selected)) : null)
                    ?? groups.FirstOrDefault(g => g.Key == keep)
                    ?? groups.FirstOrDefault();

    SelectedDriveGroup = pick;
    Raise(nameof(HasDriveGroups));
    RefreshDiskSections();
  }

  // the card is hidden until there is something to show, so the drives section does not appear
  // (and nothing grey-boxed flashes) before the first refresh completes.
  public bool HasDriveGroups => DriveGroups.Count > 0;

  /// <summary>Keeps the visible group on the drive that the selected volume is on.</summary>
  private void SyncGroupToVolume()
  {
    VolumeChoice? selected = SelectedVolume;
    if (selected == null)
      return;

    // If the operator moved to a volume of the same drive there is nothing to do; if they picked a volume
    // on another drive, the panel must follow to that drive.
    if (_selectedDriveGroup?.Contains(selected) == true)
      return;

    // A selected volume that no group holds (between a change to Volumes and the queued rebuild)
    // leaves the panel where it is; the rebuild will place it.
    DriveGroup? owner = DriveGroups.FirstOrDefault(g => g.Contains(selected));
    if (owner == null)
      return;

    // Set through the field, with the change raised by hand, so the panel follows without running
    // the setter's own handling.
    _selectedDriveGroup = owner;
    Raise(nameof(SelectedDriveGroup));
  }

  // --- Duplicate files ------------------------------------------------------------------------------------
  // heavily duplicated media (a camera card or phone backup) recovers the same picture many times
  // under different inodes. The scan keeps them ALL (they can be genuinely independent pictures of the same
  // thing), so the choice is the operator's: GROUP and say, and LEAVE THE DUPLICATES UNTICKED, so recovery
  // copies one of each. Files speaks to the whole library, not the visible filter.

  public ICommand FindDuplicatesCommand => _findDuplicatesCommand ??= new RelayCommand(async _ => await FindOrStopDuplicatesAsync(),
    _ => IsFindingDuplicates
      || (!IsScanning && !IsRecovering && Files.Count > 1 && SelectedVolume != null));

  public bool IsFindingDuplicates
  {
    get => _isFindingDuplicates;
    private set
    {
      if (!Set(ref _isFindingDuplicates, value))
        return;
      Raise(nameof(DuplicatesButtonText));
      Raise(nameof(DuplicatePercentText));
    }
  }

  public string DuplicatePercentText => $"{_duplicatePercent}%";

  public string DuplicatesButtonText => IsFindingDuplicates
    ? Loc.F("Stop Comparing ({0}%)", _duplicatePercent)
    : Loc.T("Find Duplicates");

  private async Task FindOrStopDuplicatesAsync()
  {
    // Clicking again while the compare runs stops it: it can read the whole drive and take a while, and
    // the button then says Stop Comparing.
    if (_duplicateSearch != null)
    {
      _duplicateSearch.Cancel();
      return;
    }

    VolumeChoice? volume = SelectedVolume;
    if (volume == null)
      return;

    // The library to compare, as it was when the operator pressed the button; the comparison runs off the
    // UI thread and the groups are applied when it finishes.
    List<FoundFileViewModel> rows = Files.ToList();
    // Rows are looked up by model id; where two rows share an id only the first is marked, and ids
    // the search returns that match no row are skipped below.
    Dictionary<int, FoundFileViewModel> byId = rows.GroupBy(r => r.Model.Id).ToDictionary(g => g.Key, g => g.First());
    // The models are copied before the task starts, so the background search never touches the
    // Files collection, which can change on the UI thread.
    List<RecoverableFile> models = rows.Select(r => r.Model).ToList();

    using var search = new CancellationTokenSource();
    _duplicateSearch = search;
    _duplicatePercent = 0;
    IsFindingDuplicates = true;

    var progress = new Progress<DuplicateProgress>(p =>
    {
      // Progress is reported on the UI thread, where the Progress was created. The ratio is capped
      // at 100 and a zero total shows 0%, which also avoids a division by zero; for example, 750
      // of 3,000 bytes read shows 25%.
      _duplicatePercent = p.BytesToRead > 0
        ? (int)Math.Min(100, 100 * p.BytesRead / p.BytesToRead)
        : 0;
      Raise(nameof(DuplicatesButtonText));
      Raise(nameof(DuplicatePercentText));
    });

    try
    {
      IReadOnlyList<DuplicateGroup>? things = await Task.Run(() =>
      {
        // The volume is opened inside the task, so a slow open stays off the UI thread; owned is
        // released when the search ends, and a null stream returns null, which shows the
        // could-not-open message.
        ISectorReader? stream = ScanTargets.Open(volume.Target, out IDisposable? owned, search.Token);
        using (owned)
          return stream == null ? null : DuplicateFinder.Find(stream, models, progress, search.Token);
      });

      if (things == null)
      {
        ToastService.Show(Loc.T("The drive could not be opened to compare the files."), Tone.Warning);
        return;
      }

      // START CLEAN. Showing someone's earlier comparison as though it were the one just asked
      // for, with no mark of which is which, would be worse than none, so any earlier duplicate marking
      // (and whatever the operator changed while it was on) is put back first; then this comparison is
      // applied to a fresh slate.
      foreach (FoundFileViewModel row in rows)
        row.ClearDuplicate();

      // Extras counts only copies that matched a row, so the toast and the log agree with what was
      // marked.
      int extras = 0, untickedThatWasTicked = 0;
      long bytes = 0;

      foreach (DuplicateGroup group in things)
      {
        if (!byId.TryGetValue(group.Kept.Id, out FoundFileViewModel? keeper))
          continue;

        // A group of n files gives one keeper and n - 1 copies; for example, four identical
        // pictures show "3 copies" on the kept one.
        keeper.CopiesFound = group.Files.Count - 1;

        foreach (RecoverableFile extra in group.Copies)
        {
          if (!byId.TryGetValue(extra.Id, out FoundFileViewModel? row))
            continue;

          row.DuplicateOf = keeper;
          extras++;
          bytes += extra.SizeInBytes;

          // the recommendation is that the copies are NOT recovered, so an extra copy that was
          // ticked is put back, quietly: the summary that follows accounts for them.
          if (row.IsSelected)
          {
            // Unticking quietly avoids a selection-changed round for each copy; the single
            // OnFileSelectionChanged after the loop updates the totals once.
            row.SetSelectedQuietly(false);
            untickedThatWasTicked++;
          }
        }
      }

      OnFileSelectionChanged();

      // The File Status filter, the totals, and the toggle all read the marking, so rebuild the visible
      // list here.
      RefreshFilter();

      // the outcome of the comparison is logged.
      AuditLog.Info("recover", $"Duplicate search: {extras:N0} extra copies of {things.Count:N0} files "
        + $"({DestinationGuard.FormatBytes(bytes)}), {untickedThatWasTicked:N0} unticked.");

      if (extras == 0)
      {
        ToastService.Show(Loc.T("No duplicates were found. Every file compared has content of its own."),
          Tone.Info);
        return;
      }

      // said plainly that the extra copies are not ticked but can be seen and ticked, which is
      // the whole point of the recommendation; the numbers are the operator's to weigh up.
      ToastService.Show(Loc.F(
        "{0} extra copies of {1} files were found ({2}). The best copy of each stays ticked and the extra "
        + "copies are unticked. Choose Duplicate Copies under File Status to see them.",
        extras.ToString("N0"), things.Count.ToString("N0"), DestinationGuard.FormatBytes(bytes)),
        Tone.Success);
    }
    catch (OperationCanceledException)
    {
      // Nothing has been marked or unticked yet when cancellation happens, since the marking is
      // applied only after the awaited search returns.
      ToastService.Show(Loc.T("The duplicate search was stopped. Nothing was changed."), Tone.Info);
    }
    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
    {
      AuditLog.Warning("recover", $"Duplicate search failed: {ex.Message}");
      ToastService.Show(Loc.T("The drive could not be opened to compare the files."), Tone.Warning);
    }
    finally
    {
      _duplicateSearch = null;
      IsFindingDuplicates = false;
      // The commands' CanExecute read IsFindingDuplicates, so the buttons are asked to re-check
      // once the search has ended.
      CommandManager.InvalidateRequerySuggested();
    }
  }

  // --- eCryptfs unlock --------------------------------------------------------------------------------------

  /// <summary>True when the last scan found eCryptfs-encrypted files; enables the Unlock button.</summary>
  public bool HasEcryptfsFiles
  {
    get => _hasEcryptfsFiles;
    private set => Set(ref _hasEcryptfsFiles, value);
  }

  public ICommand UnlockEcryptfsCommand => _unlockEcryptfsCommand ??= new RelayCommand(async _ => await UnlockEcryptfsAsync(),
    _ => HasEcryptfsFiles && !IsScanning && !IsRecovering && SelectedVolume != null);

  // --- Unlocking encrypted storage ------------------------------------------------------------------------

  /// <summary>Unlocks the selected encrypted volume.</summary>
  public ICommand UnlockSelectedCommand => _unlockCommand ??= new RelayCommand(async _ => await UnlockSelectedAsync(),
    _ => SelectedCanUnlock && !IsScanning && !IsRecovering);

  /// <summary>True when the selected item is any encrypted volume: BitLocker, LUKS, VeraCrypt, an encrypted Mac or a TCG drive.</summary>
  public bool SelectedIsEncrypted => SelectedVolume?.Target.IsEncrypted == true;

  /// <summary>Opens a VeraCrypt volume. VeraCrypt leaves no signature.</summary>
  public ICommand UnlockVeraCryptCommand => _veraCryptCommand ??= new RelayCommand(async _ => await UnlockVeraCryptAsync(),
    _ => SelectedCanTryVeraCrypt && !IsScanning && !IsRecovering);

  /// <summary>True when the selection is a whole drive or image whose encryption is not already recognised.</summary>
  public bool SelectedCanTryVeraCrypt
  {
    get
    {
      ScanTarget? target = SelectedVolume?.Target;
      // VeraCrypt leaves no signature, so it is offered only for whole drives and images where no
      // other encryption was recognised.
      return target is { Kind: ScanTargetKind.WholeDisk or ScanTargetKind.ImageFile }
        && target.Encryption == null;
    }
  }

  /// <summary>True when the selection can be unlocked and is not already open.</summary>
  public bool SelectedCanUnlock => SelectedVolume?.Target is { CanUnlock: true } t && t.IsLocked is not false;

  /// <summary>The encryption and lock state, as it is shown to the operator.</summary>
  public string SelectedEncryptionText
  {
    get
    {
      ScanTarget? t = SelectedVolume?.Target;

      if (t is not { IsEncrypted: true })
        return string.Empty;

      return t.IsLocked switch
      {
        // The detail goes through the catalogue too; a tool name stays as it is.
        true => Loc.F("{0} · Locked. {1}", t.Encryption, DetailText(t)),
        false when t.UnlockedByDrePro => Loc.F("{0} · Unlocked by DRE Pro. The scan reads it decrypted, read-only. The key is kept in memory only, until DRE Pro closes.", t.Encryption),
        false => Loc.F("{0} · Unlocked. The scan reads it decrypted, through Windows, read-only.", t.Encryption),
        // No lock state to report (VeraCrypt, an encrypted Mac), so the detail is shown on its own, with the
        // tool that reports it spelled out when there is one.
        null => $"{t.Encryption}. {DetailText(t)}"
      };
    }
  }

  /// <summary>
  /// When a tool name is present, the detail is a format string with the tool name as its argument;
  /// otherwise the detail is translated as it stands.
  /// </summary>
  private static string DetailText(ScanTarget t)
    => t.EncryptionTool.Length > 0 ? Loc.F(t.EncryptionDetail, t.EncryptionTool) : Loc.T(t.EncryptionDetail);

  private async Task<bool> UnlockSelectedAsync()
  {
    VolumeChoice? choice = SelectedVolume;
    if (choice == null || !choice.Target.CanUnlock)
      return false;

    // LUKS is opened with its own key rather than through Windows, so it is handled first.
    if (choice.Target.IsLuks)
      return await UnlockLuksAsync(choice);

    // Each kind has its own unlock path, and the checks run in this order, so the first one that
    // matches handles the volume; only what none of them claims goes on to BitLocker.
    if (choice.Target.IsWdSecurity)
      return await UnlockWdSecurityAsync(choice);

    if (choice.Target.IsWdBareDisk)
      return await UnlockWdWithoutEnclosureAsync(choice);

    if (choice.Target.IsAtaPassword)
      return await UnlockAtaPasswordAsync(choice);

    if (choice.Target.IsTcg)
      return await UnlockOpalAsync(choice);

    if (choice.Target.IsApfs)
      return await UnlockApfsAsync(choice);

    if (choice.Target.IsCoreStorage)
      return await UnlockCoreStorageAsync(choice);

    // DRE Pro's own reader tries the BitLocker header first; when it cannot read one, the volume is
    // handed to Windows.
    IDisposable? owned = null;
    BitLockerFveVolume? volume;

    using (BusyService.Begin("Checking the drive's encryption…", choice.CardTitle))
      volume = await Task.Run(() =>
      {
        try
        {
          // The stream's owner is passed out to the outer method, so the reader stays open across
          // UnlockOwnAsync and is released in the finally below, whichever path is taken.
          ISectorReader? stream = ScanTargets.Open(choice.Target, out owned, CancellationToken.None);
          return stream == null ? null : BitLockerFveVolume.TryOpen(stream);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                                          or InvalidDataException or ArgumentException)
        {
          AuditLog.Debug("bitlocker", $"BitLocker header of {choice.CardTitle} not read: {ex.Message}");
          return null; // not BitLocker, or the header is unreadable: Windows may still unlock it
        }
      });

    try
    {
      // Without a readable header the volume falls through to Windows. The finally has already
      // released the stream by the time Windows is asked.
      if (volume != null)
        return await UnlockOwnAsync(choice, volume);
    }
    finally
    {
      owned?.Dispose();
    }

    return await UnlockWithWindowsAsync(choice);
  }

  private async Task<bool> UnlockOwnAsync(VolumeChoice choice, BitLockerFveVolume volume)
  {
    // Suspended protection keeps the volume key in a clear form on the drive: unlocked with no secret at all.
    if (volume.HasClearKey)
    {
      BitLockerReader? reader = volume.OpenWithKnownKey();
      if (reader != null)
      {
        // The reader is used here only to prove the clear key works; it is disposed, and the
        // refresh afterwards opens the volume for the scan.
        reader.Dispose();
        AuditLog.Info("bitlocker", $"{choice.CardTitle}: BitLocker protection is suspended; opened with the clear key stored on the drive.");
        ToastService.Show("Unlocked automatically: BitLocker protection is suspended on this drive.", Tone.Success);
        await ApplyUnlockedVolumeAsync(choice, null, null);
        return true;
      }
    }

    // no protector DRE Pro can use (startup key, recovery password or password). Such a volume is
    // unlocked by the security chip of its own PC, so a dialog asking for a password would be the wrong message.
    if (!volume.Protectors.Any(p => p.Kind is BitLockerProtector.StartupKey or BitLockerProtector.RecoveryPassword or BitLockerProtector.Password))
    {
      await DataRecoveryPro.App.Services.DialogService.ConfirmAsync(new DataRecoveryPro.App.Services.ConfirmRequest
      {
        Title = "This Volume Opens Only On Its Own PC",
        Message = "This BitLocker volume has no password, recovery key or key file that DRE Pro can use. It is unlocked by the security chip (TPM) of the computer it came from.",
        Consequence = "Put the drive back in that computer and let Windows unlock it, or find its 48-digit recovery key (Microsoft account, a printout, or the organisation's IT department).",
        PrimaryText = "OK", CancelText = "Close", Glyph = PackIconMaterialKind.ShieldLockOutline
      });
      return false;
    }

    EncryptionUnlockDialog dialog = new(volume, choice.CardTitle)
    {
      Owner = System.Windows.Application.Current?.MainWindow
    };

    if (dialog.ShowDialog() != true)
      return false;

    AuditLog.Info("bitlocker", $"{choice.CardTitle} unlocked by DRE Pro ({volume.MethodName}) at the operator's request; read-only, key held in memory for this session.");
    ToastService.Show(dialog.ResultMessage, Tone.Success);
    await ApplyUnlockedVolumeAsync(choice, null, null);
    return true;
  }

  private async Task<bool> UnlockWithWindowsAsync(VolumeChoice choice)
  {
    // Windows unlocks BitLocker volumes only: not VeraCrypt, LUKS, an encrypted Mac volume, or a disk image.
    if (!choice.Target.CanUnlockOnWindows || choice.Target.Kind == ScanTargetKind.ImageFile || !IsElevated)
    {
      await ShowCannotUnlockAsync(null);
      return false;
    }

    // The volume's status is read once here, off the UI thread, and handed to the dialog it opens.
    string? note = null;
    BitLockerVolume? volume;
    using (BusyService.Begin("Checking the drive's encryption…", choice.CardTitle))
    {
      volume = await Task.Run(() =>
      {
        // a BitLocker signature without a readable BitLocker header means Windows has no
        // protectors to offer either.
        try { return BitLockerVolume.TryOpen(choice.Target.MountRoot); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
          // The exception message is carried out of the task and into the dialog, so the operator
          // sees why the header could not be read.
          note = ex.Message;
          return null;
        }
      });
    }

    if (volume == null)
    {
      await ShowCannotUnlockAsync(note);
      return false;
    }

    // A volume that is already open skips the dialog but still refreshes, so the scan then sees it
    // as unlocked.
    if (!volume.IsLocked)
    {
      ToastService.Show("This volume is already unlocked.", Tone.Success);
      await RefreshAfterUnlockAsync(choice.Key);
      return true;
    }

    EncryptionUnlockDialog dialog = new(volume, choice.CardTitle)
    {
      Owner = System.Windows.Application.Current?.MainWindow
    };

    if (dialog.ShowDialog() != true)
      return false;

    AuditLog.Info("bitlocker", $"{choice.CardTitle} unlocked by Windows at the operator's request.");
    ToastService.Show(dialog.ResultMessage, Tone.Success);
    await RefreshAfterUnlockAsync(choice.Key);
    return true;
  }

  private Task<bool> ShowCannotUnlockAsync(string? note)
    => DataRecoveryPro.App.Services.DialogService.ConfirmAsync(new DataRecoveryPro.App.Services.ConfirmRequest
    {
      Title = "This BitLocker Volume Cannot Be Unlocked",
      Message = "The partition carries BitLocker's signature, but its BitLocker header could not be read, and Windows does not list it as a volume it can unlock.",
      Consequence = note == null
        ? "All three copies of its BitLocker header may be damaged, or it was made by an early version of Windows (Vista) that DRE Pro does not open yet. Create a disk image first; a specialist with the recovery key may be able to repair the header from the image."
        : note + " " + Loc.T("Create a disk image first; a specialist with the recovery key may be able to repair the header from the image."),
      PrimaryText = "OK", CancelText = "Close", Glyph = PackIconMaterialKind.ShieldLockOutline
    });
}
