using System;
using DataRecoveryPro.Core.FileSystems;

namespace DataRecoveryPro.Core.Encryption;

/// <summary>
/// Encryption whose keys stay with the device that wrote the data, as on
/// Android phones: such volumes are recognised and described, not decrypted.
/// </summary>
public static class DeviceBoundEncryption
{
    public const string FscryptDetail =
        "This volume uses file-based encryption (fscrypt), as Android phones and some Linux systems do. " +
        "Files in its encrypted folders keep their names and content encrypted, and the keys stay with " +
        "the device that wrote them (on a phone, in its secure hardware), so they cannot be decrypted " +
        "on a PC. Files outside those folders are read as usual.";

    public const string AndroidName = "Android Encryption";

    public const string AndroidDataDetail =
        "This is an Android phone's data partition, encrypted with keys that never leave the phone's " +
        "secure hardware. It cannot be decrypted on a PC, even with the phone's PIN or password. " +
        "Recover the files on the phone itself while it still starts, or from a backup of it.";

    /// <summary>Whether the partition's type name ends with the <c>"userdata"</c> label.</summary>
    public static bool IsAndroidDataPartition(string? typeName)
        => typeName is not null && typeName.EndsWith("\"userdata\"", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The partition is reported as random data under this name, so nothing tries to read a file
    /// system in it.
    /// </summary>
    internal static VolumeIdentity AndroidIdentity { get; } = new()
    {
        FileSystem = AndroidName,
        Encryption = EncryptionScheme.RandomData,
        Detail = AndroidDataDetail,
    };
}
