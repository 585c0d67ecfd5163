using System;
using System.Buffers.Binary;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using DataRecoveryPro.Core.Diagnostics;
using DataRecoveryPro.Core.Preview;

namespace DataRecoveryPro.Core.Encryption;

/// <summary>
/// Decrypts the modern Office encryption wrapper: a compound file holding an
/// <c>EncryptionInfo</c> stream and an <c>EncryptedPackage</c> stream. That is
/// not ZIP ciphertext — it is the same DOCX/XLSX/PPTX with its <c>[Content_Types]</c>
/// (and everything else) encrypted inside a CFB, which is why every detector
/// reports it as unrecognised data.
///
/// <para>Two schemes occur. "Standard" encryption (CryptoAPI) is what Office 2007
/// produced and what older tools still emit: AES-ECB under a key an iterated
/// SHA-1 derives from the password, with the key confirmed by an encrypted SHA-1
/// verifier. "Agile" encryption (Office 2010 and all current versions) is
/// described by an embedded XML block: a per-block, per-segment iterated hash
/// (reduced with the block key through the MS-OFFCRYPTO password hash function),
/// an AES-CBC verifier/key-blob layer, and segmented AES-CBC package data with
/// per-segment IVs. Both are implemented from the published algorithms; nothing
/// here guesses keys. Once the package decrypts to the ordinary office ZIP, the
/// existing preview/extraction path produces the files, images and text — no
/// value is fabricated.</para>
/// </summary>
public static class OfficeEncryption
{
    // Block keys MS-OFFCRYPTO uses to derive the verifier and key-value keys
    // from the iterated password hash.
    private static ReadOnlySpan<byte> VerifierInputBlock => new byte[] { 0xFE, 0xA7, 0xD2, 0x76, 0x3B, 0x4B, 0x9E, 0x79 };
    private static ReadOnlySpan<byte> VerifierValueBlock => new byte[] { 0xD7, 0xAA, 0x0F, 0x6D, 0x30, 0x61, 0x34, 0x4E };
    private static ReadOnlySpan<byte> KeyValueBlock => new byte[] { 0x14, 0x6E, 0x0B, 0xE7, 0xAB, 0xAC, 0xD0, 0xD6 };

    /// <summary>
    /// A 256 MiB ceiling on decrypted output bounds memory use for a single document.
    /// </summary>
    private const long MaxPackage = 256L << 20;
    // MS-OFFCRYPTO's segment size for package decryption. The same value appears
    // to every implementation; it is not negotiable data, it is the format.
    private const int Segment = 4096;

    public static OfficeEncryptionKind KindOf(byte[] data)
    {
        if (!CompoundFile.LooksLikeOne(data) || CompoundFile.Open(data) is not { } cfb)
            return OfficeEncryptionKind.None;
        if (!cfb.Has("EncryptionInfo") || !cfb.Has("EncryptedPackage"))
            return OfficeEncryptionKind.None;
        // The info stream is capped at 1 MiB. A missing or truncated header still counts as
        // encrypted, only not openable.
        byte[]? info = cfb.Read("EncryptionInfo", 1 << 20);
        if (info == null || info.Length < 8) return OfficeEncryptionKind.Other;
        return KindOfInfo(info);
    }

    private static OfficeEncryptionKind KindOfInfo(ReadOnlySpan<byte> info)
    {
        ushort major = BinaryPrimitives.ReadUInt16LittleEndian(info);
        ushort minor = BinaryPrimitives.ReadUInt16LittleEndian(info[2..]);
        if (major == 4 && minor == 4) return OfficeEncryptionKind.Agile;
        // Versions 2, 3 and 4 with minor version 2 share the standard header layout; only the
        // flags decide whether it is opened.
        if (major is 2 or 3 or 4 && minor == 2)
        {
            // External (AD RMS) and non-AES standard schemes are not opened;
            // admit the rest.
            uint flags = BinaryPrimitives.ReadUInt32LittleEndian(info[4..]);
            const uint fCryptoAPI = 0x00000004;
            const uint fExternal = 0x00000010;
            const uint fAES = 0x00000020;
            // CryptoAPI and AES must both be set and External must be clear; any other combination
            // is reported as Other rather than None.
            if ((flags & fCryptoAPI) == 0 || (flags & fAES) == 0 || (flags & fExternal) != 0)
                return OfficeEncryptionKind.Other;
            return OfficeEncryptionKind.Standard;
        }
        return OfficeEncryptionKind.Other;
    }

