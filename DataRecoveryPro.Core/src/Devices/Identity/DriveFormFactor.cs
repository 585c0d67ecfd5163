namespace DataRecoveryPro.Core.Devices.Identity;

/// <summary>The nominal form factor in ATA IDENTIFY word 168, low nibble.</summary>
public enum DriveFormFactor
{
    Unknown,
    Inch525,
    Inch35,
    Inch25,
    Inch18,
    Below18,
    MSata,
    M2,
    MicroSsd,
    CFast,
}
