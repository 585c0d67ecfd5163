using System.Buffers.Binary;
using System.Text;

namespace DataRecoveryPro.Core.Devices.Scsi;

/// <summary>Asks a drive what it is and how it is formatted: INQUIRY, then READ CAPACITY.</summary>
public static class ScsiDisk
{
    private const int Timeout = 20;

    /// <summary>The drive's format, or null when it is not a disk or does not answer.</summary>
    public static ScsiDiskInfo? Probe(IScsiPort port)
    {
        var inquiry = new byte[96];
        var reply = port.Send(ScsiCommands.InquiryCdb(inquiry.Length), inquiry, Timeout);
        if (!reply.Good || reply.Transferred < 36) return null;
        // Peripheral device type 0 is a direct-access block device; 0x0E a simplified one.
        if ((inquiry[0] & 0x1F) is not (0x00 or 0x0E) || (inquiry[0] & 0xE0) != 0) return null;
        string name = $"{Text(inquiry, 8, 8)} {Text(inquiry, 16, 16)}".Trim();

        var capacity = new byte[32];
        reply = port.Send(ScsiCommands.ReadCapacity16Cdb(), capacity, Timeout);
        if (reply.Good && reply.Transferred >= 14)
        {
            ulong last = BinaryPrimitives.ReadUInt64BigEndian(capacity);
            int length = (int)BinaryPrimitives.ReadUInt32BigEndian(capacity.AsSpan(8));
            bool protection = (capacity[12] & 0x01) != 0;
            if (length > 0 && last < long.MaxValue)
                return new ScsiDiskInfo
                {
                    Name = name,
                    Blocks = (long)last + 1,
                    BlockLength = length,
                    ProtectionEnabled = protection,
                    // P_TYPE 0 is type 1, and so on.
                    ProtectionType = protection ? ((capacity[12] >> 1) & 0x07) + 1 : 0,
                    ProtectionIntervals = 1 << (capacity[13] >> 4),
                };
        }

        reply = port.Send(ScsiCommands.ReadCapacity10Cdb(), capacity.AsSpan(0, 8), Timeout);
        if (!reply.Good || reply.Transferred < 8) return null;
        uint last10 = BinaryPrimitives.ReadUInt32BigEndian(capacity);
        int length10 = (int)BinaryPrimitives.ReadUInt32BigEndian(capacity.AsSpan(4));
        return length10 <= 0 ? null : new ScsiDiskInfo { Name = name, Blocks = (long)last10 + 1, BlockLength = length10 };
    }

    private static string Text(byte[] data, int offset, int length) =>
        Encoding.ASCII.GetString(data, offset, length).Replace('\0', ' ').Trim();
}
