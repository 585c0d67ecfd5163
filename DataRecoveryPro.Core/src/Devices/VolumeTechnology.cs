namespace DataRecoveryPro.Core.Devices;

/// <summary>The technology a multi-disk volume set was made with.</summary>
/// <remarks>Some technologies go by a shorter name in places; those names share one value.</remarks>
public enum VolumeTechnology
{
    Unknown,
    /// <summary>Linux software RAID (md).</summary>
    LinuxMdRaid,
    LinuxLvm,
    /// <summary>A Windows dynamic disk volume (LDM).</summary>
    DynamicDisk,
    StorageSpaces,
    /// <summary>An array whose layout was entered on the RAID page or detected from its contents.</summary>
    Configured,
    /// <summary>A Btrfs file system spread over several devices.</summary>
    Btrfs,
    /// <summary>A ZFS pool spread over several disks.</summary>
    Zfs,
    /// <summary>A hardware RAID controller's array, described by SNIA DDF metadata.</summary>
    HardwareRaid,
    /// <summary>An Intel Rapid Storage Technology (IMSM) array.</summary>
    IntelRst,
}
