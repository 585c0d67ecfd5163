using System.Buffers.Binary;

namespace DataRecoveryPro.Core.Devices.Scsi;

/// <summary>
/// The sense data a drive returns with CHECK CONDITION: the sense key, the additional sense code
/// and qualifier, and the INFORMATION field (for a read, the first block it could not read) when
/// the drive marks it valid.
/// </summary>
public readonly record struct ScsiSense(byte Key, byte Asc, byte Ascq, long? Information)
{
    /// <summary>Decodes fixed (0x70/0x71) or descriptor (0x72/0x73) format sense data; default when neither.</summary>
    public static ScsiSense Parse(ReadOnlySpan<byte> data)
    {
        if (data.Length < 1) return default;
        int code = data[0] & 0x7F;
        if (code is 0x70 or 0x71 && data.Length >= 14)
        {
            // The VALID bit says whether bytes 3-6 hold the information field.
            long? information = (data[0] & 0x80) != 0 ? BinaryPrimitives.ReadUInt32BigEndian(data[3..]) : null;
            return new ScsiSense((byte)(data[2] & 0x0F), data[12], data[13], information);
        }
        if (code is 0x72 or 0x73 && data.Length >= 4)
        {
            long? information = null;
            int additional = data.Length >= 8 ? data[7] : 0;
            // Descriptor type 0 is the information descriptor: VALID in byte 2, the value in bytes 4-11.
            for (int at = 8; at + 2 <= Math.Min(data.Length, 8 + additional);)
            {
                int type = data[at], length = data[at + 1];
                if (type == 0 && length >= 0x0A && at + 12 <= data.Length && (data[at + 2] & 0x80) != 0)
                {
                    ulong value = BinaryPrimitives.ReadUInt64BigEndian(data[(at + 4)..]);
                    information = value <= long.MaxValue ? (long)value : null;
                }
                at += 2 + length;
            }
            return new ScsiSense((byte)(data[1] & 0x0F), data[2], data[3], information);
        }
        return default;
    }
}
