using DataRecoveryPro.Core.Devices;

namespace DataRecoveryPro.Core.Safety;

/// <summary>
/// What a recovery reads from, so that nothing is written back onto it: the physical disks it is
/// on, the volume roots it is mounted at, and the files (images, vaults) that hold it.
/// </summary>
public sealed record RecoverySource
{
    /// <summary>No source: a destination is judged without a disk to compare.</summary>
    public static RecoverySource None { get; } = new();

    /// <summary>The numbers of the physical disks the source is read from.</summary>
    public IReadOnlyList<int> DiskNumbers { get; init; } = [];

    /// <summary>The roots ("E:\") the source is mounted at.</summary>
    public IReadOnlyList<string> VolumeRoots { get; init; } = [];

    /// <summary>The image, segment or vault files the source is read out of.</summary>
    public IReadOnlyList<string> HostFiles { get; init; } = [];

    /// <summary>The drive, volume or image the files are read from, which the writer opens for itself.</summary>
    public ScanTarget? Target { get; init; }

    /// <summary>Whether the source names anything at all to keep a destination off.</summary>
    public bool IsKnown => DiskNumbers.Count > 0 || VolumeRoots.Count > 0 || HostFiles.Count > 0;

    /// <summary>A whole physical disk.</summary>
    public static RecoverySource Disk(int number) => new() { DiskNumbers = [number] };

    /// <summary>An image file, which is refused as a destination along with the drive it is stored on.</summary>
    public static RecoverySource ImageFile(string path) => new() { HostFiles = [path] };

    /// <summary>Both sources at once, each disk, root and file once.</summary>
    public RecoverySource Union(RecoverySource other)
    {
        ArgumentNullException.ThrowIfNull(other);
        return new RecoverySource
        {
            DiskNumbers = [.. DiskNumbers.Concat(other.DiskNumbers).Distinct()],
            VolumeRoots = [.. VolumeRoots.Concat(other.VolumeRoots).Distinct(StringComparer.OrdinalIgnoreCase)],
            HostFiles = [.. HostFiles.Concat(other.HostFiles).Distinct(StringComparer.OrdinalIgnoreCase)],
        };
    }
}
