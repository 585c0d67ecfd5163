namespace DataRecoveryPro.Core.Devices.Volumes;

/// <summary>What the automatic RAID build advises doing with the array it put together.</summary>
public enum RaidScanAdvice
{
    /// <summary>The layout is not settled: compare the candidates and preview before scanning.</summary>
    ReviewLayout,
    /// <summary>The file system reads correctly; a Quick Scan opens its folder tree.</summary>
    QuickScan,
    /// <summary>A file system is there but does not read cleanly.</summary>
    DeepScan,
    /// <summary>Nothing is at the start of the array; search it for lost partitions.</summary>
    FindLostPartitions,
    /// <summary>A volume is there that cannot be listed; find files by content.</summary>
    RawSearch,
    /// <summary>The members carry their own volume metadata; open them and scan that volume.</summary>
    OpenMembersIndividually,
}
