namespace DataRecoveryPro.Core.Repair;

using DataRecoveryPro.Core.Devices;
using DataRecoveryPro.Core.Diagnostics;
using DataRecoveryPro.Core.Scanning;

// Repairs QuickTime and MP4 videos whose frames are partly gone from the drive. It checks
// the frames against what the index says and rewrites the index to the frames that are
// still there.
public static partial class VideoRebuilder
{
    /// <summary>
    /// Leaves the whole picture frames found here, in the order they were found.
    /// </summary>
    static List<Frame> Whole(List<Frame> frames, H26xStream.SpsInfo? sps)
    {
        var line = new Continuity(sps);
        for (int i = 0; i < frames.Count; i++)
        {
            int? kept = line.Add(frames[i]);
            if (kept is { } cut)
            {
                // The first cut frames are kept. When Add never returns a cut, the list passed in
                // is returned itself, not a copy.
                return frames.Slice(0, cut);
            }
        }
        return frames;
    }

    /// <summary>
    /// Whether the declared length of the unit at <paramref name="pos"/> runs over what are
    /// really further units.
    /// </summary>
    /// <remarks>
    /// A length is only questioned when it is over <see cref="SwallowCheckBytes"/> and no
    /// unit follows where it ends. Up to <see cref="SwallowLookBytes"/> inside it, a chain
    /// of three units, each beginning where the one before ends, is looked for.
    /// </remarks>
    static bool Swallows(Window window, long pos, long length, long end, VideoCodec codec, int lengthSize, CancellationToken cancellation)
    {
        long after = pos + lengthSize + length;
        // A length is taken as it stands when it is small, when it ends too close to end to hold
        // another unit, or when a valid unit follows it.
        if (length <= SwallowCheckBytes || after + lengthSize + 2 > end || TryNal(window, after, end, codec, lengthSize, out _))
        {
            return false;
        }
        long horizon = Math.Min(after, pos + lengthSize + SwallowLookBytes);
        // The scan starts one byte past the unit's own length field, so the unit itself is never
        // matched.
        for (long at = pos + lengthSize + 1; at + lengthSize + 3 < horizon; at++)
        {
            // Checks for cancellation once every 65,536 bytes scanned.
            if (((at - pos) & 0xFFFF) == 0)
            {
                cancellation.ThrowIfCancellationRequested();
            }
            if (TryNal(window, at, end, codec, lengthSize, out long ahead))
            {
                long beyond = at + lengthSize + ahead;
                // The first two links must both end inside the questioned unit; the third only has
                // to fit before end.
                if (beyond + lengthSize + 2 <= after && TryNal(window, beyond, end, codec, lengthSize, out long further))
                {
                    long where = beyond + lengthSize + further;
                    if (where + lengthSize + 2 <= end && TryNal(window, where, end, codec, lengthSize, out _))
                    {
                        return true;
                    }
                }
            }
        }
        return false;
    }

    static bool TryNal(Window window, long pos, long end, VideoCodec codec, int lengthSize, out long length)
    {
        length = 0;
        // Reads the length field plus up to three header bytes. At least the field and two bytes
        // must come back, since an H.265 unit header is two bytes long.
        ReadOnlySpan<byte> data = window.Span(pos, lengthSize + 3, out int at);
        if (data.Length - at < lengthSize + 2)
        {
            return false;
        }
        for (int i = 0; i < lengthSize; i++)
        {
            // The length field is big-endian, e.g. bytes 00 00 01 2C in a 4-byte field give 300.
            length = (length << 8) | data[at + i];
        }
        // Lengths below 2 or above 32 MiB, or lengths running past end, are rejected before the
        // header is looked at.
        if (length < 2 || length > (1 << 25) || pos + lengthSize + length > end)
        {
            return false;
        }
        return H26xStream.ValidHeader(data, at + lengthSize, codec);
    }

    /// <summary>Whether <paramref name="at"/> is the run start or lies in [<paramref name="from"/>, <paramref name="to"/>).</summary>
    static bool InAny(long at, long runAt, long from, long to) => at == runAt || (at >= from && at < to);

