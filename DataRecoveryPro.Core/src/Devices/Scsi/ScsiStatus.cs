namespace DataRecoveryPro.Core.Devices.Scsi;

/// <summary>The SCSI status byte values a command can end with.</summary>
public static class ScsiStatus
{
    public const byte Good = 0x00;
    public const byte CheckCondition = 0x02;
    public const byte Busy = 0x08;
}
