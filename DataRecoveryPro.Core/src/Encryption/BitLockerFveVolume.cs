using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using DataRecoveryPro.Core.Devices;

namespace DataRecoveryPro.Core.Encryption;

/// <summary>
/// A volume sealed with BitLocker or BitLocker To Go. A small portion of
/// the volume is kept in the clear, the rest is encrypted sectors. The key
/// that decrypts those sectors is itself stored encrypted, under one or
/// more wrapping keys. A password, a recovery key (a 48-digit number), a
/// startup key file or a stored clear key can each unwrap it here.
/// </summary>
public sealed class BitLockerFveVolume
{
    // Wrapping key values in the metadata.
    private const ushort ValueKey = 1;
    private const ushort ValueUnicode = 2;
    private const ushort ValueStretchKey = 3;
    private const ushort ValueUseKey = 4;
    private const ushort ValueAesCcm = 5;
    private const ushort ValueVmk = 8;
    private const ushort ValueExternalKey = 9;
    private const ushort ValueOffsetSize = 15;

    // Metadata entry types.
    private const ushort EntryVmk = 2;
    private const ushort EntryFvek = 3;
    private const ushort EntryDescription = 7;
    private const ushort EntryVolumeHeader = 15;

    /// <summary>
    /// The method the volume was formatted with. Recorded once; never derived.
    /// </summary>
    public uint EncryptionMethod { get; private init; }

    public Guid VolumeId { get; private init; }

    /// <summary>
    /// How much of the volume is encrypted, in bytes.
    /// </summary>
    public long EncryptedSize { get; private init; }

    /// <summary>Where the relocated volume header is stored, in volume offsets.</summary>
    public long VolumeHeaderOffset { get; private set; }

    /// <summary>Length of the relocated volume header.</summary>
    public long VolumeHeaderSize { get; private set; }

    public string? Description { get; private set; }
    public bool IsToGo { get; private init; }

    /// <summary>Where the three /FVE regions are, in volume offsets.</summary>
    public long[] MetadataOffsets { get; private init; } = Array.Empty<long>();

    public IReadOnlyList<BitLockerProtectorInfo> Protectors
    {
        get
        {
            var list = new List<BitLockerProtectorInfo>();
            list.AddRange(_vmks.Select(v => v.Info));
            return list.AsReadOnly();
        }
    }

    /// <summary>True if a stored clear key is present; the volume is readable without anyone's secret.</summary>
    public bool HasClearKey => _vmks.Any(v => v.Info.Kind == BitLockerProtector.ClearKey);

    public string MethodName => EncryptionMethod switch
    {
        BitLockerFveMethods.AesCbc128Diffuser => "AES-128 with Diffuser",
        BitLockerFveMethods.AesCbc256Diffuser => "AES-256 with Diffuser",
        BitLockerFveMethods.AesCbc128 => "AES-128",
        BitLockerFveMethods.AesCbc256 => "AES-256",
        BitLockerFveMethods.AesXts128 => "XTS-AES-128",
        BitLockerFveMethods.AesXts256 => "XTS-AES-256",
        _ => $"Method 0x{EncryptionMethod:X4}",
    };

    private readonly ISectorReader _reader;
    private readonly byte[] _metadata;
    private readonly int _entriesStart;
    private readonly List<(BitLockerProtectorInfo Info, int Offset, int Size)> _vmks = new();
    private (int Offset, int Size) _fvek;

    private BitLockerFveVolume(ISectorReader reader, byte[] metadata, int entriesStart)
    {
        _reader = reader;
        _metadata = metadata;
        _entriesStart = entriesStart;
    }

    // ------------------------------------------------------------- discovery

    /// <summary>
    /// BitLocker To Go media carry a different boot signature GUID and keep
    /// the metadata offsets further along in the boot sector.
    /// </summary>
    private static readonly Guid ToGoGuid = new("4967d63b-2e29-4ad8-8399-f6a339e3d001");

