namespace DataRecoveryPro.Core.Devices;

/// <summary>
/// How a drive is attached to the machine, as far as Windows or the drive itself tells it.
/// </summary>
/// <remarks>
/// Some connections go by more than one name in the program (FireWire and Firewire, IDE and
/// PATA, an SD card and Secure Digital); those names share one value, so a bus set under one
/// is read under the other.
/// </remarks>
public enum StorageBus
{
    Unknown,
    Scsi,
    Ata,
    /// <summary>Parallel ATA, also called IDE.</summary>
    Pata,
    Sata,
    Firewire,
    FibreChannel,
    Usb,
    Raid,
    Iscsi,
    Sas,
    /// <summary>An SD or microSD card in a built-in slot.</summary>
    Sd,
    /// <summary>MMC or soldered eMMC storage.</summary>
    Mmc,
    /// <summary>A virtual or file-backed disk (a mounted VHD, for instance).</summary>
    Virtual,
    /// <summary>A Storage Spaces virtual disk.</summary>
    Spaces,
    Nvme,
    Ufs,
    Thunderbolt,
}
