/*
 * Decompresses LZMA data into a caller-supplied output span, in three framings: a stream with a
 * 13-byte header, a raw stream whose properties byte arrives separately, and LZMA2 chunk streams,
 * either bare or inside xz blocks. Decode chooses between xz and the 13-byte form from the first
 * six bytes. The xz path walks the block headers and hands each block's chunks to the private
 * LZMA2 loop, which drives one Decoder per block. The Decoder keeps the range coder, the adaptive
 * probabilities and the four repeat distances, and it uses the output span itself as its
 * dictionary. Every caller sets the properties byte, resets the probabilities and starts the range
 * coder, in that order, before decoding. Damage that is detected raises InvalidDataException, and
 * a full output span ends decoding early without an error.
 */
namespace DataRecoveryPro.Core.Devices.Images;

using System;
using System.Buffers.Binary;
using System.IO;

/// <summary>
/// LZMA and LZMA2 decoding.
///
/// The images come from <c>lzma_alone</c> (a 13-byte header — the properties
/// byte, the dictionary size, then the output size) and from xz streams
/// (LZMA2 chunks, the properties travelling on the filter). An xz block whose
/// filters are anything but the single LZMA2 filter is refused rather than
/// guessed at.
/// </summary>
internal static class Lzma
{
    /// <summary>
    /// Decodes either flavour by its first bytes — the XZ stream magic or the
    /// LZMA 13-byte header.
    /// </summary>
    public static int Decode(ReadOnlySpan<byte> input, Span<byte> output)
    {
        // The six-byte xz stream magic. Any input that does not begin with it, including input
        // shorter than six bytes, falls through to the 13-byte form.
        ReadOnlySpan<byte> xzMagic = [0xFD, 0x37, 0x7A, 0x58, 0x5A, 0x00];
        if (input.Length >= 6 && input[..6].SequenceEqual(xzMagic))
        {
            return DecodeXz(input, output);
        }
        return DecodeAlone(input, output);
    }

    /// <summary>Decodes an <c>lzma_alone</c> stream: 13-byte header, then the data.</summary>
    public static int DecodeAlone(ReadOnlySpan<byte> input, Span<byte> output)
    {
        if (input.Length < 13)
        {
            throw new InvalidDataException("LZMA: the header is incomplete.");
        }

        // Decoding starts at offset 13, after one properties byte, four dictionary-size bytes and
        // eight size bytes. The dictionary size is not read, because matches reach back into the
        // output span itself.
        var decoder = new Decoder(input.ToArray(), 13, input.Length);
        decoder.SetProperties(input[0]);

        // The recorded size, or no limit when it is all ones.
        var recorded = BinaryPrimitives.ReadInt64LittleEndian(input[5..]);
        // Worked cases for an output of 4096 bytes: a recorded size of -1 (all ones) gives 4096,
        // 500 gives 500, and 10000 is clamped to 4096.
        var limit = recorded >= 0 && recorded < output.Length ? (int)recorded : output.Length;

        decoder.ResetState();
        decoder.InitRange();
        // The dictionary starts at output index 0, and an end marker may stop decoding before the
        // limit is reached.
        return decoder.DecodeLzma(output, 0, 0, limit, allowEndMarker: true);
    }

    /// <summary>
    /// Decodes a raw LZMA1 block whose coder properties arrive separately —
    /// the ZIP method-14 form.
    /// </summary>
    public static int DecodeRaw(
        ReadOnlySpan<byte> properties,
        ReadOnlySpan<byte> input,
        Span<byte> output)
    {
        // Only the first byte is used. The remaining four (the dictionary size) only have to be
        // present.
        if (properties.Length < 5)
        {
            throw new InvalidDataException("LZMA: the coder properties are incomplete.");
        }

        var decoder = new Decoder(input.ToArray(), 0, input.Length);
        decoder.SetProperties(properties[0]);
        decoder.ResetState();
        decoder.InitRange();
        return decoder.DecodeLzma(output, 0, 0, output.Length, allowEndMarker: true);
    }

