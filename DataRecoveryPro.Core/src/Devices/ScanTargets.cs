using System.Text.RegularExpressions;
using DataRecoveryPro.Core.Devices.Scsi;
using DataRecoveryPro.Core.Devices.Volumes;
using DataRecoveryPro.Core.Devices.Identity;
using DataRecoveryPro.Core.Diagnosis;
using DataRecoveryPro.Core.Diagnostics;
using DataRecoveryPro.Core.Encryption;
using DataRecoveryPro.Core.Encryption.Hardware;
using DataRecoveryPro.Core.FileSystems;
using DataRecoveryPro.Core.Sanitization;

namespace DataRecoveryPro.Core.Devices;

/// <summary>
/// Turns what Windows reports into a flat, readable list of things a user can scan:
/// every visible partition, and a single "Whole Device" entry for each disk.
///
/// The partition table is read from the disk itself rather than taken on trust from
/// Windows, because working out what the disk holds is something this product owns.
/// </summary>
public static partial class ScanTargets
{
    public const string InternalGroup = "Internal Drives";
    public const string ExternalGroup = "External And Removable";
    public const string VaultGroup = "Recovery Vaults";

    /// <summary>The group that arrays and volume sets are listed under.</summary>
    public const string VolumeSetGroup = "RAID And Volume Sets";

    /// <summary>
    /// The parameterless form asks Windows for the disks itself; everything else in this class
    /// works on a list passed in.
    /// </summary>
    public static IReadOnlyList<ScanTarget> Enumerate() => Enumerate(new DeviceEnumerator().EnumerateDisks());

    /// <summary>
    /// No disk images are searched and the search cannot be cancelled, so only sets made wholly of
    /// attached disks can be found.
    /// </summary>
    public static IReadOnlyList<ScanTarget> Enumerate(IReadOnlyList<PhysicalDisk> disks)
        => Enumerate(disks, null, CancellationToken.None);

    /// <summary>
    /// The disks that Windows knows about, and the volume sets striped across them. A set
    /// cannot be put together until its members are known, so <paramref name="imagePaths"/>
    /// must be the disk images that have been added: they are members no less than the
    /// drives are.
    /// </summary>
    public static IReadOnlyList<ScanTarget> Enumerate(IReadOnlyList<PhysicalDisk> disks,
        IReadOnlyList<string>? imagePaths, CancellationToken cancellation = default)
    {
        // Physical targets are built first and volume sets after, because WithVolumeSets marks the
        // physical entries with the sets they belong to and appends the sets after them.
        var physical = EnumeratePhysical(disks);
        var listing = EnumerateVolumeSets(disks, imagePaths, cancellation);
        return WithVolumeSets(physical, listing);
    }

