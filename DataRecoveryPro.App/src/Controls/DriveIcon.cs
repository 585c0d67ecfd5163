using DataRecoveryPro.Core.Devices;

namespace DataRecoveryPro.App.Controls;

/// <summary>Which drive icon a disk is drawn with, from how it is connected and what it is.</summary>
public static class DriveIcon
{
    /// <summary>
    /// The icon for <paramref name="disk"/>; <paramref name="isSystem"/> marks the drive Windows runs
    /// from, which takes the system icon whatever it is.
    /// </summary>
    public static DriveIconKind For(PhysicalDisk disk, bool isSystem) =>
        isSystem ? DriveIconKind.System
        : disk.IsMemoryCard || disk.Bus is StorageBus.Sd or StorageBus.Mmc ? DriveIconKind.Sd
        : disk.Media == MediaKind.Optical ? DriveIconKind.CdRom
        : disk.Bus == StorageBus.Iscsi ? DriveIconKind.Network
        : disk.Media == MediaKind.DiskImage || disk.Bus == StorageBus.Virtual ? DriveIconKind.Image
        // A USB stick is the flash on a USB bus; a USB disk in a case is an external drive.
        : disk.Bus == StorageBus.Usb ? (disk.Media == MediaKind.RemovableFlash ? DriveIconKind.Usb : DriveIconKind.External)
        : disk.Bus == StorageBus.Thunderbolt || disk.Bus == StorageBus.Firewire ? DriveIconKind.External
        : disk.IsRemovable ? DriveIconKind.Removable
        : DriveIconKind.Hdd;
}
