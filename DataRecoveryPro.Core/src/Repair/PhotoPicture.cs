using System.Buffers.Binary;

namespace DataRecoveryPro.Core.Repair;

/// <summary>
/// Looks at a baseline JPEG's own picture: how far down it is the photograph's own data (the
/// <see cref="Break"/> where it stops decoding, runs out, or its blocks stop joining up with the
/// ones above them), how its embedded thumbnail or a preview maps onto it
/// (<see cref="Calibration"/>), and writes entropy-coded blocks back from such a small picture,
/// including as a compact recipe that is expanded only when the file is written.
/// </summary>
internal static class PhotoPicture
{
    /// <summary>Marks a literal as a recipe rather than bytes to write.</summary>
    private static ReadOnlySpan<byte> RecipeMagic => "DRP-PHOTO-RECIPE1"u8;

    /// <summary>
    /// Where a photograph stops being its own picture.
    /// </summary>
    /// <param name="Truncated">Whether its data simply ends there, rather than going wrong.</param>
    /// <param name="KeepBytes">The bytes before the break's byte, kept as they are.</param>
    /// <param name="CutMcu">The first MCU that is not the photograph's own.</param>
    /// <param name="CutState">The decoder frozen at <paramref name="CutMcu"/>.</param>
    /// <param name="PartialBits">The bits of the byte at <paramref name="KeepBytes"/> already used, right-aligned.</param>
    /// <param name="PartialCount">How many bits of that byte are used.</param>
    /// <param name="BadSector">The 512-byte sector of the file the break falls in.</param>
    /// <param name="Evidence">What shows the break, as a clause of a sentence.</param>
    internal sealed record Break(
        bool Truncated,
        int KeepBytes,
        int CutMcu,
        ScanState CutState,
        int PartialBits,
        int PartialCount,
        long BadSector,
        string Evidence);

    /// <summary>
    /// How a small picture maps onto the photograph: the window of it (in its own pixels) that
    /// covers the whole photograph, and the gain and offset per plane that bring its levels to the
    /// photograph's, with how well the two agree over the photograph's own part.
    /// </summary>
    internal sealed record Calibration(
        double X,
        double Y,
        double W,
        double H,
        float[] Gain,
        float[] Offset,
        double Residual,
        double Correlation);

    /// <summary>What one look at a photograph found.</summary>
    internal sealed class Inspection
    {
        public required JpegFrame Frame { get; init; }

        /// <summary>Where the photograph stops being its own; null when it is whole.</summary>
        public Break? Break { get; init; }

        /// <summary>How the thumbnail or preview maps onto it; null without one.</summary>
        public Calibration? Calibration { get; init; }

        /// <summary>Where the embedded thumbnail lies in the file.</summary>
        public (int Start, int Length)? Thumbnail { get; init; }

        /// <summary>The share of the picture's MCUs that are its own.</summary>
        public double Share { get; init; }
    }

    /// <summary>Inspects a photograph against its own embedded thumbnail.</summary>
    public static Inspection? Inspect(byte[] data, CancellationToken cancellation)
        => Inspect(data, null, cancellation);

    /// <summary>
    /// Inspects a photograph, calibrating <paramref name="picture"/> onto it, or its embedded
    /// thumbnail when none is given. Null when the bytes are not a baseline JPEG.
    /// </summary>
    public static Inspection? Inspect(byte[] data, YccPicture? picture, CancellationToken cancellation)
    {
        if (JpegFrame.Parse(data) is not { } frame)
            return null;

        var levels = new float[frame.Components.Length][];
        for (var i = 0; i < levels.Length; i++)
            levels[i] = new float[frame.McuCount];
        var decoder = new ScanDecoder(frame) { Levels = levels };
        var edges = new PhotoEdges(frame.McusWide, frame.BlocksPerMcu);
        var state = new ScanState { Pos = frame.ScanStart };

        // The picture is decoded a row of MCUs at a time, keeping each row's edge score and the
        // state it starts from.
        var rows = new List<(ScanState Start, double Score, int Edges)>();
        var outcome = ScanOutcome.NeedMore;
        for (var row = 0; row < frame.McusHigh; row++)
        {
            cancellation.ThrowIfCancellationRequested();
            var start = state;
            decoder.McuLimit = (row + 1) * frame.McusWide;
            outcome = decoder.Run(data, data.Length, ref state, edges);
            rows.Add((start, decoder.Edges > 0 ? decoder.Mismatch / decoder.Edges : 0, decoder.Edges));
            if (outcome == ScanOutcome.Broken || state.Mcu < decoder.McuLimit && outcome != ScanOutcome.Complete)
                break;
        }

        Break? found = null;
        var mismatchRow = MismatchBreak(rows);
        if (mismatchRow is { } r && r * frame.McusWide < state.Mcu)
        {
            var cut = rows[r].Start;
            found = Made(data, cut, truncated: false, "its blocks stop joining up with the ones above them, as another picture's data does");
        }
        else if (state.Mcu < frame.McuCount)
        {
            var (at, _) = Boundary(data, state);
            var truncated = outcome != ScanOutcome.Broken || EndsAt(data, at);
            found = Made(data, state, truncated, truncated
                ? "its picture data ends"
                : "its data stops decoding as picture data");
        }

        var thumbnail = ExifThumbnail.Find(data) is { } t ? (t.Offset, t.Length) : ((int, int)?)null;
        var small = picture;
        if (small is null && thumbnail is { } window)
        {
            try
            {
                small = YccPicture.Decode(data.AsSpan(window.Item1, window.Item2).ToArray());
            }
            catch (Exception e) when (e is IndexOutOfRangeException or ArgumentException)
            {
                small = null;
            }
        }

        var own = found?.CutMcu ?? frame.McuCount;
        var calibration = small is not null ? Calibrate(frame, levels, own, small) : null;
        return new Inspection
        {
            Frame = frame,
            Break = found,
            Calibration = calibration,
            Thumbnail = thumbnail,
            Share = (double)own / frame.McuCount,
        };
    }

