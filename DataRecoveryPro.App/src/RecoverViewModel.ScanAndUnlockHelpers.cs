using System.IO;
using System.Windows.Input;
using DataRecoveryPro.App.Controls;
using DataRecoveryPro.App.Localization;
using DataRecoveryPro.App.Services;
using DataRecoveryPro.Core.Devices;
using DataRecoveryPro.Core.Diagnostics;
using DataRecoveryPro.Core.Encryption;
using DataRecoveryPro.Core.Encryption.Hardware;
using DataRecoveryPro.Core.Safety;
using DataRecoveryPro.Core.Scanning;
using MahApps.Metro.IconPacks;

namespace DataRecoveryPro.App;

public sealed partial class RecoverViewModel : ObservableObject
{
    /// <summary>Whether a scan may start now: none is running or being set up, and no recovery is writing.</summary>
    private bool CanStartScan() => !IsScanning && !_scanStarting && !IsRecovering;

    /// <summary>
    /// Where on its device a saved scan's target lies, without which device it is: for a disk
    /// target key (<c>disk|device|kind|start|length</c>) the part after the device, for any other
    /// key the key itself. Two keys with the same place on devices of the same identity are the
    /// same place on the same drive, whatever number Windows gave it this time.
    /// </summary>
    private static string PlaceOf(string targetKey)
    {
        var parts = targetKey.Split('|');
        return parts.Length > 2 && parts[0] == "disk" ? string.Join('|', parts.Skip(2)) : targetKey;
    }

    // ------------------------------------------------------------------------
    // What was found
    // ------------------------------------------------------------------------

    /// <summary>
    /// Files a batch of found files into the results. A file already listed is not listed again;
    /// a file found a second time at the same place under the same name, or an unrepaired carve
    /// whose payload starts where a listed file's does, is folded into what is listed (counted in
    /// <c>_foldedIn</c>). Every other file becomes a row, waiting in <c>_unlisted</c> until the
    /// list is next flushed; the tiles, the folder count and the recent finds follow at once.
    /// </summary>
    private void AddFound(IEnumerable<RecoverableFile> files)
    {
        var added = new List<FoundFileViewModel>();
        foreach (var file in files)
        {
            if (!_listedIds.Add(file.Id)) continue;

            var start = ResultFolders.ContentStart(file);
            var spot = (start ?? -1, file.Name, file.OriginalPath ?? "");
            if ((start is not null && _bySpot.ContainsKey(spot))
                || ResultFolders.IsListedAlready(file, _listedStarts))
            {
                _foldedIn++;
                continue;
            }

            var row = new FoundFileViewModel(file, OnFileSelectionChanged);
            _rowsById[file.Id] = row;
            if (start is { } at)
            {
                _bySpot[spot] = row;
                _listedStarts.Add((at, file.Category));
            }
            _unlisted.Add(row);
            added.Add(row);

            AllTile.Add(1, file.SizeInBytes);
            if (_tilesByCategory.TryGetValue(file.Category, out var tile)) tile.Add(1, file.SizeInBytes);
            if (row.FolderKey is { } folder && _foldersSeen.Add(folder)) FoldersFound++;
            if (!HasEcryptfsFiles && Ecryptfs.MayBe(file)) HasEcryptfsFiles = true;
        }

        // Only the newest few of a batch reach the recent finds, newest on top. The counts are
        // raised by the caller's own rhythm (twice a second while scanning), not per batch.
        foreach (var row in added.Skip(Math.Max(0, added.Count - RecentFindsShown)))
            RecentFinds.Insert(0, row);
        while (RecentFinds.Count > RecentFindsShown) RecentFinds.RemoveAt(RecentFinds.Count - 1);
    }

    /// <summary>What one file adds to the tallies of the leaves it is filed under.</summary>
    private struct FileTallies
    {
        /// <summary>1 when the file is ticked, else 0.</summary>
        public int ticked;
    }

