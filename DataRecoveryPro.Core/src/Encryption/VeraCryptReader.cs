using DataRecoveryPro.Core.Devices;

namespace DataRecoveryPro.Core.Encryption;

/// <summary>
/// An unlocked VeraCrypt or TrueCrypt volume: its data area, decrypted sector by sector on read
/// with the master key from its header. The XTS data unit number is the sector's offset in the
/// container divided by 512.
/// </summary>
public sealed class VeraCryptReader : ISectorReader, IUnlockedVolume, IDisposable
{
    private const int Unit = 512;
    private readonly ISectorReader _inner;
    private readonly VeraCryptVolume.Header _header;
    private readonly VeraCryptVolume.XtsCascade _xts;
    private readonly object _gate = new();

    internal VeraCryptReader(ISectorReader inner, VeraCryptVolume.Header header)
    {
        _inner = inner;
        _header = header;
        _xts = VeraCryptVolume.Cascade(header.Cipher, header.MasterKey);
    }

    /// <summary>The cipher the volume was made with, such as "AES" or "AES-Twofish-Serpent".</summary>
    public string Cipher => VeraCryptVolume.Ciphers[_header.Cipher].Name;

    /// <summary>Whether the header that opened is a hidden volume's.</summary>
    public bool IsHidden => _header.Slot is 1 or 3;

    public VolumeUnlock Unlock => new(_header.TrueCrypt ? "TrueCrypt" : "VeraCrypt",
        KeyRing.HowUnlocked(VeraCryptVolume.KeyRingId(_inner)).GetValueOrDefault());

    public int SectorSize => Unit;
    public long Length => _header.DataLength;
    public string DevicePath => $"{_inner.DevicePath} ({(_header.TrueCrypt ? "TrueCrypt" : "VeraCrypt")}, unlocked)";

    public byte[] Read(long offset, int count)
    {
        if (offset < 0 || count < 0) throw new ArgumentOutOfRangeException(nameof(offset));
        if (offset >= Length || count == 0) return [];
        count = (int)Math.Min(count, Length - offset);
        long first = offset / Unit * Unit;
        long last = (offset + count + Unit - 1) / Unit * Unit;
        var raw = _inner.Read(_header.DataOffset + first, (int)(last - first));
        int whole = raw.Length / Unit * Unit;
        lock (_gate)
        {
            for (int i = 0; i < whole; i += Unit)
                _xts.Decrypt(raw.AsSpan(i, Unit), (UInt128)((_header.DataOffset + first + i) / Unit));
        }
        int start = (int)(offset - first);
        int length = Math.Max(0, Math.Min(count, whole - start));
        return length == 0 ? [] : raw.AsSpan(start, length).ToArray();
    }

    public void Dispose() => _xts.Dispose();
}
