/*
 * Plain data types hold a disk group's parsed metadata: each disk record carries its region,
 * identifiers, logical range and sector size, plus a database object whose lists collect disks,
 * components, partitions and volumes.
 */
using System.Runtime.InteropServices;

namespace DataRecoveryPro.Core.Devices.Volumes;

internal sealed record LdmDisk(ProbeRegion Region, string DiskGuid, string GroupGuid, string GroupName, long LogicalDiskStart, long LogicalDiskSize, int SectorSize, LdmDatabase Database);
internal sealed record LdmDiskRecord(long Id, string Name, string Guid);
internal sealed record LdmComponent(long Id, string Name, int Type, long ParentId, long StripeSectors, long Columns);
internal sealed record LdmPartition(long Id, string Name, long Start, long VolumeOffset, long Size, long ParentId, long DiskId, long Index);
internal sealed record LdmVolume(long Id, string Name, string TypeName, long Size, string Guid);

internal sealed class LdmDatabase
{
    public string GroupName { get; init; } = "";
    public ulong CommittedSequence { get; init; }
    /// <summary>
    /// Unparsed is settable after construction, while the other scalar properties are init-only.
    /// </summary>
    public int Unparsed { get; set; }
    /// <summary>
    /// The list properties are get-only but start empty and stay mutable, so entries are added
    /// after the object is built.
    /// </summary>
    public List<LdmDiskRecord> Disks { get; } = [];
    public List<LdmComponent> Components { get; } = [];
    public List<LdmPartition> Partitions { get; } = [];
    public List<LdmVolume> Volumes { get; } = [];
}
