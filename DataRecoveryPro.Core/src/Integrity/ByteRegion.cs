namespace DataRecoveryPro.Core.Integrity;

/// <summary>
/// A region of bytes a hash could not read.
/// </summary>
/// <param name="Offset">Position within the source.</param>
/// <param name="Length">How many bytes could not be read.</param>
public readonly record struct ByteRegion(long Offset, long Length);
