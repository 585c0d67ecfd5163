namespace DataRecoveryPro.Core.Repair;

/// <summary>Canonical Huffman decoding and encoding for one table slot.</summary>
internal sealed class HuffmanTable
{
    public const int FastBits = 9;

    public required byte[] Values { get; init; }

    /// <summary>Indexed by the next FastBits bits: (length &lt;&lt; 8) | symbol, 0 when the code is longer.</summary>
    public readonly ushort[] Fast = new ushort[1 << FastBits];

    /// <summary>Largest code of each length, -1 when the length has no codes.</summary>
    public readonly int[] MaxCode = new int[18];

    /// <summary>Start of each length in <see cref="Values"/>, minus the first code of the length.</summary>
    public readonly int[] Offset = new int[17];

    /// <summary>For encoding: the code and its length for each symbol, 0 when the symbol is unused.</summary>
    public readonly ushort[] EncodeCode = new ushort[256];
    public readonly byte[] EncodeLength = new byte[256];

    public static HuffmanTable? Build(ReadOnlySpan<byte> counts, ReadOnlySpan<byte> values)
    {
        var table = new HuffmanTable { Values = values.ToArray() };

        int code = 0, index = 0;
        for (int length = 1; length <= 16; length++)
        {
            int n = counts[length - 1];
            table.Offset[length] = index - code;

            for (int i = 0; i < n; i++)
            {
                // More codes than this length can hold means the counts describe no prefix code.
                if (code >= (1 << length)) return null; // over-subscribed, so this is not a valid table

                // Keeps the first code for a repeated symbol, so duplicate values cannot overwrite
                // the encoder mapping.
                if (index < values.Length && table.EncodeLength[values[index]] == 0)
                {
                    table.EncodeCode[values[index]] = (ushort)code;
                    table.EncodeLength[values[index]] = (byte)length;
                }

                if (length <= FastBits)
                {
                    if (index >= values.Length) return null;
                    int pad = FastBits - length;
                    // A short code fills every fast entry that shares its prefix; a 7-bit code
                    // fills 2^(9-7) = 4 entries.
                    for (int fill = 0; fill < (1 << pad); fill++)
                        table.Fast[(code << pad) | fill] = (ushort)((length << 8) | values[index]);
                }

                index++; code++;
            }

            table.MaxCode[length] = n > 0 ? code - 1 : -1;
            if (code > (1 << length)) return null; // over-subscribed, so this is not a valid table
            // Canonical order: the next length starts at the following code shifted left by one
            // bit.
            code <<= 1;
        }

        // This sentinel ends the slow search loop at length 17, which Decode then rejects.
        table.MaxCode[17] = int.MaxValue;
        return table;
    }
}
