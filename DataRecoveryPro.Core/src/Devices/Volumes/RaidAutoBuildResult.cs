/*
 * Immutable record holding the outcome of a RAID auto-build: the chosen definition, whether it was
 * accepted, confidence, validations, preview, advice and read statistics.
 */
namespace DataRecoveryPro.Core.Devices.Volumes;

public sealed record RaidAutoBuildResult
{
    public RaidDefinition? Definition { get; init; }
    public bool Accepted { get; init; }
    public bool FromMetadata { get; init; }
    public string? MetadataKind { get; init; }
    public RaidConfidence Confidence { get; init; }
    public RaidDetection? Detection { get; init; }
    /// <summary>
    /// Lists default to empty arrays, so readers need no null checks when a step added nothing.
    /// </summary>
    public IReadOnlyList<RaidAutoValidation> Validations { get; init; } = Array.Empty<RaidAutoValidation>();
    public RaidPreviewResult? Preview { get; init; }
    public IReadOnlyList<VirtualVolume> MetadataVolumes { get; init; } = Array.Empty<VirtualVolume>();
    public RaidScanAdvice Advice { get; init; }
    public string AdviceText { get; init; } = "";
    public IReadOnlyList<string> Findings { get; init; } = Array.Empty<string>();
    /// <summary>
    /// Read totals and elapsed time describe the scan itself.
    /// </summary>
    public long BytesRead { get; init; }
    public int ReadErrors { get; init; }
    public TimeSpan Elapsed { get; init; }
}
