using System.Runtime.CompilerServices;
using System.Buffers.Binary;
using DataRecoveryPro.Core.Diagnostics;
using DataRecoveryPro.Core.Devices;
using DataRecoveryPro.Core.Scanning;

namespace DataRecoveryPro.Core.FileSystems;

/// <summary>
/// An area of a DHFS volume: where it starts, how long it is, where its cluster data begins,
/// and the size and number of its clusters.
/// </summary>
public sealed record DhfsArea(long Start, long Length, long DataStart, long ClusterSize, int ClusterCount)
{
    /// <summary>Where cluster <paramref name="index"/> begins, on the disc.</summary>
    public long ClusterOffset(int index) => DataStart + index * ClusterSize;

    /// <summary>The number of clusters the header declares; by default the cluster count.</summary>
    public int DeclaredClusters { get; init; } = ClusterCount;
}
