namespace DataRecoveryPro.Core.Encryption.Hardware;

/// <summary>The Locking SP authority a TCG Opal session is opened as.</summary>
public enum OpalAuthority
{
    /// <summary>The locking administrator, Admin1.</summary>
    Admin1,
    /// <summary>The first user, User1.</summary>
    User1,
}
