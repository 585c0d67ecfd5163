namespace DataRecoveryPro.Core.Organizing.Cctv;

/// <summary>The volumes on a disk and the file system each one holds.</summary>
public sealed record CctvVolumeInfo(
    int Index,
    long StartOffset,
    long Length,
    string PartitionType,
    string FileSystem,
    bool Readable,
    bool Encrypted);
