using System.Diagnostics.CodeAnalysis;
using System.Management;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
using DataRecoveryPro.Core.Devices.Health;
using DataRecoveryPro.Core.Devices.Identity;
using DataRecoveryPro.Core.Diagnostics;
using DataRecoveryPro.Core.Interop;
using static DataRecoveryPro.Core.Interop.NativeMethods;

namespace DataRecoveryPro.Core.Devices;

/// <summary>
/// Enumerates the storage devices attached to this computer, in strictly read-only
/// fashion. This is the single place in the application that maps the Windows storage
/// stack onto our domain model:
///
///   1. WMI <c>Win32_DiskDrive</c> supplies the <b>inventory</b> — which physical disks
///      exist, their model/serial/size/interface.
///   2. <c>IOCTL_VOLUME_GET_VOLUME_DISK_EXTENTS</c>, with the partition list as a
///      fallback, ties every mounted volume back to the physical disk that holds it.
///   3. A <b>read-only</b> open handle answers the questions WMI cannot: the sector
///      size, TRIM and seek penalty, and whether the drive is write-protected.
///
/// Devices are opened for reading only and shared with every other user of the disk;
/// nothing here writes to a device.
/// </summary>
public sealed class DeviceEnumerator
{
    // ---------------------------------------------------------------------
    // Physical disks
    // ---------------------------------------------------------------------

    /// <summary>
    /// Enumerate every physical disk on the system. A disk whose WMI record is
    /// incomplete still appears, with what could be read, and the
    /// <see cref="PhysicalDisk.Notes"/> explaining what could not.
    /// </summary>
    public IReadOnlyList<PhysicalDisk> EnumerateDisks()
    {
        // Volumes are mapped once, up front, and shared by every disk.
        var volumesByDisk = MapVolumesToDisks();

        var result = new List<PhysicalDisk>();
        var healthProbe = new DriveHealthProbe();
        foreach (var wmi in QueryDiskDrives())
        {
            var notes = new List<string>(wmi.Notes);
            long? size = wmi.Size;
            int? bytesPerSector = null;
            bool? trim = null;
            bool? seekPenalty = null;
            bool? writeBlocked = null;
            var read = ReadState.Unknown;

            using (var handle = OpenReadOnly(wmi.DevicePath))
            {
                if (handle is null || handle.IsInvalid)
                {
                    // The message depends on elevation, because an open that fails while not
                    // elevated is most often a rights problem rather than a device fault.
                    notes.Add(IsElevated()
                        ? "The device could not be opened for reading."
                        : "The device could not be opened. Physical-disk access needs administrator rights.");
                    read = ReadState.Unreadable;
                }
                else
                {
                    read = ReadState.Readable;
                    if (TryGetGeometry(handle, out var geometrySize, out var sector))
                    {
                        // The geometry size replaces the WMI size only when the IOCTL succeeded
                        // with a non-zero sector size. Otherwise the WMI value, which may be null,
                        // is kept.
                        size = geometrySize;
                        bytesPerSector = (int)sector;
                    }
                    else
                    {
                        notes.Add("The geometry query was refused; the capacity is the value reported by Windows.");
                    }

                    trim = TryGetTrim(handle);
                    seekPenalty = TryGetSeekPenalty(handle);
                    // The write-protection answer is only asked for once the device has opened, so
                    // on an unreadable disk it stays null.
                    writeBlocked = WriteBlocker.Windows.ReadOnlyAttribute(wmi.Index);
                }
            }

            // What *kind* of thing is this? The IOCTL says how it spins; WMI says what
            // it's named and how it's plugged in; together with the card-reader test
            // they separate an SD card from a hard drive that just happens to be USB.
            // The extended identity (friendly name, port path, vendor/product IDs)
            // refines both the bus and the card-reader test.
            DriveIdentity? identity = null;
            // Identity is only attempted on a drive that opened. On an unreadable drive, identity
            // stays null and every field falls back to WMI.
            if (read == ReadState.Readable)
            {
                try
                {
                    identity = DriveIdentifier.Identify(wmi.Index, wmi.PnpDeviceId, wmi.Model, wmi.Serial, wmi.Bus);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException or System.Runtime.InteropServices.COMException or ArgumentException or System.Runtime.InteropServices.ExternalException)
                {
                    notes.Add("The drive's own identity could not be read: " + PlainError.For(ex));
                }
            }

            var media = ClassifyMedia(wmi, seekPenalty, identity);
            // An identified connection wins over the WMI bus unless it is Unknown, so a failed or
            // vague identity never erases the WMI answer.
            var bus = identity?.Connection is { } identifiedBus and not StorageBus.Unknown ? identifiedBus : wmi.Bus;

            DriveHealth health;
            // A health failure is turned into an Unknown health record, so one disk that cannot be
            // probed never stops the enumeration of the others.
            try { health = healthProbe.Probe(wmi.Index, wmi.Bus, wmi.PnpDeviceId); }
            catch (Exception ex) when (ex is System.Management.ManagementException or System.Runtime.InteropServices.COMException or IOException)
            { health = DriveHealth.Unknown("Health could not be read: " + PlainError.For(ex)); }

            // A disk with no mapped volumes gets an empty list, never null.
            result.Add(new PhysicalDisk
            {
                Number = wmi.Index,
                Model = identity?.Model ?? wmi.Model,
                SerialNumber = identity?.Serial ?? wmi.Serial,
                Identity = identity,
                SizeInBytes = size,
                BytesPerSector = bytesPerSector,
                Bus = bus,
                Media = media,
                IsRemovable = wmi.IsRemovable || (identity?.RemovableMedia == true && bus == StorageBus.Usb),
                IsMemoryCard = bus is StorageBus.Sd or StorageBus.Mmc
                               || LooksLikeCardReader(wmi.Model, wmi.PnpDeviceId) || (identity?.Usb is { Device: var dev } && UsbVendors.IsCardReader(dev.VendorId, dev.ProductId)),
                TrimEnabled = trim,
                WriteBlocked = writeBlocked,
                Read = read,
                Health = health.State,
                HealthDetail = health,
                PnpDeviceId = wmi.PnpDeviceId,
                Volumes = volumesByDisk.TryGetValue(wmi.Index, out var vols) ? vols : [],
                Notes = notes,
            });
        }

        return result;
    }