    /// <summary>
    /// Returns the decrypted office package (the inner ZIP), or null when the
    /// file is not password-encrypted or the password is wrong. Encrypted but
    /// not the wrapper shape we recognised yields null as well — partial output
    /// is never fabricated.
    /// </summary>
    public static byte[]? Decrypt(byte[] data, string password)
    {
        ArgumentNullException.ThrowIfNull(data); ArgumentNullException.ThrowIfNull(password);
        if (!CompoundFile.LooksLikeOne(data) || CompoundFile.Open(data) is not { } cfb) return null;
        byte[]? info = cfb.Read("EncryptionInfo", 1 << 20);
        if (info == null || info.Length < 8) return null;
        // The cap allows for the 8-byte size prefix ahead of the maximum package.
        byte[]? package = cfb.Read("EncryptedPackage", MaxPackage + 8);
        if (package == null || package.Length < 8) return null;
        try
        {
            return KindOfInfo(info) switch
            {
                OfficeEncryptionKind.Standard => DecryptStandard(info, package, password),
                OfficeEncryptionKind.Agile => DecryptAgile(info, package, password),
                _ => null
            };
        }
        // Malformed or adversarial wrapper content yields "no", never a crash
        // or a guessed key.
        catch (Exception ex) when (ex is FormatException or CryptographicException
                                       or ArgumentException or System.Xml.XmlException
                                       or System.IO.InvalidDataException or IndexOutOfRangeException
                                       or NullReferenceException or OverflowException)
        { AuditLog.Debug("office-crypto", $"Encrypted Office package not opened: {ex.GetType().Name}: {ex.Message}"); return null; }
    }

    // -------------------------------------------------------- Agile (XML)
    private sealed record Params(int KeyBits, int BlockSize, int HashSize, string Hash,
                                 string Cipher, string Chaining, byte[] Salt);

    private static Params ParamsOf(XElement e) => new(
        (int)e.Attribute("keyBits")!, (int)e.Attribute("blockSize")!, (int)e.Attribute("hashSize")!,
        (string)e.Attribute("hashAlgorithm")!, (string)e.Attribute("cipherAlgorithm")!,
        (string)e.Attribute("cipherChaining")!,
        Convert.FromBase64String((string)e.Attribute("saltValue")!));