    /// <summary>
    /// Whether a chain of three units, each starting where the one before ends, begins anywhere
    /// from <paramref name="from"/> up to <paramref name="to"/>: real units that a longer
    /// declared length would run over.
    /// </summary>
    static bool Run(long from, long to, Window window, long end, VideoCodec codec, int lengthSize)
    {
        for (long at = from; at + lengthSize + 2 < to; at++)
        {
            if (!TryNal(window, at, end, codec, lengthSize, out long first))
            {
                continue;
            }
            long second = at + lengthSize + first;
            if (second + lengthSize + 2 > end || !TryNal(window, second, end, codec, lengthSize, out long next))
            {
                continue;
            }
            long third = second + lengthSize + next;
            if (third + lengthSize + 2 <= end && TryNal(window, third, end, codec, lengthSize, out _))
            {
                return true;
            }
        }
        return false;
    }

    static long Resync(Window window, long from, long limit, long end, VideoCodec codec, int lengthSize)
    {
        long runAt = -1, clearFrom = -1, clearTo = -1;
        for (long at = from; at + lengthSize + 3 < limit; at++)
        {
            if (InAny(at, runAt, clearFrom, clearTo))
            {
                continue;
            }
            bool clear;
            (runAt, clearFrom, clearTo, clear) = window.Need(at, lengthSize + 3, limit);
            if (!clear)
            {
                continue;
            }
            if (!TryNal(window, at, end, codec, lengthSize, out long length))
            {
                continue;
            }
            long next = at + lengthSize + length;
            // A candidate whose declared length lands on another valid unit, or leaves too little
            // room for one before end, is accepted at once.
            if (next + lengthSize + 2 > end || TryNal(window, next, end, codec, lengthSize, out _))
            {
                return at;
            }
            // Otherwise the candidate is accepted only when Run returns false for the bytes from
            // the next one up to its declared end, capped at 262,144 bytes past it.
            if (!Run(at + 1, Math.Min(next, at + 262144), window, end, codec, lengthSize))
            {
                return at;
            }
        }
        return -1;
    }

    /// <summary>
    /// A QuickTime movie box with a single video track that describes the given frames,
    /// built from the stream's own timescale, size and sample description.
    /// </summary>
    static byte[] VideoOnlyMovie(Reference stream, IReadOnlyList<Mp4Boxes.Sample> samples)
    {
        uint timescale = stream.MediaTimescale;
        // The durations are summed and clamped, since version 0 headers hold 32-bit durations.
        uint duration = (uint) Math.Min(samples.Sum(sample => sample.Duration), uint.MaxValue);
        // The movie timescale is the media timescale, so the same duration serves the movie, track
        // and media headers. The next track ID is 2 because the only track is 1.
        byte[] mvhd = Mp4Boxes.MakeFull("mvhd", 0, 0, Mp4Boxes.U32(0), Mp4Boxes.U32(0), Mp4Boxes.U32(timescale), Mp4Boxes.U32(duration), Mp4Boxes.U32(0x00010000), Mp4Boxes.U16(0x0100), new byte[10], Mp4Boxes.UnityMatrix(), new byte[24], Mp4Boxes.U32(2));
        // Flags 3 mark the track as enabled and in the movie. Width and height are 16.16 fixed
        // point, e.g. 1920 becomes 0x07800000.
        byte[] tkhd = Mp4Boxes.MakeFull("tkhd", 0, 3, Mp4Boxes.U32(0), Mp4Boxes.U32(0), Mp4Boxes.U32(1), Mp4Boxes.U32(0), Mp4Boxes.U32(duration), new byte[8], Mp4Boxes.U16(0), Mp4Boxes.U16(0), Mp4Boxes.U16(0), Mp4Boxes.U16(0), Mp4Boxes.UnityMatrix(), Mp4Boxes.U32((uint) (stream.Width << 16)), Mp4Boxes.U32((uint) (stream.Height << 16)));
        byte[] mdhd = Mp4Boxes.MakeFull("mdhd", 0, 0, Mp4Boxes.U32(0), Mp4Boxes.U32(0), Mp4Boxes.U32(stream.MediaTimescale), Mp4Boxes.U32(duration), Mp4Boxes.U16(0x55C4), Mp4Boxes.U16(0));
        byte[] hdlr = Mp4Boxes.MakeFull("hdlr", 0, 0, Mp4Boxes.U32(0), [.. "vide"u8.ToArray()], new byte[12], [.. "VideoHandler\0"u8.ToArray()]);
        byte[] vmhd = Mp4Boxes.MakeFull("vmhd", 0, 1, new byte[8]);
        // One data reference with flag 1, meaning the frames are in this same file.
        byte[] dinf = Mp4Boxes.Make("dinf", Mp4Boxes.MakeFull("dref", 0, 0, Mp4Boxes.U32(1), Mp4Boxes.MakeFull("url ", 0, 1)));
        byte[] stbl = Mp4Boxes.SampleTable(stream.VideoSampleDescription, samples);
        return Mp4Boxes.Make("moov", mvhd, Mp4Boxes.Make("trak", tkhd, Mp4Boxes.Make("mdia", mdhd, hdlr, Mp4Boxes.Make("minf", vmhd, dinf, stbl))));
    }

