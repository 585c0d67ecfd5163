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
    /// <summary>
    /// A drive's bytes as one raw stream rather than a disk image file: scanning one takes the
    /// disk-imaging feature, the way saving an image does.
    /// </summary>
    RawStream,
}