    private static List<ScanTarget> EnumeratePhysical(IReadOnlyList<PhysicalDisk> disks)
    {
        var targets = new List<ScanTarget>();
        // Windows' partition list is queried once for all disks and filtered per disk below,
        // rather than queried inside the loop.
        var windowsPartitions = StoragePartitions.Query();

        foreach (var disk in disks)
        {
            var group = IsExternal(disk) ? ExternalGroup : InternalGroup;
            // A disk with no model text is titled by its number, for example "Disk 2", so the
            // label is never empty.
            var title = disk.Model is { Length: > 0 } model ? model : $"Disk {disk.Number}";
            var diskLabel = $"Disk {disk.Number} · {title}";

            // Windows' layout is kept even when the disk's own table is read, because it is the
            // only source of drive letters by offset.
            var layout = windowsPartitions.Where(p => p.DiskNumber == disk.Number).ToList();

            // When fromWindows is true the disk itself could not be opened, so no probe below
            // reads its sectors.
            var partitions = ReadPartitions(disk, layout, out var note, out var fromWindows);

            /// Windows names each partition, and, more usefully, its file system. The
            /// partition table still decides what the partitions are.
            var named = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            /// Enterprise full-disk encryption reads as a data area in the layout; its own start-up loader at the disk's first sector is the reliable signal.
            string? enterpriseOwner = null;
            // Encryption is probed only where the disk opened; with Windows' layout the map stays
            // empty and no partition is marked as sealed.
            var encrypted = fromWindows ? new Dictionary<long, Sealed>() : ProbeEncryption(disk.Number, partitions, out enterpriseOwner);
            // The loader marker alone is not believed when the partitions read as file systems: it
            // must agree with at least one partition identified as enterprise-encrypted, or the
            // disk has no partitions at all.
            if (enterpriseOwner is not null && partitions.Count > 0 && !encrypted.Values.Any(s => s.Identity.Encryption == EncryptionScheme.Enterprise))
            {
                AuditLog.Info("devices", $"Disk {disk.Number}'s first sector carries the start-up loader of {enterpriseOwner}, but its partitions read as file systems; not listed as encrypted.");
                enterpriseOwner = null;
            }

            foreach (var partition in partitions)
            {
                // A letter is matched to a partition whose offset is within 1 MiB of Windows'
                // offset, which allows for small rounding in alignment; for example 1,048,576 and
                // 1,049,088 match.
                var windowsLetter = layout
                    .FirstOrDefault(p => p.DriveLetter is not null && Math.Abs(p.Offset - partition.StartOffset) < 1024 * 1024)
                    ?.DriveLetter;

                // With a letter, the volume is found by that letter; without one, by size within 8
                // MiB, skipping volumes whose letter Windows places at another partition.
                var matching = windowsLetter is not null
                    ? disk.Volumes.FirstOrDefault(v => string.Equals(v.DriveLetter, windowsLetter, StringComparison.OrdinalIgnoreCase))
                    : disk.Volumes.FirstOrDefault(v => v.SizeInBytes is { } size && Math.Abs(size - partition.LengthBytes) < 8 * 1024 * 1024
                        && !layout.Any(p => p.DriveLetter is not null && string.Equals(p.DriveLetter, v.DriveLetter, StringComparison.OrdinalIgnoreCase)));

                // An empty string stands for "no letter", and every later check tests Length
                // rather than null.
                var letter = windowsLetter ?? matching?.DriveLetter ?? "";
                if (letter.Length > 0)
                {
                    // Letters recorded here are skipped by the drive-letter loop below, so a
                    // volume is never listed twice.
                    named.Add(letter);
                }

                /// "D: Work Disk — On Disk 3 · Samsung SSD" rather than "Partition 3 (Basic Data) — On Disk 3"
                var name = letter.Length > 0
                    ? $"{letter} {matching?.Label}".TrimEnd() + $" — On {diskLabel}"
                    : $"Partition {partition.Index} ({partition.TypeName}) — On {diskLabel}";

                /// Windows' detected format (BitLocker, NTFS, exFAT) is what people recognise; the partition's type is only a fallback.
                /// An encrypted partition is named by its own header where one is found.
                var detail = matching?.FileSystem is { Length: > 0 } ? matching.FileSystem : partition.TypeName;
                // Sealed partitions are keyed by exact start offset, so a partition whose offset
                // differs from the probe's by even one byte is listed as unencrypted.
                encrypted.TryGetValue(partition.StartOffset, out var sealedHere);
                if (sealedHere is not null)
                {
                    // Locked null means the lock state is unknown, so only the encrypted file
                    // system name is shown.
                    detail = sealedHere.Locked switch
                    {
                        true => $"{sealedHere.Identity.FileSystem} · Locked",
                        false when sealedHere.OwnKey => $"{sealedHere.Identity.FileSystem} · Unlocked By DRE Pro",
                        false => $"{sealedHere.Identity.FileSystem} · Unlocked" + (matching?.FileSystem is { Length: > 0 } ff ? $" ({ff})" : ""),
                        null => sealedHere.Identity.FileSystem,
                    };
                }

                // The note depends on the source: the Windows-layout reason first, then the
                // encryption detail, then the missing-letter warning.
                targets.Add(new ScanTarget
                {
                    Kind        = ScanTargetKind.DiskPartition,
                    Title       = name,
                    Detail      = detail,
                    SizeInBytes = partition.LengthBytes,
                    Group       = group,
                    DriveLetter = letter,
                    DiskNumber  = disk.Number,
                    StartOffset = partition.StartOffset,
                    LengthBytes = partition.LengthBytes,
                    Note        = fromWindows ? note : sealedHere is not null ? sealedHere.Identity.Detail : (letter.Length == 0
                        ? "Windows has not given this partition a drive letter, so it cannot be opened normally."
                        : ""),
                    Encryption  = sealedHere?.Identity.FileSystem,
                    IsLocked    = sealedHere?.Locked,
                    UnlockedByDrePro = sealedHere?.OwnKey ?? false,
                    EncryptionDetail = sealedHere?.Identity.Detail ?? "",
                    MemberOf    = MemberKindText(partition.MemberKind),
                });
            }

            /// Drive letters Windows can open on this disk that the partition table did
            /// not separately describe (some layouts get this wrong). Dynamic disks have
            /// no partition table at all: the volumes Windows mounts from them, and Storage
            /// Spaces virtual disks, are listed here too, once only.
            foreach (var volume in disk.Volumes)
            {
                var letter = volume.DriveLetter;
                // Volumes with no letter, with a letter already used by a partition, or with no
                // media are skipped; this loop only adds what the table missed.
                if (letter is not { Length: > 0 } || named.Contains(letter) || volume.Status == VolumeStatus.NoMedia)
                {
                    continue;
                }

                targets.Add(new ScanTarget
                {
                    Kind        = ScanTargetKind.DriveLetter,
                    Title       = $"{volume.Display} — On {diskLabel}",
                    Detail      = volume.StatusText,
                    SizeInBytes = volume.SizeInBytes,
                    Group       = group,
                    DriveLetter = letter,
                    DiskNumber  = disk.Number,
                });
            }

            /// A disk with wiped or unrecognised partitions and no drive letter can still
            /// hold a whole volume. The raw disk has no partition table at all, so it is
            /// probed for a file system type signature.
            var device = partitions.Count == 0 && !fromWindows && disk.Read != ReadState.Unreadable
                ? ProbeDevice(disk)
                : null;

            // The WD status is asked of every disk, but ProbeWdSecurity returns null at once for
            // anything not on a WD or fixed SanDisk USB bridge.
            var wd = ProbeWdSecurity(disk);

            /// A bare WD My Passport or My Book disk: no partition table and no file system signature, but a key block left by its enclosure.
            var wdKeyBlock = wd is null && device is null && partitions.Count == 0 && !fromWindows && disk.Read != ReadState.Unreadable
                ? ProbeWdKeyBlock(disk)
                : null;
            // A bare disk counts as openable only when its key block's id is already in the key
            // ring; no password is tried here.
            var openWithStoredPassword = wdKeyBlock is not null && KeyRing.Contains(wdKeyBlock.KeyRingId);

            /// A WD, TCG or ATA lock stops the whole disk from being read, so a disk that is locked is listed as such even where Windows shows partitions.
            var wdLocked = wd is { State: not WdLockState.None };
            // An ATA state is used only when security is enabled and no WD lock was found, so a WD
            // lock takes precedence.
            var ata = wdLocked ? null : disk.Identity?.AtaSecurity is { Enabled: true } a ? a : null;
            // TCG is not probed when a WD lock or a locked ATA password is already found, as the
            // drive would refuse the discovery anyway.
            var tcg = wdLocked || ata?.Locked == true ? null : ProbeTcg(disk);

            /// A USB disk that reports no capacity may be a hardware-encrypted drive whose lock hides its media; its maker is named from the USB vendor.
            var brand = !wdLocked && ata is null && tcg is null && wdKeyBlock is null
                        && disk.SizeInBytes is null or 0
                        && disk.Identity?.Usb is { } usb
                          ? SecureDriveBrands.ForVendor(usb.Device.VendorId)
                          : null;

            // The encryption, lock state and detail below are chosen in one fixed order, WD, ATA,
            // TCG, bare WD, brand, enterprise, and the three chains must stay in the same order so
            // they describe the same lock.
            targets.Add(new ScanTarget
            {
                Kind        = ScanTargetKind.WholeDisk,
                Title       = $"Whole Device — {diskLabel}",
                Detail      = partitions.Count == 0 ? "No Partition Table Found" :
                              partitions.Count == 1 ? "1 Partition" : $"{partitions.Count} Partitions",
                SizeInBytes = disk.SizeInBytes,
                Group       = group,
                DiskNumber  = disk.Number,
                DeviceFileSystem = device?.FileSystem,
                Encryption = wdLocked ? "WD Security"
                : ata is not null ? "ATA Password"
                : tcg is not null ? tcg.Name
                : wdKeyBlock is not null ? "WD Security (No Enclosure)"
                : brand is not null ? "Hardware Password"
                : enterpriseOwner,
                IsLocked         = ata is not null ? ata.Locked
                : tcg is not null ? tcg.Locked || tcg.ShowsShadowMbr
                : wdKeyBlock is not null ? !openWithStoredPassword
                : brand is not null ? null
                : wd?.State switch { WdLockState.Unlocked => false, WdLockState.Locked or WdLockState.LockedOut or WdLockState.NoKeys => true, _ => null },
                UnlockedByDrePro = openWithStoredPassword,
                EncryptionDetail = wdLocked ? WdDetail(wd!)
                : ata is not null ? AtaDetail(ata)
                : tcg is not null ? TcgDetail(tcg)
                : wdKeyBlock is not null ? WdBareDetail(wdKeyBlock, openWithStoredPassword)
                : brand is not null ? SecureDriveBrands.NoMediaDetail(brand)
                : enterpriseOwner is not null ? "Encrypted by enterprise full-disk encryption software, named by the marker its start-up loader leaves on the disk. DRE Pro cannot decrypt it. Unlock or decrypt it with that software on the computer it came from, or ask the organisation's IT department for its recovery media or recovery key, then scan the decrypted drive." : "",
                EncryptionTool   = brand is null ? "" : $"{brand.Brand}: {brand.Tools}",
                Note             = disk.Read == ReadState.Unreadable
                    ? "Scanning the whole device needs administrator rights. Restart As Administrator to scan it."
                    : string.IsNullOrEmpty(note) || fromWindows
                        ? "Scans the disk end to end, ignoring the partition table. Slower, and the right choice when the table is damaged."
                        : note,
            });
        }

        /// SAS disks whose sectors carry protection bytes, and SAS drives that were given no disk number at all.
        AddSasDrives(disks, targets);

        // SAS drives are added after every disk's entries, because AddSasDrives finds and replaces
        // whole-disk entries already in the list.
        return targets;
    }

