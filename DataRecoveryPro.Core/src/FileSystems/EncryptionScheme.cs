namespace DataRecoveryPro.Core.FileSystems;

/// <summary>How a volume is encrypted, as recognised from its first sectors.</summary>
public enum EncryptionScheme
{
    /// <summary>Not encrypted.</summary>
    None,
    /// <summary>BitLocker on a fixed drive ("-FVE-FS-").</summary>
    BitLocker,
    /// <summary>BitLocker To Go on a removable drive.</summary>
    BitLockerToGo,
    /// <summary>Linux LUKS (version 1 or 2).</summary>
    Luks,
    /// <summary>Apple Core Storage (FileVault 2 on HFS+).</summary>
    CoreStorage,
    /// <summary>An APFS container with encrypted volumes.</summary>
    ApfsEncrypted,
    /// <summary>Enterprise full-disk encryption named by its loader's marker.</summary>
    Enterprise,
    /// <summary>No structure and statistically random: a header-less container or wiped drive.</summary>
    RandomData,
}
