using System.Buffers.Binary;
using System.Security.Cryptography;
using DataRecoveryPro.Core.Devices;
using DataRecoveryPro.Core.Encryption.Crypto;

namespace DataRecoveryPro.Core.Encryption;

/// <summary>
/// A read-only view of a BitLocker volume with its key already unwrapped.
/// Sectors inside the encrypted region are decrypted as they are read;
/// the metadata areas read as zeros, and everything beyond the encrypted
/// boundary passes through untouched.
/// </summary>
public sealed class BitLockerReader : ISectorReader, IDisposable, IUnlockedVolume
{
    /// <summary>
    /// A key supplied at construction wins; otherwise the ring is asked again, falling back to
    /// StoredKey.
    /// </summary>
    public VolumeUnlock Unlock => new(_volume.IsToGo ? "BitLocker To Go" : "BitLocker",
        _how ?? KeyRing.HowUnlocked(_volume.KeyRingId) ?? UnlockedWith.StoredKey);
    private enum Region { Encrypted, Plain, Zero }

    private const int Sector = 512;
    private const long MetadataArea = 64 * 1024;
    private readonly ISectorReader _inner;
    private readonly BitLockerFveVolume _volume;
    private readonly uint _method;
    private readonly UnlockedWith? _how;
    private readonly object _gate = new();
    // AES objects are not thread-safe; both encryption and ECB block
    // encryption reuse state, so calls are serialised.
    private readonly Aes? _cbc;
    private readonly Aes? _sectorKey;
    private readonly AesXts? _xts;

    internal BitLockerReader(ISectorReader inner, BitLockerFveVolume volume, uint method, byte[] fvek,
        UnlockedWith? how = null)
    {
        _inner = inner;
        _volume = volume;
        _method = method;
        // The mechanism handed in wins, else the ring is read here, so Unlock reports how the key
        // was obtained even if the ring changes later.
        _how = how ?? KeyRing.HowUnlocked(volume.KeyRingId);

        switch (method)
        {
            case BitLockerFveMethods.AesCbc128Diffuser:
            case BitLockerFveMethods.AesCbc256Diffuser:
            {
                // 128-bit mode uses 16-byte keys; 256-bit uses 32.
                int length = method == BitLockerFveMethods.AesCbc128Diffuser ? 16 : 32;
                _cbc = Aes.Create();
                _cbc.Key = fvek[..length];
                // The sector key starts at byte 32 when the full 64 bytes are
                // stored, otherwise right after the cipher key.
                _sectorKey = Aes.Create();
                // With a 64-byte key for AES-128, the cipher key is bytes 0..16 and the sector key
                // bytes 32..48.
                _sectorKey.Key = fvek.Length >= 64
                    ? fvek[32..(32 + length)]
                    : fvek[length..(length * 2)];
                break;
            }
            case BitLockerFveMethods.AesCbc128:
            case BitLockerFveMethods.AesCbc256:
                _cbc = Aes.Create();
                _cbc.Key = fvek[..(method == BitLockerFveMethods.AesCbc128 ? 16 : 32)];
                break;
            case BitLockerFveMethods.AesXts128:
            case BitLockerFveMethods.AesXts256:
                // The whole stored key is the cipher; the tweak is the
                // sector number.
                _xts = new AesXts(fvek[..(method == BitLockerFveMethods.AesXts128 ? 32 : 64)]);
                break;
            default:
                throw new NotSupportedException($"BitLocker encryption method 0x{method:X4} is not known.");
        }
    }

    public int SectorSize => Sector;
    public long Length => _inner.Length;
    public string DevicePath => _inner.DevicePath + " (BitLocker, unlocked)";

    public BitLockerFveVolume Volume => _volume;

