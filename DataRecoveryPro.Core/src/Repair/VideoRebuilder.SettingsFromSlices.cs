using System.Diagnostics;
using DataRecoveryPro.Core.Diagnostics;

namespace DataRecoveryPro.Core.Repair;

/// <summary>
/// Rebuilds an H.264 video's missing parameter sets when there is nothing to copy them from.
///
/// <para>
/// In a slice header, <c>first_mb_in_slice</c> is zero for the first slice of a picture
/// and for no other slice. On a keyframe, <c>frame_num</c> is zero. Reading the headers
/// at each candidate width shows which width their fields really have.
/// </para>
///
/// <para>
/// Some settings are not in any slice header: the picture size, the deblocking switch,
/// the base QP and the B weighting. These are found by trying. The keyframe is decoded
/// with each candidate, and the setting that decodes cleanly is kept.
/// </para>
/// </summary>
public static partial class VideoRebuilder
{
    /// <summary>A video's settings worked out from its own slices, or null when they cannot be.</summary>
    private static Reference WorkOut(Window window, long from, long end, IStreamProbe probe,
        Stopwatch stopwatch, CancellationToken cancellation)
    {
        // At most 96 MiB and 240 slices are read.
        var units = Units(window, from, Math.Min(end, from + 96L * 1024 * 1024), cancellation);
        var slices = units.Where(u => u.Type is 1 or 5).Take(240).ToList();

        // At least eight slices and one IDR slice are needed, since the frame_num test scores
        // keyframes reading 0.
        if (slices.Count < 8 || !slices.Any(s => s.Type == 5))
        {
            AuditLog.Debug("repair", $"Too few pictures to work a video's settings out from: {slices.Count} slices, {units.Count} units.");
            return null;
        }

        var headers = FromHeaders(slices);
        if (headers is null)
        {
            AuditLog.Debug("repair", $"No settings read all {slices.Count} slice headers alike.");
            return null;
        }

        var picture = FromPictures(window, units, headers, probe, cancellation);
        if (picture is null)
        {
            AuditLog.Debug("repair", $"Settings read from the slice headers, but no picture size decodes the keyframe cleanly ({stopwatch.ElapsedMilliseconds:N0} ms).");
            return null;
        }

        var sps = picture.Sps();
        var pps = picture.Pps();

        var result = FromParameterSets(sps, pps, "");
        if (result is null)
            return null;

        result = result with { Inferred = true };

        Worked.Enqueue(result);
        // Keeps at most the eight latest worked settings.
        while (Worked.Count > 8)
            Worked.TryDequeue(out _);

        AuditLog.Info("repair", $"Settings worked out from a video's own frames in {stopwatch.ElapsedMilliseconds:N0} ms: {picture.Width}x{picture.Height}, {(picture.Cabac ? "CABAC" : "CAVLC")}, frame_num {picture.Log2MaxFrameNum} bits, " +
                        $"{(picture.PocType == 0 ? $"picture order {picture.Log2MaxPocLsb} bits" : $"picture order type {picture.PocType}")}, 8x8 transform {(picture.Transform8x8 ? "on" : "off")}, base QP {picture.PicInitQp}, B weighting {picture.WeightedBipred}, P weighting {(picture.WeightedPred ? "on" : "off")}, references {picture.RefL0Default + 1}/{picture.RefL1Default + 1}.");

        return result;
    }

    /// <summary>The NAL units from the first resync point on, at most 4000 of them. For slices, the first bytes are kept.</summary>
    private static List<SliceUnit> Units(Window window, long from, long end, CancellationToken cancellation)
    {
        var units = new List<SliceUnit>();
        var polled = 0;
        var at = Resync(window, from, Math.Min(end, from + ResyncWindow), end, VideoCodec.H264, 4);

        while (at >= 0 && at + 6 <= end && units.Count < 4000)
        {
            // Cancellation is checked once every 256 units.
            if ((++polled & 255) == 0)
                cancellation.ThrowIfCancellationRequested();

            if (!TryNal(window, at, end, VideoCodec.H264, 4, out var length) ||
                Swallows(window, at, length, end, VideoCodec.H264, 4, cancellation))
            {
                var next = Resync(window, at + 1, Math.Min(end, at + ResyncWindow), end, VideoCodec.H264, 4);

                if (next < 0)
                    break;

                at = next;
                continue;
            }

            // Units carry a 4-byte length prefix, so the header byte sits at at + 4 and the next
            // unit at at + 4 + length.
            var header = window.Byte(at + 4);
            var type = header & 31;
            // Only slices keep their first bytes, at most 320.
            var head = type is 1 or 5 ? window.Bytes(at + 4, (int)Math.Min(length, 320)) : [];

            // Bits 5 and 6 hold nal_ref_idc, and a nonzero value marks a reference picture.
            units.Add(new SliceUnit(at, length, type, (header & 96) != 0, head));
            at += 4 + length;
        }

        return units;
    }

