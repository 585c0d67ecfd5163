namespace DataRecoveryPro.Core.Encryption;

using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using DataRecoveryPro.Core.Devices;
using Crypto;

/// <summary>
/// A Core Storage logical volume found in its physical volume's metadata.
/// The metadata is read as 8 KiB metablocks; for each block type the newest revision wins.
/// An encrypted volume is opened with a password (PBKDF2-SHA256 over the user's salt gives
/// the key that unwraps the KEK, which unwraps the volume key) once its encryption context
/// is known, either from the volume header or from the "UpgradeCipher.type" wipe key file.
/// </summary>
public sealed class CoreStorageVolume {
    private const int MetaUnit = 0x2000;        // 8 KiB
    private const int Sector = 512;
    private readonly ISectorReader _reader;
    private readonly List<(long LV, long Length, long PV)> _segments;
    private object? _context;

    public string Name { get; private init; } = "";
    public uint BlockSize { get; }
    public Guid PhysicalVolume { get; }
    public Guid Family { get; private init; }
    public long Length { get; private init; }
    public string ContentHint { get; private init; } = "";
    /// <summary>The passphrase hints of the volume's users, trimmed and without duplicates.</summary>
    public IReadOnlyList<string> Hints { get; private set; } = Array.Empty<string>();
    public bool Encrypted { get; private set; }
    public bool HasContext => _context != null;
    public string KeyRingId => $"corestorage:{Family:D}";

    private CoreStorageVolume(ISectorReader reader, uint blockSize, Guid pv,
        List<(long lv, long length, long pv)> segments) {
        _reader = reader; BlockSize = blockSize; PhysicalVolume = pv; _segments = segments;
    }

    // ---------------- Parsing ----------------

    /// <summary>
    /// Opens the logical volume a Core Storage physical volume describes: its header ("CS" at 88,
    /// version 1) gives the block size, the metadata size and four copies of the metadata, the
    /// first of which that parses is used. Null when the reader holds no Core Storage volume.
    /// </summary>
    public static CoreStorageVolume? TryOpen(ISectorReader reader) {
        ArgumentNullException.ThrowIfNull(reader);
        var head = reader.Read(0, Sector);
        if (head.Length < Sector || head[88] != 'C' || head[89] != 'S'
            || BinaryPrimitives.ReadUInt16LittleEndian(head.AsSpan(90)) != 1) return null;
        uint blockSize = BinaryPrimitives.ReadUInt32LittleEndian(head.AsSpan(96));
        uint metadataSize = BinaryPrimitives.ReadUInt32LittleEndian(head.AsSpan(100));
        if (blockSize is < Sector or > 65536 || metadataSize < MetaUnit || metadataSize > 64 * 1024 * 1024) return null;
        var pv = new Guid(head.AsSpan(304, 16), bigEndian: true);
        for (int copy = 0; copy < 4; copy++) {
            long block = (long)BinaryPrimitives.ReadUInt64LittleEndian(head.AsSpan(104 + copy * 8));
            if (block <= 0 || block * blockSize + metadataSize > reader.Length) continue;
            var metadata = reader.Read(block * blockSize, (int)metadataSize);
            if (metadata.Length < metadataSize) continue;
            var volume = Parse(reader, blockSize, pv, metadata);
            if (volume != null) return volume;
        }
        return null;
    }

