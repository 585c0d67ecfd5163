namespace DataRecoveryPro.Core.Devices.Scsi;

/// <summary>The LOG SENSE page codes (SPC-4) read for a drive's health.</summary>
public static class ScsiPages
{
    public const byte WriteErrorsPage = 0x02;
    public const byte ReadErrorsPage = 0x03;
    public const byte VerifyErrorsPage = 0x05;
    public const byte TemperaturePage = 0x0D;
    public const byte StartStopCyclesPage = 0x0E;
}
