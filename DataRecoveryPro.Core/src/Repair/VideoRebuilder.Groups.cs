/*
 * Helpers for rebuilding a length-prefixed H.264/H.265 video track and its MP4 box tree. Groups
 * walks frames, keeps runs that start at a key frame, and cuts them into groups, each with its gap
 * and picture order counts. DecodeErrors and GreyShare score frames by trial decoding through
 * Probe, and both first go through AnnexBOf. Other helpers turn pieces into extents plus literal
 * buffers, patch duration fields and rebuild only touched boxes. The PCM helpers guess whether a
 * byte range holds 16-bit sound and which sample rate makes it match a frame rate.
 */
using System.Buffers.Binary;
using System.Text.RegularExpressions;
using DataRecoveryPro.Core.Scanning;

namespace DataRecoveryPro.Core.Repair;

public static partial class VideoRebuilder
{
    /// <summary>
    /// Pieces that carry their own bytes pass through unchanged; any other piece is expanded by
    /// map(start, length) into parts that are literals, holes or plain source ranges.
    /// </summary>
    internal static (List<DataExtent>, List<byte[]>) Assemble(IReadOnlyList<Piece> pieces, Func<long, long, IEnumerable<Piece>> map)
    {
        var extents = new List<DataExtent>();
        var literals = new List<byte[]>();
        foreach (Piece piece in pieces)
        {
            IEnumerable<Piece> parts = piece.Bytes != null ? [piece] : map(piece.Start, piece.Length);
            foreach (Piece part in parts)
            {
                if (part.Bytes != null)
                {
                    // The index is literals.Count before the add, so it points at the array added
                    // next; two literal parts yield Literal(0, …) and Literal(1, …), and swapping
                    // these lines would shift every index by one.
                    extents.Add(DataExtent.Literal(literals.Count, part.Bytes.Length));
                    literals.Add(part.Bytes);
                }
                else if (part.Hole)
                {
                    extents.Add(DataExtent.Hole(part.Length));
                }
                else
                {
                    extents.Add(new DataExtent(part.Start, part.Length));
                }
            }
        }
        return (extents, literals);
    }

    private static bool FrameStartsRight(Window window, long at, VideoCodec codec, int lengthSize)
    {
        return StartsLikeFrame(window.Bytes(at, lengthSize + 3), codec, lengthSize);
    }

    /// <summary>
    /// The first lengthSize bytes form a big-endian unit length, which must lie between 2 and 32
    /// MiB exclusive; for example 00 00 01 00 gives 256. At least lengthSize + 2 bytes are needed
    /// before the header check runs.
    /// </summary>
    private static bool StartsLikeFrame(byte[] head, VideoCodec codec, int lengthSize)
    {
        if (head.Length < lengthSize + 2)
        {
            return false;
        }
        long length = 0;
        for (int i = 0; i < lengthSize; i++)
        {
            length = length << 8 | head[i];
        }
        return length > 1 && length < 32L * 1024 * 1024 && H26xStream.ValidHeader(head, lengthSize, codec);
    }

    private static ulong MovieDurationOf(Box mvhd)
    {
        ReadOnlySpan<byte> payload = mvhd.Payload;
        // Version 1 uses 64-bit times, so duration sits at 24 (4 version/flags, 8 + 8 times, 4
        // timescale); any other version byte is read as 32-bit at 16.
        if (payload[0] != 1)
        {
            return BinaryPrimitives.ReadUInt32BigEndian(payload.Slice(16));
        }
        return BinaryPrimitives.ReadUInt64BigEndian(payload.Slice(24));
    }

    internal static uint MovieTimescaleOf(Box moov)
    {
        Box mvhd = moov.Child("mvhd");
        if (mvhd == null)
        {
            // With no mvhd child, 1000 is used as the timescale.
            return 1000;
        }
        ReadOnlySpan<byte> payload = mvhd.Payload;
        if (payload[0] != 1)
        {
            return BinaryPrimitives.ReadUInt32BigEndian(payload.Slice(12));
        }
        return BinaryPrimitives.ReadUInt32BigEndian(payload.Slice(20));
    }