    /// <summary>
    /// How many of a QuickTime video's indexed frames, taken in file order, still begin
    /// where its index says before the first that does not. Null when there is no readable
    /// movie box or no AVC or HEVC video track in it.
    /// </summary>
    internal static FrameCheck? CheckFrames(ISectorReader source, long start, long limit, CancellationToken cancellation)
    {
        var tops = Mp4Boxes.TopLevel(source, start, limit, StripWidth);
        if (tops.Count < 2 || tops[0].Type != "ftyp")
        {
            return null;
        }
        int moov = tops.FindIndex(box => box.Type == "moov");
        if (moov < 0 || tops[moov].Size <= 8 || tops[moov].Size > (1 << 26))
        {
            return null;
        }
        byte[] metadata = source.Read(tops[moov].Start, (int) tops[moov].Size);
        if (metadata.Length != tops[moov].Size)
        {
            return null;
        }
        foreach (Box trak in Mp4Boxes.Parse(metadata).All("trak"))
        {
            Box? media = trak.Child("mdia");
            Box? handler = media?.Child("hdlr");
            // The handler type sits 8 bytes into the hdlr payload, after the version, flags and a
            // pre-defined field.
            if (handler is null || Mp4Boxes.TypeOf(handler.Payload, 8) != "vide")
            {
                continue;
            }
            Box? table = media!.Child("minf")?.Child("stbl");
            Box? sample = table?.Child("stsd");
            // 16 bytes are needed to reach the format code of the first sample entry, at offset
            // 12.
            if (sample is null || sample.Payload.Length < 16)
            {
                continue;
            }
            VideoCodec? family = Mp4Boxes.TypeOf(sample.Payload, 12) switch
            {
                "avc1" or "avc3" => VideoCodec.H264,
                "hvc1" or "hev1" => VideoCodec.H265,
                _ => null,
            };
            if (family is null)
            {
                continue;
            }
            int lengthSize = LengthSizeOf(sample.Data, family.Value);
            uint timescale = TimescaleOf(media.Child("mdhd"));
            var pictures = Mp4Boxes.Samples(table!).OrderBy(s => s.Offset).ToList();
            if (pictures.Count == 0)
            {
                // The first AVC or HEVC video track decides the result; an empty one ends the
                // check rather than trying the next track.
                return null;
            }
            int total = pictures.Count;

            // A frame counts as there when all of it lies inside the region and its first
            // bytes read like a frame of this codec.
            bool Good(int at) =>
                start + pictures[at].Offset + pictures[at].Size <= limit
                && StartsLikeFrame(source.Read(start + pictures[at].Offset, lengthSize + 3), family.Value, lengthSize);

            // The first frames are all checked, the rest at up to 256 points; where one of
            // those fails, the frames back to the last good one are checked in turn.
            const int Leading = 32;
            int noticed = -1, lastGood = -1;
            for (int at = 0; at < Math.Min(Leading, total) && noticed < 0; at++)
            {
                if (Good(at))
                {
                    lastGood = at;
                }
                else
                {
                    noticed = at;
                }
            }
            if (noticed < 0 && total > Leading)
            {
                const int Checks = 256;
                // E.g. with 10,032 frames the step is (10,032 - 32) / 256 = 39, so frames 32, 71,
                // 110 and so on are checked, and the last frame always is. A gap lying wholly
                // between two checked frames that pass is not seen.
                int step = Math.Max(1, (total - Leading) / Checks);
                for (int at = Leading; noticed < 0 && at < total;
                    at = at == total - 1 ? total : Math.Min(at + step, total - 1))
                {
                    cancellation.ThrowIfCancellationRequested();
                    if (Good(at))
                    {
                        lastGood = at;
                        continue;
                    }
                    // Good(at) just failed, so this scan stops at at at the latest.
                    for (int back = lastGood + 1; back <= at; back++)
                    {
                        if (!Good(back))
                        {
                            noticed = back;
                            break;
                        }
                    }
                }
            }
            int firstCut = noticed < 0 ? total : noticed;
            ulong cutTicks = 0;
            for (int at = 0; at < firstCut; at++)
            {
                cutTicks += pictures[at].Duration;
            }
            // The offset is relative to start, and is -1 when no frame failed.
            long cutFrom = firstCut < total ? pictures[firstCut].Offset : -1;
            // Seconds of the frames before the first failure; 0 when the media timescale is 0.
            return new FrameCheck(total, firstCut, cutFrom, timescale == 0 ? 0 : (double) cutTicks / timescale);
        }
        return null;
    }