    /// <summary>Counts one file, and whether it is ticked, into the leaf it sits under (none: nothing).</summary>
    private static void CountFile(FolderNode? leaf, ref FileTallies counts)
    {
        if (leaf is null) return;
        leaf.TallyFiles++;
        leaf.TallyTicked += counts.ticked;
    }

    /// <summary>The leaf a file is filed under in the tab shown: the type grouping or the folder tree.</summary>
    private static FolderNode? LeafOf(FoundFileViewModel file, bool byType) => byType ? file.TypeLeaf : file.TreeLeaf;

    /// <summary>Copies the file's name, for the row a menu was opened on or the highlighted one.</summary>
    private void CopyNameFromRow(object? parameter)
    {
        if (((parameter as FoundFileViewModel) ?? SelectedFile) is { } file) CopyText(file.Name);
    }

    // ------------------------------------------------------------------------
    // Leaving a scan
    // ------------------------------------------------------------------------

    /// <summary>
    /// Asks before Back leaves a scan: a running one is stopped (its place is saved, as with Stop);
    /// a finished one's results stay in its saved scan. True when the operator agreed.
    /// </summary>
    private async Task<bool> AskLeaveScanAsync(bool running)
    {
        var leave = await DialogService.ConfirmAsync(running
            ? new ConfirmRequest
            {
                Title = "Stop The Scan And Go Back?",
                Message = "The scan will stop after the block it is reading now.",
                Consequence = "Files found so far stay listed. The scan's place is saved, so it can be resumed later with Resume Scan.",
                PrimaryText = "Stop And Go Back",
                CancelText = "Keep Scanning",
                IsDanger = true,
                Glyph = PackIconMaterialKind.StopCircleOutline,
            }
            : new ConfirmRequest
            {
                Title = "Leave These Results?",
                Message = "You go back to choosing the scan.",
                Consequence = "The results stay in the saved scan, so they can be opened again from Saved Scans.",
                PrimaryText = "Go Back",
                CancelText = "Stay Here",
                Glyph = PackIconMaterialKind.ArrowLeft,
            });
        if (leave && running && IsScanning)
        {
            _scanCancellation?.Cancel();
            AuditLog.Info("recover", "Scan stopped by the operator going back.");
        }
        return leave;
    }

    /// <summary>
    /// Leaves results opened by exploring a drive's file tables: an exploration still running is
    /// stopped, and the page goes back to the drive it explored.
    /// </summary>
    private Task LeaveExploreAsync()
    {
        if (IsScanning) _scanCancellation?.Cancel();
        _resultsFromExplore = false;
        ShowLiveResults = false;
        LocationView = LocationView.DriveDetail;
        Flow = RecoverFlow.SelectDrive;
        CommandManager.InvalidateRequerySuggested();
        return Task.CompletedTask;
    }

    // ------------------------------------------------------------------------
    // Recovery progress
    // ------------------------------------------------------------------------

    /// <summary>
    /// The write line of a recovery: the bar by bytes written of the bytes chosen, and the time
    /// left at the writer's own rate. A null rate means the writer is held (paused, or waiting on
    /// a volume it had to let go of for a moment), shown as a pause rather than a standstill.
    /// </summary>
    private void ShowWrite(long bytesWritten, int filesTotal, double? bytesPerSecond)
    {
        if (filesTotal > 0) RecoveryTotal = filesTotal;
        if (_recoveryBytesTotal > 0)
        {
            IsProgressIndeterminate = false;
            ProgressFraction = Math.Clamp(bytesWritten / (double)_recoveryBytesTotal, 0, 1);
        }
        RecoveredBytesText = $"{DestinationGuard.FormatBytes(bytesWritten)} Of {DestinationGuard.FormatBytes(_recoveryBytesTotal)}";
        if (bytesPerSecond is null)
            RecoveryRemainingText = Loc.T("Paused");
        else if (bytesPerSecond > 0 && _recoveryBytesTotal > 0)
            RecoveryRemainingText = FormatDuration(TimeSpan.FromSeconds(
                Math.Max(0L, _recoveryBytesTotal - bytesWritten) / bytesPerSecond.Value));
    }

