using System.Runtime.InteropServices;
using DataRecoveryPro.Core.Diagnostics;
using Microsoft.Win32.SafeHandles;

namespace DataRecoveryPro.Core.Devices;

/// <summary>
/// A physical disk or a volume read directly through its Windows device path
/// (<c>\\.\PhysicalDrive3</c>, <c>\\.\E:</c>, <c>\\?\GLOBALROOT\Device\...</c>), opened
/// read-only and shared, so nothing is ever written and other programs keep their access.
/// Reads are widened to whole sectors, as the device requires, and cut back.
/// </summary>
public sealed class RawVolumeReader : ISectorReader, IDisposable
{
    private const uint GENERIC_READ = 0x80000000;
    private const uint FILE_SHARE_READ_WRITE = 0x00000003;
    private const uint OPEN_EXISTING = 3;

    private readonly object _gate = new();
    private SafeFileHandle _handle;

    private RawVolumeReader(SafeFileHandle handle, string path, int sectorSize, long length)
    {
        _handle = handle;
        DevicePath = path;
        SectorSize = sectorSize;
        Length = length;
    }

    public int SectorSize { get; }

    /// <summary>0 where the device would not say how long it is.</summary>
    public long Length { get; }

    public string DevicePath { get; }

    /// <summary>
    /// When set, a read that finds the device gone waits for it to come back (a loose cable, a
    /// USB reset) instead of failing, until <see cref="WaitCancellation"/> is cancelled.
    /// </summary>
    public bool WaitForReconnect { get; set; }

    /// <summary>Ends a wait for the device to come back.</summary>
    public CancellationToken WaitCancellation { get; set; }

    /// <summary>Disk <paramref name="number"/>, or null where it cannot be opened (which needs administrator rights).</summary>
    /// <param name="sectorSize">The sector size to read it with; 0 asks the disk.</param>
    public static RawVolumeReader? OpenPhysicalDisk(int number, int sectorSize = 0) =>
        number < 0 ? null : OpenPath($@"\\.\PhysicalDrive{number}", sectorSize);

