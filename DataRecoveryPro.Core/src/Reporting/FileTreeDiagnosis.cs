using DataRecoveryPro.Core.FileSystems;

namespace DataRecoveryPro.Core.Reporting;

/// <summary>
/// Why a partition could not be read into the tree: the kind of reason, the file system it
/// seems to hold, and the plain words that say so.
/// </summary>
public sealed record FileTreeDiagnosis(FileTreeUnreadReason Reason, string FileSystem, string Detail)
{
    /// <summary>The encryption found, when <see cref="Reason"/> is <see cref="FileTreeUnreadReason.Encrypted"/>.</summary>
    public EncryptionScheme? Encryption { get; init; }

    /// <summary>Whether the partition is a BitLocker volume, which can be unlocked and read.</summary>
    public bool IsBitLocker => Encryption is EncryptionScheme.BitLocker or EncryptionScheme.BitLockerToGo;
}