    // ------------------------------------------------------------------------
    // CCTV
    // ------------------------------------------------------------------------

    /// <summary>
    /// Reads each candidate recording's stamps (camera, start and end) from the drive, read-only,
    /// reporting how many are done. Runs off the UI thread; a recording that cannot be read is
    /// left out. On a Hikvision recorder's disk the recorder's own index is read first, and gives
    /// a recording whose stream names no camera the camera that block was written by.
    /// </summary>
    private static List<(FoundFileViewModel, DataRecoveryPro.Core.Organizing.Cctv.CctvRecording)> ReadCctv(
        VolumeChoice volume, IReadOnlyList<FoundFileViewModel> candidates, IProgress<int> progress,
        IProgress<string> indexStatus, CancellationToken token, out DataRecoveryPro.Core.Organizing.Cctv.HikvisionIndex? index)
    {
        var read = new List<(FoundFileViewModel, DataRecoveryPro.Core.Organizing.Cctv.CctvRecording)>(candidates.Count);
        var reader = DataRecoveryPro.Core.Devices.ScanTargets.Open(volume.Target, out var owned, token)
            ?? throw new IOException(Loc.F("{0} could not be opened for reading.", volume.CardTitle));
        index = null;
        try
        {
            if (DataRecoveryPro.Core.Organizing.Cctv.HikvisionIndex.IsHikvisionDisk(reader))
            {
                indexStatus.Report(Loc.T("Reading the recorder's index…"));
                try { index = DataRecoveryPro.Core.Organizing.Cctv.HikvisionIndex.Read(reader, checkHeaders: true, token); }
                catch (Exception ex) when (ex is IOException or ArgumentException or IndexOutOfRangeException)
                {
                    AuditLog.Debug("cctv", "The recorder's index could not be read: " + ex.Message);
                }
            }
            for (var i = 0; i < candidates.Count; i++)
            {
                token.ThrowIfCancellationRequested();
                try
                {
                    var recording = DataRecoveryPro.Core.Organizing.Cctv.CctvProbe.Read(reader, candidates[i].Model);
                    if (index is not null)
                        recording = DataRecoveryPro.Core.Organizing.Cctv.CctvProbe.WithIndex(recording, candidates[i].Model.DataOffset, index);
                    read.Add((candidates[i], recording));
                }
                catch (Exception ex) when (ex is IOException or InvalidDataException or ArgumentException)
                {
                    AuditLog.Debug("cctv", $"{candidates[i].Name} could not be read as a recording: {ex.Message}");
                }
                progress.Report(i + 1);
            }
        }
        finally
        {
            owned?.Dispose();
        }
        return read;
    }

    // ------------------------------------------------------------------------
    // The scan itself
    // ------------------------------------------------------------------------

    /// <summary>
    /// Whether a scan report belongs to the run now showing: stamped with the current run's number
    /// and made in the mode that run asked for.
    /// </summary>
    private bool ScanEpochIsCurrent(int epoch, ScanMode mode, ScanMode requested)
        => epoch == _scanSession && mode == requested;

    /// <summary>Serialises the writes of saved progress, so a slow save is never overtaken by the next.</summary>
    private readonly SemaphoreSlim _checkpointWrite = new(1, 1);

