namespace DataRecoveryPro.Core.Repair.Databases;

/// <summary>
/// A SQL Server record's type: bits 1 to 3 of its first status byte, so values run 0 to 7.
/// </summary>
internal enum SqlRecordType : byte
{
    /// <summary>A primary (data) record; 0 is the type of a plain row.</summary>
    Primary = 0,

    /// <summary>A forwarded record: a row moved off its home page.</summary>
    Forwarded = 1,

    /// <summary>A text (large value) fragment, which a compressed page may hold inline.</summary>
    TextPointer = 4,

    /// <summary>A ghost index record: an index row deleted but not yet cleaned up.</summary>
    GhostInner = 5,

    /// <summary>A ghost data record: a deleted row still on its page.</summary>
    GhostData = 6,

    /// <summary>Type 7, a ghost version record, which is not documented.</summary>
    Undocumented = 7,
}
