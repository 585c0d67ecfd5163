namespace DataRecoveryPro.Core.Devices.Volumes;

/// <summary>
/// One piece of a concatenated volume: <paramref name="Length"/> bytes of the volume from
/// <paramref name="LogicalStart"/> on, held by <paramref name="Source"/> from
/// <paramref name="SourceOffset"/> on. A null source is a piece with nothing behind it.
/// </summary>
public sealed record VolumeExtent(long LogicalStart, long Length, ISectorReader? Source, long SourceOffset = 0);