    /// <summary>
    /// Opens a BitLocker volume, or returns null if the sector carries no
    /// BitLocker signature. Always reads at least once to tell.
    /// </summary>
    public static BitLockerFveVolume? TryOpen(ISectorReader reader)
    {
        ArgumentNullException.ThrowIfNull(reader);
        var sector = reader.Read(0, 512);
        if (sector.Length < 512)
            return null;

        var signature = Encoding.ASCII.GetString(sector, 3, 8);
        bool standard = signature == "-FVE-FS-";
        bool toGo = !standard && new Guid(sector.AsSpan(0x1A8, 16)) == ToGoGuid;
        if (!standard && !toGo)
            return null;

        // Three 64-bit metadata offsets; the first one that parses wins.
        int at = toGo ? 0x1B8 : 0x0B0;
        foreach (int i in new[] { 0, 1, 2 })
        {
            long offset = BinaryPrimitives.ReadInt64LittleEndian(sector.AsSpan(at + i * 8));
            if (offset <= 0 || (reader.Length > 0 && offset >= reader.Length))
                continue;
            var opened = Parse(reader, offset, toGo);
            if (opened != null)
                return opened;
        }
        return null;
    }

    private static BitLockerFveVolume? Parse(ISectorReader reader, long offset, bool toGo)
    {
        var block = reader.Read(offset, 112);
        if (block.Length < 112 || Encoding.ASCII.GetString(block, 0, 8) != "-FVE-FS-")
            return null;
        ushort version = BinaryPrimitives.ReadUInt16LittleEndian(block.AsSpan(10));
        if (version != 2)
            return null;

        uint logged = BinaryPrimitives.ReadUInt32LittleEndian(block.AsSpan(0x40));
        uint entriesStart = BinaryPrimitives.ReadUInt32LittleEndian(block.AsSpan(0x48));
        // Both bounds are sanity limits on untrusted metadata; a header claiming more than 1 MiB
        // of entries or an entry start beyond 1 KiB is treated as not an FVE block rather than
        // read.
        if (logged < 48 || logged > 1_048_576 || entriesStart < 48 || entriesStart > 1024)
            return null;

        // The logged size counts from offset 0x40 of the block, so entry positions in _metadata
        // are relative to that point, and entriesStart is measured from there too.
        var metadata = reader.Read(offset + 0x40, (int)logged);
        if (metadata.Length < logged)
            return null;

        var volume = new BitLockerFveVolume(reader, metadata, (int)entriesStart)
        {
            EncryptedSize = BinaryPrimitives.ReadInt64LittleEndian(block.AsSpan(0x10)),
            MetadataOffsets = Enumerable.Range(0, 3)
                .Select(i => BinaryPrimitives.ReadInt64LittleEndian(block.AsSpan(0x20 + i * 0x8))).ToArray(),
            VolumeHeaderOffset = BinaryPrimitives.ReadInt64LittleEndian(block.AsSpan(0x38)),
            VolumeId = new Guid(metadata.AsSpan(16, 16)),
            EncryptionMethod = BinaryPrimitives.ReadUInt32LittleEndian(metadata.AsSpan(36)),
            IsToGo = toGo,
        };
        // Entries are read after construction because ReadEntries may overwrite VolumeHeaderOffset
        // with the value from a volume header entry.
        volume.ReadEntries();

        long vh = volume.VolumeHeaderOffset, vs = volume.VolumeHeaderSize;
        // An out-of-range header location or a size above 1 GiB is discarded by setting both to
        // zero, which makes Map skip the relocated-header rules entirely.
        bool headerOk = vh >= 0 && vs >= 0 && vs <= 1024L * 1024 * 1024
            && !(reader.Length > 0 && vh + vs > reader.Length);
        if (!headerOk)
        {
            volume.VolumeHeaderOffset = 0;
            volume.VolumeHeaderSize = 0;
        }

        // Without an FVEK entry nothing can be decrypted, so such a block counts as unparsed and
        // TryOpen moves on to the next offset.
        return volume._fvek.Size > 0 ? volume : null;
    }