    /// <summary>The frame_num width, picture order settings and parameter-set readings that best explain the slice headers, or null.</summary>
    private static HeaderSettings FromHeaders(List<SliceUnit> slices)
    {
        int frameNumBits = 0;

        double bestScore = 0;
        for (int width = 4; width <= 16; width++)
        {
            var spsTry = new H26xStream.SpsInfo(16, 16, null, 100, 0, 51, width, true, false,
                false, 2, 0, 1, 8, false, 0, null);
            double score = 0;
            long previous = -1;
            var mask = 1u << width;
            foreach (var s in slices)
            {
                var h = H26xStream.ReadSliceStart(s.Head, spsTry, false);
                if (h is not { FirstMb: 0 } hv)
                    continue;
                if (s.Type == 5)
                {
                    score += hv.FrameNum == 0 ? 1 : 0;
                }
                else if (previous >= 0)
                {
                    // frame_num steps by one after each reference picture and wraps at 2^width, so
                    // at width 4 a previous 15 expects 0. A repeat of the previous value earns
                    // half a point.
                    score += hv.FrameNum == (previous + 1) % mask ? 1 : hv.FrameNum == previous ? 0.5 : 0;
                }
                // Only reference pictures move the expected frame_num on.
                if (s.Reference) previous = hv.FrameNum;
            }
            if (score > bestScore)
            {
                bestScore = score;
                frameNumBits = width;
            }
        }
        // first_mb_in_slice comes before frame_num, so any width reads it. This counts the slices
        // that start a picture.
        int standingFrames = slices.Count(s =>
        {
            var h = H26xStream.ReadSliceStart(s.Head,
                new H26xStream.SpsInfo(16, 16, null, 100, 0, 51, 4, true, false, false, 2, 0, 1, 8, false, 0, null), false);
            return h is { FirstMb: 0 };
        });

        // The best width must explain at least 70% of picture starts. Ties keep the narrower
        // width, since only a higher score replaces it.
        if (frameNumBits == 0 || bestScore < standingFrames * 0.7)
            return null;

        // Picture order type 0 is tried at each width and scored by how steadily the
        // counter steps from one frame to the next. Type 2 is also always tried below.
        var orders = new List<(int Type, int PocBits, bool DeltaPresent, int Score)>();
        foreach (var deltaPresent in new[] { true, false })
        for (int width = 4; width <= 16; width++)
        {
            var spsTry = new H26xStream.SpsInfo(16, 16, null, 100, 0, 51, frameNumBits, deltaPresent, false,
                false, 0, width, 1, 8, false, 0, null);
            var walk = new List<(long Poc, bool Keyframe)>();
            foreach (var s in slices)
            {
                var h = H26xStream.ReadSliceStart(s.Head, spsTry, false);
                if (h is { FirstMb: 0 } hv)
                    walk.Add((hv.PocLsb, s.Type == 5));
            }
            if (walk.Count < 4)
                continue;

            long mask = 1L << width;
            var deltas = new Dictionary<long, int>();
            for (int n = 1; n < walk.Count; n++)
            {
                // Steps into a keyframe are skipped, since the counter restarts there.
                if (walk[n].Keyframe) continue;
                // Adding the mask keeps the step non-negative across a wrap: at width 4, 14 then 2
                // gives (2 - 14 + 16) % 16 = 4.
                long step = (walk[n].Poc - walk[n - 1].Poc + mask) % mask;
                deltas[step] = deltas.GetValueOrDefault(step) + 1;
            }
            // A true width gives a few repeating nonzero steps, and a wrong one scatters them.
            // Keyframes add a point when their counter reads 0.
            var score = deltas.Where(k => k.Key != 0).OrderByDescending(k => k.Value).Take(4).Sum(k => k.Value)
                      + walk.Count(p => p.Keyframe && p.Poc == 0);
            if (score >= standingFrames * 0.85)
                orders.Add((0, width, deltaPresent, score));
        }

        var candidates = new List<(int, int, bool, int)>();
        candidates.AddRange(orders.OrderByDescending(o => o.Score).Take(4));
        // Type 2 carries no picture order field in the slice header, so it is always tried last
        // and scored only by its readings.
        candidates.Add((2, 0, true, 0));

        // The picture parameter settings under which the slice headers read whole at these
        // sequence settings, and how many of the slices they read: every entropy coder and
        // deblocking switch is tried, and the readings that read the most slices are kept.
        (List<H26xStream.ParameterSets> Readings, int Score) Readings(int orderType, int orderBits, bool frameMbsOnly)
        {
            var scored = new List<(H26xStream.ParameterSets Reading, int Score)>();
            foreach (var cabac in new[] { true, false })
            foreach (var deblocking in new[] { true, false })
            {
                var reading = new H26xStream.ParameterSets(16, 16, frameNumBits, orderType, orderBits, frameMbsOnly,
                    cabac, 0, 0, false, 0, deblocking, false);
                var info = reading.Info() with { PicSizeInMbs = 0 };
                int read = slices.Count(s => H26xStream.ReadSliceStart(s.Head, info, s.Whole) is { Valid: true });
                scored.Add((reading, read));
            }

            int top = scored.Max(s => s.Score);
            return top == 0 ? ([], 0) : (scored.Where(s => s.Score == top).Select(s => s.Reading).ToList(), top);
        }

        HeaderSettings best = null;
        int total = 0;
        foreach (var (orderType, orderBits, deltaPresent, _) in candidates)
        {
            var (readings, score) = Readings(orderType, orderBits, deltaPresent);
            // Only a strictly higher score replaces the pick, so earlier candidates win ties.
            if (readings.Count <= 0 || score <= total) continue;
            best = new HeaderSettings(frameNumBits, orderType, orderBits, deltaPresent, readings);
            total = score;
        }

        return best;
    }

