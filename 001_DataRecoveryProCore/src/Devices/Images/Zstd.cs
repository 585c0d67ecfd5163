using System.Buffers.Binary;
using System.Numerics;

namespace DataRecoveryPro.Core.Devices.Images;

/// <summary>
/// A Zstandard decoder (RFC 8878), for the compressed clusters of QCOW2 disks and the compressed
/// blocks of the file systems that use it: frames of raw, RLE and compressed blocks, Huffman-coded
/// literals and FSE-coded sequences. Dictionaries are not supported; a frame that needs one does
/// not decode.
/// </summary>
public static class Zstd
{
    private const uint FrameMagic = 0xFD2FB528;

    /// <summary>
    /// The frames in <paramref name="source"/> decoded one after another, at most
    /// <paramref name="maxOutput"/> bytes; null when the data is not whole, valid Zstandard or
    /// would decode to more than that.
    /// </summary>
    public static byte[]? Decompress(ReadOnlySpan<byte> source, int maxOutput)
    {
        if (maxOutput < 0) return null;
        try
        {
            var output = new byte[maxOutput];
            int produced = Frames(source, output);
            return produced < 0 ? null : output[..produced];
        }
        catch (Exception ex) when (ex is InvalidDataException or IndexOutOfRangeException or ArgumentOutOfRangeException)
        {
            return null;
        }
    }

    private static int Frames(ReadOnlySpan<byte> source, byte[] output)
    {
        int pos = 0, produced = 0;
        bool any = false;
        while (source.Length - pos >= 4)
        {
            uint magic = BinaryPrimitives.ReadUInt32LittleEndian(source[pos..]);
            if ((magic & 0xFFFFFFF0) == 0x184D2A50)
            {
                // A skippable frame: its length follows the magic.
                pos += 8 + (int)BinaryPrimitives.ReadUInt32LittleEndian(source[(pos + 4)..]);
                continue;
            }
            if (magic != FrameMagic)
            {
                if (!any) return -1;
                break;
            }
            pos += 4;
            produced = Frame(source, ref pos, output, produced);
            any = true;
        }
        return any ? produced : -1;
    }

    private static int Frame(ReadOnlySpan<byte> source, ref int pos, byte[] output, int produced)
    {
        byte descriptor = source[pos++];
        int sizeFlag = descriptor >> 6;
        bool singleSegment = (descriptor & 0x20) != 0;
        bool checksum = (descriptor & 0x04) != 0;
        int dictionaryFlag = descriptor & 0x03;
        if ((descriptor & 0x08) != 0) throw new InvalidDataException("zstd: a reserved frame bit is set.");
        if (!singleSegment) pos++;   // window descriptor: the whole output is kept, so it is not needed
        int dictionaryBytes = dictionaryFlag switch { 0 => 0, 1 => 1, 2 => 2, _ => 4 };
        uint dictionary = 0;
        for (int i = 0; i < dictionaryBytes; i++) dictionary |= (uint)source[pos + i] << (8 * i);
        if (dictionary != 0) throw new InvalidDataException("zstd: the frame needs a dictionary.");
        pos += dictionaryBytes;
        pos += sizeFlag switch { 0 => singleSegment ? 1 : 0, 1 => 2, 2 => 4, _ => 8 };

        var frame = new FrameState(produced);
        while (true)
        {
            int header = source[pos] | source[pos + 1] << 8 | source[pos + 2] << 16;
            pos += 3;
            bool last = (header & 1) != 0;
            int type = (header >> 1) & 3;
            int size = header >> 3;
            switch (type)
            {
                case 0:
                    Need(output, produced, size);
                    source.Slice(pos, size).CopyTo(output.AsSpan(produced));
                    produced += size;
                    pos += size;
                    break;
                case 1:
                    Need(output, produced, size);
                    output.AsSpan(produced, size).Fill(source[pos]);
                    produced += size;
                    pos += 1;
                    break;
                case 2:
                    produced = Block(source.Slice(pos, size), output, produced, frame);
                    pos += size;
                    break;
                default:
                    throw new InvalidDataException("zstd: a reserved block type.");
            }
            if (last) break;
        }
        if (checksum) pos += 4;
        return produced;
    }

