namespace DataRecoveryPro.Core.Repair.Images;

/// <summary>A form of the dictionary compression GIF is built on, and the only way to know how far down a file it has actually decoded: a frame's pictures are written as variable-width codes into a dictionary that grows as it reads, so there are no boundaries a repairer could otherwise see.</summary>
internal static class Lzw
{
    /// <summary>How far a decode got: the pixels decoded, whether the end code was seen, and whether the data turned out to be invalid.</summary>
    public readonly record struct Decoded(int Count, bool EndSeen, bool Error);

    /// <summary>Decodes a GIF image-data stream into <paramref name="output"/>, and says how far it got: how many pixels decoded, whether the end code appeared, and whether the dictionary reached a state the format has no meaning for. The dictionary and output are fixed-size, so a corrupt run ends the decode rather than the recovery.</summary>
    public static Decoded Decode(ReadOnlySpan<byte> data, int minCode, Span<byte> output)
    {
        // Codes below clear are colours; clear and end follow, and new dictionary codes start two
        // above clear.
        var clear = 1 << minCode;
        var end = clear + 1;
        var size = minCode + 1;
        var next = clear + 2;
        var old = -1;
        byte first = 0;
        var table = new short[4096];
        var suffix = new byte[4096];
        // The expansion stack holds up to a full 4096-entry chain plus the repeated first byte of
        // the KwKwK case.
        var stack = new byte[4097];
        var at = 0;
        long bit = 0, bits = data.Length * 8L;

        while (bit + size <= bits)
        {
            var code = 0;
            for (var more = 0; more < size; more++, bit++)
            {
                // GIF packs codes least significant bit first, so bit k of the code is bit (pos
                // mod 8) of byte pos / 8.
                if ((data[(int)(bit >> 3)] >> (int)(bit & 7) & 1) != 0) code |= 1 << more;
            }

            if (code == clear)                                          // a clear code resets the dictionary, as a real flow can again after thousands of pixels
            {
                size = minCode + 1; next = clear + 2; old = -1;
                continue;
            }
            if (code == end) return new Decoded(at, true, false);

            if (old < 0)                                                 // the first code of a run is always a single colour
            {
                if (code >= clear) return new Decoded(at, false, true);
                // Pixels past the output are counted but not stored, so the caller can see the
                // data ran over the picture.
                if (at < output.Length) output[at] = (byte)code;
                at++;
                old = code;
                first = (byte)code;
                continue;
            }

            var c = code;
            var depth = 0;
            if (code > next) return new Decoded(at, false, true);       // a code not in the dictionary and not the "repeat the last one" case means the data is corrupt
            if (code == next)
            {
                if (next >= 4096) return new Decoded(at, false, true);
                stack[depth++] = first;                                  // the code added on the previous step is that step's output followed by its own first byte
                c = old;
            }
            while (c > end)                                              // a codeword expands into the colour of its own byte followed by the colours of its prefix chain
            {
                if (depth >= 4096) return new Decoded(at, false, true);
                stack[depth++] = suffix[c];
                c = table[c];
            }
            if (c >= clear) return new Decoded(at, false, true);
            first = (byte)c;
            stack[depth++] = first;

            while (depth > 0)                                            // what was collected, back to front
            {
                var value = stack[--depth];
                if (at < output.Length) output[at] = value;
                at++;
            }
            // A run that keeps producing pixels 4096 past the picture stops here; this is not
            // marked an error, but no end code was seen either.
            if (at > output.Length + 4096) return new Decoded(at, false, false);   // decoding has failed to reach an end code long past the end of the picture

            if (next < 4096)
            {
                // The new entry is the previous code's string followed by the first colour of this
                // one.
                table[next] = (short)old;
                suffix[next] = first;
                next++;
                // The width grows once next reaches 2^size, matching how the encoder widened after
                // issuing that code.
                if (next == 1 << size && size < 12) size++;             // the code width grows as the dictionary does, up to twelve bits
            }
            old = code;
        }
        return new Decoded(at, false, false);
    }

    /// <summary>Compresses the pixels back into <paramref name="minCode"/>'s own data form with a clear code at the start, so the frame is a well-formed one again whatever the original had and whether or not the original was whole.</summary>
    public static byte[] Encode(ReadOnlySpan<byte> indices, int minCode)
    {
        var clear = 1 << minCode;
        var end = clear + 1;
        var size = minCode + 1;
        var next = end + 1;

        // The dictionary: a (prefix code, colour) pair maps to the code for the sequence ending in that colour.
        var table = new Dictionary<int, int>();
        using var output = new MemoryStream();
        int buffer = 0, filled = 0;
        // Codes are packed least significant bit first; whole bytes are written out as they fill,
        // and leftover bits wait in buffer.
        void Emit(int code) { buffer |= code << filled; filled += size; while (filled >= 8) { output.WriteByte((byte)buffer); buffer >>= 8; filled -= 8; } }

        buffer = 0; filled = 0;
        // Pixel values are masked to the colour range minCode allows, so an out-of-range index
        // cannot be emitted as a control code.
        var mask = clear - 1;
        Emit(clear);
        if (indices.Length > 0)
        {
            var current = indices[0] & mask;
            for (var at = 1; at < indices.Length; at++)
            {
                var pixel = indices[at] & mask;
                var key = (current << 8) | pixel;
                if (table.TryGetValue(key, out var code))
                {
                    current = code;
                    continue;
                }
                Emit(current);
                if (next < 4096)
                {
                    table[key] = next++;
                    // The encoder widens one step after the point the decoder does: a decoder lags
                    // a code behind, so both change width on the same code.
                    if (next > 1 << size && size < 12) size++;
                }
                else
                {
                    // The clear is emitted at the current width, which is still what a decoder
                    // expects at this point, before the width resets.
                    Emit(clear);                                        // a full dictionary is flushed, which is what the format's own clear code is for
                    table.Clear();
                    size = minCode + 1;
                    next = end + 1;
                }
                current = pixel;
            }
            Emit(current);
            // The final code can still fill a dictionary slot on the decoder's side, so the width
            // is advanced before the end code to keep both sides in step.
            if (next < 4096 && ++next > 1 << size && size < 12) size++;
        }
        Emit(end);
        if (filled > 0) output.WriteByte((byte)buffer);
        return output.ToArray();
    }
}
