namespace DataRecoveryPro.Core.Integrity;

/// <summary>
/// The answer to "is this file the file the publisher shipped?".
/// </summary>
public enum SignatureState
{
    /// <summary>Carries a signature and it verifies: the file is intact and is what was signed.</summary>
    Valid,

    /// <summary>
    /// Carries a signature, but the file is not what the signer signed -- it has been changed since
    /// (or the signature is not the publisher's). Reported distinctly from <see cref="Unsigned"/>.
    /// </summary>
    Tampered,

    /// <summary>
    /// No DRE Pro signature at all. This is information, not an alarm, and it is never reported as
    /// <see cref="Tampered"/>.
    /// </summary>
    Unsigned,
}

/// <summary>
/// What the publisher signs, and that it was signed at all.
/// </summary>
public sealed record SignatureTrailer
{
    public required string Product { get; init; }
    public required string Version { get; init; }

    /// <summary>
    /// Who signed, in plain words -- shown to the user as the answer to <em>whose</em> copy this is,
    /// beside the state answer "is it intact".
    /// </summary>
    public required string Signer { get; init; }

    /// <summary>
    /// Signed in ISO 8601 round-trip form, so its Kind and ticks must survive JSON exactly.
    /// </summary>
    public required DateTime SignedUtc { get; init; }

    /// <summary>Size of the file's own content -- everything before the trailer.</summary>
    public required long Size { get; init; }

    /// <summary>SHA-256 of that content, lower-case hex.</summary>
    public required string Sha256 { get; init; }

    /// <summary>
    /// Empty until Sign sets it, and never part of the signed message.
    /// </summary>
    public string Signature { get; init; } = "";
}

/// <summary>
/// The outcome of a verification.
/// </summary>
public sealed record SignatureCheck(
    SignatureState State,
    SignatureTrailer? Trailer,
    string Detail);