    private static void Need(byte[] output, int produced, int more)
    {
        if (more < 0 || more > output.Length - produced) throw new InvalidDataException("zstd: the data decodes to more than expected.");
    }

    /// <summary>What one frame's blocks carry over to the next: repeat offsets, and the tables a block may reuse.</summary>
    private sealed class FrameState(int start)
    {
        public readonly int Start = start;
        public readonly int[] Repeat = [1, 4, 8];
        public Huffman? Literals;
        public Fse? LiteralLengths, Offsets, MatchLengths;
    }

    // ------------------------------------------------------------------ compressed blocks

    private static int Block(ReadOnlySpan<byte> block, byte[] output, int produced, FrameState frame)
    {
        var literals = LiteralsSection(block, frame, out int pos);

        int sequences;
        if (pos >= block.Length) sequences = 0;
        else
        {
            int b0 = block[pos];
            if (b0 < 128) { sequences = b0; pos += 1; }
            else if (b0 < 255) { sequences = ((b0 - 128) << 8) + block[pos + 1]; pos += 2; }
            else { sequences = block[pos + 1] + (block[pos + 2] << 8) + 0x7F00; pos += 3; }
        }
        if (sequences == 0)
        {
            Need(output, produced, literals.Length);
            literals.CopyTo(output, produced);
            return produced + literals.Length;
        }

        byte modes = block[pos++];
        if ((modes & 3) != 0) throw new InvalidDataException("zstd: reserved sequence mode bits are set.");
        frame.LiteralLengths = Table((modes >> 6) & 3, block, ref pos, frame.LiteralLengths, LiteralLengthDefault, 6, 35, 9);
        frame.Offsets = Table((modes >> 4) & 3, block, ref pos, frame.Offsets, OffsetDefault, 5, 31, 8);
        frame.MatchLengths = Table((modes >> 2) & 3, block, ref pos, frame.MatchLengths, MatchLengthDefault, 6, 52, 9);

        var bits = new BackwardBits(block[pos..]);
        var ll = frame.LiteralLengths;
        var of = frame.Offsets;
        var ml = frame.MatchLengths;
        int llState = (int)bits.Read(ll.Log), ofState = (int)bits.Read(of.Log), mlState = (int)bits.Read(ml.Log);
        int literal = 0;
        var repeat = frame.Repeat;
        for (int s = 0; s < sequences; s++)
        {
            int ofCode = of.Symbol[ofState], mlCode = ml.Symbol[mlState], llCode = ll.Symbol[llState];
            if (ofCode > 31 || mlCode > 52 || llCode > 35) throw new InvalidDataException("zstd: a sequence code is out of range.");
            long offsetValue = (1L << ofCode) + (long)bits.Read(ofCode);
            int matchLength = MatchLengthBase[mlCode] + (int)bits.Read(MatchLengthBits[mlCode]);
            int literalLength = LiteralLengthBase[llCode] + (int)bits.Read(LiteralLengthBits[llCode]);

            int offset;
            if (offsetValue > 3)
            {
                offset = checked((int)(offsetValue - 3));
                repeat[2] = repeat[1]; repeat[1] = repeat[0]; repeat[0] = offset;
            }
            else
            {
                int index = (int)offsetValue + (literalLength == 0 ? 1 : 0);
                switch (index)
                {
                    case 1:
                        offset = repeat[0];
                        break;
                    case 2:
                        offset = repeat[1];
                        repeat[1] = repeat[0]; repeat[0] = offset;
                        break;
                    case 3:
                        offset = repeat[2];
                        repeat[2] = repeat[1]; repeat[1] = repeat[0]; repeat[0] = offset;
                        break;
                    default:
                        offset = repeat[0] - 1;
                        if (offset <= 0) throw new InvalidDataException("zstd: a repeat offset is zero.");
                        repeat[2] = repeat[1]; repeat[1] = repeat[0]; repeat[0] = offset;
                        break;
                }
            }

            if (literalLength > literals.Length - literal) throw new InvalidDataException("zstd: a sequence runs past its literals.");
            Need(output, produced, literalLength);
            literals.AsSpan(literal, literalLength).CopyTo(output.AsSpan(produced));
            literal += literalLength;
            produced += literalLength;

            if (offset > produced - frame.Start) throw new InvalidDataException("zstd: a match reaches before the frame.");
            Need(output, produced, matchLength);
            for (int i = 0; i < matchLength; i++, produced++) output[produced] = output[produced - offset];

            if (s < sequences - 1)
            {
                llState = ll.Baseline[llState] + (int)bits.Read(ll.Bits[llState]);
                mlState = ml.Baseline[mlState] + (int)bits.Read(ml.Bits[mlState]);
                ofState = of.Baseline[ofState] + (int)bits.Read(of.Bits[ofState]);
            }
        }
        if (bits.Position != 0) throw new InvalidDataException("zstd: the sequences do not fill their bitstream.");
        int rest = literals.Length - literal;
        Need(output, produced, rest);
        literals.AsSpan(literal, rest).CopyTo(output.AsSpan(produced));
        return produced + rest;
    }

