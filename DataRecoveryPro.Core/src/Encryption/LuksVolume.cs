using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using DataRecoveryPro.Core.Devices;
using DataRecoveryPro.Core.Diagnostics;
using DataRecoveryPro.Core.Encryption.Crypto;

namespace DataRecoveryPro.Core.Encryption;

/// <summary>A LUKS container — <b>dm-crypt's</b> on-disk format, v1 and v2: per slot the <b>KDF</b> the
/// header names — PBKDF2 (SHA-1/256/384/512 through the BCL, other hashes through this library's port) or,
/// for v2, <b>Argon2i/Argon2id</b> — then the slot area decrypted and the <b>anti-forensic merge</b>,
/// verified against the volume's <b>master-key digest</b>, and a reader over the data area.</summary>
/// <remarks><para>The parser follows the format from byte zero: <b>v1</b> has a 592-byte binary header —
/// the MK digest material (20-byte digest, 32-byte salt, iteration count) and eight 48-byte key slots, each
/// an active marker, an iteration count, a 32-byte salt and the offset and stripe count of its
/// <b>anti-forensic (AF)</b> key material; <b>v2</b> has a binary header pointing at the JSON area with the
/// keyslots (per slot a PBKDF2 or <b>Argon2</b> KDF, area offset, key size and encryption, AF stripes and
/// hash), the digests (PBKDF2 over the salt/digest/keyslot references) and segments (offset, size,
/// encryption, sector size, IV tweak). Each enabled slot's KDF and then its AF material is tried with the
/// passphrase, and the result is checked against the digest before the reader comes back; the recovered key
/// stays in the session's key ring under <see cref="KeyRingId"/>.</para>
/// <para>The anti-forensic diffusion is <c>crypto/diffuse.c</c>: each hash-length block is hashed with a
/// 4-byte big-endian block counter prepended, the final block clamped to the remaining length.</para></remarks>
public sealed class LuksVolume
{
    private const int Sector = 512;
    private readonly ISectorReader _reader;
    private readonly List<Slot> _slots = new();
    private string _digestHash = "sha1";
    private byte[] _digestSalt = Array.Empty<byte>();
    private byte[] _digest = Array.Empty<byte>();
    private int _digestIterations;

    public int Version { get; private init; }
    public string Uuid { get; private init; } = "";
    /// <summary>The encryption mode as the header names it — aes-xts-plain64, aes-cbc-essiv:sha256...</summary>
    public string Cipher { get; private set; } = "";
    /// <summary>The master key's length in bytes.</summary>
    public int MasterKeyBytes { get; private set; }
    /// <summary>Where the encrypted data area begins.</summary>
    public long DataOffset { get; private set; }
    /// <summary>Its length (dynamic: to the end of the partition).</summary>
    public long DataLength { get; private set; }
    public int DataSectorSize { get; private set; } = 512;
    public long IvTweak { get; private set; }
    public int ActiveSlots => _slots.Count;
    /// <summary>Each enabled slot's KDF for the report — pbkdf2-{hash}, argon2i or argon2id.</summary>
    public IReadOnlyList<string> SlotKdfs => [.. _slots.Select(s => s.Kdf == "pbkdf2" ? "pbkdf2-" + s.Hash : s.Kdf)];
    /// <summary>The key ring identity of this volume: luks:{lowercase uuid}.</summary>
    public string KeyRingId => "luks:" + Uuid.ToLowerInvariant();

    private LuksVolume(ISectorReader reader) => _reader = reader;

    /// <summary>The LUKS volume whose header starts the partition, or null when there is none or it
    /// cannot be read.</summary>
    public static LuksVolume? TryOpen(ISectorReader reader)
    {
        byte[] head;
        try { head = reader.Read(0, 4096); } catch (System.IO.IOException) { return null; }
        if (head.Length < 592 || head[0] != 'L' || head[1] != 'U' || head[2] != 'K' || head[3] != 'S' ||
            head[4] != 0xBA || head[5] != 0xBE) return null;
        var version = BinaryPrimitives.ReadUInt16BigEndian(head.AsSpan(6));
        try
        {
            return version switch
            {
                1 => OpenV1(reader, head),
                2 => OpenV2(reader, head),
                _ => null,
            };
        }
        catch (Exception ex) when (ex is System.Text.Json.JsonException or FormatException
            or KeyNotFoundException or InvalidOperationException or ArgumentException or System.IO.IOException)
        {
            AuditLog.Debug("luks", $"LUKS header of {reader.DevicePath} not read: {ex.Message}");
            return null;
        }
    }

