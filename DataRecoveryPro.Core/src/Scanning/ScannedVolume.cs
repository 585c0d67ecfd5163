namespace DataRecoveryPro.Core.Scanning;

/// <summary>
/// One partition or volume discovered while scanning a drive.
/// </summary>
public sealed record ScannedVolume
{
    /// <summary>Stable identity of the volume.</summary>
    public required string Key { get; init; }

    /// <summary>Human-readable title, e.g. <c>Partition 2</c>.</summary>
    public required string Title { get; init; }

    /// <summary>File-system label, e.g. <c>NTFS</c>.</summary>
    public required string FileSystem { get; init; }

    /// <summary>Volume label, when the file system reports one.</summary>
    public string Label { get; init; }

    /// <summary>Byte offset of the volume on the drive.</summary>
    public long StartOffset { get; init; }

    /// <summary>Length of the volume in bytes.</summary>
    public long Length { get; init; }

    /// <summary>True for volumes whose structure can be parsed and whose files can be recovered.</summary>
    public bool Readable { get; init; }

    /// <summary>Extra detail for display, or null.</summary>
    public string? Detail { get; init; }

    /// <summary>True when this volume is marked as lost.</summary>
    public bool Lost { get; init; }

    /// <summary>
    /// The volume's encryption scheme when it's encrypted at rest, or null when it's plaintext.
    /// </summary>
    public string? Encryption { get; init; }

    /// <summary>True when the volume carries at-rest encryption.</summary>
    public bool IsEncrypted => Encryption is not null;

    /// <summary>Files found by this volume's structural scan.</summary>
    public int FileCount { get; init; }

    /// <summary>Deleted entries recovered from this volume.</summary>
    public int DeletedCount { get; init; }

    /// <summary>End offset (exclusive).</summary>
    public long End => StartOffset + Length;
}