    private static CoreStorageVolume? Parse(ISectorReader reader, uint blockSize, Guid pv, byte[] metadata) {
        // 8 KiB metablocks; newest revision per type
        var best = new Dictionary<int, (ulong Rev, int At)>();
        for (int at = 0; at + MetaUnit <= metadata.Length; at += MetaUnit) {
            var blk = metadata.AsSpan(at, MetaUnit);
            if (BinaryPrimitives.ReadUInt16LittleEndian(blk[8..]) != 1) continue;
            int type = BinaryPrimitives.ReadUInt16LittleEndian(blk[10..]);
            ulong rev = BinaryPrimitives.ReadUInt64LittleEndian(blk[16..]);
            // ">=" lets a later block of equal revision replace an earlier one, so among ties the
            // block furthest into the metadata wins.
            if (!best.TryGetValue(type, out var b) || rev >= b.Rev) best[type] = (rev, at);
        }
        // Without a type 26 block there is no LV family descriptor, so no volume is reported.
        if (!best.TryGetValue(26, out var pvd)) return null;

        // the plist named at 128 gives this volume's LV family
        var descriptors = Plist(BlockPlist(metadata, pvd.At, 128)) as Dictionary<string, object?>;
        if (descriptors == null || !Guid.TryParse(descriptors.GetValueOrDefault("com.apple.corestorage.lv.familyUUID") as string, out var family)) return null;

        // offset added to every extent's physical block
        long vhl = 0;
        if (best.TryGetValue(1285, out var vh)
            && BinaryPrimitives.ReadUInt32LittleEndian(metadata.AsSpan(vh.At + 64)) > 0)
            vhl = (long)BinaryPrimitives.ReadUInt64LittleEndian(metadata.AsSpan(vh.At + 64 + 8 + 8)) & 0xFFFFFFFFFFFF;

        // extents, 40 bytes each, from 72; sorted into logical order
        var segments = new List<(long LV, long Length, long PV)>();
        if (best.TryGetValue(773, out var el)) {
            // The count is capped at 203 entries: 72 + 203 * 40 = 8192, so the table never runs
            // past the block.
            int count = (int)Math.Min(BinaryPrimitives.ReadUInt32LittleEndian(metadata.AsSpan(el.At + 64)), 203U);
            for (int i = 0; i < count; i++) {
                var s = el.At + 72 + i * 40;
                long lv = (long)BinaryPrimitives.ReadUInt64LittleEndian(metadata.AsSpan(s + 8));
                long length = BinaryPrimitives.ReadUInt32LittleEndian(metadata.AsSpan(s + 16));
                // Only the low 48 bits of the stored physical block are used, and the header
                // offset is added to every extent.
                long pv2 = vhl + ((long)BinaryPrimitives.ReadUInt64LittleEndian(metadata.AsSpan(s + 32)) & 0xFFFFFFFFFFFF);
                // Zero-length extents and extents that land on physical block 0 are dropped.
                if (length > 0 && pv2 > 0) segments.Add((lv, length, pv2));
            }
        }
        if (segments.Count == 0) return null;
        // Map scans segments in order, so sorting by logical block keeps lookups in volume order.
        segments.Sort((a, b) => a.LV.CompareTo(b.LV));
        // A positive size from the plist wins. Otherwise the end of the furthest extent times the
        // block size is used, e.g. LV 100 + length 50 at 4096 gives 614400 bytes.
        long size = descriptors.GetValueOrDefault("com.apple.corestorage.lv.size") is long lvSize && lvSize > 0
            ? lvSize : segments.Max(v => v.LV + v.Length) * blockSize;

        var vol = new CoreStorageVolume(reader, blockSize, pv, segments) {
            Name = descriptors.GetValueOrDefault("com.apple.corestorage.lv.name") as string ?? "",
            Family = family,
            Length = size,
            ContentHint = descriptors.GetValueOrDefault("com.apple.corestorage.lv.contenthint") as string ?? "",
        };

        // A volume header block carries the encryption context. Without one, the volume counts as
        // encrypted only when no known file system is found at its start.
        if (best.TryGetValue(25, out var vhb)) {
            const int w = 64;
            uint rawSize = BinaryPrimitives.ReadUInt32LittleEndian(metadata.AsSpan(vhb.At+ w + 40));
            uint xmlSize = BinaryPrimitives.ReadUInt32LittleEndian(metadata.AsSpan(vhb.At + w + 44));
            var raw = rawSize != xmlSize ? BlockRawBytes(metadata, vhb.At, w + 48) : BlockPlistBytes(metadata, vhb.At, w + 48);
            // Differing stored and XML sizes mark a zlib-compressed plist. Two bytes or fewer
            // cannot hold a zlib stream.
            if (rawSize != xmlSize && raw.Length > 2) {
                using var inflate = new ZLibStream(new MemoryStream(raw), CompressionMode.Decompress);
                using var unpacked = new MemoryStream(); inflate.CopyTo(unpacked); raw = unpacked.ToArray();
            }
            if (Plist(Encoding.UTF8.GetString(raw)) is Dictionary<string, object?> hdr
                && hdr.GetValueOrDefault("com.apple.corestorage.lvf.encryption.context") is Dictionary<string, object?> ctx)
                vol.SetContext(ctx);
        } else {
            // A volume with no mapped start, or with too few bytes read, counts as encrypted.
            vol.Encrypted = !vol.ReadsPlain();
        }
        return vol;
    }

