using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using DataRecoveryPro.Core.Devices;
using DataRecoveryPro.Core.Encryption.Crypto;

namespace DataRecoveryPro.Core.Encryption;

/// <summary>
/// VeraCrypt and TrueCrypt volumes. They have no plaintext header: the first 512 bytes are a
/// 64-byte salt and 448 bytes that decrypt, under a key derived from the password, to a header
/// starting "VERA" (or "TRUE") with two checksums. Each of the four header copies (normal,
/// hidden, and their backups at the end) is tried with every key derivation and cipher until
/// one decrypts; its master key then reads the data area, XTS sector by sector.
/// </summary>
public static class VeraCryptVolume
{
    private const int HeaderSize = 512;
    private const int SaltSize = 64;
    private const int KeyMaterial = 192;

    /// <summary>The key derivations a volume may have been made with, in the order they are tried.</summary>
    public static IReadOnlyList<string> KeyDerivationNames { get; } =
        ["SHA-512", "SHA-256", "Whirlpool", "BLAKE2s-256", "Streebog", "Argon2"];

    /// <summary>The ciphers, each a cascade of block ciphers applied first to last when encrypting.</summary>
    internal static readonly (string Name, string[] Chain)[] Ciphers =
    [
        ("AES", ["aes"]),
        ("Serpent", ["serpent"]),
        ("Twofish", ["twofish"]),
        ("Camellia", ["camellia"]),
        ("AES-Twofish", ["twofish", "aes"]),
        ("AES-Twofish-Serpent", ["serpent", "twofish", "aes"]),
        ("Serpent-AES", ["aes", "serpent"]),
        ("Serpent-Twofish-AES", ["aes", "twofish", "serpent"]),
        ("Twofish-Serpent", ["serpent", "twofish"]),
    ];

    /// <summary>The key-ring id under which a volume's header key is held for this session.</summary>
    public static string KeyRingId(ISectorReader reader) => $"veracrypt:{reader.DevicePath}|{reader.Length}";

    /// <summary>The decrypted header of a volume.</summary>
    internal sealed record Header(int Slot, int Cipher, byte[] MasterKey, long DataOffset, long DataLength, bool TrueCrypt);

    /// <summary>
    /// Tries the password on the volume's headers. Null when nothing decrypts: a wrong password,
    /// PIM or keyfile, or no VeraCrypt volume here. On success the header key goes on the key ring.
    /// </summary>
    public static VeraCryptReader? TryUnlock(ISectorReader reader, string password, VeraCryptOptions options,
        CancellationToken cancellation = default)
    {
        ArgumentNullException.ThrowIfNull(reader);
        ArgumentNullException.ThrowIfNull(options);
        var typed = Encoding.UTF8.GetBytes(password);
        var secret = VeraCryptKeyfiles.Apply(typed, options.Keyfiles);
        try
        {
            var derivations = options.Hash is { } only
                ? KeyDerivationNames.Where(n => n.Equals(only, StringComparison.OrdinalIgnoreCase)).ToList()
                : KeyDerivationNames.ToList();
            for (int slot = 0; slot < 4; slot++)
            {
                var raw = HeaderAt(reader, slot);
                if (raw is null) continue;
                foreach (var name in derivations)
                {
                    foreach (bool trueCrypt in options.TrueCrypt ? new[] { false, true } : [false])
                    {
                        cancellation.ThrowIfCancellationRequested();
                        var headerKey = Derive(name, secret, raw.AsSpan(0, SaltSize), options.Pim, trueCrypt);
                        if (headerKey is null) continue;
                        var header = Decrypt(reader, raw, headerKey, slot, trueCrypt);
                        if (header is null) { CryptographicOperations.ZeroMemory(headerKey); continue; }
                        uint method = (uint)(slot << 8 | header.Cipher | (trueCrypt ? 0x10000 : 0));
                        KeyRing.Put(KeyRingId(reader), method, headerKey,
                            options.Keyfiles.Count > 0 ? UnlockedWith.PasswordAndKeyFile : UnlockedWith.Password,
                            trueCrypt ? "TrueCrypt" : "VeraCrypt");
                        CryptographicOperations.ZeroMemory(headerKey);
                        return new VeraCryptReader(reader, header);
                    }
                }
            }
            return null;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(typed);
            CryptographicOperations.ZeroMemory(secret);
        }
    }

    /// <summary>The volume read with the header key this session already holds for it, or null.</summary>
    public static VeraCryptReader? OpenWithKnownKey(ISectorReader reader)
    {
        ArgumentNullException.ThrowIfNull(reader);
        if (!KeyRing.TryGet(KeyRingId(reader), out uint method, out var headerKey, out _)) return null;
        try
        {
            int slot = (int)(method >> 8) & 0xFF;
            var raw = HeaderAt(reader, slot);
            var header = raw is null ? null : Decrypt(reader, raw, headerKey, slot, (method & 0x10000) != 0);
            return header is null ? null : new VeraCryptReader(reader, header);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(headerKey);
        }
    }

