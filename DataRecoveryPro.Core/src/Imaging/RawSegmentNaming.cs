namespace DataRecoveryPro.Core.Imaging;

/// <summary>How the files of a split raw image are named.</summary>
public enum RawSegmentNaming
{
    /// <summary><c>disk.img.001</c>, <c>disk.img.002</c>, …</summary>
    ExtensionThenNumber,

    /// <summary><c>disk_001.img</c>, <c>disk_002.img</c>, …</summary>
    NumberThenExtension,
}
