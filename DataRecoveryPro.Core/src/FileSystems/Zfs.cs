using System;
using System.Collections.Generic;

namespace DataRecoveryPro.Core.FileSystems;

/// <summary>
/// One top-level VDEV of a decoded layout - the same breakdown
/// <c>zdb</c> shows in a pool configuration dump.
/// </summary>
/// <param name="Id">Index of the VDEV within the member's <c>vdev_tree</c>.</param>
/// <param name="Guid">VDEV GUID.</param>
/// <param name="Type">OpenZFS type string, e.g. <c>mirror</c>, <c>raidz</c> or <c>disk</c>.</param>
/// <param name="Nparity">Parity count for the <c>raidz</c> types.</param>
/// <param name="Ashift">Sector-size exponent; <c>1 &lt;&lt; ashift</c> is the VDEV's sector size.</param>
/// <param name="Asize">Usable size of the whole VDEV in bytes.</param>
/// <param name="IsLog">True for the separate intent-log device.</param>
/// <param name="Expanded">True when the VDEV was expanded.</param>
/// <param name="Columns">
/// The GUIDs of every child device, one entry per child slot.
/// </param>
internal sealed record ZfsTopVdev(
    ulong Id, ulong Guid, string Type, int Nparity, int Ashift, long Asize,
    bool IsLog, bool Expanded, IReadOnlyList<ulong[]> Columns)
{
    /// <summary><c>raidz1/2/3</c>.</summary>
    public bool IsRaidz => Type == "raidz";

    /// <summary>A mirror - every child holds every byte of every block.</summary>
    public bool IsMirror => Type == "mirror";

    /// <summary>Children per stripe row.</summary>
    public int Width => Columns.Count;

    /// <summary>Human-readable layout name: <c>RAIDZ2</c> for RAIDZ, otherwise the type string.</summary>
    public string Name => IsRaidz ? $"RAIDZ{Nparity}" : Type;

    /// <summary>
    /// The column (child slot) of <paramref name="guid"/> in this VDEV, or -1 when this
    /// VDEV does not account for it. Columns are matched by GUID, never
    /// assumed to be by position in the member list.
    /// </summary>
    public int ColumnOf(ulong guid)
    {
        // The first matching column wins, so a GUID listed in two slots always resolves to the
        // lower index. An empty Columns list skips the loop and returns -1.
        for (var column = 0; column < Columns.Count; column++)
        {
            // Each column holds an array of GUIDs, so one slot can stand for several devices; a
            // match anywhere in that array returns the slot's index.
            if (Array.IndexOf(Columns[column], guid) >= 0)
                return column;
        }
        // Callers must treat -1 as "not in this VDEV" rather than as a usable index, because
        // indexing Columns with it throws.
        return -1;
    }
}

/// <summary>
/// One member's label, reduced to the facts reassembly needs.
/// </summary>
/// <param name="PoolGuid"><c>pool_guid</c> - shared by every member of the pool.</param>
/// <param name="PoolName"><c>name</c> - informational only.</param>
/// <param name="State"><c>POOL_STATE_*</c>.</param>
/// <param name="Guid"><c>guid</c> - this leaf's own VDEV GUID.</param>
/// <param name="VdevChildren"><c>vdev_children</c> - the pool's top-level VDEV count.</param>
/// <param name="Top">The top-level VDEV this leaf expands.</param>
/// <param name="NewestTxg"><c>txg</c> - the transaction group this label was written in.</param>
/// <param name="BigEndian">True when the label's nvlist is big-endian.</param>
/// <param name="Label">The raw label bytes.</param>
internal sealed record ZfsMemberLabel(
    ulong PoolGuid, string PoolName, ulong State, ulong Guid, ulong VdevChildren,
    ZfsTopVdev Top, ulong NewestTxg, bool BigEndian, byte[] Label);