    /// <summary>
    /// Cuts a QuickTime video's index down to the frames this drive still holds, as a new
    /// <see cref="RecoverableFile"/>.
    /// </summary>
    public static RecoverableFile? TrimToData(ISectorReader reader, RecoverableFile video, Func<int> nextId, CancellationToken cancellation)
    {
        // When the reader reports no length, the region ends at the video's recorded end.
        long end = reader.Length > 0 ? reader.Length : video.DataOffset + video.SizeInBytes;
        TrimPlan? plan = PlanTrim(reader, video.DataOffset, end, allowWhole: false, cancellation);
        if (plan is null)
        {
            return null;
        }
        if (plan.Seconds < 1.0)
        {
            AuditLog.Debug("repair",
                $"Video at byte {video.DataOffset:N0}: only {plan.Seconds:0.00} s of its own frames are there; no cut-down copy offered.");
            return null;
        }
        (List<DataExtent> extents, List<byte[]> literals) = Assemble(
            plan.Pieces,
            (start, length) => new[] { new Piece(start, length) });
        // This is a share of samples across all tracks, not of playing time, and it is weighed
        // against CompleteShare to pick the confidence.
        double share = plan.Total == 0 ? 0 : (double) plan.Kept / plan.Total;
        AuditLog.Info("repair",
            $"Video at byte {video.DataOffset:N0}: index cut to the {plan.Kept:N0} of {plan.Total:N0} samples still on the drive.");
        return video with
        {
            Id = nextId(),
            Name = RepairedName(video.Name),
            SizeInBytes = extents.Sum(e => e.Length),
            Extents = extents,
            Literals = literals,
            Confidence = share >= CompleteShare ? RecoveryConfidence.Good : RecoveryConfidence.Partial,
            RepairNote = "Cut To The Frames Still There",
            ConfidenceReasons =
            [
                $"Reconstructed: the end of this video was overwritten, and its index still listed the missing part, " +
                    $"so players would not open it. The index was rewritten to the {share:P0} that is still on the " +
                    $"drive; the video plays up to the damage.",
                $"Found at byte {video.DataOffset:N0} (0x{video.DataOffset:X}) of the drive.",
            ],
        };
    }