    /// <summary>Decodes an LZMA2 stream — the payload after the one-byte dictionary size.</summary>
    public static int DecodeLzma2(ReadOnlySpan<byte> input, Span<byte> output)
    {
        // The input is copied to an array because the Decoder keeps a byte array and rebinds to
        // offsets inside it chunk by chunk. The position reached after the stream is discarded.
        var data = input.ToArray();
        return DecodeLzma2(data, 0, data.Length, output, 0, out _);
    }

    /// <summary>
    /// Writes from output index produced onward and returns the new total of output bytes, not just
    /// the count added by this call. consumedTo is the index just past the last byte read, which
    /// DecodeXz uses to find the block padding.
    /// </summary>
    private static int DecodeLzma2(
        byte[] data, int at, int end, Span<byte> output, int produced, out int consumedTo)
    {
        var decoder = new Decoder(data, at, end);
        // Matches may not reach before this index. It moves forward on a dictionary reset, and it
        // starts at produced, so an xz block never refers back into an earlier block.
        long dictionaryStart = produced;
        var propertiesSeen = false;

        // The loop also stops as soon as the output is full, so a stream truncated after enough
        // data still succeeds without reaching its end marker.
        do
        {
            if (at >= end)
            {
                throw new InvalidDataException("LZMA2: the stream ends without its end marker.");
            }

            var control = data[at++];
            if (control == 0)
            {
                // The end marker.
                break;
            }

            if (control is 1 or 2)
            {
                // A stored chunk.
                if (end - at < 2)
                {
                    throw new InvalidDataException("LZMA2: a chunk header is incomplete.");
                }
                // Big-endian 16-bit size plus one, giving 1 to 65536. For example, the bytes 0x01
                // 0xFF give 512.
                var size = ((data[at] << 8) | data[at + 1]) + 1;
                at += 2;
                if (size > end - at)
                {
                    throw new InvalidDataException("LZMA2: a stored chunk runs past the end.");
                }

                // Control 1 starts a fresh dictionary for repeats.
                if (control == 1)
                {
                    dictionaryStart = produced;
                }

                // Bytes beyond the output's room are dropped, but the input cursor still skips the
                // whole chunk.
                var take = Math.Min(size, output.Length - produced);
                data.AsSpan(at, take).CopyTo(output[produced..]);
                produced += take;
                at += size;
                continue;
            }

            // Control bytes 3 to 0x7F have no meaning and are rejected.
            if (control < 0x80)
            {
                throw new InvalidDataException(
                    $"LZMA2: chunk control byte 0x{control:X2} is invalid.");
            }

            // A compressed chunk; bits 5 and 6 say what it resets.
            if (end - at < 4)
            {
                throw new InvalidDataException("LZMA2: a chunk header is incomplete.");
            }
            // Uncompressed size: the control byte's low five bits sit above two big-endian bytes,
            // plus one, so up to 2 MiB. For example, control 0x80 with bytes 0x00 0xFF gives 256.
            var unpackSize = (((control & 0x1F) << 16) | (data[at] << 8) | data[at + 1]) + 1;
            var packSize = ((data[at + 2] << 8) | data[at + 3]) + 1;
            at += 4;

            // Bits 5 and 6: 0 resets nothing, 1 resets the state, 2 also loads new properties, and
            // 3 also starts a new dictionary. For example, control 0xE0 gives (0xE0 >> 5) & 3 = 3.
            var reset = (control >> 5) & 3;
            if (reset >= 2)
            {
                if (at >= end)
                {
                    throw new InvalidDataException("LZMA2: a chunk header is incomplete.");
                }
                decoder.SetProperties(data[at++]);
                propertiesSeen = true;
            }
            // The flag lives only for one call, so the first compressed chunk of each stream or xz
            // block must carry a properties byte.
            if (!propertiesSeen)
            {
                throw new InvalidDataException("LZMA2: a chunk comes before the properties.");
            }

            if (reset == 3)
            {
                dictionaryStart = produced;
            }
            if (reset >= 1)
            {
                decoder.ResetState();
            }

            if (packSize > end - at)
            {
                throw new InvalidDataException("LZMA2: a chunk runs past the end.");
            }

            // Each chunk restarts the range coder on exactly its packed bytes. The probabilities
            // and repeat distances carry over unless the reset bits cleared them.
            decoder.Rebind(at, at + packSize);
            decoder.InitRange();

            var toProduce = Math.Min(unpackSize, output.Length - produced);
            // End markers are refused inside a chunk, so made equals toProduce here.
            var made = decoder.DecodeLzma(output, (int)dictionaryStart, produced, toProduce, false);
            produced += made;
            at += packSize;

            // Decoding stops at the chunk boundary; a shortfall ends the stream.
            if (made < unpackSize)
            {
                break;
            }
        }
        while (produced < output.Length);

        // When the end marker was read, at already points past the control byte 0.
        consumedTo = at;
        return produced;
    }

