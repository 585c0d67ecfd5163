using System.Buffers;
using System.Buffers.Binary;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using DataRecoveryPro.Core.Devices;
using DataRecoveryPro.Core.Diagnostics;

namespace DataRecoveryPro.Core.Sanitization;

/// <summary>What a block is stored as.</summary>
public enum VaultBlockKind : byte
{
    /// <summary>No bytes at all – a block of zeros or a region the device never returned.</summary>
    Absent = 0,
    Raw = 1,
    Deflated = 2,
}

/// <summary>
/// One index record. 16 bytes each, packed, and the whole index is sealed as a single GCM message –
/// it is the only place a damaged-block region appears as such, so leaving it in the clear would
/// announce exactly which parts of a failing device were unreadable.
/// </summary>
public readonly record struct VaultBlockEntry(long FileOffset, int StoredLength, VaultBlockKind Kind)
{
    /// <summary>
    /// Packed as an 8-byte offset, a 4-byte stored length and a 1-byte kind. The last 3 bytes stay
    /// zero.
    /// </summary>
    public const int Size = 16;
}

/// <summary>
/// The recovery vault's on-disk format: sealing and opening, and nothing that needs a device. Pulled
/// out of the writer and reader so the two cannot drift apart – the header, the per-block seal and the
/// index are the whole file format, and a vault is only readable if all three agree to the byte.
///
/// <para>Everything here is static and stateless. The writer owns the file handle and the checkpoint;
/// this owns the bytes.</para>
/// </summary>
public static class RecoveryVaultFormat
{
    /// <summary>Fixed, so reading the plaintext header never needs a seek on a slow medium.</summary>
    public const int HeaderSize = 512;
    public const ushort CurrentFormatVersion = 1;
    public const int DefaultBlockSize = 1 << 20;
    public static readonly byte[] Magic = "DSPVAULT"u8.ToArray();

    /// <summary>".dspvault" – the extension every caller recognises a vault by.</summary>
    public const string FileExtension = ".dspvault";

    /// <summary>GCM's standard nonce. Every value below uses it, which is safe only because the data
    /// key is fresh per vault and never reused across two of them or wrapped twice.</summary>
    private const int GcmNonceSize = 12;
    private const int GcmTagSize = 16;
    private const int DataKeySize = 32;
    public const int DefaultKdfIterations = 600_000;

    // The header laid out by field rather than by whatever order a refactor last left it in – the
    // header is the one part of a vault that has to stay readable by every future version, so its
    // offsets are contract, not implementation.
    private const int OffMagic = 0;
    private const int OffVersion = 8;         // u16
    private const int OffFlags = 10;          // u16
    private const int OffBlockSize = 12;      // u32
    private const int OffVaultId = 16;        // 16
    private const int OffCreated = 32;        // i64 unix seconds
    private const int OffDeviceBytes = 40;    // i64
    private const int OffSectorSize = 48;     // i32
    private const int OffKdfIterations = 52;  // i32
    private const int OffDeviceIdHash = 56;   // 32
    private const int OffKdfSalt = 88;        // 16
    private const int OffKeyWrapNonce = 104;  // 12
    private const int OffWrappedKey = 116;    // 32
    private const int OffKeyWrapTag = 148;    // 16
    private const int OffBlockCount = 164;    // i64
    private const int OffIndexOffset = 172;   // i64
    private const int OffIndexLength = 180;   // i32
    private const int OffUnreadable = 184;    // i32
    // Text fields are NUL-padded UTF-8; the writer leaves the last byte of each field free.
    private const int OffStandard = 192;      // 40 public standard tag
    private const int OffOrganisation = 232;  // 48
    private const int OffOperator = 280;      // 48
    private const int OffSourceLabel = 328;   // 64
    private const int LenStandard = 40, LenOrganisation = 48, LenOperator = 48, LenSourceLabel = 64;
    /// <summary>
    /// 480 + 32 = 512, so the tag ends exactly at HeaderSize and covers every field before it, text
    /// included.
    /// </summary>
    private const int OffHeaderHmac = 480;    // 32, over [0, OffHeaderHmac)

