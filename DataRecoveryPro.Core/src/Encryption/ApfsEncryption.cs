using System.Buffers.Binary;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using DataRecoveryPro.Core.Devices;
using DataRecoveryPro.Core.Diagnostics;
using DataRecoveryPro.Core.Encryption.Crypto;
using DataRecoveryPro.Core.FileSystems;

namespace DataRecoveryPro.Core.Encryption;

/// <summary>
/// FileVault 2. An APFS container's keybag lists, per encrypted volume, the wrapped volume key and the location of
/// the volume's own keybag, whose entries are unlocked with a key-encryption key derived from the password.
/// </summary>
public sealed class ApfsEncryption
{
    // Keybag entry tags: the wrapped volume key, the location of the volume's unlock records, the passphrase hint.
    private const uint KeybagContainer = 0x6B657973;   // keys
    private const uint KeybagVolume = 0x72656373;      // recs
    private const int TagVolumeKey = 2;
    private const int TagUnlockRecords = 3;
    private const int TagPassphraseHint = 4;
    public static readonly Guid RecoveryKeyUuid = new("EBC6C064-0000-11AA-AA11-00306543ECAC");
    private const int Unit = 512;

    private readonly ISectorReader _reader;
    private readonly uint _blockSize;
    private readonly List<(Guid Volume, int Tag, byte[] Value)> _containerKeys;
    private readonly Dictionary<Guid, string?> _names;

    private ApfsEncryption(ISectorReader reader, uint blockSize,
        List<(Guid, int, byte[])> keys, Dictionary<Guid, string?> names)
    {
        _reader = reader;
        _blockSize = blockSize;
        _containerKeys = keys;
        _names = names;
    }

    public uint BlockSize => _blockSize;

    /// <summary>The key ring id under which a volume's unlocked volume key is remembered.</summary>
    public static string KeyRingId(Guid volume) => "apfs:" + volume.ToString("D");

    /// <summary>One per encrypted volume behind this container's keybag.</summary>
    public IReadOnlyList<ApfsEncryptedVolume> Volumes => _containerKeys.Where(k => k.Tag == TagVolumeKey)
        .Select(k => k.Volume).Distinct().Select(u => new ApfsEncryptedVolume(
            _names.GetValueOrDefault(u, "Untitled"), u, Hint(u), KeyRing.Contains(KeyRingId(u)))).ToList();

    /// <summary>Non-null when the reader is an APFS container whose keybag could be found and decrypted up to the
    /// point where a password is needed. The null result means "not one of those containers", not
    /// "encrypted" - a plain APFS container has no keybag and nothing here is set.</summary>
    public static ApfsEncryption? TryOpen(ISectorReader reader)
    {
        ArgumentNullException.ThrowIfNull(reader);
        byte[] nx;
        try { nx = reader.Read(0, 4096); } catch (IOException) { return null; }
        if (nx.Length < 4096 || ApfsObjects.U32(nx, 32) != 0x4253584E) return null;  // NXSB
        var blockSize = ApfsObjects.U32(nx, 36);
        // The block size must be a power of two between 4096 and 65536. That keeps the later int
        // casts and per-block arithmetic in range.
        if (blockSize < 4096 || blockSize > 65536 || (blockSize & (blockSize - 1)) != 0) return null;
        // Only the first 4096 bytes were read to find the block size, so a larger block is re-read
        // in full before its checksum is checked.
        if (blockSize != 4096) nx = reader.Read(0, (int)blockSize);
        if (nx.Length < blockSize || !ApfsObjects.ChecksumValid(nx)) return null;

        var keysOid = ApfsObjects.U64(nx, 1296);
        var keysLength = ApfsObjects.U64(nx, 1304);
        // At most 16 blocks are accepted, which bounds the keybag read to 16 * 65536 bytes.
        if (keysOid == 0 || keysLength is 0 or > 16) return null;

        // The container keybag is encrypted with the container's UUID.
        var containerId = new Guid(nx.AsSpan(72, 16), true);

        var bag = ReadKeybag(reader, blockSize, keysOid, (int)keysLength, containerId, KeybagContainer);
        if (bag == null) return null;
        var containerEntries = Entries(bag);
        // The container must list at least one wrapped volume key. A keybag without one is treated
        // like no encryption.
        if (!containerEntries.Any(k => k.Tag == TagVolumeKey)) return null;
        return new ApfsEncryption(reader, blockSize, containerEntries, VolumeNames(reader, blockSize, nx));
    }

