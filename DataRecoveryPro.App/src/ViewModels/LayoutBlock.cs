using System;

namespace DataRecoveryPro.App.ViewModels;

/// <summary>
/// One cell of the proportional segmented volume map. Weight drives the
/// segment's proportional width so partitions map to size; SizeText is the corner overlay.
/// </summary>
public sealed record LayoutBlock(string Label, string SizeText, long Bytes, string BrushKey)
{
    /// <summary>
    /// Weight is size in MiB, floored at 1 so tiny partitions stay visible: 512 KiB gives 1, 10 GiB
    /// gives 10240.
    /// </summary>
    public double Weight => Math.Max(1, Bytes / 1048576.0);
}