    /// <summary>The volume at a drive letter ("E:", "E" or "E:\"), or null where it cannot be opened.</summary>
    public static RawVolumeReader? OpenVolume(string driveLetter, int sectorSize = 0)
    {
        if (string.IsNullOrWhiteSpace(driveLetter)) return null;
        return OpenPath(@"\\.\" + driveLetter.Trim().TrimEnd('\\', ':') + ":", sectorSize);
    }

    /// <summary>Any device path, or null where it cannot be opened.</summary>
    public static RawVolumeReader? OpenPath(string devicePath, int sectorSize = 0)
    {
        if (!OperatingSystem.IsWindows() || string.IsNullOrWhiteSpace(devicePath)) return null;
        var path = devicePath.TrimEnd('\\');
        var handle = Open(path);
        if (handle is null) return null;

        // The device's own sector size wins where the caller did not name one.
        long length = DeviceEnumerator.TryGetLength(handle);
        var sector = sectorSize;
        if (DeviceEnumerator.TryGetGeometry(handle, out var geometrySize, out var bytesPerSector))
        {
            if (sector <= 0) sector = (int)bytesPerSector;
            if (length <= 0) length = geometrySize;
        }
        if (sector <= 0) sector = 512;
        return new RawVolumeReader(handle, path, sector, length);
    }

    public byte[] Read(long offset, int count)
    {
        if (offset < 0 || count <= 0 || (Length > 0 && offset >= Length)) return [];
        if (Length > 0) count = (int)Math.Min(count, Length - offset);

        // Widened to whole sectors: offset 700 and count 100 read 512..1024.
        var start = offset / SectorSize * SectorSize;
        var end = (offset + count + SectorSize - 1) / SectorSize * SectorSize;
        if (Length > 0) end = Math.Min(end, (Length + SectorSize - 1) / SectorSize * SectorSize);
        var buffer = new byte[end - start];

        while (true)
        {
            int read;
            try
            {
                lock (_gate)
                    read = ReadFully(_handle, buffer, start);
            }
            catch (IOException ex) when (WaitForReconnect && IsGone(ex))
            {
                // Waits for the drive, or ends the job with DriveDisconnectedException.
                AwaitReconnect();
                continue;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ObjectDisposedException or NotSupportedException)
            {
                // An unreadable sector is reported by the empty array, as every reader does.
                AuditLog.Debug("devices", $"Read error at offset 0x{start:X} on {DevicePath}: {ex.Message}");
                return [];
            }

            var at = (int)(offset - start);
            if (read <= at) return [];
            return buffer.AsSpan(at, Math.Min(count, read - at)).ToArray();
        }
    }

    private static int ReadFully(SafeFileHandle handle, byte[] buffer, long position)
    {
        var done = 0;
        while (done < buffer.Length)
        {
            var n = RandomAccess.Read(handle, buffer.AsSpan(done), position + done);
            if (n <= 0) break;
            done += n;
        }
        return done;
    }

    /// <summary>
    /// Whether a failed read means the drive went away: a code that can only mean that, or an
    /// ambiguous one (a bad sector or the cable) where the device path no longer opens.
    /// </summary>
    private bool IsGone(IOException ex)
    {
        var error = DriveWatch.Win32ErrorOf(ex);
        if (DriveWatch.MeansDeviceGone(error)) return true;
        if (!DriveWatch.IsAmbiguous(error)) return false;
        using var probe = Open(DevicePath);
        return probe is null;
    }

    /// <summary>
    /// Waits for the drive to come back, asking every <see cref="DriveWatch.ProbeInterval"/> and
    /// telling the watchers how long is left, then carries on with a new handle. Where it is not
    /// back within <see cref="DriveWatch.WaitLimit"/>, or the wait is stopped, the job ends with
    /// <see cref="DriveDisconnectedException"/>, keeping what was found.
    /// </summary>
    private void AwaitReconnect()
    {
        AuditLog.Warning("devices", $"{DevicePath} stopped answering; waiting for it to come back.");
        var deadline = DateTime.UtcNow + DriveWatch.WaitLimit;
        while (!WaitCancellation.IsCancellationRequested && DateTime.UtcNow < deadline)
        {
            var remaining = deadline - DateTime.UtcNow;
            DriveWatch.Raise(new DriveWatchEvent(DevicePath, DriveWatchState.Waiting, remaining,
                $"{DevicePath} is not answering; waiting for it to come back."));
            if (WaitCancellation.WaitHandle.WaitOne(DriveWatch.ProbeInterval)) break;
            var handle = Open(DevicePath);
            if (handle is null) continue;
            lock (_gate)
            {
                var old = _handle;
                _handle = handle;
                old.Dispose();
            }
            AuditLog.Info("devices", $"{DevicePath} is back; reading goes on.");
            DriveWatch.Raise(new DriveWatchEvent(DevicePath, DriveWatchState.Found, TimeSpan.Zero, $"{DevicePath} is back."));
            return;
        }
        var message = WaitCancellation.IsCancellationRequested
            ? $"{DevicePath} was disconnected, and the wait for it was stopped."
            : $"{DevicePath} was disconnected and did not come back within {DriveWatch.WaitLimit.TotalMinutes:0} minutes.";
        AuditLog.Warning("devices", message);
        DriveWatch.Raise(new DriveWatchEvent(DevicePath, DriveWatchState.Lost, TimeSpan.Zero, message));
        throw new DriveDisconnectedException(DevicePath, message);
    }

    private static SafeFileHandle? Open(string path)
    {
        try
        {
            var handle = CreateFileW(path, GENERIC_READ, FILE_SHARE_READ_WRITE, IntPtr.Zero, OPEN_EXISTING, 0, IntPtr.Zero);
            if (!handle.IsInvalid) return handle;
            handle.Dispose();
            return null;
        }
        catch (DllNotFoundException)
        {
            return null;
        }
    }

    public void Dispose()
    {
        lock (_gate)
            _handle.Dispose();
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern SafeFileHandle CreateFileW(string lpFileName, uint dwDesiredAccess, uint dwShareMode,
        IntPtr lpSecurityAttributes, uint dwCreationDisposition, uint dwFlagsAndAttributes, IntPtr hTemplateFile);
}
