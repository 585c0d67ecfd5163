namespace DataRecoveryPro.Core.Cloning;

/// <summary>What an image of a disk holds, judged from its partition table and its length.</summary>
public enum ImageShape
{
    /// <summary>There is no partition table to judge it by.</summary>
    NoTable,

    /// <summary>Every partition the table names is in it.</summary>
    WholeDisk,

    /// <summary>It stops before the first partition: the boot records and nothing else.</summary>
    BootRecordsOnly,

    /// <summary>It ends inside a partition: a disk cut off before its end.</summary>
    Truncated,
}