    private static void AddSasDrives(IReadOnlyList<PhysicalDisk> disks, List<ScanTarget> targets)
    {
        foreach (var disk in disks)
        {
            // Only buses or sizes that hint at SAS are probed, to avoid SCSI queries to NVMe, USB
            // and similar disks.
            if (!MayBeSas(disk))
            {
                continue;
            }

            var found = ScsiDiscovery.ProbeDisk(disk.Number);
            // A SAS disk Windows reads normally, with no protection bytes, keeps the entry it
            // already has.
            if (found is null || (!found.NeedsPassThrough && !found.HasProtectionBytes))
            {
                continue;
            }

            /// A disk Windows lists whose sectors carry protection bytes: its whole-device entry is read over SCSI, and where
            /// Windows cannot read it at all, its partitions are listed before it.
            var index = targets.FindIndex(t => t.Kind == ScanTargetKind.WholeDisk && t.DiskNumber == disk.Number);
            if (index >= 0)
            {
                // The -1 and zeros stand as the drive's adapter location for a disk Windows has
                // numbered; only the disk number identifies it.
                var drive = new ScsiDrive(found, disk.Number, -1, 0, 0, 0);
                targets[index] = WithSas(targets[index], drive);
                if (found.NeedsPassThrough)
                {
                    // The partitions are inserted before the whole-disk entry so they appear above
                    // it, as for other disks; index still points at the partition list's start
                    // afterward.
                    targets.InsertRange(index, SasPartitions(drive, targets[index].Group, $"Disk {disk.Number} · {(disk.Model is { Length: > 0 } m ? m : found.Name)}"));
                }
                AuditLog.Info("devices", $"Disk {disk.Number}: {found.Name}, {found.SectorText}, {found.Blocks:N0} blocks" +
                    (found.NeedsPassThrough ? "; read by pass-through" : "") + ".");
            }
        }

        /// SAS drives no disk number was given to: listed by their adapter location, with number -1.
        IReadOnlyList<ScsiDrive> unmounted;
        // Failing to list SCSI adapters only loses the unnumbered drives; the numbered disks
        // already found are kept.
        try
        {
            unmounted = ScsiDiscovery.Unclaimed();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            AuditLog.Debug("devices", "SCSI adapters not listed: " + ex.Message);
            return;
        }

        foreach (var drive in unmounted)
        {
            // The partitions of an unnumbered drive are added before its whole-device entry, the
            // same order as for numbered disks.
            targets.AddRange(SasPartitions(drive, InternalGroup, drive.Info.Name + " (" + drive.Location + ")"));
            targets.Add(WithSas(new ScanTarget
            {
                Kind = ScanTargetKind.WholeDisk,
                Title = $"Whole Device — {drive.Info.Name} ({drive.Location})",
                Detail = "",
                Group = InternalGroup,
                DiskNumber = -1,
            }, drive));
        }
    }