    private static byte[]? DecryptAgile(byte[] info, byte[] package, string password)
    {
        // The XML begins after the 8-byte version and flags header. A leading BOM is stripped
        // because XDocument.Parse rejects it in string form.
        XDocument doc = XDocument.Parse(Encoding.UTF8.GetString(info, 8, info.Length - 8).TrimStart('\uFEFF'));
        XNamespace ns = "http://schemas.microsoft.com/office/2006/encryption";
        XNamespace pns = "http://schemas.microsoft.com/office/2006/keyEncryptor/password";
        Params data = ParamsOf(doc.Root!.Element(ns + "keyData")!);
        XElement? ek = doc.Root.Descendants(pns + "encryptedKey").FirstOrDefault();
        if (ek == null) return null;
        Params key = ParamsOf(ek);
        // IsAes also pins the block size to 16, which the segment rounding and the AesCbc trimming
        // rely on.
        if (!IsAes(key) || !IsAes(data)) return null; // RC2/3DES variants not supported
        int spin = (int)ek.Attribute("spinCount")!;
        // The spin count comes from the file. Capping it bounds the CPU time a single candidate
        // password can cost.
        if (spin is < 0 or > 10_000_000) return null; // refuse pathological work factors
        byte[] h = IteratedHash(key.Hash, key.Salt, password, spin);
        // All three password-encryptor blobs use the encryptor salt, padded to the block size, as
        // the IV. Only the block key differs between them.
        byte[] verifierInput = AesCbc(KeyFor(key, h, VerifierInputBlock), Pad(key.Salt, key.BlockSize),
            Convert.FromBase64String((string)ek.Attribute("encryptedVerifierHashInput")!));
        byte[] verifierValue = AesCbc(KeyFor(key, h, VerifierValueBlock), Pad(key.Salt, key.BlockSize),
            Convert.FromBase64String((string)ek.Attribute("encryptedVerifierHashValue")!));
        // The verifier hash is computed over the first salt-length bytes of the decrypted input
        // only, because the decrypted buffer is padded out to whole blocks. Both sides are cut to
        // hashSize so the comparison runs over digest bytes alone.
        bool verified = CryptographicOperations.FixedTimeEquals(
            HashOf(key.Hash, verifierInput.AsSpan(0, Math.Min(verifierInput.Length, key.Salt.Length))).AsSpan(0, key.HashSize),
            verifierValue.AsSpan(0, key.HashSize));
        CryptographicOperations.ZeroMemory(verifierInput);   // plaintext seed never lingers
        // The iterated hash is wiped on a wrong password too, because it was derived from the
        // password.
        if (!verified) { CryptographicOperations.ZeroMemory(h); return null; }
        byte[] keyValue = AesCbc(KeyFor(key, h, KeyValueBlock), Pad(key.Salt, key.BlockSize),
            Convert.FromBase64String((string)ek.Attribute("encryptedKeyValue")!));
        CryptographicOperations.ZeroMemory(h);
        // The decrypted key blob is block-padded. The package key is its first keyBits/8 bytes,
        // taken from keyData rather than from the encryptor parameters.
        byte[] packageKey = keyValue[..(data.KeyBits / 8)];
        CryptographicOperations.ZeroMemory(keyValue);
        try
        {
            long totalSize = (long)BinaryPrimitives.ReadUInt64LittleEndian(package);
            // The declared plaintext size must fit both the hard cap and the ciphertext actually
            // present after the 8-byte size prefix.
            if (totalSize is < 0 or > MaxPackage || totalSize > package.Length - 8) return null;
            byte[] output = new byte[totalSize];
            using Aes aes = Aes.Create();
            aes.Key = packageKey;
            long remaining = totalSize, produced = 0;
            uint block = 0;
            while (remaining > 0)
            {
                // Each segment is at most 4096 bytes of ciphertext, and fewer only at the tail of
                // the stream; rounding down to whole cipher blocks keeps PaddingMode.None valid.
                // For example, 10,000 stored bytes give segments of 4096, 4096 and 1808.
                int n = (int)Math.Min(Segment, package.Length - 8 - produced);
                n -= n % data.BlockSize;
                if (n <= 0) break;
                // The IV for segment i is hash(keyData salt || LE32(i)), padded or truncated to
                // the block size. Segments therefore decrypt independently, and the counter must
                // advance by one per segment, never per block.
                byte[] segmentKey = HashOf(data.Hash, [.. data.Salt, .. LittleEndian(block)]);
                byte[] iv = Pad(segmentKey, data.BlockSize);
                byte[] plain = aes.DecryptCbc(package.AsSpan((int)(8 + produced), n), iv, PaddingMode.None);
                // The last segment can decrypt to more bytes than the stream size declares; only
                // the remaining declared bytes are copied, so padding never reaches the output.
                plain.AsSpan(0, (int)Math.Min(plain.Length, remaining)).CopyTo(output.AsSpan((int)produced));
                produced += Segment;
                remaining -= Segment;
                block++;
            }
            return output;
        }
        finally { CryptographicOperations.ZeroMemory(packageKey); }
    }

    private static bool IsAes(Params p) => p.Cipher == "AES" && p.Chaining == "ChainingModeCBC"
        && p.KeyBits is 128 or 192 or 256 && p.BlockSize == 16;

    /// <summary>
    /// MS-OFFCRYPTO iterated hash: H = hash(salt || password), then for each
    /// iteration H = hash(LE32(i) || H).
    /// </summary>
    private static byte[] IteratedHash(string algorithm, byte[] salt, string password, int spin)
    {
        // The password is hashed as UTF-16LE bytes, without a terminator.
        byte[] pwd = Encoding.Unicode.GetBytes(password);
        byte[] h = HashOf(algorithm, [.. salt, .. pwd]);
        CryptographicOperations.ZeroMemory(pwd);
        var buffer = new byte[4 + h.Length];
        for (int i = 0; i < spin; i++)
        {
            // The iteration index is written before the previous hash, matching hash(LE32(i) ||
            // H). Reusing one buffer avoids allocating on every iteration.
            BinaryPrimitives.WriteInt32LittleEndian(buffer, i);
            h.CopyTo(buffer, 4);
            h = HashOf(algorithm, buffer);
        }
        CryptographicOperations.ZeroMemory(buffer);
        return h;
    }