    /// <summary>Serialise the header and stamp the HMAC tag. A header built elsewhere must not be
    /// written without going through this – the tag is what makes a vault distinguishable from a
    /// file somebody renamed to look like one.</summary>
    public static byte[] SerialiseHeader(VaultHeader header)
    {
        ArgumentNullException.ThrowIfNull(header);
        var raw = new byte[HeaderSize];
        Buffer.BlockCopy(Magic, 0, raw, OffMagic, Magic.Length);
        // BitConverter writes in the machine's byte order. The reader uses BitConverter too, so
        // both sides must agree on that order.
        BitConverter.GetBytes(header.FormatVersion).CopyTo(raw.AsMemory(OffVersion));
        BitConverter.GetBytes((ushort)header.Flags).CopyTo(raw.AsMemory(OffFlags));
        BitConverter.GetBytes(header.BlockSize).CopyTo(raw.AsMemory(OffBlockSize));
        header.VaultId.ToByteArray().CopyTo(raw.AsMemory(OffVaultId));
        // SpecifyKind relabels the value as UTC without converting it, so a local time would be
        // stored as though it were UTC.
        var created = new DateTimeOffset(DateTime.SpecifyKind(header.CreatedAtUtc, DateTimeKind.Utc));
        BitConverter.GetBytes(created.ToUnixTimeSeconds()).CopyTo(raw.AsMemory(OffCreated));
        BitConverter.GetBytes(header.DeviceBytes).CopyTo(raw.AsMemory(OffDeviceBytes));
        BitConverter.GetBytes(header.SectorSize).CopyTo(raw.AsMemory(OffSectorSize));
        BitConverter.GetBytes(header.KdfIterations).CopyTo(raw.AsMemory(OffKdfIterations));
        CopyFixed(header.DeviceIdHash, raw, OffDeviceIdHash, 32);
        CopyFixed(header.KdfSalt, raw, OffKdfSalt, 16);
        CopyFixed(header.KeyWrapNonce, raw, OffKeyWrapNonce, GcmNonceSize);
        CopyFixed(header.WrappedDataKey, raw, OffWrappedKey, 32);
        CopyFixed(header.KeyWrapTag, raw, OffKeyWrapTag, GcmTagSize);
        BitConverter.GetBytes(header.BlockCount).CopyTo(raw.AsMemory(OffBlockCount));
        BitConverter.GetBytes(header.IndexOffset).CopyTo(raw.AsMemory(OffIndexOffset));
        BitConverter.GetBytes(header.IndexLength).CopyTo(raw.AsMemory(OffIndexLength));
        BitConverter.GetBytes(header.UnreadableBlocks).CopyTo(raw.AsMemory(OffUnreadable));
        WriteText(raw, OffStandard, LenStandard, header.StandardTag);
        WriteText(raw, OffOrganisation, LenOrganisation, header.Organisation);
        WriteText(raw, OffOperator, LenOperator, header.Operator);
        WriteText(raw, OffSourceLabel, LenSourceLabel, header.SourceLabel);
        // The tag must be computed last, after every other field is in place. Any field written
        // after this point would not be covered.
        using var mac = new HMACSHA256(ProductKey);
        mac.ComputeHash(raw, 0, OffHeaderHmac).CopyTo(raw.AsSpan(OffHeaderHmac));
        return raw;
    }

