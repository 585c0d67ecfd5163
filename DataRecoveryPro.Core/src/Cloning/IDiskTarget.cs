namespace DataRecoveryPro.Core.Cloning;

/// <summary>
/// What a clone, an exact copy or a write test writes to: a disk, or an image file standing
/// in for one. Writes are whole sectors at sector-aligned offsets.
/// </summary>
public interface IDiskTarget : IDisposable
{
    /// <summary>What the target is, for logs and messages.</summary>
    string Description { get; }

    /// <summary>The bytes the target holds.</summary>
    long Length { get; }

    /// <summary>Bytes per sector of the target.</summary>
    int SectorSize { get; }

    /// <summary>Makes the target ready to be written, before the first write.</summary>
    void Prepare();

    /// <summary>Writes <paramref name="data"/> at <paramref name="offset"/>.</summary>
    /// <exception cref="IOException">The target refused the write.</exception>
    void Write(long offset, ReadOnlySpan<byte> data);

    /// <summary>Reads <paramref name="count"/> bytes back from <paramref name="offset"/>.</summary>
    byte[] Read(long offset, int count);

    /// <summary>Ends the writing: what was written is made lasting.</summary>
    void Complete();
}