    /// <summary>The picture's size and the remaining settings, tried on the first keyframe that starts a picture.</summary>
    private static H26xStream.ParameterSets FromPictures(Window window, List<SliceUnit> units, HeaderSettings headers,
        IStreamProbe probe, CancellationToken cancellation)
    {
        // Find the first keyframe whose slice starts its picture and ends where the next unit begins.
        int keyframe = -1;
        var spsTry = headers.Readings[0].Info() with { PicSizeInMbs = 0 };

        for (int i = 0; i + 1 < units.Count && keyframe < 0; i++)
        {
            // The keyframe's unit must run right up to the next one, so nothing was lost between
            // them.
            if (units[i].Type != 5 || units[i].Offset + 4 + units[i].Length != units[i + 1].Offset)
                continue;

            var start = H26xStream.ReadSliceStart(units[i].Head, spsTry, units[i].Whole, out _);
            if (start is { Valid: true, FirstMb: 0 })
                keyframe = i;
        }

        if (keyframe < 0)
            return null;

        var pictures = AnnexB(window, units, keyframe, 1);
        var special = AnnexB(window, units, keyframe, 40);
        // The largest first_mb_in_slice seen sets a floor on the picture's macroblock count.
        // Unreadable ones count as 0.
        var firstMbs = units.Where(u => u.Type is 1 or 5).Select(u => (long)FirstMbOf(u.Head)).DefaultIfEmpty(0L).Max();

        var picture = PictureSize(pictures, headers, firstMbs, probe, cancellation);
        if (picture is null)
            return null;

        // Try each deblocking reading at the size just found, over forty pictures. The one with the fewest decoding errors wins.
        var chosen = picture;
        var chosenErrors = probe.Decode(Coded(picture.Sps()).Concat(Coded(picture.Pps())).Concat(special).ToArray(), false, cancellation, 0)?.Errors ?? int.MaxValue;

        foreach (var reading in headers.Readings.Where(r => r.DeblockingControl))
        {
            var candidate = reading with {
                Width = picture.Width, Height = picture.Height,
                Transform8x8 = picture.Transform8x8, PicInitQp = picture.PicInitQp
            };
            var decoded = probe.Decode(Coded(candidate.Sps()).Concat(Coded(candidate.Pps())).Concat(special).ToArray(), false, cancellation, 0);
            if (decoded is null)
                continue;

            if (decoded.Errors < chosenErrors)
            {
                chosenErrors = decoded.Errors;
                chosen = candidate;
            }

            // Zero errors cannot be beaten, so the search stops.
            if (chosenErrors == 0)
                break;
        }

        // Under CAVLC the base QP was not searched, so it is found now, with 26 when BaseQp
        // returns null.
        if (!chosen.Cabac)
            chosen = chosen with { PicInitQp = BaseQp(chosen, pictures, probe, cancellation) ?? 26 };

        // Explicit B weighting (weighted_bipred_idc 1) is kept. Otherwise implicit
        // weighting and no weighting are compared, as long as both decode cleanly.
        if (chosen.WeightedBipred != 1)
        {
            // Flips between no weighting (0) and implicit weighting (2).
            var weightedBipred = chosen with {
                WeightedBipred = (uint)(chosen.WeightedBipred == 0 ? 2 : 0)
            };

            var everything = AnnexB(window, units, keyframe, 16);
            var weighted = probe.Decode([.. Coded(chosen.Sps()), .. Coded(chosen.Pps()), .. everything], true, cancellation, 0);
            if (weighted is { Errors: 0 })
            {
                var unweighted = probe.Decode(
                    [.. Coded(weightedBipred.Sps()), .. Coded(weightedBipred.Pps()), .. everything], true, cancellation, 0);

                // The decode whose changed frames sit closer to the midpoint of their neighbours
                // is smoother. The other weighting must be strictly smoother to replace the
                // current one. A null result, when no frame differs, keeps the current weighting.
                if (unweighted is { Errors: 0 } && weighted.Luma.Length == unweighted.Luma.Length &&
                    StandsOut(weighted.Luma, unweighted.Luma, chosen.Width * chosen.Height) is (var wMine, var wTheirs) &&
                    wTheirs < wMine)
                {
                    chosen = weightedBipred;
                }
            }
        }

        return chosen;
    }

