using DataRecoveryPro.Core.Devices;

namespace DataRecoveryPro.Core.Diagnosis;

/// <summary>
/// Re-bases another reader at a partition's offset, so that everything above the device layer
/// can open a file system without knowing where on the disk it begins.
/// </summary>
internal sealed class OffsetReader : ISectorReader
{
    private readonly ISectorReader _inner;
    private readonly long _offset;

    public OffsetReader(ISectorReader inner, long offset)
    {
        _inner = inner;
        _offset = offset;
    }

    public int SectorSize => _inner.SectorSize;

    /// <summary>
    /// Clamped at 0 when the offset lies past the end of the inner reader. For example, a
    /// 1,000-byte device read at offset 1,500 gives a length of 0.
    /// </summary>
    public long Length => Math.Max(0, _inner.Length - _offset);

    public string DevicePath => $"{_inner.DevicePath}+0x{_offset:X}";

    /// <summary>
    /// The offset is not checked here, so reads beyond the partition reach whatever the inner
    /// reader returns at that device position.
    /// </summary>
    public byte[] Read(long position, int count) => _inner.Read(_offset + position, count);
}
