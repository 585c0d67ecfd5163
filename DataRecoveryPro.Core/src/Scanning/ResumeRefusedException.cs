namespace DataRecoveryPro.Core.Scanning;

/// <summary>
/// A saved scan that cannot be resumed on the source it was handed: the source is another size,
/// or an image whose contents differ from the one the scan was taken from. Thrown before any
/// sector is read, so nothing of the saved scan is applied to the wrong data.
/// </summary>
public sealed class ResumeRefusedException(ResumeRefusal reason, string message, long savedLength, long length)
    : InvalidOperationException(message)
{
    /// <summary>Why the scan was refused.</summary>
    public ResumeRefusal Reason { get; } = reason;

    /// <summary>The source's length in bytes when the scan was saved.</summary>
    public long SavedLength { get; } = savedLength;

    /// <summary>The length in bytes of the source it was to be resumed on.</summary>
    public long Length { get; } = length;
}