    /// <summary>True when a known file system shows at the volume's start:
    /// HFS+ or HFSX at offset 1024, or an NTFS, exFAT or FAT boot sector.</summary>
    private bool ReadsPlain() {
        var map = Map(0);
        if (map == null) return false;
        var b = _reader.Read(map.Value.Offset, 1536);
        if (b.Length < 1536) return false;
        if (b[1024] == 0x48 && (b[1025] == '+' || b[1025] == 'X')) return true;   // HFS+ / HFSX
        return b[510] == 0x55 && b[511] == 0xAA
            && (b.AsSpan(3, 8).SequenceEqual("NTFS    "u8) || b.AsSpan(3, 8).SequenceEqual("EXFAT   "u8)
                || b.AsSpan(82, 3).SequenceEqual("FAT"u8));
    }

    /// <summary>A metablock's plist: offset and size are stored at fieldsAt, the XML lies
    /// inside the block past its 64-byte header and ends at the first zero byte.</summary>
    private static string BlockPlist(byte[] metadata, int blockAt, int fieldsAt)
        => Encoding.UTF8.GetString(BlockPlistBytes(metadata, blockAt, fieldsAt));

    private static byte[] BlockPlistBytes(byte[] metadata, int blockAt, int fieldsAt) {
        var xmlAt = (int)BinaryPrimitives.ReadUInt32LittleEndian(metadata.AsSpan(blockAt + fieldsAt));
        var xmlSize = (int)BinaryPrimitives.ReadUInt32LittleEndian(metadata.AsSpan(blockAt + fieldsAt + 4));
        // The XML must start past the 64-byte header and end inside the 8 KiB block, or an empty
        // array comes back.
        if (xmlAt < 64 || xmlSize <= 0 || xmlAt + xmlSize > MetaUnit) return Array.Empty<byte>();
        // Bytes after the first zero are dropped so that padding does not reach the XML parser.
        return metadata.AsSpan(blockAt + xmlAt, xmlSize).ToArray().TakeWhile(b => b != 0).ToArray();
    }

    /// <summary>A metablock's stored plist bytes in full, zero bytes included.</summary>
    private static byte[] BlockRawBytes(byte[] metadata, int blockAt, int fieldsAt) {
        var xmlAt = (int)BinaryPrimitives.ReadUInt32LittleEndian(metadata.AsSpan(blockAt + fieldsAt));
        var xmlSize = (int)BinaryPrimitives.ReadUInt32LittleEndian(metadata.AsSpan(blockAt + fieldsAt + 4));
        if (xmlAt < 64 || xmlSize <= 0 || xmlAt + xmlSize > MetaUnit) return Array.Empty<byte>();
        return metadata.AsSpan(blockAt + xmlAt, xmlSize).ToArray();
    }

    /// <summary>Keeps the encryption context, its users' passphrase hints, and whether it
    /// holds an AES-XTS volume key.</summary>
    private void SetContext(Dictionary<string, object?> context) {
        _context = context;
        var users = context.GetValueOrDefault("CryptoUsers") as List<object?> ?? new List<object?>();
        var hint = new List<string>();
        hint.AddRange(users.OfType<Dictionary<string, object?>>()
            .Select(u => u.GetValueOrDefault("PassphraseHint") as string)
            .Where(h => !string.IsNullOrWhiteSpace(h)).Select(h => h!.Trim()).Distinct());
        Hints = hint.AsReadOnly();
        // Only a wrapped key with algorithm AES-XTS marks the volume encrypted. A context without
        // one leaves Encrypted false.
        Encrypted = (context.GetValueOrDefault("WrappedVolumeKeys") as List<object?> ?? new List<object?>())
            .OfType<Dictionary<string, object?>>().Any(k => k.GetValueOrDefault("BlockAlgorithm") as string == "AES-XTS");
    }

    // ---------------- Keys ----------------

    /// <summary>Reads the encryption context from the "UpgradeCipher.type" wipe key file:
    /// AES-XTS with the PV UUID (big-endian) and sixteen zero bytes as key, tweak zero.</summary>
    public bool UseWipeKey(byte[] file) {
        ArgumentNullException.ThrowIfNull(file);
        // AES-XTS here works on whole 16-byte units, so other lengths are rejected before
        // decrypting.
        if (file.Length < 16 || file.Length % 16 != 0) return false;
        // The copy is decrypted in place, so the caller's buffer is left unchanged.
        var data = (byte[])file.Clone();
        byte[] KeyAndTweak() => PhysicalVolume.ToByteArray(true).Concat(new byte[16]).ToArray();
        using (var wipe = new AesXts(KeyAndTweak()))
            wipe.Decrypt(data, 0);
        string xml = Encoding.UTF8.GetString(data).TrimEnd('\0');
        // This is a cheap check that the decryption gave a context before the full XML parse.
        if (!xml.Contains("CryptoUsers", StringComparison.Ordinal)) return false;
        if (Plist(xml) is not Dictionary<string, object?> context) return false;
        SetContext(context);
        return true;
    }