    /// <summary>Sums the second differences between neighbouring frames of each decode. Only frames where the two decodes differ count. Returns null when no frame differs.</summary>
    private static (double Mine, double Theirs)? StandsOut(byte[] mine, byte[] theirs, int planeBytes)
    {
        var planes = planeBytes == 0 ? 0 : mine.Length / planeBytes;
        double a = 0, b = 0;
        var pairs = 0;

        // The first and last frames are skipped because each needs a frame on both sides.
        for (int plane = 1; plane + 1 < planes; plane++)
        {
            if (mine.AsSpan(plane * planeBytes, planeBytes).SequenceEqual(theirs.AsSpan(plane * planeBytes, planeBytes)))
                continue;

            var mineAbove = mine.AsSpan((plane - 1) * planeBytes, planeBytes);
            var mineBelow = mine.AsSpan((plane + 1) * planeBytes, planeBytes);
            var theirsAbove = theirs.AsSpan((plane - 1) * planeBytes, planeBytes);
            var theirsBelow = theirs.AsSpan((plane + 1) * planeBytes, planeBytes);

            long d1 = 0, d2 = 0;
            // Only every third byte is sampled.
            for (int i = 0; i < planeBytes; i += 3)
            {
                // The second difference 2x - above - below is zero when a pixel lies midway
                // between the frames around it: 2*100 - 90 - 120 gives 10.
                d1 += Math.Abs(2 * mine[plane * planeBytes + i] - mineAbove[i] - mineBelow[i]);
                d2 += Math.Abs(2 * theirs[plane * planeBytes + i] - theirsAbove[i] - theirsBelow[i]);
            }

            a += d1;
            b += d2;
            pairs++;
        }

        return pairs == 0 ? null : (a, b);
    }

