namespace DataRecoveryPro.Core.Repair;

using DataRecoveryPro.Core.Diagnostics;
using DataRecoveryPro.Core.Scanning;

/// <summary>
/// Picks a damaged photo back up at its <b>own</b> picture.
///
/// A stretch that is unreadable or was overwritten has nothing left in it to bring back. Past it,
/// the photograph's own entropy-coded data usually still lies on the drive. It is found by
/// decoding from every bit boundary of the sectors after the damage.
///
/// Where that data belongs in the picture is found by matching it against the photograph's
/// thumbnail, calibrated over the surviving part of it from the head of the file
/// (<see cref="PhotoPicture.Calibration"/>). Each run is tried at every block position and placed
/// where it reproduces the thumbnail clearly better than anywhere else.
///
/// The blocks between the damage and that place are rebuilt from the thumbnail. From there on the
/// file is the camera's own data, byte for byte.
/// </summary>
internal static class PhotoResync
{
    private const int Sector = 512;
    /// <summary>How far past the end of the damage the photograph's picture is searched for, in bytes.</summary>
    private const int Reach = 64 * 1024;
    /// <summary>How many bit boundaries a stretch is decoded from at each sector.</summary>
    private const int BitTries = 64;
    /// <summary>How many blocks at the head of a run are left out when placing it, and decoded before the block lifted into the literal.</summary>
    private const int Settle = 8;
    /// <summary>How many blocks of a stretch are tried as its place in the picture.</summary>
    private const int Samples = 96;

    /// <summary>The note attached to a photograph repaired this way.</summary>
    public const string ResyncedNote = "Damaged Stretch Skipped, Picture Picked Up Again";

    internal sealed record Result(
        byte[] Literal,      // the literal that replaces the damaged stretch
        int KeepBytes,       // the file flows unchanged up to here
        int ResumeAt,        // ...then the literal, then the file flows again from here, byte for byte
        int Lost,            // blocks that were in the stretch, rebuilt from the thumbnail
        double Residual,     // the matched picture's error against its own thumbnail
        double Own);         // the surviving part's own error against the thumbnail

