namespace DataRecoveryPro.Core.Cloning;

/// <summary>How much of a disk an exact copy takes.</summary>
public enum ExactScope
{
    /// <summary>Every sector, first to last.</summary>
    Whole,

    /// <summary>Sector 0 up to the first partition: what makes the disk start, and nothing else.</summary>
    BootRecords,
}
