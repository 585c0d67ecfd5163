using System.Buffers.Binary;

namespace DataRecoveryPro.Core.Devices.Scsi;

/// <summary>The command descriptor blocks sent to a drive. None of them writes to the medium.</summary>
public static class ScsiCommands
{
    /// <summary>RDPROTECT 001b: the drive checks the protection information and returns it with the data.</summary>
    private const byte ReadProtect = 0x20;

    /// <summary>READ (16): a 64-bit LBA and a 32-bit block count.</summary>
    public static byte[] Read16Cdb(long lba, int blocks, bool protection)
    {
        var cdb = new byte[16];
        cdb[0] = 0x88;
        cdb[1] = protection ? ReadProtect : (byte)0;
        BinaryPrimitives.WriteUInt64BigEndian(cdb.AsSpan(2), (ulong)lba);
        BinaryPrimitives.WriteUInt32BigEndian(cdb.AsSpan(10), (uint)blocks);
        return cdb;
    }

    /// <summary>READ (10): a 32-bit LBA and a 16-bit block count.</summary>
    public static byte[] Read10Cdb(long lba, int blocks, bool protection)
    {
        var cdb = new byte[10];
        cdb[0] = 0x28;
        cdb[1] = protection ? ReadProtect : (byte)0;
        BinaryPrimitives.WriteUInt32BigEndian(cdb.AsSpan(2), (uint)lba);
        BinaryPrimitives.WriteUInt16BigEndian(cdb.AsSpan(7), (ushort)blocks);
        return cdb;
    }

    /// <summary>LOG SENSE of one page's cumulative values.</summary>
    public static byte[] LogSenseCdb(byte page, int allocation)
    {
        var cdb = new byte[10];
        cdb[0] = 0x4D;
        // Page control 01b: the current cumulative values.
        cdb[2] = (byte)(0x40 | (page & 0x3F));
        BinaryPrimitives.WriteUInt16BigEndian(cdb.AsSpan(7), (ushort)Math.Min(allocation, ushort.MaxValue));
        return cdb;
    }

    /// <summary>READ DEFECT DATA (10) asking for the header of the grown defect list only.</summary>
    public static byte[] GrownDefectsCdb()
    {
        var cdb = new byte[10];
        cdb[0] = 0x37;
        // REQ_GLIST, in the bytes-from-index format most drives keep.
        cdb[2] = 0x08 | 0x04;
        BinaryPrimitives.WriteUInt16BigEndian(cdb.AsSpan(7), 4);
        return cdb;
    }

    /// <summary>INQUIRY, standard data.</summary>
    public static byte[] InquiryCdb(int allocation)
    {
        var cdb = new byte[6];
        cdb[0] = 0x12;
        BinaryPrimitives.WriteUInt16BigEndian(cdb.AsSpan(3), (ushort)allocation);
        return cdb;
    }

    /// <summary>READ CAPACITY (16): block count, block length and the protection format.</summary>
    public static byte[] ReadCapacity16Cdb()
    {
        var cdb = new byte[16];
        cdb[0] = 0x9E;
        cdb[1] = 0x10;
        BinaryPrimitives.WriteUInt32BigEndian(cdb.AsSpan(10), 32);
        return cdb;
    }

    /// <summary>READ CAPACITY (10), for drives that do not take the 16-byte form.</summary>
    public static byte[] ReadCapacity10Cdb()
    {
        var cdb = new byte[10];
        cdb[0] = 0x25;
        return cdb;
    }
}
