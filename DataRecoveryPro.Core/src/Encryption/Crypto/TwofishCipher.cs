/*
 * Implements the Twofish block cipher, encrypting or decrypting whole 16-byte blocks in place. The
 * constructor runs the key schedule once. It computes the Reed-Solomon words, then uses H, SChain
 * and GfMultiply to fill the 40 subkeys and the merged g tables, and clears its stack copies of
 * key material. EncryptBlocks and DecryptBlocks share those two arrays and run the same 16 rounds
 * in opposite order through G. Dispose zeroes both arrays, and after that both block methods throw
 * ObjectDisposedException.
 */
using System.Buffers.Binary;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace DataRecoveryPro.Core.Encryption.Crypto;

/// <summary>
/// The <c>Twofish</c> block cipher, written from the spec: Schneier et al., "The Twofish
/// Encryption Algorithm" (Wiley, 1999). A 128-bit block cipher with key sizes 128 / 192 / 256
/// bits.
/// <para>
/// The key-dependent S-boxes and the MDS matrix are merged into four 256-entry <c>uint</c>
/// tables, so the <c>g</c> function is four lookups.
/// </para>
/// </summary>
public sealed class TwofishCipher : IBlockCipher
{
    /// <summary>
    /// Field polynomial for the MDS multiplications. It includes bit 8, so XOR-ing it in clears the
    /// overflow bit that GfMultiply tests.
    /// </summary>
    private const int MdsPolynomial = 0x169;
    private const int RsPolynomial = 0x14D;

    /// <summary>
    /// Set once by Dispose and checked first by both block methods.
    /// </summary>
    private bool _disposed;
    private readonly uint[] _k; // 40 words: 32 round subkeys + 8 whitening
    private readonly uint[] _sbox; // 4 × 256 merged g-function tables

    /// <summary>
    /// Runs the key schedule: the 40 round and whitening subkeys from the h function over the
    /// even and odd key words, and the four merged g-function tables from the key's
    /// Reed-Solomon words.
    /// </summary>
    public TwofishCipher(byte[] key)
    {
        // Any other length throws before any state is built.
        if (key.Length is not (16 or 24 or 32))
            throw new ArgumentException("A Twofish key is 16, 24 or 32 bytes.", nameof(key));

        // This is the number of 64-bit key halves: 2, 3 or 4. The spans are sized 4, but SChain
        // reads only the first k entries.
        int k = key.Length / 8;
        Span<uint> even = stackalloc uint[4], odd = stackalloc uint[4], s = stackalloc uint[4];
        for (int i = 0; i < k; i++)
        {
            // Even and odd 32-bit words alternate through the key, so word 2i goes to even and
            // word 2i+1 goes to odd.
            even[i] = BinaryPrimitives.ReadUInt32LittleEndian(key.AsSpan(8 * i));
            odd[i] = BinaryPrimitives.ReadUInt32LittleEndian(key.AsSpan(8 * i + 4));
            // S_i = RS · (m_8i .. m_8i+7); g takes them in reverse order.
            uint word = 0;
            for (int row = 0; row < 4; row++)
            {
                int v = 0;
                // Multiplies RS row `row` by the eight key bytes 8i..8i+7 over GF(2^8).
                for (int col = 0; col < 8; col++) v ^= GfMultiply(Rs[row, col], key[8 * i + col], RsPolynomial);
                // RS row r becomes byte r of the word, counting from the least significant byte.
                word |= (uint)v << 8 * row;
            }
            // Stores the words in reverse, so for k = 2 the first key half's word lands in s[1].
            s[k - 1 - i] = word;
        }

        // Multiplying by this repeats one byte in all four positions: for i = 3, 2i·Rho is
        // 0x06060606.
        const uint Rho = 0x0101_0101;
        _k = new uint[40];
        for (int i = 0; i < 20; i++)
        {
            uint a = H((uint)(2 * i) * Rho, even, k);
            // The odd-index h result is rotated left 8 before it is mixed in, as the spec does for
            // B.
            uint b = BitOperations.RotateLeft(H((uint)(2 * i + 1) * Rho, odd, k), 8);
            _k[2 * i] = a + b;
            // Pseudo-Hadamard transform of a and b. Both sums wrap modulo 2^32.
            _k[2 * i + 1] = BitOperations.RotateLeft(a + 2 * b, 9);
        }

        // Holds four 256-entry tables, one per input byte position, at offsets 0, 256, 512 and
        // 768.
        _sbox = new uint[4 * 256];
        for (int row = 0; row < 4; row++)
        {
            for (int x = 0; x < 256; x++)
            {
                // Runs byte x through the key-dependent S-box chain for position `row`.
                byte y = SChain(row, (byte)x, s, k);
                uint z = 0;
                for (int col = 0; col < 4; col++)
                    z ^= (uint)GfMultiply(Mds[col, row], y, MdsPolynomial) << 8 * col;
                _sbox[256 * row + x] = z;
            }
        }
        // Clears the stack buffers that held key-derived words before they go out of scope.
        CryptographicOperations.ZeroMemory(MemoryMarshal.AsBytes(even));
        CryptographicOperations.ZeroMemory(MemoryMarshal.AsBytes(odd));
        CryptographicOperations.ZeroMemory(MemoryMarshal.AsBytes(s));
    }

