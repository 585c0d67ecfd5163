using System.Buffers.Binary;
using System.Security.Cryptography;

namespace DataRecoveryPro.Core.Encryption.Crypto;

/// <summary>
/// XTS-AES (IEEE P1619) over ECB-mode AES primitives. No ciphertext stealing: a data unit here
/// is a whole number of 16-byte blocks.
/// </summary>
public sealed class AesXts : IDisposable
{
    private readonly Aes _data = Aes.Create();
    private readonly Aes _tweak = Aes.Create();

    /// <summary>Creates XTS-AES over a 256-bit key (AES-128) or a 512-bit key (AES-256).</summary>
    public AesXts(ReadOnlySpan<byte> key)
    {
        // Only the two XTS key sizes are accepted; the halves become two independent AES keys, so
        // AES-192 has no form here.
        if (key.Length is not (32 or 64))
            throw new ArgumentException("An XTS key is 32 or 64 bytes.", nameof(key));
        // First half keys the data cipher, second half the tweak cipher; swapping them decrypts to
        // garbage without any error.
        int half = key.Length / 2;
        _data.Key = key[..half].ToArray();
        _tweak.Key = key[half..].ToArray();
    }

    /// <summary>Decrypts one data unit in place. <paramref name="unit"/> is a multiple of 16 bytes.</summary>
    public void Decrypt(Span<byte> unit, UInt128 unitNumber) => Transform(unit, unitNumber, decrypt: true);

    /// <summary>Encrypts one data unit in place. <paramref name="unit"/> is a multiple of 16 bytes.</summary>
    public void Encrypt(Span<byte> unit, UInt128 unitNumber) => Transform(unit, unitNumber, decrypt: false);

    private void Transform(Span<byte> unit, UInt128 unitNumber, bool decrypt)
    {
        if (unit.Length % 16 != 0)
            throw new ArgumentException("An XTS data unit here is a multiple of 16 bytes.", nameof(unit));

        // Tweak: E(K2) of the data-unit number in 128-bit little-endian, then multiplication
        // by alpha once per block.
        Span<byte> tweak = stackalloc byte[16];
        // A unit number above 2^64 still fits because the tweak is the full 128-bit value, byte 0
        // least significant.
        BinaryPrimitives.WriteUInt128LittleEndian(tweak, unitNumber);
        _tweak.EncryptEcb(tweak, tweak, PaddingMode.None);

        // Works on a copy so the masks and the cipher both read the original unit; the result is
        // written back only at the end.
        byte[] blocks = new byte[unit.Length];
        Span<byte> maskSpan = new byte[unit.Length];
        for (int o = 0; o < unit.Length; o += 16)
        {
            // Each block's mask is the tweak before it is advanced, so block 0 uses E(K2)(n)
            // itself and block k uses it times alpha^k.
            tweak.CopyTo(maskSpan.Slice(o));
            MultiplyByAlpha(tweak);
        }

        // Mask, cipher, mask again: the same xor on both sides makes the encrypt and decrypt paths
        // symmetric.
        for (int i = 0; i < unit.Length; i++) blocks[i] = (byte)(unit[i] ^ maskSpan[i]);
        if (decrypt) _data.DecryptEcb(blocks, blocks, PaddingMode.None);
        else _data.EncryptEcb(blocks, blocks, PaddingMode.None);
        for (int i = 0; i < unit.Length; i++) unit[i] = (byte)(blocks[i] ^ maskSpan[i]);
    }

    // GF(2^128) multiplication by alpha: a left shift by one bit in little-endian byte order,
    // with the carry out of bit 127 folded into byte 0 as 0x87.
    private static void MultiplyByAlpha(Span<byte> t)
    {
        int carry = 0;
        for (int i = 0; i < 16; i++)
        {
            int outCarry = t[i] >> 7;
            t[i] = (byte)((t[i] << 1) | carry);
            carry = outCarry;
        }
        // 0x87 is the reduction of x^128 by the polynomial x^128 + x^7 + x^2 + x + 1, applied only
        // when bit 127 shifted out.
        if (carry != 0) t[0] ^= 0x87;
    }

    public void Dispose()
    {
        _data.Dispose();
        _tweak.Dispose();
    }
}
