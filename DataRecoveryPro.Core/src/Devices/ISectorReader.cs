namespace DataRecoveryPro.Core.Devices;

/// <summary>
/// Random-access, read-only view of anything that holds sectors: a physical
/// drive, a disk image, a partition, an assembled array or an unlocked volume.
/// Every scanner, file system and repairer reads through this one shape, so a
/// source never has to know what it is read by.
/// </summary>
public interface ISectorReader
{
    /// <summary>The size in bytes of one sector of the source.</summary>
    int SectorSize { get; }

    /// <summary>The number of bytes the source holds.</summary>
    long Length { get; }

    /// <summary>The path or label that names the source in logs and reports.</summary>
    string DevicePath { get; }

    /// <summary>
    /// Reads up to <paramref name="count"/> bytes at <paramref name="offset"/>.
    /// A read across the end is cut short; an empty array means nothing could be read.
    /// </summary>
    byte[] Read(long offset, int count);
}
