namespace DataRecoveryPro.Core.Cloning;

/// <summary>
/// The partition scheme of the disk, and where everything in it sits.
/// </summary>
/// <remarks>
/// A clone that does not understand the layout it is copying is a byte for byte copy
/// in the optimistic case and a brick in the other one, so the layout has to come
/// through intact rather than being collapsed to "whatever the tool could see".
/// </remarks>
public sealed record DiskLayout
{
    /// <summary>What the table is, independently of what any partition inside it claims to be.</summary>
    public required Diagnosis.PartitionScheme Scheme { get; init; }

    /// <summary>Bytes per sector the source disk was laid out on.</summary>
    public required int SectorSize { get; init; }

    /// <summary>The whole disk, in bytes.</summary>
    public required long DiskLength { get; init; }

    /// <summary>The raw sector 0 as the source had it.</summary>
    public required byte[] FirstSector { get; init; }

    /// <summary>The partitions, in the order the table lists them.</summary>
    public required IReadOnlyList<LayoutPartition> Partitions { get; init; }

    // The fields below are only meaningful for a GUID partition table - they are the
    // parts of the structure that have no MBR equivalent at all.

    /// <summary>The disk's own identity in the table - not a partition's type, not a partition's id, the disk itself.</summary>
    /// <remarks>
    /// Tools that identify disks by GUID expect this to survive cloning - a clone with a
    /// different disk GUID is not the same disk to anything pinning on it. Empty when
    /// not set.
    /// </remarks>
    public System.Guid DiskGuid { get; init; }

    /// <summary>Bytes each table entry occupies on disk - 128 unless set otherwise.</summary>
    public int EntrySize { get; init; } = 128;

    /// <summary>How many entries the table has, allocated or not - declared separately from EntrySize, not derived from the partition list.</summary>
    public int EntryCount { get; init; } = 128;

    /// <summary>Where the last partition ends, in bytes.</summary>
    public long EndOfLastPartition => Partitions.Count == 0 ? 0L : Partitions.Max(p => p.End);
}
