/*
 * Fills Argon2's memory matrix block by block and provides the parameter helpers and the
 * variable-length hash around it. The three entry points differ only in the type constant they
 * pass to Compute. FillSegment walks one segment of one lane. For each block it takes a
 * pseudo-random value, either from the address generator (NextAddresses) or from the first word of
 * the previous block. It turns that value into a lane and, through IndexAlpha, a column, then
 * combines the previous block and the referenced block with FillBlock. FillBlock and the address
 * generator both use the permutation built from PermuteInPlace, P and GB over 1024-byte blocks,
 * while a Context carries the shared memory array and its geometry. References lie in earlier
 * slices or earlier in the same segment, so segments have to be filled slice by slice.
 */
using System;
using System.Buffers.Binary;
using System.Security.Cryptography;

namespace DataRecoveryPro.Core.Encryption.Crypto;

/// <summary>
/// Argon2, version 1.3.
///
/// This is the filling of the memory that makes Argon2 memory hard; BLAKE2b is
/// only there to seed it and to collect the result. Argon2id runs Argon2i over
/// the first half of the first pass and Argon2d afterwards.
///
/// A memory object is an array of 64-bit words, a block being 128 of them and
/// blocks being stored one after the other in the order (lane, column).
/// </summary>
public static partial class Argon2
{
    private const int Version = 0x13;

    /// <summary>
    /// Each lane is cut into this many slices; IndexAlpha treats slice SyncPoints - 1 as the one
    /// after which the reference window wraps back to column 0.
    /// </summary>
    private const int SyncPoints = 4;
    /// <summary>
    /// 128 words of 8 bytes make the 1024-byte Argon2 block; AddressesPerBlock equals it because
    /// one generated block yields 128 pseudo-random 64-bit values.
    /// </summary>
    private const int BlockWords = 1024 / 8;
    private const int AddressesPerBlock = BlockWords;

    /// <summary>
    /// These numbers are written into the address generator input by FillSegment, so changing them
    /// changes every Argon2i and Argon2id result.
    /// </summary>
    private const int TypeD = 0;
    private const int TypeI = 1;
    private const int TypeId = 2;

    /// <summary>
    /// The number of bytes VeraCrypt asks Argon2id for in one go.
    /// </summary>
    public const int VeraCryptArgon2KeyLength = 64 + 64 * 2;

    /// <summary>Argon2id, the same instantiation RFC 9106 recommends.</summary>
    public static byte[] Argon2id(
        ReadOnlySpan<byte> password,
        ReadOnlySpan<byte> salt,
        int memoryKiB,
        int iterations,
        int parallelism,
        int length,
        ReadOnlySpan<byte> secret = default,
        ReadOnlySpan<byte> associated = default)
        => Compute(TypeId, password, salt, memoryKiB, iterations,
                   parallelism, length, secret, associated);

    internal static byte[] Argon2d(
        ReadOnlySpan<byte> password,
        ReadOnlySpan<byte> salt,
        int memoryKiB,
        int iterations,
        int parallelism,
        int length,
        ReadOnlySpan<byte> secret = default,
        ReadOnlySpan<byte> associated = default)
        => Compute(TypeD, password, salt, memoryKiB, iterations,
                   parallelism, length, secret, associated);

    public static byte[] Argon2i(
        ReadOnlySpan<byte> password,
        ReadOnlySpan<byte> salt,
        int memoryKiB,
        int iterations,
        int parallelism,
        int length,
        ReadOnlySpan<byte> secret = default,
        ReadOnlySpan<byte> associated = default)
        => Compute(TypeI, password, salt, memoryKiB, iterations,
                   parallelism, length, secret, associated);

