namespace DataRecoveryPro.Core.Encryption;

/// <summary>How a PDF is protected, as its encryption dictionary says.</summary>
public enum PdfProtection
{
    /// <summary>Not encrypted.</summary>
    None,
    /// <summary>Encrypted with an empty user password: it opens without asking; only its permissions are limited.</summary>
    OwnerPasswordOnly,
    /// <summary>It needs a password to open.</summary>
    PasswordToOpen,
    /// <summary>Encrypted by a handler other than the standard password one (certificates, rights management).</summary>
    Unsupported,
}