    /// <summary>
    /// Parse a header. Returns null if the bytes are not a vault at all; records whether the HMAC tag
    /// matched in <see cref="VaultHeader.Authentic"/> rather than refusing, so a tampered file is
    /// still openable – with a warning – instead of unrecoverable.
    /// </summary>
    public static VaultHeader? TryReadHeader(byte[]? raw)
    {
        if (raw == null || raw.Length < HeaderSize) return null;
        // Only the magic decides "not a vault". A bad tag still yields a header, with Authentic
        // set to false.
        for (int i = 0; i < Magic.Length; i++)
            if (raw[i] != Magic[i]) return null;

        bool authentic;
        using (var mac = new HMACSHA256(ProductKey))
            authentic = CryptographicOperations.FixedTimeEquals(
                mac.ComputeHash(raw, 0, OffHeaderHmac), raw.AsSpan(OffHeaderHmac, 32));

        var created = BitConverter.ToInt64(raw, OffCreated);
        var header = new VaultHeader
        {
            Authentic = authentic,
            FormatVersion = BitConverter.ToUInt16(raw, OffVersion),
            Flags = (VaultFlags)BitConverter.ToUInt16(raw, OffFlags),
            BlockSize = BitConverter.ToInt32(raw, OffBlockSize),
            VaultId = new Guid(raw.AsSpan(OffVaultId, 16)),
            CreatedAtUtc = created > 0 && created < 4_102_444_800L
                ? DateTimeOffset.FromUnixTimeSeconds(created).UtcDateTime
                : DateTime.MinValue,
            DeviceBytes = BitConverter.ToInt64(raw, OffDeviceBytes),
            SectorSize = BitConverter.ToInt32(raw, OffSectorSize),
            KdfIterations = BitConverter.ToInt32(raw, OffKdfIterations),
            DeviceIdHash = raw.AsSpan(OffDeviceIdHash, 32).ToArray(),
            KdfSalt = raw.AsSpan(OffKdfSalt, 16).ToArray(),
            KeyWrapNonce = raw.AsSpan(OffKeyWrapNonce, GcmNonceSize).ToArray(),
            WrappedDataKey = raw.AsSpan(OffWrappedKey, 32).ToArray(),
            KeyWrapTag = raw.AsSpan(OffKeyWrapTag, GcmTagSize).ToArray(),
            BlockCount = BitConverter.ToInt64(raw, OffBlockCount),
            IndexOffset = BitConverter.ToInt64(raw, OffIndexOffset),
            IndexLength = BitConverter.ToInt32(raw, OffIndexLength),
            UnreadableBlocks = BitConverter.ToInt32(raw, OffUnreadable),
            StandardTag = ReadText(raw, OffStandard, LenStandard),
            Organisation = ReadText(raw, OffOrganisation, LenOrganisation),
            Operator = ReadText(raw, OffOperator, LenOperator),
            SourceLabel = ReadText(raw, OffSourceLabel, LenSourceLabel),
        };
        return header;
    }

    /// <summary>
    /// Derive the key that wraps the data key. The product key is always the first input.
    /// PBKDF2's cost applies only when a passphrase is set – the product-key-only path stays cheap
    /// because there is nothing to brute-force.
    /// </summary>
    private static byte[] DeriveWrappingKey(byte[] salt, string passphrase, int iterations)
    {
        // Without a passphrase the seed is the product key alone, so every such vault's wrapping
        // key depends only on its salt.
        byte[] seed = ProductKey;
        if (!string.IsNullOrEmpty(passphrase) && iterations > 0)
        {
            byte[] pbkdf2 = Rfc2898DeriveBytes.Pbkdf2(
                Encoding.UTF8.GetBytes(passphrase), salt, iterations, HashAlgorithmName.SHA256, DataKeySize);
            seed = new byte[ProductKey.Length + pbkdf2.Length];
            Buffer.BlockCopy(ProductKey, 0, seed, 0, ProductKey.Length);
            Buffer.BlockCopy(pbkdf2, 0, seed, ProductKey.Length, pbkdf2.Length);
            CryptographicOperations.ZeroMemory(pbkdf2);
        }
        // The random per-vault salt feeds both PBKDF2 and HKDF. The info string separates this key
        // from any other HKDF use of the same seed.
        return HKDF.DeriveKey(HashAlgorithmName.SHA256, seed, DataKeySize, salt,
            Encoding.ASCII.GetBytes("dspvault-key-wrap-v1"));
    }

    /// <summary>
    /// Create a vault's data key and wrap it in the header. The key returned is what seals the blocks;
    /// the header only ever holds it wrapped.
    /// </summary>
    public static byte[] CreateAndWrapDataKey(VaultHeader header, string passphrase)
    {
        ArgumentNullException.ThrowIfNull(header);
        byte[] dataKey = RandomNumberGenerator.GetBytes(DataKeySize);
        header.KdfSalt = RandomNumberGenerator.GetBytes(16);
        header.KeyWrapNonce = RandomNumberGenerator.GetBytes(GcmNonceSize);
        // Zero iterations is what makes DeriveWrappingKey skip PBKDF2. The flag and the count must
        // agree, or unwrapping derives a different key.
        header.KdfIterations = string.IsNullOrEmpty(passphrase) ? 0 : DefaultKdfIterations;
        if (!string.IsNullOrEmpty(passphrase)) header.Flags |= VaultFlags.PassphraseRequired;

        byte[] wrapKey = DeriveWrappingKey(header.KdfSalt, passphrase, header.KdfIterations);
        try
        {
            header.WrappedDataKey = new byte[DataKeySize];
            header.KeyWrapTag = new byte[GcmTagSize];
            // The vault id is bound as associated data, so a wrapped key copied out of one vault into
            // another fails authentication rather than silently opening the wrong device.
            using var gcm = new AesGcm(wrapKey, GcmTagSize);
            // The wrapped key is exactly 32 bytes, because GCM ciphertext is the same length as
            // its plaintext and the tag is kept separately.
            gcm.Encrypt(header.KeyWrapNonce, dataKey, header.WrappedDataKey, header.KeyWrapTag,
                header.VaultId.ToByteArray());
        }
        finally { CryptographicOperations.ZeroMemory(wrapKey); }
        return dataKey;
    }

