namespace DataRecoveryPro.Core.Devices;

/// <summary>
/// A disk of enlarged sectors read as the plain disk its data makes up: each sector's extra bytes
/// are left out on the way through, and nothing is written.
/// </summary>
public sealed class SasSectorReader : ISectorReader
{
    private readonly ISectorReader _raw;

    public SasSectorReader(ISectorReader raw, SasSectorLayout layout)
    {
        _raw = raw;
        Layout = layout;
        Length = layout.LogicalLength(raw.Length);
    }

    public SasSectorLayout Layout { get; }
    public int SectorSize => Layout.DataBytes;
    public long Length { get; }
    public string DevicePath => _raw.DevicePath;

    public byte[] Read(long offset, int count) => Layout.Read(_raw.Read, offset, count, Length);
}