    internal static byte[] WithDuration(Box box, ulong duration)
    {
        // The clone leaves box.Data untouched, so callers can keep the original for boxes they do
        // not replace.
        byte[] data = (byte[])box.Data.Clone();
        int header = box.HeaderLength;
        bool wide = data[header] == 1;
        // The version byte follows the header. For tkhd, creation, modification, track ID and a
        // reserved word come before duration (16 or 24 bytes); for other boxes, creation,
        // modification and timescale come first (12 or 20).
        int at = box.Type == "tkhd"
            ? header + 4 + (wide ? 24 : 16)
            : header + 4 + (wide ? 20 : 12);
        if (wide)
        {
            BinaryPrimitives.WriteUInt64BigEndian(data.AsSpan(at), duration);
        }
        else
        {
            // A 32-bit field cannot hold larger values, so 5,000,000,000 is written as 4294967295.
            BinaryPrimitives.WriteUInt32BigEndian(data.AsSpan(at), (uint)Math.Min(duration, uint.MaxValue));
        }
        return data;
    }

    /// <summary>
    /// A box found in replaced returns its replacement. Untouched subtrees return their original
    /// Data, and only boxes with a replaced descendant are rebuilt with Mp4Boxes.Make. An empty
    /// replacement drops that child from its parent.
    /// </summary>
    internal static byte[] Rewrite(Box box, IReadOnlyDictionary<Box, byte[]> replaced)
    {
        if (replaced.TryGetValue(box, out byte[] bytes))
        {
            return bytes;
        }
        if (box.Children.Count == 0 || !Touched(box))
        {
            return box.Data;
        }
        byte[][] children = box.Children
            .Select(child => Rewrite(child, replaced))
            .Where(p => p.Length != 0)
            .ToArray();
        return Mp4Boxes.Make(box.Type, children);

        // Touched searches the whole subtree, so a replacement at any depth causes every ancestor
        // to be rebuilt.
        bool Touched(Box node) => node.Children.Any(child => replaced.ContainsKey(child) || Touched(child));
    }

    internal static string RepairedName(string name)
    {
        return name;
    }

    private static List<Group> Groups(Window window, long from, long end, Reference stream, H26xStream.SpsInfo sps, CancellationToken cancellation)
    {
        var groups = new List<Group>();
        long at = from;
        long covered = from;
        // The pass cap of 256 and MaxGroups bound the work even when every pass advances only a
        // little.
        for (int pass = 0; pass < 256 && at < end && groups.Count < MaxGroups; pass++)
        {
            List<Frame> frames = Walk(window, at, end, stream.Codec, stream.LengthSize, sps, cancellation);
            int first = FirstKey(frames, sps);
            if (first < 0)
            {
                break;
            }
            // Only frames from the first key frame on are given to Whole. When fewer than two
            // remain, the scan moves past that key frame and retries.
            List<Frame> whole = Whole(frames.GetRange(first, frames.Count - first), sps);
            if (whole.Count < 2)
            {
                at = frames[first].Offset + frames[first].Size;
                continue;
            }

            if (first + whole.Count < frames.Count)
            {
                Frame next = frames[first + whole.Count];
                // An interrupted non-key frame is kept only if decoding from the last key frame
                // through it gives zero errors; DecodesCleanly is false when no result is
                // available, so without a probe the frame is dropped.
                if (next.Interrupted && !next.Key)
                {
                    var tail = new List<Frame>();
                    tail.AddRange(whole.Skip(whole.FindLastIndex(f => f.Key)));
                    tail.Add(next);
                    if (DecodesCleanly(window, tail, stream, cancellation))
                    {
                        whole.Add(next);
                    }
                }
            }

            // The gap before the first group runs from the end of the frame before the key frame,
            // or from the end of the previous pass's coverage.
            long gapStart = first > 0 ? frames[first - 1].Offset + frames[first - 1].Size : covered;
            var current = new List<Frame>();
            bool leading = true;
            // The loop runs one step past the end so the last group is flushed. Each key frame
            // starts a new group, so K P P K P becomes [K P P] and [K P].
            for (int i = 0; i <= whole.Count; i++)
            {
                if (i < whole.Count && (!whole[i].Key || current.Count == 0))
                {
                    current.Add(whole[i]);
                    continue;
                }
                if (current.Count > 0)
                {
                    long start = current[0].Offset;
                    groups.Add(new Group(current, OrderCounts(current, sps), gapStart, Math.Max(0L, start - gapStart), !leading));
                    // Later gaps start at the previous group's last byte, so back-to-back groups
                    // get a gap of 0; Math.Max stops overlapping frames from giving a negative
                    // gap.
                    gapStart = current[^1].Offset + current[^1].Size;
                    leading = false;
                }
                if (i < whole.Count)
                {
                    current = [whole[i]];
                }
            }

            int after = first + whole.Count;
            covered = whole[^1].Offset + whole[^1].Size;
            // Leftover frames after the run mean Walk found more, so the next pass restarts there.
            // Otherwise Resync looks no further than 64 MiB past the covered end.
            if (after < frames.Count)
            {
                at = frames[after].Offset;
            }
            else
            {
                long resync = covered + 1 < end
                    ? Resync(window, covered, Math.Min(end, covered + 64L * 1024 * 1024), end, stream.Codec, stream.LengthSize)
                    : -1;
                if (resync < 0)
                {
                    break;
                }
                at = resync;
            }
        }
        return groups;
    }

