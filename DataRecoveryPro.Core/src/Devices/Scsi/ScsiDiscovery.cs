using System.Buffers.Binary;
using System.Runtime.InteropServices;
using DataRecoveryPro.Core.Interop;

namespace DataRecoveryPro.Core.Devices.Scsi;

/// <summary>
/// Finds the SAS and SCSI disks whose format a scan has to know: a numbered disk probed over its
/// own port, and the disks behind host adapters that no driver claimed (and so have no number),
/// found in each adapter's inquiry list. Only INQUIRY and READ CAPACITY are sent.
/// </summary>
public static class ScsiDiscovery
{
    private const uint IoctlScsiGetInquiryData = 0x4100C;
    private const int Adapters = 16;

    /// <summary>The format of disk <paramref name="diskNumber"/>, or null when it does not answer over SCSI.</summary>
    public static ScsiDiskInfo? ProbeDisk(int diskNumber)
    {
        try
        {
            using var port = WindowsScsiPort.OpenDisk(diskNumber);
            if (port is null || ScsiDisk.Probe(port) is not { } info) return null;
            // Windows reads 512- and 4096-byte blocks itself; any other length only over pass-through.
            return info with { NeedsPassThrough = info.BlockLength is not (512 or 4096) };
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ExternalException)
        {
            return null;
        }
    }

    /// <summary>The disks behind the host adapters that no driver claimed, by their adapter address.</summary>
    public static IReadOnlyList<ScsiDrive> Unclaimed()
    {
        var drives = new List<ScsiDrive>();
        if (!OperatingSystem.IsWindows()) return drives;
        for (int adapter = 0; adapter < Adapters; adapter++)
        {
            foreach (var (pathId, targetId, lun) in UnclaimedDisks(adapter))
            {
                using var port = WindowsScsiPort.OpenAdapter(adapter, pathId, targetId, lun);
                if (port is null || ScsiDisk.Probe(port) is not { } info) continue;
                drives.Add(new ScsiDrive(info with { NeedsPassThrough = true }, -1, adapter, pathId, targetId, lun));
            }
        }
        return drives;
    }

    /// <summary>The addresses of the unclaimed direct-access devices in one adapter's inquiry list.</summary>
    private static List<(byte PathId, byte TargetId, byte Lun)> UnclaimedDisks(int adapter)
    {
        var found = new List<(byte, byte, byte)>();
        const uint genericRead = 0x80000000, genericWrite = 0x40000000, shareReadWrite = 3, openExisting = 3;
        using var handle = NativeMethods.CreateFileW($@"\\.\Scsi{adapter}:", genericRead | genericWrite, shareReadWrite, 0, openExisting, 0, 0);
        if (handle.IsInvalid) return found;
        const int size = 64 * 1024;
        nint buffer = Marshal.AllocHGlobal(size);
        try
        {
            if (!NativeMethods.DeviceIoControl(handle, IoctlScsiGetInquiryData, 0, 0, buffer, size, out uint returned, 0))
                return found;
            var data = new byte[Math.Min((int)returned, size)];
            Marshal.Copy(buffer, data, 0, data.Length);
            // SCSI_ADAPTER_BUS_INFO: the bus count, then per bus its unit count and the offset of
            // its first SCSI_INQUIRY_DATA, each of which links to the next.
            int buses = data.Length > 0 ? data[0] : 0;
            for (int bus = 0; bus < buses && 4 + bus * 8 + 8 <= data.Length; bus++)
            {
                int at = (int)BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(4 + bus * 8 + 4));
                for (int guard = 0; at > 0 && at + 12 < data.Length && guard < 256; guard++)
                {
                    bool claimed = data[at + 3] != 0;
                    int length = (int)BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(at + 4));
                    // Peripheral qualifier 0 and device type 0: a disk that is connected.
                    if (!claimed && length > 0 && at + 12 < data.Length && data[at + 12] == 0x00)
                        found.Add((data[at], data[at + 1], data[at + 2]));
                    at = (int)BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(at + 8));
                }
            }
            return found;
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }
}
