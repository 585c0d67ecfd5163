namespace DataRecoveryPro.Core.Devices;

/// <summary>
/// The overall health verdict of a drive. The values rise with severity, so the worse of two
/// verdicts is the larger. Each verdict is also known under the other names the screens use.
/// </summary>
public enum DeviceHealthState
{
    Unknown = 0,
    Healthy = 1,
    Warning = 2,
    Critical = 3,
}
