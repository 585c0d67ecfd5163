using System.Buffers.Binary;
using System.Numerics;

namespace DataRecoveryPro.Core.Encryption.Crypto;

/// <summary>
/// The <c>Whirlpool</c> hash (Barreto &amp; Rijmen, NESSIE 2003) — TrueCrypt and VeraCrypt's
/// PBKDF2 PRF option. An AES-like permutation <c>W</c> in Miyaguchi-Preneel mode:
/// <c>H_i = W_K(m_i) ^ m_i ^ H_(i-1)</c>.
/// </summary>
public sealed class Whirlpool : HashAlgorithmSpec
{
    public static readonly Whirlpool Instance = new();

    public override string Name => "Whirlpool";
    public override int OutputSize => 64;
    public override int BlockSize => 64;

    public override IIncrementalHash Create() => new WhirlpoolHash();
}

internal sealed class WhirlpoolHash : BlockHash
{
    private const int Rounds = 10;
    /// <summary>
    /// Chaining value as eight big-endian 64-bit rows.
    /// </summary>
    private readonly ulong[] _h = new ulong[8];

    /// <summary>
    /// Merged S-box/MDS lookup tables, 8 × 256 entries, one block per byte position as Layer
    /// indexes it.
    /// </summary>
    private static readonly ulong[] C;

    private static readonly ulong[] RoundConstants;

    /// <summary>
    /// Builds the S-box from the E, E⁻¹ and R mini-boxes of the specification, then the eight
    /// merged tables (row k is the first rotated right by 8k bits) and the ten round constants
    /// (eight consecutive S-box entries each).
    /// </summary>
    static WhirlpoolHash()
    {
        byte[] e = [0x1, 0xB, 0x9, 0xC, 0xD, 0x6, 0xF, 0x3, 0xE, 0x8, 0x7, 0x4, 0xA, 0x2, 0x5, 0x0];
        byte[] r = [0x7, 0xC, 0xB, 0xD, 0xE, 0x4, 0x9, 0xF, 0x6, 0x3, 0x8, 0xA, 0x2, 0x5, 0x1, 0x0];
        var eInverse = new byte[16];
        for (int i = 0; i < 16; i++) eInverse[e[i]] = (byte)i;

        var sbox = new byte[256];
        for (int x = 0; x < 256; x++)
        {
            int u = e[x >> 4], l = eInverse[x & 0xF];
            int t = r[u ^ l];
            sbox[x] = (byte)((e[u ^ t] << 4) | eInverse[l ^ t]);
        }

        // The circulant MDS row (1, 1, 4, 1, 8, 5, 2, 9).
        int[] row = [1, 1, 4, 1, 8, 5, 2, 9];
        C = new ulong[8 * 256];
        for (int x = 0; x < 256; x++)
        {
            ulong v = 0;
            for (int i = 0; i < 8; i++) v = (v << 8) | Mul(sbox[x], row[i]);
            for (int k = 0; k < 8; k++) C[k * 256 + x] = BitOperations.RotateRight(v, 8 * k);
        }

        RoundConstants = new ulong[Rounds];
        for (int round = 0; round < Rounds; round++)
            RoundConstants[round] = BinaryPrimitives.ReadUInt64BigEndian(sbox.AsSpan(8 * round, 8));
    }

    /// <summary>Multiplication by a small field element, done in shift-and-reduce form.</summary>
    private static byte Mul(byte a, int b)
    {
        int result = 0, x = a;
        for (; b != 0; b >>= 1)
        {
            if ((b & 1) != 0) result ^= x;
            x <<= 1;
            // 0x11D is the Whirlpool field polynomial; for example Mul(0x80, 2) = 0x100 ^ 0x11D =
            // 0x1D.
            if ((x & 0x100) != 0) x ^= 0x11D;
        }
        return (byte)result;
    }

    public WhirlpoolHash() : base(64) { }

    public override int OutputSize => 64;

    protected override BlockHash CreateEmpty() => new WhirlpoolHash();
    protected override void CopyStateFrom(BlockHash source) => ((WhirlpoolHash)source)._h.CopyTo(_h, 0);

    protected override void Compress(ReadOnlySpan<byte> block)
    {
        Span<ulong> m = stackalloc ulong[8], state = stackalloc ulong[8], keys = stackalloc ulong[8], next = stackalloc ulong[8];
        for (int i = 0; i < 8; i++)
        {
            m[i] = BinaryPrimitives.ReadUInt64BigEndian(block.Slice(8 * i, 8));
            state[i] = _h[i];
            // Per Miyaguchi-Preneel the state starts at m ^ H, which is then carried as the key.
            keys[i] = m[i] ^ state[i];
        }

        var c = C;
        for (int r = 0; r < Rounds; r++)
        {
            Layer(state, next, c);
            // Only row 0 gets the round constant.
            next[0] ^= RoundConstants[r];
            // Layer reads its input while writing next, so it cannot write state in place.
            next.CopyTo(state);
            Layer(keys, next, c);
            // The new state has already absorbed the round key, so the result is W(...) ^ that
            // key.
            for (int i = 0; i < 8; i++) keys[i] = next[i] ^ state[i];
        }

        // Feed-forward: H ^= W(m) ^ m.
        for (int i = 0; i < 8; i++) _h[i] ^= keys[i] ^ m[i];
    }

    /// <summary>
    /// One layer of the round: column j draws its byte of row i from state[(j - i) mod 8], so
    /// each ShiftColumns byte-offset folds into the index instead of being cyclically rotated.
    /// </summary>
    private static void Layer(ReadOnlySpan<ulong> a, Span<ulong> o, ulong[] c)
    {
        for (int j = 0; j < 8; j++)
            o[j] = c[a[j] >> 56] ^ c[256 + ((a[(j - 1) & 7] >> 48) & 0xFF)]
                 ^ c[512 + ((a[(j - 2) & 7] >> 40) & 0xFF)] ^ c[768 + ((a[(j - 3) & 7] >> 32) & 0xFF)]
                 ^ c[1024 + ((a[(j - 4) & 7] >> 24) & 0xFF)] ^ c[1280 + ((a[(j - 5) & 7] >> 16) & 0xFF)]
                 ^ c[1536 + ((a[(j - 6) & 7] >> 8) & 0xFF)] ^ c[1792 + (a[(j - 7) & 7] & 0xFF)];
    }

    protected override void FinishCore(ReadOnlySpan<byte> pending, Span<byte> output)
    {
        Span<byte> block = stackalloc byte[64];
        pending.CopyTo(block);
        block[pending.Length] = 0x80;
        // Past 32 bytes there is no room for the 32-byte length field, so the padding spills into
        // an extra all-zero block.
        if (pending.Length + 1 > 32)
        {
            Compress(block); // the length field no longer fits behind this block's message bytes
            block.Clear();
        }
        // Bit length; a message of 3 bytes writes 24 into the last 16 bytes.
        BinaryPrimitives.WriteUInt128BigEndian(block[48..], (UInt128)Length * 8); // 32-byte field, top half zero
        Compress(block);
        for (int i = 0; i < 8; i++) BinaryPrimitives.WriteUInt64BigEndian(output.Slice(8 * i, 8), _h[i]);
    }
}
