namespace DataRecoveryPro.Core.Repair;

/// <summary>
/// Decodes a baseline JPEG's entropy-coded data a whole MCU at a time, from a frozen
/// <see cref="ScanState"/> on, and measures as it goes how well each block's top row joins the
/// bottom row of the block above it (<see cref="Mismatch"/> over <see cref="Edges"/>): a photo's own
/// data joins up, and data that is not its own, or read from the wrong bit, does not.
/// </summary>
/// <remarks>
/// A run ends <see cref="ScanOutcome.Complete"/> once the frame's last MCU is decoded,
/// <see cref="ScanOutcome.Broken"/> where the bits stop describing blocks or a marker cuts an MCU,
/// and <see cref="ScanOutcome.NeedMore"/> where the bytes given run out (or <see cref="McuLimit"/> is
/// reached); the state is then left at the last whole MCU, so a later run on more bytes carries on.
/// </remarks>
internal sealed class ScanDecoder(JpegFrame frame)
{
    private readonly JpegFrame _frame = frame;
    private readonly short[] _block = new short[64];
    private readonly float[] _pixels = new float[64];

    /// <summary>Where DC levels are kept per component and MCU; null keeps none.</summary>
    public float[][]? Levels { get; set; }

    /// <summary>The MCU index a run stops at, as if the bytes ran out there.</summary>
    public int McuLimit { get; set; } = int.MaxValue;

    /// <summary>The summed mean absolute difference across every block edge measured in the last run.</summary>
    public double Mismatch { get; private set; }

    /// <summary>How many block edges the last run measured.</summary>
    public int Edges { get; private set; }

    /// <summary>How many blocks of the last run had a DC level no 8-bit picture can have.</summary>
    public int DcOutOfRange { get; private set; }

    /// <summary>Where the end-of-image marker stands after a complete run, or -1.</summary>
    public int EndMarkerAt { get; private set; } = -1;

    /// <summary>
    /// Decodes from <paramref name="state"/> through the bytes before <paramref name="end"/>,
    /// storing each block's bottom row in <paramref name="edges"/>.
    /// </summary>
    public ScanOutcome Run(byte[] data, int end, ref ScanState state, IEdgeStore edges)
    {
        Mismatch = 0;
        Edges = 0;
        DcOutOfRange = 0;
        EndMarkerAt = -1;

        var reader = new Reader(data, Math.Min(end, data.Length), state.Pos, state.Bits, state.Count);
        Span<int> dc = [state.Dc0, state.Dc1, state.Dc2, state.Dc3];
        var mcu = state.Mcu;
        var components = _frame.Components;

        while (mcu < _frame.McuCount)
        {
            if (mcu >= McuLimit)
                return ScanOutcome.NeedMore;

            Span<int> next = [dc[0], dc[1], dc[2], dc[3]];
            var mcuMismatch = 0.0;
            var mcuEdges = 0;
            var mcuOutOfRange = 0;
            for (var c = 0; c < components.Length; c++)
            {
                var component = components[c];
                var level = 0f;
                for (var by = 0; by < component.V; by++)
                {
                    for (var bx = 0; bx < component.H; bx++)
                    {
                        var value = next[c];
                        if (!reader.Block(component, ref value, _block))
                            return reader.Short && !reader.AtMarker ? ScanOutcome.NeedMore : ScanOutcome.Broken;
                        next[c] = value;

                        // The DC level of an 8-bit picture lies within ±1024 once dequantised.
                        var dequantised = value * component.Quant[0];
                        if (dequantised is < -1024 or > 1024)
                            mcuOutOfRange++;
                        level += dequantised / 8f + 128f;

                        JpegBlocks.Pixels(_block, component.Quant, _pixels);
                        var slot = component.Slot + by * component.H + bx;

                        // The block above: in this MCU when it is not the MCU's top row of
                        // blocks, else the bottom row of the MCU above.
                        if (c == 0 && (by > 0 || mcu >= _frame.McusWide))
                        {
                            var above = by > 0
                                ? edges.Bottom(mcu, slot - component.H)
                                : edges.Bottom(mcu - _frame.McusWide, component.Slot + (component.V - 1) * component.H + bx);
                            var sum = 0.0;
                            for (var x = 0; x < 8; x++)
                                sum += Math.Abs(_pixels[x] - above[x]);
                            mcuMismatch += sum / 8;
                            mcuEdges++;
                        }

                        var bottom = edges.Bottom(mcu, slot);
                        for (var x = 0; x < 8; x++)
                            bottom[x] = (short)MathF.Round(_pixels[56 + x]);
                    }
                }

                if (Levels is { } levels && c < levels.Length && mcu < levels[c].Length)
                    levels[c][mcu] = level / (component.H * component.V);
            }

            // Bits made up past the end or a marker mean the MCU is not whole.
            if (reader.Short)
                return reader.AtMarker ? ScanOutcome.Broken : ScanOutcome.NeedMore;

            dc[0] = next[0];
            dc[1] = next[1];
            dc[2] = next[2];
            dc[3] = next[3];
            mcu++;
            Mismatch += mcuMismatch;
            Edges += mcuEdges;
            DcOutOfRange += mcuOutOfRange;

            reader.Freeze(out state.Pos, out state.Bits, out state.Count);
            state.Mcu = mcu;
            state.Dc0 = dc[0];
            state.Dc1 = dc[1];
            state.Dc2 = dc[2];
            state.Dc3 = dc[3];
        }

        // Whole: the end marker stands right after the last byte's padding.
        if (state.Count < 8 && state.Pos + 1 < Math.Min(end, data.Length) && data[state.Pos] == 0xFF && data[state.Pos + 1] == 0xD9)
            EndMarkerAt = state.Pos;
        return ScanOutcome.Complete;
    }

