namespace DataRecoveryPro.Core.Integrity;

/// <summary>
/// The hash algorithms, as flags, so that several can be asked for at once and computed in
/// one pass (<see cref="MultiHash"/>).
/// </summary>
[Flags]
public enum HashKinds
{
    /// <summary>No algorithm.</summary>
    None = 0,

    /// <summary>MD5.</summary>
    Md5 = 1,

    /// <summary>SHA-1.</summary>
    Sha1 = 2,

    /// <summary>SHA-256.</summary>
    Sha256 = 4,

    /// <summary>SHA-512.</summary>
    Sha512 = 8,

    /// <summary>Every algorithm.</summary>
    All = Md5 | Sha1 | Sha256 | Sha512,
}
