namespace DataRecoveryPro.Core.Scanning;

/// <summary>
/// Size is compared first; ImageChanged applies only when the sizes match.
/// </summary>
public enum ResumeRefusal
{
    /// <summary>The image's size in bytes no longer matches.</summary>
    DifferentSize,

    /// <summary>
    /// The size matches but the image's content fingerprint does not - a
    /// different image, or one that changed since the scan paused.
    /// </summary>
    ImageChanged,
}
