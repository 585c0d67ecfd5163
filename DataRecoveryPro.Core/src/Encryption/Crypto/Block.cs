namespace DataRecoveryPro.Core.Encryption.Crypto;

/// <summary>One hash geometry - name, digest size, block size - and its incremental hash.</summary>
public abstract class HashAlgorithmSpec
{
    /// <summary>The algorithm's name.</summary>
    public abstract string Name { get; }
    /// <summary>The digest size in bytes.</summary>
    public abstract int OutputSize { get; }
    /// <summary>The compression block size in bytes - the HMAC block length.</summary>
    public abstract int BlockSize { get; }

    /// <summary>A fresh incremental hash of this geometry.</summary>
    public abstract IIncrementalHash Create();

    /// <summary>One-shot digest.</summary>
    public byte[] Hash(ReadOnlySpan<byte> data)
    {
        // Each call builds a fresh state, so concurrent one-shot digests share nothing.
        var hash = Create();
        hash.Append(data);
        return hash.Finish();
    }
}

/// <summary>RIPEMD-160, backed by its own incremental hash.</summary>
public sealed class Ripemd160 : HashAlgorithmSpec
{
    public static readonly Ripemd160 Instance = new();
    public override string Name => "RIPEMD-160";
    public override int OutputSize => 20;
    /// <summary>
    /// 64 is the RIPEMD-160 compression block; HMAC pads its key to this length.
    /// </summary>
    public override int BlockSize => 64;
    public override IIncrementalHash Create() => new Ripemd160Hash();
}
