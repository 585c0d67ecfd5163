namespace DataRecoveryPro.Core.Devices.Images;

/// <summary>
/// A disk image file of any container format, opened read-only and seen as the
/// flat run of bytes of the disk it holds.
/// </summary>
public interface IImageSource : IDisposable
{
    /// <summary>The length in bytes of the disk held in the image.</summary>
    long Length { get; }

    /// <summary>The name of the image format, as shown to the user.</summary>
    string Format { get; }

    /// <summary>
    /// Reads up to <paramref name="count"/> bytes of the disk at <paramref name="offset"/>;
    /// a read across the end is cut short.
    /// </summary>
    byte[] Read(long offset, int count);
}
