using System;
using System.Buffers.Binary;
using System.Security.Cryptography;

namespace DataRecoveryPro.Core.Encryption.Crypto;

public static partial class Argon2
{
    /// <summary>
    /// One Argon2 computation (RFC 9106, section 3.2): H0 from the parameters, the first two
    /// blocks of every lane from H0, the passes over the memory, and the tag from the XOR of the
    /// lanes' last blocks.
    /// </summary>
    private static byte[] Compute(int type, ReadOnlySpan<byte> password, ReadOnlySpan<byte> salt,
        int memoryKiB, int iterations, int parallelism, int length,
        ReadOnlySpan<byte> secret, ReadOnlySpan<byte> associated)
    {
        if (parallelism < 1 || parallelism > 0xFF_FFFF)
            throw new ArgumentOutOfRangeException(nameof(parallelism));
        if (iterations < 1)
            throw new ArgumentOutOfRangeException(nameof(iterations));
        if (length < 4)
            throw new ArgumentOutOfRangeException(nameof(length), "Argon2 gives at least 4 bytes.");
        if (memoryKiB < 8 * parallelism)
            throw new ArgumentOutOfRangeException(nameof(memoryKiB), "Argon2 needs at least 8 KiB per lane.");

        // H0 = BLAKE2b-512 over the parameters and inputs, each input preceded by its length.
        Span<byte> h0 = stackalloc byte[64 + 8];
        var h = new Blake2bHash(64);
        AppendLe32(h, parallelism);
        AppendLe32(h, length);
        AppendLe32(h, memoryKiB);
        AppendLe32(h, iterations);
        AppendLe32(h, Version);
        AppendLe32(h, type);
        AppendLe32(h, password.Length);
        h.Append(password);
        AppendLe32(h, salt.Length);
        h.Append(salt);
        AppendLe32(h, secret.Length);
        h.Append(secret);
        AppendLe32(h, associated.Length);
        h.Append(associated);
        h.FinishInto(h0[..64]);

        // The memory is rounded down to a multiple of 4 blocks per lane.
        int segmentLength = memoryKiB / (SyncPoints * parallelism);
        int laneLength = segmentLength * SyncPoints;
        int blockCount = laneLength * parallelism;
        var memory = new ulong[(long)blockCount * BlockWords];
        var ctx = new Context(memory, type, iterations, parallelism, segmentLength, laneLength, blockCount);

        var block = new byte[1024];
        try
        {
            for (int lane = 0; lane < parallelism; lane++)
            {
                for (int column = 0; column < 2; column++)
                {
                    // B[lane][column] = H'(H0 || LE32(column) || LE32(lane)).
                    BinaryPrimitives.WriteInt32LittleEndian(h0.Slice(64, 4), column);
                    BinaryPrimitives.WriteInt32LittleEndian(h0.Slice(68, 4), lane);
                    HPrime(block, h0);
                    LoadBlock(block, memory.AsSpan((lane * laneLength + column) * BlockWords, BlockWords));
                }
            }

            for (int pass = 0; pass < iterations; pass++)
                for (int slice = 0; slice < SyncPoints; slice++)
                    for (int lane = 0; lane < parallelism; lane++)
                        FillSegment(ctx, pass, lane, slice);

            // C = XOR of the last block of every lane; the tag is H'(C).
            var final = new ulong[BlockWords];
            for (int lane = 0; lane < parallelism; lane++)
            {
                var last = memory.AsSpan(((lane + 1) * laneLength - 1) * BlockWords, BlockWords);
                for (int i = 0; i < BlockWords; i++) final[i] ^= last[i];
            }
            for (int i = 0; i < BlockWords; i++)
                BinaryPrimitives.WriteUInt64LittleEndian(block.AsSpan(8 * i, 8), final[i]);

            var tag = new byte[length];
            HPrime(tag, block);
            return tag;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(block);
            CryptographicOperations.ZeroMemory(h0);
            Array.Clear(memory);
        }
    }
}
