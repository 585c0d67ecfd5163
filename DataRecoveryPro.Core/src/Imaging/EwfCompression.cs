namespace DataRecoveryPro.Core.Imaging;

/// <summary>How hard an E01 image's chunks are compressed.</summary>
public enum EwfCompression
{
    /// <summary>Chunks are stored as read.</summary>
    None,

    /// <summary>Quick deflate: most of the saving at little cost in time.</summary>
    Fast,

    /// <summary>The smallest image, at the slowest speed.</summary>
    Best,
}
