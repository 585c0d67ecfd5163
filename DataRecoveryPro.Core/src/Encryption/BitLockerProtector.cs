namespace DataRecoveryPro.Core.Encryption;

/// <summary>
/// How a BitLocker volume master key (VMK) entry is protected: the protection type stored in
/// the entry's property header.
/// </summary>
public enum BitLockerProtector : ushort
{
    /// <summary>The VMK is stored with a clear key, so no secret is needed (suspended protection).</summary>
    ClearKey = 0x0000,
    /// <summary>Sealed by the computer's TPM.</summary>
    Tpm = 0x0100,
    /// <summary>A startup key file (.BEK), usually on a USB stick.</summary>
    StartupKey = 0x0200,
    /// <summary>Sealed by the TPM together with a PIN.</summary>
    TpmAndPin = 0x0500,
    /// <summary>The 48-digit recovery password.</summary>
    RecoveryPassword = 0x0800,
    /// <summary>A user password.</summary>
    Password = 0x2000,
}