    private static byte[] LiteralsSection(ReadOnlySpan<byte> block, FrameState frame, out int pos)
    {
        int type = block[0] & 3, format = (block[0] >> 2) & 3;
        if (type is 0 or 1)
        {
            int size, header;
            switch (format)
            {
                case 0 or 2: size = block[0] >> 3; header = 1; break;
                case 1: size = (block[0] >> 4) + (block[1] << 4); header = 2; break;
                default: size = (block[0] >> 4) + (block[1] << 4) + (block[2] << 12); header = 3; break;
            }
            var plain = new byte[size];
            if (type == 0)
            {
                block.Slice(header, size).CopyTo(plain);
                pos = header + size;
            }
            else
            {
                Array.Fill(plain, block[header]);
                pos = header + 1;
            }
            return plain;
        }

        int bitsEach = format switch { 0 or 1 => 10, 2 => 14, _ => 18 };
        int headerBytes = format switch { 0 or 1 => 3, 2 => 4, _ => 5 };
        ulong value = 0;
        for (int i = 0; i < headerBytes; i++) value |= (ulong)block[i] << (8 * i);
        int regenerated = (int)((value >> 4) & ((1UL << bitsEach) - 1));
        int compressed = (int)((value >> (4 + bitsEach)) & ((1UL << bitsEach) - 1));
        int streams = format == 0 ? 1 : 4;
        var data = block.Slice(headerBytes, compressed);
        pos = headerBytes + compressed;

        if (type == 2)
        {
            frame.Literals = Huffman.Read(data, out int used);
            data = data[used..];
        }
        var table = frame.Literals ?? throw new InvalidDataException("zstd: literals reuse a Huffman table never given.");
        var result = new byte[regenerated];
        if (streams == 1)
        {
            table.Decode(data, result);
            return result;
        }
        int s1 = BinaryPrimitives.ReadUInt16LittleEndian(data), s2 = BinaryPrimitives.ReadUInt16LittleEndian(data[2..]),
            s3 = BinaryPrimitives.ReadUInt16LittleEndian(data[4..]);
        int s4 = data.Length - 6 - s1 - s2 - s3;
        if (s4 < 0) throw new InvalidDataException("zstd: the literal streams overrun their section.");
        int segment = (regenerated + 3) / 4;
        if (3 * segment > regenerated) throw new InvalidDataException("zstd: too few literals for four streams.");
        int at = 6, outAt = 0;
        foreach (var (length, count) in new[] { (s1, segment), (s2, segment), (s3, segment), (s4, regenerated - 3 * segment) })
        {
            table.Decode(data.Slice(at, length), result.AsSpan(outAt, count));
            at += length;
            outAt += count;
        }
        return result;
    }