    /// <summary>
    /// The same rewrite over a video that is one file's linked extents rather than a
    /// region of the whole drive. Its bytes are read through a view of those extents,
    /// starting at 0.
    /// </summary>
    public static RecoverableFile? TrimFileToData(ISectorReader reader, RecoverableFile video, Func<int> nextId, CancellationToken cancellation)
    {
        // Offsets are relative to the file's first byte, so the region runs from 0 to its size,
        // and the pieces are mapped back onto the file's extents.
        TrimPlan? plan = PlanTrim(new FileView(reader, video), 0, video.SizeInBytes, allowWhole: false, cancellation);
        if (plan is null || plan.Seconds < 1.0)
        {
            return null;
        }
        (List<DataExtent> extents, List<byte[]> literals) = Assemble(
            plan.Pieces,
            (start, length) => EmbeddedClips.Range(video, start, length));
        double share = plan.Total == 0 ? 0 : (double) plan.Kept / plan.Total;
        AuditLog.Info("repair",
            $"'{video.Name}': index cut to the {plan.Kept:N0} of {plan.Total:N0} samples that are its own.");
        return video with
        {
            Id = nextId(),
            Name = RepairedName(video.Name),
            SizeInBytes = extents.Sum(e => e.Length),
            Extents = extents,
            Literals = literals,
            IsDamaged = false,
            Confidence = share >= CompleteShare ? RecoveryConfidence.Good : RecoveryConfidence.Partial,
            RepairNote = "Cut To Its Own Frames",
            ConfidenceReasons =
            [
                "Reconstructed: part of this video's data on the drive now belongs to other files, " +
                    $"so it would stop or break up. Its index was rewritten to the {share:P0} of frames " +
                    $"that are its own ({plan.Seconds:0.#} s); it plays to that point.",
                .. video.ConfidenceReasons.Where(r => !r.StartsWith("Checked", StringComparison.Ordinal)),
            ],
        };
    }