    /// <summary>Decodes an xz stream — single-filter LZMA2 only.</summary>
    private static int DecodeXz(ReadOnlySpan<byte> input, Span<byte> output)
    {
        // The stream header is twelve bytes: six of magic, two of flags and a four-byte CRC, which
        // is not checked.
        var data = input.ToArray();
        if (data.Length < 12)
        {
            throw new InvalidDataException("xz: the stream header is incomplete.");
        }

        // The check kind, to know how much follows each block.
        var checkSize = (data[7] & 0x0F) switch
        {
            0 => 0,
            _ => 4 << (((data[7] & 0x0F) - 1) / 3), // 1→4, 4→8, 10→32
        };

        // Block headers begin straight after the stream header.
        var at = 12;
        var produced = 0;

        while (produced < output.Length)
        {
            if (at >= data.Length)
            {
                throw new InvalidDataException("xz: the stream ends inside its blocks.");
            }
            // A zero where a block header's size byte belongs marks the index, which ends the
            // blocks.
            if (data[at] == 0)
            {
                // The index, which is never needed for decoding.
                break;
            }

            // The size byte counts four-byte units, minus one. For example, 2 gives a 12-byte
            // header.
            var headerSize = (data[at] + 1) * 4;
            if (headerSize > data.Length - at)
            {
                throw new InvalidDataException("xz: a block header runs past the end.");
            }

            var headerStart = at;
            var p = at + 1;
            var flags = data[p++];
            // The low two bits give one to four filters. The reserved bits 2 to 5 must be zero.
            var filterCount = (flags & 0x03) + 1;
            if ((flags & 0x3C) != 0)
            {
                throw new InvalidDataException("xz: a block header has unknown flags.");
            }

            // Varints and filter properties must end before the header's four-byte CRC, which is
            // not verified.
            var headerEnd = at + headerSize - 4; // before the header's own CRC

            // The two optional sizes.
            if ((flags & 0x40) != 0)
            {
                // The compressed and uncompressed sizes are parsed only to move p past them.
                _ = ReadVarint(data, ref p, headerEnd);
            }
            if ((flags & 0x80) != 0)
            {
                _ = ReadVarint(data, ref p, headerEnd);
            }

            // The filters — one, and it must be LZMA2.
            for (var f = 0; f < filterCount; f++)
            {
                var id = ReadVarint(data, ref p, headerEnd);
                var length = ReadVarint(data, ref p, headerEnd);
                if (length > (ulong)(headerEnd - p))
                {
                    throw new InvalidDataException("xz: a filter's properties run past the header.");
                }
                // With more than one filter, the first pass already fails because f is not the
                // last index, so only blocks with a single LZMA2 filter get through.
                if (id != XzLzma2Id || f != filterCount - 1)
                {
                    throw new InvalidDataException($"xz: filter 0x{id:X} is not supported; only LZMA2 is.");
                }
                // The LZMA2 filter's properties (its dictionary size) are skipped. The output span
                // serves as the dictionary.
                p += (int)length;
            }

            // Jumping to the header's end skips its padding and CRC in one step.
            at = headerStart + headerSize;

            // The chunks run until their own end marker, so the end bound is the whole input. A
            // new Decoder per block means a block never inherits another block's probabilities.
            var made = DecodeLzma2(data, at, data.Length, output, produced, out var afterChunks);
            // DecodeLzma2 returns the running total, so this assigns instead of adding.
            produced = made;
            if (produced >= output.Length)
            {
                break;
            }

            // Past the block's padding and the check, onto the next block.
            at = afterChunks;
            // The block is padded to a multiple of four, counted from its header start. For
            // example, a 12-byte header plus 101 chunk bytes is 113, so 3 padding bytes bring it
            // to 116.
            at += (4 - (at - headerStart) % 4) % 4;
            // The check field is skipped and not verified. Its width depends on the check kind:
            // kinds 1 to 3 take 4 bytes, 4 to 6 take 8, 7 to 9 take 16, and so on.
            at += checkSize;
        }

        return produced;
    }

