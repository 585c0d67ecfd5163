using System.Buffers.Binary;
using System.Security.Cryptography;

namespace DataRecoveryPro.Core.Encryption.Crypto;

/// <summary>
/// AES Key Wrap (RFC 3394), the unwrapping half: how Apple wraps its volume and
/// key-encrypting keys.
/// </summary>
internal static class KeyWrap
{
    /// <summary>The default initial value A6A6A6A6A6A6A6A6 that a correct unwrap gives back.</summary>
    private const ulong DefaultIv = 0xA6A6_A6A6_A6A6_A6A6;

    /// <summary>
    /// The key wrapped in <paramref name="wrapped"/> under <paramref name="kek"/>, or null when
    /// the integrity check fails: a wrong key, or a blob that is not a wrapped key.
    /// </summary>
    public static byte[]? Unwrap(ReadOnlySpan<byte> kek, ReadOnlySpan<byte> wrapped)
    {
        if (kek.Length is not (16 or 24 or 32) || wrapped.Length < 24 || wrapped.Length % 8 != 0)
            return null;

        int n = wrapped.Length / 8 - 1;
        using var aes = Aes.Create();
        aes.Key = kek.ToArray();

        ulong a = BinaryPrimitives.ReadUInt64BigEndian(wrapped);
        var r = wrapped[8..].ToArray();
        Span<byte> block = stackalloc byte[16];
        for (int j = 5; j >= 0; j--)
        {
            for (int i = n; i >= 1; i--)
            {
                ulong t = (ulong)(n * j + i);
                BinaryPrimitives.WriteUInt64BigEndian(block, a ^ t);
                r.AsSpan((i - 1) * 8, 8).CopyTo(block[8..]);
                aes.DecryptEcb(block, block, PaddingMode.None);
                a = BinaryPrimitives.ReadUInt64BigEndian(block);
                block[8..].CopyTo(r.AsSpan((i - 1) * 8, 8));
            }
        }
        CryptographicOperations.ZeroMemory(block);

        if (a != DefaultIv)
        {
            CryptographicOperations.ZeroMemory(r);
            return null;
        }
        return r;
    }
}
