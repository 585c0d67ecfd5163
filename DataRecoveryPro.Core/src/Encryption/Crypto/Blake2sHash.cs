/*
 * Implements BLAKE2s, the 32-bit variant, on the same BlockHash plumbing as Blake2bHash. BlockHash
 * passes full blocks to Compress and the held-back last block to FinishCore. The constructor seeds
 * _h from the IV with the digest and key lengths and appends any key as a zero-padded 64-byte
 * block. Each compression runs ten rounds over 32-bit words with a 64-bit byte counter. Finishing
 * writes the eight state words little-endian and keeps the first OutputSize bytes.
 */
using System;
using System.Buffers.Binary;
using System.Numerics;

namespace DataRecoveryPro.Core.Encryption.Crypto;

/// <summary>
/// BLAKE2s, with the same retain the last block trick as
/// <see cref="Blake2bHash"/> so that a key or a message that fills the block
/// exactly is still compressed under the finalisation flag.
/// </summary>
internal sealed class Blake2sHash : BlockHash
{
    private const int MaxOutputSize = 32;
    private const int MaxKeySize = 32;
    private const int BlockSize = 64;
    /// <summary>
    /// Same layout as in BLAKE2b: an unkeyed 32-byte digest XORs 0x01010020 into _h[0], and a
    /// 16-byte key adds 0x1000.
    /// </summary>
    private const int ParameterBlock = 0x0101_0000;
    private const int Rounds = 10;

    public Blake2sHash(int outputSize, ReadOnlySpan<byte> key = default)
        : base(BlockSize, keepLastBlock: true)
    {
        if (outputSize is < 1 or > MaxOutputSize)
            throw new ArgumentOutOfRangeException(nameof(outputSize));
        if (key.Length > MaxKeySize)
            throw new ArgumentException("A BLAKE2s key is at most 32 bytes.", nameof(key));

        _outputSize = outputSize;

        Iv.CopyTo(_h, 0);
        _h[0] ^= (uint)(ParameterBlock ^ (key.Length << 8) ^ outputSize);

        // The key fills a whole 64-byte block, which BlockHash holds back, so an empty message
        // still finishes on it.
        if (!key.IsEmpty)
        {
            Span<byte> block = stackalloc byte[BlockSize];
            key.CopyTo(block);
            Append(block);
        }
    }

    public override int OutputSize => _outputSize;

    protected override BlockHash CreateEmpty() => new Blake2sHash(_outputSize);

    protected override void CopyStateFrom(BlockHash source)
    {
        var from = (Blake2sHash)source;
        if (from._outputSize != _outputSize)
            throw new ArgumentException("The source has another digest length.", nameof(source));

        // BlockHash.CopyFrom has already copied the buffered bytes, so only the eight state words
        // and the counter are left.
        Array.Copy(from._h, _h, 8);
        _counter = from._counter;
    }

    protected override void Compress(ReadOnlySpan<byte> block)
    {
        // Counting the block before compressing it puts its bytes into the counter it is mixed
        // with.
        _counter += BlockSize;
        Compress(block, last: false);
    }

    protected override void FinishCore(ReadOnlySpan<byte> pending, Span<byte> output)
    {
        Span<byte> block = stackalloc byte[BlockSize];
        pending.CopyTo(block);

        // Only pending bytes are counted, not padding, so an empty unkeyed message compresses a
        // zero block with counter 0.
        _counter += (uint)pending.Length;
        Compress(block, last: true);

        // Eight 32-bit words make the 32-byte maximum digest; shorter digests take a prefix of it.
        Span<byte> hash = stackalloc byte[32];
        for (int i = 0; i < 8; i++)
            BinaryPrimitives.WriteUInt32LittleEndian(hash.Slice(4 * i, 4), _h[i]);

        hash[..output.Length].CopyTo(output);
    }

    #region Algorithm
    private readonly int _outputSize;

    // The message counter is 64-bit and tops out at 2^64 bytes which no one is
    // going to hash.
    private ulong _counter;
    private readonly uint[] _h = new uint[8];

    private static readonly uint[] Iv =
    [
        0x6A09_E667, 0xBB67_AE85, 0x3C6E_F372, 0xA54F_F53A,
        0x510E_527F, 0x9B05_688C, 0x1F83_D9AB, 0x5BE0_CD19,
    ];

    private void Compress(ReadOnlySpan<byte> block, bool last)
    {
        Span<uint> m = stackalloc uint[16];
        Span<uint> v = stackalloc uint[16];

        for (int i = 0; i < 16; i++)
            m[i] = BinaryPrimitives.ReadUInt32LittleEndian(block.Slice(4 * i, 4));

        for (int i = 0; i < 8; i++)
        {
            v[i] = _h[i];
            v[i + 8] = Iv[i];
        }

        // The 64-bit counter is split into v12 (low) and v13 (high).
        v[12] ^= (uint)_counter;
        v[13] ^= (uint)(_counter >> 32);
        // Inverting v14 marks the final compression.
        if (last)
            v[14] = ~v[14];

        var sigma = Blake2Sigma.Table;
        for (int round = 0; round < Rounds; round++)
        {
            // The ten rounds use each of the table's first ten 16-entry rows exactly once.
            var s = sigma.Slice(round * 16, 16);

            G(v, 0, 4, 8, 12, m[s[0]], m[s[1]]);
            G(v, 1, 5, 9, 13, m[s[2]], m[s[3]]);
            G(v, 2, 6, 10, 14, m[s[4]], m[s[5]]);
            G(v, 3, 7, 11, 15, m[s[6]], m[s[7]]);
            G(v, 0, 5, 10, 15, m[s[8]], m[s[9]]);
            G(v, 1, 6, 11, 12, m[s[10]], m[s[11]]);
            G(v, 2, 7, 8, 13, m[s[12]], m[s[13]]);
            G(v, 3, 4, 9, 14, m[s[14]], m[s[15]]);
        }

        // Feed-forward folds both halves of the working vector into the chaining value.
        for (int i = 0; i < 8; i++)
            _h[i] ^= v[i] ^ v[i + 8];
    }

    /// <summary>
    /// One pass of the mixing function. v is the 16-word working vector and
    /// (a, b, c, d) the indices of the four words of the column or diagonal
    /// it is mixing.
    /// </summary>
    private static void G(Span<uint> v, int a, int b, int c, int d, uint x, uint y)
    {
        // The rotations by 16, 12, 8 and 7 are the BLAKE2s amounts; the 64-bit BLAKE2b G uses 32,
        // 24, 16 and 63.
        v[a] = v[a] + v[b] + x;
        v[d] = BitOperations.RotateRight(v[d] ^ v[a], 16);
        v[c] = v[c] + v[d];
        v[b] = BitOperations.RotateRight(v[b] ^ v[c], 12);
        v[a] = v[a] + v[b] + y;
        v[d] = BitOperations.RotateRight(v[d] ^ v[a], 8);
        v[c] = v[c] + v[d];
        v[b] = BitOperations.RotateRight(v[b] ^ v[c], 7);
    }
    #endregion
}
