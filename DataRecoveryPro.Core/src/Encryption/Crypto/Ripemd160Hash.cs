/*
 * Computes RIPEMD-160 on a BlockHash base built with a 64-byte block size. Compress mixes one
 * 64-byte block into the five-word chaining state in _h, and FinishCore pads the leftover bytes,
 * compresses the last block or two and writes the 20-byte digest. CopyStateFrom copies those five
 * words from another instance of this class.
 */
using System.Buffers.Binary;
using System.Numerics;

namespace DataRecoveryPro.Core.Encryption.Crypto;

/// <summary>
/// RIPEMD-160 (Dobbertin, Bosselaers and Preneel, 1996): two parallel lines of five rounds over
/// each 64-byte block, little-endian throughout.
/// </summary>
internal sealed class Ripemd160Hash : BlockHash
{
    /// <summary>
    /// Starting chaining values; Compress adds each block's result into these words.
    /// </summary>
    private readonly uint[] _h = [0x67452301, 0xEFCDAB89, 0x98BADCFE, 0x10325476, 0xC3D2E1F0];

    /// <summary>
    /// R and RPrime pick which of the sixteen message words each of the 80 steps reads, in the left
    /// and right line; each row of 16 covers one round.
    /// </summary>
    private static readonly byte[] R =
    [
        0, 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 13, 14, 15,
        7, 4, 13, 1, 10, 6, 15, 3, 12, 0, 9, 5, 2, 14, 11, 8,
        3, 10, 14, 4, 9, 15, 8, 1, 2, 7, 0, 6, 13, 11, 5, 12,
        1, 9, 11, 10, 0, 8, 12, 4, 13, 3, 7, 15, 14, 5, 6, 2,
        4, 0, 5, 9, 7, 12, 2, 10, 14, 1, 3, 8, 11, 6, 15, 13,
    ];

    private static readonly byte[] RPrime =
    [
        5, 14, 7, 0, 9, 2, 11, 4, 13, 6, 15, 8, 1, 10, 3, 12,
        6, 11, 3, 7, 0, 13, 5, 10, 14, 15, 8, 12, 4, 9, 1, 2,
        15, 5, 1, 3, 7, 14, 6, 9, 11, 8, 12, 2, 10, 0, 4, 13,
        8, 6, 4, 1, 3, 11, 15, 0, 5, 12, 2, 13, 9, 7, 10, 14,
        12, 15, 10, 4, 1, 5, 8, 7, 6, 2, 13, 14, 0, 3, 9, 11,
    ];

    /// <summary>
    /// S and SPrime give each of the 80 steps' left-rotation amount, in the left and right line.
    /// </summary>
    private static readonly byte[] S =
    [
        11, 14, 15, 12, 5, 8, 7, 9, 11, 13, 14, 15, 6, 7, 9, 8,
        7, 6, 8, 13, 11, 9, 7, 15, 7, 12, 15, 9, 11, 7, 13, 12,
        11, 13, 6, 7, 14, 9, 13, 15, 14, 8, 13, 6, 5, 12, 7, 5,
        11, 12, 14, 15, 14, 15, 9, 8, 9, 14, 5, 6, 8, 6, 5, 12,
        9, 15, 5, 11, 6, 8, 13, 12, 5, 12, 13, 14, 11, 8, 5, 6,
    ];

    private static readonly byte[] SPrime =
    [
        8, 9, 9, 11, 13, 15, 15, 5, 7, 7, 8, 11, 14, 14, 12, 6,
        9, 13, 15, 7, 12, 8, 9, 11, 7, 7, 12, 7, 6, 15, 13, 11,
        9, 7, 15, 11, 8, 6, 6, 14, 12, 13, 5, 14, 13, 13, 7, 5,
        15, 5, 8, 11, 14, 14, 6, 14, 6, 9, 12, 9, 12, 5, 15, 8,
        8, 5, 12, 9, 12, 5, 14, 6, 8, 13, 6, 5, 15, 13, 11, 11,
    ];

