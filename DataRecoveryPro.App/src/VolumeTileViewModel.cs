/*
 * Presents one volume of a physical disk as a tile: title, glyph, free-space bar and status texts.
 * It takes the label, letter and sizes from the volume, and the bus, media, model, number and
 * health from the disk. Every member is computed from these two objects each time it is read.
 */
using System;
using DataRecoveryPro.App.Controls;
using DataRecoveryPro.App.Localization;
using DataRecoveryPro.App.Services;
using DataRecoveryPro.Core.Devices;
using DataRecoveryPro.Core.Safety;

namespace DataRecoveryPro.App
{
    public sealed partial class VolumeTileViewModel
    {
        /// <summary>
        /// The disk that holds Volume. All disk-level texts, the external test and the health text
        /// read from it.
        /// </summary>
        private readonly PhysicalDisk _disk;

        public VolumeTileViewModel(VolumeOnDisk volume, PhysicalDisk disk)
        {
            _disk = disk;
            Volume = volume;
        }

        public VolumeOnDisk Volume { get; }

        /// <summary>
        /// Same test as DiskViewModel.IsExternal; change both together.
        /// </summary>
        private bool IsExternal => _disk.IsRemovable || _disk.Bus is StorageBus.Usb or StorageBus.Thunderbolt || _disk.Media == MediaKind.RemovableFlash;

        private bool IsSystemDrive =>
            string.Equals(Volume.DriveLetter, Environment.GetEnvironmentVariable("SystemDrive"), StringComparison.OrdinalIgnoreCase);

        public string Title
        {
            get
            {
                // A non-blank label wins. Otherwise the name is "USB Drive" for removable flash,
                // "External Drive" for other external disks, and "Local Disk" for the rest. A
                // letter is then appended, e.g. label "Backup" with letter D: gives "Backup (D:)".
                string name = !string.IsNullOrWhiteSpace(Volume.Label) ? Volume.Label : Loc.T(IsExternal ? (_disk.Media == MediaKind.RemovableFlash ? "USB Drive" : "External Drive") : "Local Disk");
                return Volume.DriveLetter is { Length: > 0 } letter ? name + " (" + letter + ")" : name;
            }
        }

        /// <summary>
        /// The system drive check comes first, so a system volume gets the Windows glyph even on an
        /// external disk.
        /// </summary>
        public string Glyph => IsSystemDrive ? "MicrosoftWindows" : IsExternal ? (_disk.Media == MediaKind.RemovableFlash ? "UsbFlashDrive" : "HarddiskPlus") : "Harddisk";

        /// <summary>
        /// The null-forgiving reads depend on HasSpace guaranteeing both sizes; the clamp keeps a
        /// free count above size from giving a negative bar. Example: 500 of 1000 bytes free gives
        /// 0.5.
        /// </summary>
        /// <summary>Whether the volume reports both its size and its free space.</summary>
        public bool HasSpace => Volume.SizeInBytes is > 0 && Volume.FreeBytes is not null;

        public double UsedFraction => HasSpace ? Math.Clamp(((double)(Volume.SizeInBytes!.Value - Volume.FreeBytes!.Value)) / Volume.SizeInBytes.Value, 0, 1) : 0;

        /// <summary>
        /// At 90% used or more the bar turns to DangerBrush, e.g. 950 of 1000 bytes used gives
        /// 0.95.
        /// </summary>
        public string BarBrushKey => UsedFraction >= 0.90 ? "DangerBrush" : "PrimaryBrush";

        /// <summary>
        /// Without both sizes this shows the volume's status text instead.
        /// </summary>
        public string SpaceText => HasSpace ? Loc.F("{0} Free Of {1}", DestinationGuard.FormatBytes(Volume.FreeBytes!.Value), DestinationGuard.FormatBytes(Volume.SizeInBytes!.Value)) : Volume.StatusText;

        public string UsedText => HasSpace ? Loc.F("{0:0}% Used · {1}", UsedFraction * 100, DestinationGuard.FormatBytes(Volume.SizeInBytes!.Value - Volume.FreeBytes!.Value)) : "";

        public string DetailText => $"{Volume.StatusText} · {Loc.F("Disk {0}", _disk.Number)} · " + (_disk.Model is { Length: > 0 } model ? model : Loc.T("Unknown model"));

        public PhysicalDisk Disk => _disk;

        public DriveIconKind IconKind => DriveIcon.For(_disk, IsSystemDrive);

        public string TypeText => DriveDescription.TypeText(_disk);

        public string SubtitleText => IsSystemDrive ? Loc.T("System Drive") : (_disk.Model is { Length: > 0 } model ? model : Loc.F("Disk {0}", _disk.Number));

        public string FileSystemText => Volume.FileSystem ?? Volume.StatusText;

        /// <summary>
        /// A size of zero or none shows "—".
        /// </summary>
        public string CapacityText => Volume.SizeInBytes is > 0L and long size ? DestinationGuard.FormatBytes(size) : "—";

        public string UsedPercentText => HasSpace ? $"{UsedFraction * 100:0}%" : "—";

        public string HealthText => DriveHealthScale.DisplayText(_disk, "Image");

        public string HealthBrushKey => DriveHealthScale.BrushKey(_disk);
    }
}