    // The bit reader: the same layout as ScanState keeps, with made-up 1 bits past the end or a
    // marker, counted so a caller can tell when any were used.
    private ref struct Reader
    {
        private readonly byte[] _data;
        private readonly int _end;
        private int _pos;
        private ulong _bits;
        private int _count;
        private int _virtual;

        public Reader(byte[] data, int end, int pos, ulong bits, int count)
        {
            _data = data;
            _end = end;
            _pos = pos;
            _bits = bits;
            _count = count;
        }

        /// <summary>Whether made-up bits have been used.</summary>
        public readonly bool Short => _count < _virtual;

        /// <summary>Whether the reader stopped in front of a marker rather than at the end.</summary>
        public bool AtMarker { get; private set; }

        /// <summary>The reader's real bits, left as a ScanState keeps them.</summary>
        public readonly void Freeze(out int pos, out ulong bits, out int count)
        {
            var real = _count - _virtual;
            pos = _pos;
            count = real;
            bits = real <= 0 ? 0 : real >= 64 ? _bits : _bits & ~(ulong.MaxValue >> real);
        }

        private void Fill()
        {
            while (_count <= 56)
            {
                if (_virtual > 0 || _pos >= _end)
                {
                    _bits |= 0xFFUL << (56 - _count);
                    _count += 8;
                    _virtual += 8;
                    continue;
                }

                var b = _data[_pos];
                if (b == 0xFF)
                {
                    if (_pos + 1 >= _end)
                    {
                        // The byte after 0xFF is not there yet; the stream stops here for now.
                        _bits |= 0xFFUL << (56 - _count);
                        _count += 8;
                        _virtual += 8;
                        continue;
                    }

                    if (_data[_pos + 1] != 0x00)
                    {
                        AtMarker = true;
                        _bits |= 0xFFUL << (56 - _count);
                        _count += 8;
                        _virtual += 8;
                        continue;
                    }

                    _pos += 2;
                }
                else
                {
                    _pos++;
                }

                _bits |= (ulong)b << (56 - _count);
                _count += 8;
            }
        }

        private int Decode(HuffmanTable table)
        {
            if (_count < 16)
                Fill();
            var peek = (int)(_bits >> 55);
            int fast = table.Fast[peek];
            if (fast != 0)
            {
                var used = fast >> 8;
                _bits <<= used;
                _count -= used;
                return fast & 0xFF;
            }

            var length = HuffmanTable.FastBits;
            var code = peek;
            while (code > table.MaxCode[length])
            {
                if (++length > 16)
                    return -1;
                code = (int)(_bits >> (64 - length));
            }

            _bits <<= length;
            _count -= length;
            var index = code + table.Offset[length];
            return index >= 0 && index < table.Values.Length ? table.Values[index] : -1;
        }

        private int Bits(int n)
        {
            if (n == 0)
                return 0;
            if (_count < n)
                Fill();
            var value = (int)(_bits >> (64 - n));
            _bits <<= n;
            _count -= n;
            return value;
        }

        private static int Extend(int value, int size) => value >= 1 << (size - 1) ? value : value - (1 << size) + 1;

        /// <summary>One block, as <see cref="JpegBlocks.Read"/> decodes it.</summary>
        public bool Block(JpegComponent component, ref int dc, Span<short> block)
        {
            block.Clear();
            var size = Decode(component.Dc);
            if (size is < 0 or > 11)
                return false;
            if (size > 0)
                dc += Extend(Bits(size), size);
            block[0] = (short)dc;

            for (var k = 1; k < 64;)
            {
                var symbol = Decode(component.Ac);
                if (symbol < 0)
                    return false;
                var run = symbol >> 4;
                var magnitude = symbol & 0x0F;
                if (magnitude == 0)
                {
                    if (run != 15)
                        break;
                    k += 16;
                    if (k > 64)
                        return false;
                }
                else
                {
                    k += run;
                    if (k > 63)
                        return false;
                    block[JpegFrame.ZigZag[k]] = (short)Extend(Bits(magnitude), magnitude);
                    k++;
                }
            }

            return true;
        }
    }
}
