namespace DataRecoveryPro.Core.Encryption;

/// <summary>Which secret the operator typed to have Windows unlock a BitLocker volume.</summary>
public enum BitLockerCredentialKind
{
    /// <summary>The volume's password (passphrase).</summary>
    Password,
    /// <summary>The 48-digit recovery key.</summary>
    RecoveryKey,
}
