/*
 * Wraps the platform's AES so callers can encrypt or decrypt whole 16-byte blocks in place, each
 * block on its own (ECB, no padding). The key length is checked and loaded once in the
 * constructor; both directions then reuse the same Aes object until Dispose releases it.
 */
using System.Security.Cryptography;

namespace DataRecoveryPro.Core.Encryption.Crypto;

/// <summary>AES as an <see cref="IBlockCipher"/>: the platform's AES, used block by block (ECB).</summary>
public sealed class AesBlockCipher : IBlockCipher
{
    private readonly Aes _aes;

    public AesBlockCipher(byte[] key)
    {
        if (key.Length is not (16 or 24 or 32))
            throw new ArgumentException("An AES key is 16, 24 or 32 bytes.", nameof(key));
        _aes = Aes.Create();
        _aes.Key = key;
    }

    public string Name => "AES";

    /// <inheritdoc />
    public void EncryptBlocks(Span<byte> data)
    {
        // Padding is off, so only whole blocks pass: 32 bytes is two blocks, 20 bytes throws.
        if (data.Length % 16 != 0)
            throw new ArgumentException("AES works on whole 16-byte blocks.", nameof(data));
        _aes.EncryptEcb(data, data, PaddingMode.None);
    }

    /// <inheritdoc />
    public void DecryptBlocks(Span<byte> data)
    {
        if (data.Length % 16 != 0)
            throw new ArgumentException("AES works on whole 16-byte blocks.", nameof(data));
        _aes.DecryptEcb(data, data, PaddingMode.None);
    }

    public void Dispose() => _aes.Dispose();
}