    /// <summary>Finds the width among the common sizes and the height from the slice rows the keyframe decodes. The 8x8 transform and base QP are found with them.</summary>
    private static H26xStream.ParameterSets PictureSize(byte[] keyframe, HeaderSettings headers,
        long firstMbs, IStreamProbe probe, CancellationToken cancellation)
    {
        // Under CABAC the contexts are initialised from the slice QP, so a wrong base QP breaks
        // the parse, and all 52 values are tried. CAVLC parses the same at any QP, so 26 is used
        // here and BaseQp picks the value later.
        var deltaQps = headers.Readings[0].Cabac ? Enumerable.Range(0, 52).ToArray() : [26];

        foreach (var width in CommonSizes.Select(s => s.Width).Distinct())
        foreach (var deblocking in headers.Readings.Select(r => r.DeblockingControl).Distinct())
        {
            cancellation.ThrowIfCancellationRequested();

            // The most rows a picture of this width is tried at. It must hold every slice's first macroblock.
            var rowsAtMost = Math.Clamp(width * 2, 1088, 4352) / 16;

            // At 1920 the grid is 120 x 240 = 28800 macroblocks. A width whose grid is no larger
            // than the largest first_mb_in_slice seen cannot hold every slice.
            if ((width + 15) / 16 * rowsAtMost <= firstMbs)
                continue;

            var reading = headers.Readings.First(r => r.DeblockingControl == deblocking) with
                { Width = width, Height = rowsAtMost * 16 };

            var candidates = new List<(bool, int)>();
            foreach (var transform8x8 in new[] { true, false })
            foreach (var qp in deltaQps)
            {
                candidates.Add((transform8x8, qp));
            }

            // The most sixteen-line rows the keyframe decodes to under any of the given 8x8
            // transform and base QP settings, all decoded in one run behind their own sets.
            int Rows(List<(bool, int)> tried)
            {
                var annexB = new List<byte>();
                foreach (var (transform, qp) in tried)
                {
                    var settings = reading with { Transform8x8 = transform, PicInitQp = qp };
                    annexB.AddRange(Coded(settings.Sps()));
                    annexB.AddRange(Coded(settings.Pps()));
                    annexB.AddRange(keyframe);
                }

                var decoded = probe.Decode([.. annexB], true, cancellation, StripWidth);
                if (decoded?.Luma is not { } luma) return 0;
                int stripBytes = StripWidth * rowsAtMost * 16;
                int most = 0;
                for (int at = 0; at + stripBytes <= luma.Length; at += stripBytes)
                    most = Math.Max(most, DecodedRows(luma.AsSpan(at, stripBytes), rowsAtMost));
                return most;
            }

            var rows = Rows(candidates);
            // A single row proves nothing, and a keyframe filling every tried row leaves its
            // height unknown.
            if (rows < 2 || rows >= rowsAtMost)
                continue;

            var order = candidates;
            // Halves the candidates, keeping the first half when it still decodes as many rows as
            // the whole set and the second half otherwise. The 104 CABAC candidates take at most
            // seven halvings.
            while (order.Count > 1)
            {
                var first = order.Slice(0, order.Count / 2);
                order = Rows(first) < rows
                    ? order.Slice(order.Count / 2, order.Count - order.Count / 2)
                    : first;
            }

            // The listed height for the width that fills the decoded rows is used. Otherwise the
            // decoded rows give it, so 45 rows give 720.
            var height = CommonSizes.Where(s => s.Width == width && (s.Height + 15) / 16 == rows).Select(s => s.Height).DefaultIfEmpty(rows * 16).Min();
            var settings = reading with
                { Height = height, Transform8x8 = order[0].Item1, PicInitQp = order[0].Item2 };

            var decoded = probe.Decode([.. Coded(settings.Sps()), .. Coded(settings.Pps()), .. keyframe], false, cancellation, 0);
            // The first clean decode wins, so the order of CommonSizes decides between widths that
            // both decode.
            if (decoded is { Errors: 0 })
                return settings;
        }

        return null;
    }

    /// <summary>Counts the sixteen-line rows of a decoded strip from the bottom up. Rows up to the last one that is not all zero count.</summary>
    private static int DecodedRows(ReadOnlySpan<byte> strip, int rows)
    {
        for (int r = rows - 1; r >= 0; r--)
            if (strip.Slice(r * StripWidth * 16, StripWidth * 16).ContainsAnyExcept((byte)0))
                return r + 1;

        return 0;
    }

    /// <summary>Reads first_mb_in_slice, the Exp-Golomb number that follows the NAL header byte. Returns 0 when it cannot be read.</summary>
    private static uint FirstMbOf(byte[] head)
    {
        // Starts at bit 8 to skip the NAL header byte.
        int bit = 8, zeros = 0;
        while (bit < head.Length * 8 && (head[bit >> 3] >> (7 - (bit & 7)) & 1) == 0)
        {
            zeros++;
            bit++;
        }

        // More than 24 leading zeros would overflow the result, so the value reads as 0.
        if (zeros > 24)
            return 0;

        bit++;
        uint info = 0;
        for (int i = 0; i < zeros && bit < head.Length * 8; i++, bit++)
            info = (info << 1) | (uint)(head[bit >> 3] >> (7 - (bit & 7)) & 1);

        // An Exp-Golomb code is some leading zeros, a one, then as many info bits, worth 2^zeros -
        // 1 + info. So 00101 gives 3 + 1 = 4.
        return (1u << zeros) - 1 + info;
    }

