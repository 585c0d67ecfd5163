using System.Buffers.Binary;
using System.Security.Cryptography;

namespace DataRecoveryPro.Core.Encryption.Crypto;

/// <summary>
/// PBKDF2 (RFC 8018) with HMAC over the hashes .NET does not provide itself: RIPEMD-160,
/// Whirlpool, Streebog and BLAKE2, as LUKS and VeraCrypt headers name them.
/// </summary>
internal static class Pbkdf2
{
    /// <summary>
    /// Derives <paramref name="length"/> bytes. <paramref name="hash"/> is the lower-case name a
    /// LUKS header gives; an unknown one throws <see cref="NotSupportedException"/>.
    /// </summary>
    public static byte[] Derive(string hash, byte[] password, byte[] salt, int iterations, int length)
    {
        var spec = Spec(hash) ?? throw new NotSupportedException($"The hash '{hash}' is not supported.");
        if (iterations < 1) throw new ArgumentOutOfRangeException(nameof(iterations));
        if (length < 1) throw new ArgumentOutOfRangeException(nameof(length));
        return Derive(spec, password, salt, iterations, length);
    }

    /// <summary>The hash a LUKS or VeraCrypt name stands for, or null.</summary>
    public static HashAlgorithmSpec? Spec(string hash) => hash switch
    {
        "ripemd160" or "rmd160" => Ripemd160.Instance,
        "whirlpool" => Whirlpool.Instance,
        "stribog512" or "streebog512" or "streebog" => Streebog512.Instance,
        "stribog256" or "streebog256" => Streebog256.Instance,
        "blake2b-512" or "blake2b" => Blake2b.Blake2b512,
        "blake2s-256" or "blake2s" => Blake2s256.Instance,
        _ => null,
    };

    /// <summary>PBKDF2 with HMAC over <paramref name="spec"/>.</summary>
    public static byte[] Derive(HashAlgorithmSpec spec, ReadOnlySpan<byte> password, ReadOnlySpan<byte> salt,
        int iterations, int length)
    {
        int blockSize = spec.BlockSize, hashLength = spec.OutputSize;

        // HMAC keys longer than a block are hashed first; the key is then padded to one block.
        var key = new byte[blockSize];
        if (password.Length > blockSize) spec.Hash(password).CopyTo(key, 0);
        else password.CopyTo(key);
        var inner = new byte[blockSize];
        var outer = new byte[blockSize];
        for (int i = 0; i < blockSize; i++)
        {
            inner[i] = (byte)(key[i] ^ 0x36);
            outer[i] = (byte)(key[i] ^ 0x5C);
        }

        var output = new byte[length];
        var u = new byte[hashLength];
        var t = new byte[hashLength];
        Span<byte> counter = stackalloc byte[4];
        try
        {
            for (int block = 1, written = 0; written < length; block++)
            {
                BinaryPrimitives.WriteInt32BigEndian(counter, block);
                Hmac(spec, inner, outer, salt, counter, u);
                u.CopyTo(t, 0);
                for (int i = 1; i < iterations; i++)
                {
                    Hmac(spec, inner, outer, u, default, u);
                    for (int k = 0; k < hashLength; k++) t[k] ^= u[k];
                }
                int take = Math.Min(hashLength, length - written);
                t.AsSpan(0, take).CopyTo(output.AsSpan(written));
                written += take;
            }
            return output;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(key);
            CryptographicOperations.ZeroMemory(inner);
            CryptographicOperations.ZeroMemory(outer);
            CryptographicOperations.ZeroMemory(u);
            CryptographicOperations.ZeroMemory(t);
        }
    }

    private static void Hmac(HashAlgorithmSpec spec, byte[] inner, byte[] outer,
        ReadOnlySpan<byte> a, ReadOnlySpan<byte> b, Span<byte> result)
    {
        var h = spec.Create();
        h.Append(inner);
        h.Append(a);
        h.Append(b);
        var innerDigest = h.Finish();
        var o = spec.Create();
        o.Append(outer);
        o.Append(innerDigest);
        o.FinishInto(result);
    }
}