    private void ReadEntries()
    {
        int pos = _entriesStart;
        // Each entry starts with a 16-bit size; a size under 8 would never advance pos and a size
        // past the end would read outside the buffer, so either stops the walk.
        while (pos + 8 <= _metadata.Length)
        {
            int size = BinaryPrimitives.ReadUInt16LittleEndian(_metadata.AsSpan(pos));
            if (size < 8 || pos + size > _metadata.Length)
                break;
            var type = BinaryPrimitives.ReadUInt16LittleEndian(_metadata.AsSpan(pos + 2));
            var value = BinaryPrimitives.ReadUInt16LittleEndian(_metadata.AsSpan(pos + 4));

            if (type == EntryVmk && value == ValueVmk && size >= 36)
            {
                var id = new Guid(_metadata.AsSpan(pos + 8, 16));
                // The protector kind sits 26 bytes into the entry's 28-byte property header, which
                // is why the entry must be at least 36 bytes.
                var kind = (BitLockerProtector)BinaryPrimitives.ReadUInt16LittleEndian(_metadata.AsSpan(pos + 8 + 26));
                _vmks.Add((new BitLockerProtectorInfo(kind, id), pos, size));
            }
            else if (type == EntryFvek && value == ValueAesCcm)
            {
                // Only the last FVEK entry is kept if several appear.
                _fvek = (pos, size);
            }
            else if (type == EntryVolumeHeader && value == ValueOffsetSize && size >= 24)
            {
                VolumeHeaderOffset = BinaryPrimitives.ReadInt64LittleEndian(_metadata.AsSpan(pos + 8));
                VolumeHeaderSize = BinaryPrimitives.ReadInt64LittleEndian(_metadata.AsSpan(pos + 16));
            }
            else if (type == EntryDescription && value == ValueUnicode)
            {
                // Stored as UTF-16 with trailing NULs padding the entry.
                Description = Encoding.Unicode.GetString(_metadata, pos + 8, size - 8).TrimEnd('\0');
            }
            pos += size;
        }
    }

    // ------------------------------------------------------------ unlocking

    /// <summary>
    /// Unlocks with a stored clear key, when one is present.
    /// </summary>
    public BitLockerReader? UnlockWithClearKey()
    {
        foreach (var v in _vmks.Where(v => v.Info.Kind == BitLockerProtector.ClearKey))
        {
            // entry header 8, property header 28, then the value
            var entryEnd = v.Offset + v.Size;
            byte[]? clearKey = null;
            byte[]? ccmKey = null;
            // Child values start after the 8-byte entry header and the 28-byte property header.
            foreach (var child in Children(v.Offset + 8 + 28, entryEnd))
            {
                if (child.Value == ValueKey && child.Size >= 44)
                    clearKey = _metadata.AsSpan(child.Offset + 12, child.Size - 12).ToArray();
                if (child.Value == ValueAesCcm)
                    ccmKey = _metadata.AsSpan(child.Offset, child.Size).ToArray();
            }
            if (clearKey == null || ccmKey == null)
                continue;
            var vmk = OpenCcmKey(clearKey, ccmKey);
            if (vmk != null)
            {
                var reader = WithVmk(vmk, UnlockedWith.StoredKey);
                if (reader != null)
                    return reader;
            }
        }
        return null;
    }

    /// <summary>
    /// Unlocks with a password. The password is hashed twice with SHA-256,
    /// then stretched.
    /// </summary>
    public BitLockerReader? UnlockWithPassword(string password)
    {
        // Encoding.Unicode gives UTF-16LE, so "ab" hashes as the four bytes 61 00 62 00.
        var first = SHA256.HashData(Encoding.Unicode.GetBytes(password));
        var hashed = SHA256.HashData(first);
        return UnlockStretched(BitLockerProtector.Password, hashed, UnlockedWith.Password);
    }

    /// <summary>
    /// Unlocks with a recovery key: eight 6-digit groups, each a number
    /// divisible by 11, turned into sixteen bytes.
    /// </summary>
    public BitLockerReader? UnlockWithRecoveryKey(string recoveryKey)
    {
        var keyBytes = RecoveryKeyBytes(recoveryKey);
        if (keyBytes == null)
            return null;
        return UnlockStretched(BitLockerProtector.RecoveryPassword, SHA256.HashData(keyBytes), UnlockedWith.RecoveryKey);
    }

    /// <summary>
    /// Unlocks with the contents of a .bek startup key file. The .bek is an
    /// FVE block whose external key holds the 32-byte key directly; there is
    /// no derivation. Only startup key protectors whose GUID matches the
    /// file's are tried.
    /// </summary>
    public BitLockerReader? UnlockWithStartupKey(byte[] bekFile)
    {
        var ext = StartupKeyOf(bekFile);
        if (ext == null)
            return null;

        foreach (var v in _vmks.Where(v => v.Info.Kind == BitLockerProtector.StartupKey
                                            && v.Info.Id == ext.Value.Id))
        {
            // The wrapped key is inside the entry, after the property header.
            foreach (var child in Children(v.Offset + 8 + 28, v.Offset + v.Size))
            {
                if (child.Value == ValueAesCcm)
                {
                    var vmk = OpenCcmKey(ext.Value.Key,
                        _metadata.AsSpan(child.Offset, child.Size).ToArray());
                    if (vmk != null)
                    {
                        var reader = WithVmk(vmk, UnlockedWith.StartupKeyFile);
                        if (reader != null)
                            return reader;
                    }
                }
            }
        }
        return null;
    }

