namespace DataRecoveryPro.Core.Encryption.Crypto;

/// <summary>
/// A 16-byte-block cipher keyed once, working in ECB fashion on whole blocks: each 16-byte
/// block of the span is transformed in place independently of the others.
/// </summary>
public interface IBlockCipher : IDisposable
{
    /// <summary>The cipher's name, such as "Serpent".</summary>
    string Name { get; }

    /// <summary>Encrypts every 16-byte block of <paramref name="data"/> in place.</summary>
    void EncryptBlocks(Span<byte> data);

    /// <summary>Decrypts every 16-byte block of <paramref name="data"/> in place.</summary>
    void DecryptBlocks(Span<byte> data);
}
