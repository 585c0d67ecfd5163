namespace DataRecoveryPro.Core.Integrity;

/// <summary>How far a hash has got, published while one runs.</summary>
public sealed record HashProgress(
    long BytesDone,
    long TotalBytes,
    double BytesPerSecond,
    TimeSpan Elapsed);
