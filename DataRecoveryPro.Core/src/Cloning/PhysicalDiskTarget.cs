using System.Runtime.InteropServices;
using DataRecoveryPro.Core.Devices;
using DataRecoveryPro.Core.Diagnostics;
using Microsoft.Win32.SafeHandles;

namespace DataRecoveryPro.Core.Cloning;

/// <summary>
/// A physical disk as a clone, restore or write-test target (<c>\\.\PhysicalDriveN</c>). Its
/// volumes are locked and dismounted while it is written, and its old partition tables are
/// cleared first, so Windows never mounts a half-written copy.
/// </summary>
public sealed class PhysicalDiskTarget : IDiskTarget
{
    private const uint IOCTL_DISK_UPDATE_PROPERTIES = 0x00070140;
    private const int Clear = 1024 * 1024;

    private readonly SafeFileHandle _handle;
    private readonly int _number;
    private readonly List<IDisposable> _held = [];

    private PhysicalDiskTarget(SafeFileHandle handle, int number, long length, int sectorSize)
    {
        _handle = handle;
        _number = number;
        Length = length / sectorSize * sectorSize;
        SectorSize = sectorSize;
    }

    /// <summary>Opens disk <paramref name="number"/> for writing.</summary>
    /// <exception cref="IOException">The disk could not be opened, or does not report its size.</exception>
    public static PhysicalDiskTarget Open(int number, int sectorSize)
    {
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException("Physical disks are written through Windows.");
        var path = $@"\\.\PhysicalDrive{number}";
        SafeFileHandle handle;
        try
        {
            handle = File.OpenHandle(path, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, FileOptions.WriteThrough);
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException)
        {
            throw new IOException($"Disk {number} could not be opened for writing: {ex.Message}", ex);
        }
        var length = DeviceEnumerator.TryGetLength(handle);
        var sector = Math.Max(512, sectorSize);
        if (DeviceEnumerator.TryGetGeometry(handle, out var size, out _) && length <= 0) length = size;
        if (length <= 0)
        {
            handle.Dispose();
            throw new IOException($"Disk {number} does not report its size.");
        }
        return new PhysicalDiskTarget(handle, number, length, sector);
    }

    public string Description => $"Disk {_number}";
    public long Length { get; }
    public int SectorSize { get; }

    /// <summary>
    /// Locks and dismounts every volume on the disk, then clears its first and last megabyte,
    /// where the partition tables are.
    /// </summary>
    public void Prepare()
    {
        foreach (var volume in WriteBlocker.Windows.VolumesOn(_number))
            _held.Add(WriteBlocker.Windows.Hold(volume, flush: true, force: true));
        var zeros = new byte[(int)Math.Min(Clear, Length)];
        Write(0, zeros);
        Write((Length - zeros.Length) / SectorSize * SectorSize, zeros);
        AuditLog.Info("clone", $"Disk {_number}: {_held.Count} volume(s) dismounted and the partition tables cleared.");
    }

    public void Write(long offset, ReadOnlySpan<byte> data)
    {
        if (offset < 0 || offset + data.Length > Length)
            throw new IOException($"The write at byte {offset:N0} lies past the end of Disk {_number}.");
        RandomAccess.Write(_handle, data, offset);
    }

    public byte[] Read(long offset, int count)
    {
        if (offset < 0 || offset >= Length || count <= 0) return [];
        var buffer = new byte[(int)Math.Min(count, Length - offset)];
        var done = 0;
        while (done < buffer.Length)
        {
            var n = RandomAccess.Read(_handle, buffer.AsSpan(done), offset + done);
            if (n <= 0) break;
            done += n;
        }
        return done == buffer.Length ? buffer : buffer[..done];
    }

    /// <summary>Releases the volumes and has Windows read the disk's new layout.</summary>
    public void Complete()
    {
        RandomAccess.FlushToDisk(_handle);
        Release();
        if (!DeviceIoControl(_handle, IOCTL_DISK_UPDATE_PROPERTIES, IntPtr.Zero, 0, IntPtr.Zero, 0, out _, IntPtr.Zero))
            AuditLog.Warning("clone", $"Disk {_number}: Windows was not told of the new layout (error {Marshal.GetLastWin32Error()}).");
    }

    public void Dispose()
    {
        Release();
        _handle.Dispose();
    }

    private void Release()
    {
        foreach (var hold in _held) hold.Dispose();
        _held.Clear();
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool DeviceIoControl(SafeFileHandle device, uint code, IntPtr inBuffer, uint inSize,
        IntPtr outBuffer, uint outSize, out uint returned, IntPtr overlapped);
}
