/*
 * Holds what a signed release file carries as a record whose values are fixed at creation through
 * init properties, with every text field defaulting to empty rather than null.
 */
using System.Security.Cryptography;

namespace DataRecoveryPro.Core.Integrity;

/// <summary>
/// What a signed release file carries.
/// </summary>
public sealed record SignatureTrailer
{
    public string Product { get; init; } = "";
    public string Version { get; init; } = "";
    public string Signer { get; init; } = "";
    public DateTime SignedUtc { get; init; }
    public long Size { get; init; }
    public string Sha256 { get; init; } = "";
    public string Signature { get; init; } = "";
}
