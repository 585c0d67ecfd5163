namespace DataRecoveryPro.Core.Encryption;

/// <summary>Which part of an encrypted software vault a found file is.</summary>
public enum VaultPart
{
    /// <summary>One file of the vault, encrypted on its own.</summary>
    EncryptedFile,
    /// <summary>A single encrypted container that holds everything.</summary>
    Container,
    /// <summary>The vault's key or configuration file, without which nothing opens.</summary>
    KeyFile,
}
