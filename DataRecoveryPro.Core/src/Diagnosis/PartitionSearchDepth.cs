namespace DataRecoveryPro.Core.Diagnosis;

/// <summary>How hard <see cref="LostPartitionFinder"/> looks.</summary>
public enum PartitionSearchDepth
{
    /// <summary>Only the places partitions usually start.</summary>
    Fast,

    /// <summary>Every track boundary of the disk as well.</summary>
    Thorough,
}