    /// <summary>
    /// The memory, iteration count and thread count derived from a PIM for
    /// VeraCrypt's Argon2id header key derivation. A PIM of zero stands for
    /// the default one.
    /// </summary>
    public static (int memoryKiB, int iterations, int parallelism) VeraCryptArgon2Parameters(int pim)
    {
        // A negative PIM is rejected before any arithmetic.
        if (pim < 0)
            throw new ArgumentOutOfRangeException(nameof(pim), "A PIM is never negative.");

        if (pim == 0)
            pim = 12; // Pim.DefaultPim

        // Memory grows by 32 MB per PIM step from 64 MB at PIM 1 and is capped at 1024 MB, reached
        // at PIM 31; the long arithmetic keeps a huge PIM from overflowing. The default PIM 12
        // gives 64 + 11 * 32 = 416 MB.
        long mb = Math.Min(64L + (pim - 1L) * 32L, 1024L);
        // Up to PIM 31 one iteration is added every three steps (PIM 12: 3 + 11 / 3 = 6; PIM 31:
        // 13); beyond that it is one per step, so PIM 32 gives 14.
        long iterations = pim <= 31
            ? 3 + (pim - 1) / 3
            : 13L + (pim - 31L);

        // MB becomes KiB by multiplying by 1024 (416 MB is 425984 KiB); the iteration count is
        // clamped before the int cast, and parallelism is always 1.
        return ((int)(mb * 1024), (int)Math.Min(iterations, int.MaxValue), 1);
    }

    /// <summary>
    /// Feeds a 32-bit integer to the hash as four little-endian bytes.
    /// </summary>
    private static void AppendLe32(Blake2bHash h, int value)
    {
        Span<byte> buffer = stackalloc byte[4];
        BinaryPrimitives.WriteInt32LittleEndian(buffer, value);
        h.Append(buffer);
    }

    /// <summary>
    /// Reads 128 little-endian words from the first 1024 bytes; a shorter span makes Slice throw.
    /// </summary>
    private static void LoadBlock(ReadOnlySpan<byte> bytes, Span<ulong> block)
    {
        for (int i = 0; i < BlockWords; i++)
            block[i] = BinaryPrimitives.ReadUInt64LittleEndian(bytes.Slice(8 * i, 8));
    }

    /// <summary>
    /// H', the variable length hash used to stretch BLAKE2b when the value it
    /// is asked for is longer than the hash itself.
    /// </summary>
    internal static void HPrime(Span<byte> output, ReadOnlySpan<byte> input)
    {
        // Every H' digest is prefixed with the requested output length as a 32-bit little-endian
        // integer, including in the short case below.
        Span<byte> length = stackalloc byte[4];
        BinaryPrimitives.WriteInt32LittleEndian(length, output.Length);

        // Up to 64 bytes a single BLAKE2b call suffices, since HashInto takes output.Length as its
        // digest length.
        if (output.Length <= 64)
        {
            Blake2bHash.HashInto(output, length, input);
            return;
        }

        // r is ceil(length / 32) - 2: r chained hashes of which only the first 32 bytes are kept,
        // plus one final hash sized for the rest. For 1024 bytes r is 30, giving 960 bytes from
        // chained hashes and a final 64-byte digest; for 72 bytes r is 1 and the final digest is
        // 40 bytes.
        int r = (output.Length + 31) / 32 - 2;
        Span<byte> v = stackalloc byte[64];
        Span<byte> next = stackalloc byte[64];

        // The first link hashes the length prefix and the input; every later link hashes only the
        // previous 64-byte value.
        Blake2bHash.HashInto(v, length, input);
        v[..32].CopyTo(output);

        int written = 32;
        for (int i = 2; i <= r; i++)
        {
            // Each link hashes the full 64-byte previous value to 64 bytes, of which only the
            // first half goes to the output.
            Blake2bHash.HashInto(next, v);
            next.CopyTo(v);
            v[..32].CopyTo(output[written..]);
            written += 32;
        }

        // The remaining length, always between 33 and 64 bytes, is the digest length of the final
        // hash, so the output is filled exactly.
        Blake2bHash.HashInto(output[written..], v);
        // The intermediate chain values are wiped from the stack before returning.
        CryptographicOperations.ZeroMemory(v);
        CryptographicOperations.ZeroMemory(next);
    }

