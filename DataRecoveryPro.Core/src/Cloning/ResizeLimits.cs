namespace DataRecoveryPro.Core.Cloning;

/// <summary>How big the copy ends up, and the sizes it allows.</summary>
public sealed record ResizeLimits(long Size, long Min, long Max);
