namespace DataRecoveryPro.Core.Licensing;

/// <summary>
/// What a request file is for. A text constant rather than an enum, because
/// the value in the file is what the server reads, and a drifted one there
/// would be reported as a licensing fault.
/// </summary>
public static class OfflineRequestPurpose
{
    /// <summary>
    /// These exact strings are written into the request file, so changing the spelling changes what
    /// the server receives.
    /// </summary>
    public const string Activate = "activate";
    public const string Deactivate = "deactivate";
}
