using DataRecoveryPro.Core.Integrity;

namespace DataRecoveryPro.Core.Imaging;

/// <summary>
/// Writes a drive's image into the files of one format. Every file is written under its
/// working name (<see cref="ImageWriters.Working"/>); the caller gives each its real name
/// once the image is finished.
/// </summary>
internal interface IImageWriter : IDisposable
{
    /// <summary>Every file the image is written as, in order, under its final name.</summary>
    IReadOnlyList<string> Files { get; }

    /// <summary>Puts <paramref name="data"/> at <paramref name="offset"/> of the drive's image.</summary>
    void Write(long offset, byte[] data);

    /// <summary>
    /// Reads <paramref name="count"/> bytes of the image back from <paramref name="offset"/>
    /// into <paramref name="buffer"/>; what was never written reads as zeros.
    /// </summary>
    void ReadBack(long offset, byte[] buffer, int count);

    /// <summary>
    /// Writes what the format keeps after the data: its tables, the hashes (none for an
    /// image that did not finish) and the regions that could not be read.
    /// <paramref name="nameOf"/> gives the name each file will finally carry.
    /// </summary>
    void Finish(IReadOnlyList<HashValue>? hashes, IReadOnlyList<(long Offset, long Length)> unreadable,
                Func<string, string> nameOf);

    /// <summary>Pushes everything written so far down to the disk.</summary>
    void Flush();
}