    /// <summary>
    /// Takes a checkpoint of the running scan as the latest one (Save Scan and Resume use it) and
    /// writes it to the scan's progress file off the UI thread. A write that fails is logged; the
    /// scan goes on.
    /// </summary>
    private void RecordCheckpoint(ScanCheckpoint checkpoint)
    {
        _lastCheckpoint = checkpoint;
        CommandManager.InvalidateRequerySuggested();
        var path = _stateFile;
        if (path is null || AppDataWriteHold.IsHeld) return;
        _ = Task.Run(async () =>
        {
            await _checkpointWrite.WaitAsync().ConfigureAwait(false);
            try { WriteState(checkpoint, path); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                AuditLog.Warning("scan", "Scan progress could not be saved: " + ex.Message);
            }
            finally { _checkpointWrite.Release(); }
        });
    }

    /// <summary>
    /// One scan of the chosen source, off the UI thread: opens it read-only, hands the engine what
    /// the page chose (types, listing, scope, bad-sector handling, stability watch, pause gate,
    /// progress saving), and returns what it found. A source that cannot be opened comes back as
    /// an "unreadable" result rather than an exception, so the page can say why. A progress file
    /// that already holds this drive's unfinished scan is carried on from.
    /// </summary>
    private ScanResult ScanOnce(VolumeChoice volume, ScanMode mode, IProgress<ScanProgress> progress,
        IReadOnlyCollection<FileCategory>? categories, bool commonOnly, bool listExisting,
        string? deviceModel, string? deviceIdentity, string key, bool keepCheckpoints,
        bool skipBad, bool saveBadMap, bool mapReverse, bool inPlace, bool repairMedia,
        MediaStabilityMonitor? stability, string? scope, TimeSpan? coolDownLimit,
        ScanPauseGate? pauseGate, int session, CancellationToken stopRepairs, Action<BadSectorMap> onBadMap)
    {
        var cancellation = _scanCancellation?.Token ?? CancellationToken.None;
        var clock = System.Diagnostics.Stopwatch.StartNew();
        ISectorReader? reader;
        IDisposable? owned;
        try
        {
            reader = ScanTargets.Open(volume.Target, out owned, cancellation);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            AuditLog.Warning("scan", $"{volume.Display} could not be opened: {ex.Message}");
            reader = null;
            owned = null;
        }
        if (reader is null)
            return new ScanResult { Files = [], Duration = clock.Elapsed, FileSystem = "unreadable" };

        try
        {
            // The drive's map of bad sectors, kept between scans, so known bad areas are not read again.
            BadSectorMap? badMap = null;
            if (skipBad || saveBadMap)
            {
                badMap = BadSectorMap.LoadOrCreate(BadSectorMap.DefaultFolder, key, reader.Length, reader.SectorSize);
                onBadMap(badMap);
            }

            // A progress file holding this drive's unfinished scan (the one Resume Scan chose) is
            // carried on from; a fresh scan's file does not exist yet.
            var statePath = _stateFile;
            ScanCheckpoint? resume = null;
            if (statePath is not null && File.Exists(statePath)
                && _store.Load(statePath) is { IsFinished: false } saved
                && string.Equals(saved.TargetKey, key, StringComparison.OrdinalIgnoreCase))
                resume = saved;

            // How the volume was unlocked, where it was, goes into the result and every saved
            // checkpoint, so the reports can say it.
            var unlock = ScanTargets.UnlockOf(volume.Target, reader);
            var options = new ScanOptions
            {
                Pause = pauseGate!,
                ResumeFrom = resume!,
                Epoch = session,
                OnCheckpoint = keepCheckpoints
                    ? cp => System.Windows.Application.Current?.Dispatcher.BeginInvoke(() =>
                    {
                        if (unlock is not null && cp.Unlocks.Count == 0) cp.Unlocks.Add(unlock);
                        // Stamped with the time counted across a resume: 10 minutes resumed plus 3
                        // run gives Elapsed 13 minutes, and Started 13 minutes before now. It is
                        // recorded with the progress file it is kept in.
                        cp.StartedUtc = DateTime.UtcNow - cp.Elapsed;
                        cp.StatePath = statePath;
                        // A checkpoint from a run that has since been replaced is not kept.
                        if (session == _scanSession) RecordCheckpoint(cp);
                    })
                    : null!,
                Categories = categories!,
                TargetKey = key,
                TargetTitle = deviceModel is null ? volume.Display : $"{volume.Display} · {deviceModel}",
                IncludeExistingFiles = listExisting,
                CommonTypesOnly = commonOnly,
                StopRepairs = stopRepairs,
                RepairInPlace = inPlace,
                RepairMedia = repairMedia,
                GradeFor = coolDownLimit,
                PathScope = scope!,
                BadSectors = badMap!,
                SkipBadAreas = skipBad,
                MapBadAreasInReverse = mapReverse,
                Stability = stability!,
                SignaturesOnly = inPlace && IsCustomScan && scope is null,
            };
            if (deviceIdentity is not null)
                AuditLog.Debug("scan", $"Scanning {volume.Display} (device {deviceIdentity}).");

            var result = new ScanEngine().Scan(reader, mode, progress, cancellation, options);
            if (unlock is not null)
                result = result with { Unlocks = [unlock] };
            if (saveBadMap && badMap is { IsEmpty: false })
            {
                try { badMap.Save(BadSectorMap.DefaultFolder); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    AuditLog.Warning("scan", "The map of bad sectors could not be saved: " + ex.Message);
                }
            }
            return result;
        }
        finally
        {
            owned?.Dispose();
        }
    }

