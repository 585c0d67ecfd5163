namespace DataRecoveryPro.Core.Devices.Images;

/// <summary>An image stored in an enlarged sector format; the logical data is the plain disk.</summary>
/// <remarks>
/// Nothing here changes what a scan does — it is the same disk, in sectors that carry extra
/// bytes of their own. Those bytes are not the disk's data at all, so handing them on would
/// scramble every signature inside a sector; the filesystem work above sees only the logical
/// disk.
/// </remarks>
internal sealed class ProtectedSectorImage : IImageSource
{
    private IImageSource _inner;
    public SasSectorLayout Layout { get; }

    public ProtectedSectorImage(IImageSource inner, SasSectorLayout layout)
    {
        _inner = inner;
        Layout = layout;
        // The layout sets how inner bytes map to logical ones; Read hands it the inner reader and
        // this length to bound requests.
        Length = Layout.LogicalLength(_inner.Length);
    }

    public long Length { get; }
    public string Format => $"{_inner.Format} · {Layout.Name}, Protection Bytes Skipped";
    public byte[] Read(long offset, int count) => Layout.Read(_inner.Read, offset, count, Length);
    public void Dispose() => _inner.Dispose();
}