    /// <summary>The volumes a drive's own partition table names, read over SCSI: the same list as for a drive Windows has mounted. Nothing is written.</summary>
    private static List<ScanTarget> SasPartitions(ScsiDrive drive, string group, string diskLabel)
    {
        var targets = new List<ScanTarget>();
        try
        {
            // The handle is disposed when this method returns; the partitions only record offsets,
            // and Open reads them again through the drive.
            var reader = drive.OpenData(out var handle, null);
            using var owned = handle;
            if (reader is null)
            {
                return targets;
            }
            var partitions = PartitionTable.Read(reader);
            foreach (var partition in partitions.Partitions)
            {
                // Entries that start at zero, have no length or start past the drive's end are
                // dropped, so no entry points outside the drive.
                if (!partition.LooksValid || partition.StartOffset <= 0 || partition.LengthBytes <= 0 || partition.StartOffset >= reader.Length)
                {
                    continue;
                }
                targets.Add(new ScanTarget
                {
                    Kind = ScanTargetKind.DiskPartition,
                    Title = $"Partition {partition.Index} ({partition.TypeName}) — On {diskLabel}",
                    Detail = $"{partition.TypeName} · SAS {drive.Info.SectorBytes}-Byte Sectors",
                    SizeInBytes = partition.LengthBytes,
                    Group = group,
                    DiskNumber = drive.DiskNumber,
                    StartOffset = partition.StartOffset,
                    LengthBytes = Math.Min(partition.LengthBytes, reader.Length - partition.StartOffset),
                    Scsi = drive,
                    Note = "Read directly from the SAS drive, protection bytes left out, as Windows cannot read it. Nothing is written to it.",
                    MemberOf = MemberKindText(partition.MemberKind),
                });
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException or ArgumentException)
        {
            AuditLog.Debug("devices", $"{drive.Location}: partition table not read: {ex.Message}");
        }
        return targets;
    }

    /// <summary>Whether a disk might be a SAS disk: one on a SCSI, SAS or Fibre Channel bus, or one on another bus that reports no size or an unusual sector size.</summary>
    private static bool MayBeSas(PhysicalDisk disk)
        => disk.Bus is StorageBus.Scsi or StorageBus.Sas or StorageBus.FibreChannel
        || (disk.Bus is not (StorageBus.Nvme or StorageBus.Usb or StorageBus.Sd or StorageBus.Virtual or StorageBus.Mmc or StorageBus.Spaces or StorageBus.Ufs)
            && (disk.SizeInBytes is null or 0 || disk.BytesPerSector is not (null or 512 or 4096)));

    private static ScanTarget WithSas(ScanTarget target, ScsiDrive drive)
    {
        var info = drive.Info;
        /// Formatted with protection bytes: unreadable to Windows; DRE Pro reads it, open the target and the scan reads through it.
        if (info.NeedsPassThrough)
        {
            // A pass-through target takes its size from the SCSI data length, because Windows
            // reports no usable size for it.
            return target with
            {
                Scsi = drive,
                SizeInBytes = info.DataLength,
                Detail = "SAS · " + info.SectorText,
                Note = $"Formatted with {info.SectorText.ToLowerInvariant()}, which Windows cannot read. DRE Pro reads it directly, sector by sector, leaving out the protection bytes for a scan, or keeping them in a whole-sector image. Nothing is written to it.",
            };
        }

        // A disk Windows can read only gains the sector format in its detail; its size and note
        // stay as Windows gave them.
        return target with { Scsi = drive, Detail = target.Detail.Length > 0 ? target.Detail + " · " + info.SectorText : info.SectorText };
    }

    /// <summary>A stable identity for a target, so a scan saved under it is offered again when its source returns. A disk is keyed by the serial passed in, or by its number where none is.</summary>
    public static string KeyFor(ScanTarget target, string? serial = null) => target.Kind switch
    {
        ScanTargetKind.Vault       => $"vault|{target.Title}|{target.SizeInBytes}",
        // An image or carve range keeps its start offset: a saved recovery's scan source is regenerated as that range, so two ranges of one image must not collide.
        ScanTargetKind.ImageFile   => $"image|{target.ImagePath}|{target.SizeInBytes}" + (target.StartOffset > 0 ? $"|{target.StartOffset}" : ""),
        ScanTargetKind.DriveLetter => $"letter|{target.DriveLetter}|{target.SizeInBytes}",
        ScanTargetKind.VirtualVolume => "virtual|" + target.VolumeKey,
        _                          => $"disk|{serial ?? target.DiskNumber.ToString()}|{target.Kind}|{target.StartOffset}|{target.LengthBytes}",
    };

    /// <summary>The original protected sectors of a SAS target, for an image that keeps them. Null for every other target.</summary>
    public static Scsi.ScsiBlockReader? OpenWholeSectors(ScanTarget target) => target?.Scsi?.OpenWholeSectors();

    /// <summary>
    /// Opens the byte source for a target. The caller must dispose <paramref name="owned"/>.
    /// </summary>
    public static ISectorReader? Open(ScanTarget target, out IDisposable? owned, CancellationToken cancellation = default)
    {
        ArgumentNullException.ThrowIfNull(target);
        // Volume sets are opened by reassembling their members, which is not the path for physical
        // targets.
        if (target.Kind == ScanTargetKind.VirtualVolume)
        {
            return OpenVolumeSet(target, out owned, cancellation);
        }

        /// A scan waits for the drive to come back rather than failing when it drops, and gives up when the scan is cancelled.
        var reader = OpenTarget(target, out owned);
        // Only raw device readers wait for reconnect; image and vault readers are left as they
        // are.
        if (owned is RawVolumeReader raw) { raw.WaitForReconnect = true; raw.WaitCancellation = cancellation; }

        /// A bare WD disk is read through its key block where a key for it is held.
        if (reader is not null && target.IsWdBareDisk && KeyRing.HasAny("wdkeyblock:"))
        {
            if (OpenWdBareDisk(reader) is { } wdFiles)
            {
                // The key-block reader is disposed before the disk reader it reads from, because
                // OwnedReaders closes in the order given.
                owned = owned is null ? wdFiles : new OwnedReaders([wdFiles, owned]);
                return wdFiles;
            }
        }

        /// A volume whose keys are held, or one the user may unlock, is read decrypted where a held key opens it.
        if (reader is not null && (target.CanUnlock || KeyRing.HasAny("veracrypt:")) &&
            OpenWithOwnKey(reader) is { } decrypted)
        {
            var released = owned;
            // The decrypted reader is closed before the reader under it; where no reader was
            // owned, the decrypted one owns itself.
            owned = released is null ? (IDisposable)decrypted : new OwnedReaders([(IDisposable)decrypted, released]);
            return decrypted;
        }

        return reader;
    }

    /// <summary>
    /// How a target's volume was unlocked, where it was: by the reader itself, by Windows, or by a drive password.
    /// </summary>
    public static DataRecoveryPro.Core.Encryption.VolumeUnlock? UnlockOf(ScanTarget target, ISectorReader? reader)
    {
        ArgumentNullException.ThrowIfNull(target);
        // A reader that unlocked itself reports how, and that is taken before anything the target
        // says.
        if (reader is IUnlockedVolume unlocked)
        {
            return unlocked.Unlock;
        }
        // A target is described as unlocked only when it has an encryption scheme and IsLocked is
        // exactly false; unknown (null) counts as not unlocked.
        if (reader is null || target.Encryption is not { } scheme || target.IsLocked != false)
        {
            return null;
        }
        /// Unlocked by Windows.
        if (target.CanUnlockOnWindows)
        {
            return new VolumeUnlock(scheme, UnlockedWith.Windows);
        }
        /// WD, ATA and TCG locks are opened with a drive password.
        return target.IsWdSecurity || target.IsAtaPassword || target.IsTcg ? new VolumeUnlock(scheme, UnlockedWith.DrivePassword) : null;
    }

    /// A bare WD disk read through its key block with a key already held; null where none opens it.
    private static WdOffBridgeReader? OpenWdBareDisk(ISectorReader reader)
    {
        try
        {
            var block = WdKeyBlock.Find(reader);
            return block?.OpenWithKnownKey(reader);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            AuditLog.Debug("wd-security", reader.DevicePath + ": key block not read: " + ex.Message);
            return null;
        }
    }

    /// A volume opened with a key already held, tried as BitLocker, APFS, CoreStorage, LUKS, then VeraCrypt or TrueCrypt.
    private static ISectorReader? OpenWithOwnKey(ISectorReader reader)
    {
        // The formats are tried in this order, and the first whose header is recognised decides; a
        // BitLocker volume with no key returns null without VeraCrypt being tried.
        try
        {
            if (BitLockerFveVolume.TryOpen(reader) is { } fve)
            {
                return fve.OpenWithKnownKey();
            }
            if (ApfsEncryption.OpenWithKnownKey(reader) is { } apfs)
            {
                return apfs;
            }
            if (CoreStorageVolume.TryOpen(reader) is { } corestorage)
            {
                return corestorage.OpenWithKnownKey();
            }
            if (LuksVolume.TryOpen(reader) is { } luks)
            {
                return luks.OpenWithKnownKey();
            }
            // VeraCrypt is tried last because it has no recognisable header, so it can only be
            // tested by trying held keys.
            return VeraCryptVolume.OpenWithKnownKey(reader);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or InvalidDataException or ArgumentException or NotSupportedException
            or System.Security.Cryptography.CryptographicException)
        {
            // Every format's failure is logged under the BitLocker heading.
            AuditLog.Debug("bitlocker", "BitLocker header of " + reader.DevicePath + " not opened: " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Whether a volume's keys are held this session: LUKS, APFS, CoreStorage or BitLocker. False for anything else.
    /// </summary>
    public static bool HasOwnKey(ISectorReader volume)
    {
        try
        {
            // Each format returns at its first recognised header, so a LUKS volume without a held
            // key reports false without checking the other formats.
            if (LuksVolume.TryOpen(volume) is { } luks)
            {
                return KeyRing.Contains(luks.KeyRingId);
            }
            // APFS is opened only when an APFS key is held at all, as opening it reads its keybag.
            if (KeyRing.HasAny("apfs:") && ApfsEncryption.TryOpen(volume) is { } apfs)
            {
                return apfs.Volumes.Any(v => v.Unlocked);
            }
            if (CoreStorageVolume.TryOpen(volume) is { } corestorageVolume)
            {
                // An unencrypted CoreStorage volume counts as held, since it needs no key.
                return !corestorageVolume.Encrypted || KeyRing.Contains(corestorageVolume.KeyRingId);
            }
            return BitLockerFveVolume.TryOpen(volume) is { } fve && (KeyRing.Contains(fve.KeyRingId) || fve.HasClearKey);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or InvalidDataException or ArgumentException)
        {
            return false;
        }
    }

    /// <summary>
    /// Every partition of an open image that holds an encrypted volume, with its start and length in bytes within the image.
    /// </summary>
    public static IReadOnlyList<(int Index, long StartOffset, long LengthBytes, SealedState State)> SealedPartitions(ISectorReader image)
    {
        ArgumentNullException.ThrowIfNull(image);
        var sealedPartitions = new List<(int, long, long, SealedState)>();
        try
        {
            var partitions = PartitionTable.Read(image);
            foreach (var partition in partitions.Partitions)
            {
                // Partitions starting at zero or past the image's end are skipped; a zero length
                // is allowed and read to the image's end.
                if (!partition.LooksValid || partition.StartOffset <= 0 || partition.StartOffset >= image.Length)
                {
                    continue;
                }
                // A partition with no recorded length runs to the end of the image; a recorded one
                // is clipped to it.
                var length = Math.Min(partition.LengthBytes > 0 ? partition.LengthBytes : long.MaxValue,
                                       image.Length - partition.StartOffset);
                var region = new SlicedSectorReader(image, partition.StartOffset, length, image.DevicePath);
                var state = ProbeSealed(region);
                if (state is not null)
                {
                    sealedPartitions.Add((partition.Index, partition.StartOffset, length, state));
                }
                else if (DeviceBoundEncryption.IsAndroidDataPartition(partition.TypeName) &&
                    !VolumeProbe.Identify(region).Readable)
                {
                    /// An Android data partition with no readable file system is encrypted with keys bound to the phone.
                    sealedPartitions.Add((partition.Index, partition.StartOffset, length, new SealedState(
                        "Android Encryption",
                        "This is an Android phone's data partition, encrypted with keys that never leave the phone's secure hardware. It cannot be decrypted on a PC, even with the phone's PIN or password. Recover the files on the phone itself while it still starts, or from a backup of it.",
                        null, false)));
                }
            }
        }
        catch (Exception ex) when (ex is IOException or ArgumentException or InvalidDataException)
        {
            AuditLog.Debug("devices", image.DevicePath + ": partitions not probed for encryption: " + ex.Message);
        }
        return sealedPartitions;
    }

    private static ISectorReader? OpenTarget(ScanTarget target, out IDisposable? owned)
    {
        ArgumentNullException.ThrowIfNull(target);
        owned = null;

        switch (target.Kind)
        {
            case ScanTargetKind.Vault:
                return target.VaultReader;

            // Image and vault targets return here, so the SAS and physical disk paths below are
            // reached only by disk targets.
            case ScanTargetKind.ImageFile:
            {
                // A split image reads as one, its segments joined end to end; one file is the same single reader as ever.
                var reader = target.ImageSegments is { Count: > 1 } segments
                    ? ImageFileReader.OpenSegments(segments, out _)
                    : ImageFileReader.Open(target.ImagePath!);
                owned = reader;
                // A StartOffset of zero means the whole image; a positive one with a length opens
                // only that range, clipped to the image's end.
                return reader is not null && target.StartOffset > 0 && target.LengthBytes > 0
                    ? new SlicedSectorReader(reader, target.StartOffset, Math.Min(target.LengthBytes, Math.Max(0, reader.Length - target.StartOffset)),
                                             reader.DevicePath + $" @{target.StartOffset}")
                    : reader;
            }

            case ScanTargetKind.DriveLetter:
            {
                var volume = RawVolumeReader.OpenVolume(target.DriveLetter!);
                owned = volume;
                // A volume that reports no length is sliced to the size Windows gave, so readers
                // see a definite end.
                return volume is not null && volume.Length <= 0 && target.SizeInBytes is > 0
                    ? new SlicedSectorReader(volume, 0, target.SizeInBytes.Value, volume.DevicePath)
                    : volume;
            }
        }

        // A SAS disk that needs pass-through is read over SCSI: a whole device as it is, a partition sliced from it.
        if (target.IsReadByPassThrough)
        {
            var reader = target.Scsi!.OpenData(out owned, null);
            if (reader is null || target.Kind == ScanTargetKind.WholeDisk)
            {
                return reader;
            }

            // A partition slice is clipped to the drive's end and never negative, so a partition
            // recorded past the end reads as empty.
            return new SlicedSectorReader(reader, target.StartOffset, Math.Max(0, Math.Min(target.LengthBytes, reader.Length - target.StartOffset)), target.Title);
        }

        // A partition Windows has unlocked is read through its volume, which presents the plaintext;
        // one that does not open that way is read from the disk like any other.
        if (target.Kind == ScanTargetKind.DiskPartition && OpenDecrypted(target, out var session) is { } decrypted)
        {
            owned = session;
            return decrypted;
        }

        var disk = RawVolumeReader.OpenPhysicalDisk(target.DiskNumber);
        if (disk is null)
        {
            return null;
        }
        owned = disk;

        switch (target.Kind)
        {
            case ScanTargetKind.WholeDisk:
                // A disk reporting no length is sliced to the size Windows listed, if any.
                return disk.Length <= 0 && target.SizeInBytes is > 0
                    ? new SlicedSectorReader(disk, 0, target.SizeInBytes.Value, disk.DevicePath)
                    : disk;

            default:
            {
                // Lengths: a recorded length is clipped to the disk end when the end is known,
                // kept as is when not; with no recorded length the partition runs to the end of
                // the disk.
                var length = target.LengthBytes > 0
                    ? disk.Length > 0
                        ? Math.Min(target.LengthBytes, Math.Max(disk.Length - target.StartOffset, 0))
                        : target.LengthBytes
                    : Math.Max(disk.Length - target.StartOffset, 0);

                return new SlicedSectorReader(disk, target.StartOffset, length, target.Title);
            }
        }
    }

    /// <summary>
    /// The sealed state of an APFS container, named by its superblock, and locked unless one of its volumes is unlocked this session. Null when the header is not an APFS container's or its keybag cannot be read.
    /// </summary>
    private static Sealed? ApfsSealed(ISectorReader reader, byte[] head)
    {
        // Bytes 32 to 35 must hold the APFS container signature before the container is opened.
        if (head.Length < 40 || head[32] != 0x4E || head[33] != 0x58 || head[34] != 0x53 || head[35] != 0x42)
        {
            return null;
        }
        try
        {
            var apfs = ApfsEncryption.TryOpen(reader);
            if (apfs is null)
            {
                return null;
            }
            var unlocked = apfs.Volumes.Any(v => v.Unlocked);
            return new Sealed(new VolumeIdentity
            {
                FileSystem = "APFS (Encrypted)",
                Encryption = EncryptionScheme.ApfsEncrypted,
                Detail = unlocked
                    ? "An Apple File System volume encrypted by FileVault, unlocked by DRE Pro for this session. It is read decrypted, without changing it."
                    : "An Apple File System container with a volume encrypted by FileVault. DRE Pro can unlock it with its password or its recovery key, and reads it decrypted without changing it. (The internal drive of a Mac with a T2 chip or Apple silicon is encrypted in hardware and opens only in that Mac.)",
            }, !unlocked, unlocked);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or InvalidDataException)
        {
            AuditLog.Debug("apfs", reader.DevicePath + ": keybag not read: " + ex.Message);
            return null;
        }
    }

    private static WdSecurityStatus? ProbeWdSecurity(PhysicalDisk disk)
    {
        var usb = disk.Identity?.Usb;
        if (usb is null)
        {
            return null;
        }
        /// WD's own USB enclosures, and SanDisk's where the media is not removable.
        var wdEnclosure = usb.Device.VendorId == 0x1058;
        // A SanDisk bridge counts only for non-removable media, so its flash drives are not
        // queried for WD Security.
        var sanDiskFixed = usb.Device.VendorId == 0x0781 && !disk.Identity.RemovableMedia && !disk.IsRemovable;
        if (!wdEnclosure && !sanDiskFixed)
        {
            return null;
        }
        try
        {
            // The device is opened only if WdSecurity approves it and is closed after one status
            // query.
            using var device = WindowsScsiDevice.Open(disk.Number, WdSecurity.IsApproved);
            return device is null ? null : WdSecurity.QueryStatus(device);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            AuditLog.Debug("wd-security", $"Disk {disk.Number}: status not read: {ex.Message}");
            return null;
        }
    }

    /// <summary>The key block a WD enclosure leaves on a bare disk, or null where none is found or the disk can't be opened.</summary>
    private static WdKeyBlock? ProbeWdKeyBlock(PhysicalDisk disk)
    {
        try
        {
            using var owned = RawVolumeReader.OpenPhysicalDisk(disk.Number);
            if (owned is null)
            {
                return null;
            }
            // A disk whose reader reports no length is sliced to Windows' size so the key block
            // search has an end; the slice is not disposed separately, as it reads through the
            // owned reader.
            ISectorReader source = owned.Length > 0 || disk.SizeInBytes is not > 0
                ? owned
                : new SlicedSectorReader(owned, 0, disk.SizeInBytes!.Value, owned.DevicePath);
            return WdKeyBlock.Find(source);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            AuditLog.Debug("wd-security", $"Disk {disk.Number}: key block not searched: {ex.Message}");
            return null;
        }
    }

    private static string TcgDetail(TcgDiscovery tcg)
    {
        // A null discovery yields the same text as an unlocked drive.
        if (tcg is not null)
        {
            // A drive that cannot be unlocked here is described as Enterprise whether or not it is
            // locked.
            if (!tcg.CanUnlock)
            {
                return "A self-encrypting drive locked with TCG Enterprise. DRE Pro cannot open it; unlock it with the tool or system that locked it.";
            }
            return tcg.Locked || tcg.ShowsShadowMbr
                ? "A self-encrypting drive locked with TCG Opal or Pyrite (set by sedutil, a maker's tool, or encryption software). DRE Pro can unlock it for reading with its Admin1 or User1 password; it stays unlocked until the drive is switched off, and its password is unchanged."
                : "A self-encrypting drive with TCG Opal or Pyrite locking switched on. It is unlocked now, until it is switched off.";
        }
        return "A self-encrypting drive with TCG Opal or Pyrite locking switched on. It is unlocked now, until it is switched off.";
    }

    private static string AtaDetail(Identity.AtaSecurityState ata)
        => ata is { Locked: true }
            ? ata.AttemptsExceeded
                ? "Locked with an ATA drive password, and the drive refuses more attempts after five wrong passwords. Switch it off and on again (or unplug it), then unlock it."
                : "Locked with an ATA drive password, set by a laptop's BIOS, an IT department or a maker's password tool. DRE Pro can unlock it with the user or master password; it stays unlocked until the drive is switched off, and its password is unchanged."
            : "An ATA drive password is set, and the drive is unlocked until it is switched off.";

    /// <summary>
    /// The detail for a bare WD My Passport or My Book disk: opened with a stored password, openable without its enclosure, or needing its enclosure.
    /// </summary>
    public static string WdBareDetail(WdKeyBlock block, bool open)
        => open
            ? WdBareUnlockedDetail
            : block.CanOpen
                ? "This disk was encrypted by the USB enclosure of a WD My Passport or My Book. DRE Pro can read it without the enclosure, with the password set in WD Security; a drive that never had a password opens with the password left empty."
                : "This disk was encrypted by the USB enclosure of a WD My Passport or My Book whose key block DRE Pro cannot open yet. Put the disk back in a working enclosure of the same model and unlock it there, then scan it.";

    public const string WdBareUnlockedDetail = "A WD disk unlocked by DRE Pro without its enclosure. It is read decrypted, read-only.";
    public const string VeraCryptDetail = "A VeraCrypt or TrueCrypt volume, unlocked by DRE Pro with its password. It is read decrypted, read-only.";


    private static string WdDetail(WdSecurityStatus wd) => wd.State switch
    {
        WdLockState.Locked    => "Locked by WD Security. DRE Pro can unlock it with the password set in WD Security, WD Discovery or WD Drive Utilities, on Windows or on a Mac.",
        WdLockState.LockedOut => "Locked by WD Security, and the drive refuses more attempts after too many wrong passwords. Unplug it, plug it in again, then unlock it.",
        WdLockState.NoKeys    => "WD Security reports that the enclosure holds no encryption key. The drive was reset, or its key block is lost; a password cannot open it.",
        WdLockState.Unlocked  => "Unlocked by WD Security. The enclosure decrypts it until it is unplugged.",
        _                     => "WD hardware encryption.",
    };

    /// <summary>The identity of a disk encrypted by enterprise full-disk encryption software, named by its product.</summary>
    private static VolumeIdentity EnterpriseIdentity(string product) => new()
    {
        FileSystem = product,
        Encryption = EncryptionScheme.Enterprise,
        Detail = "Encrypted by enterprise full-disk encryption software, named by the marker its start-up loader leaves on the disk. DRE Pro cannot decrypt it. " +
            "Unlock or decrypt it with that software on the computer it came from, or ask the organisation's IT department for its recovery media or recovery key, then scan the decrypted drive.",
    };

    private static VolumeIdentity? ProbeDevice(PhysicalDisk disk)
    {
        try
        {
            using var owned = RawVolumeReader.OpenPhysicalDisk(disk.Number);
            if (owned is null)
            {
                return null;
            }
            // As for the key block, a reader with no length is sliced to Windows' size for the
            // probe.
            ISectorReader source = owned.Length > 0 || disk.SizeInBytes is not > 0
                ? owned
                : new SlicedSectorReader(owned, 0, disk.SizeInBytes.Value, owned.DevicePath);
            var identity = VolumeProbe.Identify(source);
            // A volume is reported if it is readable, or encrypted by a scheme other than
            // RandomData; random-looking data alone is not listed as encryption.
            return identity.Readable || identity.IsEncrypted && identity.Encryption != EncryptionScheme.RandomData
                ? identity
                : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or InvalidDataException or ArgumentException or IndexOutOfRangeException)
        {
            AuditLog.Debug("devices", $"Probe of disk {disk.Number}'s first sectors stopped: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Opens a partition through the volume Windows has unlocked. Null where Windows
    /// has not unlocked it, which is not an error: the partition is then
    /// listed as what it is, encrypted.
    /// </summary>
    private static ISectorReader? OpenDecrypted(ScanTarget target, out IDisposable? owned)
    {
        owned = null;
        // A negative disk number is an unnumbered SAS drive, which has no Windows volume to open.
        if (!target.CanUnlockOnWindows || target.DiskNumber < 0)
        {
            return null;   // nothing to unlock, or nothing that can be opened directly
        }

        RawVolumeReader? raw;
        // A lettered partition opens by its letter; one with no letter is found through BitLocker
        // by disk and offset, and only if unlocked.
        if (target.DriveLetter.Length > 0)
        {
            raw = RawVolumeReader.OpenVolume(target.DriveLetter);
        }
        else
        {
            var volume = BitLocker.Find(target.DiskNumber, target.StartOffset, out _);
            raw = volume is { IsLocked: false } unlocked ? RawVolumeReader.OpenPath(unlocked.ReadPath) : null;
        }
        if (raw is null)
        {
            return null;
        }
        VolumeIdentity identity;
        try
        {
            // A probe failure disposes the volume before the exception passes on, as nothing else
            // would own it.
            identity = VolumeProbe.Identify(raw);
        }
        catch
        {
            raw.Dispose();
            throw;
        }

        // A volume still reading as encrypted, or with no file system, is not treated as unlocked,
        // and the raw disk is read instead.
        if (identity.IsEncrypted || !identity.Readable)
        {
            raw.Dispose();
            return null;
        }

        owned = raw;
        // File systems' own size fields end well short of their metadata backups; include them, never past the partition.
        var length = identity.DeclaredLength is > 0 and var declared ? declared + raw.SectorSize : target.LengthBytes;
        if (target.LengthBytes > 0)
        {
            length = Math.Min(length, target.LengthBytes);
        }
        return new SlicedSectorReader(raw, 0, length, target.Title + " (Unlocked)");
    }

    private static bool IsExternal(PhysicalDisk disk)
        => disk.IsRemovable || disk.Bus is StorageBus.Usb or StorageBus.Sd
                                 || disk.Media == MediaKind.RemovableFlash;

    /// <summary>
    /// The disk's own partition table, read by this product rather than by Windows.
    /// Where the disk cannot be opened at all (which needs administrator rights),
    /// Windows' layout is used and the reason is reported: the device list must still
    /// be useful to someone who has only seen a consent prompt.
    /// </summary>
    private static IReadOnlyList<PartitionEntry> ReadPartitions(
        PhysicalDisk disk, IReadOnlyList<StoragePartition> windowsLayout,
        out string note, out bool fromWindows)
    {
        note = "";
        fromWindows = false;

        try
        {
            // The disk handle is only used to read the table here; scans open the disk again.
            using var owned = RawVolumeReader.OpenPhysicalDisk(disk.Number);
            if (owned is null)
            {
                // The disk would not open, so Windows' layout is used if there is one, and
                // fromWindows tells the caller not to probe the disk.
                if (windowsLayout.Count > 0)
                {
                    fromWindows = true;
                    note = DeviceEnumerator.IsElevated()
                        ? "The layout comes from Windows; the disk itself would not open for reading."
                        : "Scanning needs administrator rights. Restart As Administrator to scan this partition.";

                    return windowsLayout
                        .Where(p => p.Size > 0)
                        .Select(p => new PartitionEntry(p.PartitionNumber, p.Offset, p.Size, p.TypeName, true))
                        .ToList();
                }

                note = DeviceEnumerator.IsElevated()
                    ? "The partition table could not be read: the disk would not open."
                    : "The partition table could not be read without administrator rights, " +
                      "so only the volumes Windows has already mounted are listed. Restart As Administrator to see the rest.";
                // With no layout and no disk the disk is listed by its whole-device entry alone,
                // with the reason in the note.
                return Array.Empty<PartitionEntry>();
            }

            var table = PartitionTable.Read(owned);

            /// The disk's length, where the reader knows it.
            var sparse = owned.Length;

            /// Keep only partitions that physically exist on this disk. A garbage StartingOffset (or one past the end of the disk) would otherwise manufacture a huge, unreadable "partition" entry that flips the disk to whole-device scan-only.
            var kept = new List<PartitionEntry>();
            foreach (var p in table.Partitions)
            {
                if (!p.LooksValid || p.StartOffset <= 0 || p.LengthBytes <= 0)
                {
                    continue;
                }
                // A disk of unknown length keeps every partition with a valid start; a known
                // length drops those starting past its end.
                if (sparse <= 0 || p.StartOffset < sparse)
                {
                    kept.Add(p);
                }
            }

            // The table's own note is shown only when no partitions were kept, so it explains an
            // empty list.
            if (kept.Count == 0 && table.Note is { Length: > 0 } empty)
            {
                note = empty;
            }
            return kept;
        }
        catch (Exception ex)
        {
            note = "The partition table could not be read: " + PlainError.For(ex);
            return Array.Empty<PartitionEntry>();
        }
    }
}
