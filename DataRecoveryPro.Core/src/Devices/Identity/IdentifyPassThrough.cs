using System.Buffers.Binary;
using System.Runtime.InteropServices;
using DataRecoveryPro.Core.Devices.Scsi;
using DataRecoveryPro.Core.Interop;
using Microsoft.Win32.SafeHandles;

namespace DataRecoveryPro.Core.Devices.Identity;

/// <summary>
/// Asks a drive for its own identify and SMART data with the ATA and NVMe commands themselves,
/// where the storage driver does not hand them on: straight to an ATA disk over
/// IOCTL_ATA_PASS_THROUGH, and through a USB bridge inside SCSI commands (SAT's ATA PASS-THROUGH,
/// or the bridge vendor's NVMe command). Every command sent only reads.
/// </summary>
internal static class IdentifyPassThrough
{
    private const uint IoctlAtaPassThrough = 0x4D02C;
    private const ushort AtaFlagsDrdyRequired = 0x01, AtaFlagsDataIn = 0x02;
    private const int AtaHeaderBytes = 48;
    private const int Timeout = 10;

    private const byte IdentifyDevice = 0xEC;
    private const byte Smart = 0xB0, SmartReadData = 0xD0;

    /// <summary>IDENTIFY DEVICE sent to an ATA disk directly, or null.</summary>
    public static byte[]? AtaIdentifyDirect(int diskNumber) =>
        AtaDirect(diskNumber, features: 0, lbaMid: 0, lbaHigh: 0, IdentifyDevice);

    /// <summary>SMART READ DATA sent to an ATA disk directly, or null.</summary>
    public static byte[]? SmartDataDirect(int diskNumber) =>
        AtaDirect(diskNumber, SmartReadData, 0x4F, 0xC2, Smart);

    /// <summary>IDENTIFY DEVICE through a SCSI-to-ATA bridge (SAT ATA PASS-THROUGH (16)), or null.</summary>
    public static byte[]? AtaIdentify(int diskNumber) =>
        AtaThroughBridge(diskNumber, features: 0, lbaMid: 0, lbaHigh: 0, IdentifyDevice);

    /// <summary>SMART READ DATA through a SCSI-to-ATA bridge, or null.</summary>
    public static byte[]? SmartDataThroughBridge(int diskNumber) =>
        AtaThroughBridge(diskNumber, SmartReadData, 0x4F, 0xC2, Smart);

    /// <summary>
    /// The NVMe Identify Controller data (4096 bytes) through a USB bridge that carries NVMe admin
    /// commands in its vendor's SCSI command, or null.
    /// </summary>
    public static byte[]? NvmeIdentify(int diskNumber, NvmeBridgeProtocol protocol)
    {
        const byte identifyOpcode = 0x06;
        const uint cnsController = 1;
        var cdb = new byte[16];
        switch (protocol)
        {
            case NvmeBridgeProtocol.Asmedia:
                cdb[0] = 0xE6;
                cdb[1] = identifyOpcode;
                cdb[3] = (byte)cnsController;
                break;
            case NvmeBridgeProtocol.Realtek:
                cdb[0] = 0xE4;
                BinaryPrimitives.WriteUInt16LittleEndian(cdb.AsSpan(1), 4096);
                cdb[3] = identifyOpcode;
                cdb[4] = (byte)cnsController;
                break;
            default:
                return null;
        }
        return ThroughPort(diskNumber, cdb, 4096);
    }

    private static byte[]? AtaThroughBridge(int diskNumber, byte features, byte lbaMid, byte lbaHigh, byte command)
    {
        var cdb = new byte[16];
        cdb[0] = 0x85;               // ATA PASS-THROUGH (16)
        cdb[1] = 4 << 1;             // PIO data-in
        cdb[2] = 0x0E;               // from the device, length in sectors, in the count field
        cdb[4] = features;
        cdb[6] = 1;                  // one sector
        cdb[10] = lbaMid;
        cdb[12] = lbaHigh;
        cdb[13] = 0xA0;
        cdb[14] = command;
        return ThroughPort(diskNumber, cdb, 512);
    }

    private static byte[]? ThroughPort(int diskNumber, byte[] cdb, int length)
    {
        try
        {
            using var port = WindowsScsiPort.OpenDisk(diskNumber);
            if (port is null) return null;
            var data = new byte[length];
            var reply = port.Send(cdb, data, Timeout);
            return reply.Good && reply.Transferred >= Math.Min(length, 512) && data.Any(b => b != 0) ? data : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ExternalException or DllNotFoundException)
        {
            return null;
        }
    }

    private static byte[]? AtaDirect(int diskNumber, byte features, byte lbaMid, byte lbaHigh, byte command)
    {
        if (!OperatingSystem.IsWindows()) return null;
        const uint genericRead = 0x80000000, genericWrite = 0x40000000, shareReadWrite = 3, openExisting = 3;
        using SafeFileHandle handle = NativeMethods.CreateFileW($@"\\.\PhysicalDrive{diskNumber}",
            genericRead | genericWrite, shareReadWrite, 0, openExisting, 0, 0);
        if (handle.IsInvalid) return null;

        int size = AtaHeaderBytes + 512;
        nint buffer = Marshal.AllocHGlobal(size);
        try
        {
            var request = new byte[size];
            // ATA_PASS_THROUGH_EX: Length, AtaFlags, address, DataTransferLength, TimeOutValue,
            // DataBufferOffset, then the previous and current task files.
            BinaryPrimitives.WriteUInt16LittleEndian(request.AsSpan(0), AtaHeaderBytes);
            BinaryPrimitives.WriteUInt16LittleEndian(request.AsSpan(2), AtaFlagsDrdyRequired | AtaFlagsDataIn);
            BinaryPrimitives.WriteUInt32LittleEndian(request.AsSpan(8), 512);
            BinaryPrimitives.WriteUInt32LittleEndian(request.AsSpan(12), Timeout);
            BinaryPrimitives.WriteUInt64LittleEndian(request.AsSpan(24), AtaHeaderBytes);
            request[40] = features;
            request[41] = 1;         // sector count
            request[43] = lbaMid;
            request[44] = lbaHigh;
            request[45] = 0xA0;
            request[46] = command;
            Marshal.Copy(request, 0, buffer, size);
            if (!NativeMethods.DeviceIoControl(handle, IoctlAtaPassThrough, buffer, (uint)size, buffer, (uint)size, out uint returned, 0)
                || returned < size)
                return null;
            Marshal.Copy(buffer, request, 0, size);
            // The status register comes back in the current task file; ERR set means refused.
            if ((request[46] & 0x01) != 0) return null;
            var data = request[AtaHeaderBytes..];
            return data.Any(b => b != 0) ? data : null;
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }
}