    // ------------------------------------------------------------------------
    // Unlocking: APFS (FileVault)
    // ------------------------------------------------------------------------

    /// <summary>
    /// Opens the container read-only and reads its keybag; null where it is not an encrypted APFS
    /// container or cannot be read. The opened source stays with the caller in <paramref name="owned"/>,
    /// because an unlock reads keys through it.
    /// </summary>
    private static ApfsEncryption? ReadApfsEncryption(VolumeChoice choice, out IDisposable? owned)
    {
        var reader = ScanTargets.Open(choice.Target, out owned);
        return reader is null ? null : ApfsEncryption.TryOpen(reader);
    }

    /// <summary>How a FileVault volume is offered: its name, with the password hint the Mac stored, if any.</summary>
    private static string ApfsVolumeName(ApfsEncryption apfs, ApfsEncryptedVolume volume)
    {
        var name = volume.Name.Length > 0 ? volume.Name : Loc.T("Untitled");
        if (volume.Unlocked) name = Loc.F("{0} (Unlocked)", name);
        return volume.Hint is { Length: > 0 } hint ? Loc.F("{0} · Hint: {1}", name, hint) : name;
    }

    /// <summary>
    /// Unlocks the chosen volume with a password or recovery key; the key is kept in memory for
    /// the session. An index out of range (a single volume offered without a list) means the first.
    /// </summary>
    private static (bool Ok, string Result) TryUnlockApfsVolume(ApfsEncryption apfs,
        IReadOnlyList<ApfsEncryptedVolume> volumes, int index, string password)
    {
        if (volumes.Count == 0) return (false, "This container has no encrypted volume.");
        var volume = volumes[index >= 0 && index < volumes.Count ? index : 0];
        var why = apfs.Unlock(volume.Uuid, password);
        return why is null
            ? (true, Loc.F("{0} unlocked. DRE Pro reads it decrypted, read-only.", volume.Name))
            : (false, why);
    }

    // ------------------------------------------------------------------------
    // Unlocking: opening the source, WD without its enclosure
    // ------------------------------------------------------------------------

    /// <summary>Opens the chosen entry read-only for an unlock; the caller disposes <paramref name="owned"/>.</summary>
    private static ISectorReader? OpenForUnlock(VolumeChoice choice, out IDisposable? owned) =>
        ScanTargets.Open(choice.Target, out owned);

