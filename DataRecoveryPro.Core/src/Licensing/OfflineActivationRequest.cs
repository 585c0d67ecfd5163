namespace DataRecoveryPro.Core.Licensing;

/// <summary>
/// What an installation sends when it needs a licence and cannot reach the server.
/// </summary>
public sealed class OfflineActivationRequest
{
    /// <summary>
    /// A fresh 32-hex-digit id without dashes per instance; a deserialised request keeps whatever
    /// the payload carried.
    /// </summary>
    public string RequestId { get; set; } = Guid.NewGuid().ToString("N");

    /// <summary>
    /// Left empty here; it has to be filled in before the request is sent.
    /// </summary>
    public string Nonce { get; set; } = string.Empty;

    public string LicenseKey { get; set; } = string.Empty;

    public string MachineId { get; set; } = string.Empty;

    public string HardwareFingerprint { get; set; } = string.Empty;

    /// <summary>
    /// What the request is for; "activate" by default.
    /// </summary>
    public string Purpose { get; set; } = "activate";

    public string MachineName { get; set; } = string.Empty;

    public string ProductVersion { get; set; } = string.Empty;

    public string? OperatingSystem { get; set; }

    public int UnitsConsumed { get; set; }

    public int UnitsRequested { get; set; }

    /// <summary>
    /// Set on construction, like RequestId.
    /// </summary>
    public DateTime RequestedAtUtc { get; set; } = DateTime.UtcNow;
}