    /// <summary>
    /// Every physical drive on the system, from WMI — including ones the process
    /// does not have the rights to open, which is exactly why this half reads WMI
    /// and the other half (<see cref="OpenReadOnly"/>) reads the device itself.
    ///
    /// Private on purpose: the raw record is the join key for everything
    /// <c>EnumerateDisks</c> builds, not a disk anyone outside needs to look at.
    /// The public records are <see cref="PhysicalDisk"/> and <see cref="VolumeOnDisk"/>.
    /// </summary>
#pragma warning disable CA1033, SA1306, SA1502
    private sealed record WmiDisk
    {
        public required int Index { get; init; }
        public required string DevicePath { get; init; }
        public string? Model { get; init; }
        public string? Serial { get; init; }
        public long? Size { get; init; }
        public StorageBus Bus { get; init; }
        public bool IsRemovable { get; init; }
        public string? PnpDeviceId { get; init; }
        public List<string> Notes { get; init; } = [];
    }
#pragma warning restore CA1033, SA1306, SA1502

    private static List<WmiDisk> QueryDiskDrives()
    {
        var disks = new List<WmiDisk>();
        const string Query = "SELECT Index, Model, SerialNumber, Size, InterfaceType, MediaType, PNPDeviceID FROM Win32_DiskDrive";
        try
        {
            using var searcher = new ManagementObjectSearcher(Query);
            foreach (ManagementObject o in searcher.Get())
            {
                using (o)
                {
                    // A record without a uint index cannot be joined to a device path or to
                    // volumes, so it is skipped.
                    if (o["Index"] is not uint index) continue;

                    var mediaType = o["MediaType"] as string;
                    var pnp = o["PNPDeviceID"] as string;
                    disks.Add(new WmiDisk
                    {
                        Index = (int)index,
                        DevicePath = $@"\\.\PhysicalDrive{index}",
                        Model = (o["Model"] as string)?.Trim(),
                        Serial = NormaliseSerial(o["SerialNumber"] as string),
                        Size = o["Size"] is ulong u ? (long)u : null,
                        Bus = ClassifyBus(o["InterfaceType"] as string, pnp, mediaType),
                        IsRemovable = mediaType?.Contains("Removable", StringComparison.OrdinalIgnoreCase) == true,
                        PnpDeviceId = pnp,
                    });
                }
            }
        }
        catch (ManagementException ex)
        {
            // WMI itself can be disabled (Group Policy in some environments); the
            // failure is recorded as a placeholder entry.
            disks.Add(new WmiDisk
            {
                Index = -1,
                DevicePath = string.Empty,
                Model = "Device enumeration unavailable",
                Notes = { "Windows device inventory could not be read: " + PlainError.For(ex) },
            });
        }

        // Entries with a negative index are dropped and the rest are sorted by disk number, so the
        // output order is stable whatever order WMI returns.
        return [.. disks.Where(d => d.Index >= 0).OrderBy(d => d.Index)];
    }