    private static Fse Table(int mode, ReadOnlySpan<byte> block, ref int pos, Fse? previous, short[] defaults,
        int defaultLog, int maxSymbol, int maxLog)
    {
        switch (mode)
        {
            case 0:
                return Fse.Build(defaults, defaultLog);
            case 1:
                return Fse.Single(block[pos++]);
            case 2:
                var counts = Fse.ReadCounts(block[pos..], maxSymbol, maxLog, out int log, out int used);
                pos += used;
                return Fse.Build(counts, log);
            default:
                return previous ?? throw new InvalidDataException("zstd: a sequence table is reused before it was given.");
        }
    }

    // ------------------------------------------------------------------ bit streams

    /// <summary>
    /// A bitstream read from its end towards its start, as Zstandard writes Huffman and FSE
    /// streams: the highest set bit of the last byte marks where it starts. Bits past the start
    /// read as zeros.
    /// </summary>
    private sealed class BackwardBits
    {
        private readonly byte[] _data;

        public BackwardBits(ReadOnlySpan<byte> data)
        {
            if (data.Length == 0 || data[^1] == 0) throw new InvalidDataException("zstd: a bitstream has no end marker.");
            _data = data.ToArray();
            Position = (data.Length - 1) * 8L + (31 - BitOperations.LeadingZeroCount((uint)data[^1]));
        }

        /// <summary>How many bits are left; negative once more were read than there were.</summary>
        public long Position { get; private set; }

        public ulong Read(int count)
        {
            if (count == 0) return 0;
            Position -= count;
            return Bits(Position, count);
        }

        public ulong Peek(int count) => Bits(Position - count, count);

        public void Skip(int count) => Position -= count;

        private ulong Bits(long from, int count)
        {
            long first = from >> 3;   // floor, also below zero
            ulong window = 0;
            for (int i = 0; i < 8; i++)
            {
                long index = first + i;
                if (index >= 0 && index < _data.Length) window |= (ulong)_data[index] << (8 * i);
            }
            window >>= (int)(from - first * 8);
            return count >= 64 ? window : window & ((1UL << count) - 1);
        }
    }

    // ------------------------------------------------------------------ FSE

    private sealed class Fse
    {
        public int Log;
        public byte[] Symbol = [];
        public byte[] Bits = [];
        public int[] Baseline = [];

        public static Fse Single(byte symbol) => new() { Log = 0, Symbol = [symbol], Bits = [0], Baseline = [0] };

        /// <summary>The decoding table for normalised counts, spread the way the encoder spreads them.</summary>
        public static Fse Build(short[] counts, int log)
        {
            int size = 1 << log;
            var table = new Fse { Log = log, Symbol = new byte[size], Bits = new byte[size], Baseline = new int[size] };
            var next = new int[counts.Length];
            int high = size - 1;
            for (int s = 0; s < counts.Length; s++)
            {
                if (counts[s] == -1)
                {
                    table.Symbol[high--] = (byte)s;
                    next[s] = 1;
                }
                else next[s] = counts[s];
            }
            int step = (size >> 1) + (size >> 3) + 3, mask = size - 1, position = 0;
            for (int s = 0; s < counts.Length; s++)
                for (int i = 0; i < counts[s]; i++)
                {
                    table.Symbol[position] = (byte)s;
                    do position = (position + step) & mask; while (position > high);
                }
            if (position != 0) throw new InvalidDataException("zstd: an FSE table does not spread evenly.");
            for (int u = 0; u < size; u++)
            {
                int state = next[table.Symbol[u]]++;
                int bits = log - (31 - BitOperations.LeadingZeroCount((uint)state));
                table.Bits[u] = (byte)bits;
                table.Baseline[u] = (state << bits) - size;
            }
            return table;
        }