    /// <summary>
    /// Per-purpose key from the iterated hash: hash it with the block key and
    /// truncate to the key size; when the digest is shorter (e.g. SHA-1 feeding
    /// a 256-bit key) pad it with the byte 0x36 — the derivation MS-OFFCRYPTO
    /// specifies for that case.
    /// </summary>
    private static byte[] KeyFor(Params p, byte[] h, ReadOnlySpan<byte> blockKey)
    {
        byte[] digest = HashOf(p.Hash, [.. h, .. blockKey]);
        int keyBytes = p.KeyBits / 8;
        // The key is the digest truncated to the key size, or padded with 0x36. For example,
        // SHA-512's 64 bytes become 32 bytes for AES-256.
        if (digest.Length >= keyBytes) return digest[..keyBytes];
        var key = new byte[keyBytes];
        key.AsSpan().Fill(0x36);
        digest.CopyTo(key, 0);
        return key;
    }

    private static byte[] AesCbc(byte[] key, byte[] iv, byte[] data)
    {
        using var aes = Aes.Create();
        aes.Key = key;
        try
        {
            // Ciphertexts we decrypt are always whole blocks; trimming a partial
            // tail keeps padding=None valid on adversarial input without throwing.
            return aes.DecryptCbc(data.AsSpan(0, data.Length - data.Length % 16), iv, PaddingMode.None);
        }
        finally { CryptographicOperations.ZeroMemory(key); }
    }

    // -------------------------------------------------------- Standard (CryptoAPI)
    private static byte[]? DecryptStandard(byte[] info, byte[] package, string password)
    {
        // After the 8-byte header: DWORD HeaderSize, then the EncryptionHeader
        // (Flags, SizeExtra, AlgID, AlgIDHash, KeySize, ProviderType, 2 reserved,
        // CSPName), then the verifier struct. CSPName has no length prefix, so
        // the verifier starts HeaderSize bytes after the HeaderSize field — not
        // at a fixed offset.
        int headerSize = BinaryPrimitives.ReadInt32LittleEndian(info.AsSpan(8));
        // The header must be at least 32 bytes for the fixed fields. The verifier struct after it
        // needs 4 + 16 + 16 + 4 + 32 bytes (salt size, salt, verifier, hash size, hash), so every
        // slice below stays in bounds.
        if (headerSize < 32 || 12 + headerSize + 4 + 16 + 16 + 4 + 32 > info.Length) return null;
        var hdr = info.AsSpan(12, headerSize);
        uint algId = BinaryPrimitives.ReadUInt32LittleEndian(hdr[8..]);
        uint algIdHash = BinaryPrimitives.ReadUInt32LittleEndian(hdr[12..]);
        int keyBits = BinaryPrimitives.ReadInt32LittleEndian(hdr[16..]);
        // The accepted algorithm IDs are the contiguous AES range. A hash ID of 0 is admitted
        // alongside the explicit SHA-1 ID.
        if (algId is < 0x0000660E or > 0x00006610 || algIdHash is not (0 or 0x00008004)
            || keyBits is not (128 or 192 or 256)) return null;
        int verifierOffset = 12 + headerSize;
        var verifier = info.AsSpan(verifierOffset);
        // The salt size is fixed at 16 bytes, and the verifier fields are sliced at offsets that
        // assume it.
        if (BinaryPrimitives.ReadInt32LittleEndian(verifier) != 16) return null;
        byte[] salt = verifier.Slice(4, 16).ToArray();
        byte[] encVerifier = verifier.Slice(20, 16).ToArray();
        int verifierHashSize = BinaryPrimitives.ReadInt32LittleEndian(verifier[36..]);
        byte[] encVerifierHash = verifier.Slice(40, 32).ToArray();
        byte[] key = StandardKey(salt, password, keyBits / 8);
        try
        {
            using var aes = Aes.Create();
            aes.Key = key;                        // CryptoAPI standard uses ECB
            byte[] v = aes.DecryptEcb(encVerifier, PaddingMode.None);
            byte[] vh = aes.DecryptEcb(encVerifierHash, PaddingMode.None);
            // A SHA-1 digest is 20 bytes, so a declared size outside 1..20 cannot be compared and
            // is rejected before slicing.
            if (verifierHashSize <= 0 || verifierHashSize > 20
                || !CryptographicOperations.FixedTimeEquals(
                    SHA1.HashData(v).AsSpan(0, verifierHashSize), vh.AsSpan(0, verifierHashSize))) return null;
            long totalSize = (long)BinaryPrimitives.ReadUInt64LittleEndian(package);
            if (totalSize is < 0 or > MaxPackage || totalSize > package.Length - 8) return null;
            // ECB needs whole 16-byte blocks, so a ragged tail is dropped. The result is then cut
            // to the declared size, or to what was actually decrypted if that is shorter.
            int length = package.Length - 8;
            length -= length % 16;
            byte[] data = aes.DecryptEcb(package.AsSpan(8, length), PaddingMode.None);
            return data[..(int)Math.Min(totalSize, data.Length)];
        }
        finally { CryptographicOperations.ZeroMemory(key); }
    }

