namespace DataRecoveryPro.Core.Repair.Databases;

/// <summary>What a page was judged to be.</summary>
internal enum PageUse : byte
{
    /// <summary>
    /// Unknown is the zero value, so an unjudged page reads as Unknown.
    /// </summary>
    Unknown,
    Schema,
    TableInterior,
    TableLeaf,
    IndexInterior,
    IndexLeaf,
    Overflow,
    FreeTrunk,
    FreeLeaf,
    PointerMap,
    LockByte,
}
