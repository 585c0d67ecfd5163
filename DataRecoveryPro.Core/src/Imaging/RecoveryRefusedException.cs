namespace DataRecoveryPro.Core.Recovery;

/// <summary>
/// A job that was asked for and will not be done, with the reason in two parts: what was
/// refused, and what to do instead. Nothing was written when it is thrown.
/// </summary>
public sealed class RecoveryRefusedException(string headline, string detail)
    : InvalidOperationException(headline + " " + detail)
{
    /// <summary>What was refused, in one line.</summary>
    public string Headline { get; } = headline;

    /// <summary>Why, and what to do instead.</summary>
    public string Detail { get; } = detail;
}