    /// <summary>MS-OFFCRYPTO CryptDeriveKey for SHA-1 with an AES key: hash with
    /// X1 = 0x36, X2 = 0x5C and concatenate.</summary>
    private static byte[] StandardKey(byte[] salt, string password, int keyLength)
    {
        // The standard scheme stores no spin count; 50,000 iterations is fixed by the format.
        byte[] h = IteratedHash("SHA1", salt, password, 50_000);
        // Standard derivation hashes the iterated hash once more with a block number of zero (LE32
        // 0) appended.
        byte[] hfinal = SHA1.HashData([.. h, 0, 0, 0, 0]);
        CryptographicOperations.ZeroMemory(h);
        // The buffers are 64 bytes, the SHA-1 input block. hfinal's 20 bytes are XORed into the
        // 0x36 and 0x5C fills, and the two digests give 40 bytes, enough for a 256-bit key.
        byte[] x1 = new byte[64], x2 = new byte[64];
        x1.AsSpan().Fill(0x36);
        x2.AsSpan().Fill(0x5C);
        for (int i = 0; i < hfinal.Length; i++) { x1[i] ^= hfinal[i]; x2[i] ^= hfinal[i]; }
        byte[] derived = SHA1.HashData(x1).Concat(SHA1.HashData(x2)).ToArray();
        CryptographicOperations.ZeroMemory(hfinal);
        byte[] key = derived[..keyLength];
        CryptographicOperations.ZeroMemory(derived);
        return key;
    }

    // -------------------------------------------------------- hashing primitives
    private static byte[] HashOf(string algorithm, ReadOnlySpan<byte> data) => algorithm.ToUpperInvariant() switch
    {
        "SHA1" or "SHA-1" => SHA1.HashData(data),
        "SHA256" or "SHA-256" => SHA256.HashData(data),
        "SHA384" or "SHA-384" => SHA384.HashData(data),
        "SHA512" or "SHA-512" => SHA512.HashData(data),
        "MD5" => MD5.HashData(data),
        _ => throw new FormatException("Hash algorithm '" + algorithm + "' is not one DRE Pro opens.")
    };

    private static byte[] Pad(byte[] value, int length)
    {
        // Values at least as long as the target are truncated; shorter ones are padded with 0x36
        // up to the target length.
        if (value.Length >= length) return value[..length];
        var padded = new byte[length];
        padded.AsSpan().Fill(0x36);
        value.CopyTo(padded, 0);
        return padded;
    }

    private static byte[] LittleEndian(uint value)
    {
        var b = new byte[4];
        BinaryPrimitives.WriteUInt32LittleEndian(b, value);
        return b;
    }
}

public enum OfficeEncryptionKind
{
    None,
    /// <summary>CryptoAPI — Office 2007 and most legacy writers.</summary>
    Standard,
    /// <summary>The XML "agile" encryption used by every current Office.</summary>
    Agile,
    /// <summary>Encrypted, but with parameters this build does not open.</summary>
    Other
}
