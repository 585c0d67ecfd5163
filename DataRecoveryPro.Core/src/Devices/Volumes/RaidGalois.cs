/*
 * Builds exp and log tables for GF(2⁸) once, in the static constructor, and answers every product,
 * power and inverse by table lookup. MulAdd and Scale apply those lookups byte by byte across
 * whole buffers.
 */
namespace DataRecoveryPro.Core.Devices.Volumes;

/// <summary>
/// GF(2⁸) arithmetic over x⁸+x⁴+x³+x²+1 (0x11D) with full log/exp tables, as used by the RAID-6
/// Q syndrome.
/// </summary>
internal static class RaidGalois {
    /// <summary>
    /// Holds the cycle twice, so a sum of two logs (at most 254 + 254 = 508) indexes it without a
    /// modulo.
    /// </summary>
    private static readonly byte[] Exp = new byte[510];
    private static readonly int[] Log = new int[256];

    static RaidGalois() {
        int x = 1;
        for (int i = 0; i < 255; i++) {
            Exp[i] = Exp[i + 255] = (byte)x;
            Log[x] = i;
            x <<= 1;
            // Reduces past eight bits, for example 0x80 shifts to 0x100, and XOR with 0x11D gives
            // 0x1D.
            if ((x & 0x100) != 0) x ^= 0x11D;
        }
    }

    /// <summary>
    /// Accepts negative exponents: −1 gives ((−1 % 255) + 255) % 255 = 254.
    /// </summary>
    public static byte Power(int exponent) => Exp[((exponent % 255) + 255) % 255];

    public static byte Multiply(byte a, byte b)
        => a == 0 || b == 0 ? (byte)0 : Exp[Log[a] + Log[b]];

    public static byte Inverse(byte a) {
        if (a == 0) throw new DivideByZeroException();
        // The modulo maps Log[1] = 0 to index 0, so the inverse of 1 is 1.
        return Exp[(255 - Log[a]) % 255];
    }

    /// <summary>destination ⊕= coefficient · source.</summary>
    public static void MulAdd(Span<byte> destination, ReadOnlySpan<byte> source, byte coefficient) {
        if (coefficient == 0) return;
        if (coefficient == 1) { for (int i = 0; i < destination.Length; i++) destination[i] ^= source[i]; return; }
        int logC = Log[coefficient];
        // Zero source bytes are skipped because Log[0] holds no real logarithm.
        for (int i = 0; i < destination.Length; i++)
            if (source[i] != 0) destination[i] ^= Exp[Log[source[i]] + logC];
    }

    public static void Scale(Span<byte> data, byte coefficient) {
        if (coefficient == 1) return;
        for (int i = 0; i < data.Length; i++) data[i] = Multiply(data[i], coefficient);
    }
}
