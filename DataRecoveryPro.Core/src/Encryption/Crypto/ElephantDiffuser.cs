using System.Buffers.Binary;
using System.Numerics;

namespace DataRecoveryPro.Core.Encryption.Crypto;

/// <summary>
/// The elephant diffuser - two rounds of mixing passes over a whole sector's 32-bit
/// little-endian words.
/// </summary>
public static class ElephantDiffuser
{
    /// <summary>
    /// Rotation amounts indexed by i % 4; a zero entry means that position's word is mixed in
    /// without rotation.
    /// </summary>
    private static readonly int[] RotA = [9, 0, 13, 0];
    private static readonly int[] RotB = [0, 10, 0, 25];

    /// <summary>Undoes <see cref="Encrypt"/>. The sector length must be a multiple of four.</summary>
    public static void Decrypt(Span<byte> sector)
    {
        // Trailing bytes beyond a multiple of four are left untouched; an empty sector is a no-op.
        int count = sector.Length / 4;
        var a = new uint[count];
        for (int i = 0; i < count; i++) a[i] = BinaryPrimitives.ReadUInt32LittleEndian(sector[(i * 4)..]);
        // Decrypt runs the B passes then the A passes, the reverse of Encrypt's order; each pass
        // undoes one subtract pass by adding in ascending index.
        for (int r = 0; r < 3; r++)
            for (int i = 0; i < count; i++)
                a[i] += a[(i + 2) % count] ^ BitOperations.RotateLeft(a[(i + 5) % count], RotB[i % 4]);
        // Indices wrap with "+ count" before the modulo so i - 2 and i - 5 stay non-negative; a
        // sector under 20 bytes makes neighbours alias.
        for (int r = 0; r < 5; r++)
            for (int i = 0; i < count; i++)
                a[i] += a[(i - 2 + count) % count] ^ BitOperations.RotateLeft(a[(i - 5 + count) % count], RotA[i % 4]);
        for (int i = 0; i < count; i++) BinaryPrimitives.WriteUInt32LittleEndian(sector[(i * 4)..], a[i]);
    }

    /// <summary>Applies the diffuser in place. The sector length must be a multiple of four.</summary>
    public static void Encrypt(Span<byte> sector)
    {
        int count = sector.Length / 4;
        var a = new uint[count];
        for (int i = 0; i < count; i++) a[i] = BinaryPrimitives.ReadUInt32LittleEndian(sector[(i * 4)..]);
        // Descending index order matters: each update reads words already changed this pass, and
        // Decrypt relies on walking the other way to invert it.
        for (int r = 0; r < 5; r++)
            for (int i = count - 1; i >= 0; i--)
                a[i] -= a[(i - 2 + count) % count] ^ BitOperations.RotateLeft(a[(i - 5 + count) % count], RotA[i % 4]);
        for (int r = 0; r < 3; r++)
            for (int i = count - 1; i >= 0; i--)
                a[i] -= a[(i + 2) % count] ^ BitOperations.RotateLeft(a[(i + 5) % count], RotB[i % 4]);
        for (int i = 0; i < count; i++) BinaryPrimitives.WriteUInt32LittleEndian(sector[(i * 4)..], a[i]);
    }
}
