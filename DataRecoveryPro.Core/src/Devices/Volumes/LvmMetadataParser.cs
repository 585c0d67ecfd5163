namespace DataRecoveryPro.Core.Devices.Volumes;

/// <summary>
/// One LVM2 physical volume header — identifies a disk as an LVM PV.
/// </summary>
internal sealed record LvmPhysicalVolume(
    string Uuid,             // 32-char alphanumeric, no dashes
    long DeviceSize,         // bytes, from pv_header
    long DataAreaOffset,     // where user data starts
    IReadOnlyList<(long Offset, long Size)> MetadataAreas,
    ProbeRegion Region);

/// <summary>
/// One VG metadata region parsed from a PV's circular metadata ring.
/// </summary>
internal sealed record LvmMetadata(
    string VgName,
    string VgId,
    long SeqNo,              // sequence number — higher wins if multiple present
    bool ChecksumOk,
    LvmSection Vg,
    LvmPhysicalVolume From);
