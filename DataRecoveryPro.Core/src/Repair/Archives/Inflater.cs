namespace DataRecoveryPro.Core.Repair.Archives;

/// <summary>
/// A deflate (RFC 1951) decoder that keeps track of where each block ends, to the bit, so that a
/// stream which is cut or damaged part-way can be cut after its last whole block and closed there
/// (<see cref="CloseAt"/>). It reads straight from the source, without trusting any size the
/// container declared.
/// </summary>
internal static class Inflater
{
    /// <summary>How a run ended.</summary>
    public enum Ending
    {
        /// <summary>The final block was read to its end.</summary>
        Complete,

        /// <summary>The source ran out before the final block ended.</summary>
        Truncated,

        /// <summary>The bits stopped describing deflate data, or more came out than allowed.</summary>
        Corrupt,
    }

    /// <summary>
    /// The end of one whole block: its bit position from the start of the stream, the bytes
    /// inflated up to it, and their CRC-32.
    /// </summary>
    public readonly record struct BlockMark(long Bit, long Output, uint Crc);

    /// <summary>What a run found.</summary>
    public sealed class Result
    {
        public Ending Ending { get; init; }

        /// <summary>The bytes of input the stream took, counting its last partial byte.</summary>
        public long InputBytes { get; init; }

        /// <summary>All the bytes inflated, whole blocks or not.</summary>
        public long Output { get; init; }

        /// <summary>The CRC-32 of all the bytes inflated.</summary>
        public uint Crc { get; init; }

        /// <summary>The end of the last whole block; a default mark when no block was whole.</summary>
        public BlockMark Last { get; init; }

        /// <summary>The end of the whole block before <see cref="Last"/>.</summary>
        public BlockMark BeforeLast { get; init; }
    }

    private static readonly int[] LengthBase =
        [3, 4, 5, 6, 7, 8, 9, 10, 11, 13, 15, 17, 19, 23, 27, 31, 35, 43, 51, 59, 67, 83, 99, 115, 131, 163, 195, 227, 258];

    private static readonly int[] LengthExtra =
        [0, 0, 0, 0, 0, 0, 0, 0, 1, 1, 1, 1, 2, 2, 2, 2, 3, 3, 3, 3, 4, 4, 4, 4, 5, 5, 5, 5, 0];

    private static readonly int[] DistanceBase =
        [1, 2, 3, 4, 5, 7, 9, 13, 17, 25, 33, 49, 65, 97, 129, 193, 257, 385, 513, 769, 1025, 1537, 2049, 3073,
         4097, 6145, 8193, 12289, 16385, 24577];

    private static readonly int[] DistanceExtra =
        [0, 0, 0, 0, 1, 1, 2, 2, 3, 3, 4, 4, 5, 5, 6, 6, 7, 7, 8, 8, 9, 9, 10, 10, 11, 11, 12, 12, 13, 13];

    private static readonly int[] CodeLengthOrder = [16, 17, 18, 0, 8, 7, 9, 6, 10, 5, 11, 4, 12, 3, 13, 2, 14, 1, 15];

    // Raised when the bits run past the end of the source.
    private sealed class OutOfInput : Exception;

    // Raised when the bits do not describe deflate data.
    private sealed class BadData : Exception;

