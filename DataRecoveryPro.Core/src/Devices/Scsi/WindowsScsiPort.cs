using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace DataRecoveryPro.Core.Devices.Scsi;

/// <summary>
/// SCSI commands sent through Windows' pass-through interface (IOCTL_SCSI_PASS_THROUGH_DIRECT),
/// to a numbered disk or to a target behind a host adapter. <see cref="Send"/> moves data from the
/// drive; <see cref="SendOut"/> carries data to it, for the callers that name such a command.
/// </summary>
public sealed class WindowsScsiPort : IScsiPort
{
    private const uint IoctlScsiPassThroughDirect = 0x4D014;
    private const uint IoctlScsiGetCapabilities = 0x41010;
    private const uint IoctlDiskUpdateProperties = 0x70140;
    private const byte DataOut = 0;
    private const byte DataIn = 1;
    private const byte DataUnspecified = 2;
    private const int SenseBytes = 32;

    private readonly SafeFileHandle _handle;
    private readonly byte _pathId, _targetId, _lun;
    private readonly object _gate = new();

    private WindowsScsiPort(SafeFileHandle handle, string path, byte pathId, byte targetId, byte lun)
    {
        _handle = handle;
        Path = path;
        _pathId = pathId;
        _targetId = targetId;
        _lun = lun;
        MaxTransferBytes = QueryMaxTransfer(handle);
    }

    public string Path { get; }
    public int MaxTransferBytes { get; }

    /// <summary>A numbered disk, or null when it cannot be opened.</summary>
    public static WindowsScsiPort? OpenDisk(int diskNumber) =>
        Open($@"\\.\PhysicalDrive{diskNumber}", 0, 0, 0);

    /// <summary>A target behind host adapter <paramref name="port"/>, or null when the adapter cannot be opened.</summary>
    public static WindowsScsiPort? OpenAdapter(int port, byte pathId, byte targetId, byte lun) =>
        Open($@"\\.\Scsi{port}:", pathId, targetId, lun);

    private static WindowsScsiPort? Open(string path, byte pathId, byte targetId, byte lun)
    {
        if (!OperatingSystem.IsWindows()) return null;
        // Pass-through needs write access to the handle even for reads.
        var handle = CreateFile(path, GenericRead | GenericWrite, FileShareRead | FileShareWrite,
            IntPtr.Zero, OpenExisting, 0, IntPtr.Zero);
        if (handle.IsInvalid)
        {
            handle.Dispose();
            return null;
        }
        return new WindowsScsiPort(handle, path, pathId, targetId, lun);
    }

    public ScsiReply Send(byte[] cdb, Span<byte> buffer, int timeoutSeconds) =>
        Pass(cdb, buffer, buffer.Length > 0 ? DataIn : DataUnspecified, timeoutSeconds);

    /// <summary>Sends <paramref name="cdb"/> with <paramref name="data"/> carried to the drive.</summary>
    public ScsiReply SendOut(byte[] cdb, byte[] data, int timeoutSeconds) =>
        Pass(cdb, data, data.Length > 0 ? DataOut : DataUnspecified, timeoutSeconds);

    /// <summary>
    /// Asks Windows to read the disk's size and layout again, as after an enclosure has
    /// unlocked and presents its media.
    /// </summary>
    public unsafe void RefreshDiskProperties()
    {
        lock (_gate)
            DeviceIoControl(_handle, IoctlDiskUpdateProperties, null, 0, null, 0, out _, IntPtr.Zero);
    }

    private unsafe ScsiReply Pass(byte[] cdb, Span<byte> buffer, byte direction, int timeoutSeconds)
    {
        if (cdb.Length is 0 or > 16 || _handle.IsInvalid || _handle.IsClosed) return ScsiReply.NotSent;
        lock (_gate)
        {
            fixed (byte* data = buffer)
            {
                var request = new PassThroughWithSense
                {
                    Spt = new ScsiPassThroughDirect
                    {
                        Length = (ushort)sizeof(ScsiPassThroughDirect),
                        PathId = _pathId,
                        TargetId = _targetId,
                        Lun = _lun,
                        CdbLength = (byte)cdb.Length,
                        SenseInfoLength = SenseBytes,
                        DataIn = direction,
                        DataTransferLength = (uint)buffer.Length,
                        TimeOutValue = (uint)Math.Max(1, timeoutSeconds),
                        DataBuffer = (IntPtr)data,
                        SenseInfoOffset = (uint)sizeof(ScsiPassThroughDirect),
                    },
                };
                for (int i = 0; i < cdb.Length; i++) request.Spt.Cdb[i] = cdb[i];
                int size = sizeof(PassThroughWithSense);
                if (!DeviceIoControl(_handle, IoctlScsiPassThroughDirect, &request, (uint)size, &request, (uint)size, out _, IntPtr.Zero))
                    return ScsiReply.NotSent;
                var sense = new ReadOnlySpan<byte>(request.Sense, SenseBytes);
                var decoded = request.Spt.ScsiStatus == ScsiStatus.CheckCondition ? ScsiSense.Parse(sense) : default;
                return new ScsiReply(true, request.Spt.ScsiStatus, (int)Math.Min(request.Spt.DataTransferLength, (uint)buffer.Length), decoded);
            }
        }
    }

    /// <summary>The adapter's transfer limit, capped at 1 MiB; 64 KiB when it does not say.</summary>
    private static unsafe int QueryMaxTransfer(SafeFileHandle handle)
    {
        var capabilities = stackalloc uint[8];
        if (DeviceIoControl(handle, IoctlScsiGetCapabilities, null, 0, capabilities, 32, out uint returned, IntPtr.Zero)
            && returned >= 8 && capabilities[1] >= 512)
            return (int)Math.Min(capabilities[1], 1u << 20);
        return 64 * 1024;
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

    private const uint GenericRead = 0x80000000, GenericWrite = 0x40000000;
    private const uint FileShareRead = 1, FileShareWrite = 2, OpenExisting = 3;

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true, EntryPoint = "CreateFileW")]
    private static extern SafeFileHandle CreateFile(string name, uint access, uint share, IntPtr security,
        uint creation, uint flags, IntPtr template);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern unsafe bool DeviceIoControl(SafeFileHandle device, uint code, void* input, uint inputSize,
        void* output, uint outputSize, out uint returned, IntPtr overlapped);
}
