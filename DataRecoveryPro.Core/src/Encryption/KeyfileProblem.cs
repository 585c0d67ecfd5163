namespace DataRecoveryPro.Core.Encryption;

/// <summary>Why a VeraCrypt keyfile the user chose could not be used.</summary>
public enum KeyfileProblem
{
    /// <summary>The file could not be opened or read.</summary>
    Unreadable,
    /// <summary>The file holds no bytes.</summary>
    Empty,
    /// <summary>The folder holds no visible top-level files.</summary>
    EmptyFolder,
}