    /// <summary>
    /// Turns a recovery key into the 16 bytes it decrypts with: eight
    /// 6-digit groups, each a number divisible by 11.
    /// </summary>
    public static byte[]? RecoveryKeyBytes(string recoveryKey)
    {
        var digits = new string(recoveryKey.Where(char.IsDigit).ToArray());
        if (digits.Length != 48)
            return null;
        var bytes = new byte[16];
        for (int i = 0; i < 8; i++)
        {
            int group = int.Parse(digits.AsSpan(i * 6, 6));
            // Each group divided by 11 must fit in 16 bits: 720896 is 65536 × 11, so 720885 is the
            // largest group accepted and gives 65535.
            if (group % 11 != 0 || group >= 720896)
                return null;
            // For example the group 000011 becomes 1, written as bytes 01 00.
            BinaryPrimitives.WriteUInt16LittleEndian(bytes.AsSpan(i * 2), (ushort)(group / 11));
        }
        return bytes;
    }

    private BitLockerReader? UnlockStretched(BitLockerProtector kind, byte[] firstHash, UnlockedWith how)
    {
        foreach (var v in _vmks.Where(v => v.Info.Kind == kind))
        {
            byte[]? salt = null;
            byte[]? ccmKey = null;
            foreach (var child in Children(v.Offset + 8 + 28, v.Offset + v.Size))
            {
                if (child.Value == ValueStretchKey && child.Size >= 28)
                    salt = _metadata.AsSpan(child.Offset + 12, 16).ToArray();
                if (child.Value == ValueAesCcm)
                    ccmKey = _metadata.AsSpan(child.Offset, child.Size).ToArray();
            }
            if (salt == null || ccmKey == null)
                continue;
            var vmk = OpenCcmKey(Stretch(firstHash, salt), ccmKey);
            if (vmk != null)
            {
                var reader = WithVmk(vmk, how);
                if (reader != null)
                    return reader;
            }
        }
        return null;
    }

    /// <summary>
    /// Stretches a password or recovery-key hash: a fixed SHA-256
    /// iterated on blocks that mix in a running counter.
    /// </summary>
    public static byte[] Stretch(byte[] initial, byte[] salt)
    {
        // Layout: 32 bytes last hash, 32 bytes initial hash, 16 bytes salt, 8 bytes counter; the
        // last hash starts as zeros.
        var block = new byte[32 + 16 + 8 + 32];
        initial.CopyTo(block, 32);
        salt.CopyTo(block, 64);
        Span<byte> hash = stackalloc byte[32];
        // 0x100000 is 1,048,576 rounds, so each call costs over a million SHA-256 hashes.
        for (ulong i = 0; i < 0x100000; i++)
        {
            BinaryPrimitives.WriteUInt64LittleEndian(block.AsSpan(80), i);
            SHA256.HashData(block, hash);
            hash.CopyTo(block);
        }
        return block[..32];
    }

    // ------------------------------------------------------ keys and GUIDs

    /// <summary>
    /// The identifier the key ring keeps this volume's key under.
    /// </summary>
    public string KeyRingId => KeyRing.BitLockerId(VolumeId);

    /// <summary>
    /// Opens the volume with a key that is already known for this GUID,
    /// or with a stored clear key. No password is involved at all.
    /// </summary>
    public BitLockerReader? OpenWithKnownKey()
    {
        if (KeyRing.TryGet(KeyRingId, out var method, out var volumeKey,
            out var how) && method == EncryptionMethod)
        {
            // The reader receives the key and may keep its own copy; the local array is wiped
            // either way.
            try { return new BitLockerReader(_reader, this, method, volumeKey, how); }
            finally { System.Security.Cryptography.CryptographicOperations.ZeroMemory(volumeKey); }
        }
        // A key on the ring for a different method is ignored rather than tried.
        return HasClearKey ? UnlockWithClearKey() : null;
    }

