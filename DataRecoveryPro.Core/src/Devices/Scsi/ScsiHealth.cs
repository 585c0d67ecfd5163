using System.Buffers.Binary;

namespace DataRecoveryPro.Core.Devices.Scsi;

/// <summary>
/// Everything the drive itself reports about its condition: the temperature sensors, the error
/// counters it keeps for its own reads, writes and verifies, its own prediction of failure, and the
/// defect count it has grown since it left the factory.
///
/// Each counter is an independent, drive-defined accumulation rather than a rate. Values a drive
/// does not report are null.
/// </summary>
public sealed record ScsiHealthLog
{
    public int? TemperatureCelsius { get; init; }
    public int? TripTemperatureCelsius { get; init; }
    public long? UncorrectedReadErrors { get; init; }
    public long? UncorrectedWriteErrors { get; init; }
    public long? UncorrectedVerifyErrors { get; init; }
    public long? GrownDefects { get; init; }
    public long? PowerOnHours { get; init; }
    public long? StartStopCycles { get; init; }

    public bool FailurePredicted { get; init; }
    public byte PredictionAsc { get; init; }
    public byte PredictionAscq { get; init; }

    /// <summary>
    /// TripTemperatureCelsius and the write and verify counters on their own do not make the log
    /// count as reported.
    /// </summary>
    public bool Any =>
        TemperatureCelsius is not null || UncorrectedReadErrors is not null || GrownDefects is not null ||
        PowerOnHours is not null || StartStopCycles is not null || FailurePredicted;
}

/// <summary>
/// Drive state read over LOG SENSE and READ DEFECT DATA. A page the drive does not report is
/// skipped, and a disk that does not answer at all yields no log.
/// </summary>
public static class ScsiHealth
{
    private const int Timeout = 20;