    /// <summary>
    /// Open the data key. Returns null for a wrong passphrase as well as for genuine corruption – the
    /// GCM tag cannot tell which, and "wrong choice or tampered file" is the honest answer either way.
    /// </summary>
    public static byte[]? TryUnwrapDataKey(VaultHeader header, string passphrase)
    {
        ArgumentNullException.ThrowIfNull(header);
        // Refuses before running the expensive derivation when a passphrase is flagged as required
        // but none was given.
        if (header.RequiresPassphrase && string.IsNullOrEmpty(passphrase)) return null;
        var wrapKey = DeriveWrappingKey(header.KdfSalt, passphrase, header.KdfIterations);
        try
        {
            var dataKey = new byte[DataKeySize];
            using var gcm = new AesGcm(wrapKey, GcmTagSize);
            gcm.Decrypt(header.KeyWrapNonce, header.WrappedDataKey, header.KeyWrapTag, dataKey,
                header.VaultId.ToByteArray());
            return dataKey;
        }
        catch (CryptographicException) { return null; }
        finally { CryptographicOperations.ZeroMemory(wrapKey); }
    }

    // ---- block sealing -------------------------------------------------------------------------

    private static byte[] NonceFor(long blockIndex)
    {
        // 4-byte fixed prefix + 8-byte block index.
        var nonce = new byte[GcmNonceSize];
        // Each nonce is the fixed prefix plus the block index, so nonces are unique within a vault
        // only while every block index is distinct.
        nonce[0] = (byte)'D'; nonce[1] = (byte)'S'; nonce[2] = (byte)'P'; nonce[3] = (byte)'V';
        BitConverter.GetBytes(blockIndex).CopyTo(nonce.AsMemory(4));
        return nonce;
    }

    /// <summary>
    /// Compress (where that pays), seal, and report what was stored. A block that is entirely zero
    /// comes back as <see cref="VaultBlockKind.Absent"/> with no bytes – that is the zero elision.
    /// </summary>
    public static (byte[] stored, VaultBlockKind kind) EncodeBlock(byte[] dataKey, long blockIndex,
        ReadOnlySpan<byte> block)
    {
        // Zero blocks store no bytes and use no nonce. The index entry alone records them.
        if (IsAllZero(block)) return ([], VaultBlockKind.Absent);

        var deflated = Deflate(block);
        VaultBlockKind kind = VaultBlockKind.Deflated;
        // Stays raw whenever deflate does not shrink the block. For a 1 MiB block that cannot be
        // compressed, the stored size is 1,048,576 + 16 tag bytes.
        if (deflated.Length >= block.Length)
        {
            deflated = block.ToArray(); kind = VaultBlockKind.Raw;
        }

        var sealed_ = new byte[deflated.Length + GcmTagSize];
        using var gcm = new AesGcm(dataKey, GcmTagSize);
        gcm.Encrypt(NonceFor(blockIndex), deflated, sealed_.AsSpan(0, deflated.Length),
            sealed_.AsSpan(deflated.Length, GcmTagSize), BitConverter.GetBytes(blockIndex));
        return (sealed_, kind);
    }

