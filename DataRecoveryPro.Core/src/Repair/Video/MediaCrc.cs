namespace DataRecoveryPro.Core.Repair.Video;

/// <summary>
/// The checksums the containers use, computed with tables built once.
/// </summary>
internal static class MediaCrc
{
    /// <summary>
    /// The tables are built when the class is first used and are only read after that.
    /// </summary>
    private static readonly byte[] Crc8Table = BuildCrc8(0x07);
    private static readonly ushort[] Crc16Table = BuildCrc16(0x8005);
    private static readonly ushort[] Crc16ReflectedTable = BuildCrc16Reflected(0xA001);
    private static readonly uint[] Crc32Table = BuildCrc32(0x04C11DB7);

    /// <summary>CRC-8 (poly 0x07, non-reflected; init given by the caller, 0 by default).</summary>
    public static byte Crc8(ReadOnlySpan<byte> data, byte crc = 0)
    {
        foreach (var b in data)
        {
            // With the CRC held in one byte, the next state is just the table entry for crc xor
            // the input byte.
            crc = Crc8Table[crc ^ b];
        }

        return crc;
    }

    /// <summary>CRC-16 (poly 0x8005, non-reflected; init given by the caller, 0 by default).</summary>
    public static ushort Crc16(ReadOnlySpan<byte> data, ushort crc = 0)
    {
        foreach (var b in data)
        {
            // The index needs no mask, because crc >> 8 is under 256 and xor with a byte stays
            // under 256.
            crc = (ushort)((crc << 8) ^ Crc16Table[(crc >> 8) ^ b]);
        }

        return crc;
    }

    /// <summary>One byte of <see cref="Crc16"/> - for folding a check that spans buffers.</summary>
    public static ushort Crc16Step(ushort crc, byte b) => (ushort)((crc << 8) ^ Crc16Table[(crc >> 8) ^ b]);

    /// <summary>CRC-16/ARC (poly 0x8005 reflected = 0xA001, init 0 by default).</summary>
    public static ushort Crc16Reflected(ReadOnlySpan<byte> data, ushort crc = 0)
    {
        foreach (var b in data)
        {
            // This is the reflected form: the register shifts right and is indexed by its low
            // byte.
            crc = (ushort)((crc >> 8) ^ Crc16ReflectedTable[(crc ^ b) & 0xFF]);
        }

        return crc;
    }

    /// <summary>CRC-32 (poly 0x04C11DB7, non-reflected, no final xor; init given by the
    /// caller, 0 by default).</summary>
    public static uint Crc32(ReadOnlySpan<byte> data, uint crc = 0)
    {
        foreach (var b in data)
        {
            // The unsigned shift keeps the index between 0 and 255.
            crc = (crc << 8) ^ Crc32Table[(int)(crc >>> 24) ^ b];
        }

        return crc;
    }

    private static byte[] BuildCrc8(byte poly)
    {
        var table = new byte[256];
        for (var i = 0; i < 256; i++)
        {
            var crc = i;
            for (var b = 0; b < 8; b++)
            {
                // crc can grow past 8 bits here, but the cast when storing keeps only the low
                // byte. That is the result modulo the polynomial.
                crc = (crc & 0x80) != 0 ? (crc << 1) ^ poly : crc << 1;
            }

            table[i] = (byte)crc;
        }

        return table;
    }

    private static ushort[] BuildCrc16(ushort poly)
    {
        var table = new ushort[256];
        for (var i = 0; i < 256; i++)
        {
            var crc = i << 8;
            for (var b = 0; b < 8; b++)
            {
                // The int can grow past 16 bits, and the cast when storing cuts it back to 16.
                crc = (crc & 0x8000) != 0 ? (crc << 1) ^ poly : crc << 1;
            }

            table[i] = (ushort)crc;
        }

        return table;
    }

    private static ushort[] BuildCrc16Reflected(ushort poly)
    {
        var table = new ushort[256];
        for (var i = 0; i < 256; i++)
        {
            var crc = i;
            for (var b = 0; b < 8; b++)
            {
                crc = (crc & 1) != 0 ? (crc >> 1) ^ poly : crc >> 1;
            }

            table[i] = (ushort)crc;
        }

        return table;
    }

    private static uint[] BuildCrc32(uint poly)
    {
        var table = new uint[256];
        for (uint i = 0; i < 256; i++)
        {
            var crc = i << 24;
            for (var b = 0; b < 8; b++)
            {
                crc = (crc & 0x80000000) != 0 ? (crc << 1) ^ poly : crc << 1;
            }

            table[i] = crc;
        }

        return table;
    }
}
