namespace DataRecoveryPro.Core.Devices.Volumes;

/// <summary>Identity fields of one Btrfs member, read from its superblock.</summary>
internal sealed record BtrfsMember(string Fsid, ulong DevId, ulong Generation, ulong DeviceCount, string Label, byte[] Superblock);
