#nullable enable
using System;
using System.IO;

namespace DataRecoveryPro.Core.Devices.Images;

/// <summary>
/// A small bzip2 decoder, for <c>.bz2</c> disk images.
/// </summary>
/// <remarks>
/// bzip2 compresses blocks of up to 900 KB, each with the Burrows-Wheeler
/// transform, a move-to-front pass, and Huffman coding.
/// </remarks>
internal static partial class Bzip2
{
    private const int MaxGroups = 6;
    private const int MaxAlphaSize = 258;
    private const int MaxCodeLength = 20;
    private const int MaxSelectors = 18002;
    private const int GroupSize = 50;
    /// <summary>
    /// Decodes bzip2 data from <paramref name="input"/> until
    /// <paramref name="output"/> is full, or the input ends.
    /// </summary>
    public static int Decode(ReadOnlySpan<byte> input, Span<byte> output)
    {
        var bits = new BitReader(input.ToArray());
        int produced = 0;
        byte[]? block = null;
        int[]? tt = null;

        // At least 32 bits are needed for a header; fewer left over are treated as the end of the
        // input.
        while (produced < output.Length && bits.BitsLeft >= 32)
        {
            // Each stream starts with the "BZh" header: a letter, then the
            // block size in hundreds of KB, '1' through '9'.
            if ((byte)bits.Read(8) != 0x42 || (byte)bits.Read(8) != 0x5A
                || (byte)bits.Read(8) != 0x68)
            {
                if (produced > 0)
                {
                    break;                       // bytes after the last block are padding
                }
                throw new InvalidDataException("bzip2: the stream header is missing.");
            }
            int level = bits.Read(8) - 0x30;
            if (level is < 1 or > 9)
            {
                throw new InvalidDataException("bzip2: the block size is invalid.");
            }
            int blockSize = level * 100_000;
            // Buffers are kept across streams and only grow, so a later stream with a smaller
            // level reuses them.
            if (block is null || block.Length < blockSize)
            {
                block = new byte[blockSize];
                tt = new int[blockSize];
            }

            while (produced < output.Length)
            {
                // The 48-bit magic is read in two parts because Read returns at most an int's
                // worth of bits.
                long magic = ((long)bits.Read(24) << 24) | (uint)bits.Read(24);
                bits.Read(16);                   // the block's CRC
                bits.Read(16);
                if (magic == 0x177245385090) // the end-of-stream magic
                {
                    // Streams end on a bit boundary; the next stream's header starts at the next
                    // whole byte.
                    bits.AlignToByte();
                    break;
                }
                if (magic != 0x314159265359)
                {
                    throw new InvalidDataException("bzip2: a block's magic is wrong.");
                }
                int count = ReadBlock(ref bits, block!, blockSize, out int origPtr);
                produced = Unsort(block!, tt!, count, origPtr, output, produced);
            }
        }
        return produced;
    }
    /// <summary>
    /// Reverses one block's Burrows-Wheeler transform, run-length decoding as
    /// it goes, and writes the result to <paramref name="output"/>.
    /// </summary>
    private static int Unsort(byte[] block, int[] tt, int count, int origPtr,
        Span<byte> output, int produced)
    {
        Span<int> counts = stackalloc int[257];
        for (int i = 0; i < count; i++)
        {
            // Shifted by one so that after the prefix sum counts[v] holds how many bytes are below
            // v.
            counts[block[i] + 1]++;
        }
        for (int i = 1; i < 257; i++)
        {
            counts[i] += counts[i - 1];
        }
        // tt[i] keeps a byte in its low 8 bits, and above them the position,
        // in the block, of the byte at sorted position i.
        for (int i = 0; i < count; i++)
        {
            tt[i] = block[i];
        }
        for (int i = 0; i < count; i++)
        {
            int run = tt[i] & 0xFF;
            // Counting sort: counts[run] is the first sorted slot for byte value run, so each
            // byte's position goes into its own slot and the slots fill in block order.
            tt[counts[run]++] |= i << 8;
        }

        // origPtr is the sorted position of the block's original first byte, so the walk starts
        // from the position stored there.
        int pos = tt[origPtr] >> 8;
        int repeat = -1, repeated = 0;          // run-length decoding state
        bool repeating = false;
        for (int i = 0; i < count; i++)
        {
            pos = tt[pos];
            byte b = (byte)pos;
            pos >>= 8;
            if (repeating)
            {
                // After four equal bytes the next byte is a repeat count of 0 to 255, not data;
                // the run is cut short when the output fills.
                int run = Math.Min(b, output.Length - produced);
                output.Slice(produced, run).Fill((byte)repeat);
                produced += run;
                repeating = false;
                // Resetting repeat to -1 makes sure the byte after a run starts a new count even
                // if it matches the run's value.
                repeat = -1;
                repeated = 0;
            }
            else
            {
                if (produced >= output.Length)
                {
                    break;
                }
                output[produced++] = b;
                if (b != repeat)
                {
                    repeat = b;
                    repeated = 1;
                }
                else if (++repeated == 4)
                {
                    repeating = true;            // the next byte counts the run
                }
            }
            if (produced >= output.Length)
            {
                break;
            }
        }
        return produced;
    }
    /// <summary>A canonical Huffman table for one coding group.</summary>
    private sealed partial class HuffmanTable
    {
        private readonly int _minLength;
        private readonly int[] _limit;
        private readonly int[] _base;
        private readonly int[] _perm;
        public int Decode(ref BitReader bits)
        {
            int length = _minLength;
            int code = bits.Read(length);
            // Canonical codes of one length are consecutive, so a value above the limit for this
            // length needs one more bit.
            while (code > _limit[length])
            {
                if (++length > MaxCodeLength)
                {
                    throw new InvalidDataException("bzip2: a Huffman code is invalid.");
                }
                code = (code << 1) | bits.Read(1);
            }
            int index = code - _base[length];
            // The unsigned cast also rejects a negative index.
            if ((uint)index >= MaxAlphaSize)
            {
                throw new InvalidDataException("bzip2: a Huffman code is invalid.");
            }
            return _perm[index];
        }
    }
    /// <summary>Bits, most significant first, from a byte array.</summary>
    private struct BitReader
    {
        private readonly byte[] _data;
        private int _pos;
        private ulong _buffer;
        private int _count;
        public BitReader(byte[] data)
        {
            _data = data;
        }
        public long BitsLeft => (_data.Length - _pos) * 8L + _count;
        public int Read(int n)
        {
            while (_count < n)
            {
                if (_pos >= _data.Length)
                {
                    throw new InvalidDataException("bzip2: the stream ends early.");
                }
                _buffer = (_buffer << 8) | _data[_pos++];
                _count += 8;
            }
            _count -= n;
            // Bits already used sit above _count and are masked off; n must stay below 32 for the
            // mask to work.
            return (int)(_buffer >> _count) & ((1 << n) - 1);
        }
        /// <summary>
        /// Drops the bits left from a partly read byte, keeping any whole bytes in the buffer.
        /// </summary>
        public void AlignToByte() => _count -= _count % 8;
    }
}