        /// <summary>Reads a table's normalised counts, read forward from the start of <paramref name="data"/>.</summary>
        public static short[] ReadCounts(ReadOnlySpan<byte> data, int maxSymbol, int maxLog, out int log, out int used)
        {
            var bytes = data.ToArray();
            long bit = 0;
            int Get(int count)
            {
                int value = 0;
                for (int i = 0; i < count; i++, bit++)
                {
                    long index = bit >> 3;
                    if (index >= bytes.Length) throw new InvalidDataException("zstd: an FSE table description is cut short.");
                    value |= ((bytes[(int)index] >> (int)(bit & 7)) & 1) << i;
                }
                return value;
            }
            int Peek(int count)
            {
                long saved = bit;
                int value = 0;
                for (int i = 0; i < count; i++, saved++)
                {
                    long index = saved >> 3;
                    if (index < bytes.Length) value |= ((bytes[(int)index] >> (int)(saved & 7)) & 1) << i;
                }
                return value;
            }

            log = Get(4) + 5;
            if (log > maxLog) throw new InvalidDataException("zstd: an FSE table is too precise.");
            var counts = new List<short>();
            int remaining = (1 << log) + 1, threshold = 1 << log, bitsNeeded = log + 1;
            bool previousZero = false;
            while (remaining > 1 && counts.Count <= maxSymbol)
            {
                if (previousZero)
                {
                    int zeros = 0, repeat;
                    do { repeat = Get(2); zeros += repeat; } while (repeat == 3);
                    for (int z = 0; z < zeros; z++) counts.Add(0);
                    if (counts.Count > maxSymbol) break;
                }
                int max = 2 * threshold - 1 - remaining;
                int value;
                int low = Peek(bitsNeeded - 1) & (threshold - 1);
                if (low < max)
                {
                    value = low;
                    bit += bitsNeeded - 1;
                }
                else
                {
                    value = Peek(bitsNeeded) & (2 * threshold - 1);
                    if (value >= threshold) value -= max;
                    bit += bitsNeeded;
                }
                int count = value - 1;
                remaining -= count < 0 ? -count : count;
                counts.Add((short)count);
                previousZero = count == 0;
                while (remaining < threshold)
                {
                    bitsNeeded--;
                    threshold >>= 1;
                }
            }
            if (remaining != 1 || counts.Count > maxSymbol + 1) throw new InvalidDataException("zstd: an FSE table's counts do not add up.");
            used = (int)((bit + 7) >> 3);
            if (used > data.Length) throw new InvalidDataException("zstd: an FSE table description is cut short.");
            return [.. counts];
        }
    }

    // ------------------------------------------------------------------ Huffman

    private sealed class Huffman
    {
        private int _maxBits;
        private byte[] _symbol = [];
        private byte[] _bits = [];

        /// <summary>Reads a Huffman tree description: the symbols' weights, FSE-coded or four bits each.</summary>
        public static Huffman Read(ReadOnlySpan<byte> data, out int used)
        {
            int header = data[0];
            var weights = new List<byte>();
            if (header < 128)
            {
                var section = data.Slice(1, header);
                var counts = Fse.ReadCounts(section, 255, 6, out int log, out int countBytes);
                var table = Fse.Build(counts, log);
                var bits = new BackwardBits(section[countBytes..]);
                int one = (int)bits.Read(log), two = (int)bits.Read(log);
                // Two interleaved states, until the stream runs out.
                while (weights.Count < 255)
                {
                    weights.Add(table.Symbol[one]);
                    one = table.Baseline[one] + (int)bits.Read(table.Bits[one]);
                    if (bits.Position < 0) { weights.Add(table.Symbol[two]); break; }
                    weights.Add(table.Symbol[two]);
                    two = table.Baseline[two] + (int)bits.Read(table.Bits[two]);
                    if (bits.Position < 0) { weights.Add(table.Symbol[one]); break; }
                }
                used = 1 + header;
            }
            else
            {
                int count = header - 127;
                for (int i = 0; i < count; i++)
                    weights.Add((byte)(i % 2 == 0 ? data[1 + i / 2] >> 4 : data[1 + i / 2] & 0xF));
                used = 1 + (count + 1) / 2;
            }

            // The last symbol's weight is what brings the total to a power of two.
            long total = 0;
            foreach (var w in weights)
            {
                if (w > 11) throw new InvalidDataException("zstd: a Huffman weight is too large.");
                if (w > 0) total += 1L << (w - 1);
            }
            if (total == 0) throw new InvalidDataException("zstd: a Huffman tree has no symbols.");
            int maxBits = 64 - BitOperations.LeadingZeroCount((ulong)total);
            long left = (1L << maxBits) - total;
            if (left <= 0 || (left & (left - 1)) != 0) throw new InvalidDataException("zstd: the Huffman weights do not add up.");
            weights.Add((byte)(63 - BitOperations.LeadingZeroCount((ulong)left) + 1));
            if (maxBits > 11) throw new InvalidDataException("zstd: a Huffman code is too long.");

            var huffman = new Huffman { _maxBits = maxBits, _symbol = new byte[1 << maxBits], _bits = new byte[1 << maxBits] };
            var start = new int[maxBits + 2];
            var perWeight = new int[maxBits + 2];
            foreach (var w in weights) if (w > 0) perWeight[w]++;
            int next = 0;
            for (int w = 1; w <= maxBits; w++)
            {
                start[w] = next;
                next += perWeight[w] << (w - 1);
            }
            for (int s = 0; s < weights.Count; s++)
            {
                int w = weights[s];
                if (w == 0) continue;
                int length = 1 << (w - 1);
                for (int i = 0; i < length; i++)
                {
                    huffman._symbol[start[w] + i] = (byte)s;
                    huffman._bits[start[w] + i] = (byte)(maxBits + 1 - w);
                }
                start[w] += length;
            }
            return huffman;
        }