    // The first row whose edges join far worse than the rows above: and the row after it too, or
    // so much worse that one row is proof enough.
    private static int? MismatchBreak(List<(ScanState Start, double Score, int Edges)> rows)
    {
        var scored = new List<double>();
        for (var r = 1; r < rows.Count; r++)
        {
            if (rows[r].Edges < 8)
                continue;
            if (scored.Count >= 2)
            {
                var typical = scored.Order().ElementAt(scored.Count / 2);
                var limit = Math.Max(3 * typical, typical + 10);
                var next = r + 1 < rows.Count && rows[r + 1].Edges >= 8 ? rows[r + 1].Score : rows[r].Score;
                if (rows[r].Score > limit && (next > limit || rows[r].Score > 3 * limit))
                    return r;
            }

            scored.Add(rows[r].Score);
        }

        return null;
    }

    // Whether the picture data simply ends at the given byte: the end of the bytes, or the end
    // marker, comes within a few bytes of it.
    private static bool EndsAt(byte[] data, int at)
    {
        const int Near = 16;
        for (var p = Math.Max(0, at); p + 1 < data.Length && p <= at + Near; p++)
        {
            if (data[p] != 0xFF || data[p + 1] == 0x00 || data[p + 1] == 0xFF)
                continue;
            return data[p + 1] == 0xD9;
        }

        return data.Length - at <= Near;
    }

    private static Break Made(byte[] data, ScanState cut, bool truncated, string evidence)
    {
        var (keep, fill) = Boundary(data, cut);
        var partial = fill == 0 || keep >= data.Length ? 0 : data[keep] >> (8 - fill);
        return new Break(truncated, keep, cut.Mcu, cut, partial, fill, keep / 512, evidence);
    }

    /// <summary>
    /// Where the next bit a frozen decoder will read lies: the byte it is in, and how many bits of
    /// that byte are already used.
    /// </summary>
    public static (int Start, int Fill) Boundary(byte[] data, ScanState state)
    {
        var held = (state.Count + 7) / 8;
        var at = state.Pos;
        for (var k = 0; k < held && at > 0; k++)
        {
            at--;
            // A stuffed zero belongs to the 0xFF before it.
            if (at > 0 && data[at] == 0x00 && data[at - 1] == 0xFF)
                at--;
        }

        return (at, (8 - state.Count % 8) % 8);
    }

