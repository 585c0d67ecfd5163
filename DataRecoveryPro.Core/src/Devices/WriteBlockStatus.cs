namespace DataRecoveryPro.Core.Devices;

/// <summary>A disk's write block, as read back from the disk and its volumes.</summary>
/// <remarks>The write-block page names the states in its own words; those names share one value.</remarks>
public enum WriteBlockStatus
{
    /// <summary>The read-only attribute could not be read.</summary>
    Unknown,
    /// <summary>The attribute is clear: the disk is not blocked.</summary>
    Off,
    /// <summary>The attribute is set, the disk refuses writes and no volume is writable.</summary>
    On,
    /// <summary>The attribute is set, but the disk or a volume on it may still be written.</summary>
    NotConfirmed,
}
