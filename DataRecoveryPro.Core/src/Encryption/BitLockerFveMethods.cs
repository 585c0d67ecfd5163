namespace DataRecoveryPro.Core.Encryption;

/// <summary>
/// The encryption method numbers a BitLocker FVE metadata header stores at offset 36.
/// </summary>
internal static class BitLockerFveMethods
{
    /// <summary>AES-128 in CBC mode with the Elephant diffuser (Windows Vista and 7).</summary>
    public const uint AesCbc128Diffuser = 0x8000;
    /// <summary>AES-256 in CBC mode with the Elephant diffuser.</summary>
    public const uint AesCbc256Diffuser = 0x8001;
    /// <summary>AES-128 in CBC mode without a diffuser.</summary>
    public const uint AesCbc128 = 0x8002;
    /// <summary>AES-256 in CBC mode without a diffuser.</summary>
    public const uint AesCbc256 = 0x8003;
    /// <summary>XTS-AES-128 (Windows 10 1511 and later).</summary>
    public const uint AesXts128 = 0x8004;
    /// <summary>XTS-AES-256.</summary>
    public const uint AesXts256 = 0x8005;
}