    /// <summary>An xz LZMA2 filter id.</summary>
    private const ulong XzLzma2Id = 0x21;

    /// <summary>
    /// Reads an xz varint of at most nine bytes, seven bits each, least significant group first. A
    /// set top bit means another byte follows. For example, 0xA1 0x01 gives 33 + 128 = 161.
    /// </summary>
    private static ulong ReadVarint(byte[] data, ref int p, int end)
    {
        ulong value = 0;
        for (var i = 0; i < 9; i++)
        {
            if (p >= end)
            {
                throw new InvalidDataException("xz: a number runs past the header.");
            }
            var b = data[p++];
            value |= (ulong)(b & 0x7F) << (7 * i);
            if ((b & 0x80) == 0)
            {
                return value;
            }
        }
        // A ninth byte that still has its continuation bit set lands here.
        throw new InvalidDataException("xz: a number is too long.");
    }

    /// <summary>
    /// One LZMA decoder instance. Its probabilities live across the chunks of
    /// an LZMA2 block; the byte source is rebound per chunk.
    /// </summary>
    private sealed class Decoder
    {
        /// <summary>
        /// The whole input array. _pos and _end mark the part the range coder may read.
        /// </summary>
        private byte[] _data;

        private const int NumStates = 12;
        private const int PosBitsMax = 4;
        private const int LenToPosStates = 4;
        private const int AlignBits = 4;
        private const int EndPosModelIndex = 14;
        private const int FullDistances = 128;
        private const int MatchMinLen = 2;
        /// <summary>
        /// Half of the 11-bit probability scale of 2048, so a fresh bit is equally likely to be 0
        /// or 1.
        /// </summary>
        private const ushort ProbInit = 1024;

        // The byte source.
        private int _pos;
        private int _end;
        /// <summary>
        /// _range and _code form the 32-bit range-decoder state. Both are set by InitRange.
        /// </summary>
        private uint _range;
        private uint _code;

        /// <summary>
        /// Literal context bits, literal position bits and position bits, all taken from the
        /// properties byte.
        /// </summary>
        private int _lc;
        private int _lp;
        private int _pb;

        /// <summary>
        /// Sized by SetProperties. It stays empty until then, so ResetState and decoding need
        /// SetProperties first.
        /// </summary>
        private ushort[] _literal;
        private readonly ushort[] _isMatch;
        private readonly ushort[] _isRep;
        private readonly ushort[] _isRepG0;
        private readonly ushort[] _isRepG1;
        private readonly ushort[] _isRepG2;
        private readonly ushort[] _isRep0Long;
        private readonly ushort[] _posSlot;
        private readonly ushort[] _posDecoders;
        private readonly ushort[] _align;
        private readonly LengthDecoder _len;
        private readonly LengthDecoder _repLen;

