using System.Buffers.Binary;
using System.Runtime.InteropServices;
using DataRecoveryPro.Core.Encryption.Hardware;
using Microsoft.Win32.SafeHandles;

namespace DataRecoveryPro.App.Services;

/// <summary>
/// A numbered disk that ATA commands are sent to through Windows' ATA pass-through interface
/// (IOCTL_ATA_PASS_THROUGH). It sends only the commands named here: IDENTIFY DEVICE, SECURITY
/// UNLOCK, and TRUSTED RECEIVE / SEND (the carrier of the TCG messages, see
/// <see cref="ITrustedPort"/>). Nothing that writes the medium, and never SECURITY ERASE.
/// </summary>
public sealed class WindowsAtaPort : ITrustedPort, IDisposable
{
    private const uint IoctlAtaPassThrough = 0x0004D02C;
    private const ushort FlagDrdyRequired = 0x01, FlagDataIn = 0x02, FlagDataOut = 0x04;
    private const byte CommandIdentify = 0xEC, CommandSecurityUnlock = 0xF2;
    private const byte CommandTrustedReceive = 0x5C, CommandTrustedSend = 0x5E;
    private const int Block = 512;
    /// <summary>Seconds a command may take before Windows gives up on it.</summary>
    private const uint TimeoutSeconds = 15;

    private readonly SafeFileHandle _handle;
    private readonly object _gate = new();

    private WindowsAtaPort(SafeFileHandle handle, int diskNumber)
    {
        _handle = handle;
        DiskNumber = diskNumber;
    }

    /// <summary>The Windows disk number.</summary>
    public int DiskNumber { get; }

    /// <summary>Opens disk <paramref name="diskNumber"/> for ATA pass-through; null where it cannot be opened.</summary>
    public static WindowsAtaPort? Open(int diskNumber)
    {
        if (!OperatingSystem.IsWindows() || diskNumber < 0) return null;
        // Pass-through needs read and write access to the handle, even for commands that only read.
        var handle = CreateFile($@"\\.\PhysicalDrive{diskNumber}", 0xC0000000, 3, IntPtr.Zero, 3, 0, IntPtr.Zero);
        if (handle.IsInvalid)
        {
            handle.Dispose();
            return null;
        }
        return new WindowsAtaPort(handle, diskNumber);
    }

    /// <summary>The 512-byte IDENTIFY DEVICE answer; null where the drive or its bridge does not pass it.</summary>
    public byte[]? Identify()
    {
        var data = new byte[Block];
        return Execute(CommandIdentify, 0, 1, 0, 0, 0, data, dataIn: true) ? data : null;
    }

    /// <summary>
    /// SECURITY UNLOCK with the user or master password: the password's bytes in the 32-byte
    /// field, zero-padded, as the ATA standard and the BIOS tools set it. True when the drive
    /// accepted it; the drive counts a refusal.
    /// </summary>
    public bool SecurityUnlock(byte[] password, bool master)
    {
        ArgumentNullException.ThrowIfNull(password);
        if (password.Length > 32) throw new ArgumentException("An ATA password is at most 32 bytes.", nameof(password));
        var data = new byte[Block];
        // Word 0, bit 0: 1 compares the master password, 0 the user password.
        data[0] = master ? (byte)1 : (byte)0;
        password.CopyTo(data, 2);
        try
        {
            return Execute(CommandSecurityUnlock, 0, 1, 0, 0, 0, data, dataIn: false);
        }
        finally
        {
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(data);
        }
    }

    /// <inheritdoc />
    public byte[]? Receive(byte protocol, ushort comId, int length)
    {
        // The transfer is counted in whole 512-byte blocks.
        var blocks = Math.Max(1, (length + Block - 1) / Block);
        var data = new byte[blocks * Block];
        if (!Execute(CommandTrustedReceive, protocol, (byte)blocks, (byte)(blocks >> 8),
                (byte)comId, (byte)(comId >> 8), data, dataIn: true))
            return null;
        return length == data.Length ? data : data.AsSpan(0, length).ToArray();
    }

    /// <inheritdoc />
    public bool Send(byte protocol, ushort comId, byte[] data)
    {
        ArgumentNullException.ThrowIfNull(data);
        var blocks = Math.Max(1, (data.Length + Block - 1) / Block);
        var padded = new byte[blocks * Block];
        data.CopyTo(padded, 0);
        return Execute(CommandTrustedSend, protocol, (byte)blocks, (byte)(blocks >> 8),
            (byte)comId, (byte)(comId >> 8), padded, dataIn: false);
    }

    /// <summary>
    /// Sends one 28-bit command with a PIO data transfer; true when Windows and the drive report
    /// success (the status register carries no error bit). The ATA_PASS_THROUGH_EX header is laid
    /// out by hand, for the process's pointer size, ahead of the data in one buffer.
    /// </summary>
    private bool Execute(byte command, byte features, byte sectorCount, byte lbaLow, byte lbaMid, byte lbaHigh,
        byte[] data, bool dataIn)
    {
        // Offsets of ATA_PASS_THROUGH_EX: DataBufferOffset is a ULONG_PTR, aligned to its size.
        var wide = IntPtr.Size == 8;
        var bufferOffsetAt = wide ? 24 : 20;
        var currentTaskFileAt = wide ? 40 : 32;
        var header = wide ? 48 : 40;

        var buffer = new byte[header + data.Length];
        var span = buffer.AsSpan();
        BinaryPrimitives.WriteUInt16LittleEndian(span, (ushort)header);
        BinaryPrimitives.WriteUInt16LittleEndian(span[2..], (ushort)(FlagDrdyRequired | (dataIn ? FlagDataIn : FlagDataOut)));
        BinaryPrimitives.WriteUInt32LittleEndian(span[8..], (uint)data.Length);
        BinaryPrimitives.WriteUInt32LittleEndian(span[12..], TimeoutSeconds);
        if (wide) BinaryPrimitives.WriteUInt64LittleEndian(span[bufferOffsetAt..], (ulong)header);
        else BinaryPrimitives.WriteUInt32LittleEndian(span[bufferOffsetAt..], (uint)header);
        var task = span.Slice(currentTaskFileAt, 8);
        task[0] = features;
        task[1] = sectorCount;
        task[2] = lbaLow;
        task[3] = lbaMid;
        task[4] = lbaHigh;
        task[5] = 0xA0;        // device register: LBA-style, device 0
        task[6] = command;
        if (!dataIn) data.CopyTo(buffer, header);

        lock (_gate)
        {
            if (!DeviceIoControl(_handle, IoctlAtaPassThrough, buffer, (uint)buffer.Length, buffer, (uint)buffer.Length, out _, IntPtr.Zero))
                return false;
        }
        // Status register bit 0 (ERR) set: the drive refused the command.
        if ((buffer[currentTaskFileAt + 6] & 0x01) != 0) return false;
        if (dataIn) buffer.AsSpan(header, data.Length).CopyTo(data);
        return true;
    }

    public void Dispose() => _handle.Dispose();

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern SafeFileHandle CreateFile(string name, uint access, uint share, IntPtr security,
        uint creation, uint flags, IntPtr template);

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool DeviceIoControl(SafeFileHandle device, uint code, [In] byte[] input, uint inputSize,
        [Out] byte[] output, uint outputSize, out uint returned, IntPtr overlapped);
}
