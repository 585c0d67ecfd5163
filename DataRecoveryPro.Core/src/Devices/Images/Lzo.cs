namespace DataRecoveryPro.Core.Devices.Images;

using System;

/// <summary>
/// LZO1X decompression.
///
/// Handles the leading literal run, the one-byte-distance matches that follow
/// literals, the 255-run length extension, and the <c>0x11 0 0</c> end
/// marker.
/// </summary>
public static class Lzo
{
    /// <summary>
    /// The most zero bytes one length extension may hold; a longer run means
    /// the stream is corrupt.
    /// </summary>
    private const int Max255Count = 8421502;

    /// <summary>
    /// Decompresses into <paramref name="output"/>.
    /// Returns the length produced, or -1 when the stream is damaged — out of
    /// range, stops short, or runs past the end.
    /// </summary>
    public static int Decompress(ReadOnlySpan<byte> source, Span<byte> output)
    {
        var ip = 0;
        var op = 0;
        var inputEnd = source.Length;
        var state = 0;

        if (inputEnd < 3)
        {
            return -1;
        }

        // A first byte above 17 holds a leading literal count plus 17; 0x15 means 4 literals.
        if (source[0] > 17)
        {
            var first = source[ip++] - 17;
            if (!Literals(source, ref ip, output, ref op, first))
            {
                return -1;
            }
            // The state is the number of literals just copied, with 4 standing for more than
            // three.
            state = first < 4 ? first : 4; // 4 means: after a run of leading literals
        }

        while (true)
        {
            if (ip >= inputEnd)
            {
                return -1;
            }
            int instruction = source[ip++];

            int distance;
            int copyLength;
            int extraLiterals;

            if (instruction < 16)
            {
                if (state == 0)
                {
                    // A zero instruction extends the length from a base of 15, and three more are
                    // added below; a single byte 5 after it gives 23 literals.
                    if (instruction == 0 && !Extend(source, ref ip, 15, ref instruction))
                    {
                        return -1;
                    }
                    if (!Literals(source, ref ip, output, ref op, instruction + 3))
                    {
                        return -1;
                    }
                    state = 4;
                    continue;
                }

                if (ip >= inputEnd)
                {
                    return -1;
                }
                extraLiterals = instruction & 3;

                // These short matches take their meaning from the state: two bytes right after one
                // to three literals, three bytes after a longer literal run.
                if (state != 4)
                {
                    // The distance comes from two low bits in the instruction and eight in the
                    // next byte, counted back from op; it is an absolute output index.
                    distance = op - 1 - (instruction >> 2) - (source[ip++] << 2);
                    copyLength = 2;
                }
                else
                {
                    // After a literal run: a farther distance, and every
                    // match of three bytes.
                    distance = op - 2049 - (instruction >> 2) - (source[ip++] << 2);
                    copyLength = 3;
                }
            }
            else if (instruction >= 64)
            {
                if (ip >= inputEnd)
                {
                    return -1;
                }
                extraLiterals = instruction & 3;
                distance = op - 1 - ((instruction >> 2) & 7) - (source[ip++] << 3);
                // The top three bits give the length minus one, so instruction 0x40 copies 2
                // bytes.
                copyLength = (instruction >> 5) + 1;
            }
            else if (instruction >= 32)
            {
                copyLength = (instruction & 31) + 2;
                // A zero low field means the length continues in extension bytes from a base of
                // 31; one zero then 5 gives 2+255+31+5 = 293.
                if (copyLength == 2 && !Extend(source, ref ip, 31, ref copyLength))
                {
                    return -1;
                }
                if (ip + 2 > inputEnd)
                {
                    return -1;
                }
                // The two little-endian bytes carry the distance in their upper 14 bits and the
                // extra literal count in the low 2.
                var second = source[ip] | (source[ip + 1] << 8);
                ip += 2;
                distance = op - 1 - (second >> 2);
                extraLiterals = second & 3;
            }
            else
            {
                // Bit 3 of the instruction adds 16384 to the distance.
                distance = op - ((instruction & 8) << 11);
                copyLength = (instruction & 7) + 2;
                if (copyLength == 2 && !Extend(source, ref ip, 7, ref copyLength))
                {
                    return -1;
                }
                if (ip + 2 > inputEnd)
                {
                    return -1;
                }
                var second = source[ip] | (source[ip + 1] << 8);
                ip += 2;
                distance -= second >> 2;
                extraLiterals = second & 3;

                // This is checked before the fixed 16384 offset is taken off, so only a zero
                // distance field with bit 3 clear ends the stream.
                if (distance == op)
                {
                    // The end marker: a distance of zero, a length of three,
                    // and nothing after it.
                    return copyLength != 3 || ip != inputEnd ? -1 : op;
                }
                distance -= 16384;
            }

            // A negative index reaches before the output start; the length must also fit what
            // remains of the output.
            if (distance < 0 || copyLength > output.Length - op)
            {
                return -1;
            }

            // A match copies a byte at a time, because its source may overlap
            // its target — which is how a run of repeated bytes is expressed.
            for (var i = 0; i < copyLength; i++)
            {
                output[op + i] = output[distance + i];
            }
            op += copyLength;
            // Up to three literals follow each match, and their count becomes the state for the
            // next instruction.
            state = extraLiterals;
            if (!Literals(source, ref ip, output, ref op, extraLiterals))
            {
                // A literal run that cannot be copied ends the loop, which returns -1.
                break;
            }
        }

        // Reached only by that failure; success returns from the end-marker branch.
        return -1;
    }

    /// <summary>
    /// The 255-run length extension: each zero adds 255, the final non-zero
    /// byte ends the run. <see cref="Max255Count"/> caps the run.
    /// </summary>
    private static bool Extend(ReadOnlySpan<byte> source, ref int ip, int baseValue, ref int value)
    {
        var zeros = 0;
        while (ip < source.Length && source[ip] == 0)
        {
            ip++;
            // Capping the run bounds the length it can add and keeps the sum within an int.
            if (++zeros > Max255Count)
            {
                return false;
            }
        }
        if (ip >= source.Length)
        {
            return false;
        }
        // The extended value is the running value plus 255 per zero, the base, and the final byte.
        value += zeros * 255 + baseValue + source[ip++];
        return true;
    }

    /// <summary>
    /// A run of literal bytes, copied in one block. Returns false when the
    /// input or the output runs short.
    /// </summary>
    private static bool Literals(
        ReadOnlySpan<byte> source, ref int ip, Span<byte> output, ref int op, int count)
    {
        if (count == 0)
        {
            return true;
        }
        if (count > source.Length - ip || count > output.Length - op)
        {
            return false;
        }
        source.Slice(ip, count).CopyTo(output.Slice(op));
        ip += count;
        op += count;
        return true;
    }
}
