using DataRecoveryPro.Core.Devices.Health;
using DataRecoveryPro.Core.Devices.Identity;

namespace DataRecoveryPro.Core.Devices;

/// <summary>
/// One physical drive in the machine, as <c>\\.\PhysicalDrive&lt;Number&gt;</c>.
///
/// Health starts out as Unknown until it has been read.
/// </summary>
public sealed record PhysicalDisk
{
    /// <summary>
    /// Used to build DevicePath, so it has to match the number Windows assigns to the drive.
    /// </summary>
    public required int Number { get; init; }

    /// <summary>The handle path: <c>\\.\PhysicalDrive3</c>.</summary>
    public string DevicePath => $@"\\.\PhysicalDrive{Number}";

    public string? Model { get; init; }

    /// <summary>
    /// What the drive has revealed so far about its real identity, if anything.
    /// </summary>
    public DriveIdentity Identity { get; init; } = null!;

    /// <summary>
    /// Padded and trimmed. Null when the bus does not expose one — common on USB enclosures
    /// and on some NVMe firmware.
    /// </summary>
    public string? SerialNumber { get; init; }

    /// <summary>
    /// Null when the size could not be read, so it should not be treated as zero bytes.
    /// </summary>
    public long? SizeInBytes { get; init; }

    /// <summary>512 or 4096.</summary>
    public int? BytesPerSector { get; init; }

    public StorageBus Bus { get; init; }
    public MediaKind Media { get; init; }

    public bool IsRemovable { get; init; }

    /// <summary>A memory card — SD, microSD — or a USB reader presenting one.</summary>
    public bool IsMemoryCard { get; init; }

    /// <summary>
    /// Null means the setting could not be determined, which is different from false.
    /// </summary>
    public bool? TrimEnabled { get; init; }
    public bool? WriteBlocked { get; init; }

    /// <summary>
    /// Drives that could not be fully read are still listed, and this records how far reading got.
    /// </summary>
    public ReadState Read { get; init; }

    /// <summary>
    /// With no initializer this holds the enum's default value, which stays independent of
    /// HealthDetail unless the two are set together.
    /// </summary>
    public DeviceHealthState Health { get; init; }

    /// <summary>The quantitative check behind <see cref="Health"/>.</summary>
    public DriveHealth HealthDetail { get; init; } = DriveHealth.Unknown("Health has not been read.");

    public string? PnpDeviceId { get; init; }

    /// <summary>
    /// Volumes on this drive. One to many: a drive can carry several volumes, and one volume
    /// can span several physical drives.
    /// </summary>
    public IReadOnlyList<VolumeOnDisk> Volumes { get; init; } = [];

    /// <summary>
    /// Plain-language notes about anything inventory could not obtain.
    /// </summary>
    public IReadOnlyList<string> Notes { get; init; } = [];
}

/// <summary>One volume on a drive.</summary>
public sealed record VolumeOnDisk
{
    /// <summary>"C:". Null for volumes that have no mount point.</summary>
    public string? DriveLetter { get; init; }

    /// <summary>
    /// <c>\\?\Volume{guid}\</c> — the name the volume actually has.
    /// </summary>
    public required string VolumeName { get; init; }

    public string? Label { get; init; }
    public string? FileSystem { get; init; }

    public long? SizeInBytes { get; init; }

    /// <summary>
    /// Null when free space could not be obtained, for example on a raw or inaccessible volume.
    /// </summary>
    public long? FreeBytes { get; init; }

    /// <summary>
    /// A volume spanning several physical drives lists each of their numbers here, so the same
    /// volume can show up under more than one PhysicalDisk.
    /// </summary>
    public IReadOnlyList<int> DiskNumbers { get; init; } = [];

    public VolumeStatus Status { get; init; }

    /// <summary>
    /// Derived only from Status, so setting FileSystem to something like "RAW" does not make a
    /// volume count as raw.
    /// </summary>
    public bool IsRaw => Status == VolumeStatus.Raw;

    /// <summary>What the partition column shows when the file-system column does not apply.</summary>
    public string StatusText => Status switch
    {
        VolumeStatus.Mounted => FileSystem ?? "Mounted",
        VolumeStatus.Raw => "RAW",
        VolumeStatus.NoMedia => "No Media",
        VolumeStatus.Inaccessible => "Not Accessible",
        _ => "Unknown",
    };

    /// <summary>"D: Backup", or the label or the volume name for one that has no letter.</summary>
    public string Display => DriveLetter is null
        ? (string.IsNullOrWhiteSpace(Label) ? VolumeName : Label)
        : string.IsNullOrWhiteSpace(Label) ? DriveLetter : $"{DriveLetter} {Label}";
}

/// <summary>
/// One partition's raw geometry on a disk.
/// </summary>
public sealed record StoragePartition(
    int DiskNumber,
    int PartitionNumber,
    string? DriveLetter,
    long Offset,
    long Size,
    string TypeName,
    bool IsSystem,
    bool IsBoot,
    bool IsHidden);
