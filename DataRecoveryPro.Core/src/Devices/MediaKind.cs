namespace DataRecoveryPro.Core.Devices;

/// <summary>What kind of medium a drive stores its data on.</summary>
/// <remarks>
/// The program names some kinds in more than one way (a rotating or rotational disk, a hard
/// disk); those names share one value.
/// </remarks>
public enum MediaKind
{
    Unknown,
    /// <summary>Spinning platters, with a seek penalty.</summary>
    RotatingDisk,
    /// <summary>Flash with no seek penalty: SSDs and NVMe drives.</summary>
    SolidState,
    /// <summary>USB sticks, SD cards and card readers.</summary>
    RemovableFlash,
    Optical,
    DiskImage,
}