    /// <summary>
    /// Picks a damaged photograph back up where its own picture carries on. Returns where the file
    /// is cut, where it resumes and the literal between; or <see langword="null"/> when
    /// <paramref name="inspection"/> has no usable break, calibration or thumbnail, or no place is
    /// found.
    /// </summary>
    public static Result? Find(byte[] data, PhotoPicture.Inspection inspection, CancellationToken cancellation)
    {
        if (inspection is null
            ||
            inspection.Break is not { Truncated: false } stop
            ||
            inspection.Calibration is not { } match
            ||
            inspection.Thumbnail is not { } thumbnailWindow)
        {
            return null;
        }
        var frame = inspection.Frame;

        // Searched for through the rest of this photograph, short of its end marker.
        var end = data.Length;

        if (end >= 2 && data[^2] == 0xFF && data[^1] == 0xD9)
        {
            end -= 2;
        }

        // A photograph that breaks in its last stretch of data, or within its first row of
        // blocks, has no stretch left worth picking up again.
        if (end - stop.KeepBytes < 2048 || stop.CutMcu < frame.McusWide)
        {
            return null;
        }

        if (YccPicture.Decode(data.AsSpan(thumbnailWindow.Start, thumbnailWindow.Length).ToArray()) is not { } thumbnail)
        {
            return null;
        }

        // When the calibration has no residual, 8.0 stands in as the surviving part's own error.
        var own = match.Residual is double.NaN ? 8.0 : match.Residual;
        // The allowed error is at least 1.8 times the surviving part's own error and at least 6
        // above it. For example, an own error of 5 allows 11, and an own error of 10 allows 18.
        var place = Math.Max(1.8 * own, own + 6.0);
        
        // Bytes per block down the part of the picture already decoded.
        var rate = (double)(stop.KeepBytes - frame.ScanStart) / Math.Max(1, stop.CutMcu);
        // Three rows of blocks are decoded per try. This is enough to score a place and to confirm
        // that the bit boundary holds.
        var w = 3 * frame.McusWide;
        var decoder = new ScanDecoder(frame);
        var levels = new float[frame.Components.Length][];

        for (var i = 0; i < levels.Length; i++)
        {
            levels[i] = new float[w];
        }
        decoder.Levels = levels;

        // The search starts at the sector after the one the break falls in. It stops Reach bytes
        // past the break, or 1 KiB before the end marker.
        for (var at = stop.KeepBytes / Sector + 1;
            at * (long)Sector < Math.Min(end - 1024, stop.KeepBytes + Reach); at++)
        {
            cancellation.ThrowIfCancellationRequested();
            var sector = data.AsSpan(at * Sector, Sector);

            // A sector holding one repeated byte is blank or filled in, and carries no picture.
            if (sector.IndexOfAnyExcept(sector[0]) < 0)
            {
                continue;
            }
            for (var bit = 0; bit < BitTries; bit++)
            {
                if (Start(data, at * Sector, bit) is not { } begin)
                {
                    continue;
                }
                var state = begin;
                decoder.McuLimit = w;

                // A wrong boundary almost always breaks part-way down, so the whole span has to
                // decode before the placing is trusted.
                if (decoder.Run(data, end, ref state, new PhotoEdges(frame.McusWide, frame.BlocksPerMcu))
                    == ScanOutcome.Broken)
                {
                    continue;
                }
                
                if (state.Mcu < w)
                {
                    continue;
                }

                // The run's DC levels must be ordinary, not just its entropy coding.
                if (decoder.DcOutOfRange > w / 8)
                {
                    // Every later bit boundary of this sector is given up once one boundary
                    // decodes cleanly but with wrong DC levels. The search moves on to the next
                    // sector.
                    break;
                }

                // Only searched as far past the break as this many bytes of data could plausibly
                // have carried the picture, with a margin.
                var plausible = (long)at * Sector - stop.KeepBytes;
                var from = stop.CutMcu;
                // The span is the expected distance as blocks, doubled, plus two rows, and it
                // never runs past the last full run. For example, 20,000 bytes past the break at
                // 10 bytes per block gives 2,000 × 2 + 2 rows of blocks.
                var to = stop.CutMcu + (int)Math.Min(frame.McuCount - stop.CutMcu - w, plausible / Math.Max(rate, 1) * 2 + 2 * frame.McusWide);

                var (mcu, residual, next) = Place(frame, thumbnail, match, levels, from, to);

                // The run is rejected unless its error is under the limit and the best place
                // elsewhere is at least 25% worse. Otherwise the placing is ambiguous.
                if (mcu < 0 || residual > place || next < residual * 1.25)
                {
                    break;
                }
                return Build(data, frame, inspection, thumbnail, match, levels, begin, mcu, own, residual);
            }
        }
        return null;
    }

    /// <summary>
    /// The state with entropy-decoding at the <paramref name="bit"/>-th bit at or after
    /// <paramref name="at"/>, or <see langword="null"/> on a marker.
    /// </summary>
    private static ScanState? Start(byte[] data, int at, int bit)
    {
        // The bit offset may run past 8. It is folded into the byte position plus a bit within
        // that byte.
        at += bit / 8;
        bit %= 8;

        if (at + 1 >= data.Length)
        {
            return null;
        }
        var next = at + 1;

        if (data[at] == 0xFF)
        {
            // Only a stuffed 0xFF 0x00 counts as data. Any other byte after 0xFF is a marker, and
            // decoding cannot start there.
            if (data[at + 1] != 0x00)
            {
                return null;
            }
            next = at + 2;
        }

        // A zero stuffed after 0xFF is not data of its own.
        if (at > 0 && data[at - 1] == 0xFF && data[at] == 0x00)
        {
            return null;
        }
        return new ScanState
        {
            Pos = next,
            Bits = (ulong)data[at] << 56 << bit,
            Count = 8 - bit,
            Mcu = 0
        };
    }

    // ---------------------------------------------------------------- placing the scan