    /// <summary>Unlocks with a passphrase: PBKDF2-SHA256 of its UTF-8 bytes over each user's
    /// salt unwraps the KEK, which unwraps an AES-XTS volume key; that key goes on the key ring.
    /// Returns null on success, else a message.</summary>
    public string? Unlock(string password) {
        ArgumentNullException.ThrowIfNull(password);
        // The context comes only from SetContext, through the volume header or a wipe key file.
        if (_context is not Dictionary<string, object?> context)
            return "The volume's encryption context was not found. A Mac's startup disk keeps it on its Recovery HD partition: scan the whole disk.";
        var users = (context.GetValueOrDefault("CryptoUsers") as List<object?> ?? new List<object?>())
            .OfType<Dictionary<string, object?>>().ToList();
        var wrapped = (context.GetValueOrDefault("WrappedVolumeKeys") as List<object?> ?? new List<object?>())
            .OfType<Dictionary<string, object?>>()
            .Where(k => k.GetValueOrDefault("BlockAlgorithm") as string == "AES-XTS"
                && k.GetValueOrDefault("KEKWrappedVolumeKeyStruct") is byte[] b && b.Length >= 32).ToList();
        if (wrapped.Count == 0) return "The volume's encryption context holds no volume key.";

        var pw = Encoding.UTF8.GetBytes(password);
        try {
            foreach (var user in users) {
                // Each user needs 176 bytes: salt at 8, wrapped KEK at 32, and iteration counts at
                // 168 and 172.
                if (user.GetValueOrDefault("PassphraseWrappedKEKStruct") is not byte[] p || p.Length < 176) continue;
                byte[] salt = p.AsSpan(8, 16).ToArray(), kekWrapped = p.AsSpan(32, 24).ToArray();
                var iterations = (int)BinaryPrimitives.ReadUInt32LittleEndian(p.AsSpan(168));
                // If the count at 168 falls outside 2 to 50,000,000, the one at 172 is tried. When
                // both fall outside, the user is skipped.
                if (iterations is <= 1 or > 50_000_000) iterations = (int)BinaryPrimitives.ReadUInt32LittleEndian(p.AsSpan(172));
                if (iterations is <= 1 or > 50_000_000) continue;
                // The 16-byte derived key is the key-wrap key for the 24-byte wrapped KEK.
                byte[] passKey = Rfc2898DeriveBytes.Pbkdf2(pw, salt, iterations, HashAlgorithmName.SHA256, 16);
                byte[]? kek = KeyWrap.Unwrap(passKey, kekWrapped);
                CryptographicOperations.ZeroMemory(passKey);
                if (kek == null) continue;
                try {
                    foreach (var vk in wrapped) {
                        // Bytes 8 to 31 hold the wrapped volume key, and the filter above ensures
                        // at least 32 bytes.
                        var inner = ((byte[])vk["KEKWrappedVolumeKeyStruct"]!)[8..32];
                        byte[]? volumeKey = KeyWrap.Unwrap(kek, inner);
                        if (volumeKey == null) continue;
                        // The stored key is the volume key followed by the first 16 bytes of
                        // SHA-256 over the key plus the family UUID in big-endian, under
                        // "AES-XTS-128".
                        byte[] stored = volumeKey.Concat(SHA256.HashData(volumeKey.Concat(Family.ToByteArray(true)).ToArray()).AsSpan(0, 16).ToArray()).ToArray();
                        KeyRing.Put(KeyRingId, 0, stored, UnlockedWith.Password, "AES-XTS-128");
                        CryptographicOperations.ZeroMemory(volumeKey);
                        CryptographicOperations.ZeroMemory(stored);
                        // The first volume key that unwraps under the first KEK that unwraps is
                        // taken. Keys are zeroed before returning.
                        return null;
                    }
                } finally { CryptographicOperations.ZeroMemory(kek); }
            }
            return "That password does not open this volume.";
        } finally { CryptographicOperations.ZeroMemory(pw); }
    }

    /// <summary>A reader once a key is on hand: a plain volume needs none.</summary>
    public CoreStorageReader? OpenWithKnownKey() {
        if (!Encrypted) return new CoreStorageReader(_reader, this, null);
        // The key ring is looked up by family UUID, so any volume of the same family shares the
        // key.
        if (!KeyRing.TryGet(KeyRingId, out _, out var volumeKey, out _)) return null;
        try {
            return new CoreStorageReader(_reader, this, volumeKey);
        } finally { CryptographicOperations.ZeroMemory(volumeKey); }
    }

