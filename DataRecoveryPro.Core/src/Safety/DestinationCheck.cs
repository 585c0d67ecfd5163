namespace DataRecoveryPro.Core.Safety;

/// <summary>
/// Ordered from least to most restrictive.
/// </summary>
public enum DestinationVerdict
{
    /// <summary>Safe to write to.</summary>
    Safe,
    /// <summary>Safe, but proper recovery is not in effect — warn the operator.</summary>
    Caution,
    /// <summary>Unsafe — reject immediately.</summary>
    Blocked,
}

/// <summary>
/// Result of classifying a recovery destination path.
/// Used to decide what to show before blocking or allowing an operation.
/// </summary>
public sealed record DestinationCheck(
    DestinationVerdict Verdict,
    string Headline,
    string Detail)
{
    /// <summary>
    /// True for every Blocked verdict, including one that is blocked only for lack of space;
    /// IsBlockedForFiles separates the two cases.
    /// </summary>
    public bool IsBlocked => Verdict == DestinationVerdict.Blocked;

    /// <summary>Whether writing may go ahead: any verdict but a block, a warning included.</summary>
    public bool CanProceed => !IsBlocked;

    /// <summary>
    /// A <see cref="DestinationVerdict.Blocked"/> verdict that is only blocking
    /// because the volume is too full — not because the path was unsafe.
    /// </summary>
    public bool ShortOfSpace { get; init; }

    /// <summary>
    /// A block for a reason other than space — the path itself is unsafe for
    /// writing recovered files.
    /// </summary>
    public bool IsBlockedForFiles => IsBlocked && !ShortOfSpace;
}