    /// <summary>
    /// Read the drive's own report of its condition over a fresh port to <paramref name="diskNumber"/>.
    /// Returns null when nothing is readable or the disk cannot be opened.
    /// </summary>
    public static ScsiHealthLog? Read(int diskNumber)
    {
        try
        {
            using var port = WindowsScsiPort.OpenDisk(diskNumber);
            // OpenDisk may return null; that is treated like an unreadable disk.
            return port is null ? null : Read(port);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException or System.Runtime.InteropServices.ExternalException)
        {
            Diagnostics.AuditLog.Debug("scsi", $"Disk {diskNumber}: health log not read: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Read the drive's own report of its condition. Returns null when nothing is readable.
    /// </summary>
    public static ScsiHealthLog? Read(IScsiPort port)
    {
        var log = new ScsiHealthLog();

        var temperature = Page(port, ScsiPages.TemperaturePage);
        // Byte 1 holds the value; 0 and 255 are both dropped as not a reading.
        if (Parameter(temperature, 0) is { Length: >= 2 } current && current[1] is > 0 and < byte.MaxValue)
            log = log with { TemperatureCelsius = current[1] };
        if (Parameter(temperature, 1) is { Length: >= 2 } trip && trip[1] is > 0 and < byte.MaxValue)
            log = log with { TripTemperatureCelsius = trip[1] };

        var read = Page(port, ScsiPages.ReadErrorsPage);
        // A page present without parameter 6 still sets the counter, to null.
        if (read is not null) log = log with { UncorrectedReadErrors = Counter(Parameter(read, 0x0006)) };

        var write = Page(port, ScsiPages.WriteErrorsPage);
        if (write is not null) log = log with { UncorrectedWriteErrors = Counter(Parameter(write, 0x0006)) };

        var verify = Page(port, ScsiPages.VerifyErrorsPage);
        if (verify is not null) log = log with { UncorrectedVerifyErrors = Counter(Parameter(verify, 0x0006)) };

        var startStop = Page(port, ScsiPages.StartStopCyclesPage);
        if (startStop is not null) log = log with { StartStopCycles = Counter(Parameter(startStop, 0x0004)) };

        var info = Page(port, 0x15);
        if (Parameter(info, 0) is { Length: >= 4 } hours)
        {
            uint power = BinaryPrimitives.ReadUInt32BigEndian(hours);
            // Integer division by 60; a raw 150 gives 2.
            log = log with { PowerOnHours = power / 60 };
        }

        var smart = Page(port, 0x2F);
        if (Parameter(smart, 0) is { Length: >= 2 } status)
        {
            // A nonzero first byte counts as a predicted failure, and the two bytes are kept as
            // its ASC/ASCQ.
            log = log with { FailurePredicted = status[0] != 0, PredictionAsc = status[0], PredictionAscq = status[1] };
            // Used only when the temperature page gave no reading.
            if (log.TemperatureCelsius is null && status.Length >= 3 && status[2] is > 0 and < byte.MaxValue)
                log = log with { TemperatureCelsius = status[2] };
        }

        // Only the number of entries in the grown-defect list is taken from it.
        return log with { GrownDefects = GrownDefectCount(port) } is { Any: true } result ? result : null;
    }

    /// <summary>Fetch one log page, or null when the drive reports nothing for it.</summary>
    private static byte[]? Page(IScsiPort port, byte page)
    {
        var buffer = new byte[1024];
        var reply = port.Send(ScsiCommands.LogSenseCdb(page, buffer.Length), buffer, Timeout);
        // Rejects short replies and any page whose code (low six bits of byte 0) differs from the
        // one asked for.
        if (!reply.Good || reply.Transferred < 4 || (buffer[0] & 0x3F) != page) return null;
        // Declared length plus the 4-byte header, capped at what actually transferred.
        int length = Math.Min(BinaryPrimitives.ReadUInt16BigEndian(buffer.AsSpan(2)) + 4, reply.Transferred);
        return buffer[..length];
    }

    /// <summary>The value of one parameter in a log page, if the drive reported it.</summary>
    public static byte[]? Parameter(ReadOnlySpan<byte> page, int code)
    {
        int offset = 4;
        // Each entry has a 4-byte header with its length in byte 3; a truncated entry ends the
        // scan.
        while (offset + 4 <= page.Length)
        {
            int parameter = BinaryPrimitives.ReadUInt16BigEndian(page[offset..]);
            int length = page[offset + 3];
            if (offset + 4 + length > page.Length) break;
            if (parameter == code) return page.Slice(offset + 4, length).ToArray();
            offset += 4 + length;
        }
        return null;
    }

    /// <summary>A counter parameter as its big-endian unsigned integer value, saturating at <see cref="long.MaxValue"/>.</summary>
    private static long? Counter(byte[]? value)
    {
        // Empty or wider-than-8-byte values give null, since they cannot fit a ulong.
        if (value is not { Length: > 0 and <= 8 }) return null;
        ulong accumulated = 0;
        foreach (byte b in value) accumulated = (accumulated << 8) | b;
        // Values with the top bit set are clamped rather than wrapping negative.
        return (long)Math.Min(accumulated, long.MaxValue);
    }

    /// <summary>Entries in the drive's own defect list, from the format header it returns.</summary>
    private static long? GrownDefectCount(IScsiPort port)
    {
        var buffer = new byte[4];
        var reply = port.Send(ScsiCommands.GrownDefectsCdb(), buffer, Timeout);
        // RECOVERED ERROR still carries a usable header, so it is accepted alongside Good.
        if (reply.Transferred < 4 || (!reply.Good && reply.Sense.Key != SenseKeys.RecoveredError)) return null;

        // The low three bits of byte 1 are the list format; format 0 uses 4-byte entries and every
        // other format is counted as 8-byte.
        int entry = (buffer[1] & 0x07) switch
        {
            0 => 4,
            4 or 5 => 8,
            6 => 8,
            _ => 8
        };
        // The header's list length in bytes divided by entry size; 40 bytes in format 0 gives 10.
        return BinaryPrimitives.ReadUInt16BigEndian(buffer.AsSpan(2)) / entry;
    }
}
