/*
 * Decodes one 8×8 block of Huffman-coded coefficients from a JpegBitReader using a component's DC
 * and AC tables, and converts between coefficients and pixels. Read stores coefficients in
 * row-major order through JpegFrame.ZigZag and keeps the running DC value in the caller's
 * variable, so one component's blocks must be read in stream order with the same dc. Coefficients
 * and Pixels each run two passes of 8-point transforms, rows then columns, over the Basis table
 * that the static constructor fills.
 */
using System.Buffers.Binary;

namespace DataRecoveryPro.Core.Repair;

/// <summary>Entropy decoding of one block, plus the forward and inverse DCT over a single block.</summary>
internal static class JpegBlocks
{
    // Basis[u*8+x] = C(x)/2 * cos((2u+1)xπ/16): u is the sample position, x the frequency.
    private static readonly float[] Basis = new float[64];

    static JpegBlocks()
    {
        for (int u = 0; u < 8; u++)
        {
            for (int x = 0; x < 8; x++)
            {
                // The sqrt(1/2) factor at zero frequency keeps the transform orthonormal; for
                // example, Basis[u*8+0] is about 0.3536 for every u.
                Basis[u * 8 + x] = (float)((x == 0 ? Math.Sqrt(0.5) : 1.0) / 2.0 * Math.Cos((2 * u + 1) * x * Math.PI / 16.0));
            }
        }
    }

    /// <summary>
    /// This is JPEG sign extension, where a clear top bit means negative; for size 3, bits 011 give
    /// 3 - 8 + 1 = -4, while 100 stays 4.
    /// </summary>
    private static int Extend(int value, int size) => value >= 1 << (size - 1) ? value : value - (1 << size) + 1;

    /// <summary>Decode one Huffman-coded block; returns false when the bits do not describe a block at all.</summary>
    public static bool Read(JpegBitReader bits, JpegComponent component, ref int dc, Span<short> block)
    {
        block.Clear();

        // The DC symbol is the bit size of the difference from the previous block's DC, and 8-bit
        // baseline data never needs more than 11 bits.
        int size = bits.Decode(component.Dc);
        if (size is < 0 or > 11) { return false; }
        // dc is updated in place, so a misread difference shifts every later block of this
        // component.
        if (size > 0) dc += Extend(bits.Bits(size), size);
        block[0] = (short)dc;

        // k is the zig-zag position, and each AC symbol packs a zero run in its high nibble and a
        // bit size in its low nibble.
        for (int k = 1; k < 64;)
        {
            int symbol = bits.Decode(component.Ac);
            if (symbol < 0) { return false; }

            int run = symbol >> 4;
            int magnitude = symbol & 0x0F;
            if (magnitude == 0)
            {
                // Any zero-size symbol other than 0xF0 ends the block, leaving the remaining
                // coefficients zero; 0xF0 skips sixteen zeros.
                if (run != 15) break;
                k += 16;
                // k may reach exactly 64 after a skip, which simply ends the loop.
                if (k > 64) { return false; }
            }
            else
            {
                k += run;
                // A run that passes position 63 means the bits do not describe a block.
                if (k > 63) { return false; }
                block[JpegFrame.ZigZag[k]] = (short)Extend(bits.Bits(magnitude), magnitude);
                k++;
            }
        }

        return true;
    }

    /// <summary>8×8 forward DCT of level-shifted pixels, quantised by <paramref name="quant"/>.</summary>
    public static void Coefficients(ReadOnlySpan<float> pixels, float[] quant, Span<short> block)
    {
        Span<float> shifted = stackalloc float[64];
        for (int y = 0; y < 8; y++)
        {
            for (int x = 0; x < 8; x++)
            {
                float s = 0;
                // The first pass transforms each row after shifting samples down by 128.
                for (int i = 0; i < 8; i++) s += Basis[i * 8 + x] * (pixels[y * 8 + i] - 128f);
                shifted[y * 8 + x] = s;
            }
        }

        for (int v = 0; v < 8; v++)
        {
            for (int u = 0; u < 8; u++)
            {
                float s = 0;
                for (int j = 0; j < 8; j++) s += Basis[j * 8 + v] * shifted[j * 8 + u];
                int idx = v * 8 + u;
                // Results are clamped to ±2047 so every value fits an 11-bit magnitude.
                block[idx] = (short)Math.Clamp((int)MathF.Round(s / quant[idx]), -2047, 2047);
            }
        }
    }

    /// <summary>8×8 inverse DCT of dequantised coefficients, clamped to 0–255.</summary>
    public static void Pixels(ReadOnlySpan<short> block, float[] quant, Span<float> pixels)
    {
        Span<float> f = stackalloc float[64];
        Span<float> t = stackalloc float[64];
        // Dequantise using quant in row-major order, the same order in which JpegFrame.Parse
        // stores it.
        for (int k = 0; k < 64; k++) f[k] = block[k] * quant[k];

        for (int y = 0; y < 8; y++)
        {
            for (int u = 0; u < 8; u++)
            {
                float s = 0;
                for (int v = 0; v < 8; v++) s += Basis[u * 8 + v] * f[y * 8 + v];
                t[y * 8 + u] = s;
            }
        }

        for (int y = 0; y < 8; y++)
        {
            for (int x = 0; x < 8; x++)
            {
                float s = 0;
                for (int u = 0; u < 8; u++) s += Basis[y * 8 + u] * t[u * 8 + x];
                // Add back the 128 level shift before clamping to the pixel range.
                pixels[y * 8 + x] = Math.Clamp(s + 128f, 0f, 255f);
            }
        }
    }
}
