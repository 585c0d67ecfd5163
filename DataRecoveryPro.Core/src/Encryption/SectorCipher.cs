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

    /// <summary>
    /// Decrypts one sector in place. <paramref name="sector"/> is the sector's number as the IV
    /// mode counts it (plain: its low 32 bits; plain64 and essiv: all 64).
    /// </summary>
    public void Decrypt(Span<byte> data, long sector)
    {
        Span<byte> iv = stackalloc byte[16];
        Iv(iv, sector);

        if (_xts is not null)
        {
            _xts.Decrypt(data, System.Buffers.Binary.BinaryPrimitives.ReadUInt128LittleEndian(iv));
            return;
        }

        // CBC: each block is decrypted, then XORed with the previous ciphertext block (the IV for
        // the first).
        Span<byte> previous = stackalloc byte[16];
        Span<byte> current = stackalloc byte[16];
        iv.CopyTo(previous);
        for (int o = 0; o + 16 <= data.Length; o += 16)
        {
            var block = data.Slice(o, 16);
            block.CopyTo(current);
            _cbc!.DecryptBlocks(block);
            for (int i = 0; i < 16; i++) block[i] ^= previous[i];
            current.CopyTo(previous);
        }
    }

    /// <summary>The 16-byte IV (or XTS tweak) the IV mode gives for a sector.</summary>
    private void Iv(Span<byte> iv, long sector)
    {
        iv.Clear();
        string mode = _iv.Split(':', 2)[0];
        switch (mode)
        {
            case "plain":
                System.Buffers.Binary.BinaryPrimitives.WriteUInt32LittleEndian(iv, (uint)sector);
                break;
            case "plain64":
                System.Buffers.Binary.BinaryPrimitives.WriteUInt64LittleEndian(iv, (ulong)sector);
                break;
            case "plain64be":
                System.Buffers.Binary.BinaryPrimitives.WriteUInt64BigEndian(iv[8..], (ulong)sector);
                break;
            case "essiv":
                // ESSIV: the 64-bit sector number encrypted under the hash of the volume key.
                System.Buffers.Binary.BinaryPrimitives.WriteUInt64LittleEndian(iv, (ulong)sector);
                _essiv!.EncryptBlocks(iv);
                break;
            case "null":
                break;
            default:
                throw new NotSupportedException($"The LUKS IV mode '{_iv}' is not supported.");
        }
    }

    public void Dispose()
    {
        _xts?.Dispose();
        this._cbc?.Dispose();
        _essiv?.Dispose();
    }
}