    /// <summary>
    /// Open a sealed block and return exactly <paramref name="blockSize"/> bytes. An absent block
    /// returns zeros of that length rather than an empty array, so a reader serving the final, short
    /// block gets what it asked for.
    /// </summary>
    public static byte[] DecodeBlock(byte[] dataKey, long blockIndex, VaultBlockKind kind,
        ReadOnlySpan<byte> stored, int blockSize)
    {
        // Absent blocks skip decryption entirely, so an Absent kind needs no stored bytes.
        if (kind == VaultBlockKind.Absent) return new byte[blockSize];
        if (stored.Length < GcmTagSize)
            throw new CryptographicException("A vault block is too short to hold its tag.");

        int bodyLength = stored.Length - GcmTagSize;
        var body = new byte[bodyLength];
        using (var gcm = new AesGcm(dataKey, GcmTagSize))
            gcm.Decrypt(NonceFor(blockIndex), stored[..bodyLength], stored[bodyLength..], body,
                BitConverter.GetBytes(blockIndex));

        // Decryption throws on a bad tag before any inflating happens, so only authenticated bytes
        // reach the decompressor.
        var plain = kind == VaultBlockKind.Deflated ? Inflate(body, blockSize) : body;
        // Normalised to the header's block size: the writer emits fixed blocks, but pinning the
        // reader to that rather than to a length it found in the file means a rewritten length field
        // cannot truncate or over-read a block.
        if (plain.Length == blockSize) return plain;
        var fixedSize = new byte[blockSize];
        // Short plaintext is zero-padded and long plaintext is cut, so the result is always
        // blockSize bytes.
        Buffer.BlockCopy(plain, 0, fixedSize, 0, Math.Min(plain.Length, blockSize));
        return fixedSize;
    }

    // ---- the index -----------------------------------------------------------------------------

    /// <summary>
    /// Seal the index. The index is a single GCM message rather than a sealed-then-concatenated list:
    /// it is the one place a damaged-block pattern appears as such, and keeping it in the clear would
    /// announce exactly which parts of a failing device were unreadable.
    /// </summary>
    public static byte[] EncodeIndex(byte[] dataKey, VaultBlockEntry[] entries)
    {
        ArgumentNullException.ThrowIfNull(entries);
        // For 1,000 blocks this is 16,000 bytes, and the sealed output is 16,016.
        var raw = new byte[entries.Length * VaultBlockEntry.Size];
        for (int i = 0; i < entries.Length; i++)
        {
            int offset = i * VaultBlockEntry.Size;
            BitConverter.GetBytes(entries[i].FileOffset).CopyTo(raw.AsMemory(offset));
            BitConverter.GetBytes(entries[i].StoredLength).CopyTo(raw.AsMemory(offset + 8));
            raw[offset + 12] = (byte)entries[i].Kind;
        }
        var sealed_ = new byte[raw.Length + GcmTagSize];
        using var gcm = new AesGcm(dataKey, GcmTagSize);
        // Nonce -1 cannot equal a non-negative block index's nonce. The distinct associated data
        // also keeps index and block ciphertexts from being swapped.
        gcm.Encrypt(NonceFor(-1L), raw, sealed_.AsSpan(0, raw.Length),
            sealed_.AsSpan(raw.Length, GcmTagSize), Encoding.ASCII.GetBytes("dspvault-index"));
        return sealed_;
    }

    /// <summary>Open the index. The block count comes from the header, so the index length must
    /// agree with it or the vault is rejected rather than read out of step.</summary>
    public static VaultBlockEntry[] DecodeIndex(byte[] dataKey, ReadOnlySpan<byte> stored, long blockCount)
    {
        if (stored.Length < GcmTagSize)
            throw new CryptographicException("The vault index is too short to hold its tag.");
        int bodyLength = stored.Length - GcmTagSize;
        var raw = new byte[bodyLength];
        using (var gcm = new AesGcm(dataKey, GcmTagSize))
            gcm.Decrypt(NonceFor(-1L), stored[..bodyLength], stored[bodyLength..], raw,
                Encoding.ASCII.GetBytes("dspvault-index"));
        // The length is checked only after the tag verifies, so a mismatch here comes from an
        // authentic index written with a different count.
        if (bodyLength != blockCount * VaultBlockEntry.Size)
            throw new CryptographicException("The vault index's length does not match the block count in the header.");

        var entries = new VaultBlockEntry[blockCount];
        for (long i = 0; i < blockCount; i++)
        {
            // Cannot overflow, because bodyLength is an int and has already been shown to equal
            // blockCount × 16.
            int offset = (int)(i * VaultBlockEntry.Size);
            entries[i] = new VaultBlockEntry(
                BitConverter.ToInt64(raw, offset),
                BitConverter.ToInt32(raw, offset + 8),
                (VaultBlockKind)raw[offset + 12]);
        }
        return entries;
    }

    // ---- helpers -------------------------------------------------------------------------------

    public static bool IsAllZero(ReadOnlySpan<byte> data)
    {
        foreach (var b in data)
            if (b != 0) return false;
        return true;
    }

