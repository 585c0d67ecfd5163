namespace DataRecoveryPro.Core.Licensing;

/// <summary>
/// The licence this computer runs with, as the screens show it: the key, the plan, who it was
/// issued to, when it ends and whether it counts right now.
/// </summary>
/// <remarks>
/// Only <see cref="LicenseManager"/> fills one in, from a grant that verified for this machine.
/// <see cref="Status"/> is "active" for such a grant; the manager sets "clock" or
/// <see cref="LicenseManager.CheckInStatus"/> when the licence is held.
/// </remarks>
public sealed class LicenseInfo
{
    /// <summary>The evaluation: no key, no plan. A new instance each time, so a caller that changes
    /// one never changes another's.</summary>
    public static LicenseInfo DefaultFree => new() { Status = "free" };

    public string LicenseKey { get; set; } = "";

    /// <summary>The plan as the grant names it (for <see cref="Editions.Parse"/>).</summary>
    public string Plan { get; set; } = "";

    /// <summary>The plan's display name.</summary>
    public string PlanName { get; set; } = "";

    /// <summary>"active", "clock", "checkin" or "free".</summary>
    public string Status { get; set; } = "free";

    public string LicensedTo { get; set; } = "";

    public string LicensedToEmail { get; set; } = "";

    /// <summary>Null for a perpetual licence.</summary>
    public DateTime? ExpiresAt { get; set; }

    public DateTime? ActivatedAt { get; set; }

    /// <summary>When the server last confirmed the licence.</summary>
    public DateTime? CheckedAt { get; set; }

    /// <summary>Null when the key sets no limit on computers.</summary>
    public int? MaxActivations { get; set; }

    public int? ActiveActivations { get; set; }

    public int? TotalUnits { get; set; }

    public DateTime? NextSyncDueAt { get; set; }

    public string? ServerUrl { get; set; }

    /// <summary>"online" or "offline".</summary>
    public string ActivationMethod { get; set; } = "";

    /// <summary>True when an end date is set and has passed.</summary>
    public bool IsExpired => ExpiresAt is { } ends && ends <= DateTime.UtcNow;

    /// <summary>True only for a held key whose grant is active and not expired.</summary>
    public bool IsActivated => Status == "active" && LicenseKey.Length > 0 && !IsExpired;

    /// <summary>The key with all but its last four characters hidden.</summary>
    public string MaskedKey => Mask(LicenseKey);

    /// <summary>
    /// Hides every letter and digit of <paramref name="key"/> except the last four, keeping the
    /// separators, so "ABCD-EFGH-1234" reads "••••-••••-1234".
    /// </summary>
    public static string Mask(string? key)
    {
        key = key?.Trim() ?? "";
        var shown = 0;
        var chars = key.ToCharArray();
        for (var i = chars.Length - 1; i >= 0; i--)
        {
            if (!char.IsLetterOrDigit(chars[i])) continue;
            if (shown < 4) shown++;
            else chars[i] = '•';
        }
        return new string(chars);
    }
}
