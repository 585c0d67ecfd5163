namespace DataRecoveryPro.Core.Repair.Archives;

/// <summary>CRC-32 as the ZIP format uses it: the same polynomial every ZIP reader checks.</summary>
internal static class Crc32
{
    private static readonly uint[] Table = Build();

    public static uint Compute(ReadOnlySpan<byte> data) => Append(0, data);

    /// <summary>Continues a CRC; <paramref name="crc"/> is a value <see cref="Compute"/> or this returned.</summary>
    public static uint Append(uint crc, ReadOnlySpan<byte> data)
    {
        // The running value is kept inverted between calls, so Append(Compute(a), b) equals
        // Compute of a followed by b.
        crc = ~crc;
        foreach (var b in data)
        {
            crc = Table[(crc ^ b) & 0xFF] ^ (crc >> 8);
        }
        return ~crc;
    }

    private static uint[] Build()
    {
        var table = new uint[256];
        for (uint i = 0; i < 256; i++)
        {
            var value = i;
            for (var bit = 0; bit < 8; bit++)
            {
                // One bit at a time, least significant first, giving the reflected table the byte
                // loop reads.
                value = (value & 1) != 0 ? 0xEDB88320U ^ (value >> 1) : value >> 1;
            }
            table[i] = value;
        }
        return table;
    }
}
