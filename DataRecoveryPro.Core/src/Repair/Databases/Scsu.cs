namespace DataRecoveryPro.Core.Repair.Databases;

/// <summary>
/// The Standard Compression Scheme for Unicode, UTR #6.
/// </summary>
internal static class Scsu
{
    /// <summary>
    /// Decodes an SCSU stream to the UTF-16 string it encodes, or null when the bytes are not a
    /// coherent stream.
    /// </summary>
    public static string? Decode(ReadOnlySpan<byte> input)
    {
        // Each call works on its own copy, so window changes made by one stream never leak into
        // the next decode.
        var dynamic = (int[])DefaultDynamic.Clone();
        var window  = 0;      // dynamic window zero is active at the start
        var i       = 0;
        var unicode = false;  // set by SCU, cleared by UCn, UDn and UDX

        var text = new System.Text.StringBuilder(input.Length);

        while (i < input.Length)
        {
            var b = input[i++];

            if (unicode)
            {
                // In Unicode mode every byte from E0 to F2 is a tag; any other byte starts a
                // big-endian code unit pair.
                if      (b is >= 0xE0 and <= 0xE7) { window = b - 0xE0; unicode = false; continue; }
                else if (b is >= 0xE8 and <= 0xEF)
                {
                    if (i >= input.Length || Window(input[i++]) is not { } start) return null;
                    window = b - 0xE8; dynamic[window] = start; unicode = false; continue;
                }
                else if (b == 0xF0) { if (i + 2 > input.Length) return null; text.Append((char)(input[i] << 8 | input[i + 1])); i += 2; continue; }
                else if (b == 0xF1) { if (i + 2 > input.Length) return null; window = Extended(dynamic, input[i], input[i + 1]); i += 2; unicode = false; continue; }
                else if (b == 0xF2) return null;
                else { if (i >= input.Length) return null; text.Append((char)(b << 8 | input[i++])); continue; }  // a code unit in two bytes
            }

            // A dynamic window byte maps to window start plus b less 0x80, so 0xC1 with the
            // default 0x00C0 window gives 0x0101.
            if (b >= 0x80)                 // a byte in the active dynamic window
            { if (!Append(text, dynamic[window] + b - 0x80)) return null; }
            else if (b >= 0x20 || b is 0x00 or 0x09 or 0x0A or 0x0D)
                                           text.Append((char)b);        // ASCII and the allowed controls pass through
            else if (b <= 0x08)            // SQ0 to SQ7: one quoted byte
            { if (i >= input.Length) return null;
              // SQ1 to SQ8 are tags 01 to 08, which is why the window index is b less one; quoted
              // bytes below 0x80 use a static window.
              var c = input[i++]; if (!Append(text, c < 0x80 ? Static[b - 1] + c : dynamic[b - 1] + c - 0x80)) return null; }
            else if (b == 0x0B)            { if (i + 2 > input.Length) return null; window = Extended(dynamic, input[i], input[i + 1]); i += 2; }
            else if (b == 0x0E)            { if (i + 2 > input.Length) return null; text.Append((char)(input[i] << 8 | input[i + 1])); i += 2; }
            else if (b == 0x0F)            unicode = true;
            else if (b is >= 0x10 and <= 0x17) window = b - 0x10;
            else if (b is >= 0x18 and <= 0x1F)
            {
                if (i >= input.Length || Window(input[i++]) is not { } start) return null;
                window = b - 0x18; dynamic[window] = start;
            }
            else return null;                                            // 0x0C is a reserved tag
        }

        // A stream that ends cleanly in any mode is accepted, including an empty one, which yields
        // an empty string.
        return text.ToString();
    }

    /// <summary>
    /// The top three bits of hi pick the window and the other thirteen bits with lo give the start
    /// in 0x80 steps above 0x10000.
    /// </summary>
    private static int Extended(int[] dynamic, byte hi, byte lo)
    {
        var index = hi >> 5;
        // For example hi 0x21 and lo 0x00 set window one to 0x10000 + 0x100 * 0x80, which is
        // 0x18000.
        dynamic[index] = 0x10000 + ((hi & 0x1F) << 8 | lo) * 0x80;
        return index;
    }

    /// <summary>
    /// The start of the window a window offset byte defines. Offsets 00 and xA8 through xF8 are
    /// reserved.
    /// </summary>
    private static int? Window(byte x) => x switch
    {
        >= 0x01 and <= 0x67 => x * 0x80,
        >= 0x68 and <= 0xA7 => x * 0x80 + 0xAC00,
        0xF9 => 0x00C0,   // Latin-1 Supplement
        0xFA => 0x0250,   // IPA Extensions
        0xFB => 0x0370,   // Greek
        0xFC => 0x0530,   // Armenian
        0xFD => 0x3040,   // Hiragana
        0xFE => 0x30A0,   // Katakana
        0xFF => 0xFF60,   // half-width Katakana
        _    => null,
    };

    /// <summary>
    /// Surrogate code points and values past 0x10FFFF make the stream incoherent instead of
    /// producing unpaired or invalid chars.
    /// </summary>
    private static bool Append(System.Text.StringBuilder s, int code)
        => code is < 0 or > 0x10FFFF || code is >= 0xD800 and <= 0xDFFF
            ? false
            : (s.Append(char.ConvertFromUtf32(code)), true).Item2;

    // The static windows and the initial positions of the dynamic windows.
    private static readonly int[] Static         = [0x0000, 0x0080, 0x0100, 0x0300, 0x2000, 0x2080, 0x2100, 0x3000];
    /// <summary>
    /// These are the starting positions; Decode clones this array so the shared copy is never
    /// written.
    /// </summary>
    private static readonly int[] DefaultDynamic = [0x0080, 0x00C0, 0x0400, 0x0600, 0x0900, 0x3040, 0x30A0, 0xFF00];
}