    /// <summary>Finds the base QP that leaves the keyframe least blocky, or returns null. One decode runs the keyframe under each QP in a range, each behind its own parameter sets.</summary>
    private static int? BaseQp(H26xStream.ParameterSets settings, byte[] keyframe, IStreamProbe probe, CancellationToken cancellation)
    {
        // Keyframes over 3 MiB search 18 to 34, which is 17 copies. Smaller ones search 10 to 42,
        // which is 33 copies.
        var low = keyframe.Length > 3L * 1024 * 1024 ? 18 : 10;
        var high = keyframe.Length > 3L * 1024 * 1024 ? 34 : 42;

        var stream = new List<byte>();
        for (int qp = low; qp <= high; qp++)
        {
            var trying = settings with { PicInitQp = qp };
            // Each copy gets its own delimiter and parameter sets, so it decodes as a separate
            // picture under its own QP.
            stream.AddRange(AccessUnitDelimiter);
            stream.AddRange(Coded(trying.Sps()));
            stream.AddRange(Coded(trying.Pps()));
            stream.AddRange(keyframe);
        }

        var fused = probe.Decode(stream.ToArray(), true, cancellation, 0);
        if (fused is null)
            return null;

        var size = settings.Width * settings.Height;
        var frames = size == 0 ? 0 : fused.Luma.Length / size;
        // Unless exactly one frame comes back per QP, frames cannot be matched to QPs.
        if (frames != high - low + 1)
            return null;

        // The least blocky frame gives the QP.
        var best = 26;
        var score = double.MaxValue;
        for (int i = 0; i < frames; i++)
        {
            var measure = Blockiness(fused.Luma.AsSpan(i * size, size), settings.Width, settings.Height);

            if (measure < score)
            {
                score = measure;
                best = low + i;
            }
        }

        return best;
    }

    /// <summary>Divides the mean gradient across 4-pixel block edges by the mean gradient inside blocks. Returns 1 when there is nothing to compare.</summary>
    internal static double Blockiness(ReadOnlySpan<byte> plane, int width, int height)
    {
        double edge = 0, inside = 0;
        long edges = 0, insides = 0;

        // Only every second row is sampled here, and every second column below.
        for (int r = 0; r < height; r += 2)
        {
            var row = plane.Slice(r * width, width);
            for (int c = 0; c + 1 < width; c++)
            {
                var v = Math.Abs(row[c + 1] - row[c]);
                // The step from column 3 to 4 in each group of four crosses a block edge.
                if ((c & 3) == 3) { edge += v; edges++; }
                else { inside += v; insides++; }
            }
        }

        for (int r = 0; r + 1 < height; r++)
        {
            var through = plane.Slice(r * width, width);
            var below = plane.Slice((r + 1) * width, width);
            bool isEdge = (r & 3) == 3;

            for (int x = 0; x < width; x += 2)
            {
                var v = Math.Abs(below[x] - through[x]);
                if (isEdge) { edge += v; edges++; }
                else { inside += v; insides++; }
            }
        }

        // Above 1 means edges jump more than block interiors.
        return edges == 0 || inside == 0 ? 1 : (edge / edges) / (inside / insides);
    }

    /// <summary>Returns a NAL unit with an Annex-B start code in front.</summary>
    private static byte[] Coded(byte[] nal)
    {
        var result = new List<byte> { 0, 0, 0, 1 };
        result.AddRange(nal);
        return result.ToArray();
    }

    /// <summary>Returns the units from a keyframe on as Annex-B. It stops after the given number of pictures or at the first gap. Parameter sets and delimiters are left out.</summary>
    private static byte[] AnnexB(Window window, List<SliceUnit> units, int from, int pictures)
    {
        var result = new List<byte>();
        var kept = 0;

        for (int i = from; i < units.Count; i++)
        {
            var unit = units[i];

            if (i > from && units[i - 1].Offset + 4 + units[i - 1].Length != unit.Offset)
                break;

            // A slice whose first_mb_in_slice reads 0, including one that cannot be read, starts a
            // picture. The loop breaks when one more picture than asked begins.
            if (unit.Type is 1 or 5 && FirstMbOf(unit.Head) == 0 && ++kept > pictures)
                break;

            // Parameter sets and delimiters are dropped so the caller's own sets are the only ones
            // the decoder sees.
            if (unit.Type is not (7 or 8 or 9))
            {
                result.AddRange([0, 0, 0, 1]);
                result.AddRange(window.Bytes(unit.Offset + 4, (int)unit.Length));
            }
        }

        return result.ToArray();
    }
}