    private static void FillSegment(Context ctx, int pass, int lane, int slice)
    {
        var memory = ctx.Memory;

        // Argon2i addresses every segment independently of the data; Argon2id does so only for
        // slices 0 and 1 of the first pass and otherwise reads the previous block like Argon2d.
        bool dataIndependent = ctx.Type == TypeI || (ctx.Type == TypeId && pass == 0 && slice < 2);

        // Scratch blocks shared by NextAddresses and FillBlock; each call overwrites them
        // completely before reading them.
        var input = new ulong[AddressesPerBlock];
        var zero = new ulong[AddressesPerBlock];

        ulong[]? providedAddresses = null;
        ulong[]? providedInput = null;
        if (dataIndependent)
        {
            providedAddresses = new ulong[AddressesPerBlock];
            providedInput = new ulong[AddressesPerBlock];
            // Words 0 to 5 of the generator input are pass, lane, slice, total block count, pass
            // count and type; word 6 is the counter NextAddresses bumps, and the rest stay zero.
            providedInput[0] = (ulong)pass;
            providedInput[1] = (ulong)lane;
            providedInput[2] = (ulong)slice;
            providedInput[3] = (ulong)ctx.BlockCount;
            providedInput[4] = (ulong)ctx.Passes;
            providedInput[5] = (ulong)ctx.Type;
        }

        // In the first slice of the first pass, columns 0 and 1 are skipped: they are not computed
        // here and must already hold their blocks.
        int starting = pass == 0 && slice == 0 ? 2 : 0;

        // Starting at index 2 would miss the index % AddressesPerBlock == 0 check below, so the
        // first address block is generated up front.
        if (dataIndependent && starting != 0)
            NextAddresses(providedAddresses!, providedInput!, input, zero);

        int laneLength = ctx.LaneLength;
        int segment = ctx.SegmentLength;
        // current is the absolute block number in lane-major order: with laneLength 32 and segment
        // 8, lane 1 slice 2 starts at 32 + 16 = 48.
        int current = lane * laneLength + slice * segment + starting;
        int index = starting;

        while (index < segment)
        {
            // Column 0 takes the lane's last column as its predecessor; this only happens after
            // the first pass, since column 0 of pass 0 is never filled here.
            int previous = current % laneLength == 0
                ? current + laneLength - 1
                : current - 1;

            ulong pseudoRandom;
            if (dataIndependent)
            {
                if (index % AddressesPerBlock == 0)
                    NextAddresses(providedAddresses!, providedInput!, input, zero);
                pseudoRandom = providedAddresses![index % AddressesPerBlock];
            }
            else
            {
                // Data-dependent mode takes the first 64-bit word of the previous block.
                pseudoRandom = memory[previous * BlockWords];
            }

            // The high 32 bits choose the lane; the low 32 bits, passed on as J1, choose the
            // column.
            int referenceLane = (int)((pseudoRandom >> 32) % (ulong)ctx.Lanes);
            // The first slice of the first pass always references its own lane, whatever the high
            // bits say.
            if (pass == 0 && slice == 0)
                referenceLane = lane;

            int referenceColumn = IndexAlpha(ctx, pass, slice, index,
                (uint)pseudoRandom, referenceLane == lane);

            // After the first pass the new block is XORed into the old one; in the first pass it
            // overwrites it.
            FillBlock(memory, previous,
                referenceLane * laneLength + referenceColumn,
                current, pass != 0, input, zero);

            index++;
            current++;
        }
    }

