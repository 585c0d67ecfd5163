namespace DataRecoveryPro.Core.FileSystems;

/*
 * LZVN, the scheme an APFS volume compresses its files with. It has no header of
 * its own: the caller knows how long the output is, and the stream ends at its
 * `end of stream` opcode.
 *
 * Each opcode names what follows it. The distance may name a match that overlaps
 * what it writes, which is how a run of one repeated byte gets written: the
 * distance is one and the length is whatever is left.
 */

using System.Buffers.Binary;

/// <summary>LZVN decompression.</summary>
public static class Lzvn
{
    private enum Op
    {
        SmallDistance,
        MediumDistance,
        LargeDistance,
        PreviousDistance,
        SmallLiteral,
        LargeLiteral,
        SmallMatch,
        LargeMatch,
        End,
        Nop,
        Undefined,
    }

    /// <summary>
    /// The kind of instruction an opcode byte starts. Bytes the format leaves
    /// undefined come back as <see cref="Op.Undefined"/>.
    /// </summary>
    private static Op Kind(byte b)
    {
        // Ranges are tested from the top down, so each arm only sees bytes the arms above it left.
        // For example, 0xF3 is a small match of three and 0xE0 a large literal.
        return b switch
        {
            >= 240 when b == 240 => Op.LargeMatch,
            >= 240 => Op.SmallMatch,
            >= 224 when b == 224 => Op.LargeLiteral,
            >= 224 => Op.SmallLiteral,
            >= 208 => Op.Undefined,
            >= 160 and < 192 => Op.MediumDistance,
            >= 112 and < 128 => Op.Undefined,
            _ => (b & 7) switch
            {
                6 when b == 6 => Op.End,
                6 when b is 14 or 22 => Op.Nop,
                6 when b >= 64 => Op.PreviousDistance,
                6 => Op.Undefined,
                7 => Op.LargeDistance,
                _ => Op.SmallDistance,
            },
        };
    }

    /// <summary>Decodes an LZVN stream into a buffer of the exact output size.</summary>
    /// <returns>The number of bytes written.</returns>
    public static int Decode(ReadOnlySpan<byte> input, Span<byte> output)
    {
        var written = 0;
        var i = 0;
        int literal;
        int match;
        // Declared outside the loop so that a previous-distance opcode, and the literal and match
        // opcodes, reuse the last distance given.
        var distance = 0;

        while (i < input.Length)
        {
            var opcode = input[i];

            switch (Kind(opcode))
            {
                case Op.SmallDistance:
                    Need(i, 2, input.Length);
                    literal = opcode >> 6;
                    match = ((opcode >> 3) & 7) + 3;
                    // The distance takes eleven bits: three from the opcode above one whole byte.
                    // For example, opcode 0x05 followed by 0x10 gives 0x510.
                    distance = ((opcode & 7) << 8) | input[i + 1];
                    i += 2;
                    break;

                case Op.MediumDistance:
                    Need(i, 3, input.Length);
                    // Sixteen bits after the opcode hold two more bits of match length at the
                    // bottom and a fourteen-bit distance above them.
                    int rest = BinaryPrimitives.ReadUInt16LittleEndian(input[(i + 1)..]);
                    literal = (opcode >> 3) & 3;
                    match = (((opcode & 7) << 2) | (rest & 3)) + 3;
                    distance = rest >> 2;
                    i += 3;
                    break;

                case Op.LargeDistance:
                    Need(i, 3, input.Length);
                    literal = opcode >> 6;
                    match = ((opcode >> 3) & 7) + 3;
                    distance = BinaryPrimitives.ReadUInt16LittleEndian(input[(i + 1)..]);
                    i += 3;
                    break;

                case Op.PreviousDistance:
                    literal = opcode >> 6;
                    match = ((opcode >> 3) & 7) + 3;
                    i++;
                    break;

                case Op.SmallLiteral:
                    literal = opcode & 0xF;
                    match = 0;
                    i++;
                    break;

                case Op.LargeLiteral:
                    Need(i, 2, input.Length);
                    literal = input[i + 1] + 16;
                    match = 0;
                    i += 2;
                    break;

                case Op.SmallMatch:
                    literal = 0;
                    match = opcode & 0xF;
                    i++;
                    break;

                case Op.LargeMatch:
                    Need(i, 2, input.Length);
                    literal = 0;
                    match = input[i + 1] + 16;
                    i += 2;
                    break;

                case Op.End:
                    return written;

                case Op.Nop:
                    i++;
                    continue;

                default:
                    throw new InvalidDataException($"LZVN: undefined opcode 0x{opcode:X2} at {i}.");
            }

            // Literals are copied straight out of the input, so they must all lie inside it before
            // anything is written.
            if (i + literal > input.Length)
            {
                throw new InvalidDataException("LZVN: literals run past the end of the stream.");
            }
            if (written + literal > output.Length)
            {
                throw new InvalidDataException("LZVN: output larger than declared.");
            }

            input.Slice(i, literal).CopyTo(output[written..]);
            i += literal;
            written += literal;

            if (match == 0)
            {
                continue;
            }

            // A match may only reach back into bytes already written. Zero would copy a byte onto
            // itself.
            if (distance <= 0 || distance > written)
            {
                throw new InvalidDataException($"LZVN: match distance {distance} reaches before the start.");
            }
            if (written + match > output.Length)
            {
                throw new InvalidDataException("LZVN: output larger than declared.");
            }

            // Byte by byte, because the distance is free to be one: that is a run of
            // the previous byte, and a bulk copy would read what it had not yet
            // written.
            for (var k = 0; k < match; k++)
            {
                output[written] = output[written - distance];
                written++;
            }
        }

        // A stream that runs out without an end opcode still returns what it wrote.
        return written;
    }

    private static void Need(int at, int n, int length)
    {
        if (at + n > length)
        {
            throw new InvalidDataException("LZVN: opcode cut short.");
        }
    }
}
