using DataRecoveryPro.Core.Devices.Images;
using DataRecoveryPro.Core.Diagnostics;

namespace DataRecoveryPro.Core.Devices;

/// <summary>
/// Reads a disk image file exactly like a physical drive.
///
/// The whole point of the image workflow: acquire once, read as much as
/// it reliably takes, then hand the finished image to the scanners as
/// many times as needed without ever touching the original media again.
/// </summary>
public sealed class ImageFileReader : ISectorReader, IDisposable
{
    private readonly IImageSource _source;

    /// <summary>The sector size reported for the image.</summary>
    public int SectorSize { get; }
    public long Length => _source.Length;

    public string DevicePath { get; }

    /// <summary>The format of the opened image.</summary>
    public string Format => _source.Format;

    /// <summary>
    /// The format and length of an image, or why it could not be opened,
    /// worked out in one place so every caller agrees on it.
    /// </summary>
    public static (string Path, long Length, string? Refusal) Inspect(
        string path, bool singleFile = false, string? sectorFormat = null)
    {
        // The layout is dropped here so the three-field shape stays unchanged.
        var (path0, length, refusal, _) = Describe(path, singleFile, sectorFormat);
        return (path0, length, refusal);
    }

    /// <summary>
    /// <see cref="Inspect"/> plus the sector layout the image is read with.
    /// Separate and additive on purpose: the three-field result above stays
    /// as it is for every existing caller.
    /// </summary>
    public static (string Path, long Length, string? Refusal, SasSectorLayout Layout) Describe(
        string path, bool singleFile = false, string? sectorFormat = null)
    {
        // Opened only to be described; the source is disposed before returning.
        var (source, refusal) = ImageOpener.Open(path, singleFile: singleFile);
        if (source is null)
            return ("Not Readable", 0L, refusal!, SasSectorLayout.Plain);

        // Applied exactly as Open applies it, so the reported format and length match what a later
        // Open reads.
        source = ProtectedSectorImage.Apply(source, path, sectorFormat);

        // Anything not unwrapped as protected sectors is read as plain sectors.
        var layout = source is ProtectedSectorImage p ? p.Layout : SasSectorLayout.Plain;
        using (source)
            return (source.Format, source.Length, null, layout);
    }

    /// <summary>How the sectors are laid out on the way out of the image.</summary>
    public SasSectorLayout SectorLayout =>
        _source is ProtectedSectorImage p ? p.Layout : SasSectorLayout.Plain;

    /// <summary>
    /// The acquisition hashes stored in the image, when the opened object is
    /// an EWF image that carries them, and empty for every other format -- a
    /// caller never has to know which format it was handed to ask.
    /// </summary>
    public IReadOnlyList<DataRecoveryPro.Core.Integrity.HashValue> StoredHashes =>
        _source is EwfImage ewf ? ewf.StoredHashes : Array.Empty<DataRecoveryPro.Core.Integrity.HashValue>();

    /// <summary>
    /// Opens an image read-only, or returns null when it cannot be opened.
    /// </summary>
    public static ImageFileReader? Open(string path, int sectorSize = 512)
        => Open(path, out _, sectorSize);

    /// <summary>
    /// Same arithmetic as <see cref="Open(string,int)"/>, but returns the
    /// refusal instead of hiding it under a null the caller could only retry.
    /// </summary>
    public static ImageFileReader? Open(string path, out string? refusal, int sectorSize = 512,
        bool singleFile = false, string? sectorFormat = null)
    {
        // The refusal is passed out whether or not the open succeeded, so a null result always
        // comes with its reason.
        var (source, fail) = ImageOpener.Open(path, singleFile: singleFile);
        refusal = fail;
        if (source is null)
        {
            AuditLog.Warning("devices", $"Image '{path}' not opened: {fail}");
            return null;
        }

        // 520/528-byte sectors are not disk images -- they are a disk with a
        // checksum wrapped around every sector, and nothing above this line can
        // read a filesystem out of them raw. Wrapping here opens a READ-ONLY
        // wrapper over the same file (it does not copy, and nothing here
        // writes). Only ever applied to a recognized SAS size: an arbitrary
        // image -- EnCase .E01, X-Ways .X01, AccessData .AD1, or plain
        // .raw/.dd/.img/.bin/.iso -- is never reinterpreted as protected sectors.
        source = ProtectedSectorImage.Apply(source, path, sectorFormat);

        // Logged after wrapping, so the length is that of the decoded disk, not of the file on
        // disk.
        AuditLog.Info("devices", $"Opened image '{path}' read-only: {source.Format}, {source.Length:N0} bytes of disk.");

        // An EWF image carries its own sector size.
        // Report it rather than trusting a caller's guess.
        var actualSector =
            source is EwfImage ewf ? ewf.SectorSize :
            // A protected-sector wrapper reports the DECODED sector size, which
            // for SAS is 4096 -- not the 520/528 bytes walked off the file and
            // not the DEFAULT the caller guessed. Reporting that recognized size is the
            // whole point of unwrapping.
            source is ProtectedSectorImage p && p.Layout?.DataBytes == 4096
                ? 4096
            : sectorSize;

        // The reader takes ownership of the source and disposes it in Dispose.
        return new ImageFileReader(path, source, actualSector);
    }

    /// <summary>
    /// Opens several numbered image files as ONE disk image.
    ///
    /// Big drives are often imaged as .001, .002, .003 ... sets so each file
    /// stays small. Splitting is only ever an accident of file size (FAT32 --
    /// 4 GB per file), never part of an image's meaning, so this function
    /// doesn't know or care why: the caller already resolved which files
    /// belong together.
    /// </summary>
    public static ImageFileReader? OpenSegments(System.Collections.Generic.IReadOnlyList<string> paths, out string? refusal, int sectorSize = 512)
    {
        refusal = null;
        try
        {
            // Any segment that cannot be opened makes the whole set fail; no partial image is
            // returned.
            var source = new SegmentedRawImage(paths);
            AuditLog.Info("devices", $"Opened {paths.Count} files as one raw image, read-only: {source.Length:N0} bytes.");
            // The first segment's path names the whole set.
            return new ImageFileReader(paths[0], source, sectorSize);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            // An unreadable segment is reported in plain words, not as a bare exception.
            refusal = "The files could not be opened: " + PlainError.For(ex);
            return null;
        }
    }

    private ImageFileReader(string path, IImageSource source, int sectorSize)
    {
        DevicePath = path;
        _source = source;
        SectorSize = sectorSize;
    }

    /// <summary>
    /// An empty array is the only failure signal; callers such as the monitor treat length 0 as a
    /// failed read.
    /// </summary>
    public byte[] Read(long offset, int count)
    {
        // Every read is a seek plus a decompression of up to one chunk, so this
        // is the single place that surfaces a truncated, tampered or merely
        // unusual image. They all mean the same thing to the caller: those bytes
        // could not be produced -- never a crash, never a fabricated byte.
        try
        {
            return _source.Read(offset, count);
        }
        catch (Exception ex) when (ex is
            IOException or
            InvalidDataException or      // corrupt compressed data, bad checksum
            ArgumentException or
            OverflowException or
            IndexOutOfRangeException)    // a chunk index past the table's end
        {
            // The offset is logged in hex so it can be matched against sector boundaries.
            AuditLog.Warning("devices", $"Read error at offset 0x{offset:X} in image '{DevicePath}': {ex.GetType().Name}: {ex.Message}");
            return Array.Empty<byte>();
        }
    }

    public void Dispose() => _source.Dispose();
}