    /// <summary>
    /// WMI returns some serials as a hex string of byte-swapped character pairs. We
    /// decode them back to the printed form, but only when the result is plain
    /// printable text, so a genuine serial that merely looks like hex is left alone.
    /// </summary>
    internal static string? NormaliseSerial(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        var s = raw.Trim();

        // Detect the hex-encoded form: all hex digits, a plausible length, and whole
        // pairs of bytes.
        if (s.Length >= 20 && s.Length <= 80
            && s.All(Uri.IsHexDigit)
            && s.Length % 4 == 0)
        {
            var swapped = new System.Text.StringBuilder(s.Length / 2);
            // Each 4-digit group holds two bytes in swapped order, so the second byte comes out
            // first. "4241" becomes "AB".
            for (var i = 0; i + 3 < s.Length; i += 4)
            {
                swapped.Append((char)Convert.ToInt32(s.Substring(i + 2, 2), 16));
                swapped.Append((char)Convert.ToInt32(s.Substring(i, 2), 16));
            }

            var candidate = swapped.ToString().Trim();
            // The decoded text is kept only if it is non-empty printable ASCII. Otherwise the
            // trimmed raw string is returned unchanged.
            if (candidate.Length > 0 && candidate.All(c => c >= ' ' && c <= '~'))
            {
                return candidate;
            }
        }

        // After the whitespace check above, s is never empty here. The check only makes the null
        // contract explicit.
        return s.Length == 0 ? null : s;
    }