    private static bool DecodesCleanly(Window window, List<Frame> frames, Reference stream, CancellationToken cancellation)
    {
        return DecodeErrors(window, frames, stream, cancellation) == 0;
    }

    /// <summary>
    /// Null means no answer: not H.264, no parameter sets, too large, a malformed unit, no Probe,
    /// or Decode returning null.
    /// </summary>
    private static int? DecodeErrors(Window window, List<Frame> frames, Reference stream, CancellationToken cancellation)
    {
        byte[] annexB = AnnexBOf(window, frames, stream);
        if (annexB == null || Probe is not { } probe)
        {
            return null;
        }
        return probe.Decode(annexB, false, cancellation, 0)?.Errors;
    }

    /// <summary>
    /// Returns the share of frames that decoded as flat grey or not at all, or null when the size
    /// or decoder is missing. Each picture is width × height luma bytes.
    /// </summary>
    private static double? GreyShare(Window window, List<Frame> frames, Reference stream, CancellationToken cancellation)
    {
        if (stream.Width <= 0 || stream.Height <= 0)
        {
            return null;
        }
        byte[] annexB = AnnexBOf(window, frames, stream);
        if (annexB == null || Probe is not { } probe)
        {
            return null;
        }
        ProbeResult result = probe.Decode(annexB, true, cancellation, 0);
        if (result is null)
        {
            return null;
        }
        int pixels = stream.Width * stream.Height;
        int decoded = result.Luma.Length / pixels;
        if (decoded == 0)
        {
            return 1;
        }
        int grey = 0;
        for (int i = 0; i < decoded; i++)
        {
            Span<byte> picture = result.Luma.AsSpan(i * pixels, pixels);
            int flat = 0;
            int sampled = 0;
            // Every 61st luma byte is sampled. Values 124–132 count as flat, and a picture counts
            // as grey when at least 85% of its samples are flat.
            for (int at = 0; at < picture.Length; at += 61, sampled++)
            {
                byte luma = picture[at];
                if (luma >= 124 && luma <= 132)
                {
                    flat++;
                }
            }
            if (flat >= 0.85 * sampled)
            {
                grey++;
            }
        }
        int missing = Math.Max(0, frames.Count - decoded);
        // Undecoded frames count as grey: with 10 frames, 8 decoded and 2 of them grey, the result
        // is (2 + 2) / 10 = 0.4.
        return (double)(grey + missing) / Math.Max(decoded, frames.Count);
    }

