namespace DataRecoveryPro.Core.DeviceFeedback;

/// <summary>Which scan the person had run on the device before reporting it.</summary>
public enum FeedbackScanMode
{
    /// <summary>No scan yet; the default of a new form.</summary>
    NotScanned,
    /// <summary>The quick look (Explore).</summary>
    Quick,
    Deep,
    Raw,
}
