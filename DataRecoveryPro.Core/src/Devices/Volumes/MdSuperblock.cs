namespace DataRecoveryPro.Core.Devices.Volumes;

// Details read from an md RAID member's superblock: format, set uuid and name, level,
// layout, chunk size, member count, the role this member played in the array,
// where its data lies and the event counter.

internal sealed record MdSuperblock(
    string Format,
    string SetUuid,
    string Name,
    int Level,
    int Layout,
    long ChunkBytes,
    int RaidDisks,
    int Role,
    long DataOffset,
    long DataSize,
    long UsedSize,
    ulong Events,
    bool ChecksumOk,
    bool Reshaping,
    long SuperblockOffset);
