namespace DataRecoveryPro.Core.Integrity;

/// <summary>One finished hash.</summary>
/// <param name="Kind">The algorithm these bytes came from.</param>
/// <param name="Hex">The hash written out in lower-case hexadecimal.</param>
public sealed record HashValue(HashKinds Kind, string Hex)
{
    /// <summary>The name of the algorithm this value came from.</summary>
    public string Name => HashKind.Name(Kind);
}
