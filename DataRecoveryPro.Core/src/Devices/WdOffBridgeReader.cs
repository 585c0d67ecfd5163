using System.Security.Cryptography;

namespace DataRecoveryPro.Core.Devices;

/// <summary>
/// A bare WD disk read decrypted without its enclosure: every 16 bytes of the data area,
/// up to the key block, decrypted with the disk's data key in AES-256 (ECB), as the
/// enclosure's bridge wrote them. Read-only.
/// </summary>
public sealed class WdOffBridgeReader : ISectorReader, IDisposable
{
    private readonly ISectorReader _disk;
    private readonly Aes _aes;
    private readonly object _gate = new();

    public WdOffBridgeReader(ISectorReader disk, byte[] dataKey, long dataLength)
    {
        ArgumentNullException.ThrowIfNull(disk);
        ArgumentNullException.ThrowIfNull(dataKey);
        _disk = disk;
        _aes = Aes.Create();
        _aes.Key = dataKey;
        Length = Math.Clamp(dataLength, 0, disk.Length);
    }

    public int SectorSize => _disk.SectorSize;
    public long Length { get; }
    public string DevicePath => _disk.DevicePath + " (WD, decrypted)";

    public byte[] Read(long offset, int count)
    {
        if (offset < 0 || count <= 0 || offset >= Length) return [];
        count = (int)Math.Min(count, Length - offset);
        // Widened to whole 16-byte blocks, decrypted, then cut back to the bytes asked for.
        var start = offset & ~15L;
        var end = Math.Min(Length, (offset + count + 15) & ~15L);
        var raw = _disk.Read(start, (int)(end - start));
        var whole = raw.Length & ~15;
        if (whole == 0) return [];
        byte[] plain;
        lock (_gate)
            plain = _aes.DecryptEcb(raw.AsSpan(0, whole), PaddingMode.None);
        var at = (int)(offset - start);
        if (plain.Length <= at) return [];
        return plain.AsSpan(at, Math.Min(count, plain.Length - at)).ToArray();
    }

    public void Dispose() => _aes.Dispose();
}
