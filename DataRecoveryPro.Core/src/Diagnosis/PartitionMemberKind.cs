namespace DataRecoveryPro.Core.Diagnosis;

/// <summary>
/// Whether a partition is one member of a volume that spans several, and of which kind; such a
/// partition holds no file system of its own.
/// </summary>
public enum PartitionMemberKind
{
    /// <summary>An ordinary partition.</summary>
    None,

    /// <summary>A Windows dynamic disk (MBR type 0x42).</summary>
    DynamicDisk,

    /// <summary>The database (LDM) of a GPT dynamic disk.</summary>
    DynamicDiskMetadata,

    /// <summary>The data area of a GPT dynamic disk.</summary>
    DynamicDiskData,

    /// <summary>A member of a Storage Spaces pool.</summary>
    StorageSpaces,

    /// <summary>A Linux LVM physical volume.</summary>
    LinuxLvm,

    /// <summary>A Linux software RAID member.</summary>
    LinuxRaid,
}
