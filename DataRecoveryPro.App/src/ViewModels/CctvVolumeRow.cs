namespace DataRecoveryPro.App.ViewModels;

/// <summary>One volume found on a CCTV recorder's disk, as the CCTV page lists it.</summary>
public sealed record CctvVolumeRow(string Number, string PartitionType, string FileSystem, string SizeText, string StateText);
