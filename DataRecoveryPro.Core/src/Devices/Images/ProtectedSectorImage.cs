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

    /// <summary>
    /// The image as the plain disk it holds: wrapped in the layout <paramref name="sectorFormat"/>
    /// names, or, for a raw image whose sectors read as a disk only through an enlarged layout, in
    /// that one. Every other image is handed back as it is.
    /// </summary>
    public static IImageSource Apply(IImageSource source, string path, string? sectorFormat)
    {
        var layout = SasSectorLayout.FromId(sectorFormat);
        if (layout is null && source is SegmentedRawImage)
        {
            var detected = SasSectorDetector.DetectCached($"image|{Path.GetFullPath(path)}|{source.Length}", source.Read, source.Length);
            layout = detected.Found ? detected.Layout : null;
        }
        return layout is null || layout.IsPlain ? source : new ProtectedSectorImage(source, layout);
    }

    public long Length { get; }
    public string Format => $"{_inner.Format} · {Layout.Name}, Protection Bytes Skipped";
    public byte[] Read(long offset, int count) => Layout.Read(_inner.Read, offset, count, Length);
    public void Dispose() => _inner.Dispose();
}
