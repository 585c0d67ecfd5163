using DataRecoveryPro.Core.Imaging;

namespace DataRecoveryPro.Core.Cloning;

/// <summary>
/// A clone target that is a file: a raw image of the disk the clone would have made, or a
/// fixed VHD when <c>vhd</c> is set (the same bytes with a VHD footer after them).
/// </summary>
public sealed class ImageFileTarget : IDiskTarget
{
    private readonly FileStream _file;
    private readonly bool _vhd;

    public ImageFileTarget(string path, long length, int sectorSize, bool vhd)
    {
        Description = path;
        SectorSize = Math.Max(512, sectorSize);
        Length = length / SectorSize * SectorSize;
        _vhd = vhd;
        _file = new FileStream(path, FileMode.Create, FileAccess.ReadWrite, FileShare.Read, 1 << 20);
    }

    public string Description { get; }
    public long Length { get; }
    public int SectorSize { get; }

    /// <summary>The file is sized to the whole disk, so every offset of it exists.</summary>
    public void Prepare() => _file.SetLength(Length);

    public void Write(long offset, ReadOnlySpan<byte> data)
    {
        if (offset < 0 || offset + data.Length > Length)
            throw new IOException($"The write at byte {offset:N0} lies past the end of the {Length:N0}-byte image.");
        _file.Seek(offset, SeekOrigin.Begin);
        _file.Write(data);
    }

    public byte[] Read(long offset, int count)
    {
        if (offset < 0 || offset >= Length || count <= 0) return [];
        var buffer = new byte[(int)Math.Min(count, Length - offset)];
        _file.Seek(offset, SeekOrigin.Begin);
        _file.ReadExactly(buffer);
        return buffer;
    }

    /// <summary>A VHD gets its footer here, after the last byte of the disk.</summary>
    public void Complete()
    {
        if (_vhd)
        {
            _file.SetLength(Length + 512);
            _file.Seek(Length, SeekOrigin.Begin);
            _file.Write(VhdWriter.Footer(Length));
        }
        _file.Flush(true);
    }

    public void Dispose() => _file.Dispose();
}