    /// <summary>RFC 9106, section 3.4.1.1.</summary>
    private static int IndexAlpha(Context ctx, int pass, int slice, int index, uint j1, bool sameLane)
    {
        int segment = ctx.SegmentLength;
        int laneLength = ctx.LaneLength;

        // The window size counts the finished slices plus, in the own lane, the current segment's
        // blocks before the previous one; the first block of a segment referencing another lane
        // drops the window's last block.
        long referenceAreaSize;
        if (pass == 0)
        {
            if (slice == 0)
            {
                referenceAreaSize = index - 1;
            }
            else if (sameLane)
            {
                referenceAreaSize = (long)slice * segment + index - 1;
            }
            else
            {
                referenceAreaSize = (long)slice * segment + (index == 0 ? -1 : 0);
            }
        }
        else if (sameLane)
        {
            referenceAreaSize = laneLength - segment + index - 1;
        }
        else
        {
            referenceAreaSize = laneLength - segment + (index == 0 ? -1 : 0);
        }

        // Squaring J1 and scaling twice maps it to an offset counted back from the newest block,
        // favouring recent blocks. For a window of 10, J1 = 0 gives y = 0 and relative position 9,
        // the newest; J1 = 0xFFFFFFFF gives y = 9 and position 0, the oldest.
        ulong x = j1 * (ulong)j1 >> 32;
        ulong y = (ulong)referenceAreaSize * x >> 32;
        long relativePosition = referenceAreaSize - 1 - (long)y;

        // After the first pass the window starts at the slice after the current one and wraps past
        // the lane's end, which the modulo folds back. With laneLength 32, segment 8 and slice 1,
        // the start is 16, and a relative position of 20 lands on column 4.
        long startPosition = 0;
        if (pass != 0)
            startPosition = slice == SyncPoints - 1 ? 0 : (long)(slice + 1) * segment;

        return (int)((startPosition + relativePosition) % laneLength);
    }

    /// <summary>The data independent address generator.</summary>
    private static void NextAddresses(ulong[] addresses, ulong[] input, ulong[] r, ulong[] z)
    {
        // Word 6 counts address blocks, so each call yields 128 fresh addresses. The compression
        // runs twice with a zero first operand: z = P(input) ^ input, then addresses = P(z) ^ z.
        input[6]++;
        Permute(input, z);
        for (int i = 0; i < AddressesPerBlock; i++)
            z[i] ^= input[i];

        z.CopyTo(r, 0);
        Permute(r, addresses);
        for (int i = 0; i < AddressesPerBlock; i++)
            addresses[i] ^= r[i];
    }

    /// <summary>
    /// Copies the block into <paramref name="output"/> and applies the block
    /// permutation P there.
    /// </summary>
    private static void Permute(ulong[] source, ulong[] output)
    {
        source.CopyTo(output, 0);
        PermuteInPlace(output);
    }

    /// <summary>
    /// Computes R = previous ^ reference, then the destination becomes P(R) ^ R, or is XORed with
    /// it when withXor is set; r and z are caller-supplied scratch blocks.
    /// </summary>
    private static void FillBlock(ulong[] memory, int previous, int reference, int current, bool withXor, ulong[] r, ulong[] z)
    {
        var left = memory.AsSpan(previous * BlockWords, BlockWords);
        var right = memory.AsSpan(reference * BlockWords, BlockWords);
        var destination = memory.AsSpan(current * BlockWords, BlockWords);

        for (int i = 0; i < BlockWords; i++)
            r[i] = left[i] ^ right[i];

        r.CopyTo(z, 0);
        PermuteInPlace(z);

        if (withXor)
        {
            for (int i = 0; i < BlockWords; i++)
                destination[i] ^= z[i] ^ r[i];
        }
        else
        {
            for (int i = 0; i < BlockWords; i++)
                destination[i] = z[i] ^ r[i];
        }
    }