    /// <summary>Logical byte offset to physical offset and the bytes left in its segment;
    /// null when no segment maps it.</summary>
    internal (long Offset, long Length)? Map(long logical) {
        long block = logical / BlockSize;
        foreach (var s in _segments) {
            // The test is on whole blocks, so an offset within the last block of a segment still
            // maps.
            if (block >= s.LV && block < s.LV + s.Length) {
                long within = logical - s.LV * BlockSize;
                // The length is the bytes from the offset to the segment's end, e.g. LV 10, length
                // 4, block 4096, logical 45056 gives within 4096 and 12288 left.
                return (s.PV * BlockSize + within, s.Length * BlockSize - within);
            }
        }
        return null;
    }

    // ---------------- The plist ----------------

    /// <summary>Plist: dict, array, string, data, integer, true/false, with
    /// ID/IDREF to reuse a value. Nesting deeper than 32 levels reads as null.</summary>
    internal static object? Plist(string xml) {
        if (string.IsNullOrWhiteSpace(xml)) return null;
        // DTDs ignored, nothing resolved
        var doc = new XmlDocument { XmlResolver = null };
        var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null };
        // Wrapping in a root element lets a fragment or a bare value parse as one document.
        using (var reader = XmlReader.Create(new StringReader("<root>" + StripDoctype(xml) + "</root>"), settings))
            doc.Load(reader);
        var ids = new Dictionary<string, object?>();
        var root = doc.DocumentElement!.ChildNodes.OfType<XmlElement>().FirstOrDefault();
        // Both a full plist document and a bare top-level value are accepted.
        if (root?.Name == "plist") root = root.ChildNodes.OfType<XmlElement>().FirstOrDefault();
        return root == null ? null : Value(root, ids, 0);
    }

    /// <summary>Drops the XML declaration and the DOCTYPE so the document can be wrapped in a root element.</summary>
    private static string StripDoctype(string xml) {
        int start = 0;
        // When "?>" is missing, IndexOf gives -1 and start becomes 1, so only the first character
        // is dropped.
        if (xml.StartsWith("<?xml", StringComparison.Ordinal)) start = xml.IndexOf("?>", StringComparison.Ordinal) + 2;
        int doctype = xml.IndexOf("<!DOCTYPE", start, StringComparison.Ordinal);
        if (doctype >= 0) start = xml.IndexOf('>', doctype) + 1;
        return xml.Substring(start);
    }

    private static object? Value(XmlElement e, Dictionary<string, object?> ids, int depth) {
        if (depth > 32) return null;          // a reference inside itself must not spin forever
        object? result;
        switch (e.Name) {
            // An IDREF that appears before its ID, or that is unknown, reads as null.
            case "reference": return ids.GetValueOrDefault(e.GetAttribute("IDREF"));
            case "dict": {
                var d = new Dictionary<string, object?>(StringComparer.Ordinal);
                // The dict is registered before its children so that a reference inside it finds
                // it.
                result = d;     // references inside may point back at the dict being built
                Remember(e, ids, result);
                string? key = null;
                foreach (var child in e.ChildNodes.OfType<XmlElement>()) {
                    if (child.Name == "key") key = child.InnerText;
                    else { if (key != null) d[key] = Value(child, ids, depth + 1); key = null; }
                }
                return d;
            }
            case "array":
                var arr = new List<object?>();
                Remember(e, ids, arr);
                foreach (var child in e.ChildNodes.OfType<XmlElement>()) arr.Add(Value(child, ids, depth + 1));
                return arr;
            case "string": result = e.InnerText; break;
            case "data": result = Convert.FromBase64String(new string(e.InnerText.Where(c => !char.IsWhiteSpace(c)).ToArray())); break;
            case "integer":
                var text = e.InnerText.Trim();
                // A hex value above long.MaxValue wraps to a negative number, because it is cast
                // from ulong.
                result = text.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
                    ? (long)ulong.Parse(text.AsSpan(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture)
                    : long.Parse(text, CultureInfo.InvariantCulture);
                break;
            case "true": result = true; break;
            case "false": result = false; break;
            // Unknown element names read as their text.
            default: result = e.InnerText; break;
        }
        Remember(e, ids, result);
        return result;
    }

    private static void Remember(XmlElement e, Dictionary<string, object?> ids, object? value) {
        var id = e.GetAttribute("ID");
        if (id.Length > 0) ids[id] = value;
    }
}