        /// <summary>
        /// The state runs from 0 to 11. Values of 7 and above mean the last packet was a match or a
        /// repeat. _rep0 to _rep3 are the four most recent distances, each stored minus one.
        /// </summary>
        private int _state;
        private uint _rep0;
        private uint _rep1;
        private uint _rep2;
        private uint _rep3;

        /// <summary>
        /// The probability arrays start as zeros. ResetState must fill them before any decoding.
        /// </summary>
        public Decoder(byte[] data, int start, int end)
        {
            _data = data;
            _pos = start;
            _end = end;
            _literal = [];
            // One probability for each of the 12 states times 16 position states.
            _isMatch = new ushort[NumStates << PosBitsMax];
            _isRep = new ushort[NumStates];
            _isRepG0 = new ushort[NumStates];
            _isRepG1 = new ushort[NumStates];
            _isRepG2 = new ushort[NumStates];
            _isRep0Long = new ushort[NumStates << PosBitsMax];
            // 64 slots for each of four length states.
            _posSlot = new ushort[1 << 8]; // LenToPosStates * 64
            // Holds the reverse-tree probabilities for slots 4 to 13. The highest index used is 83
            // + 31 = 114, reached by slot 13.
            _posDecoders = new ushort[115];
            _align = new ushort[1 << AlignBits];
            _len = new LengthDecoder();
            _repLen = new LengthDecoder();
        }

        /// <summary>
        /// Moves the byte source to a new chunk within the same array. Range-coder state is left
        /// alone until InitRange runs.
        /// </summary>
        public void Rebind(int from, int to)
        {
            _pos = from;
            _end = to;
        }

        /// <summary>
        /// Splits the byte into lc, lp and pb as ((pb * 5) + lp) * 9 + lc. For example, 0x5D (93)
        /// gives lc 3, lp 0, pb 2.
        /// </summary>
        public void SetProperties(byte props)
        {
            if (props >= 9 * 5 * 5)
            {
                throw new InvalidDataException("LZMA: the properties byte is invalid.");
            }
            _lc = props % 9;
            props /= 9;
            _lp = props % 5;
            _pb = props / 5;

            if (_lc + _lp > 12)
            {
                throw new InvalidDataException("LZMA: the properties byte is invalid.");
            }

            // For example, lc 3 plus lp 0 gives 0x300 << 3 = 6144 probabilities.
            var literalStates = 0x300 << (_lc + _lp);
            // The array is kept when its size is unchanged. ResetState is what clears it.
            if (_literal.Length != literalStates)
            {
                _literal = new ushort[literalStates];
            }
        }

        /// <summary>
        /// Restores every probability to even odds, returns to state 0 and sets all repeat
        /// distances to 0. The dictionary boundary is not touched.
        /// </summary>
        public void ResetState()
        {
            Array.Fill(_literal, ProbInit);
            Array.Fill(_isMatch, ProbInit);
            Array.Fill(_isRep, ProbInit);
            Array.Fill(_isRepG0, ProbInit);
            Array.Fill(_isRepG1, ProbInit);
            Array.Fill(_isRepG2, ProbInit);
            Array.Fill(_isRep0Long, ProbInit);
            Array.Fill(_posSlot, ProbInit);
            Array.Fill(_posDecoders, ProbInit);
            Array.Fill(_align, ProbInit);
            _len.Reset();
            _repLen.Reset();
            _state = 0;
            _rep0 = _rep1 = _rep2 = _rep3 = 0;
        }

        /// <summary>
        /// Consumes five bytes: a zero byte, then four bytes of code in big-endian order.
        /// </summary>
        public void InitRange()
        {
            if (_end - _pos < 5)
            {
                throw new InvalidDataException("LZMA: the range coder's start is missing.");
            }
            if (_data[_pos++] != 0)
            {
                throw new InvalidDataException("LZMA: the range coder's first byte is not zero.");
            }
            _range = 0xFFFFFFFF;
            _code = 0;
            for (var i = 0; i < 4; i++)
            {
                _code = (_code << 8) | _data[_pos++];
            }
            // A code equal to the full range could never decode, so the stream is treated as
            // damaged.
            if (_code == _range)
            {
                throw new InvalidDataException("LZMA: the range coder is damaged.");
            }
        }

