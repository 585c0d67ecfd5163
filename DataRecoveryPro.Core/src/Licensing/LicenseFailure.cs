namespace DataRecoveryPro.Core.Licensing;

/// <summary>
/// why a licence could not be checked or applied. Not a failure of the scan,
/// so it is not an exception: the caller asked the question and is still
/// here to be told the answer.
/// </summary>
public enum LicenseFailure
{
    /// <summary>
    /// None is the zero value, so a default or unset failure reads as no failure.
    /// </summary>
    None,
    MissingKey,
    InvalidKey,
    Expired,
    Suspended,
    ActivationLimitReached,
    OtherLicenceOnMachine,
    InternetUnavailable,
    ServerError,

    // offline licences. A response file can be refused for exactly the same
    // reasons an online reply can, so the failure names match the online ones;
    // the ones below are what is specific to a file carried across by hand
    InvalidResponseFile,
    SignatureInvalid,
    WrongMachine,
    ExpiredResponse,
    NoMatchingRequest,
    WrongKindOfResponse,
    /// <summary>
    /// A machine clock ahead of the response's time is refused on its own rather than reported as
    /// an expiry.
    /// </summary>
    ClockAhead,

    /// Starting a floating trial on a machine that holds an ACTIVE licence.
    AlreadyActivated,

    // filing and handing over a request or a response file
    FileError,
}
