/*
 * Presents a Core Storage volume as a sector reader. Each read is widened to whole 512-byte
 * sectors, and each logical position is mapped through the volume to a physical run on the inner
 * reader. When a key is given, sectors are decrypted with AES-XTS. Unmapped sectors stay
 * zero-filled, and a short inner read ends the result early. The shared cipher is used under a
 * lock and released by Dispose.
 */
using System;
using DataRecoveryPro.Core.Devices;
using DataRecoveryPro.Core.Encryption.Crypto;

namespace DataRecoveryPro.Core.Encryption;

/// <summary>
/// Reading a FileVault 2 volume. The volume's data is enciphered, block by
/// block, with AES-XTS; this is an XTS layer under the same <see cref="ISectorReader"/>
/// every other source presents, so the recovery pipeline reads a FileVault
/// volume exactly as it reads a plain one.
/// </summary>
public sealed class CoreStorageReader : ISectorReader, IDisposable, IUnlockedVolume
{
    private readonly ISectorReader _inner;
    private readonly CoreStorageVolume _volume;
    private readonly AesXts? _xts;
    private readonly object _gate = new();

    internal CoreStorageReader(ISectorReader inner, CoreStorageVolume volume, byte[]? key)
    {
        _inner = inner;
        _volume = volume;
        // Without a key, reads return the mapped sectors undecrypted.
        _xts = key is null ? null : new AesXts(key);
        Length = volume.Length;
    }

    public CoreStorageVolume Volume => _volume;

    public VolumeUnlock? Unlock => _xts is null
        ? null
        : new VolumeUnlock("Core Storage (FileVault 2)", KeyRing.HowUnlocked(_volume.KeyRingId).GetValueOrDefault());

    public int SectorSize => 512;
    public long Length { get; }
    public string DevicePath => _inner.DevicePath + (_xts is null ? " (Core Storage)" : " (Core Storage, unlocked)");

    public byte[] Read(long offset, int count)
    {
        if (offset < 0 || count < 0)
            throw new ArgumentOutOfRangeException(nameof(offset));
        if (offset >= Length || count == 0)
            return Array.Empty<byte>();
        count = (int)Math.Min(count, Length - offset);

        long regionStart = offset / 512 * 512;
        // The end is rounded up to a sector and capped at Length rounded up. For example, offset
        // 700 and count 100 give a region from 512 to 1024.
        long regionEnd = Math.Min((offset + count + 511) / 512 * 512, (Length + 511) / 512 * 512);
        var region = new byte[regionEnd - regionStart];

        long position = regionStart;
        while (position < regionEnd)
        {
            int want = (int)(regionEnd - position);
            var mapped = _volume.Map(position);
            if (mapped is null)
            {
                // A sector with no mapping is skipped and left as zeros in the region.
                position += Math.Min(want, 512);
                continue;
            }
            (long physical, long contiguous) = mapped.Value;
            want = (int)Math.Min(want, contiguous);

            var chunk = _inner.Read(physical, want);
            if (chunk.Length == 0)
                break;
            int decryptable = chunk.Length / 512 * 512;
            if (_xts is not null)
            {
                lock (_gate)
                    for (int o = 0; o < decryptable; o += 512)
                        _xts.Decrypt(chunk.AsSpan(o, 512), (UInt128)((position + o) / 512));
            }
            chunk.AsSpan(0, decryptable).CopyTo(region.AsSpan((int)(position - regionStart)));
            if (decryptable < want)
            {
                position += decryptable;
                break;
            }
            position += decryptable;
        }

        int skip = (int)(offset - regionStart);
        // After an early break, position can fall short of offset plus count, so only the filled
        // bytes are returned.
        int length = (int)Math.Max(0, Math.Min(count, position - offset));
        return region.AsSpan(skip, length).ToArray();
    }

    public void Dispose() => _xts?.Dispose();
}
