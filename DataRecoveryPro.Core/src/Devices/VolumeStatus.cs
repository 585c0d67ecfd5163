namespace DataRecoveryPro.Core.Devices;

/// <summary>The state Windows reports for a volume.</summary>
/// <remarks>
/// A mounted volume with a known file system is called Mounted, Ok or Healthy in different
/// places, and an inaccessible one Inaccessible or NotAccessible; those names share one value.
/// </remarks>
public enum VolumeStatus
{
    Unknown,
    /// <summary>Mounted with a file system Windows recognises.</summary>
    Mounted,
    /// <summary>Mounted, but Windows recognises no file system on it.</summary>
    Raw,
    /// <summary>A drive letter with no medium in it (an empty card reader).</summary>
    NoMedia,
    /// <summary>The volume could not be opened.</summary>
    Inaccessible,
    /// <summary>A volume a local file-system driver claims but cannot read.</summary>
    LocalUnrecognized,
}
