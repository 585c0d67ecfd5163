namespace DataRecoveryPro.Core.Sanitization;

/// <summary>
/// Named outcomes for opening a vault. These are what the sanitization UI shows, so each must
/// say something actionable rather than collapsing into "the file is bad."
/// </summary>
public enum VaultOpenFailure
{
    /// <summary>
    /// None is the zero value: the vault opened with no failure.
    /// </summary>
    None,

    /// <summary>No file, or not readable.</summary>
    NotFound,

    /// <summary>Not a vault at all - not this container format.</summary>
    NotAVault,

    /// <summary>The container's integrity check failed: corrupt, truncated, or edited.</summary>
    Tampered,

    /// <summary>The container is not corrupt - the passphrase is wrong.</summary>
    WrongPassphrase,

    /// <summary>Opened, but a recorded host file no longer matches its size or content hash.</summary>
    Damaged,
}
