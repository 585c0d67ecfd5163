using DataRecoveryPro.Core.FileSystems;

namespace DataRecoveryPro.Core.Devices;

    public static partial class ScanTargets
{
	    /// <summary>One partition's sealed state: the identity to list it under, and whether it is locked (null where that is not known).</summary>
	    /// <param name="OwnKey">True where it opened with a key held this session.</param>
	    private sealed record Sealed(VolumeIdentity Identity, bool? Locked, bool OwnKey = false);
}
