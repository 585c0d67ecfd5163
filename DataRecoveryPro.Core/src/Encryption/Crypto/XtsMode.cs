using System.Buffers.Binary;

namespace DataRecoveryPro.Core.Encryption.Crypto;

/// <summary>
/// XTS (IEEE P1619) over a 16-byte-block cipher pair: the "tweak" cipher encrypts the data-unit
/// number into the initial tweak and the "data" cipher does the per-block work. No ciphertext
/// stealing: an XTS data unit here is a whole number of 16-byte blocks.
/// </summary>
public sealed class XtsMode(IBlockCipher data, IBlockCipher tweak) : IDisposable
{
    /// <summary>
    /// Both ciphers are owned by this instance and disposed with it.
    /// </summary>
    private readonly IBlockCipher _data = data;
    private readonly IBlockCipher _tweak = tweak;

    public string Name => _data.Name;

    /// <summary>Decrypts one data unit in place. <paramref name="unit"/> is a multiple of 16 bytes.</summary>
    public void Decrypt(Span<byte> unit, UInt128 unitNumber) => Transform(unit, unitNumber, decrypt: true);

    /// <summary>Encrypts one data unit in place. <paramref name="unit"/> is a multiple of 16 bytes.</summary>
    public void Encrypt(Span<byte> unit, UInt128 unitNumber) => Transform(unit, unitNumber, decrypt: false);

    private void Transform(Span<byte> unit, UInt128 unitNumber, bool decrypt)
    {
        if (unit.Length % 16 != 0)
            throw new ArgumentException("An XTS data unit here is a multiple of 16 bytes.", nameof(unit));

        Span<byte> tweak = stackalloc byte[16];
        BinaryPrimitives.WriteUInt128LittleEndian(tweak, unitNumber);
        // The tweak cipher only ever encrypts, even when a unit is being decrypted.
        _tweak.EncryptBlocks(tweak);

        // One mask per 16-byte block.
        var masks = new byte[unit.Length];
        for (int o = 0; o < unit.Length; o += 16)
        {
            // Block k gets the encrypted unit number multiplied by alpha k times, so a 512-byte
            // unit uses 32 masks.
            tweak.CopyTo(masks.AsSpan(o));
            MultiplyByAlpha(tweak);
        }

        // Unit is transformed in place: masks are computed first because the xor overwrites the
        // input.
        for (int i = 0; i < unit.Length; i++) unit[i] ^= masks[i];
        // DecryptBlocks and EncryptBlocks receive the whole masked unit at once, so the cipher
        // must treat it as independent 16-byte blocks.
        if (decrypt) _data.DecryptBlocks(unit);
        else _data.EncryptBlocks(unit);
        for (int i = 0; i < unit.Length; i++) unit[i] ^= masks[i];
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
        // Reduction constant of the XTS polynomial, folded in only when the shift carried out of
        // bit 127.
        if (carry != 0) t[0] ^= 0x87;
    }

    public void Dispose()
    {
        _data.Dispose();
        _tweak.Dispose();
    }
}
