namespace DataRecoveryPro.Core.Licensing;

/// <summary>
/// A code or key that could not be read or did not verify. The message is meant for the person
/// who pasted it; <see cref="Failure"/> says which kind of refusal it is.
/// </summary>
public sealed class LicenseCryptoException : Exception
{
    public LicenseCryptoException(string message, LicenseFailure failure) : base(message)
    {
        Failure = failure;
    }

    public LicenseFailure Failure { get; }
}
