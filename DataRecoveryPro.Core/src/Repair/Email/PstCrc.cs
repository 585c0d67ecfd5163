namespace DataRecoveryPro.Core.Repair.Email;

/// <summary>
/// The PST's CRC — CRC-32 with the reflected polynomial 0xEDB88320 — and the signature it
/// seals a block with.
/// </summary>
internal static class PstCrc
{
    private static readonly uint[] Table = Enumerable.Range(0, 256)
        .Select(n =>
        {
            var crc = (uint)n;
            for (int i = 0; i < 8; i++)
            {
                // Standard reflected table: each byte shifted through 8 bits with the polynomial.
                crc = (crc & 1) != 0 ? 0xEDB88320u ^ (crc >> 1) : crc >> 1;
            }
            return crc;
        }).ToArray();

    public static uint Compute(ReadOnlySpan<byte> data, uint crc = 0)
    {
        foreach (byte b in data)
        {
            // No initial or final inversion is applied. The caller's starting value is used as
            // given.
            crc = Table[((int)crc ^ b) & 0xFF] ^ (crc >> 8);
        }
        return crc;
    }

    /// <summary>(ib ^ bid), folded to 16 bits.</summary>
    public static ushort Signature(long ib, ulong bid)
    {
        ulong v = (ulong)ib ^ bid;
        // Example: v 0x00012345 gives 0x0001 ^ 0x2345 = 0x2344. Bits above 32 fall away in the
        // cast.
        return (ushort)((v >> 16) ^ v);
    }
}

/// <param name="Bid">The block ID.</param>
/// <param name="Ib">The absolute file offset.</param>
internal readonly record struct PstBref(ulong Bid, long Ib);