    /// <summary>
    /// The calibration of <paramref name="small"/> onto the photograph, fitted over its first
    /// <paramref name="own"/> MCUs; null when fewer than a row of them are its own.
    /// </summary>
    private static Calibration? Calibrate(JpegFrame frame, float[][] levels, int own, YccPicture small)
    {
        if (own < Math.Max(frame.McusWide, 20))
            return null;

        // The window of the small picture the photograph fills: the whole picture when the shapes
        // agree, centred inside black bars where they do not.
        double shape = (double)frame.Width / frame.Height, smallShape = (double)small.Width / small.Height;
        double x = 0, y = 0, w = small.Width, h = small.Height;
        if (smallShape > shape * 1.01)
        {
            w = small.Height * shape;
            x = (small.Width - w) / 2;
        }
        else if (smallShape < shape / 1.01)
        {
            h = small.Width / shape;
            y = (small.Height - h) / 2;
        }

        var maxH = frame.Components.Max(k => k.H);
        var maxV = frame.Components.Max(k => k.V);
        var planes = Math.Min(levels.Length, small.Planes.Length);
        var gain = new float[levels.Length];
        var offset = new float[levels.Length];
        double residual = double.NaN, correlation = 0;
        for (var plane = 0; plane < levels.Length; plane++)
        {
            gain[plane] = 1;
            if (plane >= planes)
                continue;

            double sx = 0, sy = 0, sxx = 0, sxy = 0, syy = 0;
            var samples = new (double Small, double Own)[own];
            for (var mcu = 0; mcu < own; mcu++)
            {
                var px = (mcu % frame.McusWide + 0.5) * 8 * maxH;
                var py = (mcu / frame.McusWide + 0.5) * 8 * maxV;
                double s = small.Sample(plane, x + px / frame.Width * w - 0.5, y + py / frame.Height * h - 0.5);
                double o = levels[plane][mcu];
                samples[mcu] = (s, o);
                sx += s; sy += o; sxx += s * s; sxy += s * o; syy += o * o;
            }

            var n = (double)own;
            var varS = sxx - sx * sx / n;
            var varO = syy - sy * sy / n;
            var cov = sxy - sx * sy / n;
            gain[plane] = (float)(varS > 1e-6 ? cov / varS : 1);
            offset[plane] = (float)((sy - gain[plane] * sx) / n);

            if (plane == 0)
            {
                correlation = varS > 1e-6 && varO > 1e-6 ? cov / Math.Sqrt(varS * varO) : 0;
                var sum = 0.0;
                foreach (var (s, o) in samples)
                    sum += Math.Abs(gain[0] * s + offset[0] - o);
                residual = sum / n;
            }
        }

        return new Calibration(x, y, w, h, gain, offset, residual, correlation);
    }