        /// <summary>
        /// Called during normalization. At the chunk's end it hands over to Overrun instead of
        /// reading past _end.
        /// </summary>
        private byte NextByte()
        {
            if (_pos >= _end)
            {
                return Overrun();
            }
            return _data[_pos++];
        }

        // The range coder may read a few bytes past the end; those read as
        // zero, and a longer run of them means the stream was cut short.
        private byte Overrun()
        {
            // The counter is never reset on this instance, so the 16-byte allowance covers the
            // Decoder's whole life.
            if (++_overrun > 16)
            {
                throw new InvalidDataException("LZMA: the stream ends early.");
            }
            return 0;
        }

        /// <summary>
        /// Counts the zero bytes handed out past the end.
        /// </summary>
        private int _overrun;

        /// <summary>One context-coded bit.</summary>
        private int Bit(ushort[] probs, int index)
        {
            // The bound splits the range in proportion to the 11-bit probability of a 0.
            var p = probs[index];
            var bound = (_range >> 11) * p;

            int bit;
            if (_code < bound)
            {
                _range = bound;
                // The probability moves 1/32 of the way toward its limit. For example, 1024
                // becomes 1056 after a 0 and 992 after a 1.
                probs[index] = (ushort)(p + ((2048 - p) >> 5));
                bit = 0;
            }
            else
            {
                _range -= bound;
                _code -= bound;
                probs[index] = (ushort)(p - (p >> 5));
                bit = 1;
            }

            // Normalization keeps the range at or above 2^24 by shifting in one more input byte.
            if (_range < 0x1000000)
            {
                _range <<= 8;
                _code = (_code << 8) | NextByte();
            }
            return bit;
        }

        /// <summary>
        /// <paramref name="count"/> raw bits — probabilities that never adapt.
        /// </summary>
        private uint DirectBits(int count)
        {
            var result = 0u;
            while (count-- > 0)
            {
                _range >>= 1;
                _code -= _range;
                // If the subtraction wrapped, the top bit is set and top is all ones. The range is
                // then added back and the bit is 0, because top + 1 wraps to 0. Otherwise top is 0
                // and the bit is 1.
                var top = 0u - (_code >> 31);
                _code += _range & top;
                if (_range < 0x1000000u)
                {
                    _range <<= 8;
                    _code = (_code << 8) | NextByte();
                }
                result = (result << 1) + top + 1;
            }
            return result;
        }

        /// <summary>
        /// The bits most significant first, each one deciding the next index.
        /// </summary>
        private int BitTree(ushort[] probs, int offset, int bits)
        {
            // The tree index starts at 1 and doubles with each bit. For example, three bits 1,0,1
            // give indices 1, 3, 6, 13, and 13 - 8 = 5.
            var model = 1;
            for (var i = 0; i < bits; i++)
            {
                model = (model << 1) + Bit(probs, offset + model);
            }
            return model - (1 << bits);
        }

        /// <summary>The same, least significant first.</summary>
        private int ReverseBitTree(ushort[] probs, int offset, int bits)
        {
            // The tree is walked as in BitTree, but each bit is placed at position i of the
            // result, so the first bit decoded is the lowest.
            var model = 1;
            var result = 0;
            for (var i = 0; i < bits; i++)
            {
                var b = Bit(probs, offset + model);
                model = (model << 1) + b;
                result |= b << i;
            }
            return result;
        }

