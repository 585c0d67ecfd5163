namespace DataRecoveryPro.Core.Devices;

/// <summary>Why blocking or unblocking a disk did not end as asked.</summary>
/// <remarks>The write-block page names the problems in its own words; those names share one value.</remarks>
public enum WriteBlockProblem
{
    /// <summary>Done and confirmed.</summary>
    None,
    /// <summary>A volume is in use by another program; nothing was changed.</summary>
    InUse,
    /// <summary>A volume could not be flushed or taken; nothing was changed.</summary>
    VolumeNotPrepared,
    /// <summary>Windows refused to change the attribute.</summary>
    Refused,
    /// <summary>The attribute was accepted, but the disk still reports itself writable.</summary>
    DiskStillWritable,
    /// <summary>The disk refuses writes, but a volume on it is still mounted writable.</summary>
    VolumeStillWritable,
    /// <summary>The attribute was cleared, but the disk still reports it.</summary>
    StillBlocked,
    /// <summary>The block is off, but the drive itself refuses writes (a card's lock switch).</summary>
    DriveRefusesWrites,
}