    private static string Text(byte[] b, int at, int len)
    {
        var end = Array.IndexOf(b, (byte)0, at, len);
        return Encoding.ASCII.GetString(b, at, (end < 0 ? at + len : end) - at);
    }

    private static LuksVolume OpenV1(ISectorReader reader, byte[] h)
    {
        var v = new LuksVolume(reader) { Version = 1, Uuid = Text(h, 168, 40) };
        var cipher = Text(h, 8, 32);
        var mode = Text(h, 40, 32);
        var hashName = Text(h, 72, 32);
        v.Cipher = $"{cipher}-{mode}";
        v.DataOffset = BinaryPrimitives.ReadUInt32BigEndian(h.AsSpan(104)) * (long)Sector;
        v.MasterKeyBytes = (int)BinaryPrimitives.ReadUInt32BigEndian(h.AsSpan(108));
        v.DataLength = Math.Max(reader.Length - v.DataOffset, 0);
        v._digest = h.AsSpan(112, 20).ToArray();
        v._digestSalt = h.AsSpan(132, 32).ToArray();
        v._digestIterations = (int)BinaryPrimitives.ReadUInt32BigEndian(h.AsSpan(164));
        v._digestHash = hashName;
        // Slots at 208, 48 bytes each: active, iterations, salt[32], key material offset, stripes
        for (var s = 0; s < 8; s++)
        {
            var at = 208 + s * 48;
            if (BinaryPrimitives.ReadUInt32BigEndian(h.AsSpan(at)) != 0x00AC71F3u) continue;
            v._slots.Add(new Slot("pbkdf2", hashName,
                (int)BinaryPrimitives.ReadUInt32BigEndian(h.AsSpan(at + 4)), 0, 0,
                h.AsSpan(at + 8, 32).ToArray(),
                BinaryPrimitives.ReadUInt32BigEndian(h.AsSpan(at + 40)) * (long)Sector,
                v.MasterKeyBytes,
                (int)BinaryPrimitives.ReadUInt32BigEndian(h.AsSpan(at + 44)),
                hashName, v.Cipher));
        }
        return v;
    }

    private static LuksVolume? OpenV2(ISectorReader reader, byte[] h)
    {
        var headerSize = (long)BinaryPrimitives.ReadUInt64BigEndian(h.AsSpan(8));
        // The primary json area copy, falling back to the secondary at hdr_offset + hdr_size
        foreach (var at in new[] { 0L, headerSize })
        {
            if (headerSize < 16384 || headerSize > 4 * 1024 * 1024) break;
            var area = reader.Read(at, (int)headerSize);
            var magic = at == 0 ? "LUKS" : "SKUL";
            if (area.Length < headerSize || area[0] != magic[0] || area[1] != magic[1] || area[2] != magic[2] || area[3] != magic[3])
                continue;
            // The JSON area is NUL-padded to its full size
            var end = Array.IndexOf(area, (byte)0, 4096);
            var json = Encoding.UTF8.GetString(area, 4096, (end < 0 ? area.Length : end) - 4096);
            try { return FromJson(reader, Text(area, 168, 40), json); }
            catch (System.Text.Json.JsonException) when (at == 0) { /* secondary copy takes over */ }
        }
        return null;
    }

