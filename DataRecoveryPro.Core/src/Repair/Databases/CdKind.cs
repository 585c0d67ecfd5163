namespace DataRecoveryPro.Core.Repair.Databases;

/// <summary>What a cell's record header says it holds.</summary>
internal enum CdKind : byte
{
    /// <summary>
    /// Null, Empty and Short are 0 to 2; the named values from 10 upward are fixed, so new members
    /// must not take those numbers.
    /// </summary>
    Null,
    Empty,
    Short,
    Long = 10,
    BitTrue = 11,
    Symbol = 12,
}
