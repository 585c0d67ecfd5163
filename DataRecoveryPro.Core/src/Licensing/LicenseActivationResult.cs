/*
 * Carries the outcome of a licence activation. Ok marks success and holds the licence, while both
 * Fail overloads leave it null; the overload without a failure kind records ServerError.
 */
namespace DataRecoveryPro.Core.Licensing;

/// <summary>The outcome of activating a licence: the licence on success, or the failure
/// and its message otherwise.</summary>
public sealed class LicenseActivationResult
{
    public bool Success { get; set; }

    public LicenseInfo? License { get; set; }

    public string? ErrorCode { get; set; }

    /// <summary>
    /// Ok never sets this, so a successful result keeps the enum's default value.
    /// </summary>
    public LicenseFailure Failure { get; set; }

    /// <summary>
    /// Set only by Ok's alreadyActive argument, which defaults to false.
    /// </summary>
    public bool WasAlreadyActive { get; set; }

    public string Message { get; set; } = string.Empty;

    public static LicenseActivationResult Ok(LicenseInfo info, string message, bool alreadyActive = false)
        => new() { Success = true, Message = message, License = info, WasAlreadyActive = alreadyActive };

    public static LicenseActivationResult Fail(string message, string? errorCode = null)
        => new() { Success = false, Message = message, ErrorCode = errorCode, Failure = LicenseFailure.ServerError };

    public static LicenseActivationResult Fail(LicenseFailure failure, string message, string? errorCode = null)
        => new() { Success = false, Message = message, ErrorCode = errorCode, Failure = failure };
}