    private static LuksVolume FromJson(ISectorReader reader, string uuid, string json)
    {
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        var v = new LuksVolume(reader) { Version = 2, Uuid = uuid };
        // The encrypted payload segment
        var seg = root.GetProperty("segments").EnumerateObject()
            .OrderBy(p => int.Parse(p.Name)).First(p => p.Value.GetProperty("type").GetString() == "crypt").Value;
        v.Cipher = seg.GetProperty("encryption").GetString()!;
        v.DataOffset = long.Parse(seg.GetProperty("offset").GetString()!);
        var sizeProp = seg.GetProperty("size").GetString()!;
        v.DataLength = sizeProp == "dynamic" ? Math.Max(reader.Length - v.DataOffset, 0) : long.Parse(sizeProp);
        v.DataSectorSize = seg.TryGetProperty("sector_size", out var ss) ? ss.GetInt32() : Sector;
        v.IvTweak = seg.TryGetProperty("iv_tweak", out var tw) ? long.Parse(tw.GetString()!) : 0;
        // The MK digest — pbkdf2 over the master key
        var digest = root.GetProperty("digests").EnumerateObject()
            .First(p => p.Value.GetProperty("type").GetString() == "pbkdf2").Value;
        v._digestHash = digest.GetProperty("hash").GetString()!;
        v._digestIterations = digest.GetProperty("iterations").GetInt32();
        v._digestSalt = Convert.FromBase64String(digest.GetProperty("salt").GetString()!);
        v._digest = Convert.FromBase64String(digest.GetProperty("digest").GetString()!);
        var referenced = digest.GetProperty("keyslots").EnumerateArray()
            .Select(e => e.GetString()!).ToHashSet();
        foreach (var slot in root.GetProperty("keyslots").EnumerateObject())
        {
            if (slot.Value.GetProperty("type").GetString() != "luks2" ||
                !referenced.Contains(slot.Name)) continue;   // only slots the digest covers
            var kdf = slot.Value.GetProperty("kdf");
            var area = slot.Value.GetProperty("area");
            var af = slot.Value.GetProperty("af");
            var kind = kdf.GetProperty("type").GetString()!;   // pbkdf2 | argon2i | argon2id
            v.MasterKeyBytes = slot.Value.GetProperty("key_size").GetInt32();
            v._slots.Add(new Slot(kind,
                kind == "pbkdf2" ? kdf.GetProperty("hash").GetString()! : "",
                kind == "pbkdf2" ? kdf.GetProperty("iterations").GetInt32() : kdf.GetProperty("time").GetInt32(),
                kind == "pbkdf2" ? 0 : kdf.GetProperty("memory").GetInt32(),
                kind == "pbkdf2" ? 0 : kdf.GetProperty("cpus").GetInt32(),
                Convert.FromBase64String(kdf.GetProperty("salt").GetString()!),
                long.Parse(area.GetProperty("offset").GetString()!), area.GetProperty("key_size").GetInt32(),
                af.GetProperty("stripes").GetInt32(), af.GetProperty("hash").GetString()!,
                area.GetProperty("encryption").GetString()!));
        }
        return v;
    }

    /// <summary>Passphrase unlock: tries each enabled slot's KDF and AF recovery until one yields a key the
    /// master-key digest accepts, and comes back with a reader over the data area. The recovered master key
    /// stays in the session's key ring under <see cref="KeyRingId"/>.</summary>
    public LuksReader? Unlock(string passphrase, CancellationToken cancellation = default)
    {
        var password = Encoding.UTF8.GetBytes(passphrase);
        try { return Unlock(password, UnlockedWith.Password, cancellation); }
        finally { CryptographicOperations.ZeroMemory(password); }
    }

    /// <summary>Keyfile unlock: the file's bytes are the secret, every slot's KDF runs over them as the
    /// password material — LUKS's <c>--key-file</c>, with no trailing-newline stripping, so the raw bytes
    /// are what the slot was made for.</summary>
    public LuksReader? UnlockWithKeyFile(byte[] keyFile, CancellationToken cancellation = default)
    {
        ArgumentNullException.ThrowIfNull(keyFile);
        return Unlock(keyFile, UnlockedWith.KeyFile, cancellation);
    }

    private LuksReader? Unlock(byte[] password, UnlockedWith how, CancellationToken cancellation)
    {
        foreach (var slot in _slots)
        {
            cancellation.ThrowIfCancellationRequested();
            var key = TryUnlockSlot(slot, password);
            if (key is null) continue;
            try
            {
                var reader = new LuksReader(_reader, this, key);
                KeyRing.Put(KeyRingId, 0, key, how, Cipher);
                return reader;
            }
            finally { CryptographicOperations.ZeroMemory(key); }
        }
        return null;
    }

    /// <summary>The already-recovered key from the <see cref="KeyRing"/>. The digest is checked, so a
    /// wrong ring entry reads as locked rather than as garbage.</summary>
    public LuksReader? OpenWithKnownKey()
    {
        if (!KeyRing.TryGet(KeyRingId, out _, out var key, out _)) return null;
        try { return Matches(key) ? new LuksReader(_reader, this, key) : null; }
        finally { CryptographicOperations.ZeroMemory(key); }
    }