        /// <summary>Decodes exactly <paramref name="output"/>'s length of symbols from one stream.</summary>
        public void Decode(ReadOnlySpan<byte> stream, Span<byte> output)
        {
            var bits = new BackwardBits(stream);
            for (int i = 0; i < output.Length; i++)
            {
                int index = (int)bits.Peek(_maxBits);
                output[i] = _symbol[index];
                bits.Skip(_bits[index]);
            }
            if (bits.Position != 0) throw new InvalidDataException("zstd: a literal stream does not end where its symbols do.");
        }
    }

    // ------------------------------------------------------------------ code tables (RFC 8878, 3.1.1.3.2)

    private static readonly int[] LiteralLengthBase =
        [0, 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 13, 14, 15, 16, 18, 20, 22, 24, 28, 32, 40, 48, 64,
         128, 256, 512, 1024, 2048, 4096, 8192, 16384, 32768, 65536];
    private static readonly int[] LiteralLengthBits =
        [0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 1, 1, 1, 1, 2, 2, 3, 3, 4, 6, 7, 8, 9, 10, 11, 12,
         13, 14, 15, 16];
    private static readonly int[] MatchLengthBase =
        [3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 13, 14, 15, 16, 17, 18, 19, 20, 21, 22, 23, 24, 25, 26, 27, 28, 29,
         30, 31, 32, 33, 34, 35, 37, 39, 41, 43, 47, 51, 59, 67, 83, 99, 131, 259, 515, 1027, 2051, 4099,
         8195, 16387, 32771, 65539];
    private static readonly int[] MatchLengthBits =
        [0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 1, 1,
         1, 1, 2, 2, 3, 3, 4, 4, 5, 7, 8, 9, 10, 11, 12, 13, 14, 15, 16];

    private static readonly short[] LiteralLengthDefault =
        [4, 3, 2, 2, 2, 2, 2, 2, 2, 2, 2, 2, 2, 1, 1, 1, 2, 2, 2, 2, 2, 2, 2, 2, 2, 3, 2, 1, 1, 1, 1, 1,
         -1, -1, -1, -1];
    private static readonly short[] MatchLengthDefault =
        [1, 4, 3, 2, 2, 2, 2, 2, 2, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1,
         1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, -1, -1, -1, -1, -1, -1, -1];
    private static readonly short[] OffsetDefault =
        [1, 1, 1, 1, 1, 1, 2, 2, 2, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, -1, -1, -1, -1, -1];
}