    /// <summary>Null when unlocked; a human-readable reason otherwise.</summary>
    public string? Unlock(Guid volume, string password)
    {
        ArgumentNullException.ThrowIfNull(password);
        // FirstOrDefault on a tuple yields a default tuple, so a missing entry shows up as a null
        // Value.
        var own = _containerKeys.FirstOrDefault(k => k.Volume == volume && k.Tag == TagVolumeKey).Value;
        if (own == null) return "This volume is not encrypted.";
        var part = VolumeKeybag(volume);
        if (part == null)
            return "The volume's keybag could not be read: its blocks are damaged or overwritten.";

        // The password is decomposed (NFD) before UTF-8 encoding, so composed and decomposed
        // spellings of accented characters derive the same key.
        var passwordBytes = Encoding.UTF8.GetBytes(password.Normalize(NormalizationForm.FormD));
        try
        {
            // Every unlock record is tried in turn. A record that fails to parse or unwrap moves
            // on to the next, and the wrong-password message comes only after all of them have
            // failed.
            foreach (var (record, tag, blob) in part)
            {
                if (tag != TagUnlockRecords) continue;
                var kek = ReadKek(blob);
                if (kek == null) continue;
                var derived = Rfc2898DeriveBytes.Pbkdf2(passwordBytes, kek.Salt, kek.Iterations,
                    HashAlgorithmName.SHA256, 32);
                try
                {
                    // A 24-byte wrapped key holds a 16-byte key, so only the first half of the
                    // PBKDF2 output wraps it. A 40-byte one uses all 32 bytes.
                    var wrapping = kek.Aes128 ? derived.AsSpan(0, 16) : derived.AsSpan();
                    var kekKey = KeyWrap.Unwrap(wrapping, kek.Wrapped);
                    if (kekKey == null) continue;
                    try
                    {
                        var vek = UnwrapVek(own, kekKey, volume);
                        if (vek == null) continue;
                        // Only the derived XTS key goes into the ring, never the password. The
                        // local copy is wiped once it has been stored.
                        // The record filed under the recovery UUID is the personal recovery key.
                        KeyRing.Put(KeyRingId(volume), 0, vek,
                            record == RecoveryKeyUuid ? UnlockedWith.RecoveryKey : UnlockedWith.Password, "AES-XTS-128");
                        System.Security.Cryptography.CryptographicOperations.ZeroMemory(vek);
                        return null;
                    }
                    finally { System.Security.Cryptography.CryptographicOperations.ZeroMemory(kekKey); }
                }
                finally { System.Security.Cryptography.CryptographicOperations.ZeroMemory(derived); }
            }

            return "That password does not open this volume.";
        }
        finally { System.Security.Cryptography.CryptographicOperations.ZeroMemory(passwordBytes); }
    }

    /// <summary>A volume reader over any volume whose key is already in the key ring - how an unlock from earlier
    /// in the session is re-applied when the device is opened again.</summary>
    public static ApfsVolumeReader? OpenWithKnownKey(ISectorReader reader)
    {
        if (!KeyRing.HasAny("apfs:")) return null;
        var enc = TryOpen(reader);
        if (enc == null) return null;
        foreach (var volume in enc.Volumes)
        {
            // The first listed volume with a remembered key is used, so only one unlocked volume
            // per device is served.
            if (KeyRing.TryGet(KeyRingId(volume.Uuid), out _, out var key, out _))
            {
                // The ring hands back a key buffer, and it is zeroed as soon as the reader has
                // been built from it.
                try { return new ApfsVolumeReader(reader, enc._blockSize, volume.Uuid, volume.Name, key); }
                finally { System.Security.Cryptography.CryptographicOperations.ZeroMemory(key); }
            }
        }

        return null;
    }

