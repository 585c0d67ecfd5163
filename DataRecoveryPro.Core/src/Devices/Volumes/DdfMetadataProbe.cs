using System.Buffers.Binary;

namespace DataRecoveryPro.Core.Devices.Volumes;

/// <summary>One Virtual Disk ("array") from a Promise DDF configuration record.</summary>
internal sealed record DdfConfig(
    string VdGuid, uint Sequence, int PrimaryCount, int ChunkShift,
    int Prl, int Rlq, int SecondaryCount, int SecondarySeq, int Srl,
    long Blocks, long ArrayBlocks, uint[] Refs, long[] Offsets);

/// <summary>
/// One member disk as named by a Promise DDF anchor: its array reference, every virtual
/// disk it participates in, and each VD's configuration record.
/// </summary>
internal sealed record DdfMember(
    ProbeRegion Region,
    int BlockSize,
    uint OwnRef,
    uint HeaderSequence,
    bool ChecksumOk,
    IReadOnlyList<DdfConfig> Configs,
    IReadOnlyDictionary<string, string> VdNames);

/// <summary>
/// The RAID geometry reconstructed from one or more DDF anchor sets, expressed as ordered
/// slots.
/// </summary>
internal sealed record DdfLayout(
    string Guid,
    string Name,
    string LevelText,
    RaidLevel? Level,
    RaidParityRotation Rotation,
    long ChunkBytes,
    IReadOnlyList<(DdfMember Member, long Offset)> Slots,
    long BytesPerMember,
    string? Unsupported,
    int Groups = 1);