        /// <summary>
        /// Decodes until a stored length is reached or — in a chunk — until
        /// the decoder has produced what the chunk says.
        /// </summary>
        public int DecodeLzma(
            Span<byte> output, int dictStart, int at, int want, bool allowEndMarker)
        {
            var start = at;
            // end is an exclusive output index. The return value is the number of bytes written,
            // which falls short of want only after an end marker.
            var end = at + want;
            // For example, pb 2 gives a mask of 3, so four position states alternate.
            var posMask = (1 << _pb) - 1;
            var literalMask = (1 << _lp) - 1;

            while (at < end)
            {
                var pos = at - dictStart; // position since this chunk's dictionary start
                var posState = pos & posMask;

                if (Bit(_isMatch, (_state << PosBitsMax) + posState) == 0)
                {
                    // A literal.
                    int prev = pos > 0 ? output[at - 1] : 0;
                    // The context mixes the low lp bits of the position with the top lc bits of
                    // the previous byte. For example, with lc 3, lp 0 and a previous byte of 0xE5,
                    // the index is 7 and the base is 7 * 0x300 = 5376.
                    var index = ((pos & literalMask) << _lc) + (prev >> (8 - _lc));
                    var symbol = 0x300 * index;

                    var m = 1;
                    if (_state >= 7)
                    {
                        // After a match, each bit is predicted from what the
                        // match's own distance reads.
                        if (_rep0 >= pos)
                        {
                            throw new InvalidDataException("LZMA: a distance reaches before the start.");
                        }
                        var matchByte = output[at - (int)_rep0 - 1];
                        do
                        {
                            var matchBit = (matchByte >> 7) & 1;
                            matchByte <<= 1;
                            // Matched-literal probabilities sit at offset 0x100 or 0x200, chosen
                            // by the match bit. After the first mismatch, the loop below uses the
                            // plain 0 to 0xFF region.
                            var bit = Bit(_literal, symbol + ((1 + matchBit) << 8) + m);
                            m = (m << 1) | bit;
                            if (matchBit != bit)
                            {
                                break;
                            }
                        }
                        while (m < 0x100);
                    }

                    // The remaining bits, until the literal is complete.
                    while (m < 0x100)
                    {
                        m = (m << 1) | Bit(_literal, symbol + m);
                    }

                    output[at++] = (byte)m;
                    // The state after a literal: 0 to 3 go to 0, 4 to 9 drop by 3, and 10 and 11
                    // drop by 6.
                    _state = _state < 4 ? 0 : _state < 10 ? _state - 3 : _state - 6;
                    continue;
                }

                int len;
                if (Bit(_isRep, _state) != 0)
                {
                    // A repeat needs at least one byte already in this dictionary.
                    if (pos == 0)
                    {
                        throw new InvalidDataException("LZMA: a repeat comes before any data.");
                    }
                    if (Bit(_isRepG0, _state) == 0)
                    {
                        if (Bit(_isRep0Long, (_state << PosBitsMax) + posState) == 0)
                        {
                            // A one-byte copy at the last distance.
                            _state = _state < 7 ? 9 : 11;
                            if (_rep0 >= pos)
                            {
                                throw new InvalidDataException("LZMA: a distance reaches before the start.");
                            }
                            output[at] = output[at - (int)_rep0 - 1];
                            at++;
                            continue;
                        }
                    }
                    else
                    {
                        uint distance;
                        if (Bit(_isRepG1, _state) == 0)
                        {
                            distance = _rep1;
                        }
                        else
                        {
                            if (Bit(_isRepG2, _state) == 0)
                            {
                                distance = _rep2;
                            }
                            else
                            {
                                distance = _rep3;
                                _rep3 = _rep2;
                            }
                            _rep2 = _rep1;
                        }
                        // The chosen distance moves to the front and the ones ahead of it shift
                        // back one place. For example, picking _rep2 gives the order old rep2,
                        // rep0, rep1, rep3.
                        _rep1 = _rep0;
                        _rep0 = distance;
                    }

                    len = _repLen.Decode(this, posState);
                    _state = _state < 7 ? 8 : 11;
                }
                else
                {
                    // A new match pushes the oldest distance out before the new one is decoded
                    // into _rep0.
                    _rep3 = _rep2;
                    _rep2 = _rep1;
                    _rep1 = _rep0;

                    len = _len.Decode(this, posState);
                    _state = _state < 7 ? 7 : 10;

                    // The distance context comes from the length symbol before MatchMinLen is
                    // added.
                    _rep0 = DecodeDistance(len);
                    if (_rep0 == 0xFFFFFFFF)
                    {
                        // The end marker — refused inside an LZMA2 chunk.
                        if (allowEndMarker)
                        {
                            break;
                        }
                        throw new InvalidDataException("LZMA: an end marker inside an LZMA2 chunk.");
                    }
                }

                // Length symbols 0 to 271 become match lengths 2 to 273.
                len += MatchMinLen;
                if (_rep0 >= at - dictStart)
                {
                    throw new InvalidDataException("LZMA: a distance reaches before the start.");
                }

                // A match copies a byte at a time — it may overlap itself.
                var src = at - (int)_rep0 - 1;
                // A match running past the requested size is cut short at end.
                var take = Math.Min(len, end - at);
                for (var i = 0; i < take; i++)
                {
                    output[at + i] = output[src + i];
                }
                at += take;
            }

            return at - start;
        }