    /// <summary>
    /// Opens the disk and looks for the key block a WD enclosure keeps at its end. The opened disk
    /// is handed back through <paramref name="reader"/> and <paramref name="owned"/> whether or not
    /// a block is found, so the caller always releases it.
    /// </summary>
    private static WdKeyBlock? FindWdKeyBlock(VolumeChoice choice, out ISectorReader? reader, out IDisposable? owned)
    {
        reader = ScanTargets.Open(choice.Target, out owned);
        return reader is null ? null : WdKeyBlock.Find(reader);
    }

    /// <summary>Tries a WD Security password on the key block; on success the key is held for the session.</summary>
    private static (bool Ok, string Result) TryUnlockWd(ISectorReader disk, WdKeyBlock block, string password)
    {
        if (!block.Unlock(password))
            return (false, password.Length == 0
                ? "This disk has a password. Enter it to unlock the disk."
                : "That password does not open this disk. Passwords are case-sensitive.");
        // The key is proved against the disk itself before the page relists it.
        using var opened = block.OpenWithKnownKey(disk);
        return opened is null
            ? (false, "The disk's key was found but could not be used to read it.")
            : (true, "Unlocked without its enclosure. DRE Pro reads the disk decrypted, read-only.");
    }

    // ------------------------------------------------------------------------
    // Unlocking: ATA password, TCG Opal
    // ------------------------------------------------------------------------

    /// <summary>
    /// Sends SECURITY UNLOCK with the user or master password. The drive stays unlocked until it
    /// loses power; the password is not changed and nothing else is sent.
    /// </summary>
    private static (bool Ok, string Result) UnlockAtaSecurity(int disk, string password, bool master)
    {
        var bytes = System.Text.Encoding.ASCII.GetBytes(password);
        try
        {
            if (bytes.Length > 32) return (false, "An ATA password is at most 32 characters.");
            using var port = WindowsAtaPort.Open(disk);
            if (port is null) return (false, "The drive could not be opened. DRE Pro needs administrator rights to unlock it.");
            return port.SecurityUnlock(bytes, master)
                ? (true, master
                    ? "Unlocked with the master password until the drive loses power. The password is unchanged."
                    : "Unlocked with the user password until the drive loses power. The password is unchanged.")
                : (false, "The drive refused that password. It allows five wrong passwords, then must be switched off and on again.");
        }
        finally
        {
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(bytes);
        }
    }

    /// <summary>
    /// Opens a TCG Opal session as Admin1 or User1 with the password (as typed, or hashed with the
    /// drive's serial as sedutil does) and unlocks reading until the drive loses power.
    /// </summary>
    private static (bool Ok, string Result) UnlockOpal(int disk, string serial, string password, bool asUser, bool withSedutil)
    {
        using var port = WindowsAtaPort.Open(disk);
        if (port is null) return (false, "The drive could not be opened. DRE Pro needs administrator rights to unlock it.");
        var discovery = TcgOpal.Discover(port);
        if (discovery is null)
            return (false, "The drive did not answer its security commands. Connect it directly (SATA), not through a USB adapter, and try again.");
        var credential = TcgOpal.Credential(password, withSedutil ? OpalPasswordForm.Sedutil : OpalPasswordForm.Raw, serial);
        try
        {
            var result = TcgOpal.Unlock(port, discovery, credential, asUser ? OpalAuthority.User1 : OpalAuthority.Admin1);
            return (result.Unlocked, result.Message);
        }
        finally
        {
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(credential);
        }
    }

    // ------------------------------------------------------------------------
    // Unlocking: VeraCrypt and TrueCrypt
    // ------------------------------------------------------------------------

