namespace DataRecoveryPro.Core.Organizing.Cctv;

/// <summary>One evidence volume with the cameras whose recordings it holds.</summary>
public sealed record CctvVolume(string? VolumeKey, IReadOnlyList<CctvCamera> Cameras);
