namespace DataRecoveryPro.Core.Licensing;

/// <summary>
/// A licence released on this computer without reaching the server: the code to enter in the
/// account so the seat is freed there too.
/// </summary>
/// <param name="Code">The signed deactivation code (<see cref="LicenseCodes.EncodeDeactivationCode"/>).</param>
/// <param name="DeactivatedAtUtc">When the licence was released here.</param>
/// <param name="LicenseKeyHint">The masked key, enough to recognise it.</param>
public sealed record OfflineDeactivation(string Code, DateTime DeactivatedAtUtc, string LicenseKeyHint);