    /// <summary>
    /// Inflates the raw deflate stream at <paramref name="start"/>, reading no further than
    /// <paramref name="end"/>. At most <paramref name="maxOutput"/> bytes are inflated, and the first
    /// <paramref name="maxWritten"/> of them are written to <paramref name="output"/> when one is given.
    /// </summary>
    public static Result Run(SourceBytes source, long start, long end, long maxOutput, Stream? output,
        long maxWritten, CancellationToken cancellation)
    {
        var bits = new BitInput(source, start, Math.Min(end, source.Length));
        var window = new byte[32768];
        long produced = 0;
        uint crc = 0;
        BlockMark last = default, beforeLast = default;
        var ending = Ending.Corrupt;

        // Pending bytes for the CRC and the output stream are gathered and flushed in batches.
        var pending = new byte[16384];
        var pendingCount = 0;

        void Flush()
        {
            if (pendingCount == 0)
                return;
            crc = Crc32.Append(crc, pending.AsSpan(0, pendingCount));
            if (output is not null)
            {
                var already = produced - pendingCount;
                var room = Math.Max(0, maxWritten - already);
                if (room > 0)
                    output.Write(pending, 0, (int)Math.Min(room, pendingCount));
            }

            pendingCount = 0;
        }

        void Put(byte b)
        {
            if (produced >= maxOutput)
                throw new BadData();
            window[produced & 0x7FFF] = b;
            pending[pendingCount++] = b;
            produced++;
            if (pendingCount == pending.Length)
                Flush();
        }

        try
        {
            while (true)
            {
                cancellation.ThrowIfCancellationRequested();
                var final = bits.Read(1) == 1;
                var type = bits.Read(2);
                switch (type)
                {
                    case 0:
                    {
                        bits.AlignToByte();
                        var length = bits.Read(16);
                        var check = bits.Read(16);
                        if ((length ^ 0xFFFF) != check)
                            throw new BadData();
                        for (var i = 0; i < length; i++)
                            Put((byte)bits.Read(8));
                        break;
                    }

                    case 1:
                        Codes(bits, Fixed.Literals, Fixed.Distances, Put, window, ref produced, maxOutput);
                        break;

                    case 2:
                    {
                        var (literals, distances) = Dynamic(bits);
                        Codes(bits, literals, distances, Put, window, ref produced, maxOutput);
                        break;
                    }

                    default:
                        throw new BadData();
                }

                Flush();
                beforeLast = last;
                last = new BlockMark(bits.Position, produced, crc);
                if (final)
                {
                    ending = Ending.Complete;
                    break;
                }
            }
        }
        catch (OutOfInput)
        {
            ending = Ending.Truncated;
        }
        catch (BadData)
        {
            ending = Ending.Corrupt;
        }

        Flush();
        return new Result
        {
            Ending = ending,
            InputBytes = (bits.Position + 7) / 8,
            Output = produced,
            Crc = crc,
            Last = last,
            BeforeLast = beforeLast,
        };
    }

    /// <summary>
    /// The bytes that close the stream at <paramref name="start"/> after its first
    /// <paramref name="bit"/> bits, when its first <c>bit / 8</c> bytes are kept as they are: the
    /// partial byte's own bits, then an empty final stored block.
    /// </summary>
    public static byte[] CloseAt(SourceBytes source, long start, long bit)
    {
        var used = (int)(bit % 8);
        var partial = used == 0 ? 0 : source[start + bit / 8] & ((1 << used) - 1);

        // The final flag is one bit and the stored type two zero bits; they are padded to a byte,
        // then LEN 0 and NLEN 0xFFFF follow.
        var head = partial | (1 << used);
        var closing = new List<byte> { (byte)head };
        if (used + 3 > 8)
            closing.Add(0);
        closing.AddRange([0x00, 0x00, 0xFF, 0xFF]);
        return [.. closing];
    }

    private static void Codes(BitInput bits, Huffman literals, Huffman distances, Action<byte> put,
        byte[] window, ref long produced, long maxOutput)
    {
        while (true)
        {
            var symbol = literals.Decode(bits);
            if (symbol < 256)
            {
                put((byte)symbol);
                continue;
            }

            if (symbol == 256)
                return;

            symbol -= 257;
            if (symbol >= 29)
                throw new BadData();
            var length = LengthBase[symbol] + bits.Read(LengthExtra[symbol]);
            var code = distances.Decode(bits);
            if (code >= 30)
                throw new BadData();
            var distance = DistanceBase[code] + bits.Read(DistanceExtra[code]);
            // A distance reaching back before the stream began is not deflate data.
            if (distance > produced)
                throw new BadData();
            for (var i = 0; i < length; i++)
                put(window[(produced - distance) & 0x7FFF]);
        }
    }