    /// <summary>
    /// Builds an H.264 Annex B stream: the two parameter sets from the avcC record first, then
    /// every length-prefixed unit of each frame behind a 00 00 00 01 start code. The input is
    /// capped at 64 MiB.
    /// </summary>
    private static byte[] AnnexBOf(Window window, List<Frame> frames, Reference stream)
    {
        if (stream.Codec != VideoCodec.H264 || Probe == null)
        {
            return null;
        }
        int avcC = stream.VideoSampleDescription.AsSpan().IndexOf("avcC"u8);
        if (avcC < 0 || SettingsPool.ParameterSets(stream.VideoSampleDescription, avcC) is not { } sets)
        {
            return null;
        }
        long total = frames.Sum(f => f.Size);
        if (total > 64L * 1024 * 1024)
        {
            return null;
        }
        var annexB = new List<byte>((int)total + StripWidth);
        annexB.AddRange(Coded(sets.Item1));
        annexB.AddRange(Coded(sets.Item2));
        foreach (Frame frame in frames)
        {
            byte[] bytes = window.Bytes(frame.Offset, (int)frame.Size);
            int at = 0;
            while (at + stream.LengthSize <= bytes.Length)
            {
                long unit = 0;
                for (int i = 0; i < stream.LengthSize; i++)
                {
                    unit = unit << 8 | bytes[at + i];
                }
                at += stream.LengthSize;
                // A zero length or one that overruns the frame rejects the whole conversion.
                // Trailing bytes too short for a length prefix are skipped.
                if (unit <= 0 || at + unit > bytes.Length)
                {
                    return null;
                }
                annexB.AddRange(new byte[] { 0, 0, 0, 1 });
                annexB.AddRange(bytes.AsSpan(at, (int)unit).ToArray());
                at += (int)unit;
            }
        }
        return annexB.ToArray();
    }

    /// <summary>
    /// Without usable POC type 0 data (no SPS, Log2MaxPocLsb outside 4–16, or any frame lacking a
    /// slice LSB), counts fall back to 0, 2, 4, … in stream order.
    /// </summary>
    private static long[] OrderCounts(List<Frame> frames, H26xStream.SpsInfo sps)
    {
        var counts = new long[frames.Count];
        if (sps is null || sps.PocType != 0
            || sps.Log2MaxPocLsb < 4 || sps.Log2MaxPocLsb > 16
            || frames.Any(f => f.First is not { PocLsb: >= 0L }))
        {
            for (int i = 0; i < counts.Length; i++)
            {
                counts[i] = 2L * i;
            }
            return counts;
        }

        long maxLsb = 1L << sps.Log2MaxPocLsb;
        long prevMsb = 0;
        long prevLsb = 0;
        long firstLsb = frames[0].First.Value.PocLsb;
        for (int i = 0; i < frames.Count; i++)
        {
            H26xStream.SliceStart slice = frames[i].First.Value;
            long lsb = slice.PocLsb;
            long msb;
            if (i == 0)
            {
                msb = 0;
                prevMsb = 0;
                prevLsb = 0;
            }
            else if (lsb < prevLsb && prevLsb - lsb >= maxLsb / 2)
            {
                // The MSB wraps when the LSB jumps by at least half the range. With Log2MaxPocLsb
                // 4 (range 16), a previous reference LSB of 14 followed by 0 gives MSB 16, so the
                // count is 16 + 0 − 14 = 2 relative to the first frame.
                msb = prevMsb + maxLsb;
            }
            else if (lsb > prevLsb && lsb - prevLsb > maxLsb / 2)
            {
                msb = prevMsb - maxLsb;
            }
            else
            {
                msb = prevMsb;
            }
            counts[i] = msb + lsb - firstLsb;
            // Only reference slices update the previous MSB/LSB pair, so non-reference pictures
            // never move the wrap point.
            if (slice.Reference)
            {
                prevMsb = msb;
                prevLsb = lsb;
            }
        }
        return counts;
    }

