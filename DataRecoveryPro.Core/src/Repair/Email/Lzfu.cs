namespace DataRecoveryPro.Core.Repair.Email;

using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Text;

/// <summary>
/// LZFu, the compression Outlook used for the RTF body property.
/// [MS-OXRTFCP] 2.1.
///
/// Decompression never stops at the first thing that is wrong. A body whose
/// CRC check fails is still returned; <c>whole</c> says whether it was read
/// to its full length and checked out.
/// </summary>
internal static class Lzfu
{
    private const uint Compressed = 0x75465A4Cu;   // LZFu
    private const uint Uncompressed = 0x414C454Du; // MELA
    private const int MaxRaw = 64 * 1024 * 1024;

    // [MS-OXRTFCP] 2.1: 207 previously-written bytes, the head of the dictionary.
    private const string Initial =
        "{\\rtf1\\ansi\\mac\\deff0\\deftab720{\\fonttbl;}{\\f0\\fnil \\froman \\fswiss \\fmodern \\fscript " +
        "\\fdecor MS Sans SerifSymbolArialTimes New RomanCourier{\\colortbl\\red0\\green0\\blue0\r\n" +
        "\\par \\pard\\plain\\f0\\fs20\\b\\i\\u\\tab\\tx";

    /// <summary>
    /// Returns null when the header is short, the raw size is negative or over 64 MB, or the
    /// signature is neither form; otherwise returns what could be read, even if short or failing
    /// its CRC.
    /// </summary>
    public static byte[]? Decompress(byte[] data, out bool whole)
    {
        whole = false;
        if (data.Length < 16) return null;

        var compSize = BinaryPrimitives.ReadInt32LittleEndian(data);
        var rawSize = BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(4));
        var sig = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(8));
        var expected = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(12));
        // Raw size bounds the output buffer and every loop below, so a corrupt header cannot make
        // it allocate more than 64 MB.
        if (rawSize < 0 || rawSize > MaxRaw) return null;

        // "CompSize: the size, in bytes, of this structure minus the size,
        // in bytes, of the CompSize field (which is 4 bytes)."
        var end = (int)Math.Clamp(compSize + 4L, 16, data.Length);

        switch (sig)
        {
            // An uncompressed body is copied as is; a truncated one gives what is there and whole
            // stays false.
            case Uncompressed:
            {
                var n = Math.Min(rawSize, data.Length - 16);
                whole = n == rawSize;
                return data[16..(16 + n)];
            }
            case not Compressed:
                return null;
        }

        // The CRC covers only the bytes after the 16-byte header, up to the clamped end.
        var computed = PstCrc.Compute(data.AsSpan(16, end - 16), 0u);
        var crcGood = computed == expected;

        // The dictionary is primed with the 207 bytes it was written with.
        var dict = new byte[4096];
        _ = Encoding.ASCII.GetBytes(Initial.AsSpan(), dict);
        // Writing resumes at 207, right after the primed text, and wraps at 4096 through the 0xFFF
        // mask.
        var write = Initial.Length;

        // Capacity is capped at 1 MB so a large claimed size is not allocated before any byte is
        // read.
        var output = new List<byte>(Math.Min(rawSize, 1024 * 1024));
        var i = 16;
        while (i < end && output.Count < rawSize)
        {
            var flags = data[i++];
            for (var bit = 0; bit < 8 && output.Count < rawSize; bit++)
            {
                if ((flags & (1 << bit)) == 0)
                {
                    // A stream cut off mid-run returns what was decoded so far, with whole still
                    // false.
                    if (i >= end) return output.ToArray();
                    byte b = data[i++];
                    output.Add(b);
                    dict[write] = b;
                    write = (write + 1) & 0xFFF;
                }
                else
                {
                    if (i + 1 >= end) return output.ToArray();
                    // The reference is big-endian: the high 12 bits are the dictionary offset, the
                    // low 4 the length minus 2, so 0x1234 means offset 0x123, length 6.
                    var token = (data[i] << 8) | data[i + 1];
                    i += 2;
                    var offset = token >> 4;
                    var length = (token & 0xF) + 2;
                    // A reference to the current write position marks the end of the stream.
                    if (offset == write)
                    {
                        whole = crcGood && output.Count == rawSize;
                        return output.ToArray();
                    }
                    // Each copied byte is written back to the dictionary at once, so a reference
                    // may overlap the bytes it is producing.
                    for (var k = 0; k < length && output.Count < rawSize; k++)
                    {
                        byte b = dict[(offset + k) & 0xFFF];
                        output.Add(b);
                        dict[write] = b;
                        write = (write + 1) & 0xFFF;
                    }
                }
            }
        }
        whole = crcGood && output.Count == rawSize;
        return output.ToArray();
    }
}
