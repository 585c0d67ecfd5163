/*
 * Declarations for calling the Windows device API from managed code: kernel32 entry points, the
 * control codes handed to DeviceIoControl, and structures whose field order and sizes follow the
 * native headers byte for byte. A caller opens a device with CreateFileW, then sends a control
 * code through DeviceIoControl with buffers laid out as these structures. Reordering or retyping
 * any field shifts every offset after it.
 */
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace DataRecoveryPro.Core.Interop;

/// <summary>
/// The Win32 calls, control codes and structures (winbase.h, winioctl.h) that the device
/// inventory, the drive identity and health probes and the destination guard make.
/// </summary>
internal static class NativeMethods
{
    /// <summary>
    /// These values go unchanged into DeviceIoControl's dwIoControlCode and must equal the
    /// winioctl.h definitions.
    /// </summary>
    internal const uint IOCTL_DISK_GET_DRIVE_GEOMETRY_EX = 0x000700A0;
    internal const uint IOCTL_DISK_GET_LENGTH_INFO = 0x0007405C;
    internal const uint IOCTL_STORAGE_QUERY_PROPERTY = 0x002D1400;
    internal const uint IOCTL_VOLUME_GET_VOLUME_DISK_EXTENTS = 0x00560000;

    /// <summary>NVME_LOG_PAGE_HEALTH_INFO: the SMART / health information log page.</summary>
    internal const uint NVME_LOG_PAGE_HEALTH_INFO = 0x02;

    /// <summary>Device control codes, for callers that name them by kind.</summary>
    internal enum IOCTL : uint
    {
        /// <summary>
        /// Built from the constant above, so both names always carry the same code.
        /// </summary>
        STORAGE_QUERY_PROPERTY = IOCTL_STORAGE_QUERY_PROPERTY,
    }

    /// <summary>
    /// SetLastError keeps the Win32 error for Marshal.GetLastWin32Error when the returned handle is
    /// invalid, and the SafeFileHandle closes the device handle when disposed.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    internal static extern SafeFileHandle CreateFileW(
        string lpFileName,
        uint dwDesiredAccess,
        uint dwShareMode,
        nint lpSecurityAttributes,
        uint dwCreationDisposition,
        uint dwFlagsAndAttributes,
        nint hTemplateFile);

    /// <summary>
    /// The buffers are raw pointers, so the caller allocates or pins them and gives their true
    /// sizes in bytes. A zero lpOverlapped makes the call synchronous.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool DeviceIoControl(
        SafeFileHandle hDevice,
        uint dwIoControlCode,
        nint lpInBuffer,
        uint nInBufferSize,
        nint lpOutBuffer,
        uint nOutBufferSize,
        out uint lpBytesReturned,
        nint lpOverlapped);

    /// <summary>
    /// cchBufferLength counts characters, not bytes, and [Out] copies the filled characters back
    /// into the managed array.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool GetVolumeNameForVolumeMountPointW(
        string lpszVolumeMountPoint,
        [Out] char[] lpszVolumeName,
        uint cchBufferLength);

    /// <summary>
    /// Returns 0 on failure. A result larger than cchFilePath means the buffer was too small, and
    /// the result is the size it needs.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    internal static extern uint GetFinalPathNameByHandleW(
        SafeFileHandle hFile,
        [Out] char[] lpszFilePath,
        uint cchFilePath,
        uint dwFlags);

    /// <summary>STORAGE_PROPERTY_ID: which descriptor IOCTL_STORAGE_QUERY_PROPERTY returns.</summary>
    internal enum STORAGE_PROPERTY_ID
    {
        /// <summary>
        /// Only the number is sent as PropertyId, so each value must match the native enumeration.
        /// </summary>
        StorageDeviceProperty = 0,
        StorageAdapterProperty = 1,
        StorageDeviceIdProperty = 2,
        StorageDeviceUniqueIdProperty = 3,
        StorageDeviceWriteCacheProperty = 4,
        StorageMiniportProperty = 5,
        StorageAccessAlignmentProperty = 6,
        StorageDeviceSeekPenaltyProperty = 7,
        StorageDeviceTrimProperty = 8,
    }

    /// <summary>STORAGE_QUERY_TYPE.</summary>
    internal enum STORAGE_QUERY_TYPE
    {
        PropertyStandardQuery = 0,
        /// <summary>
        /// Asks only whether the descriptor exists, without returning it.
        /// </summary>
        PropertyExistsQuery = 1,
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct STORAGE_PROPERTY_QUERY
    {
        public STORAGE_PROPERTY_ID PropertyId;
        public STORAGE_QUERY_TYPE QueryType;
        /// <summary>
        /// The array must be set to exactly four bytes before marshalling, since a by-value array
        /// of another length does not marshal.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public byte[] AdditionalParameters;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct DEVICE_TRIM_DESCRIPTOR
    {
        public uint Version;
        public uint Size;
        /// <summary>
        /// U1 because the native field is a one-byte BOOLEAN, while the default bool marshalling
        /// reads four bytes.
        /// </summary>
        [MarshalAs(UnmanagedType.U1)]
        public bool TrimEnabled;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct DEVICE_SEEK_PENALTY_DESCRIPTOR
    {
        public uint Version;
        public uint Size;
        /// <summary>
        /// One byte for the same reason as TrimEnabled.
        /// </summary>
        [MarshalAs(UnmanagedType.U1)]
        public bool IncursSeekPenalty;
    }

    /// <summary>
    /// 24 bytes: an 8-byte cylinder count followed by four 4-byte fields.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct DISK_GEOMETRY
    {
        public long Cylinders;
        public int MediaType;
        public uint TracksPerCylinder;
        public uint SectorsPerTrack;
        public uint BytesPerSector;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct DISK_GEOMETRY_EX
    {
        public DISK_GEOMETRY Geometry;
        public long DiskSize;
        /// <summary>
        /// Only the first byte of the variable data that follows DiskSize, so reading this
        /// structure yields just the geometry and the size.
        /// </summary>
        public byte Data;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct DISK_EXTENT
    {
        public uint DiskNumber;
        public long StartingOffset;
        public long ExtentLength;
    }

    /// <summary>VOLUME_DISK_EXTENTS with its first extent inline; further extents follow it in the buffer.</summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct VOLUME_DISK_EXTENTS
    {
        public uint NumberOfDiskExtents;
        /// <summary>
        /// Sits at offset 8. Extent i is at 8 + 24 × i, so the second extent starts at byte 32.
        /// </summary>
        public DISK_EXTENT FirstExtent;
    }

    /// <summary>STORAGE_PROTOCOL_SPECIFIC_DATA: 40 bytes, after the property query's 8-byte header.</summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct STORAGE_PROTOCOL_SPECIFIC_DATA
    {
        public int ProtocolType;
        public int DataType;
        public uint ProtocolDataRequestValue;
        public uint ProtocolDataRequestSubValue;
        public uint ProtocolDataOffset;
        public uint ProtocolDataLength;
        public uint FixedProtocolReturnData;
        public uint ProtocolDataRequestSubValue2;
        public uint ProtocolDataRequestSubValue3;
        public uint ProtocolDataRequestSubValue4;
    }
}