    /// <summary>
    /// Writes MCUs <paramref name="from"/> up to <paramref name="to"/> from <paramref name="picture"/>
    /// placed by <paramref name="c"/>, each block coded with the frame's own tables after the DC
    /// predictors in <paramref name="dc"/>, which are left at the last block written.
    /// </summary>
    public static void Blocks(JpegBitWriter writer, JpegFrame frame, YccPicture picture, int from, int[] dc, Calibration c, int to)
    {
        var components = frame.Components;
        var maxH = components.Max(k => k.H);
        var maxV = components.Max(k => k.V);
        Span<float> pixels = stackalloc float[64];
        var block = new short[64];
        for (var mcu = Math.Max(0, from); mcu < Math.Min(to, frame.McuCount); mcu++)
        {
            var mcuX = mcu % frame.McusWide * 8 * maxH;
            var mcuY = mcu / frame.McusWide * 8 * maxV;
            for (var plane = 0; plane < components.Length; plane++)
            {
                var component = components[plane];
                var sx = (double)maxH / component.H;
                var sy = (double)maxV / component.V;
                var g = plane < c.Gain.Length ? c.Gain[plane] : 1;
                var o = plane < c.Offset.Length ? c.Offset[plane] : 0;
                for (var by = 0; by < component.V; by++)
                {
                    for (var bx = 0; bx < component.H; bx++)
                    {
                        for (var yy = 0; yy < 8; yy++)
                        {
                            for (var xx = 0; xx < 8; xx++)
                            {
                                // The centre of this sample, in full-resolution pixels.
                                var px = mcuX + (bx * 8 + xx + 0.5) * sx;
                                var py = mcuY + (by * 8 + yy + 0.5) * sy;
                                var value = plane < picture.Planes.Length
                                    ? g * picture.SampleCubic(plane, c.X + px / frame.Width * c.W - 0.5, c.Y + py / frame.Height * c.H - 0.5) + o
                                    : 128;
                                pixels[yy * 8 + xx] = (float)Math.Clamp(value, 0, 255);
                            }
                        }

                        JpegBlocks.Coefficients(pixels, component.Quant, block);
                        dc[plane] = WholeBlock(writer, component, dc[plane], block);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Writes one block, its DC coded as the difference from <paramref name="dc"/>, and returns the
    /// DC that was written. A value whose size class the frame's tables cannot code is brought
    /// down to the largest they can.
    /// </summary>
    public static int WholeBlock(JpegBitWriter writer, JpegComponent component, int dc, short[] block)
    {
        var diff = block[0] - dc;
        var size = SizeOf(diff);
        while (size > 0 && component.Dc.EncodeLength[size] == 0)
        {
            size--;
            diff = diff > 0 ? (1 << size) - 1 : -((1 << size) - 1);
        }

        writer.Write(component.Dc.EncodeCode[size], component.Dc.EncodeLength[size]);
        writer.Write(Bits(diff, size), size);
        var written = dc + diff;

        var run = 0;
        for (var k = 1; k < 64; k++)
        {
            int value = block[JpegFrame.ZigZag[k]];
            if (value == 0)
            {
                run++;
                continue;
            }

            while (run > 15)
            {
                writer.Write(component.Ac.EncodeCode[0xF0], component.Ac.EncodeLength[0xF0]);
                run -= 16;
            }

            var magnitude = SizeOf(value);
            while (magnitude > 0 && component.Ac.EncodeLength[(run << 4) | magnitude] == 0)
            {
                magnitude--;
                value = value > 0 ? (1 << magnitude) - 1 : -((1 << magnitude) - 1);
            }

            if (magnitude == 0)
            {
                run++;
                continue;
            }

            var symbol = (run << 4) | magnitude;
            writer.Write(component.Ac.EncodeCode[symbol], component.Ac.EncodeLength[symbol]);
            writer.Write(Bits(value, magnitude), magnitude);
            run = 0;
        }

        if (run > 0)
            writer.Write(component.Ac.EncodeCode[0x00], component.Ac.EncodeLength[0x00]);
        return written;
    }

    // The size class of a coefficient: the bits its magnitude needs.
    private static int SizeOf(int value)
    {
        var magnitude = Math.Abs(value);
        var size = 0;
        while (magnitude > 0)
        {
            size++;
            magnitude >>= 1;
        }

        return size;
    }

    // The bits a coefficient is written with: itself when positive, else its ones' complement.
    private static int Bits(int value, int size) => value >= 0 ? value : value + (1 << size) - 1;

    /// <summary>
    /// A recipe for the photograph's lost part: the head it is coded with, where its own picture
    /// stops, and the preview with its calibration. <see cref="Expand"/> makes the bytes from it.
    /// </summary>
    public static byte[] RecipeFromPreview(byte[] data, Inspection inspection, byte[] previewBytes)
    {
        var cut = inspection.Break ?? throw new ArgumentException("The photograph has no break.", nameof(inspection));
        var c = inspection.Calibration ?? throw new ArgumentException("The preview is not calibrated.", nameof(inspection));
        var head = data.AsSpan(0, inspection.Frame.ScanStart);

        using var stream = new MemoryStream();
        using var w = new BinaryWriter(stream);
        w.Write(RecipeMagic);
        w.Write(head.Length);
        w.Write(head);
        w.Write(cut.CutMcu);
        w.Write(cut.CutState.Dc0);
        w.Write(cut.CutState.Dc1);
        w.Write(cut.CutState.Dc2);
        w.Write(cut.CutState.Dc3);
        w.Write(cut.PartialBits);
        w.Write(cut.PartialCount);
        w.Write(c.X);
        w.Write(c.Y);
        w.Write(c.W);
        w.Write(c.H);
        w.Write(c.Gain.Length);
        foreach (var g in c.Gain)
            w.Write(g);
        foreach (var o in c.Offset)
            w.Write(o);
        w.Write(previewBytes.Length);
        w.Write(previewBytes);
        w.Flush();
        return stream.ToArray();
    }

    /// <summary>Whether a literal is a recipe made by <see cref="RecipeFromPreview"/>.</summary>
    public static bool IsRecipe(byte[] literal) => literal.AsSpan().StartsWith(RecipeMagic);

    /// <summary>
    /// The bytes a recipe stands for: the partial byte at the break, every lost MCU written from
    /// the preview, and the end-of-image marker.
    /// </summary>
    public static byte[] Expand(byte[] recipe)
    {
        using var r = new BinaryReader(new MemoryStream(recipe));
        r.ReadBytes(RecipeMagic.Length);
        var head = r.ReadBytes(r.ReadInt32());
        var cutMcu = r.ReadInt32();
        int[] dc = [r.ReadInt32(), r.ReadInt32(), r.ReadInt32(), r.ReadInt32()];
        var partialBits = r.ReadInt32();
        var partialCount = r.ReadInt32();
        double x = r.ReadDouble(), y = r.ReadDouble(), w = r.ReadDouble(), h = r.ReadDouble();
        var planes = r.ReadInt32();
        var gain = new float[planes];
        var offset = new float[planes];
        for (var i = 0; i < planes; i++)
            gain[i] = r.ReadSingle();
        for (var i = 0; i < planes; i++)
            offset[i] = r.ReadSingle();
        var preview = r.ReadBytes(r.ReadInt32());

        // The head ends where the scan starts, so an end marker is put after it for the parse.
        var frame = JpegFrame.Parse([.. head, 0xFF, 0xD9])
                    ?? throw new InvalidDataException("The recipe's head is not a baseline JPEG.");
        var picture = YccPicture.Decode(preview)
                      ?? throw new InvalidDataException("The recipe's preview does not decode.");

        var writer = new JpegBitWriter();
        writer.Write(partialBits, partialCount);
        Blocks(writer, frame, picture, cutMcu, dc, new Calibration(x, y, w, h, gain, offset, double.NaN, 0), frame.McuCount);
        return writer.Finish();
    }
}