    private static StorageBus ClassifyBus(string? interfaceType, string? pnpDeviceId, string? mediaType = null)
    {
        // The "External" media type overrides the PnP and interface checks, except for NVMe. An
        // NVMe drive in an enclosure therefore still reports as NVMe.
        if (mediaType?.Contains("External", StringComparison.OrdinalIgnoreCase) == true
            && pnpDeviceId?.Contains("NVME", StringComparison.OrdinalIgnoreCase) != true
           )
        {
            // "External hard disk media" is WMI's own word for a drive behind an
            // enclosure or reader; unless the PnP device ID says NVMe, it is
            // treated as USB-attached.
            return StorageBus.Usb;
        }

        if (!string.IsNullOrEmpty(pnpDeviceId))
        {
            // NVMe is tested before the USBSTOR prefix, so an ID that contains both is classified
            // as NVMe.
            if (pnpDeviceId.Contains("NVME", StringComparison.OrdinalIgnoreCase)) return StorageBus.Nvme;
            if (pnpDeviceId.StartsWith("USBSTOR", StringComparison.OrdinalIgnoreCase)) return StorageBus.Usb;
            // SD cards show up as "SD\..." in the PnP tree; the Win32_DiskDrive interface
            // is less specific, so distinguish on the device ID before the interface string.
            if (pnpDeviceId.StartsWith(@"SD\", StringComparison.OrdinalIgnoreCase)) return StorageBus.Sd;
        }

        return interfaceType switch
        {
            "IDE" => StorageBus.Ata,
            // Frequently a whole reader; the card-reader test refines it.
            "USB" => StorageBus.Usb,
            "SCSI" => StorageBus.Scsi,
            // "1394" is FireWire, which has no bus of its own in the model.
            "1394" => StorageBus.Unknown,
            _ => StorageBus.Unknown,
        };
    }

    /// <summary>
    /// Does this look like a memory-card reader (whose slots show up as removable
    /// volumes) rather than a bare disk? Matches well-known card and reader names in
    /// the model and PnP device ID.
    /// </summary>
    public static bool LooksLikeCardReader(string? model, string? pnpDeviceId)
    {
        // Model and PnP ID are joined with a space, so a null part becomes empty and a pattern
        // such as " SD " can match at the seam between them.
        var s = (model + " " + pnpDeviceId).ToUpperInvariant();
        return new[] {
            "SD/MMC", "SD&MMC", "SDXC", "SDHC", "MICROSD", "MICRO SD", "MMC", "CARD READER",
            "CARDREADER", "CARD_READER", "MULTI-CARD", "MULTICARD", "MULTI CARD", "CF CARD",
            "COMPACTFLASH", "COMPACT FLASH", "MS/MS-PRO", "MEMORY STICK", "MS-PRO",
            "XD-PICTURE", "XD PICTURE", "SM/XD", "_SD_", " SD ", "SD CARD", "CFAST", "CFEXPRESS",
        }.Any(s.Contains);
    }

    /// <summary>
    /// The checks run in falling order of confidence. The first one that gives an answer decides,
    /// and Unknown is returned only when none applies.
    /// </summary>
    private static MediaKind ClassifyMedia(WmiDisk wmi, bool? seekPenalty, DriveIdentity? identity = null)
    {
        // The IOCTL's own answer is the highest-confidence signal; everything else
        // here is inference and is only used when the IOCTL didn't answer.
        if (seekPenalty == false) return MediaKind.SolidState;   // no penalty => no arm to seek
        // A null seek penalty means the property was not answered. Only then is the classification
        // left to the weaker signals below.
        if (seekPenalty == true) return MediaKind.RotatingDisk;  // penalty present => a platter

        // The IDENTIFY rotation rate: 1 means non-rotating, a larger value is the
        // spindle speed.
        if (identity?.RotationRate == 1) return MediaKind.SolidState; // non-rotating
        // A rotation rate of 0 or null matches neither test and falls through to the bus-based
        // guesses.
        if (identity?.RotationRate is > 1) return MediaKind.RotatingDisk;

        if (wmi.Bus == StorageBus.Nvme) return MediaKind.SolidState;
        if (wmi.Bus == StorageBus.Sd) return MediaKind.RemovableFlash;
        // A USB disk that is not reported as removable is left to the card-reader test, so a USB
        // hard drive is not called flash.
        if (wmi.Bus == StorageBus.Usb && wmi.IsRemovable) return MediaKind.RemovableFlash;
        if (LooksLikeCardReader(wmi.Model, wmi.PnpDeviceId)) return MediaKind.RemovableFlash;

        return MediaKind.Unknown;
    }

    // ---------------------------------------------------------------------
    // Volume → disk mapping
    // ---------------------------------------------------------------------

    /// <summary>
    /// Map every mounted volume onto the physical disk(s) that hold it, returning a
    /// <c>diskNumber → volumes</c> dictionary. One volume maps to exactly one disk for a
    /// basic partition, but Storage Spaces and mirrored virtual disks can span several,
    /// so the value side is a list and a volume appears under each of its disks.
    /// </summary>
    public static Dictionary<int, List<VolumeOnDisk>> MapVolumesToDisks()
    {
        var map = new Dictionary<int, List<VolumeOnDisk>>();

        foreach (var volume in EnumerateVolumes())
        {
            // A spanned volume is added under every disk it touches, so the same VolumeOnDisk
            // object can appear in several lists.
            foreach (var disk in volume.DiskNumbers)
            {
                if (!map.TryGetValue(disk, out var list))
                {
                    list = [];
                    map[disk] = list;
                }

                list.Add(volume);
            }
        }

        return map;
    }

    /// <summary>
    /// Every mounted, lettered volume, with its size, label and file system, plus which
    /// disk(s) it lives on.
    ///
    /// <para>
    /// Sizes come from <c>DriveInfo</c>, which needs no elevation. Network shares and
    /// drives without a root directory are skipped; a drive that is not ready is
    /// reported as having no media (removable and optical drives) or as inaccessible.
    /// </para>
    /// </summary>
    public static IReadOnlyList<VolumeOnDisk> EnumerateVolumes()
    {
        var result = new List<VolumeOnDisk>();
        DriveInfo[] drives;
        try { drives = DriveInfo.GetDrives(); }
        catch (IOException) { return result; }

        // The partition list is the fallback for volumes that refuse the disk-extents
        // query; without it such volumes would be attributed to no disk at all.
        var extentsByLetter = System.Linq.Enumerable.ToDictionary(
            System.Linq.Enumerable.GroupBy(StoragePartitions.Query().Where(p => p.DriveLetter is not null), p => p.DriveLetter!, StringComparer.OrdinalIgnoreCase),
            g => g.Key,
            g => g.Select(p => p.DiskNumber).Distinct().ToList(),
            StringComparer.OrdinalIgnoreCase);
        foreach (var drive in drives)
        {
            switch (drive.DriveType)
            {
                case DriveType.NoRootDirectory:
                case DriveType.Network:
                    // These aren't volumes on a disk *we* drive: a network share has no
                    // local disk, and an unassigned root can't be read at all.
                    continue;
            }

            // The trailing backslash is removed so the letter matches both the partition-list keys
            // and the volume path built below.
            var letter = drive.Name.TrimEnd('\\');
            string? label = null;
            string? fileSystem = null;
            long? total = null;
            long? free = null;
            VolumeStatus status;

            if (drive.IsReady)
            {
                try
                {
                    label = string.IsNullOrWhiteSpace(drive.VolumeLabel) ? null : drive.VolumeLabel;
                    fileSystem = string.IsNullOrWhiteSpace(drive.DriveFormat) ? null : drive.DriveFormat;
                    total = drive.TotalSize;
                    free = drive.TotalFreeSpace;
                }
                catch (IOException)
                {
                    // The drive can be ready and still refuse the free-space query in the
                    // narrow window while it's mounting; the letter and the disk mapping
                    // below are what most of the app actually uses.
                }
                catch (UnauthorizedAccessException) { }

                // A ready drive with no readable file-system name is reported as Raw. This
                // includes one whose property reads threw, because fileSystem then stays null.
                status = fileSystem is null ? VolumeStatus.Raw : VolumeStatus.Mounted;
            }
            else
            {
                // A not-ready removable or optical drive is an empty slot, not an error.
                status = drive.DriveType is DriveType.Removable or DriveType.CDRom
                    ? VolumeStatus.NoMedia
                    : VolumeStatus.Inaccessible;
            }

            result.Add(new VolumeOnDisk
            {
                DriveLetter = letter,
                VolumeName = drive.Name,
                Label = label,
                FileSystem = fileSystem,
                SizeInBytes = total,
                FreeBytes = free,
                Status = status,
                DiskNumbers = GetDiskNumbersForVolume(letter) is { Count: > 0 } disks
                    ? disks
                    : extentsByLetter.TryGetValue(letter, out var fromExtents) ? fromExtents : [],
            });
        }

        return result;
    }

    /// <summary>
    /// The disk numbers backing one mounted volume, via its disk-extents IOCTL.
    /// Empty when the handle can't be opened or the volume refuses the query (network
    /// drives, subst'd drives, unformatted remainders of a disk).
    /// </summary>
    public static IReadOnlyList<int> GetDiskNumbersForVolume(string driveLetterWithColon)
    {
        // Any trailing backslash or colon is stripped and one colon re-added, so "C", "C:" and
        // "C:\" all open \\.\C:.
        return GetVolumeExtents(@"\\.\" + driveLetterWithColon.TrimEnd('\\', ':') + ":").Select(e => e.DiskNumber).Distinct().ToList();
    }

    /// <summary>
    /// Every disk extent backing a volume path (<c>\\.\C:</c>), broken out for callers
    /// that need the byte layout and not just the owning disk numbers.
    /// </summary>
    public static IReadOnlyList<(int DiskNumber, long StartingOffset, long Length)> GetVolumeExtents(string volumePath)
    {
        using var handle = OpenReadOnly(volumePath.TrimEnd('\\'));
        if (handle is null || handle.IsInvalid)
            return [];

        var size = Marshal.SizeOf<VOLUME_DISK_EXTENTS>();
        for (var attempt = 0; attempt < 2; attempt++)
        {
            var ptr = Marshal.AllocHGlobal(size);
            try
            {
                if (!DeviceIoControl(handle, IOCTL_VOLUME_GET_VOLUME_DISK_EXTENTS, nint.Zero, 0, ptr, (uint)size, out _, nint.Zero))
                {
                    var win32Error = Marshal.GetLastWin32Error();
                    // Only the first attempt may grow the buffer. On the second pass any failure,
                    // including another too-small answer, gives an empty result, so the loop
                    // always ends after two tries.
                    if (attempt == 0 && win32Error is 122 or 234) // ERROR_INSUFFICIENT_BUFFER / _MORE_DATA
                    {
                        // When the buffer is too small, the driver still fills in the extent count
                        // at offset 0, and that count sizes the retry.
                        var needed = (uint)Marshal.ReadInt32(ptr); // DWORD at offset 0, NumberOfDiskExtents
                        // 8 bytes cover the DWORD count plus the padding that aligns the first
                        // 8-byte-aligned extent. With 3 extents of 24 bytes each, the retry asks
                        // for 8 + 72 = 80 bytes.
                        size = 8 + ((int)needed * Marshal.SizeOf<DISK_EXTENT>());
                        continue;
                    }
                    return [];
                }

                var header = Marshal.PtrToStructure<VOLUME_DISK_EXTENTS>(ptr);
                if (header.NumberOfDiskExtents == 0) return [];

                var extents = new List<(int, long, long)>((int)header.NumberOfDiskExtents);
                // The extents are read by offset rather than through the struct's single inline
                // extent, because the buffer can hold more of them than the managed struct
                // declares.
                var firstOffset = Marshal.OffsetOf<VOLUME_DISK_EXTENTS>(nameof(VOLUME_DISK_EXTENTS.FirstExtent)).ToInt32();
                var extentSize = Marshal.SizeOf<DISK_EXTENT>();
                for (var i = 0; i < header.NumberOfDiskExtents; i++)
                {
                    // Each extent is read from the native buffer at its own offset.
                    var extent = Marshal.PtrToStructure<DISK_EXTENT>(ptr + firstOffset + (i * extentSize));
                    extents.Add(((int)extent.DiskNumber, extent.StartingOffset, extent.ExtentLength));
                }

                return extents;
            }
            finally
            {
                Marshal.FreeHGlobal(ptr);
            }
        }

        return [];
    }

    // ---------------------------------------------------------------------
    // Device handles and raw IOCTLs
    // ---------------------------------------------------------------------

    /// <summary>
    /// Open any kernel device path for reading, shared with every other reader and
    /// writer of the device. Returns <c>null</c> rather than throwing because "this
    /// device would not open" is a normal outcome here, not a fault.
    /// </summary>
    internal static SafeFileHandle? OpenReadOnly(string devicePath)
    {
        try
        {
            var handle = CreateFileW(
                devicePath,
                0x80000000, // GENERIC_READ
                0x00000003, // FILE_SHARE_READ | FILE_SHARE_WRITE
                nint.Zero,
                3,          // OPEN_EXISTING
                0x80,       // FILE_ATTRIBUTE_NORMAL
                nint.Zero);

            // An invalid handle is returned as null, so callers need only a null check. The extra
            // IsInvalid checks elsewhere are harmless.
            return handle.IsInvalid ? null : handle;
        }
        catch (DllNotFoundException)
        {
            // Without the Win32 API nothing can be opened; report it the same way.
            return null;
        }
    }

    /// <summary>
    /// The byte length of a device, via IOCTL_DISK_GET_LENGTH_INFO. <c>DriveInfo.TotalSize</c>
    /// is wrong for a raw disk (it has no volume on it) and this is the only thing that
    /// actually knows a phone, a camera card or a freshly-wiped drive's true capacity.
    /// </summary>
    internal static long TryGetLength(SafeFileHandle handle)
    {
        var outPtr = Marshal.AllocHGlobal(8);
        try
        {
            // A failed query gives 0 rather than an error, and a negative length is clamped to 0.
            // Callers cannot tell "empty" from "unknown".
            return DeviceIoControl(handle, IOCTL_DISK_GET_LENGTH_INFO, nint.Zero, 0, outPtr, 8, out _, nint.Zero)
                ? Math.Max(0, Marshal.ReadInt64(outPtr))
                : 0;
        }
        finally
        {
            Marshal.FreeHGlobal(outPtr);
        }
    }

    internal static bool TryGetGeometry(SafeFileHandle handle, out long diskSize, out uint bytesPerSector)
    {
        diskSize = 0;
        bytesPerSector = 0;

        var size = Marshal.SizeOf<DISK_GEOMETRY_EX>();
        var ptr = Marshal.AllocHGlobal(size);
        try
        {
            if (!DeviceIoControl(handle, IOCTL_DISK_GET_DRIVE_GEOMETRY_EX,
                                 nint.Zero, 0, ptr, (uint)size, out _, nint.Zero))
            {
                return false;
            }

            var geometry = Marshal.PtrToStructure<DISK_GEOMETRY_EX>(ptr);
            diskSize = geometry.DiskSize;
            bytesPerSector = geometry.Geometry.BytesPerSector;
            // A zero sector size counts as failure, so callers never divide by or report a zero
            // sector size.
            return bytesPerSector != 0;
        }
        finally
        {
            Marshal.FreeHGlobal(ptr);
        }
    }

    private static bool? TryGetTrim(SafeFileHandle handle)
    {
        var desc = QueryStorageProperty<DEVICE_TRIM_DESCRIPTOR>(handle, STORAGE_PROPERTY_ID.StorageDeviceTrimProperty);
        return desc is { } d ? d.TrimEnabled : null;
    }

    private static bool? TryGetSeekPenalty(SafeFileHandle handle)
    {
        var desc = QueryStorageProperty<DEVICE_SEEK_PENALTY_DESCRIPTOR>(handle, STORAGE_PROPERTY_ID.StorageDeviceSeekPenaltyProperty);
        return desc is { } d ? d.IncursSeekPenalty : null;
    }

    /// <summary>
    /// Issue an <c>IOCTL_STORAGE_QUERY_PROPERTY</c> for one of the storage descriptors.
    /// Returns null when the device doesn't answer that particular property (older
    /// devices predate several of them), which callers treat as "unknown" rather than false.
    /// </summary>
    private static T? QueryStorageProperty<T>(SafeFileHandle handle, STORAGE_PROPERTY_ID id)
        where T : struct
    {
        var query = new STORAGE_PROPERTY_QUERY
        {
            PropertyId = id,
            QueryType = STORAGE_QUERY_TYPE.PropertyStandardQuery,
        };

        var queryLen = Marshal.SizeOf<STORAGE_PROPERTY_QUERY>();
        var bufLen = Marshal.SizeOf<T>();

        var inPtr = Marshal.AllocHGlobal(queryLen);
        var outPtr = Marshal.AllocHGlobal(bufLen);
        try
        {
            Marshal.StructureToPtr(query, inPtr, false);
            // The output buffer is zeroed first, so no stale memory can be read as descriptor
            // fields.
            for (var i = 0; i < bufLen; i++) Marshal.WriteByte(outPtr, i, 0);

            if (!DeviceIoControl(handle, IOCTL_STORAGE_QUERY_PROPERTY,
                                 inPtr, (uint)queryLen, outPtr, (uint)bufLen, out var returned, 0))
            {
                return null;
            }

            // An answer shorter than the full descriptor is treated as unsupported rather than
            // partly read.
            if (returned < (uint)bufLen)
            {
                return null; // truncated answer: the device doesn't really implement this
            }

            return Marshal.PtrToStructure<T>(outPtr);
        }
        finally
        {
            Marshal.FreeHGlobal(inPtr);
            Marshal.FreeHGlobal(outPtr);
        }
    }

    /// <summary>
    /// Whether the current process can do anything privileged. Physical-disk reads and
    /// the low-level identity IOCTLs need this; plain enumeration doesn't.
    /// </summary>
    [SuppressMessage("Design", "CA1031:Do not catch general exception types", Justification = "Elevation detection must never throw; any failure is treated as non-elevated.")]
    public static bool IsElevated()
    {
        try
        {
            using var identity = System.Security.Principal.WindowsIdentity.GetCurrent();
            var principal = new System.Security.Principal.WindowsPrincipal(identity);
            return principal.IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator);
        }
        catch
        {
            // Any failure to read the token counts as not elevated, which only changes which
            // message is shown.
            return false;
        }
    }
}