    private static byte[] Deflate(ReadOnlySpan<byte> data)
    {
        using var output = new MemoryStream();
        using (var deflate = new DeflateStream(output, CompressionLevel.Fastest, leaveOpen: true))
            deflate.Write(data);
        return output.ToArray();
    }

    private static byte[] Inflate(byte[] data, int maxLength)
    {
        using var input = new MemoryStream(data);
        using var deflate = new DeflateStream(input, CompressionMode.Decompress);
        using var output = new MemoryStream(maxLength);
        deflate.CopyTo(output);
        return output.ToArray();
    }

    private static void CopyFixed(byte[] source, byte[] target, int offset, int length)
    {
        // A null source leaves the field as zeros, which the reader sees as zero-filled bytes.
        if (source == null) return;
        Buffer.BlockCopy(source, 0, target, offset, Math.Min(source.Length, length));
    }

    /// <summary>UTF-8, NUL-padded. A field that does not fit is truncated rather than rejected – a
    /// long note in "Operator" should not be able to stop a vault from being written.</summary>
    private static void WriteText(byte[] target, int offset, int length, string? value)
    {
        if (string.IsNullOrEmpty(value)) return;
        var bytes = Encoding.UTF8.GetBytes(value);
        // Stops one byte short of the field, so a NUL always ends the text inside its field.
        Buffer.BlockCopy(bytes, 0, target, offset, Math.Min(bytes.Length, length - 1));
    }

    private static string ReadText(byte[] source, int offset, int length)
    {
        int end = offset;
        while (end < offset + length && source[end] != 0) end++;
        // Reading stops at the first NUL or at the field end, and surrounding whitespace is
        // dropped.
        return Encoding.UTF8.GetString(source, offset, end - offset).Trim();
    }

    [Flags]
    public enum VaultFlags : ushort
    {
        None = 0,
        /// <summary>The data key is wrapped under product key + passphrase rather than product key only.</summary>
        PassphraseRequired = 0x0001,
        SourceReadInFull = 0x0002,
    }

    /// <summary>
    /// The plaintext header of a recovery vault (<c>.dspvault</c>): what was snapshotted, where the
    /// index lies, and the data key wrapped under a key derived from the product key plus, optionally,
    /// the operator's passphrase (PBKDF2, then HKDF-SHA256).
    /// </summary>
    public sealed class VaultHeader
    {
        public ushort FormatVersion { get; set; } = RecoveryVaultFormat.CurrentFormatVersion;
        public int BlockSize { get; set; } = RecoveryVaultFormat.DefaultBlockSize;
        public Guid VaultId { get; set; } = Guid.NewGuid();

        public DateTime CreatedAtUtc { get; set; } = DateTime.UtcNow;

        // What was snapshotted.
        public long DeviceBytes { get; set; }
        public int SectorSize { get; set; } = 512;
        public byte[] DeviceIdHash { get; set; } = new byte[32];

        public RecoveryVaultFormat.VaultFlags Flags { get; set; }
        public int KdfIterations { get; set; }
        public byte[] KdfSalt { get; set; } = new byte[16];
        public byte[] KeyWrapNonce { get; set; } = new byte[12];
        public byte[] WrappedDataKey { get; set; } = new byte[32];
        public byte[] KeyWrapTag { get; set; } = new byte[16];

        public long BlockCount { get; set; }
        public long IndexOffset { get; set; }
        public int IndexLength { get; set; }
        public int UnreadableBlocks { get; set; }

        public string StandardTag { get; set; } = "";
        public string Organisation { get; set; } = "";
        public string Operator { get; set; } = "";
        public string SourceLabel { get; set; } = "";

        public bool RequiresPassphrase => Flags.HasFlag(RecoveryVaultFormat.VaultFlags.PassphraseRequired);

        /// <summary>
        /// Whether the header's HMAC tag matched. Set by the reader, not from anything a caller
        /// supplies – the tag is keyed with the product key, so on its own it attests to little.
        /// </summary>
        public bool Authentic { get; internal set; }
    }

    /// <summary>
    /// Keys both the header HMAC and every wrapping-key derivation. Changing it makes every
    /// existing vault unreadable and marks every existing header as not authentic.
    /// </summary>
    private static readonly byte[] ProductKey =
        Encoding.ASCII.GetBytes("DataSanitizationPro/RecoveryVault/v1/product-key");
}
