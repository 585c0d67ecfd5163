namespace DataRecoveryPro.Core.FileSystems;

/// <summary>
/// What is at the start of a volume, established before anything walks the file system.
/// </summary>
/// <remarks>
/// <para>
/// <see cref="Encryption"/> is separate from <see cref="Readable"/> on purpose.  A BitLocker
/// volume is readable — it has a perfectly good FAT behind the encryption — but until it is
/// decrypted there is nothing to walk.  Conflating the two produces a tool that shows an empty
/// scan for a volume that is, in fact, intact.
/// </para>
/// </remarks>
public sealed record VolumeIdentity
{
    /// <summary>What the file system is called, or the encryption scheme if there is no file system.</summary>
    public required string FileSystem { get; init; }

    /// <summary>
    /// Whether the file system on this volume can be walked without decryption.
    /// </summary>
    public bool Readable { get; init; }

    /// <summary>How the volume is encrypted, if it is at all.</summary>
    public EncryptionScheme Encryption { get; init; }

    /// <summary>Whether the volume is encrypted at all.</summary>
    public bool IsEncrypted => Encryption != EncryptionScheme.None;

    /// <summary>The volume's label, if the file system has one.</summary>
    public string Label { get; init; }

    /// <summary>
    /// How large the volume claims to be, independent of how big the part of it that is here
    /// actually is.
    /// </summary>
    public long? DeclaredLength { get; init; }

    /// <summary>Anything about the volume worth saying that <see cref="FileSystem"/> does not.</summary>
    public string Detail { get; init; } = "";

    /// <summary>
    /// Identity with nothing behind it.  The scan still runs against this — the record is the
    /// fallback, so the user is always left with Carve as an option.
    /// </summary>
    public static VolumeIdentity Unrecognised { get; } = new()
    {
        FileSystem  = "Unrecognised",
        Detail      = "No file system this version recognises starts here. A Deep Scan can still find files by their content."
    };
}