    /// <summary>Header copies: 0 at the start, 1 the hidden one at 64 KiB, 2 and 3 their backups at the end.</summary>
    private static byte[]? HeaderAt(ISectorReader reader, int slot)
    {
        long at = slot switch
        {
            0 => 0,
            1 => 65536,
            2 => reader.Length - 131072,
            _ => reader.Length - 65536,
        };
        if (at < 0 || at + HeaderSize > reader.Length || (slot >= 2 && reader.Length < 4 * 65536)) return null;
        var raw = reader.Read(at, HeaderSize);
        return raw.Length == HeaderSize ? raw : null;
    }

    /// <summary>The 192-byte header key: PBKDF2 with the named hash and VeraCrypt's (or TrueCrypt's) iteration count,
    /// or VeraCrypt's Argon2id with the memory and passes its PIM gives.</summary>
    internal static byte[]? Derive(string name, byte[] password, ReadOnlySpan<byte> salt, int pim, bool trueCrypt)
    {
        if (name == "Argon2")
        {
            if (trueCrypt) return null;
            // No PIM given (negative) is the default one, which Argon2 takes as zero.
            var (memoryKiB, passes, lanes) = Argon2.VeraCryptArgon2Parameters(Math.Max(pim, 0));
            return Argon2.Argon2id(password, salt, memoryKiB, passes, lanes, Argon2.VeraCryptArgon2KeyLength);
        }
        int iterations = trueCrypt
            ? name switch { "SHA-512" or "Whirlpool" => 1000, _ => 0 }
            : pim > 0 ? 15000 + pim * 1000 : 500000;
        if (iterations == 0) return null;
        return name switch
        {
            "SHA-512" => Rfc2898DeriveBytes.Pbkdf2(password, salt.ToArray(), iterations, HashAlgorithmName.SHA512, KeyMaterial),
            "SHA-256" => Rfc2898DeriveBytes.Pbkdf2(password, salt.ToArray(), iterations, HashAlgorithmName.SHA256, KeyMaterial),
            "Whirlpool" => Pbkdf2.Derive(Whirlpool.Instance, password, salt, iterations, KeyMaterial),
            "BLAKE2s-256" => Pbkdf2.Derive(Blake2s256.Instance, password, salt, iterations, KeyMaterial),
            "Streebog" => Pbkdf2.Derive(Streebog512.Instance, password, salt, iterations, KeyMaterial),
            _ => null,
        };
    }

    /// <summary>The header decrypted with each cipher in turn; the first whose magic and checksums hold.</summary>
    private static Header? Decrypt(ISectorReader reader, byte[] raw, byte[] headerKey, int slot, bool trueCrypt)
    {
        for (int c = 0; c < Ciphers.Length; c++)
        {
            var body = raw[SaltSize..];
            using (var xts = Cascade(c, headerKey))
                xts.Decrypt(body, 0);
            try
            {
                var magic = Encoding.ASCII.GetString(body, 0, 4);
                if (magic != (trueCrypt ? "TRUE" : "VERA")) continue;
                // CRC-32 of the master key area (header bytes 256..511) at 72, and of bytes 64..251 at 252.
                if (BinaryPrimitives.ReadUInt32BigEndian(body.AsSpan(8)) != Crc32(body.AsSpan(256 - SaltSize, 256))) continue;
                if (BinaryPrimitives.ReadUInt32BigEndian(body.AsSpan(252 - SaltSize)) != Crc32(body.AsSpan(0, 252 - SaltSize))) continue;
                long offset = (long)BinaryPrimitives.ReadUInt64BigEndian(body.AsSpan(108 - SaltSize));
                long length = (long)BinaryPrimitives.ReadUInt64BigEndian(body.AsSpan(116 - SaltSize));
                if (length <= 0 || offset < 0) continue;
                // A hidden volume's data area is named relative to the whole container.
                if (offset + length > reader.Length) continue;
                return new Header(slot, c, body.AsSpan(256 - SaltSize, 64 * Ciphers[c].Chain.Length * 2).ToArray(),
                    offset, length, trueCrypt);
            }
            finally
            {
                CryptographicOperations.ZeroMemory(body);
            }
        }
        return null;
    }

    /// <summary>
    /// The XTS cascade for cipher <paramref name="cipher"/> from key material laid out as VeraCrypt
    /// does: every cipher's primary key in chain order, then every cipher's secondary key.
    /// </summary>
    internal static XtsCascade Cascade(int cipher, byte[] key)
    {
        var chain = Ciphers[cipher].Chain;
        int n = chain.Length;
        var stages = new XtsMode[n];
        for (int i = 0; i < n; i++)
        {
            var create = SectorCipher.Ciphers[chain[i]];
            stages[i] = new XtsMode(create(key[(32 * i)..(32 * i + 32)]), create(key[(32 * (n + i))..(32 * (n + i) + 32)]));
        }
        return new XtsCascade(stages);
    }

    private static uint Crc32(ReadOnlySpan<byte> data) => Repair.Archives.Crc32.Compute(data);

    /// <summary>A chain of XTS stages: encryption ran them first to last, so decryption runs them last to first.</summary>
    internal sealed class XtsCascade(XtsMode[] stages) : IDisposable
    {
        public void Decrypt(Span<byte> unit, UInt128 number)
        {
            for (int i = stages.Length - 1; i >= 0; i--) stages[i].Decrypt(unit, number);
        }

        public void Dispose()
        {
            foreach (var stage in stages) stage.Dispose();
        }
    }
}