    public string Name => "Twofish";

    /// <inheritdoc />
    public void EncryptBlocks(Span<byte> data)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (data.Length % 16 != 0) throw new ArgumentException("Twofish works on whole 16-byte blocks.", nameof(data));
        // Copies the fields into locals once for the whole loop.
        var k = _k; var sb = _sbox;

        for (int off = 0; off < data.Length; off += 16)
        {
            var block = data.Slice(off, 16);
            // Input whitening uses k[0..3], and output whitening uses k[4..7], so round keys start
            // at index 8.
            uint a = BinaryPrimitives.ReadUInt32LittleEndian(block) ^ k[0];
            uint b = BinaryPrimitives.ReadUInt32LittleEndian(block[4..]) ^ k[1];
            uint c = BinaryPrimitives.ReadUInt32LittleEndian(block[8..]) ^ k[2];
            uint d = BinaryPrimitives.ReadUInt32LittleEndian(block[12..]) ^ k[3];

            // One round per iteration; the rotating a/c/b/d names stand in for the spec's
            // explicit Feistel swap between rounds.
            for (int i = 0; i < 16; i++)
            {
                // The spec rotates the second word left 8 before g.
                uint t0 = G(sb, a), t1 = G(sb, BitOperations.RotateLeft(b, 8));
                uint f0 = t0 + t1 + k[2 * i + 8];
                uint f1 = t0 + 2 * t1 + k[2 * i + 9];
                // F0 goes into c, which is then rotated right 1. F1 goes into d after d is rotated
                // left 1.
                uint na = BitOperations.RotateRight(c ^ f0, 1);
                uint nb = BitOperations.RotateLeft(d, 1) ^ f1;
                c = a; d = b; a = na; b = nb;
            }

            // Writing c, d, a, b undoes the last round's swap before the output whitening.
            BinaryPrimitives.WriteUInt32LittleEndian(block, c ^ k[4]);
            BinaryPrimitives.WriteUInt32LittleEndian(block[4..], d ^ k[5]);
            BinaryPrimitives.WriteUInt32LittleEndian(block[8..], a ^ k[6]);
            BinaryPrimitives.WriteUInt32LittleEndian(block[12..], b ^ k[7]);
        }
    }

    /// <inheritdoc />
    public void DecryptBlocks(Span<byte> data)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (data.Length % 16 != 0) throw new ArgumentException("Twofish works on whole 16-byte blocks.", nameof(data));
        var k = _k; var sb = _sbox;

        for (int off = 0; off < data.Length; off += 16)
        {
            var block = data.Slice(off, 16);
            // Decryption begins with the output whitening keys and ends with the input ones.
            uint a = BinaryPrimitives.ReadUInt32LittleEndian(block) ^ k[4];
            uint b = BinaryPrimitives.ReadUInt32LittleEndian(block[4..]) ^ k[5];
            uint c = BinaryPrimitives.ReadUInt32LittleEndian(block[8..]) ^ k[6];
            uint d = BinaryPrimitives.ReadUInt32LittleEndian(block[12..]) ^ k[7];

            for (int i = 15; i >= 0; i--)
            {
                uint t0 = G(sb, a), t1 = G(sb, BitOperations.RotateLeft(b, 8));
                uint f0 = t0 + t1 + k[2 * i + 8];
                uint f1 = t0 + 2 * t1 + k[2 * i + 9];
                // Reverses the encryption round. Here c is rotated left and then XORed, and d is
                // XORed and then rotated right.
                uint na = BitOperations.RotateLeft(c, 1) ^ f0;
                uint nb = BitOperations.RotateRight(d ^ f1, 1);
                c = a; d = b; a = na; b = nb;
            }

            BinaryPrimitives.WriteUInt32LittleEndian(block, c ^ k[0]);
            BinaryPrimitives.WriteUInt32LittleEndian(block[4..], d ^ k[1]);
            BinaryPrimitives.WriteUInt32LittleEndian(block[8..], a ^ k[2]);
            BinaryPrimitives.WriteUInt32LittleEndian(block[12..], b ^ k[3]);
        }
    }

    // The g function: one lookup per input byte into the merged S-box/MDS tables.
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static uint G(uint[] sb, uint x) =>
        sb[(int)x & 0xFF] ^ sb[256 + ((int)(x >>> 8) & 0xFF)] ^ sb[512 + ((int)(x >>> 16) & 0xFF)] ^ sb[768 + (int)(x >>> 24)];

    // The h function: each byte through its key-dependent S-box chain, then the MDS matrix.
    private static uint H(uint x, ReadOnlySpan<uint> l, int k)
    {
        uint z = 0;
        for (int row = 0; row < 4; row++)
        {
            // Byte `row` of x goes through SChain with the key words in l.
            byte y = SChain(row, (byte)(x >> 8 * row), l, k);
            for (int col = 0; col < 4; col++)
                z ^= (uint)GfMultiply(Mds[col, row], y, MdsPolynomial) << 8 * col;
        }
        return z;
    }

    private static byte SChain(int position, byte y, ReadOnlySpan<uint> l, int k)
    {
        int shift = 8 * position;
        byte k0 = (byte)(l[0] >> shift), k1 = (byte)(l[1] >> shift);
        // A 256-bit key (k = 4) runs both extra stages. A 192-bit key runs only the next one, and
        // a 128-bit key runs neither.
        if (k == 4) y = (byte)(((position == 0 || position == 3) ? Q1[y] : Q0[y]) ^ (byte)(l[3] >> shift));
        if (k >= 3) y = (byte)((position <= 1 ? Q1[y] : Q0[y]) ^ (byte)(l[2] >> shift));
        return position switch
        {
            0 => Q1[Q0[Q0[y] ^ k1] ^ k0],
            1 => Q0[Q0[Q1[y] ^ k1] ^ k0],
            2 => Q1[Q1[Q0[y] ^ k1] ^ k0],
            _ => Q0[Q1[Q1[y] ^ k1] ^ k0],
        };
    }

    /// <summary>
    /// Builds one of the two fixed 8-bit permutations from its four 4-bit tables t0..t3.
    /// </summary>
    private static byte[] BuildQ(byte[] t0, byte[] t1, byte[] t2, byte[] t3)
    {
        // Rotates a 4-bit value right: Ror4(1, 1) = 8.
        static int Ror4(int v, int n) => ((v >> n) | (v << (4 - n))) & 0xF;
        var q = new byte[256];
        for (int x = 0; x < 256; x++)
        {
            int a0 = x >> 4, b0 = x & 0xF;
            // (8 * a0) & 0xF moves the low bit of a0 to bit 3.
            int a1 = a0 ^ b0, b1 = a0 ^ Ror4(b0, 1) ^ ((8 * a0) & 0xF);
            int a2 = t0[a1], b2 = t1[b1];
            int a3 = a2 ^ b2, b3 = a2 ^ Ror4(b2, 1) ^ ((8 * a2) & 0xF);
            int a4 = t2[a3], b4 = t3[b3];
            // The second 4-bit result becomes the high half of the output byte.
            q[x] = (byte)((b4 << 4) | a4);
        }
        return q;
    }

    // GF(2^8) multiply by shift-and-add, reducing by the given field polynomial.
    private static byte GfMultiply(int a, int b, int polynomial)
    {
        int product = 0;
        // Adds a shifted copy of a for each set bit of b. For example, 0x80 × 2 with 0x169 shifts
        // to 0x100, which reduces to 0x69.
        for (; b != 0; b >>= 1)
        {
            if ((b & 1) != 0) product ^= a;
            a <<= 1;
            if ((a & 0x100) != 0) a ^= polynomial;
        }
        return (byte)product;
    }

    public void Dispose()
    {
        // A second Dispose does nothing.
        if (_disposed) return;
        CryptographicOperations.ZeroMemory(MemoryMarshal.AsBytes(_k.AsSpan()));
        CryptographicOperations.ZeroMemory(MemoryMarshal.AsBytes(_sbox.AsSpan()));
        _disposed = true;
    }

    private static readonly byte[] Q0 = BuildQ(
        [8, 1, 7, 13, 6, 15, 3, 2, 0, 11, 5, 9, 14, 12, 10, 4],
        [14, 12, 11, 8, 1, 2, 3, 5, 15, 4, 10, 6, 7, 0, 9, 13],
        [11, 10, 5, 14, 6, 13, 9, 0, 12, 8, 15, 3, 2, 4, 7, 1],
        [13, 7, 15, 4, 1, 2, 6, 14, 9, 11, 3, 0, 8, 5, 12, 10]);

    private static readonly byte[] Q1 = BuildQ(
        [2, 8, 11, 13, 15, 7, 6, 14, 3, 1, 9, 4, 0, 10, 12, 5],
        [1, 14, 2, 11, 4, 12, 3, 7, 6, 13, 10, 5, 15, 9, 0, 8],
        [4, 12, 7, 5, 1, 6, 9, 10, 0, 14, 13, 8, 2, 11, 3, 15],
        [11, 9, 5, 1, 12, 3, 13, 14, 6, 4, 7, 15, 2, 0, 8, 10]);

    private static readonly byte[,] Mds =
    {
        { 0x01, 0xEF, 0x5B, 0x5B },
        { 0x5B, 0xEF, 0xEF, 0x01 },
        { 0xEF, 0x5B, 0x01, 0xEF },
        { 0xEF, 0x01, 0xEF, 0x5B },
    };

    private static readonly byte[,] Rs =
    {
        { 0x01, 0xA4, 0x55, 0x87, 0x5A, 0x58, 0xDB, 0x9E },
        { 0xA4, 0x56, 0x82, 0xF3, 0x1E, 0xC6, 0x68, 0xE5 },
        { 0x02, 0xA1, 0xFC, 0xC1, 0x47, 0xAE, 0x3D, 0x19 },
        { 0xA4, 0x55, 0x87, 0x5A, 0x58, 0xDB, 0x9E, 0x03 },
    };
}