        private uint DecodeDistance(int len)
        {
            // Length symbols 0, 1 and 2 have their own slot trees. Every longer length shares the
            // fourth.
            var lenState = Math.Min(len, LenToPosStates - 1);
            var slot = BitTree(_posSlot, lenState << 6, 6);
            // Slots 0 to 3 are the distance itself.
            if (slot < 4)
            {
                return (uint)slot;
            }

            var footerBits = (slot >> 1) - 1;
            // The top two bits are 1 followed by the slot's low bit, shifted up by footerBits. For
            // example, slot 4 gives base 4 with one footer bit (4 or 5), and slot 5 gives base 6.
            uint distance = (uint)((2 | (slot & 1)) << footerBits);

            if (slot < EndPosModelIndex)
            {
                return distance + (uint)ReverseBitTree(_posDecoders, (int)distance - slot, footerBits);
            }

            // From slot 14 onward the middle bits are raw and only the low four come from the
            // align tree. Slot 63 with every bit set gives 0xFFFFFFFF, the end marker.
            distance += DirectBits(footerBits - AlignBits) << AlignBits;
            return distance + (uint)ReverseBitTree(_align, 0, AlignBits);
        }

        /// <summary>
        /// Decodes a length symbol from 0 to 271. The low and mid ranges have a separate
        /// eight-symbol tree for each position state, and the high range is shared.
        /// </summary>
        private sealed class LengthDecoder
        {
            private const int LowSymbols = 1 << 3;
            private const int MidSymbols = 1 << 3;
            private const int HighSymbols = 1 << 8;

            /// <summary>
            /// _choice[0] picks low versus the rest, and _choice[1] picks mid versus high.
            /// </summary>
            private readonly ushort[] _choice = new ushort[2];
            private readonly ushort[] _low = new ushort[1 << PosBitsMax << 3];
            private readonly ushort[] _mid = new ushort[1 << PosBitsMax << 3];
            private readonly ushort[] _high = new ushort[HighSymbols];

            public void Reset()
            {
                Array.Fill(_choice, ProbInit);
                Array.Fill(_low, ProbInit);
                Array.Fill(_mid, ProbInit);
                Array.Fill(_high, ProbInit);
            }

            /// <summary>
            /// Low gives 0 to 7, mid gives 8 to 15, and high gives 16 to 271.
            /// </summary>
            public int Decode(Decoder d, int posState)
            {
                if (d.Bit(_choice, 0) == 0)
                {
                    return d.BitTree(_low, posState << 3, 3);
                }
                if (d.Bit(_choice, 1) == 0)
                {
                    return LowSymbols + d.BitTree(_mid, posState << 3, 3);
                }
                return LowSymbols + MidSymbols + d.BitTree(_high, 0, 8);
            }
        }
    }
}
