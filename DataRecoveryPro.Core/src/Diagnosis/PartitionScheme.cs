namespace DataRecoveryPro.Core.Diagnosis;

/// <summary>
/// The kind of partition table a drive starts with, as <see cref="PartitionTable.Read"/> finds it.
/// </summary>
public enum PartitionScheme
{
    /// <summary>
    /// None is the zero value: no partition table was found, so a default scheme reads as a drive
    /// without one.
    /// </summary>
    None,

    /// <summary>A classic master boot record table.</summary>
    Mbr,

    /// <summary>A GUID partition table behind its protective MBR.</summary>
    Gpt,
}
