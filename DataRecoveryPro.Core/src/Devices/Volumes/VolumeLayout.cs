namespace DataRecoveryPro.Core.Devices.Volumes;

/// <summary>
/// How a volume set places its data over its members, as the metadata that describes it names it.
/// </summary>
public enum VolumeLayout
{
    /// <summary>A layout not listed here, or members that disagree on one.</summary>
    Other,
    /// <summary>One extent on one disk.</summary>
    Simple,
    /// <summary>Extents on several disks, read one after another.</summary>
    Spanned,
    /// <summary>Whole disks joined end to end without metadata of their own.</summary>
    JBOD,
    /// <summary>Extents laid end to end, as LVM and md name it.</summary>
    Linear,
    /// <summary>RAID-0: chunks taken from each member in turn.</summary>
    Striped,
    /// <summary>RAID-1: every member holds the whole volume.</summary>
    Mirrored,
    /// <summary>Striped with one rotating parity chunk per stripe.</summary>
    Raid5,
    /// <summary>Striped with two parity chunks per stripe.</summary>
    Raid6,
    /// <summary>Mirrored pairs, striped.</summary>
    Raid10,
    /// <summary>RAID-1E: each chunk and its copy rotate over an odd number of members.</summary>
    Raid1E,
    /// <summary>RAID-1E placed the way the md near layout places it: copies in adjacent slots.</summary>
    Raid1ENear,
    /// <summary>RAID-5 with a distributed hot spare at the end of each member.</summary>
    Raid5E,
    /// <summary>RAID-5 with the hot spare distributed through the stripes.</summary>
    Raid5EE,
    /// <summary>RAID-5 groups, striped.</summary>
    Raid50,
    /// <summary>RAID-6 groups, striped.</summary>
    Raid60,
    /// <summary>A thinly provisioned volume, its extents allocated from a pool.</summary>
    Thin,
    /// <summary>A copy-on-write snapshot of another volume.</summary>
    Snapshot,
}
