/*
 * Describes two Streebog hash variants with 64-byte and 32-byte output, both with a 64-byte block.
 * Each Create returns a new StreebogHash whose flag is true only for the 32-byte variant.
 */
namespace DataRecoveryPro.Core.Encryption.Crypto;

/// <summary>
/// Streebog (GOST R 34.11-2012) hash, 512-bit output variant, with a
/// 64-byte block.
/// </summary>
public sealed class Streebog512 : HashAlgorithmSpec
{
    /// <summary>
    /// One shared instance per variant.
    /// </summary>
    public static readonly Streebog512 Instance = new();

    public override string Name => "Streebog";
    public override int OutputSize => 64;
    public override int BlockSize => 64;
    public override IIncrementalHash Create() => new StreebogHash(false);
}

public sealed class Streebog256 : HashAlgorithmSpec
{
    public static readonly Streebog256 Instance = new();

    public override string Name => "Streebog-256";
    public override int OutputSize => 32;
    public override int BlockSize => 64;
    public override IIncrementalHash Create() => new StreebogHash(true);
}