    /// <summary>
    /// The value a block decoded at <paramref name="mcu"/> would have if it continued the
    /// picture <paramref name="thumb"/> was made of.
    /// </summary>
    private static float Expected(JpegFrame frame, YccPicture thumb, PhotoPicture.Calibration c, int plane, int mcu)
    {
        var maxH = frame.Components.Max(k => k.H);
        var maxV = frame.Components.Max(k => k.V);

        // The sample is taken at the centre of the block, in full-resolution pixels. Each MCU
        // covers 8 × maxH pixels across and 8 × maxV pixels down.
        var x = (mcu % frame.McusWide + 0.5) * 8 * maxH;
        var y = (mcu / frame.McusWide + 0.5) * 8 * maxV;

        // The half-pixel shift maps the block centre onto thumbnail sample centres. The
        // thumbnail's placement window, gain and offset come from the calibration.
        return c.Gain[plane] * thumb.Sample(plane, c.X + x / frame.Width * c.W - 0.5, c.Y + y / frame.Height * c.H - 0.5)
            + c.Offset[plane];
    }

    /// <summary>
    /// Where <paramref name="levels"/> fits the picture <paramref name="thumb"/> was made of,
    /// searching only in <paramref name="from"/>..<paramref name="to"/>: the best start, its
    /// level, and the best level anywhere else — the picture has to fit clearly better than
    /// anywhere else, or it is not this one.
    /// </summary>
    private static (int Mcu, double Residual, double Next) Place(
        JpegFrame frame, YccPicture thumb, PhotoPicture.Calibration c, float[][] levels, int from, int to)
    {
        var width = levels[0].Length;

        // The first blocks of a run are left out, and the places are sampled over the rest of it.
        var indices = Enumerable.Range(0, Samples)
            .Select(i => Settle + (int)((long)i * (width - Settle - 1) / (Samples - 1)))
            .Distinct().ToArray();

        var scored = new List<(int Mcu, double Residual)>();
        var diff = new double[indices.Length];

        for (var mcu = from; mcu <= to && mcu + width <= frame.McuCount; mcu++)
        {
            for (var i = 0; i < indices.Length; i++)
            {
                diff[i] = Expected(frame, thumb, c, 0, mcu + indices[i]) - levels[0][indices[i]];
            }
            // A constant brightness offset between the run and the thumbnail is taken out before
            // scoring. Only the shape of the picture decides the place.
            var offset = Median(diff);
            var sum = 0.0;
            for (var i = 0; i < indices.Length; i++)
            {
                var e = diff[i] - offset;
                sum += e * e;
            }
            scored.Add((mcu, Math.Sqrt(sum / indices.Length)));
        }

        if (scored.Count == 0)
        {
            // An empty span makes every score the maximum, so the caller rejects the run.
            return (-1, double.MaxValue, double.MaxValue);
        }
        var best = scored.MinBy(s => s.Residual);

        // The best anywhere else, measuring only past the run's own reach: two places one block
        // either side of one another are not two pictures.
        var next = scored.Where(s => Math.Abs(s.Mcu - best.Mcu) > Math.Max(2, frame.McusWide / 16))
            .Select(s => s.Residual).DefaultIfEmpty(double.MaxValue).Min();

        return (best.Mcu, best.Residual, next);
    }

    private static double Median(double[] values)
    {
        var copy = (double[])values.Clone();
        Array.Sort(copy);
        // For an even count this takes the upper of the two middle values.
        return copy[copy.Length / 2];
    }

    // ---------------------------------------------------------------- the file's own data