    /// <summary>
    /// Tries the password (with the PIM and keyfiles given, and one key derivation or all of them)
    /// on every header of the volume. On success the header key is held for the session and
    /// <paramref name="format"/> says whether it was VeraCrypt or TrueCrypt, and whether the hidden
    /// volume opened.
    /// </summary>
    private static (bool Ok, string Result) TryUnlockVeraCrypt(ISectorReader source, string password, int pim,
        string? derivation, IReadOnlyList<byte[]> keyfiles, ref string format)
    {
        var options = new VeraCryptOptions
        {
            // An empty PIM field means the volume was made without one.
            Pim = pim > 0 ? pim : -1,
            Hash = derivation,
            Keyfiles = keyfiles,
        };
        using var reader = VeraCryptVolume.TryUnlock(source, password, options);
        if (reader is null)
            return (false, keyfiles.Count > 0
                ? "That password and those keyfiles do not open this volume. Check the password, the PIM, and that every keyfile is the right one."
                : "That password does not open this volume. Check the password and the PIM; if the volume was made with keyfiles, add them.");
        format = reader.Unlock.Scheme + (reader.IsHidden ? " (Hidden Volume)" : "");
        return (true, reader.IsHidden
            ? $"The hidden {reader.Unlock.Scheme} volume is unlocked ({reader.Cipher}). DRE Pro reads it decrypted, read-only."
            : $"Unlocked ({reader.Unlock.Scheme}, {reader.Cipher}). DRE Pro reads it decrypted, read-only.");
    }

    // ------------------------------------------------------------------------
    // Unlocking: eCryptfs
    // ------------------------------------------------------------------------

    /// <summary>The salt eCryptfs mounts with unless told otherwise.</summary>
    private static readonly byte[] EcryptfsDefaultSalt = [0x00, 0x11, 0x22, 0x33, 0x44, 0x55, 0x66, 0x77];

    /// <summary>
    /// Puts the folder key (FEKEK) a mount passphrase stands for on the key ring, as eCryptfs
    /// derives it: SHA-512 over the salt and the passphrase, hashed again to 65,536 rounds in all;
    /// the key's signature is the first eight bytes of one more SHA-512 of it. Returns the signature.
    /// </summary>
    private static string PutEcryptfsPassphrase(ReadOnlySpan<byte> passphrase, UnlockedWith how)
    {
        var input = new byte[EcryptfsDefaultSalt.Length + passphrase.Length];
        EcryptfsDefaultSalt.CopyTo(input, 0);
        passphrase.CopyTo(input.AsSpan(EcryptfsDefaultSalt.Length));
        var key = System.Security.Cryptography.SHA512.HashData(input);
        try
        {
            for (var i = 1; i < 65536; i++) key = System.Security.Cryptography.SHA512.HashData(key);
            var signature = Convert.ToHexString(System.Security.Cryptography.SHA512.HashData(key), 0, 8).ToLowerInvariant();
            KeyRing.Put(Ecryptfs.KeyRingId(signature), 0, key, how, "eCryptfs");
            return signature;
        }
        finally
        {
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(input);
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(key);
        }
    }

    /// <summary>
    /// Opens every eCryptfs row the key ring can now decrypt, read-only, adding each with its
    /// decrypted listing to <paramref name="opened"/>; how many opened.
    /// </summary>
    private int OpenEcryptfsRows(IReadOnlyList<FoundFileViewModel> rows, List<(FoundFileViewModel Row, RecoverableFile File)> opened)
    {
        if (SelectedVolume is not { } volume) return 0;
        var reader = ScanTargets.Open(volume.Target, out var owned);
        if (reader is null) return 0;
        try
        {
            var count = 0;
            foreach (var row in rows)
            {
                if (opened.Any(o => ReferenceEquals(o.Row, row))) continue;
                try
                {
                    if (Ecryptfs.Open(reader, row.Model) is { } file)
                    {
                        opened.Add((row, file));
                        count++;
                    }
                }
                catch (Exception ex) when (ex is IOException or InvalidDataException)
                {
                    AuditLog.Debug("ecryptfs", $"{row.Name} could not be read: {ex.Message}");
                }
            }
            return count;
        }
        finally
        {
            owned?.Dispose();
        }
    }

