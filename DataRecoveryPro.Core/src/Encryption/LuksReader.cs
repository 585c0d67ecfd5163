using DataRecoveryPro.Core.Devices;

namespace DataRecoveryPro.Core.Encryption;

/// <summary>
/// An unlocked LUKS volume: an <see cref="ISectorReader"/> over the payload
/// once <see cref="LuksVolume.TryUnlock"/> yields the master key.  Each
/// sector is decrypted on read, with the tweak anchored at the payload start.
/// </summary>
public sealed class LuksReader : ISectorReader, IUnlockedVolume, IDisposable
{
    private readonly ISectorReader _inner;
    private readonly LuksVolume   _volume;
    private readonly SectorCipher _cipher;
    private readonly int          _unit;
    private readonly object       _gate = new();

    internal LuksReader(ISectorReader inner, LuksVolume volume, byte[] masterKey)
    {
        _inner  = inner;
        _volume = volume;
        _cipher = SectorCipher.Create(volume.Cipher, masterKey);
        _unit   = volume.DataSectorSize;
        Length  = volume.DataLength;
    }

    public LuksVolume Volume => _volume;

    /// <inheritdoc/>
    public VolumeUnlock Unlock => new(
        $"LUKS{_volume.Version}", KeyRing.HowUnlocked(_volume.KeyRingId).GetValueOrDefault());
    public int SectorSize => _unit;
    public long Length { get; }

    public string DevicePath => $"{_inner.DevicePath} (LUKS{_volume.Version}, unlocked)";

    public byte[] Read(long offset, int count)
    {
        if (offset < 0 || count < 0) throw new ArgumentOutOfRangeException(nameof(offset));
        if (offset >= Length || count == 0) return [];
        // Clamps the request to the volume end so the read never runs past the payload.
        count = (int)Math.Min(count, Length - offset);

        // Decrypt whole sectors, then hand back only what was asked for.
        long first = offset / _unit * _unit;
        // Rounds the end up to a sector boundary: with 512-byte sectors, offset 700 and count 100
        // read bytes 512 to 1024.
        long last  = (offset + count + _unit - 1) / _unit * _unit;
        byte[] raw = _inner.Read(_volume.DataOffset + first, (int)(last - first));

        // A short inner read may end mid-sector; that partial tail is left undecrypted.
        int whole = raw.Length / _unit * _unit;
        // The cipher is shared across callers, so decryption is serialised.
        lock (_gate)
        {
            for (int i = 0; i < whole; i += _unit)
            {
                // The tweak counts sectors from the payload start, shifted by the volume's
                // IvTweak.
                _cipher.Decrypt(raw.AsSpan(i, _unit), _volume.IvTweak + (first + i) / _unit);
            }
        }
        int start = (int)(offset - first);
        // Never negative, even when the inner read returned fewer bytes than the requested start.
        int length = Math.Max(0, Math.Min(count, whole - start));
        return length == 0 ? [] : raw.AsSpan(start, length).ToArray();
    }

    public void Dispose() => _cipher.Dispose();
}
