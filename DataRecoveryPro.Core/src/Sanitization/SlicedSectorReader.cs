using System;
using DataRecoveryPro.Core.Devices;

namespace DataRecoveryPro.Core.Sanitization;

/// <summary>
/// A window onto another reader: <see cref="Length"/> bytes starting at <see cref="StartOffset"/>,
/// re-addressed from zero.
///
/// <para>
/// A volume discovered on a source — an NTFS or FAT partition inside an imaged disk — begins part way
/// through that disk, but the scanners that read it record offsets and sizes as though they began at zero.
/// So a whole source is scanned as a sequence of these windows, one per volume.
/// </para>
///
/// <para>
/// The inner reader is borrowed and never disposed: the source's lifetime is the caller's, and the same
/// source is scanned, one volume at a time, before it is released.
/// </para>
/// </summary>
public sealed class SlicedSectorReader : ISectorReader
{
    private readonly ISectorReader _inner;
    private readonly long _startOffset;

    /// <summary>
    /// Arguments are stored as given. Callers pass a start and length that lie inside the inner
    /// reader, as the volume enumerator does.
    /// </summary>
    public SlicedSectorReader(ISectorReader inner, long startOffset, long length, string label)
    {
        _inner = inner;
        _startOffset = startOffset;
        Length = length;
        DevicePath = label;
    }

    /// <summary>The reader this window looks into.</summary>
    public ISectorReader Inner => _inner;

    /// <summary>Where, on that reader, this window begins.</summary>
    public long StartOffset => _startOffset;

    /// <inheritdoc />
    public int SectorSize => _inner.SectorSize;

    /// <inheritdoc />
    public long Length { get; }

    /// <inheritdoc />
    public string DevicePath { get; }

    /// <inheritdoc />
    public byte[] Read(long offset, int count)
    {
        // Offsets are relative to the window. Anything at or past the window's end is empty, even
        // if the inner reader has data there.
        if (offset < 0 || count <= 0 || offset >= Length)
        {
            return Array.Empty<byte>();
        }

        // Bounded to the window so a scanner that reads past its own end cannot wander into the next
        // volume and report a match that belongs to a file it was never shown.
        int wanted = (int)Math.Min(count, Length - offset);
        // The inner reader may still return fewer bytes than asked; that short result is passed
        // through unchanged.
        return _inner.Read(_startOffset + offset, wanted);
    }
}
