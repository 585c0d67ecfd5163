using System.Runtime.InteropServices;

namespace DataRecoveryPro.Core.Devices.Volumes;

/// <summary>
/// Arithmetic over GF(2^8) in the representation Spaces parity uses, down to the bit layout of the
/// buffers it is stored in.
///
/// <para>A Spaces parity region is 512-byte groups, and each group is 8 buffers of 64 bytes,
/// in which the 512 bits are regrouped by position: buffer [b] holds bit b of every byte.
/// Multiplying by a constant is linear over those bits, so it works on whole buffers at once.
/// </para>
/// </summary>
internal static class SpacesParity
{
    /// <summary>Bytes per parity group and per column's slice of one.</summary>
    public const int Group = 512;
    /// <summary>
    /// 8 packets of 64 bytes make one 512-byte group. MulAdd's bit-plane indexing depends on both
    /// of these values.
    /// </summary>
    public const int Packet = 64;

    /// <summary>The field's modulus: x^8 + x^2 + 1.</summary>
    private const int Modulus = 0x105;

    /// <summary>
    /// The weights a Spaces <paramref name="columns"/>-wide pool with the given redundancy
    /// opens with, or null for one it cannot place data in.
    /// </summary>
    public static byte[]? Weights(int columns, int groups = 1)
    {
        // Columns left for data after the groups and one more column are taken. For example, 8
        // columns with 1 group leaves 6 data columns. At least two data columns are needed, and
        // never fewer than there are groups.
        int data = columns - groups - 1;
        if (groups < 1 || data < Math.Max(2, groups))
        {
            return null;
        }

        // With two or more groups the seed is 4^0 = 1. A single group has seeds only for widths 7
        // to 10.
        int generator = groups >= 2 ? 0
            : columns == 7 ? 14
            : columns is 8 or 9 or 10 ? 13
            : -1; // other widths with a single group have no weights here
        if (generator < 0)
        {
            return null;
        }

        byte seed = Power(generator);
        var places = Place(data, groups);
        var weights = new byte[data];
        for (int c = 0; c < data; c++)
        {
            // Column indices are 1-based, so each position gets a nonzero 4-bit value. The value
            // is expanded as a sum of powers of 4, one power per set bit, and then scaled by the
            // seed. Positions past 15 cannot be written in four bits.
            int v = places[c].Column + 1;
            if (v > 15)
            {
                return null;
            }

            byte weight = 0;
            for (int bit = 0; bit < 4; bit++)
            {
                if (((v >> bit) & 1) != 0)
                {
                    weight ^= Power(bit);
                }
            }
            weights[c] = Multiply(seed, weight);
        }
        return weights;
    }

    /// <summary>The group, and the column within it, that each of <paramref name="data"/> columns falls in, dealt out evenly over <paramref name="groups"/>.</summary>
    public static (int Group, int Column)[] Place(int data, int groups)
    {
        var places = new (int Group, int Column)[data];
        for (int g = 0, v = 0; g < groups; g++)
        {
            // The first data % groups groups each take one extra column. For example, 5 columns
            // over 2 groups places 3 and 2.
            for (int i = 0, n = data / groups + (g < data % groups ? 1 : 0); i < n; i++)
            {
                places[v++] = (g, i);
            }
        }
        return places;
    }

    /// <summary>4^e in the field.</summary>
    private static byte Power(int e)
    {
        byte p = 1;
        for (int k = 0; k < e; k++)
        {
            // Power(1) is 4, and Power(0) is 1.
            p = Multiply(p, 4);
        }
        return p;
    }

    /// <summary>Multiplication modulo <see cref="Modulus"/>.</summary>
    public static byte Multiply(byte a, byte b)
    {
        int product = 0, x = a;
        for (int y = b; y != 0; y >>= 1)
        {
            if ((y & 1) != 0)
            {
                product ^= x;
            }

            x <<= 1;
            // Reducing as soon as bit 8 appears keeps x below 256 throughout. Because the modulus
            // includes x^8, the XOR clears that bit.
            if ((x & 0x100) != 0)
            {
                x ^= Modulus;
            }
        }
        return (byte)product;
    }

    /// <summary>The multiplicative inverse of <paramref name="a"/>, found by search; 0 when there is none.</summary>
    public static byte Inverse(byte a)
    {
        // Multiply(0, x) is always 0, so a is 0 falls through the search and returns 0.
        for (int x = 1; x < 256; x++)
        {
            if (Multiply(a, (byte)x) == 1)
            {
                return (byte)x;
            }
        }
        return 0;
    }

    /// <summary>Add <paramref name="weight"/> times <paramref name="source"/> into <paramref name="destination"/>, both in the layout parity is stored in.</summary>
    public static void MulAdd(Span<byte> destination, ReadOnlySpan<byte> source, byte weight)
    {
        if (weight == 0)
        {
            return;
        }

        // Multiplying by a weight is linear over the bits, so each output buffer is the XOR
        // of some input buffers: work out which once, then XOR whole 64-byte buffers.
        Span<byte> selector = stackalloc byte[8];
        for (int p = 0; p < 8; p++)
        {
            // The weight times a single bit p spreads into the bits r of its product. So input
            // plane p contributes to output plane r wherever that product has bit r set.
            byte reach = Multiply(weight, unchecked((byte)(1 << p)));
            for (int r = 0; r < 8; r++)
            {
                // Output buffer r takes input buffer p wherever the weight times bit p has bit r set.
                if (((reach >> r) & 1) != 0)
                {
                    selector[r] |= unchecked((byte)(1 << p));
                }
            }
        }

        // Only whole 512-byte groups are processed, and any tail shorter than that is left
        // unchanged. The source is assumed to be at least as long as the destination.
        for (int at = 0; at + 512 <= destination.Length; at += 512)
        {
            for (int w = 0; w < 8; w++)
            {
                // In this loop w is the output plane and r is the input plane. selector[w] lists
                // the input planes that get XORed into plane w.
                var into = destination.Slice(at + w * 64, 64);
                for (int r = 0; r < 8; r++)
                {
                    if (((selector[w] >> r) & 1) != 0)
                    {
                        Xor(into, source.Slice(at + r * 64, 64));
                    }
                }
            }
        }
    }

    private static void Xor(Span<byte> into, ReadOnlySpan<byte> from)
    {
        // Eight bytes are XORed at a time. A 64-byte slice casts to exactly 8 ulongs.
        var a = MemoryMarshal.Cast<byte, ulong>(into);
        var b = MemoryMarshal.Cast<byte, ulong>(from);
        for (int j = 0; j < a.Length; j++)
        {
            a[j] ^= b[j];
        }
    }
}
