/*
 * Reads and changes a disk's read-only attribute through IOCTLs on the physical drive, finds the
 * volumes that lie on that disk, and takes a volume away from Windows by flushing, locking and
 * dismounting it. Each path is opened by `Open`, which returns null instead of throwing, so the
 * read methods answer null for "unknown." `SetReadOnly` and `Hold` turn refusals into exceptions
 * through `Failure`. `Hold` returns a `Held` object that owns the volume handle; disposing it
 * unlocks the volume, when it was locked, and closes the handle.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace DataRecoveryPro.Core.Devices;

/// <summary>
/// <see cref="IDiskWriteControl"/> on Windows: the disk attribute IOCTLs on
/// <c>\\.\PhysicalDriveN</c>, and the volume lock and dismount FSCTLs on each volume.
/// </summary>
internal sealed class WindowsDiskWriteControl : IDiskWriteControl
{
    private const uint GENERIC_READ = 0x80000000;
    private const uint GENERIC_WRITE = 0x40000000;
    private const uint FILE_SHARE_READ_WRITE = 0x00000003;
    private const uint OPEN_EXISTING = 3;

    private const uint IOCTL_DISK_IS_WRITABLE = 0x00070024;
    private const uint IOCTL_DISK_GET_DISK_ATTRIBUTES = 0x000700F0;
    private const uint IOCTL_DISK_SET_DISK_ATTRIBUTES = 0x0007C0F4;
    private const uint IOCTL_DISK_UPDATE_PROPERTIES = 0x00070140;
    private const uint FSCTL_LOCK_VOLUME = 0x00090018;
    private const uint FSCTL_UNLOCK_VOLUME = 0x0009001C;
    private const uint FSCTL_DISMOUNT_VOLUME = 0x00090020;

    private const ulong DISK_ATTRIBUTE_READ_ONLY = 0x2;
    private const uint FILE_READ_ONLY_VOLUME = 0x00080000;

    private const int ERROR_ACCESS_DENIED = 5;
    private const int ERROR_SHARING_VIOLATION = 32;
    private const int ERROR_WRITE_PROTECT = 19;
    private const int ERROR_NO_MORE_FILES = 18;

    /// <summary>
    /// Walks every volume Windows knows and keeps those with any extent on `disk`; a volume with no
    /// drive letter is named by its GUID path. With no kernel32, or when enumeration cannot start,
    /// the list is empty.
    /// </summary>
    public IReadOnlyList<DiskVolume> VolumesOn(int disk)
    {
        var found = new List<DiskVolume>();
        var name = new StringBuilder(64);
        IntPtr find;
        try { find = FindFirstVolumeW(name, (uint)name.Capacity); }
        catch (DllNotFoundException) { return found; }
        // -1 is INVALID_HANDLE_VALUE, which `FindFirstVolumeW` returns when it finds nothing or
        // fails.
        if (find == new IntPtr(-1)) return found;
        try
        {
            do
            {
                // \\?\Volume{guid}\ — the extents are asked of the path without its backslash.
                var path = name.ToString();
                var extents = DeviceEnumerator.GetVolumeExtents(path.TrimEnd('\\'));
                if (extents.Any(e => e.DiskNumber == disk))
                    found.Add(new DiskVolume(path, LetterOf(path) ?? path));
                name.Clear();
            }
            while (FindNextVolumeW(find, name, (uint)name.Capacity));
        }
        finally
        {
            // This runs in `finally`, so the search handle is released even when asking for
            // extents throws partway through.
            FindVolumeClose(find);
        }
        return found;
    }

    /// <summary>
    /// Null when the disk cannot be opened, the IOCTL fails, or fewer than 16 bytes come back.
    /// Otherwise it tests bit 0x2 of the 64-bit Attributes field at offset 8; for example,
    /// Attributes 0x3 gives true and 0x1 gives false.
    /// </summary>
    public bool? ReadOnlyAttribute(int disk)
    {
        using var handle = Open($@"\\.\PhysicalDrive{disk}", GENERIC_READ);
        if (handle is null) return null;
        // GET_DISK_ATTRIBUTES: Version, Reserved1 (DWORDs), then Attributes (DWORDLONG).
        var buffer = new byte[16];
        if (!DeviceIoControl(handle, IOCTL_DISK_GET_DISK_ATTRIBUTES, null, 0, buffer, (uint)buffer.Length, out var returned, IntPtr.Zero)
            || returned < 16)
            return null;
        return (BitConverter.ToUInt64(buffer, 8) & DISK_ATTRIBUTE_READ_ONLY) != 0;
    }

    public bool? IsWritable(int disk)
    {
        using var handle = Open($@"\\.\PhysicalDrive{disk}", GENERIC_READ);
        if (handle is null) return null;
        if (DeviceIoControl(handle, IOCTL_DISK_IS_WRITABLE, null, 0, null, 0, out _, IntPtr.Zero))
            return true;
        // Success means writable and `ERROR_WRITE_PROTECT` means not. Any other error, such as
        // access denied, says nothing either way, so it is reported as null.
        return Marshal.GetLastWin32Error() == ERROR_WRITE_PROTECT ? false : null;
    }

    public bool? VolumeIsReadOnly(DiskVolume volume)
    {
        // `GetVolumeInformationW` wants a root path ending in a backslash; GUID paths from
        // `VolumesOn` already carry one.
        var root = volume.Path.EndsWith('\\') ? volume.Path : volume.Path + "\\";
        try
        {
            return GetVolumeInformationW(root, null, 0, out _, out _, out var flags, null, 0)
                ? (flags & FILE_READ_ONLY_VOLUME) != 0
                : null;
        }
        catch (DllNotFoundException)
        {
            return null;
        }
    }

    /// <summary>
    /// Throws `UnauthorizedAccessException` or `IOException` when the disk cannot be opened for
    /// writing or refuses the change. `persist` is passed in the structure's Persist byte.
    /// </summary>
    public void SetReadOnly(int disk, bool readOnly, bool persist)
    {
        using var handle = Open($@"\\.\PhysicalDrive{disk}", GENERIC_READ | GENERIC_WRITE)
            ?? throw Failure($"Disk {disk} could not be opened to change its attributes");
        // SET_DISK_ATTRIBUTES: Version (DWORD), Persist (BOOLEAN) and 3 reserved bytes,
        // Attributes, AttributesMask (DWORDLONG), Reserved2 (4 DWORDs): 40 bytes.
        var buffer = new byte[40];
        // The Version field holds the structure's own size, 40.
        BitConverter.GetBytes(40u).CopyTo(buffer, 0);
        buffer[4] = persist ? (byte)1 : (byte)0;
        BitConverter.GetBytes(readOnly ? DISK_ATTRIBUTE_READ_ONLY : 0UL).CopyTo(buffer, 8);
        // The mask names only the read-only bit, so the other attributes stay as they are. Writing
        // 0 in Attributes with this mask clears the read-only bit.
        BitConverter.GetBytes(DISK_ATTRIBUTE_READ_ONLY).CopyTo(buffer, 16);
        if (!DeviceIoControl(handle, IOCTL_DISK_SET_DISK_ATTRIBUTES, buffer, (uint)buffer.Length, null, 0, out _, IntPtr.Zero))
            throw Failure($"Disk {disk} refused the read-only attribute");
        // The cached disk properties are refreshed so the change shows at once; a refusal here
        // changes nothing about the attribute already set.
        DeviceIoControl(handle, IOCTL_DISK_UPDATE_PROPERTIES, null, 0, null, 0, out _, IntPtr.Zero);
    }

    /// <summary>
    /// Flushing, when asked, comes before the lock, then the dismount follows. Without `force`, a
    /// refused lock stops everything before the dismount. With `force`, the dismount goes ahead
    /// unlocked, and only a refused dismount on an unlocked volume fails.
    /// </summary>
    public IDisposable Hold(DiskVolume volume, bool flush, bool force)
    {
        // The trailing backslash is removed because `CreateFile` on a path ending in one opens the
        // volume's root folder, not the volume itself.
        var path = volume.Path.TrimEnd('\\');
        var handle = Open(path, GENERIC_READ | GENERIC_WRITE)
            ?? throw Failure($"{volume.Name} could not be opened");
        try
        {
            if (flush && !FlushFileBuffers(handle))
                throw Failure($"{volume.Name} could not be written out");

            var locked = DeviceIoControl(handle, FSCTL_LOCK_VOLUME, null, 0, null, 0, out _, IntPtr.Zero);
            if (!locked)
            {
                // The error is kept now, because later calls could overwrite the thread's last
                // error before `Failure` reads it.
                var error = Marshal.GetLastWin32Error();
                if (!force)
                {
                    // Access denied or a sharing violation is read as another program holding the
                    // volume, and reported as `VolumeInUseException` rather than as a general
                    // failure.
                    if (error is ERROR_ACCESS_DENIED or ERROR_SHARING_VIOLATION)
                        throw new VolumeInUseException($"{volume.Name} is in use by another program.");
                    throw Failure($"{volume.Name} could not be locked", error);
                }
            }
            // A forced hold dismounts the volume even where the lock was refused, closing every
            // other handle on it.
            if (!DeviceIoControl(handle, FSCTL_DISMOUNT_VOLUME, null, 0, null, 0, out _, IntPtr.Zero) && !locked)
                throw Failure($"{volume.Name} could not be taken from Windows");
            return new Held(handle, locked);
        }
        catch
        {
            // On any failure the handle is closed here; only a successful hold passes ownership of
            // it to `Held`.
            handle.Dispose();
            throw;
        }
    }

    /// <summary>The drive letter a volume is mounted at ("E:"), or null for none.</summary>
    private static string? LetterOf(string volumePath)
    {
        // The answer is a list of paths separated by NULs. The first entry of the form "E:\"
        // (three characters, colon second) becomes "E:", so mount-folder paths are skipped. A
        // volume with more paths than 256 characters hold makes the call fail and gives null.
        var buffer = new char[256];
        try
        {
            if (!GetVolumePathNamesForVolumeNameW(volumePath, buffer, (uint)buffer.Length, out _))
                return null;
        }
        catch (DllNotFoundException)
        {
            return null;
        }
        var first = new string(buffer).Split('\0', StringSplitOptions.RemoveEmptyEntries)
            .FirstOrDefault(p => p.Length == 3 && p[1] == ':');
        return first?.TrimEnd('\\');
    }

    private static SafeFileHandle? Open(string path, uint access)
    {
        try
        {
            // Other readers and writers are allowed to share, so handles already open on the disk
            // or volume do not block this one.
            var handle = CreateFileW(path, access, FILE_SHARE_READ_WRITE, IntPtr.Zero, OPEN_EXISTING, 0, IntPtr.Zero);
            if (!handle.IsInvalid) return handle;
            // An invalid handle is still disposed before null is returned, so nothing is left for
            // the finalizer.
            handle.Dispose();
            return null;
        }
        catch (DllNotFoundException)
        {
            // Where kernel32 cannot be loaded, every open answers null instead of throwing.
            return null;
        }
    }

    /// <summary>A refusal as the IOException the blocker reports, with the system's reason.</summary>
    private static Exception Failure(string what, int? error = null)
    {
        // With no code given, the last Win32 error is read here, so `Failure` must be called
        // straight after the failing call.
        var code = error ?? Marshal.GetLastWin32Error();
        var reason = new Win32Exception(code).Message;
        // Access denied becomes `UnauthorizedAccessException` and every other error becomes
        // `IOException`, each carrying the system's message.
        return code == ERROR_ACCESS_DENIED
            ? new UnauthorizedAccessException($"{what}: {reason}")
            : new IOException($"{what}: {reason}");
    }

    /// <summary>A volume taken from Windows; disposing it unlocks and closes it.</summary>
    private sealed class Held(SafeFileHandle handle, bool locked) : IDisposable
    {
        public void Dispose()
        {
            // A second `Dispose` finds the handle closed and does nothing.
            if (handle.IsClosed) return;
            // An unlock is sent only when `Hold` took the lock; its result is ignored, and the
            // handle is closed either way.
            if (locked)
                DeviceIoControl(handle, FSCTL_UNLOCK_VOLUME, null, 0, null, 0, out _, IntPtr.Zero);
            handle.Dispose();
        }
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern SafeFileHandle CreateFileW(string lpFileName, uint dwDesiredAccess, uint dwShareMode,
        IntPtr lpSecurityAttributes, uint dwCreationDisposition, uint dwFlagsAndAttributes, IntPtr hTemplateFile);

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool DeviceIoControl(SafeFileHandle hDevice, uint dwIoControlCode,
        byte[]? lpInBuffer, uint nInBufferSize, byte[]? lpOutBuffer, uint nOutBufferSize,
        out uint lpBytesReturned, IntPtr lpOverlapped);

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool FlushFileBuffers(SafeFileHandle hFile);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr FindFirstVolumeW(StringBuilder lpszVolumeName, uint cchBufferLength);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool FindNextVolumeW(IntPtr hFindVolume, StringBuilder lpszVolumeName, uint cchBufferLength);

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool FindVolumeClose(IntPtr hFindVolume);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetVolumePathNamesForVolumeNameW(string lpszVolumeName, [Out] char[] lpszVolumePathNames,
        uint cchBufferLength, out uint lpcchReturnLength);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetVolumeInformationW(string lpRootPathName, StringBuilder? lpVolumeNameBuffer,
        uint nVolumeNameSize, out uint lpVolumeSerialNumber, out uint lpMaximumComponentLength,
        out uint lpFileSystemFlags, StringBuilder? lpFileSystemNameBuffer, uint nFileSystemNameSize);
}