    /// <summary>
    /// One additive constant per round: the left line's first is zero, and the right line's last is
    /// zero.
    /// </summary>
    private static readonly uint[] K = [0x00000000, 0x5A827999, 0x6ED9EBA1, 0x8F1BBCDC, 0xA953FD4E];
    private static readonly uint[] KPrime = [0x50A28BE6, 0x5C4DD124, 0x6D703EF3, 0x7A6D76E9, 0x00000000];

    public Ripemd160Hash() : base(64) { }

    public override int OutputSize => 20;

    protected override BlockHash CreateEmpty() => new Ripemd160Hash();

    protected override void CopyStateFrom(BlockHash source) => ((Ripemd160Hash)source)._h.CopyTo(_h, 0);

    /// <summary>The round function of round <paramref name="round"/> (0 to 4).</summary>
    private static uint F(int round, uint x, uint y, uint z) => round switch
    {
        0 => x ^ y ^ z,
        1 => (x & y) | (~x & z),
        2 => (x | ~y) ^ z,
        3 => (x & z) | (y & ~z),
        _ => x ^ (y | ~z),
    };

    protected override void Compress(ReadOnlySpan<byte> block)
    {
        Span<uint> x = stackalloc uint[16];
        for (int i = 0; i < 16; i++) x[i] = BinaryPrimitives.ReadUInt32LittleEndian(block.Slice(4 * i, 4));

        uint a = _h[0], b = _h[1], c = _h[2], d = _h[3], e = _h[4];
        uint a2 = a, b2 = b, c2 = c, d2 = d, e2 = e;
        for (int j = 0; j < 80; j++)
        {
            // Steps 0 to 15 are round 0, 16 to 31 round 1, and so on; step 37 is round 2.
            int round = j / 16;
            uint t = BitOperations.RotateLeft(a + F(round, b, c, d) + x[R[j]] + K[round], S[j]) + e;
            // Shift the registers along; c is rotated left by 10 as it moves into d.
            a = e; e = d; d = BitOperations.RotateLeft(c, 10); c = b; b = t;

            // The right line runs the round functions in reverse order.
            t = BitOperations.RotateLeft(a2 + F(4 - round, b2, c2, d2) + x[RPrime[j]] + KPrime[round], SPrime[j]) + e2;
            a2 = e2; e2 = d2; d2 = BitOperations.RotateLeft(c2, 10); c2 = b2; b2 = t;
        }

        // Both lines are added to the old state in a rotated order; the new first word waits in
        // temp because _h[0] is still read for _h[4].
        uint temp = _h[1] + c + d2;
        _h[1] = _h[2] + d + e2;
        _h[2] = _h[3] + e + a2;
        _h[3] = _h[4] + a + b2;
        _h[4] = _h[0] + b + c2;
        _h[0] = temp;
    }

    protected override void FinishCore(ReadOnlySpan<byte> pending, Span<byte> output)
    {
        Span<byte> block = stackalloc byte[64];
        pending.CopyTo(block);
        // pending must be under 64 bytes, or this 0x80 write falls outside the block.
        block[pending.Length] = 0x80;
        // The 8-byte bit length needs the last 8 bytes; past 55 bytes it spills into a new block.
        if (pending.Length + 1 > 56)
        {
            // With 56 pending bytes the 0x80 lands at index 56, so this block is compressed and
            // the length goes into a cleared second block; 55 bytes still fit in one.
            Compress(block);
            block.Clear();
        }
        // Length is multiplied by 8 to give the message length in bits.
        BinaryPrimitives.WriteUInt64LittleEndian(block[56..], Length * 8);
        Compress(block);
        for (int i = 0; i < 5; i++) BinaryPrimitives.WriteUInt32LittleEndian(output.Slice(4 * i, 4), _h[i]);
    }
}
