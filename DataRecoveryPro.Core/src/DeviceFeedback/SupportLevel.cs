namespace DataRecoveryPro.Core.DeviceFeedback;

/// <summary>How far the collected diagnostics say the device is read already.</summary>
public enum SupportLevel
{
    /// <summary>Nothing was identified, because no drive was given.</summary>
    Unknown,
    /// <summary>Every volume found was recognised and readable.</summary>
    Supported,
    /// <summary>Some volumes were readable, or RAID metadata was found.</summary>
    PartiallySupported,
    /// <summary>Nothing readable was found, only metadata.</summary>
    NotSupported,
}
