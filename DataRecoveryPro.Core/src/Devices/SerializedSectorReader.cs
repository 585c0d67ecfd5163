namespace DataRecoveryPro.Core.Devices;

/// <summary>
/// Lets only one read at a time reach the reader beneath, for a device or a layer that
/// must not be read from several threads at once.
/// </summary>
public sealed class SerializedSectorReader : ISectorReader
{
    private readonly object _gate = new();

    public SerializedSectorReader(ISectorReader inner)
    {
        ArgumentNullException.ThrowIfNull(inner);
        Inner = inner;
    }

    /// <summary>The reader beneath.</summary>
    public ISectorReader Inner { get; }

    public int SectorSize => Inner.SectorSize;
    public long Length => Inner.Length;
    public string DevicePath => Inner.DevicePath;

    public byte[] Read(long offset, int count)
    {
        lock (_gate)
            return Inner.Read(offset, count);
    }
}
