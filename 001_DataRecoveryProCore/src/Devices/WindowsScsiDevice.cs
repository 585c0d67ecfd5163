using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace DataRecoveryPro.Core.Devices;

/// <summary>
/// A numbered disk that vendor SCSI commands are sent to through Windows' pass-through
/// interface (IOCTL_SCSI_PASS_THROUGH_DIRECT), in both directions: a USB enclosure's own
/// security commands carry a password to it as well as status back. Only the commands the
/// caller names are sent; this class sends nothing of its own beyond an INQUIRY.
/// </summary>
public sealed class WindowsScsiDevice : IDisposable
{
    private const uint IoctlScsiPassThroughDirect = 0x4D014;
    private const uint IoctlDiskUpdateProperties = 0x70140;
    private const byte DataOut = 0, DataIn = 1, DataUnspecified = 2;
    private const int SenseBytes = 32;
    private const byte CheckCondition = 0x02;

    private readonly SafeFileHandle _handle;
    private readonly object _gate = new();

    private WindowsScsiDevice(SafeFileHandle handle, int diskNumber)
    {
        _handle = handle;
        DiskNumber = diskNumber;
    }

    /// <summary>The Windows disk number.</summary>
    public int DiskNumber { get; }

    /// <summary>The vendor the drive gives in its INQUIRY answer (bytes 8 to 15), trimmed.</summary>
    public string Vendor { get; private set; } = "";

    /// <summary>The product the drive gives in its INQUIRY answer (bytes 16 to 31), trimmed.</summary>
    public string Product { get; private set; } = "";

    /// <summary>
    /// Opens disk <paramref name="diskNumber"/> for pass-through, asks it who it is, and keeps
    /// it only where <paramref name="approve"/> accepts it. Null where it cannot be opened or
    /// is not approved.
    /// </summary>
    public static WindowsScsiDevice? Open(int diskNumber, Func<WindowsScsiDevice, bool>? approve = null)
    {
        if (!OperatingSystem.IsWindows() || diskNumber < 0) return null;
        // Pass-through needs write access to the handle even for commands that only read.
        var handle = CreateFile($@"\\.\PhysicalDrive{diskNumber}", 0xC0000000, 3, IntPtr.Zero, 3, 0, IntPtr.Zero);
        if (handle.IsInvalid)
        {
            handle.Dispose();
            return null;
        }
        var device = new WindowsScsiDevice(handle, diskNumber);
        var inquiry = new byte[36];
        if (device.Receive([0x12, 0, 0, 0, 36, 0], inquiry, out var got) && got >= 32)
        {
            device.Vendor = System.Text.Encoding.ASCII.GetString(inquiry, 8, 8).Trim();
            device.Product = System.Text.Encoding.ASCII.GetString(inquiry, 16, 16).Trim();
        }
        if (approve is not null && !approve(device))
        {
            device.Dispose();
            return null;
        }
        return device;
    }

    /// <summary>Sends <paramref name="cdb"/> and reads its answer into <paramref name="buffer"/>; false where the drive refused it.</summary>
    public bool Receive(byte[] cdb, byte[] buffer, out int transferred) =>
        Send(cdb, buffer, buffer.Length > 0 ? DataIn : DataUnspecified, out transferred);

    /// <summary>Sends <paramref name="cdb"/> with <paramref name="data"/> carried to the drive; false where the drive refused it.</summary>
    public bool Transmit(byte[] cdb, byte[] data) =>
        Send(cdb, data, data.Length > 0 ? DataOut : DataUnspecified, out _);

    /// <summary>
    /// Asks Windows to read the disk's size and layout again, as after an enclosure has
    /// unlocked and presents its media.
    /// </summary>
    public unsafe void RefreshDiskProperties()
    {
        lock (_gate)
            DeviceIoControl(_handle, IoctlDiskUpdateProperties, null, 0, null, 0, out _, IntPtr.Zero);
    }

    private unsafe bool Send(byte[] cdb, byte[] buffer, byte direction, out int transferred)
    {
        transferred = 0;
        if (cdb.Length is 0 or > 16 || _handle.IsInvalid || _handle.IsClosed) return false;
        lock (_gate)
        {
            fixed (byte* data = buffer)
            {
                var request = new PassThroughWithSense
                {
                    Spt = new ScsiPassThroughDirect
                    {
                        Length = (ushort)sizeof(ScsiPassThroughDirect),
                        CdbLength = (byte)cdb.Length,
                        SenseInfoLength = SenseBytes,
                        DataIn = direction,
                        DataTransferLength = (uint)buffer.Length,
                        TimeOutValue = 30,
                        DataBuffer = (IntPtr)data,
                        SenseInfoOffset = (uint)sizeof(ScsiPassThroughDirect),
                    },
                };
                for (int i = 0; i < cdb.Length; i++) request.Spt.Cdb[i] = cdb[i];
                int size = sizeof(PassThroughWithSense);
                if (!DeviceIoControl(_handle, IoctlScsiPassThroughDirect, &request, (uint)size, &request, (uint)size, out _, IntPtr.Zero))
                    return false;
                if (request.Spt.ScsiStatus == CheckCondition || request.Spt.ScsiStatus != 0)
                    return false;
                transferred = (int)Math.Min(request.Spt.DataTransferLength, (uint)buffer.Length);
                return true;
            }
        }
    }

    public void Dispose() => _handle.Dispose();

    [StructLayout(LayoutKind.Sequential)]
    private unsafe struct ScsiPassThroughDirect
    {
        public ushort Length;
        public byte ScsiStatus;
        public byte PathId;
        public byte TargetId;
        public byte Lun;
        public byte CdbLength;
        public byte SenseInfoLength;
        public byte DataIn;
        public uint DataTransferLength;
        public uint TimeOutValue;
        public IntPtr DataBuffer;
        public uint SenseInfoOffset;
        public fixed byte Cdb[16];
    }

    [StructLayout(LayoutKind.Sequential)]
    private unsafe struct PassThroughWithSense
    {
        public ScsiPassThroughDirect Spt;
        public fixed byte Sense[SenseBytes];
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true, EntryPoint = "CreateFileW")]
    private static extern SafeFileHandle CreateFile(string name, uint access, uint share, IntPtr security,
        uint creation, uint flags, IntPtr template);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern unsafe bool DeviceIoControl(SafeFileHandle device, uint code, void* input, uint inputSize,
        void* output, uint outputSize, out uint returned, IntPtr overlapped);
}