    /// <summary>A 32-byte key is used as is; a 16-byte key is followed by the first half of the SHA-256 of itself
    /// and the volume UUID.</summary>
    internal static byte[] XtsKey(byte[] vek, Guid volume)
    {
        if (vek.Length == 32) return (byte[])vek.Clone();
        var key = new byte[32];
        var first = vek.AsSpan(0, 16);
        first.CopyTo(key);
        first = vek.AsSpan(0, 16);
        var second = volume.ToByteArray(bigEndian: true);
        var material = new byte[first.Length + second.Length];
        first.CopyTo(material.AsSpan());
        second.AsSpan().CopyTo(material.AsSpan(first.Length));
        // For a 16-byte VEK the second XTS half is SHA-256(vek ‖ UUID big-endian)[0..16]. The
        // result is always 32 bytes.
        SHA256.HashData(material).AsSpan(0, 16).CopyTo(key.AsSpan(16));
        return key;
    }

    private string? Hint(Guid volume)
    {
        var part = VolumeKeybag(volume);
        var hint = part?.FirstOrDefault(e => e.Tag == TagPassphraseHint).Blob;
        if (hint == null || hint.Length == 0) return null;
        // UTF-8, NUL-terminated
        var text = Encoding.UTF8.GetString(hint).TrimEnd('\0').Trim();
        // A hint that is empty after trimming, or that contains control characters, is treated as
        // absent rather than shown.
        return text.Length > 0 && !text.Any(char.IsControl) ? text : null;
    }

    /// <summary>The volume's keybag, located through the container keybag and decrypted with the volume's UUID.
    /// Null when it cannot be read.</summary>
    private List<(Guid Uuid, int Tag, byte[] Blob)>? VolumeKeybag(Guid volume)
    {
        var blob = _containerKeys.FirstOrDefault(k => k.Volume == volume && k.Tag == TagUnlockRecords).Value;
        if (blob == null || blob.Length < 16) return null;
        var block = BinaryPrimitives.ReadUInt64LittleEndian(blob);
        var count = BinaryPrimitives.ReadUInt64LittleEndian(blob.AsSpan(8));
        // Both the start block and the block count come from the container keybag and are bounded
        // here before any read.
        if (block == 0 || count is 0 or > 16) return null;
        var bag = ReadKeybag(_reader, _blockSize, block, (int)count, volume, KeybagVolume);
        return bag != null ? Entries(bag) : null;
    }

    private static byte[]? ReadKeybag(ISectorReader reader, uint blockSize, ulong at, int count, Guid owner, uint type)
    {
        // The block number is untrusted, so a huge value can overflow to a negative offset, and
        // this check rejects it. Count is at most 16 and the block size at most 65536, so count *
        // blockSize stays within 1 MiB and fits an int.
        var offset = (long)at * blockSize;
        if (offset < 0 || offset + count * blockSize > reader.Length) return null;
        var data = reader.Read(offset, count * (int)blockSize);
        if (data.Length < count * blockSize) return null;
        // The keybag's XTS key is the owner's UUID (big-endian bytes) written twice, giving two
        // 16-byte halves. The container keybag uses the container UUID and a volume keybag uses
        // that volume's UUID.
        using var xts = new AesXts(owner.ToByteArray(true).Concat(owner.ToByteArray(true)).ToArray());
        Decrypt(xts, data, offset);
        return ApfsObjects.ChecksumValid(data.AsSpan(0, (int)blockSize))
               && ApfsObjects.U32(data, 24) == type && ApfsObjects.U16(data, 32) == 2 ? data : null;
    }

    /// <summary>AES-XTS with 512-byte tweak units numbered from the start of the device.</summary>
    internal static void Decrypt(AesXts xts, Span<byte> data, long offset)
    {
        // The tweak is the absolute device offset divided by 512, not the block number. For
        // example, offset 8192 plus unit 1024 gives tweak 18. A trailing piece shorter than 512
        // bytes is left as read.
        for (var unit = 0; unit + Unit <= data.Length; unit += Unit)
            xts.Decrypt(data.Slice(unit, Unit), (ulong)((offset + unit) / Unit));
    }

