/*
 * Implements BLAKE2b on top of BlockHash, which buffers input and calls Compress for each full
 * block it knows is not the last. It then calls FinishCore with the 0 to 128 pending bytes. The
 * constructor folds the digest and key lengths into the initial state and appends any key as one
 * zero-padded block. Compress mixes a block into _h over 12 rounds using the shared sigma table
 * and the byte counter. FinishCore compresses the final block under the finalisation flag and
 * truncates the little-endian state to the digest length.
 */
using System;
using System.Buffers.Binary;
using System.Numerics;

namespace DataRecoveryPro.Core.Encryption.Crypto;

/// <summary>
/// BLAKE2b with a digest of 1 to 64 bytes and an optional key of up to 64
/// bytes, hashed in 128-byte blocks.
/// </summary>
internal sealed class Blake2bHash : BlockHash
{
    internal const int MaxOutputSize = 64;
    private const int MaxKeySize = 64;
    private const int BlockSize = 128;
    /// <summary>
    /// Parameter word 0 with fanout and depth 1; the key length goes into byte 1 and the digest
    /// length into byte 0, so an unkeyed 64-byte digest XORs 0x01010040 into _h[0].
    /// </summary>
    private const ulong ParameterBlock = 0x0101_0000;
    private const int Rounds = 12;

    public Blake2bHash(int outputSize, ReadOnlySpan<byte> key = default)
        : base(BlockSize, keepLastBlock: true)
    {
        if (outputSize is < 1 or > MaxOutputSize)
            throw new ArgumentOutOfRangeException(nameof(outputSize));
        if (key.Length > MaxKeySize)
            throw new ArgumentException("A BLAKE2b key is at most 64 bytes.", nameof(key));

        _outputSize = outputSize;

        Iv.CopyTo(_h, 0);
        _h[0] ^= ParameterBlock ^ ((ulong)key.Length << 8) ^ (uint)outputSize;

        // The key occupies a whole 128-byte block; because BlockHash holds back a full block, a
        // keyed hash of an empty message compresses the key block as the last one.
        if (!key.IsEmpty)
        {
            Span<byte> block = stackalloc byte[BlockSize];
            key.CopyTo(block);
            Append(block);
        }
    }

    public override int OutputSize => _outputSize;

    /// <summary>
    /// One-shot hash of up to three concatenated inputs, the digest length
    /// being the length of the output.
    /// </summary>
    public static void HashInto(Span<byte> output, ReadOnlySpan<byte> a,
        ReadOnlySpan<byte> b = default, ReadOnlySpan<byte> c = default)
    {
        // Empty b or c append nothing, so HashInto(o, x) equals hashing x alone; an output length
        // outside 1 to 64 bytes makes the constructor throw.
        var h = new Blake2bHash(output.Length);
        h.Append(a);
        h.Append(b);
        h.Append(c);
        h.FinishInto(output);
    }

    protected override BlockHash CreateEmpty() => new Blake2bHash(_outputSize);

    protected override void CopyStateFrom(BlockHash source)
    {
        var from = (Blake2bHash)source;
        if (from._outputSize != _outputSize)
            throw new ArgumentException("The source has another digest length.", nameof(source));

        // BlockHash.CopyFrom has already copied the buffered bytes, so only the chaining state and
        // the counter remain.
        from._h.CopyTo(_h, 0);
        _counter = from._counter;
    }

    protected override void Compress(ReadOnlySpan<byte> block)
    {
        // The counter is advanced before compressing, so it already includes the block being
        // mixed.
        _counter += BlockSize;
        Compress(block, last: false);
    }

    protected override void FinishCore(ReadOnlySpan<byte> pending, Span<byte> output)
    {
        Span<byte> block = stackalloc byte[BlockSize];
        pending.CopyTo(block);

        // Only real bytes count: a final block of 5 bytes is zero-padded to 128 but adds 5 to the
        // counter.
        _counter += (ulong)pending.Length;
        Compress(block, last: true);

        Span<byte> hash = stackalloc byte[64];
        for (int i = 0; i < 8; i++)
            BinaryPrimitives.WriteUInt64LittleEndian(hash.Slice(8 * i, 8), _h[i]);

        // Shorter digests are a prefix of the state; their length was already bound into _h[0].
        hash[..output.Length].CopyTo(output);
    }

    #region Algorithm
    private readonly int _outputSize;

    // The byte counter, 128 bits wide as BLAKE2b defines it.
    private UInt128 _counter;
    private readonly ulong[] _h = new ulong[8];

    private static readonly ulong[] Iv =
    [
        0x6A09_E667_F3BC_C908, 0xBB67_AE85_84CA_A73B,
        0x3C6E_F372_FE94_F82B, 0xA54F_F53A_5F1D_36F1,
        0x510E_527F_ADE6_82D1, 0x9B05_688C_2B3E_6C1F,
        0x1F83_D9AB_FB41_BD6B, 0x5BE0_CD19_137E_2179,
    ];

    private void Compress(ReadOnlySpan<byte> block, bool last)
    {
        Span<ulong> m = stackalloc ulong[16];
        Span<ulong> v = stackalloc ulong[16];

        for (int i = 0; i < 16; i++)
            m[i] = BinaryPrimitives.ReadUInt64LittleEndian(block.Slice(8 * i, 8));

        for (int i = 0; i < 8; i++)
        {
            v[i] = _h[i];
            v[i + 8] = Iv[i];
        }

        // The low and high halves of the 128-bit counter go into v12 and v13.
        v[12] ^= (ulong)_counter;
        v[13] ^= (ulong)(_counter >> 64);
        // Inverting v14 marks the final compression.
        if (last)
            v[14] = ~v[14];

        var sigma = Blake2Sigma.Table;
        for (int round = 0; round < Rounds; round++)
        {
            // The sigma table is indexed in rows of 16; rounds 10 and 11 reuse rows 0 and 1.
            var s = sigma.Slice((round % 10) * 16, 16);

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

    private static void G(Span<ulong> v, int a, int b, int c, int d, ulong x, ulong y)
    {
        v[a] = v[a] + v[b] + x;
        v[d] = BitOperations.RotateRight(v[d] ^ v[a], 32);
        v[c] = v[c] + v[d];
        v[b] = BitOperations.RotateRight(v[b] ^ v[c], 24);
        v[a] = v[a] + v[b] + y;
        v[d] = BitOperations.RotateRight(v[d] ^ v[a], 16);
        v[c] = v[c] + v[d];
        v[b] = BitOperations.RotateRight(v[b] ^ v[c], 63);
    }
    #endregion
}