    /// <summary>
    /// The literal for the damaged stretch: the blocks from the break up to the placed run rebuilt
    /// from the thumbnail, then the run's first block lifted whole out of the stream, nudged so the
    /// literal ends on the bit where the camera's own data carries on.
    /// </summary>
    private static Result? Build(
        byte[] data, JpegFrame frame, PhotoPicture.Inspection inspection, YccPicture thumb,
        PhotoPicture.Calibration c, float[][] levels, ScanState start, int at, double own, double residual)
    {
        var stop = inspection.Break;
        var components = frame.Components;
        var w = levels[0].Length;

        // How far each plane's DC level sits off the thumbnail over the run, in quantised steps.
        var dc = new int[components.Length];

        for (var ci = 0; ci < components.Length && ci < c.Gain.Length; ci++)
        {
            var diff = new double[w - Settle];

            for (var i = Settle; i < w; i++)
            {
                diff[i - Settle] = Expected(frame, thumb, c, ci, at + i) - levels[ci][i];
            }
            // Multiplying by 8 puts the level difference on the DC coefficient's scale, and
            // dividing by the plane's DC quantiser gives whole quantised steps. The median keeps a
            // few badly decoded blocks from moving the correction.
            dc[ci] = (int)Math.Round(Median(diff) * 8 / components[ci].Quant[0]);
        }

        // The first blocks of the run are decoded to reach the block lifted into the literal,
        // then that block itself, to find where the camera's data after it begins.
        var gain = new ScanDecoder(frame) { McuLimit = Settle };
        var state = start;

        // Decoding stops after exactly Settle blocks. That state is where the lifted block begins,
        // and anything short of it means the run does not decode as it did while placing.
        if (gain.Run(data, data.Length, ref state, new PhotoEdges(frame.McusWide, frame.BlocksPerMcu))
            == ScanOutcome.Broken || state.Mcu != Settle)
        {
            return null;
        }
        var check = state;
        gain.McuLimit = Settle + 1;

        // One more block marks where the lifted block ends. Everything after it is written
        // unchanged from the file.
        if (gain.Run(data, data.Length, ref check, new PhotoEdges(frame.McusWide, frame.BlocksPerMcu))
            == ScanOutcome.Broken || check.Mcu != Settle + 1)
        {
            return null;
        }

        // The lifted block is read back out of the stream, exactly as it decoded.
        var (literalStart, fill) = PhotoPicture.Boundary(data, state);
        var bits = new JpegBitReader(data, literalStart, data.Length);
        bits.Bits(fill);

        var heads = new List<(int Plane, short[] Block)>();
        var blockDc = new[] { state.Dc0, state.Dc1, state.Dc2, state.Dc3 };

        for (var plane = 0; plane < components.Length; plane++)
        {
            for (var k = 0; k < components[plane].H * components[plane].V; k++)
            {
                var block = new short[64];

                if (!JpegBlocks.Read(bits, components[plane], ref blockDc[plane], block))
                {
                    return null;
                }
                // The correction is applied only to the lifted block's DC. Later blocks code their
                // DC as a difference from this one, so the shift carries on down the run. The
                // clamp keeps the coefficient within the range that can be coded.
                block[0] = (short)Math.Clamp(block[0] + dc[plane], -2047, 2047);
                heads.Add((plane, block));
            }
        }

        var (resumeAt, tailFill) = PhotoPicture.Boundary(data, check);

        if (resumeAt >= data.Length)
        {
            return null;
        }

        var writer = new JpegBitWriter();

        // The bits of the decoded part that did not fill a whole byte.
        writer.Write(stop.PartialBits, stop.PartialCount);

        var written = new int[] { stop.CutState.Dc0, stop.CutState.Dc1, stop.CutState.Dc2, stop.CutState.Dc3 };
        var firstRow = at + Settle;

        // The lost blocks are rebuilt from the thumbnail, enhanced first unless it is already
        // large, with the placing scaled to it.
        var level = (long)thumb.Width * thumb.Height > 120_000
            ? thumb : PhotoEnhancer.Enhance(thumb) ?? thumb;
        var neighbourhood = (double)level.Width / thumb.Width;
        // The calibration window is scaled by the enhanced thumbnail's size ratio, so it still
        // covers the same area.
        var scaled = c with
        {
            X = c.X * neighbourhood,
            Y = c.Y * neighbourhood,
            W = c.W * neighbourhood,
            H = c.H * neighbourhood
        };
        PhotoPicture.Blocks(writer, frame, level, stop.CutMcu, written, scaled, firstRow);

        // The lifted block follows, laid out so the literal ends on the bit the camera's data
        // resumes at.
        var after = writer.BitLength;
        // The pad is the bit offset the lifted block must add so the literal ends tailFill bits
        // into a byte. The double modulo keeps it in 0..7 even when tailFill is less than after %
        // 8. For example, tailFill 3 and after % 8 of 5 gives a pad of 6.
        var pad = (int)(((tailFill - after % 8) % 8 + 8) % 8);
        var shape = Padding(components, heads, written, pad);

        if (shape is null)
        {
            return null;
        }

        foreach (var head in shape)
        {
            written[head.Plane] = PhotoPicture.WholeBlock(writer, components[head.Plane], written[head.Plane], head.Block);
        }

        // Even after padding, the writer must stand exactly on the resume bit. Otherwise the
        // camera's data that follows would be read shifted, so the rebuild is refused.
        if (writer.Pending != tailFill)
        {
            return null;
        }

        byte[] bytes;
        int resume;

        if (tailFill == 0)
        {
            bytes = writer.FinishInto(0);
            resume = resumeAt;
        }
        else
        {
            // When the literal ends part-way into a byte, that byte is shared with the camera's
            // data. It is filled out with the original byte, and the file resumes after it.
            bytes = writer.FinishInto(data[resumeAt]);
            // A 0xFF in the stream is followed by a stuffed zero, so resuming after it skips both
            // bytes.
            resume = data[resumeAt] == 0xFF ? resumeAt + 2 : resumeAt + 1;
        }

        return new Result(
            bytes,
            stop.KeepBytes,
            resume,
            firstRow - stop.CutMcu,
            residual,
            own);
    }