    private static void PermuteInPlace(ulong[] z)
    {
        // Eight rows of sixteen words.
        for (int i = 0; i < BlockWords / 16; i++)
        {
            int o = 16 * i;
            P(ref z[o], ref z[o + 1], ref z[o + 2], ref z[o + 3],
              ref z[o + 4], ref z[o + 5], ref z[o + 6], ref z[o + 7],
              ref z[o + 8], ref z[o + 9], ref z[o + 10], ref z[o + 11],
              ref z[o + 12], ref z[o + 13], ref z[o + 14], ref z[o + 15]);
        }

        // Eight columns, each made of pairs of adjacent words.
        for (int i = 0; i < BlockWords / 16; i++)
        {
            // Column i takes words 2i and 2i + 1 from each row, so the eight column calls together
            // touch every word exactly once, as the eight row calls did.
            int o = 2 * i;
            P(ref z[o], ref z[o + 1], ref z[o + 16], ref z[o + 17],
              ref z[o + 32], ref z[o + 33], ref z[o + 48], ref z[o + 49],
              ref z[o + 64], ref z[o + 65], ref z[o + 80], ref z[o + 81],
              ref z[o + 96], ref z[o + 97], ref z[o + 112], ref z[o + 113]);
        }
    }

    /// <summary>One round of BLAKE2b restricted to the Argon2 block.</summary>
    [System.Runtime.CompilerServices.MethodImpl(
        System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    private static void P(
        ref ulong v0, ref ulong v1, ref ulong v2, ref ulong v3,
        ref ulong v4, ref ulong v5, ref ulong v6, ref ulong v7,
        ref ulong v8, ref ulong v9, ref ulong v10, ref ulong v11,
        ref ulong v12, ref ulong v13, ref ulong v14, ref ulong v15)
    {
        // Columns first, then diagonals.
        GB(ref v0, ref v4, ref v8, ref v12);
        GB(ref v1, ref v5, ref v9, ref v13);
        GB(ref v2, ref v6, ref v10, ref v14);
        GB(ref v3, ref v7, ref v11, ref v15);
        GB(ref v0, ref v5, ref v10, ref v15);
        GB(ref v1, ref v6, ref v11, ref v12);
        GB(ref v2, ref v7, ref v8, ref v13);
        GB(ref v3, ref v4, ref v9, ref v14);
    }

    /// <summary>
    /// The BLAKE2b quarter round without message words, each addition also
    /// adding twice the product of the low halves of the two words added.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(
        System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    private static void GB(ref ulong a, ref ulong b, ref ulong c, ref ulong d)
    {
        // The leading 2ul makes the multiplication 64-bit, so the product of the two low halves is
        // not truncated to 32 bits before doubling; all sums wrap modulo 2^64.
        a = a + b + 2ul * (uint)a * (uint)b;
        d = System.Numerics.BitOperations.RotateRight(d ^ a, 32);
        c = c + d + 2ul * (uint)c * (uint)d;
        b = System.Numerics.BitOperations.RotateRight(b ^ c, 24);

        a = a + b + 2ul * (uint)a * (uint)b;
        d = System.Numerics.BitOperations.RotateRight(d ^ a, 16);
        c = c + d + 2ul * (uint)c * (uint)d;
        b = System.Numerics.BitOperations.RotateRight(b ^ c, 63);
    }

    /// <summary>
    /// Per-computation state handed to every segment fill: the shared memory array and its geometry
    /// in blocks, plus the type and pass count that go into the address generator input.
    /// </summary>
    private sealed class Context
    {
        public readonly ulong[] Memory;
        public readonly int Type;
        public readonly int Passes;
        public readonly int Lanes;
        public readonly int SegmentLength;
        public readonly int LaneLength;
        public readonly int BlockCount;

        public Context(ulong[] memory, int type, int passes, int lanes,
            int segmentLength, int laneLength, int blockCount)
        {
            Memory = memory;
            Type = type;
            Passes = passes;
            Lanes = lanes;
            SegmentLength = segmentLength;
            LaneLength = laneLength;
            BlockCount = blockCount;
        }
    }
}
