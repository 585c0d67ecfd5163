namespace DataRecoveryPro.Core.Licensing;

/// <summary>
/// The record that remains on disk while an activation request is out somewhere on
/// a telephone link — dictated, answered, and typed back in.
/// </summary>
/// <remarks>
/// It holds no licence key and no grant. What it does hold is the request ID and nonce.
/// </remarks>
public sealed class PendingOfflineRequest
{
    /// <summary>
    /// Must match the RequestId of the grant typed back in, together with the nonce.
    /// </summary>
    public string RequestId { get; set; } = string.Empty;

    public string Nonce { get; set; } = string.Empty;

    public string Purpose { get; set; } = "activate";

    public DateTime RequestedAtUtc { get; set; }

    /// <summary>Part of the licence key, enough to recognise it, never the whole.</summary>
    public string LicenseKeyHint { get; set; } = string.Empty;
}
