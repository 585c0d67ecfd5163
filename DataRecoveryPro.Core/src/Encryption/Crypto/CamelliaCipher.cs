/*
 * Exposes BouncyCastle's Camellia engine as an in-place, block-by-block cipher. The constructor
 * keeps a private copy of the key and initialises two engines from it, one set to encrypt and one
 * to decrypt. Both public methods then go through Transform with the matching engine.
 */
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Parameters;

namespace DataRecoveryPro.Core.Encryption.Crypto;

/// <summary>Camellia (RFC 3713) as an <see cref="IBlockCipher"/>, over BouncyCastle's engine.</summary>
public sealed class CamelliaCipher : IBlockCipher
{
    private readonly CamelliaEngine _encrypt = new();
    private readonly CamelliaEngine _decrypt = new();
    private readonly byte[] _key;

    public CamelliaCipher(byte[] key)
    {
        if (key.Length is not (16 or 24 or 32))
            throw new ArgumentException("A Camellia key is 16, 24 or 32 bytes.", nameof(key));
        _key = (byte[])key.Clone();
        _encrypt.Init(true, new KeyParameter(_key));
        _decrypt.Init(false, new KeyParameter(_key));
    }

    public string Name => "Camellia";

    /// <inheritdoc />
    public void EncryptBlocks(Span<byte> data) => Transform(_encrypt, data);

    /// <inheritdoc />
    public void DecryptBlocks(Span<byte> data) => Transform(_decrypt, data);

    private static void Transform(CamelliaEngine engine, Span<byte> data)
    {
        if (data.Length % 16 != 0)
            throw new ArgumentException("Camellia works on whole 16-byte blocks.", nameof(data));
        // Each block is processed into this stack buffer and then copied back over the input
        // slice, so one engine call never writes into the span it is reading.
        Span<byte> block = stackalloc byte[16];
        for (int o = 0; o < data.Length; o += 16)
        {
            engine.ProcessBlock(data.Slice(o, 16), block);
            block.CopyTo(data.Slice(o, 16));
        }
    }

    /// <summary>
    /// Only the cloned key array is zeroed here.
    /// </summary>
    public void Dispose() => System.Security.Cryptography.CryptographicOperations.ZeroMemory(_key);
}
