namespace DataRecoveryPro.Core.Licensing;

/// <summary>
/// One grant, as issued by the server and carried on the telephone or in a file.
/// </summary>
public sealed class OfflineLicenseGrant
{
    /// <summary>The activation request this grant answers.</summary>
    public string RequestId { get; set; } = string.Empty;

    public string Nonce { get; set; } = string.Empty;

    public string LicenseKey { get; set; } = string.Empty;

    public string MachineId { get; set; } = string.Empty;

    public string HardwareFingerprint { get; set; } = string.Empty;

    public string Plan { get; set; } = string.Empty;

    public string PlanName { get; set; } = string.Empty;

    public string Status { get; set; } = "Active";

    public DateTime? ExpiresAtUtc { get; set; }

    /// <summary>
    /// One activation by default when the grant does not say otherwise.
    /// </summary>
    public int MaxActivations { get; set; } = 1;

    public int ActiveActivations { get; set; }

    /// <summary>
    /// Defaults to the moment the object is built, which is also what a deserialised grant without
    /// this field gets.
    /// </summary>
    public DateTime IssuedAtUtc { get; set; } = DateTime.UtcNow;

    public DateTime? NextSyncDueUtc { get; set; }

    public int? TotalUnits { get; set; }

    public int? RemainingUnits { get; set; }

    public string LicensedTo { get; set; } = string.Empty;

    public string LicensedToEmail { get; set; } = string.Empty;

    public string? LicensedToPhone { get; set; }

    public string? Message { get; set; }
}
