namespace DataRecoveryPro.Core.Encryption;

/// <summary>
/// The mechanism that opened an encrypted volume, as the report states it.
/// </summary>
public enum UnlockedWith
{
    /// <summary>The volume's password or passphrase.</summary>
    Password,
    /// <summary>A recovery key (BitLocker's 48-digit recovery password).</summary>
    RecoveryKey,
    /// <summary>A BitLocker startup key file (.BEK).</summary>
    StartupKeyFile,
    /// <summary>A key file the user chose.</summary>
    KeyFile,
    /// <summary>A key file found on the drive being recovered.</summary>
    KeyFileOnDrive,
    /// <summary>A password together with key files (VeraCrypt).</summary>
    PasswordAndKeyFile,
    /// <summary>A clear key stored on the drive itself; nothing was asked of the user.</summary>
    StoredKey,
    /// <summary>Windows had the volume unlocked before the scan.</summary>
    Windows,
    /// <summary>The drive's own password (self-encrypting or locked drives).</summary>
    DrivePassword,
}