    /// <summary>
    /// The lifted blocks with at most two zero high-frequency coefficients set to ±1, so that
    /// written after <paramref name="dc"/> they end <paramref name="want"/> bits into a byte; or
    /// <see langword="null"/> when no such layout is found.
    /// </summary>
    private static List<(int Plane, short[] Block)>? Padding(
        JpegComponent[] components, List<(int Plane, short[] Block)> blocks, int[] dc, int want)
    {
        long Bits(List<(int Plane, short[] Block)> set)
        {
            var test = new JpegBitWriter();
            var test2 = dc.ToArray();

            foreach (var head in set)
            {
                test2[head.Plane] = PhotoPicture.WholeBlock(test, components[head.Plane], test2[head.Plane], head.Block);
            }
            return test.BitLength;
        }

        long Fill(List<(int Plane, short[] Block)> set) => Bits(set) % 8;

        List<(int Plane, short[] Block)> Layout((int Block, int Index, short Level)[] edits)
        {
            var shaped = blocks.Select(b => (b.Plane, Block: (short[])b.Block.Clone())).ToList();

            foreach (var (j, i, level) in edits)
            {
                shaped[j].Block[i] = level;
            }
            return shaped;
        }

        if (Fill(blocks) == want)
        {
            return blocks;
        }
        var candidates = new List<(int Block, int Index, short Level)>();

        for (var j = 0; j < blocks.Count; j++)
        {
            // Only zero coefficients in the last 16 zig-zag positions are changed, so the visible
            // change stays in the finest detail.
            for (var k = 63; k >= 48; k--)
            {
                var index = JpegFrame.ZigZag[k];

                if (blocks[j].Block[index] != 0)
                {
                    continue;
                }
                candidates.Add((j, index, 1));
                candidates.Add((j, index, -1));
            }
        }
        var moves = new Dictionary<long, (int Block, int Index, short Level)>();

        foreach (var move in candidates)
        {
            var shape = Layout([move]);

            if (Fill(shape) == want)
            {
                return shape;
            }
            // Each move's change in bit length is kept, first found per change. A pair is then
            // tried only when the two changes add up to the wanted fill.
            moves.TryAdd(Bits(shape) - Bits(blocks), move);
        }
        var zero = Bits(blocks);

        foreach (var (first, one) in moves)
        {
            foreach (var (second, two) in moves)
            {
                // The same coefficient cannot be changed twice in one pair.
                if (one.Block == two.Block && one.Index == two.Index || (zero + first + second) % 8 != want)
                {
                    continue;
                }
                var shape = Layout([one, two]);

                if (Fill(shape) == want)
                {
                    return shape;
                }
            }
        }
        return null;
    }

    // ---------------------------------------------------------------- the rebuilt stream

