namespace DataRecoveryPro.Core.Encryption;

/// <summary>
/// The password protection a legacy (OLE2) Office document announces in its plaintext header.
/// </summary>
public enum LegacyOfficeProtection
{
    /// <summary>Not protected, or not a legacy Office container.</summary>
    None,
    /// <summary>Office 97-2003 RC4 with an MD5-derived key.</summary>
    Rc4,
    /// <summary>RC4 through the CryptoAPI (SHA-1 derived key).</summary>
    Rc4CryptoApi,
    /// <summary>The Excel XOR obfuscation.</summary>
    Xor,
    /// <summary>Protected with a scheme this build cannot open.</summary>
    Unsupported,
}