    /// <summary>A keybag's entries: uuid, tag, length, value, each padded to the next 16-byte offset.</summary>
    private static List<(Guid Volume, int Tag, byte[] Value)> Entries(byte[] bag)
    {
        var entries = new List<(Guid, int, byte[])>();
        var count = ApfsObjects.U16(bag, 34);
        // The locker length comes from disk, so it is clamped to what the buffer holds after the
        // 48-byte header.
        var locker = (int)Math.Min(ApfsObjects.U32(bag, 36), bag.Length - 48);
        var at = 48;
        // Parsing stops at the declared entry count, at the locker end, or at the first entry
        // whose value would run past the end. Whatever was read before that is kept.
        for (var end = 48 + locker; count-- > 0 && at + 24 <= end;)
        {
            var uuid = new Guid(bag.AsSpan(at, 16), true);
            var tag = ApfsObjects.U16(bag, at + 16);
            var length = ApfsObjects.U16(bag, at + 18);
            if (at + 24 + length > end) break;
            entries.Add((uuid, tag, bag.AsSpan(at + 24, length).ToArray()));
            // Each entry is a 24-byte header plus its value, rounded up to 16. For example, a
            // 10-byte value advances at by (24 + 10 + 15) & ~15 = 48.
            at += (24 + length + 15) & ~15;
        }

        return entries;
    }

    /// <summary>Names from the standard container reader; silent when the container cannot be read as one.</summary>
    private static Dictionary<Guid, string?> VolumeNames(ISectorReader reader, uint blockSize, byte[] nx)
    {
        var names = new Dictionary<Guid, string?>();
        try
        {
            var container = ApfsContainer.TryOpen(reader);
            if (container != null)
                foreach (var volume in container.Volumes) names[volume.Uuid] = volume.Name;
        }
        catch (Exception ex) when (ex is IOException or ArgumentException or InvalidDataException)
        {
            AuditLog.Debug("apfs", reader.DevicePath + ": volume names not read: " + ex.Message);
        }

        return names;
    }

    /// <summary>Key-encryption key from a volume keybag's unlock record (tag 3): salt, iterations, wrapped key.</summary>
    private static Kek? ReadKek(byte[] blob)
    {
        var inner = Der.Find(blob, 0xA3);
        if (inner == null) return null;
        var children = Der.Children(inner);
        if (!children.TryGetValue(0x83, out var wrapped) || !children.TryGetValue(0x84, out var iterations)
            || !children.TryGetValue(0x85, out var salt)) return null;
        // A wrapped length of 24 or 40 is a 16- or 32-byte key plus the 8-byte wrap check value.
        // Anything else cannot be unwrapped.
        if (wrapped.Length is not (24 or 40) || iterations.Length is 0 or > 4) return null;
        var count = 0;
        // The iteration count is a big-endian unsigned integer of up to 4 bytes. For example, 01
        // 86 A0 gives 100000. A 4-byte value with the high bit set turns negative and is rejected
        // below.
        foreach (var b in iterations) count = (count << 8) | b;
        if (count <= 0 || count > 50_000_000) return null;
        return new Kek(wrapped, salt, count, wrapped.Length == 24);
    }

    /// <summary>Volume encryption key from the volume key's entry (A3 / 83), unwrapped and turned into an XTS key.</summary>
    private static byte[]? UnwrapVek(byte[] blob, byte[] kek, Guid volume)
    {
        var inner = Der.Find(blob, 0xA3);
        if (inner == null || !Der.Children(inner).TryGetValue(0x83, out var wrapped)
            || wrapped.Length is not (24 or 40)) return null;
        // The wrapped VEK's length picks the KEK width the same way as in Unlock: 24 bytes means
        // only the first 16 KEK bytes are used.
        var key = KeyWrap.Unwrap(wrapped.Length == 24 ? kek.AsSpan(0, 16) : kek, wrapped);
        if (key == null) return null;
        var vek = XtsKey(key, volume);
        System.Security.Cryptography.CryptographicOperations.ZeroMemory(key);
        return vek;
    }

    private sealed record Kek(byte[] Wrapped, byte[] Salt, int Iterations, bool Aes128);
}

/// <summary>Reads an unlocked APFS device, decrypting blocks as they are read, so the scanners need nothing
/// encryption-aware.</summary>
public sealed class ApfsVolumeReader : ISectorReader, IDisposable, IUnlockedVolume
{
    private readonly ISectorReader _inner;
    private readonly AesXts _xts;
    private readonly int _block;
    private readonly object _gate = new();

    internal ApfsVolumeReader(ISectorReader inner, uint blockSize, Guid volume, string? name, byte[] vek)
    {
        _inner = inner;
        _block = (int)blockSize;
        _xts = new AesXts(vek);
        Volume = volume;
        VolumeName = name;
    }

    /// <summary>The unlocked volume's UUID.</summary>
    public Guid Volume { get; }
    public string? VolumeName { get; }

