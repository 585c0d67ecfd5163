namespace DataRecoveryPro.Core.Cloning;

/// <summary>
/// One partition as it will be laid down on the target, which does not have to be
/// where it was on the source.
/// </summary>
public sealed record PlannedPartition
{
    /// <summary>Positional construction from the source partition and its target offset.</summary>
    public PlannedPartition(LayoutPartition Source, long TargetOffset)
    {
        // The parameters carry the property names, so "this." is what makes these assignments
        // reach the properties. Without it each parameter would be assigned to itself and Source
        // would stay null, making Moves fail.
        this.Source = Source;
        // No check is made here. A target offset equal to Source.StartOffset gives Moves false,
        // and any other value, including 0, counts as a move.
        this.TargetOffset = TargetOffset;
    }

    /// <summary>What is on the source disk - type, length, name - unchanged by where it lands.</summary>
    public LayoutPartition Source { get; init; }

    /// <summary>Where this partition starts on the target, in bytes.</summary>
    public long TargetOffset { get; init; }

    /// <summary>Whether the target offset differs from where the source partition starts.</summary>
    public bool Moves => TargetOffset != Source.StartOffset;

    /// <summary>
    /// This is written out because a record with its own constructor gets no generated Deconstruct.
    /// It keeps "var (source, offset) = planned" working, in the constructor's parameter order.
    /// </summary>
    public void Deconstruct(out LayoutPartition Source, out long TargetOffset) =>
        (Source, TargetOffset) = (this.Source, this.TargetOffset);
}

/// <summary>
/// The source layout, re-targeted at a specific target - computed once and read by
/// whatever writes the result.
/// </summary>
public sealed record ClonePlan
{
    /// <summary>What was read off the source disk - the thing being recreated.</summary>
    public required DiskLayout Source { get; init; }

    /// <summary>The target disk's own size.</summary>
    public required long TargetLength { get; init; }

    /// <summary>The source partitions with their new positions - what actually gets written.</summary>
    public required IReadOnlyList<PlannedPartition> Partitions { get; init; }

    /// <summary>
    /// Why this plan cannot be built at all, or null when it can.
    /// </summary>
    /// <remarks>
    /// Set rather than thrown, so the caller can be told why without handling an
    /// exception.
    /// </remarks>
    public string? Refusal { get; init; }

    /// <summary>
    /// An informational note to surface alongside a plan that still builds - not a
    /// reason the plan failed. Null when there is nothing to report.
    /// </summary>
    public string? Note { get; init; }

    /// <summary>Where the last written byte sits, on the target.</summary>
    public long TargetEnd => Partitions.Count == 0 ? 0L : Partitions.Max(p => p.TargetOffset + p.Source.LengthBytes);

    /// <summary>How much of the target the partitions themselves account for.</summary>
    public long PartitionBytes => Partitions.Sum(p => p.Source.LengthBytes);
}
