/*
 * Immutable records hold decoded IMSM metadata: each member carries its probed region, checksum
 * result and its own disk and volume lists, and a layout combines one or more members into slots
 * with stripe, offset and size values.
 */
using System.Numerics;

namespace DataRecoveryPro.Core.Devices.Volumes;

// Decoded Intel IMSM member state.
internal sealed record ImsmDisk(string Serial, long TotalBlocks, uint Status)
{
    internal bool IsFailed => (Status & 0x4) != 0;
    /// <summary>
    /// Spare needs bit 0x1 set and bit 0x2 clear, so Status 0x1 counts as spare but 0x3 does not.
    /// </summary>
    internal bool IsSpare => (Status & 0x1) != 0 && (Status & 0x2) == 0;
}

internal sealed record ImsmVolume(
    string Name,
    long SizeBlocks,
    int Level,
    int MemberCount,
    long Lba0,
    long BlocksPerMember,
    int BlocksPerStrip,
    int MapState,
    int[] Order,
    bool Migrating);

internal sealed record ImsmMember(
    ProbeRegion Region,
    string Serial,
    uint Family,
    uint Generation,
    int SectorSize,
    bool ChecksumOk,
    IReadOnlyList<ImsmDisk> Disks,
    IReadOnlyList<ImsmVolume> Volumes);

// Full IMSM layout derived from 1+ member MPBs.
internal sealed record ImsmLayout(
    string Key,
    string Name,
    string LevelText,
    RaidLevel? Level,
    long StripeBytes,
    long DataOffset,
    long MemberDataLength,
    long VolumeBytes,
    IReadOnlyList<ImsmMember> Slots,
    string Unsupported,
    IReadOnlyList<string> Notes);