    /// <summary>
    /// What rewriting one QuickTime video's indexed tables to the frames its part of the
    /// drive still has would come to, computed without writing anything.
    /// </summary>
    /// <param name="start">0 for a whole file.</param>
    /// <param name="limit">Total length of the file's bytes being considered.</param>
    /// <param name="allowWhole">
    /// Whether a plan is also returned when every indexed frame is still there; it then
    /// covers the file unchanged.
    /// </param>
    internal static TrimPlan? PlanTrim(ISectorReader source, long start, long limit, bool allowWhole, CancellationToken cancellation)
    {
        var tops = Mp4Boxes.TopLevel(source, start, limit, StripWidth);
        if (tops.Count < 3 || tops[0].Type != "ftyp")
        {
            return null;
        }
        int moovAt = tops.FindIndex(box => box.Type == "moov");
        int mdatAt = tops.FindIndex(box => box.Type == "mdat");
        // Only a movie box that comes before the media box is handled. A change in the movie box's
        // size then moves every frame by the same amount, and the second pass below accounts for
        // that.
        if (moovAt < 0 || mdatAt < 0 || moovAt > mdatAt)
        {
            return null;
        }
        Mp4Boxes.Header moov = tops[moovAt], mdat = tops[mdatAt];
        // The movie box is read whole into memory, so sizes over 64 MiB are refused. A size of 8
        // bytes or fewer is a header with nothing in it.
        if (moov.Size <= 8 || moov.Size > (1 << 26))
        {
            return null;
        }
        byte[] metadata = source.Read(moov.Start, (int) moov.Size);
        if (metadata.Length != moov.Size)
        {
            return null;
        }
        Box root = Mp4Boxes.Parse(metadata);

        List<(Box Trak, Box Table, int PcmBytes, List<Mp4Boxes.Sample> Samples)> tracks = root.All("trak")
            .Select(trak => (Trak: trak, Table: trak.Child("mdia")?.Child("minf")?.Child("stbl")))
            .Where(t => t.Table?.Child("stsd") is not null)
            .Select(t => (t.Trak, Table: t.Table!, PcmBytes: SoundPcmBytes(t.Trak, t.Table!)))
            .Select(t => (t.Trak, t.Table, t.PcmBytes, Samples: Mp4Boxes.Samples(t.Table).OrderBy(s => s.Offset).ToList()))
            .ToList();
        if (tracks.Count == 0 || tracks.All(t => t.Samples.Count == 0))
        {
            return null;
        }
        // A single zero-size or zero-duration sample makes the plan give up rather than rebuild
        // tables around it.
        if (tracks.Any(t => t.Samples.Any(s => s.Size == 0 || s.Duration == 0)))
        {
            return null;
        }

        Box? movie = root.Child("mvhd");

        long end = Math.Min(limit, mdat.End);
        var first = tracks
            .Where(t => t.Samples.Count > 0)
            .OrderBy(t => t.Trak.Find("hdlr") is { } hd && Mp4Boxes.TypeOf(hd.Payload, 8) == "vide" ? 0 : 1)
            .FirstOrDefault();
        List<Mp4Boxes.Sample>? samples = first.Samples;
        if (samples is not null && samples.Count > 0)
        {
            // The frame check runs on the first video track that has samples, or else on the first
            // track that has samples. Its codec is taken as
            // H.265 for hvc1 or hev1 entries and as H.264 for anything else.
            VideoCodec codec = Mp4Boxes.TypeOf(first.Table.Child("stsd")!.Payload, 12) is "hvc1" or "hev1" ? VideoCodec.H265 : VideoCodec.H264;
            int lengthSize = LengthSizeOf(first.Table.Child("stsd")!.Data, codec);
            var window = new Window(source, cancellation);
            int keep = -1;
            // keep ends as the index, in offset order, of the last frame before the first one that
            // overruns the region or does not start like a frame. Frames after that gap are not
            // kept even when they are whole.
            foreach ((Mp4Boxes.Sample sample, int number) in samples.OrderBy(s => s.Offset).Select((s, i) => (s, i)))
            {
                if ((number & 0xFF) == 0)
                {
                    cancellation.ThrowIfCancellationRequested();
                }
                long pos = start + sample.Offset;
                if (pos + sample.Size > end)
                {
                    break;
                }
                if (!FrameStartsRight(window, pos, codec, lengthSize))
                {
                    break;
                }
                keep = number;
            }
            if (keep < 0)
            {
                return null;
            }
            samples = samples.OrderBy(s => s.Offset).ToList();
            long final = start + samples[keep].Offset + samples[keep].Size;
            long last = start + tracks.Max(t => t.Samples.Max(s => s.Offset + s.Size));
            // Nothing is lost only when the checked track kept every frame and no track's data
            // reaches past the media box or the region.
            if (keep == samples.Count - 1 && last <= Math.Min(limit, mdat.End))
            {
                if (!allowWhole)
                {
                    return null;
                }

                // Every indexed frame is still where it was, so nothing is lost and what
                // is being described is the whole file.
                int whole = tracks.Sum(t => t.Samples.Count);
                double seconds = MovieTimescaleOf(root) > 0 && root.Child("mvhd") is { } h
                    ? (double) MovieDurationOf(h) / MovieTimescaleOf(root) : 0;
                return new TrimPlan([new Piece(start, Math.Min(limit, mdat.End) - start)], whole, whole,
                    false, moov.Start, seconds);
            }
            // Every track is cut at the end of the last good frame of the checked track. Sound or
            // other samples lying past that point are dropped too, even when their bytes are
            // intact.
            end = Math.Min(end, final);
        }

        // The indexed tables get rewritten to describe only what is still there. Twice: the
        // rewritten movie box can change size, which moves the data after it, so the second
        // pass shifts the frames' offsets by that much.
        long delta = 0;
        byte[]? rewritten = null;
        uint movieTimescale = MovieTimescaleOf(root);
        ulong movieSpan = 0;
        double fraction = 0;
        int kept = 0, total = 0;
        for (int pass = 0; pass < 2; pass++)
        {
            var edits = new Dictionary<Box, byte[]>();
            movieSpan = 0;
            kept = total = 0;
            foreach (var t in tracks)
            {
                // Which frames are kept is decided on the unshifted offsets, so both passes keep
                // the same set; only the offsets written into the tables move by delta.
                var pictures = t.Samples.Where(s => start + s.Offset + s.Size <= end).Select(s => s with { Offset = s.Offset + delta }).ToList();
                kept += pictures.Count;
                total += t.Samples.Count;
                edits[t.Table] = t.PcmBytes > 0
                    ? Mp4Boxes.PcmSampleTable(t.Table.Child("stsd")!.Data, pictures)
                    : Mp4Boxes.SampleTable(t.Table.Child("stsd")!.Data, pictures);

                // The kept frames' length in the track's own timescale, and the same in the
                // movie's timescale for the track header and the movie header.
                ulong dataDuration = (ulong) pictures.Sum(s => s.Duration);
                uint timescale = TimescaleOf(t.Trak.Child("mdia")?.Child("mdhd"));
                // The track's length is converted to the movie's timescale for the headers, e.g.
                // 900,000 ticks at 90,000 per second with a movie timescale of 600 gives 6,000.
                ulong mediaDuration = timescale == 0 ? 0 : dataDuration * movieTimescale / timescale;
                movieSpan = Math.Max(movieSpan, mediaDuration);

                // The video track's kept length is the length of the plan.
                Box? handler = t.Trak.Find("hdlr");
                if (handler is not null && Mp4Boxes.TypeOf(handler.Payload, 8) == "vide" && timescale > 0)
                {
                    // With more than one video track, the last one seen sets the plan's seconds.
                    fraction = dataDuration / (double) timescale;
                }

                Box? timing = t.Trak.Child("mdia")?.Child("mdhd");
                if (timing is not null)
                {
                    edits[timing] = WithDuration(timing, dataDuration);
                }
                Box? tkhd = t.Trak.Child("tkhd");
                if (tkhd is not null)
                {
                    edits[tkhd] = WithDuration(tkhd, mediaDuration);
                }
                Box? edit = t.Trak.Child("edts");
                if (edit is not null)
                {
                    // An edit list would still describe the part that is no longer there.
                    edits[edit] = [];
                }
            }
            if (movie is not null)
            {
                edits[movie] = WithDuration(movie, movieSpan);
            }
            rewritten = Rewrite(root, edits);
            delta = rewritten.Length - moov.Size;
            // When the first rewrite is exactly as long as the old movie box, no frame moves and
            // the second pass is skipped. Otherwise the second pass shifts every offset by the
            // change in size, e.g. a box 40 bytes shorter gives a delta of -40.
            if (pass == 0 && delta == 0)
            {
                break;
            }
        }
        long media2 = end - mdat.PayloadStart;
        // The payload now ends at the end of the last kept frame. The header is asked for in the
        // same 16-byte large-size form when the original had it, so the payload stays the same
        // distance from the box start and the shifted offsets still land on the frames.
        byte[] header = Mp4Boxes.MdatHeader(media2, mdat.HeaderLength == 16);

        // The output is everything before the movie box as it was, the rewritten movie box from
        // memory, any boxes between it and the media box, a fresh media header, then the payload
        // up to the cut. Anything past the cut, including boxes after the media box, is left out.
        var pieces = new List<Piece>
        {
            new Piece(start, moov.Start - start),
            new Piece(0, rewritten.Length, rewritten),
        };
        if (mdat.Start > moov.End)
        {
            pieces.Add(new Piece(moov.End, mdat.Start - moov.End));
        }
        pieces.Add(new Piece(0, header.Length, header));
        pieces.Add(new Piece(mdat.PayloadStart, media2));
        return new TrimPlan(pieces, kept, total, true, moov.Start, fraction);
    }

    /// <summary>Bytes per sample when this track is sound with a fixed frame size, else 0.</summary>
    static int SoundPcmBytes(Box trak, Box stbl)
    {
        Box? handler = trak.Find("hdlr");
        if (handler is null || Mp4Boxes.TypeOf(handler.Payload, 8) != "soun")
        {
            return 0;
        }
        return Mp4Boxes.PcmFrameBytes(stbl);
    }
}
