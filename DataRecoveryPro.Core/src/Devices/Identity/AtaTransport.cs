namespace DataRecoveryPro.Core.Devices.Identity;

/// <summary>The transport an ATA device reports in IDENTIFY word 222, or implies by its SATA speed bits.</summary>
public enum AtaTransport
{
    Unknown,
    /// <summary>Parallel ATA (word 222 type 0).</summary>
    Parallel,
    /// <summary>Serial ATA (word 222 type 1).</summary>
    Serial,
    /// <summary>No transport word, but SATA speeds are reported.</summary>
    Sata,
}