    private static bool LooksLikePcm(Window window, long offset, long length, out bool littleEndian, out bool stereo)
    {
        littleEndian = true;
        stereo = true;
        // At least 2048 bytes and an even length are required, since samples are two bytes.
        if (length < 2048 || length % 2 != 0)
        {
            return false;
        }
        // Up to 32 KiB is taken from each end and rounded down to a multiple of 4; a 2050-byte
        // range gives 1025 & -4 = 1024.
        int sample = (int)Math.Min(length / 2, 32768L) & -4;
        if (!PcmTraits(window.Bytes(offset, sample), out bool headLittle, out bool headStereo)
            || !PcmTraits(window.Bytes(offset + length - sample, sample), out bool tailLittle, out bool tailStereo))
        {
            return false;
        }
        // When head and tail disagree on byte order, little-endian is used. Stereo is reported if
        // either end looks stereo.
        littleEndian = headLittle == tailLittle ? headLittle : true;
        stereo = headStereo | tailStereo;
        return true;
    }

    /// <summary>
    /// Whether <paramref name="bytes"/> read as 16-bit sound: read in the right byte order,
    /// neighbouring samples of one channel lie far closer together than the 21,845 apart that
    /// random data averages. The byte order is the one that reads smoother, and stereo is when
    /// samples two apart (the same channel) are clearly closer than samples one apart.
    /// </summary>
    private static bool PcmTraits(byte[] bytes, out bool littleEndian, out bool stereo)
    {
        littleEndian = true;
        stereo = true;
        int count = bytes.Length / 2;
        // A run of one byte value is filler, not sound.
        if (count < 64 || bytes.AsSpan().IndexOfAnyExcept(bytes[0]) < 0)
        {
            return false;
        }

        // Step is the mean absolute difference between each sample and the one distance earlier,
        // read in the given byte order.
        double Step(bool little, int distance)
        {
            long sum = 0;
            for (int i = distance; i < count; i++)
            {
                int a = little ? (short)(bytes[2 * i] | bytes[2 * i + 1] << 8) : (short)(bytes[2 * i] << 8 | bytes[2 * i + 1]);
                int j = i - distance;
                int b = little ? (short)(bytes[2 * j] | bytes[2 * j + 1] << 8) : (short)(bytes[2 * j] << 8 | bytes[2 * j + 1]);
                sum += Math.Abs(a - b);
            }
            return sum / (double)(count - distance);
        }

        double little1 = Step(true, 1), big1 = Step(false, 1);
        littleEndian = little1 <= big1;
        double one = Math.Min(little1, big1);
        double two = Step(littleEndian, 2);
        stereo = two < one * 0.9;
        // The range is accepted when the smoother of the one-apart and two-apart steps is below
        // 6000.
        return Math.Min(one, two) < 6000;
    }

    private static (Pcm, double)? SoundAndRate(long blockBytes, int groupFrames, bool littleEndian, bool stereo, double? knownRate)
    {
        // Rates are tried in this order, with the detected channel layout first. Layouts whose
        // frame size does not divide the block are skipped.
        foreach (int rate in new[] { 48000, 44100, 32000, 96000 })
        {
            foreach (int channels in stereo ? new[] { 2, 1 } : new[] { 1, 2 })
            {
                var pcm = new Pcm(rate, channels, littleEndian);
                if (blockBytes % pcm.FrameBytes != 0)
                {
                    continue;
                }
                double seconds = blockBytes / pcm.BytesPerSecond;
                // The block's duration at this rate gives frames per second. The first layout
                // within 0.3% of the known rate, or else of any StandardRates entry, wins.
                double fps = groupFrames / seconds;
                if (knownRate is double known)
                {
                    if (Math.Abs(fps - known) / known < 0.003)
                    {
                        return (pcm, known);
                    }
                }
                else
                {
                    foreach (double standard in StandardRates)
                    {
                        if (Math.Abs(fps - standard) / standard < 0.003)
                        {
                            return (pcm, standard);
                        }
                    }
                }
            }
        }
        return null;
    }

    private static (uint, uint) Timing(double fps)
    {
        // Whole rates use a timescale of 1000 (25 → 25000/1000). Other rates use 1001, so 29.97
        // gives round(29999.97) = 30000/1001.
        if (Math.Abs(fps - Math.Round(fps)) < 0.001)
        {
            return ((uint)Math.Round(fps * 1000d), 1000);
        }
        return ((uint)Math.Round(fps * 1001d), 1001);
    }
}
