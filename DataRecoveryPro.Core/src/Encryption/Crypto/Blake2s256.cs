using System.Buffers.Binary;
using System.Numerics;

namespace DataRecoveryPro.Core.Encryption.Crypto;

/// <summary>
/// BLAKE2s, the 32 bit sibling of <see cref="Blake2b"/>: 10 rounds over a
/// 64-byte block, and a 32-byte digest which is also the longest one.
/// </summary>
public sealed class Blake2s256 : HashAlgorithmSpec
{
    /// <summary>
    /// The 32-byte digest is the longest BLAKE2s allows.
    /// </summary>
    public static readonly Blake2s256 Instance = new();

    public override string Name => "BLAKE2s-256";

    public override int OutputSize => 32;

    public override int BlockSize => 64;

    public override IIncrementalHash Create() => new Blake2sHash(32);
}