    /// <summary>
    /// The rebuilt photograph as a <see cref="RecoverableFile"/>: the surviving data flows
    /// unchanged up to where the damage starts, the literal replaces the damaged stretch, and the
    /// original flows again from where the picture carries on. The result is checked to decode to
    /// its end first — a rebuild that does not, or whose DC levels run out of range, is refused.
    /// </summary>
    public static RecoverableFile? Resynced(
        RecoverableFile photo, byte[] data, PhotoPicture.Inspection inspection, Result found, Func<int> nextId)
    {
        // The whole repaired file is assembled in memory and decoded from the scan start, so a
        // rebuild is accepted only if it decodes to its end.
        var test = data.AsSpan(0, found.KeepBytes).ToArray()
            .Concat(found.Literal)
            .Concat(data.AsSpan(found.ResumeAt).ToArray()).ToArray();
        
        var frame = inspection.Frame;
        
        var state = new ScanState { Pos = frame.ScanStart };
        var decoder = new ScanDecoder(frame);
        var outcome = decoder.Run(test, test.Length, ref state, new PhotoEdges(frame.McusWide, frame.BlocksPerMcu));

        // About one block in a thousand is allowed a DC level out of range.
        if (outcome != ScanOutcome.Complete || decoder.DcOutOfRange > frame.McuCount / 1000)
        {
            return null;
        }

        // The repaired file reads the photograph's own sectors either side of the literal.
        var keep = Slice(photo, 0, found.KeepBytes);
        var rest = Slice(photo, found.ResumeAt, data.Length - found.ResumeAt);
        var share = (double)found.Lost / inspection.Frame.McuCount;

        AuditLog.Info("repair",
            $"Photo '{photo.Name}' at byte {photo.DataOffset:N0}: damaged from byte {found.KeepBytes:N0}; " +
            $"its own picture picked up again at byte {found.ResumeAt:N0}, {found.Lost:N0} blocks lost in between " +
            $"({share:P1}) rebuilt from its thumbnail.");

        return photo with
        {
            Id = nextId(),
            Name = VideoRebuilder.RepairedName(photo.Name),
            SizeInBytes = found.KeepBytes + found.Literal.Length + (data.Length - found.ResumeAt),
            Extents = [.. keep, DataExtent.Literal(0, found.Literal.Length), .. rest],
            Literals = [found.Literal],
            RecipeLiterals = [],
            IsDamaged = false,
            Confidence = share <= 0.02 ? RecoveryConfidence.Excellent : RecoveryConfidence.Good,
            RepairNote = ResyncedNote,
            ConfidenceReasons =
            [
                $"This photo is damaged at byte {found.KeepBytes:N0}, {inspection.Share:P0} of the way down its picture: " +
                $"a stretch there is not its picture " +
                $"(an unreadable or overwritten sector, or damaged bits), and from there on it showed shifted and in the wrong colours.",

                "Repaired: its own picture carries on after the damage. It was picked up again at byte " +
                $"{found.ResumeAt:N0}, placed by matching the photo's " +
                "thumbnail, and its brightness and colour put right; from there to the end the photo is its own data " +
                "exactly as the camera wrote it, at full quality.",

                found.Lost == 0
                    ? "No blocks were lost."
                    : $"{found.Lost:N0} blocks ({share:P1} of the picture) were in the damaged stretch; " +
                      "they are rebuilt from the thumbnail, so that band is softer.",

                $"{inspection.Frame.Width:N0} × {inspection.Frame.Height:N0} pixels.",

                $"Found at byte {photo.DataOffset:N0} (0x{photo.DataOffset:X}) of the drive."
            ]
        };
    }

    /// <summary>The extents covering <paramref name="length"/> bytes starting <paramref name="from"/> bytes into <paramref name="file"/>.</summary>
    private static List<DataExtent> Slice(RecoverableFile file, long from, long length)
    {
        // A file with no extents is treated as one contiguous stretch at its data offset.
        var extents = file.Extents.Count > 0 ? file.Extents
            : [new DataExtent(file.DataOffset, file.SizeInBytes)];

        var slices = new List<DataExtent>();

        foreach (var extent in extents)
        {
            if (length <= 0)
            {
                break;
            }

            if (from >= extent.Length)
            {
                from -= extent.Length;
                continue;
            }
            var take = Math.Min(extent.Length - from, length);
            // Literal and hole extents carry no drive offset, so they are only shortened. Drive
            // extents have their offset moved by the skipped bytes.
            slices.Add(extent.IsLiteral || extent.IsHole
                ? extent with { Length = take }
                : new DataExtent(extent.Offset + from, take));
            length -= take;
            from = 0;
        }
        return slices;
    }
}
