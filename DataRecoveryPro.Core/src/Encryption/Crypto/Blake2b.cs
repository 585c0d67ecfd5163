/*
 * Describes BLAKE2b to the hash abstraction and hands out Blake2bHash instances of a fixed digest
 * length, keyed or not.
 */
using System;
using System.Buffers.Binary;
using System.Numerics;

namespace DataRecoveryPro.Core.Encryption.Crypto;

/// <summary>
/// BLAKE2b (RFC 7693), with a digest of 1 to 64 bytes.
/// </summary>
public sealed class Blake2b : HashAlgorithmSpec
{
    public static readonly Blake2b Blake2b512 = new(64);

    private readonly int _outputSize;

    public Blake2b(int outputSize = 64)
    {
        // Digest lengths outside 1 to 64 bytes are rejected before any hash object exists.
        if (outputSize is < 1 or > Blake2bHash.MaxOutputSize)
            throw new ArgumentOutOfRangeException(nameof(outputSize), "BLAKE2b gives 1 to 64 bytes.");

        _outputSize = outputSize;
    }

    /// <summary>
    /// Only the 64-byte digest gets the 512 name; others are named by bit length, so 32 bytes gives
    /// BLAKE2b-256.
    /// </summary>
    public override string Name =>
        _outputSize == Blake2bHash.MaxOutputSize
            ? "BLAKE2b-512"
            : $"BLAKE2b-{_outputSize * 8}";

    public override int OutputSize => _outputSize;

    public override int BlockSize => 128;

    public override IIncrementalHash Create() => new Blake2bHash(_outputSize);

    /// <summary>A keyed instance.</summary>
    public IIncrementalHash CreateKeyed(ReadOnlySpan<byte> key) => new Blake2bHash(_outputSize, key);
}
