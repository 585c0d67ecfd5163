namespace DataRecoveryPro.Core.Devices;

/// <summary>What a <see cref="ScanTarget"/> reads, and so how it is opened.</summary>
/// <remarks>
/// The screens name some kinds in their own words (a physical disk, a disk image, a volume
/// set); those names share the value of the kind they mean, so a target made under one is
/// recognised under the other.
/// </remarks>
public enum ScanTargetKind
{
    /// <summary>A whole physical disk, read end to end past its partition table.</summary>
    WholeDisk,
    /// <summary>One partition of a disk, read as a slice of the disk.</summary>
    DiskPartition,
    /// <summary>A volume opened through its drive letter.</summary>
    DriveLetter,
    /// <summary>A disk image file (or a range of one).</summary>
    ImageFile,
    /// <summary>A volume inside a recovery vault.</summary>
    Vault,
    /// <summary>A RAID array or volume set assembled from its members.</summary>
    VirtualVolume,
    /// <summary>A folder location, scanned through the file system rather than as sectors.</summary>
    Location,

    /// <summary>The same as <see cref="WholeDisk"/>.</summary>
    PhysicalDisk = WholeDisk,
    /// <summary>The same as <see cref="WholeDisk"/>.</summary>
    PhysicalDrive = WholeDisk,
    /// <summary>The same as <see cref="WholeDisk"/>.</summary>
    WholeDevice = WholeDisk,
    /// <summary>The same as <see cref="WholeDisk"/>.</summary>
    WholeDrive = WholeDisk,
    /// <summary>The same as <see cref="WholeDisk"/>.</summary>
    Disk = WholeDisk,
    /// <summary>The same as <see cref="WholeDisk"/>.</summary>
    UsbDevice = WholeDisk,
    /// <summary>The same as <see cref="WholeDisk"/>.</summary>
    OpticalDrive = WholeDisk,
    /// <summary>The same as <see cref="WholeDisk"/>.</summary>
    OtherDisk = WholeDisk,
    /// <summary>The same as <see cref="WholeDisk"/>: a SAS disk is a whole disk read over SCSI.</summary>
    SasDisk = WholeDisk,
    /// <summary>The same as <see cref="DiskPartition"/>.</summary>
    Partition = DiskPartition,
    /// <summary>The same as <see cref="DiskPartition"/>.</summary>
    PhysicalPartition = DiskPartition,
    /// <summary>The same as <see cref="DiskPartition"/>: a partition of a SAS disk.</summary>
    SasVolume = DiskPartition,
    /// <summary>The same as <see cref="DriveLetter"/>.</summary>
    Volume = DriveLetter,
    /// <summary>The same as <see cref="DriveLetter"/>.</summary>
    LogicalDrive = DriveLetter,
    /// <summary>The same as <see cref="ImageFile"/>.</summary>
    DiskImage = ImageFile,
    /// <summary>The same as <see cref="ImageFile"/>.</summary>
    Image = ImageFile,
    /// <summary>The same as <see cref="ImageFile"/>.</summary>
    File = ImageFile,
    /// <summary>The same as <see cref="ImageFile"/>.</summary>
    ForensicImage = ImageFile,
    /// <summary>The same as <see cref="ImageFile"/>.</summary>
    RawStream = ImageFile,
    /// <summary>The same as <see cref="ImageFile"/>.</summary>
    VirtualDisk = ImageFile,
    /// <summary>The same as <see cref="ImageFile"/>.</summary>
    Container = ImageFile,
    /// <summary>The same as <see cref="ImageFile"/>.</summary>
    ResumeFile = ImageFile,
    /// <summary>The same as <see cref="Vault"/>.</summary>
    RecoveryVault = Vault,
    /// <summary>The same as <see cref="VirtualVolume"/>.</summary>
    VolumeSet = VirtualVolume,
    /// <summary>The same as <see cref="VirtualVolume"/>.</summary>
    Assembled = VirtualVolume,
}
