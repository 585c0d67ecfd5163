using System.Buffers.Binary;
using DataRecoveryPro.Core.Devices;

namespace DataRecoveryPro.Core.Diagnosis;

/// <summary>
/// A single entry of the current partition table: its position and size (passed on to <c>LostPartitionFinder.Search</c>
/// as "already known"), its type name, whether it looks valid, and an optional note.
/// </summary>
public sealed record PartitionEntry(
    int Index,
    long StartOffset,
    long LengthBytes,
    string TypeName,
    bool LooksValid,
    string? Note = null) { public PartitionMemberKind MemberKind { get; init; } }
