using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Digests;

namespace DataRecoveryPro.Core.Encryption.Crypto;

/// <summary>
/// Streebog (GOST R 34.11-2012) as an <see cref="IIncrementalHash"/>: BouncyCastle's digest,
/// with the 512-bit or, when <c>short256</c> is set, the 256-bit output.
/// </summary>
internal sealed class StreebogHash(bool short256) : IIncrementalHash
{
    private readonly IDigest _digest = short256 ? new Gost3411_2012_256Digest() : new Gost3411_2012_512Digest();

    public int OutputSize => _digest.GetDigestSize();

    public void Append(ReadOnlySpan<byte> data) => _digest.BlockUpdate(data);

    public void FinishInto(Span<byte> output)
    {
        if (output.Length < OutputSize)
            throw new ArgumentException("The output is shorter than the digest.", nameof(output));
        _digest.DoFinal(output);
    }

    public byte[] Finish()
    {
        var hash = new byte[OutputSize];
        _digest.DoFinal(hash, 0);
        return hash;
    }
}