    private static (Huffman Literals, Huffman Distances) Dynamic(BitInput bits)
    {
        var literalCount = bits.Read(5) + 257;
        var distanceCount = bits.Read(5) + 1;
        var codeCount = bits.Read(4) + 4;
        if (literalCount > 286 || distanceCount > 30)
            throw new BadData();

        var codeLengths = new byte[19];
        for (var i = 0; i < codeCount; i++)
            codeLengths[CodeLengthOrder[i]] = (byte)bits.Read(3);
        var codeTable = Huffman.Build(codeLengths);

        var lengths = new byte[literalCount + distanceCount];
        for (var i = 0; i < lengths.Length;)
        {
            var symbol = codeTable.Decode(bits);
            if (symbol < 16)
            {
                lengths[i++] = (byte)symbol;
                continue;
            }

            int repeat;
            byte value = 0;
            if (symbol == 16)
            {
                if (i == 0)
                    throw new BadData();
                value = lengths[i - 1];
                repeat = 3 + bits.Read(2);
            }
            else if (symbol == 17)
            {
                repeat = 3 + bits.Read(3);
            }
            else
            {
                repeat = 11 + bits.Read(7);
            }

            if (i + repeat > lengths.Length)
                throw new BadData();
            for (var k = 0; k < repeat; k++)
                lengths[i++] = value;
        }

        // A block with no end-of-block code could never end.
        if (lengths[256] == 0)
            throw new BadData();
        return (Huffman.Build(lengths.AsSpan(0, literalCount)), Huffman.Build(lengths.AsSpan(literalCount)));
    }

    // The fixed codes of block type 1.
    private static class Fixed
    {
        public static readonly Huffman Literals = Huffman.Build(
            [.. Enumerable.Repeat((byte)8, 144), .. Enumerable.Repeat((byte)9, 112), .. Enumerable.Repeat((byte)7, 24), .. Enumerable.Repeat((byte)8, 8)]);

        public static readonly Huffman Distances = Huffman.Build([.. Enumerable.Repeat((byte)5, 30)]);
    }

    // A canonical Huffman code, decoded a bit at a time.
    private sealed class Huffman
    {
        private readonly int[] _counts = new int[16];
        private readonly int[] _symbols;

        private Huffman(int symbols) => _symbols = new int[symbols];

        public static Huffman Build(ReadOnlySpan<byte> lengths)
        {
            var table = new Huffman(lengths.Length);
            foreach (var l in lengths)
                table._counts[l]++;
            table._counts[0] = 0;

            // More codes than a length can hold is no prefix code.
            var left = 1;
            for (var len = 1; len < 16; len++)
            {
                left <<= 1;
                left -= table._counts[len];
                if (left < 0)
                    throw new BadData();
            }

            var offsets = new int[16];
            for (var len = 1; len < 15; len++)
                offsets[len + 1] = offsets[len] + table._counts[len];
            for (var symbol = 0; symbol < lengths.Length; symbol++)
            {
                if (lengths[symbol] != 0)
                    table._symbols[offsets[lengths[symbol]]++] = symbol;
            }

            return table;
        }

        public int Decode(BitInput bits)
        {
            int code = 0, first = 0, index = 0;
            for (var len = 1; len < 16; len++)
            {
                code |= bits.Read(1);
                var count = _counts[len];
                if (code - count < first)
                    return _symbols[index + (code - first)];
                index += count;
                first += count;
                first <<= 1;
                code <<= 1;
            }

            throw new BadData();
        }
    }

    // Bits read least significant first, as deflate packs them, with the position kept to the bit.
    private sealed class BitInput(SourceBytes source, long start, long end)
    {
        private long _byte = start;
        private int _held;
        private int _count;

        /// <summary>Bits taken so far, from the start of the stream.</summary>
        public long Position { get; private set; }

        public int Read(int n)
        {
            var value = 0;
            for (var i = 0; i < n; i++)
            {
                if (_count == 0)
                {
                    if (_byte >= end)
                        throw new OutOfInput();
                    _held = source[_byte++];
                    _count = 8;
                }

                value |= (_held & 1) << i;
                _held >>= 1;
                _count--;
                Position++;
            }

            return value;
        }

        public void AlignToByte()
        {
            Position += _count;
            _count = 0;
        }
    }
}
