namespace DataRecoveryPro.Core.Repair;

/// <summary>Huffman bit reader over the entropy-coded segment, honouring marker stuffing.</summary>
/// <remarks>
/// Once it meets a marker (or the end of the segment) it keeps supplying 1 bits;
/// <see cref="RanOut"/> tells the caller when such made-up bits have been consumed.
/// </remarks>
internal sealed class JpegBitReader(byte[] data, int start, int end)
{
    private int _pos = start;
    private ulong _bits;
    private int _count;
    private int _virtual;
    private bool _stopped;

    /// <summary>True once the reader has handed out made-up bits.</summary>
    public bool RanOut => _count < _virtual;

    private void Fill()
    {
        while (_count <= 56)
        {
            if (_stopped)
            {
                // Past the end, whole 0xFF bytes are fed in and counted as virtual, so a truncated
                // scan decodes as if padded with 1 bits.
                _bits |= 0xFFUL << (56 - _count);
                _count += 8;
                _virtual += 8;
                continue;
            }

            // Setting the stop flag and looping again makes the next pass take the padding branch.
            if (_pos >= end) { _stopped = true; continue; }

            byte b = data[_pos];
            if (b == 0xFF)
            {
                // Only 0xFF 0x00 is stuffed data; any other second byte is a marker, so the reader
                // stops in front of it and the marker is never consumed.
                if (_pos + 1 >= end || data[_pos + 1] != 0x00) { _stopped = true; continue; }
                _pos += 2;
            }
            else _pos++;

            // Bits sit left-aligned in the 64-bit word; the loop stops above 56 so a full byte
            // always fits below the ones already held.
            _bits |= (ulong)b << (56 - _count);
            _count += 8;
        }
    }

    public int Decode(HuffmanTable table)
    {
        if (_count < 16) Fill();

        // The top nine bits (FastBits) index the fast table, e.g. bits 101100111… give the index
        // 0b101100111.
        int peek = (int)(_bits >> 55);
        int fast = table.Fast[peek];
        if (fast != 0)
        {
            int used = fast >> 8;
            _bits <<= used;
            _count -= used;
            return fast & 0xFF;
        }

        // Slow path for codes longer than the fast table holds; each step checks one more bit
        // against the largest code of that length.
        int length = HuffmanTable.FastBits;
        int code = peek;
        while (code > table.MaxCode[length])
        {
            // Past 16 bits there is no such code, so -1 marks corrupt data.
            if (++length > 16) { return -1; }
            code = (int)(_bits >> (64 - length));
        }
        _bits <<= length;
        _count -= length;

        int index = code + table.Offset[length];
        return index >= 0 && index < table.Values.Length ? table.Values[index] : -1;
    }

    /// <summary>Read up to 16 raw bits, MSB first.</summary>
    public int Bits(int n)
    {
        if (n == 0) return 0;
        // A single fill keeps at least 57 bits, so one top-up is always enough for n up to 16.
        if (_count < n) Fill();

        int value = (int)(_bits >> (64 - n));
        _bits <<= n;
        _count -= n;
        return value;
    }
}

/// <summary>Packs variable-length codes back into bytes, stuffing zero after every 0xFF.</summary>
internal sealed class JpegBitWriter
{
    private readonly MemoryStream _out = new();
    private uint _bits;
    private int _count;

    public long BitLength { get; private set; }

    public void Write(int value, int length)
    {
        if (length == 0) return;

        BitLength += length;
        // Only the low length bits of value are kept, so a negative or wider value cannot spill
        // into earlier bits.
        _bits = (_bits << length) | ((uint)value & ((1u << length) - 1));
        _count += length;
        while (_count >= 8)
        {
            byte b = (byte)(_bits >> (_count - 8));
            _out.WriteByte(b);
            // Byte stuffing.
            if (b == 0xFF) _out.WriteByte(0x00);
            _count -= 8;
        }
        // Drops the bits already written so that _bits never grows beyond the pending count.
        _bits &= (1u << _count) - 1;
    }

    /// <summary>Bits staged but not yet flushed.</summary>
    public int Pending => _count;

    /// <summary>
    /// Complete the last byte with the low bits of <paramref name="next"/> and return the bytes written.
    /// </summary>
    public byte[] FinishInto(byte next)
    {
        // The byte is completed with data and no marker is written, so further coded data can
        // follow on at a byte boundary.
        if (_count > 0) Write(next & ((1 << (8 - _count)) - 1), 8 - _count);
        return _out.ToArray();
    }

    /// <summary>Pad the final byte with 1 bits and close the data with the end-of-image marker.</summary>
    public byte[] Finish()
    {
        // Padding with 1 bits matches what the reader supplies at the end, so decoders read the
        // padding as filler.
        if (_count > 0) Write((1 << (8 - _count)) - 1, 8 - _count);
        _out.WriteByte(0xFF);
        _out.WriteByte(0xD9);
        return _out.ToArray();
    }
}
