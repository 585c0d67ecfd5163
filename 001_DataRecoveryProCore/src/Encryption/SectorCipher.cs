using System.Security.Cryptography;
using DataRecoveryPro.Core.Encryption.Crypto;

namespace DataRecoveryPro.Core.Encryption;

/// <summary>
/// Decrypts sectors using LUKS's cipher specification  -  such as
/// <c>aes-xts-plain64</c>, <c>aes-cbc-essiv:sha256</c>.
/// </summary>
internal sealed class SectorCipher : IDisposable
{
    /// <summary>
    /// The ciphers LUKS volumes use, by name.
    /// </summary>
    internal static readonly Dictionary<string, Func<byte[], IBlockCipher>> Ciphers =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["aes"]      = static k => new AesBlockCipher(k),
            ["serpent"]  = static k => new SerpentCipher(k),
            ["twofish"]  = static k => new TwofishCipher(k),
            ["camellia"] = static k => new CamelliaCipher(k),
        };

    private readonly XtsMode?      _xts;
    private readonly IBlockCipher? _cbc;
    private readonly IBlockCipher?      _essiv;
    private readonly string       _iv;

    private SectorCipher(XtsMode? xts, IBlockCipher? cbc, IBlockCipher? essiv, string iv)
    {
        _xts = xts; _cbc = cbc; _essiv = essiv; _iv = iv;
    }

    /// <summary>Creates a decryptor from a LUKS <c>&lt;cipher&gt;-&lt;mode&gt;-&lt;ivmode&gt;</c> spec.</summary>
    public static SectorCipher Create(string spec, byte[] key)
    {
        // Split caps at three parts, so an IV mode such as essiv:sha256 stays whole even if it
        // contains a dash.
        string[] parts = spec.ToLowerInvariant().Split('-', 3);
        if (parts.Length < 2 || !Ciphers.TryGetValue(parts[0], out var create))
        {
            throw new NotSupportedException($"The LUKS cipher '{spec}' is not supported.");
        }
        // A spec with no IV part falls back to plain.
        string mode = parts[1], iv = parts.Length > 2 ? parts[2] : "plain";

        switch (mode)
        {
            case "xts":
            {
                // XTS keys are two equal halves: a 64-byte key gives a 32-byte data key and a
                // 32-byte tweak key.
                int half = key.Length / 2;
                return new SectorCipher(
                    new XtsMode(create(key[..half]), create(key[half..])), null, null, iv);
            }

            case "cbc":
            {
                // ESSIV derives the IV-generating cipher from a hash of the
                // volume key.
                IBlockCipher? essiv = null;
                if (iv.StartsWith("essiv:", StringComparison.Ordinal))
                {
                    // Drops the six-character "essiv:" prefix, leaving the hash name.
                    string hash = iv[6..];
                    // SHA-512 is cut to 32 bytes so the ESSIV key stays within the cipher's
                    // largest key size.
                    byte[] salt = hash switch
                    {
                        "sha256" => SHA256.HashData(key),
                        "sha1"   => SHA1.HashData(key),
                        "sha512" => SHA512.HashData(key)[..32],
                        _        => throw new NotSupportedException($"ESSIV hash '{hash}' is not supported."),
                    };
                    essiv = create(salt);
                    // The salt is the cipher's key material, so it is wiped once the cipher holds
                    // it.
                    CryptographicOperations.ZeroMemory(salt);
                }
                // Only CBC gets an ESSIV cipher; XTS builds its own tweak from the sector number.
                return new SectorCipher(null, create(key), essiv, iv);
            }

            default:
                throw new NotSupportedException($"The LUKS cipher mode '{mode}' is not supported.");
        }
    }

    public void Dispose()
    {
        _xts?.Dispose();
        this._cbc?.Dispose();
        _essiv?.Dispose();
    }
}
