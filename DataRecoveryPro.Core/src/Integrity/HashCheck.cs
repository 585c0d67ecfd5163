using DataRecoveryPro.Core.Safety;

namespace DataRecoveryPro.Core.Integrity;

/// <summary>One algorithm's result for one source.</summary>
/// <param name="Kind">The algorithm.</param>
public sealed record HashCheck(HashKinds Kind, string Expected, string Actual, HashMatch Result, string From = "Given")
{
    public string Name => HashKind.Name(Kind);
}