    public VolumeUnlock Unlock => new("APFS (FileVault)",
        KeyRing.HowUnlocked(ApfsEncryption.KeyRingId(Volume)).GetValueOrDefault());

    public int SectorSize => _inner.SectorSize;
    public long Length => _inner.Length;
    public string DevicePath => _inner.DevicePath + " (APFS, unlocked)";

    public byte[] Read(long offset, int count)
    {
        if (offset < 0 || count < 0) throw new ArgumentOutOfRangeException(nameof(offset));
        if (offset >= Length || count == 0) return [];
        count = (int)Math.Min(count, Length - offset);
        // The read is widened to whole blocks so each one can be decrypted with its own tweaks.
        // For example, with 4096-byte blocks, offset 5000 and count 100 read 4096..8192, and skip
        // is 904.
        var begin = offset / _block * _block;
        var end = ((offset + count + _block - 1) / _block) * _block;
        var data = _inner.Read(begin, (int)Math.Min(end - begin, Length - begin));
        // A short final block from the inner reader is not decrypted, and is not handed back.
        var blocks = data.Length / _block * _block;
        // One AesXts instance is shared by all callers, so decryption is serialized.
        lock (_gate)
        {
            for (var at = 0; at < blocks; at += _block)
            {
                // A block with a valid object checksum and a non-zero type is already plaintext
                var block = data.AsSpan(at, _block);
                // A block whose object checksum is valid and whose type is non-zero is passed
                // through as it is read.
                if (ApfsObjects.ChecksumValid(block) && U32Of(block) != 0) continue;
                ApfsEncryption.Decrypt(_xts, block, begin + at);
            }
        }

        var skip = (int)Math.Min(offset - begin, blocks);
        // If the inner reader returned fewer bytes than asked, take shrinks, and it never goes
        // below zero.
        var take = Math.Max(0, Math.Min(count, blocks - skip));
        return data.AsSpan(skip, take).ToArray();
    }

    private static uint U32Of(ReadOnlySpan<byte> block) => BinaryPrimitives.ReadUInt32LittleEndian(block[24..]);
    public void Dispose() => _xts.Dispose();
}

/// <summary>The handful of ASN.1 operations a keybag needs; not a general reader.</summary>
internal static class Der
{
    private static IEnumerable<(byte Tag, int Start, int Length)> Items(byte[] data, int start, int end)
    {
        for (var at = start; at + 2 <= end;)
        {
            var tag = data[at];
            int length = data[at + 1];
            var header = 2;
            if (length >= 0x80)
            {
                var count = length & 0x7F;
                // Long-form lengths of 1 to 3 bytes are accepted. Indefinite length (0x80) and
                // longer forms stop the walk.
                if (count is > 3 or 0 || at + 2 + count > end) yield break;
                length = 0;
                for (var i = 0; i < count; i++) length = (length << 8) | data[at + 2 + i];
                header += count;
            }

            // An item whose length runs past its enclosing range ends the walk instead of reading
            // beyond it.
            if (at + header + length > end) yield break;
            yield return (tag, at + header, length);
            at += header + length;
        }
    }

    /// <summary>The first value with the given tag at any depth; null when there is none.</summary>
    public static byte[]? Find(byte[] data, byte tag) => Find(data, 0, data.Length, tag, 0);

    /// <summary>The first item with the given tag, with constructed values descended into.</summary>
    private static byte[]? Find(byte[] data, int start, int end, byte tag, int depth)
    {
        // A depth cap of 8 bounds recursion on nested or hostile input.
        if (depth > 8) return null;
        foreach (var (itemTag, at, length) in Items(data, start, end))
        {
            if (itemTag == tag) return data.AsSpan(at, length).ToArray();
            // Bit 0x20 marks a constructed item, whose content is searched as a further sequence
            // of items.
            if ((itemTag & 0x20) != 0 && Find(data, at, at + length, tag, depth + 1) is { } found) return found;
        }

        return null;
    }

    /// <summary>The current entry's children by tag; a tag given more than once keeps its first value.</summary>
    public static Dictionary<byte, byte[]> Children(byte[] data)
    {
        var children = new Dictionary<byte, byte[]>();
        foreach (var (tag, at, length) in Items(data, 0, data.Length))
            children.TryAdd(tag, data.AsSpan(at, length).ToArray());
        return children;
    }
}
