using DataRecoveryPro.Core.Devices.Scsi;
using DataRecoveryPro.Core.Devices.Volumes;

namespace DataRecoveryPro.Core.Devices;

/// <summary>
/// One thing a user can scan: a whole disk, a partition, a lettered volume, a disk image, a
/// vault volume or an assembled volume set, with what the list shows about it and what
/// <see cref="ScanTargets.Open"/> needs to open it.
/// </summary>
public sealed record ScanTarget
{
    public ScanTargetKind Kind { get; init; }

    /// <summary>The name the list shows, e.g. "D: Work — On Disk 3 · Samsung SSD".</summary>
    public string Title { get; init; } = "";

    /// <summary>The title, fit to stand in a file name: the characters Windows refuses in one become '_'.</summary>
    public string DisplayName => string.Concat(Title.Select(c => "<>:\"/\\|?*".Contains(c) || char.IsControl(c) ? '_' : c)).Trim();

    /// <summary>The line under the title: file system, partition type or image format.</summary>
    public string Detail { get; init; } = "";

    /// <summary>The group the target is listed under (internal, external, vaults, images, sets).</summary>
    public string Group { get; init; } = "";

    /// <summary>Null where the size is not known, which is not zero bytes.</summary>
    public long? SizeInBytes { get; init; }

    /// <summary>"D:", or empty where the target has no letter.</summary>
    public string DriveLetter { get; init; } = "";

    /// <summary>The Windows disk number; -1 where the target is not on a numbered disk.</summary>
    public int DiskNumber { get; init; } = -1;

    /// <summary>Where the target starts on its disk, image or array; 0 for a whole source.</summary>
    public long StartOffset { get; init; }

    /// <summary>The length of the range read from <see cref="StartOffset"/>; 0 where it runs to the end.</summary>
    public long LengthBytes { get; init; }

    /// <summary>Something worth saying about the target, such as why it cannot be opened.</summary>
    public string Note { get; init; } = "";

    /// <summary>The encryption or lock the target carries, by name; null where none was found.</summary>
    public string? Encryption { get; init; }

    /// <summary>True locked, false unlocked, null where the lock state is not known.</summary>
    public bool? IsLocked { get; init; }

    /// <summary>Unlocked with a key DRE Pro holds this session.</summary>
    public bool UnlockedByDrePro { get; init; }

    /// <summary>What the encryption is and how it can be opened, in words.</summary>
    public string EncryptionDetail { get; init; } = "";

    /// <summary>The maker's tool that unlocks a hardware-encrypted drive, where one is named.</summary>
    public string EncryptionTool { get; init; } = "";

    /// <summary>The volume sets this partition or disk is a member of, in words; empty for none.</summary>
    public string MemberOf { get; init; } = "";

    /// <summary>The file system found at the very start of a disk with no partition table.</summary>
    public string? DeviceFileSystem { get; init; }

    /// <summary>The SAS drive behind the target, where it was found over SCSI.</summary>
    public ScsiDrive? Scsi { get; init; }

    /// <summary>The image file a disk-image target reads (its first segment for a split image).</summary>
    public string ImagePath { get; init; } = "";

    /// <summary>Every segment of a split image, in order; null for a single file.</summary>
    public IReadOnlyList<string>? ImageSegments { get; init; }

    /// <summary>The open reader of a vault volume.</summary>
    public ISectorReader? VaultReader { get; init; }

    /// <summary>The key a volume set or array is opened by.</summary>
    public string VolumeKey { get; init; } = "";

    /// <summary>The key of the array this target is a partition of; null for anything else.</summary>
    public string? PartitionOf { get; init; }

    /// <summary>The disks a volume set is assembled from.</summary>
    public IReadOnlyList<PhysicalDisk> MemberDisks { get; init; } = [];

    /// <summary>The disk images a volume set is assembled from.</summary>
    public IReadOnlyList<string> MemberImagePaths { get; init; } = [];

    /// <summary>What a volume set is and how complete it is.</summary>
    public VolumeSetInfo? VolumeSet { get; init; }

    /// <summary>The array definition behind a configured RAID target.</summary>
    public RaidDefinition? Raid { get; init; }

    /// <summary>The array, and the range of it, that a scan of this target records as its source.</summary>
    public RaidScanSource? RaidSource { get; init; }

    /// <summary>
    /// Whether the target can be opened for a scan: a volume set only when it can be assembled.
    /// </summary>
    public bool CanScan => VolumeSet is null || VolumeSet.CanAssemble;

    /// <summary>A partition inside an assembled array, rather than the whole array.</summary>
    public bool IsArrayPartition => PartitionOf is { Length: > 0 };

    /// <summary>A partition or disk that is a member of a volume set.</summary>
    public bool IsVolumeSetMember => MemberOf.Length > 0;

    /// <summary>A volume inside a recovery vault.</summary>
    public bool IsFromVault => Kind == ScanTargetKind.Vault;

    /// <summary>A SAS drive that Windows cannot read, read here over SCSI pass-through.</summary>
    public bool IsReadByPassThrough => Scsi is { Info.NeedsPassThrough: true };

    /// <summary>The disks the target reads from: every member disk of a volume set, or its own disk.</summary>
    public IReadOnlyList<int> SourceDiskNumbers => Kind == ScanTargetKind.VirtualVolume
        ? MemberDisks.Select(d => d.Number).Where(n => n >= 0).Distinct().Order().ToList()
        : DiskNumber >= 0 ? [DiskNumber] : [];

    /// <summary>The root of the lettered volume ("D:\"), for the APIs that open a volume by its root.</summary>
    public string MountRoot => DriveLetter.Length > 0 ? DriveLetter.TrimEnd('\\') + "\\" : "";

    /// <summary>The target carries encryption or a drive lock.</summary>
    public bool IsEncrypted => Encryption is { Length: > 0 };

    public bool IsWdSecurity => Encryption == "WD Security";
    public bool IsWdBareDisk => Encryption == "WD Security (No Enclosure)";
    public bool IsAtaPassword => Encryption == "ATA Password";
    public bool IsTcg => Encryption?.StartsWith("TCG", StringComparison.Ordinal) == true;
    public bool IsLuks => Names("LUKS");
    public bool IsApfs => Names("APFS");
    public bool IsCoreStorage => Names("Core Storage") || Names("CoreStorage");
    public bool IsBitLocker => Names("BitLocker");

    /// <summary>
    /// A BitLocker partition or volume of a disk, which Windows itself can unlock (an image
    /// or a vault volume it cannot).
    /// </summary>
    public bool CanUnlockOnWindows => IsBitLocker && Kind is ScanTargetKind.DiskPartition or ScanTargetKind.DriveLetter;

    /// <summary>
    /// Sealed with something DRE Pro or Windows can open with a password or key: BitLocker,
    /// LUKS, APFS, Core Storage, WD Security, an ATA password or a TCG Opal drive. It says
    /// nothing of whether the target is locked now (<see cref="IsLocked"/> does).
    /// </summary>
    public bool CanUnlock => IsBitLocker || IsLuks || IsApfs || IsCoreStorage || IsWdSecurity || IsWdBareDisk
        || IsAtaPassword || (IsTcg && !Names("Enterprise"));

    private bool Names(string scheme) => Encryption?.Contains(scheme, StringComparison.OrdinalIgnoreCase) == true;
}