    public byte[] Read(long offset, int count)
    {
        if (offset < 0 || count <= 0 || offset >= Length)
            return Array.Empty<byte>();
        // Reads are trimmed at the volume end; a read starting at or past it yields an empty
        // array.
        count = (int)Math.Min(count, Length - offset);

        long start = offset / Sector * Sector;
        // The range widens to whole sectors, so reading 10 bytes at 1000 covers 512..1536.
        long end = (offset + count + Sector - 1) / Sector * Sector;
        var buffer = new byte[end - start];

        for (long pos = start; pos < end;)
        {
            var (source, kind) = Map(pos);
            long runEnd = pos + Sector;
            while (runEnd < end)
            {
                var next = Map(runEnd);
                // Regions are separate reads, so a run must stay within one kind.
                if (next.Kind != kind || next.Source != source + (runEnd - pos))
                    break;
                runEnd += Sector;
            }
            int runLength = (int)(runEnd - pos);
            var dest = buffer.AsSpan((int)(pos - start), runLength);
            if (kind == Region.Zero)
            {
                dest.Clear();
                pos = runEnd;
                continue;
            }
            var bytes = _inner.Read(source, runLength);
            // A short inner read leaves the rest of the run as zeros.
            bytes.AsSpan(0, Math.Min(bytes.Length, runLength)).CopyTo(dest);

            if (kind == Region.Encrypted)
                for (int sectorAt = 0; sectorAt + Sector <= runLength; sectorAt += Sector)
                    DecryptSector(dest.Slice(sectorAt, Sector), source + sectorAt);

            pos = runEnd;
        }

        int within = (int)(offset - start);
        // Most calls start on a sector boundary already; don't copy then.
        return within == 0 && buffer.Length == count
            ? buffer
            : buffer.AsSpan(within, count).ToArray();
    }

    /// <summary>Where a logical offset comes from on disk, and how it is treated.</summary>
    private (long Source, Region Kind) Map(long offset)
    {
        // The volume header, read from where it was relocated
        if (_volume.VolumeHeaderSize > 0 && offset < _volume.VolumeHeaderSize)
            return (_volume.VolumeHeaderOffset + offset, Region.Encrypted);

        // The /FVE metadata: three 64 KiB areas, reported as zeros
        foreach (var metadataOffset in _volume.MetadataOffsets)
        {
            // A zero offset is treated as absent, so an unset slot never hides the start of the
            // volume.
            if (metadataOffset > 0 && offset >= metadataOffset && offset < metadataOffset + MetadataArea)
                return (offset, Region.Zero);
        }

        // The place the volume header was relocated to reads as zeros too
        if (_volume.VolumeHeaderSize > 0
            && offset >= _volume.VolumeHeaderOffset
            && offset < _volume.VolumeHeaderOffset + _volume.VolumeHeaderSize)
            return (offset, Region.Zero);

        // Everything past the encrypted boundary is plain
        if (_volume.EncryptedSize > 0 && offset >= _volume.EncryptedSize)
            return (offset, Region.Plain);

        return (offset, Region.Encrypted);
    }

    private void DecryptSector(Span<byte> sector, long offset)
    {
        lock (_gate)
        {
            if (_xts != null)
            {
                // The tweak is the sector number, so offset 4096 uses tweak 8.
                _xts.Decrypt(sector, (UInt128)(offset / Sector));
                return;
            }

            // IV: ECB-encrypt the byte offset in a 16-byte block, then CBC-decrypt.
            Span<byte> ivBlock = stackalloc byte[16];
            ivBlock.Clear();
            BinaryPrimitives.WriteInt64LittleEndian(ivBlock, offset);
            Span<byte> iv = stackalloc byte[16];
            // Both steps use the same key: ECB over the offset yields the IV for CBC.
            _cbc!.EncryptEcb(ivBlock, iv, PaddingMode.None);
            _cbc.DecryptCbc(sector, iv, sector, PaddingMode.None);

            if (_sectorKey != null)
            {
                // The diffuser is undone after CBC, then the sector-key tweak is XORed over the
                // sector.
                ElephantDiffuser.Decrypt(sector);
                // Tweak: ECB-encrypt the offset, then offset | 0x80<<120 with the sector key
                Span<byte> tweak = stackalloc byte[32];
                _sectorKey.EncryptEcb(ivBlock, tweak[..16], PaddingMode.None);
                // Bytes 0..7 still hold the offset; setting byte 15 to 0x80 makes the second tweak
                // half differ from the first.
                ivBlock[15] = 0x80;
                _sectorKey.EncryptEcb(ivBlock, tweak[16..], PaddingMode.None);
                for (int i = 0; i < sector.Length; i++)
                    sector[i] ^= tweak[i % 32];
            }
        }
    }

    public void Dispose()
    {
        _cbc?.Dispose();
        _sectorKey?.Dispose();
        _xts?.Dispose();
    }
}
