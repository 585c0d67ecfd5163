using System.Buffers.Binary;

using DataRecoveryPro.Core.Devices;
using DataRecoveryPro.Core.Diagnosis;

namespace DataRecoveryPro.Core.Cloning;

/// <summary>One partition, which is what a recovered copy is made from.</summary>
public sealed record LayoutPartition
{
    public required int Index { get; init; }
    public required long StartOffset { get; init; }
    public required long LengthBytes { get; init; }
    public required PartitionRole Role { get; init; }
    public required string Description { get; init; }
    public byte[] RawEntry { get; init; } = [];

    /// <summary>The drive letter it has or last had, when one is known.</summary>
    public string DriveLetter { get; init; } = "";

    /// <summary>
    /// The first byte after the partition, compared against the image length to find cut-off
    /// images.
    /// </summary>
    public long End => StartOffset + LengthBytes;
}
