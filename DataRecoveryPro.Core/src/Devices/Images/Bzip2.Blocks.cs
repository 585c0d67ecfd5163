#nullable enable
using System;
using System.IO;

namespace DataRecoveryPro.Core.Devices.Images;

internal static partial class Bzip2
{
    /// <summary>
    /// Reads one compressed block after its magic and CRC: the symbol map, the Huffman tables and
    /// their selectors, then the move-to-front and run-length coded symbols, undone into
    /// <paramref name="block"/>. Returns how many bytes the block holds before its
    /// Burrows-Wheeler transform is reversed.
    /// </summary>
    private static int ReadBlock(ref BitReader bits, byte[] block, int blockSize, out int origPtr)
    {
        if (bits.Read(1) != 0)
        {
            throw new InvalidDataException("bzip2: randomised blocks are not supported.");
        }
        origPtr = bits.Read(24);

        // Which byte values occur: sixteen ranges of sixteen, each present range with its own map.
        var seqToUnseq = new byte[256];
        int inUse = 0;
        int ranges = bits.Read(16);
        for (int i = 0; i < 16; i++)
        {
            if ((ranges & (0x8000 >> i)) == 0) continue;
            int values = bits.Read(16);
            for (int j = 0; j < 16; j++)
                if ((values & (0x8000 >> j)) != 0) seqToUnseq[inUse++] = (byte)(i * 16 + j);
        }
        if (inUse == 0)
        {
            throw new InvalidDataException("bzip2: a block uses no symbols.");
        }
        int alphaSize = inUse + 2;

        int groups = bits.Read(3);
        int selectorCount = bits.Read(15);
        if (groups is < 2 or > MaxGroups || selectorCount < 1)
        {
            throw new InvalidDataException("bzip2: the table count is invalid.");
        }

        // The selectors are move-to-front coded, each as a run of one bits ended by a zero.
        Span<byte> order = stackalloc byte[MaxGroups];
        for (int i = 0; i < MaxGroups; i++) order[i] = (byte)i;
        var selectors = new byte[Math.Min(selectorCount, MaxSelectors)];
        for (int i = 0; i < selectorCount; i++)
        {
            int j = 0;
            while (bits.Read(1) == 1)
            {
                if (++j >= groups) throw new InvalidDataException("bzip2: a selector is invalid.");
            }
            byte chosen = order[j];
            for (; j > 0; j--) order[j] = order[j - 1];
            order[0] = chosen;
            // Selectors past the most a block can use are read and dropped.
            if (i < selectors.Length) selectors[i] = chosen;
        }

        // Each table's code lengths are delta coded from a five-bit start.
        var tables = new HuffmanTable[groups];
        var lengths = new byte[alphaSize];
        for (int t = 0; t < groups; t++)
        {
            int length = bits.Read(5);
            for (int s = 0; s < alphaSize; s++)
            {
                while (true)
                {
                    if (length is < 1 or > MaxCodeLength)
                    {
                        throw new InvalidDataException("bzip2: a code length is invalid.");
                    }
                    if (bits.Read(1) == 0) break;
                    length += bits.Read(1) == 0 ? 1 : -1;
                }
                lengths[s] = (byte)length;
            }
            tables[t] = new HuffmanTable(lengths, alphaSize);
        }

        // Symbols: RUNA and RUNB spell a run of the front byte in bijective base 2, the others move
        // a byte to the front and emit it, and the last symbol ends the block.
        Span<byte> mtf = stackalloc byte[256];
        for (int i = 0; i < 256; i++) mtf[i] = (byte)i;
        int endOfBlock = inUse + 1;
        int count = 0, selector = 0, groupLeft = 0, run = 0, runWeight = 1;
        HuffmanTable? table = null;
        while (true)
        {
            if (groupLeft == 0)
            {
                if (selector >= selectors.Length) throw new InvalidDataException("bzip2: the selectors run out.");
                table = tables[selectors[selector++]];
                groupLeft = GroupSize;
            }
            groupLeft--;
            int symbol = table!.Decode(ref bits);
            if (symbol <= 1)
            {
                run += (symbol + 1) * runWeight;
                runWeight <<= 1;
                if (run > blockSize) throw new InvalidDataException("bzip2: a run overflows the block.");
                continue;
            }
            if (run > 0)
            {
                if (count + run > blockSize) throw new InvalidDataException("bzip2: a run overflows the block.");
                block.AsSpan(count, run).Fill(seqToUnseq[mtf[0]]);
                count += run;
                run = 0;
                runWeight = 1;
            }
            if (symbol == endOfBlock) break;
            int position = symbol - 1;
            byte value = mtf[position];
            mtf[..position].CopyTo(mtf[1..]);
            mtf[0] = value;
            if (count >= blockSize) throw new InvalidDataException("bzip2: the block overflows.");
            block[count++] = seqToUnseq[value];
        }
        if (count > 0 && origPtr >= count)
        {
            throw new InvalidDataException("bzip2: the block's origin pointer is out of range.");
        }
        return count;
    }

    private sealed partial class HuffmanTable
    {
        /// <summary>Builds the canonical decoding tables from one group's code lengths.</summary>
        public HuffmanTable(byte[] lengths, int alphaSize)
        {
            int min = MaxCodeLength, max = 0;
            for (int s = 0; s < alphaSize; s++)
            {
                min = Math.Min(min, lengths[s]);
                max = Math.Max(max, lengths[s]);
            }
            _minLength = min;
            _limit = new int[MaxCodeLength + 2];
            _base = new int[MaxCodeLength + 2];
            _perm = new int[MaxAlphaSize];
            // Symbols sorted by code length, then by value: the order canonical codes are given in.
            int index = 0;
            for (int length = min; length <= max; length++)
                for (int s = 0; s < alphaSize; s++)
                    if (lengths[s] == length) _perm[index++] = s;
            int code = 0, first = 0;
            for (int length = min; length <= MaxCodeLength; length++)
            {
                int n = 0;
                if (length <= max)
                    for (int s = 0; s < alphaSize; s++)
                        if (lengths[s] == length) n++;
                // Codes of this length run from code to code + n - 1 and map to _perm[first..].
                _base[length] = code - first;
                code += n;
                first += n;
                _limit[length] = code - 1;
                code <<= 1;
            }
        }
    }
}
