namespace DataRecoveryPro.Core.DeviceFeedback;

/// <summary>The kind of device a report is about, as the person chose it.</summary>
public enum DeviceCategory
{
    /// <summary>A CCTV recorder's disk (DVR or NVR).</summary>
    CctvDvr,
    Raid,
    Nas,
    Linux,
    Macintosh,
    Windows,
    Other,
}
