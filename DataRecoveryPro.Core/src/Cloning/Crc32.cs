using System.Linq;

namespace DataRecoveryPro.Core.Cloning;

/// <summary>
/// CRC-32 as GPT uses it (the same polynomial Ethernet and zlib use). The header's own
/// checksum is computed with that field zeroed, which the caller arranges.
/// </summary>
public static class Crc32
{
    // The polynomial is the reflected form GPT uses.
    private static readonly uint[] Table = Enumerable.Range(0, 256).Select(n =>
    {
        var c = (uint)n;
        for (int bit = 0; bit < 8; bit++)
            c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
        return c;
    }).ToArray();

    public static uint Compute(ReadOnlySpan<byte> data)
    {
        // The register starts at all ones and is inverted at the end, as standard CRC-32 requires;
        // the CRC of empty input is 0.
        uint crc = 0xFFFFFFFF;
        foreach (byte b in data)
            crc = Table[(crc ^ b) & 0xFF] ^ (crc >> 8);
        return ~crc;
    }
}
