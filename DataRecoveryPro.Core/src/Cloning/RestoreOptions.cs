namespace DataRecoveryPro.Core.Cloning;

/// <summary>What an exact restore of an image onto a larger disk does with the space left over.</summary>
public sealed record RestoreOptions
{
    /// <summary>Move a GPT's backup table (and a trailing recovery partition) to the disk's real end.</summary>
    public bool UseWholeDisk { get; init; }

    /// <summary>Then grow the last data partition into the space freed.</summary>
    public bool ExtendLastPartition { get; init; }
}
