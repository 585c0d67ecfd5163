using DataRecoveryPro.Core.Devices.Scsi;

namespace DataRecoveryPro.Core.Devices;

/// <summary>
/// A numbered disk that vendor SCSI commands are sent to through Windows' pass-through
/// interface (a <see cref="WindowsScsiPort"/>), in both directions: a USB enclosure's own
/// security commands carry a password to it as well as status back. Only the commands the
/// caller names are sent; this class sends nothing of its own beyond an INQUIRY.
/// </summary>
public sealed class WindowsScsiDevice : IDisposable
{
    private const int TimeoutSeconds = 30;

    private readonly WindowsScsiPort _port;

    private WindowsScsiDevice(WindowsScsiPort port, int diskNumber)
    {
        _port = port;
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
        if (diskNumber < 0 || WindowsScsiPort.OpenDisk(diskNumber) is not { } port) return null;
        var device = new WindowsScsiDevice(port, diskNumber);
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
    public bool Receive(byte[] cdb, byte[] buffer, out int transferred)
    {
        var reply = _port.Send(cdb, buffer, TimeoutSeconds);
        transferred = reply.Good ? reply.Transferred : 0;
        return reply.Good;
    }

    /// <summary>Sends <paramref name="cdb"/> with <paramref name="data"/> carried to the drive; false where the drive refused it.</summary>
    public bool Transmit(byte[] cdb, byte[] data) => _port.SendOut(cdb, data, TimeoutSeconds).Good;

    /// <summary>
    /// Asks Windows to read the disk's size and layout again, as after an enclosure has
    /// unlocked and presents its media.
    /// </summary>
    public void RefreshDiskProperties() => _port.RefreshDiskProperties();

    public void Dispose() => _port.Dispose();
}
