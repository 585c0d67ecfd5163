/*
 * Maps each single hash algorithm to its display name, hex digest length and framework algorithm
 * name, and splits a combined selection into single algorithms.
 */
namespace DataRecoveryPro.Core.Integrity;

using System.Security.Cryptography;

public static class HashKind
{
    private static readonly HashKinds[] Order =
        [HashKinds.Md5, HashKinds.Sha1, HashKinds.Sha256, HashKinds.Sha512];

    /// <summary>
    /// Keeps members whose bits overlap the selection, in Order's sequence, so Sha512 | Md5 yields
    /// [Md5, Sha512].
    /// </summary>
    public static IReadOnlyList<HashKinds> Each(HashKinds kinds) =>
        [.. Order.Where(k => (kinds & k) != 0)];

    /// <summary>
    /// A combined value such as Md5 | Sha1 matches no arm and throws.
    /// </summary>
    public static string Name(HashKinds kind) => kind switch
    {
        HashKinds.Md5 => "MD5",
        HashKinds.Sha1 => "SHA-1",
        HashKinds.Sha256 => "SHA-256",
        HashKinds.Sha512 => "SHA-512",
        _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, "One algorithm is named at a time."),
    };

    public static int HexLength(HashKinds kind) => kind switch
    {
        HashKinds.Md5 => 32,
        HashKinds.Sha1 => 40,
        HashKinds.Sha256 => 64,
        HashKinds.Sha512 => 128,
        _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, "One algorithm is measured at a time."),
    };

    /// <summary>
    /// Returns default(HashKinds) when no length matches, e.g. 48; 64 gives Sha256.
    /// </summary>
    public static HashKinds ForHexLength(int digits) =>
        Order.FirstOrDefault(k => HexLength(k) == digits);

    internal static HashAlgorithmName Algorithm(HashKinds kind) => kind switch
    {
        HashKinds.Md5 => HashAlgorithmName.MD5,
        HashKinds.Sha1 => HashAlgorithmName.SHA1,
        HashKinds.Sha256 => HashAlgorithmName.SHA256,
        HashKinds.Sha512 => HashAlgorithmName.SHA512,
        _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, "One algorithm is created at a time."),
    };
}
