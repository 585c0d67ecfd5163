using DataRecoveryPro.Core.Devices.Identity;

namespace DataRecoveryPro.Core.Devices.Health;

public sealed partial class DriveHealthProbe
{
    /// <summary>
    /// The drive's SMART attribute table (SMART READ DATA, 512 bytes, attributes from byte 2): the
    /// copy Windows published for it when there is one, otherwise asked of the drive itself,
    /// through the USB bridge for a USB drive. Null where no route gives it.
    /// </summary>
    private byte[]? SmartTable(int diskNumber, StorageBus bus, string? pnpDeviceId, out string source)
    {
        if (FindAtaTable(pnpDeviceId) is { } published)
        {
            source = "ATA SMART (Windows)";
            return published;
        }

        source = bus == StorageBus.Usb ? "ATA SMART, Through The USB Bridge" : "ATA SMART";
        // Card media and NVMe answer no ATA command; SAS drives keep their log pages instead.
        if (bus is StorageBus.Sd or StorageBus.Mmc or StorageBus.Nvme or StorageBus.Sas or StorageBus.Scsi
            or StorageBus.FibreChannel or StorageBus.Virtual or StorageBus.Spaces)
            return null;
        return bus == StorageBus.Usb
            ? IdentifyPassThrough.SmartDataThroughBridge(diskNumber)
            : IdentifyPassThrough.SmartDataDirect(diskNumber);
    }
}
