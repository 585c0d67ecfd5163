namespace DataRecoveryPro.App;

/// <summary>One partition's slice on the size bar — width tracks its size, free space is the bar's track.</summary>
public sealed record PartitionSegment(
    VolumeChoice? Volume, string Label, string SizeText, long Bytes, string BrushKey, string FullName)
{
    /// <summary>Proportional star width in megabytes, at least 1 so a tiny partition still shows.</summary>
    public double Weight => Math.Max(1, Bytes / (1024.0 * 1024));

    public string ToolTipText => $"{FullName} — {SizeText}";

    public override string ToString() => ToolTipText;
}