    /// <summary>Unlocks the eCryptfs files with the folder's mount passphrase.</summary>
    private (bool Ok, string Result) UnlockEcryptfsWithPassphrase(IReadOnlyList<FoundFileViewModel> rows,
        List<(FoundFileViewModel Row, RecoverableFile File)> opened, string passphrase)
    {
        var bytes = System.Text.Encoding.UTF8.GetBytes(passphrase);
        try
        {
            var signature = PutEcryptfsPassphrase(bytes, UnlockedWith.Password);
            var count = OpenEcryptfsRows(rows, opened);
            if (count > 0)
                return (true, Loc.F("{0:N0} eCryptfs files unlocked: they are listed with their real names and recovered decrypted.", opened.Count));
            KeyRing.Forget(Ecryptfs.KeyRingId(signature));
            return (false, "That passphrase does not open these files. For an Ubuntu encrypted home, use the mount passphrase, not the login password.");
        }
        finally
        {
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(bytes);
        }
    }

    /// <summary>
    /// Unlocks the eCryptfs files with a key file holding the folder's passphrase (its text, or
    /// its bytes as they stand), with the typed passphrase tried as well where one was given.
    /// </summary>
    private (bool Ok, string Result) UnlockEcryptfsWithKeyFile(IReadOnlyList<FoundFileViewModel> rows,
        List<(FoundFileViewModel Row, RecoverableFile File)> opened, byte[] keyFile, string passphrase)
    {
        foreach (var candidate in PassphrasesIn(keyFile))
        {
            var signature = PutEcryptfsPassphrase(candidate, UnlockedWith.KeyFile);
            if (OpenEcryptfsRows(rows, opened) > 0)
                return (true, Loc.F("{0:N0} eCryptfs files unlocked with the key file: they are listed with their real names and recovered decrypted.", opened.Count));
            KeyRing.Forget(Ecryptfs.KeyRingId(signature));
        }
        return passphrase.Length > 0
            ? UnlockEcryptfsWithPassphrase(rows, opened, passphrase)
            : (false, "That key file does not open these files.");
    }

    /// <summary>
    /// Tries each small .key file found on the drive as the folder's key file, without asking;
    /// the name of the one that opened the files, or null.
    /// </summary>
    private string? UnlockEcryptfsWithKeyFilesOnDrive(VolumeChoice volume, IReadOnlyList<FoundFileViewModel> rows,
        IReadOnlyList<RecoverableFile> keyFiles, List<(FoundFileViewModel Row, RecoverableFile File)> opened)
    {
        var reader = ScanTargets.Open(volume.Target, out var owned);
        if (reader is null) return null;
        try
        {
            foreach (var keyFile in keyFiles)
            {
                byte[] content;
                try { content = FileContent.ReadHead(reader, keyFile, (int)Math.Min(keyFile.SizeInBytes, KeyFileLimit)); }
                catch (Exception ex) when (ex is IOException or InvalidDataException) { continue; }
                foreach (var candidate in PassphrasesIn(content))
                {
                    var signature = PutEcryptfsPassphrase(candidate, UnlockedWith.KeyFileOnDrive);
                    if (OpenEcryptfsRows(rows, opened) > 0) return keyFile.Name;
                    KeyRing.Forget(Ecryptfs.KeyRingId(signature));
                }
            }
            return null;
        }
        finally
        {
            owned?.Dispose();
        }
    }

    /// <summary>The passphrases a key file may hold: its text without the line break, and its bytes as they stand.</summary>
    private static IEnumerable<byte[]> PassphrasesIn(byte[] keyFile)
    {
        var text = System.Text.Encoding.UTF8.GetString(keyFile).TrimEnd('\r', '\n', '\0');
        if (text.Length > 0 && text.All(c => !char.IsControl(c)))
            yield return System.Text.Encoding.UTF8.GetBytes(text);
        yield return keyFile;
    }
}