    /// <summary>
    /// Unlocks with the volume master key, remembers the result under the
    /// volume's GUID, and opens the reader.
    /// </summary>
    private BitLockerReader? WithVmk(byte[] vmk, UnlockedWith how)
    {
        try
        {
            // The metadata slice is copied because OpenCcmKey takes an array; vmk is wiped in the
            // outer finally even when this fails.
            var fvek = OpenCcmKey(vmk, _metadata.AsSpan(_fvek.Offset, _fvek.Size).ToArray());
            if (fvek == null)
                return null;
            try
            {
                var reader = new BitLockerReader(_reader, this, EncryptionMethod, fvek, how);
                // The key is stored only after the reader is built, so a key rejected by the
                // reader constructor is never remembered.
                KeyRing.Put(KeyRingId, EncryptionMethod, fvek, how);
                return reader;
            }
            finally { System.Security.Cryptography.CryptographicOperations.ZeroMemory(fvek); }
        }
        finally { System.Security.Cryptography.CryptographicOperations.ZeroMemory(vmk); }
    }

    private static byte[]? OpenCcmKey(byte[] key, byte[] entry)
    {
        // Layout: size, type, value, version, nonce[12], MAC[16], ciphertext
        if (entry.Length < 48 || key.Length is not (16 or 24 or 32))
            return null;
        var nonce = entry.AsSpan(8, 12);
        var tag = entry.AsSpan(20, 16);
        var ciphertext = entry.AsSpan(36);
        var plain = new byte[ciphertext.Length];
        try
        {
            using var ccm = new AesCcm(key);
            // AES-CCM checks the tag, so a wrong key throws here and yields null rather than
            // garbage.
            ccm.Decrypt(nonce, ciphertext, tag, plain);
        }
        catch (CryptographicException) { return null; }
        // Inside: a key entry (value 1) whose key starts at byte 12
        var inner = BinaryPrimitives.ReadUInt16LittleEndian(plain);
        // Byte 4 of the decrypted data is the value type; only a key value (1) is accepted, and
        // its 16-bit size must lie between 12 and the plaintext length.
        if (BinaryPrimitives.ReadUInt16LittleEndian(plain.AsSpan(4)) != 1
            || inner < 12 || inner > plain.Length)
            return null;
        return plain[12..inner];
    }

    private IEnumerable<(ushort Value, int Offset, int Size)> Children(int from, int end)
    {
        int pos = from;
        while (pos + 8 <= end)
        {
            int size = BinaryPrimitives.ReadUInt16LittleEndian(_metadata.AsSpan(pos));
            if (size < 8 || pos + size > end)
                yield break;
            yield return (BinaryPrimitives.ReadUInt16LittleEndian(_metadata.AsSpan(pos + 4)), pos, size);
            pos += size;
        }
    }

    /// <summary>
    /// Reads the external key out of a .bek startup key file: the GUID of
    /// the protector it belongs to and the 32-byte key.
    /// </summary>
    public static (Guid Id, byte[] Key)? StartupKeyOf(byte[] bek)
    {
        if (bek.Length < 124)
            return null;
        // The header's entry start is clamped to 48..1024, matching the bounds Parse applies to
        // volumes.
        int pos = (int)Math.Clamp(BinaryPrimitives.ReadUInt32LittleEndian(bek.AsSpan(8)), 48u, 1024u);
        while (pos + 8 <= bek.Length)
        {
            int size = BinaryPrimitives.ReadUInt16LittleEndian(bek.AsSpan(pos));
            if (size < 8 || pos + size > bek.Length)
                break;
            if (BinaryPrimitives.ReadUInt16LittleEndian(bek.AsSpan(pos + 4)) == ValueExternalKey && size >= 32)
            {
                var id = new Guid(bek.AsSpan(pos + 8, 16));
                // Children start past the 8-byte entry header, the 16-byte GUID and 8 more header
                // bytes.
                int child = pos + 8 + 24;
                while (child + 8 <= pos + size)
                {
                    int childSize = BinaryPrimitives.ReadUInt16LittleEndian(bek.AsSpan(child));
                    if (childSize < 8 || child + childSize > pos + size)
                        break;
                    if (BinaryPrimitives.ReadUInt16LittleEndian(bek.AsSpan(child + 4)) == ValueKey && childSize >= 44)
                        return (id, bek.AsSpan(child + 12, 32).ToArray());
                    child += childSize;
                }
            }
            pos += size;
        }
        return null;
    }
}
