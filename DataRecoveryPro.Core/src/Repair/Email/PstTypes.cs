namespace DataRecoveryPro.Core.Repair.Email;

/// <summary>A block reference as the index pages store it: block id and file offset.</summary>
internal readonly record struct PstBref(ulong Bid, long Ib);

/// <summary>A node as the item index stores it, in either width.</summary>
internal readonly record struct PstNode(uint Nid, ulong BidData, ulong BidSub, uint Predecessor);

/// <summary>Container formats as the header names them.</summary>
internal enum PstFormat : byte
{
    /// <summary>
    /// Values are the format byte exactly as the header stores it; zero, the default, means the
    /// header names none.
    /// </summary>
    Ansi = 0x0E,
    Unicode = 0x17,
    Unicode4K = 0x4D,
}