    /// <summary>One slot: its KDF over the password, the slot's AF area decrypted with the slot's area
    /// cipher (sector from zero), merged, verified against the master-key digest.</summary>
    private byte[]? TryUnlockSlot(Slot slot, byte[] password)
    {
        if (MasterKeyBytes <= 0 || slot.Stripes <= 0 || slot.KeyBytes <= 0 || slot.Iterations <= 0 ||
            slot.AreaOffset < 0) return null;
        var stripedLength = (long)MasterKeyBytes * slot.Stripes;
        var areaLength = (stripedLength + Sector - 1) / Sector * Sector;
        if (areaLength > int.MaxValue || areaLength > _reader.Length - slot.AreaOffset) return null;
        byte[]? slotKey = slot.Kdf switch
        {
            "pbkdf2" => Pbkdf2(slot.Hash, password, slot.Salt, slot.Iterations, slot.KeyBytes),
            "argon2i" => Argon2.Argon2i(password, slot.Salt, slot.Memory, slot.Iterations, slot.Parallelism, slot.KeyBytes),
            "argon2id" => Argon2.Argon2id(password, slot.Salt, slot.Memory, slot.Iterations, slot.Parallelism, slot.KeyBytes),
            _ => null,
        };
        if (slotKey is null) return null;
        try
        {
            var striped = (int)stripedLength;
            var areaLen = (int)areaLength;
            var area = _reader.Read(slot.AreaOffset, areaLen);
            if (area.Length < areaLen) return null;
            using (var cipher = SectorCipher.Create(slot.AreaCipher, slotKey))
                for (var s = 0; s < areaLen / Sector; s++)
                    cipher.Decrypt(area.AsSpan(s * Sector, Sector), s);
            var candidate = AfMerge(area.AsSpan(0, striped), MasterKeyBytes, slot.Stripes, slot.AfHash);
            CryptographicOperations.ZeroMemory(area);
            if (Matches(candidate)) return candidate;
            CryptographicOperations.ZeroMemory(candidate);
            return null;
        }
        finally { CryptographicOperations.ZeroMemory(slotKey); }
    }

    private bool Matches(byte[] masterKey)
    {
        if (_digestIterations <= 0 || _digest.Length == 0) return false;
        var check = Pbkdf2(_digestHash, masterKey, _digestSalt, _digestIterations, _digest.Length);
        return check is not null && CryptographicOperations.FixedTimeEquals(check, _digest);
    }

    private static byte[]? Pbkdf2(string hash, byte[] password, byte[] salt, int iterations, int length)
    {
        var hashName = HashName(hash);
        if (hashName is { } name)
            return Rfc2898DeriveBytes.Pbkdf2(password, salt, iterations, name, length);
        try { return Crypto.Pbkdf2.Derive(hash.ToLowerInvariant(), password, salt, iterations, length); }
        catch (Exception ex) when (ex is NotSupportedException or ArgumentException) { return null; }
    }

    private static HashAlgorithmName? HashName(string hash) => hash.ToLowerInvariant() switch
    {
        "sha1" => HashAlgorithmName.SHA1,
        "sha256" => HashAlgorithmName.SHA256,
        "sha384" => HashAlgorithmName.SHA384,
        "sha512" => HashAlgorithmName.SHA512,
        _ => null,
    };

    /// <summary>The anti-forensic merge — AFMerge, crypto/af.c: every stripe but the last is XORed in and
    /// diffused; the last lands raw.</summary>
    internal static byte[] AfMerge(ReadOnlySpan<byte> split, int keyBytes, int stripes, string hash)
    {
        var name = HashName(hash);
        // A hash .NET lacks comes from Crypto's own ports, as it did for the slot key's PBKDF2.
        var spec = name is null ? Crypto.Pbkdf2.Spec(hash.ToLowerInvariant()) : null;
        if (name is null && spec is null) throw new NotSupportedException($"The LUKS AF hash '{hash}' is not supported.");
        var d = new byte[keyBytes];
        for (var s = 0; s < stripes - 1; s++)
        {
            var block = split.Slice(s * keyBytes, keyBytes);
            for (var i = 0; i < keyBytes; i++) d[i] ^= block[i];
            Diffuse(d, name, spec);
        }
        var tail = split.Slice((stripes - 1) * keyBytes, keyBytes);
        for (var i = 0; i < keyBytes; i++) d[i] ^= tail[i];
        return d;
    }

    private static void Diffuse(byte[] d, HashAlgorithmName? name, Crypto.HashAlgorithmSpec? spec)
    {
        using var hash = name is { } n ? IncrementalHash.CreateHash(n) : null;
        var hl = hash?.HashLengthInBytes ?? spec!.OutputSize;
        Span<byte> ctr = stackalloc byte[4];
        var blocks = 0;
        for (var at = 0; at < d.Length; at += hl, blocks++)
        {
            var chunk = Math.Min(hl, d.Length - at);
            System.Buffers.Binary.BinaryPrimitives.WriteUInt32BigEndian(ctr, (uint)blocks);
            if (hash is null) { Array.Copy(spec!.Hash([.. ctr, .. d.AsSpan(at, chunk)]), 0, d, at, chunk); continue; }
            hash.AppendData(ctr);
            hash.AppendData(d, at, chunk);
            Array.Copy(hash.GetHashAndReset(), 0, d, at, chunk);
        }
    }

    private sealed record Slot(string Kdf, string Hash, int Iterations, int Memory, int Parallelism, byte[] Salt,
        long AreaOffset, int KeyBytes, int Stripes, string AfHash, string AreaCipher);
}
