namespace DataRecoveryPro.Core.Scanning;

/// <summary>One compressed form of a file's content.</summary>
public sealed record CompressedContent
{
    public required int Type { get; init; }
    /// <summary>
    /// Holds the stored bytes; it starts empty rather than null when none are set.
    /// </summary>
    public byte[] Payload { get; init; } = [];
    public long SourceLength { get; init; }
    public int UnitSize { get; init; }
}
