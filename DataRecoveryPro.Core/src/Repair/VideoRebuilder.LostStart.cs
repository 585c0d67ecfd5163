/*
 * Rebuilds a video whose start is lost as a new MP4 made of extents: a written ftyp and mdat
 * header, the recording's own picture and sound bytes read in place from the device, zero-filled
 * runs where sound is missing, and a written moov at the end. RebuildGroups takes the frame groups
 * found in the recording and keeps the pictures that can be shown. It works out one stretch's
 * sound length and the rate from the gaps between groups, then lays out the payload and builds the
 * sample index. Movie turns that index into the moov box, and Merge joins touching device runs.
 * WorkedOut picks a stream's settings, trying known ones first and then the decoder, within a
 * count of tries and a time budget kept in shared static fields.
 */
using System.Diagnostics;
using System.Text;
using DataRecoveryPro.Core.Diagnostics;
using DataRecoveryPro.Core.Scanning;

namespace DataRecoveryPro.Core.Repair;

// Rebuild an H.264 or H.265 video whose start - the part that tells a player what it is, the real clock,
// the keyframes and where each frame is - has been overwritten. The frames after it are still there.
public static partial class VideoRebuilder
{
    /// <summary>
    /// Returns null when no group is found, or when fewer than two frames or under a second of them
    /// are kept. Otherwise it returns a copy of the video, with a new Id from nextId, pointing at
    /// the rebuilt extents and literals.
    /// </summary>
    private static RecoverableFile RebuildGroups(Window window, RecoverableFile video, Reference stream,
        H26xStream.SpsInfo sps, string settingsFrom, Func<int> nextId, CancellationToken cancellation)
    {
        long end = video.SizeInBytes;
        // The whole video is scanned, from byte 0 to its recorded size.
        var groups = Groups(window, 0, end, stream, sps, cancellation);
        if (groups.Count == 0)
        {
            AuditLog.Debug("repair", $"'{video.Name}': start lost; no keyframe reads as this recording's with {settingsFrom}.");
            return null;
        }
        var covered = new List<(Group Group, List<int> Pictures)>();
        foreach (var group in groups)
        {
            // A picture is kept when its Poc is non-negative; in an AfterWholeGroup group every
            // picture is kept. The rest are counted in dropped.
            var pictures = Enumerable.Range(0, group.Frames.Count)
                .Where(i => group.Poc[i] >= 0 || group.AfterWholeGroup).ToList();
            covered.Add((group, pictures));
        }
        int frames = covered.Sum(k => k.Pictures.Count);
        int dropped = groups.Sum(g => g.Frames.Count) - frames;
        // The gap length that reads as sound most often is taken as one stretch's sound; each group's gap
        // then gives where that sound starts, if it is there.
        var partial = new long?[groups.Count];
        bool endKnown = true;
        bool afterKnown = true;
        var counts = new Dictionary<long, int>();
        for (int i = 0; i < groups.Count; i++)
        {
            var group = groups[i];
            // A gap counts as sound only when it is 2048 bytes to ResyncWindow long and reads as
            // PCM, and it is not a gap at offset 0 before the first group. endKnown and afterKnown
            // end up holding the last such gap's flags.
            if (group.GapLength >= 2048 && group.GapLength <= ResyncWindow
                && LooksLikePcm(window, group.GapOffset, group.GapLength, out bool ending, out bool starting)
                && (i > 0 || group.GapOffset > 0))
            {
                counts[group.GapLength] = counts.GetValueOrDefault(group.GapLength) + 1;
                endKnown = ending;
                afterKnown = starting;
            }
        }
        // The most frequent length wins. For example, gaps of 192000, 192000 and 96000 bytes give
        // 192000.
        long unworkedSoundLength = counts.Count > 0 ? counts.OrderByDescending(s => s.Value).First().Key : 0L;
        if (unworkedSoundLength > 0)
        {
            for (int i = 0; i < groups.Count; i++)
            {
                var group = groups[i];
                // A gap of exactly that length holds the sound from its start. In a longer gap,
                // the sound is taken as its last unworkedSoundLength bytes if those read as PCM.
                // Otherwise partial stays null and that group's sound will be silence.
                if (group.GapLength == unworkedSoundLength)
                    partial[i] = group.GapOffset;
                else if (group.GapLength > unworkedSoundLength
                    && LooksLikePcm(window, group.GapOffset + group.GapLength - unworkedSoundLength,
                        unworkedSoundLength, out _, out _))
                    partial[i] = group.GapOffset + group.GapLength - unworkedSoundLength;
            }
        }
        // The number of frames a group holds, as seen most often.
        int durationFrames = Enumerable.Range(0, groups.Count)
                .Where(i => groups[i].GapLength > 0).Select(n => groups[n].Frames.Count)
                .GroupBy(n => n).OrderByDescending(x => x.Count()).Select(x => x.Key).FirstOrDefault();
        // The rate the settings give is only trusted when the settings were not assumed; otherwise the
        // rate worked out from the sound sets the timescale and the frame duration.
        double? rateFromSettings = stream.Inferred ? null
            : stream.MediaTimescale / (double)Math.Max(1u, stream.FrameDuration);
        (Pcm Pcm, double Rate)? unworkedSound = unworkedSoundLength <= 0 || durationFrames <= 0 ? null
            : SoundAndRate(unworkedSoundLength, durationFrames, endKnown, afterKnown, rateFromSettings);
        // The stream's own timing stands unless its settings were assumed and the sound gave a
        // rate.
        uint timescale = stream.MediaTimescale;
        uint frameDuration = stream.FrameDuration;
        string rateBasis = stream.Inferred ? "assumed" : "from its settings";
        if (unworkedSound != null && stream.Inferred)
        {
            // Timing turns the sound-derived frame rate into a timescale and a per-frame duration.
            var (from, duration) = Timing(unworkedSound.Value.Rate);
            timescale = from;
            frameDuration = duration;
            rateBasis = "from its sound";
        }
        double fps = timescale / (double)frameDuration;
        // Fewer than two frames, or less than a second of them, is not worth rebuilding.
        double spanFrames = frames / fps;
        // For example, 45 frames at 30 fps is 1.5 s and is rebuilt; 25 frames at 30 fps is 0.83 s
        // and is not.
        if (frames < 2 || spanFrames < 1.0)
        {
            AuditLog.Debug("repair", $"'{video.Name}': start lost; only {frames:N0} whole frames ({spanFrames:0.00} s) read with {settingsFrom}; not rebuilt.");
            return null;
        }

        // The bytes of sound that go with this many pictures: a group's share of one stretch's
        // sound, in whole sample frames.
        long SamplesAt(int pictureCount)
        {
            // Only called when unworkedSound is set. Example: a 192000-byte stretch, 30 frames per
            // group and 27 pictures give 192000*27/30 = 172800 bytes, which is 43200 four-byte
            // frames, so 172800.
            int frameBytes = unworkedSound!.Value.Pcm.FrameBytes;
            double bytes = (double)unworkedSoundLength * pictureCount / Math.Max(1, durationFrames);
            return (long)Math.Round(bytes / frameBytes) * frameBytes;
        }

        // Only the pictures of each group, in order, for a file without sound.
        List<MediaPiece> PicturesOnly(List<(Group Group, List<int> Pictures)> groupsCovered) =>
            groupsCovered.SelectMany(k => k.Pictures.Select(i => new MediaPiece(k.Group.Frames[i].Offset, k.Group.Frames[i].Size)))
                .ToList();

        // pieces is the mdat payload in order: device ranges for real bytes and Silence pieces for
        // zero fill. index holds each picture's payload position, size, key flag and decode key.
        var pieces = new List<MediaPiece>();
        var index = new List<(long Offset, int Size, bool Key, long Decode)>();
        var silences = new List<(long AtSample, long Samples, bool Partial)>();
        // Running byte position within the mdat payload; the sound and picture records take their
        // positions from it.
        long off = 0;
        // Counts groups whose sound was not found and is written wholly as silence.
        long unwrittenForFrames = 0;
        // Advances only for groups with kept pictures, so decode keys of consecutive groups stay
        // adjacent.
        int groupSlot = 0;
        for (int gi = 0; gi < covered.Count; gi++)
        {
            var (group, pictures) = covered[gi];
            if (pictures.Count == 0)
                continue;
            if (unworkedSound != null)
            {
                // The sound bytes owed to the kept pictures.
                long needed = SamplesAt(pictures.Count);
                // The bytes belonging to the left-out pictures are skipped from the front of the
                // gap's sound, capped at one stretch. With 3 of 30 frames dropped from a
                // 192000-byte stretch, that is 19200 bytes skipped and 172800 used, so no silence
                // is added.
                long inOrder = Math.Min(unworkedSoundLength, SamplesAt(group.Frames.Count - pictures.Count));
                if (partial[gi] is long begins)
                {
                    // The gap's own sound, past what belonged to the pictures left out, and silence for
                    // whatever of the group's length it does not cover.
                    long same = Math.Min(needed, unworkedSoundLength - inOrder);
                    // Real sound read from the device at begins plus the skipped part; silences
                    // records where it lands in the payload.
                    pieces.Add(new MediaPiece(begins + inOrder, same, false));
                    silences.Add((off, same, false));
                    off += same;
                    if (needed > same)
                    {
                        // The offset is ignored for a Silence piece; only its length of zero bytes
                        // is written.
                        pieces.Add(new MediaPiece(0, needed - same, true));
                        silences.Add((off, needed - same, true));
                        off += needed - same;
                    }
                }
                else
                {
                    // No sound was found for this group, so its whole share becomes zero bytes,
                    // and the group is counted as silent.
                    pieces.Add(new MediaPiece(0, needed, true));
                    silences.Add((off, needed, true));
                    off += needed;
                    unwrittenForFrames++;
                }
            }
            // A group's pictures follow its sound in the payload, in the order they were found.
            foreach (int picture in pictures)
            {
                var frame = group.Frames[picture];
                pieces.Add(new MediaPiece(frame.Offset, frame.Size, false));
                // groupSlot times 1,000,000 plus Poc sorts every group's pictures after the
                // previous group's, as long as Poc stays under 1,000,000.
                index.Add((off, (int)frame.Size, frame.Key,
                    groupSlot * 1_000_000L + group.Poc[picture]));
                off += frame.Size;
            }
            groupSlot++;
        }
        // Each frame's place in presentation order.
        var ranks = index.Select((x, i) => (x.Decode, Index: i)).OrderBy(x => x.Decode)
            .Select((x, rank) => (x.Index, rank)).ToDictionary(x => x.Index, x => x.rank);
        // How many places a frame is shown before its place in decode order.
        int delayOf(int i) => i - ranks[i];
        // For decode keys 0, 4, 2, the ranks are 0, 2, 1, so delayOf gives 0, -1, 1 and delay is
        // 1. index is never empty here, since frames is at least 2.
        int delay = Math.Max(0, Enumerable.Range(0, index.Count).Max(delayOf));
        // Counts only the zero-filled bytes, not the sound read from the device.
        long soundBytes = pieces.Where(p => p.Silence).Sum(p => p.Length);
        // Sound is only written when the silence it needs stays within the resync window.
        bool makeSoundTrack = unworkedSound != null && soundBytes <= ResyncWindow;
        // The major brand is followed by the minor version, then compatible brands chosen by
        // codec.
        var ftyp = Mp4Boxes.Make("ftyp", Encoding.ASCII.GetBytes("isom"), Mp4Boxes.U32(0x200),
            Encoding.ASCII.GetBytes(stream.Codec == VideoCodec.H264 ? "isomiso2avc1mp41" : "isomiso2hvc1mp41"));
        // Without a sound track the payload is the pictures alone, so their positions shift.
        var container = makeSoundTrack ? pieces : PicturesOnly(covered);
        long mediaLength = container.Sum(p => p.Length);
        // A 64-bit box size is asked for when the payload plus an 8-byte header would not fit in
        // 32 bits.
        var mdatHeader = Mp4Boxes.MdatHeader(mediaLength, mediaLength + 8 > uint.MaxValue);
        // The file offset of the first payload byte; sample and sound positions are moved by it.
        long mediaStart = ftyp.Length + mdatHeader.Length;
        List<long> pictureAt = [];
        if (makeSoundTrack)
            pictureAt.AddRange(index.Select(x => x.Offset));
        else
        {
            // The pictures lie back to back, so each position is the running sum of the earlier
            // sizes.
            long pictures0 = 0;
            foreach (var ix in index)
            {
                pictureAt.Add(pictures0);
                pictures0 += ix.Size;
            }
        }
        // The composition offset is (rank - decode position + delay) frames; delay keeps it from
        // going negative. In the example above it gives 1, 2 and 0 frames.
        var samples = index.Select((x, i) => new Mp4Boxes.Sample(mediaStart + pictureAt[i], x.Size, frameDuration,
            (ranks[i] - i + delay) * (int)frameDuration, x.Key)).ToList();
        // Movie gets the chosen timing, and the sound runs, real and silent alike, at their file
        // offsets.
        var movie = Movie(stream with { MediaTimescale = timescale, FrameDuration = frameDuration },
            samples, delay,
            makeSoundTrack ? unworkedSound.Value.Pcm : null,
            makeSoundTrack ? silences.Select(s => (mediaStart + s.AtSample, s.Samples)).ToList() : []);
        // Literal bytes, referred to by position: 0 is ftyp and 1 is the mdat header.
        var header = new List<byte[]> { ftyp, mdatHeader };

        // Each literal extent's first argument is the position its array will take in header. That
        // is why each extent is added just before its array.
        var extents = new List<DataExtent> { DataExtent.Literal(0, ftyp.Length), DataExtent.Literal(1, mdatHeader.Length) };
        foreach (var piece in container)
        {
            if (piece.Silence)
            {
                extents.Add(DataExtent.Literal(header.Count, piece.Length));
                header.Add(new byte[piece.Length]);
            }
            else
                extents.AddRange(DeviceRuns(video, piece.Offset, piece.Length));
        }
        // The moov goes after the mdat, last in the file.
        extents.Add(DataExtent.Literal(header.Count, movie.Length));
        header.Add(movie);
        extents = Merge(extents);

        long keyframes = covered.Sum(k => k.Pictures.Count(i => k.Group.Frames[i].Key));
        // A single stretch whose last frame lies within a megabyte of the end holds the recording to its end.
        int scanned = groups.Count(g => !g.AfterWholeGroup);
        // Only with a single scanned stretch whose last frame ends within 1 MiB of the recorded
        // size is the recording taken to run to its end.
        bool isEnd = scanned == 1 && end - (groups[^1].Frames[^1].Offset + groups[^1].Frames[^1].Size) < 1024 * 1024;
        string job = !makeSoundTrack ? "Picture only: no sound stored between the frames was found to rebuild."
            : unwrittenForFrames > 0
                ? $"Its sound was rebuilt with it ({unworkedSound.Value.Pcm.Rate:N0} Hz, {(unworkedSound.Value.Pcm.Channels == 2 ? "stereo" : "mono")}), kept in step with the pictures; {unwrittenForFrames:N0} stretches whose sound is lost are silent."
                : $"Its sound was rebuilt with it ({unworkedSound.Value.Pcm.Rate:N0} Hz, {(unworkedSound.Value.Pcm.Channels == 2 ? "stereo" : "mono")}), kept in step with the pictures.";
        AuditLog.Info("repair", $"'{video.Name}': start lost; {frames:N0} frames in {covered.Count(k => k.Pictures.Count > 0):N0} groups from {scanned:N0} stretches "
            + $"rebuilt at {fps:0.###} fps ({rateBasis}) using {settingsFrom}; {dropped:N0} pictures without their references left out; "
            + (makeSoundTrack ? $"sound {unworkedSound.Value.Pcm.Rate} Hz x{unworkedSound.Value.Pcm.Channels}, {unwrittenForFrames} silent." : "no sound."));

        // DataOffset is the first extent read from the device. Excellent confidence needs the
        // recording to run to its end and no picture to be dropped.
        return video with
        {
            Id = nextId(),
            Name = RepairedName(video.Name),
            SizeInBytes = extents.Sum(e => e.Length),
            DataOffset = extents.First(e => !e.IsHole && !e.IsLiteral).Offset,
            Extents = extents,
            Literals = header,
            IsDamaged = false,
            Confidence = isEnd && dropped == 0 ? RecoveryConfidence.Excellent : RecoveryConfidence.Partial,
            RepairNote = "Start Rebuilt",
            ConfidenceReasons = new[]
            {
                $"Reconstructed: the start of this video was overwritten, and with it the part that tells a player what the video is and where each frame is. "
                + $"{frames:N0} of its frames ({spanFrames:0.#} seconds at {fps:0.##} frames a second, {keyframes:N0} keyframes) were found where its record puts them, "
                + $"and a new start and index were written for them using {settingsFrom}.",
                scanned > 1
                ? $"Its frames were found in {scanned:N0} stretches with other data between them; each stretch is kept from its first keyframe, and the moments between are lost."
                : isEnd
                    ? "What was before its first readable keyframe is lost."
                    : "Only part of it: what was before its first readable keyframe is lost, and past the frames used the data is not this recording's.",
                dropped > 0
                ? $"{dropped:N0} pictures whose reference pictures are lost were left out, so no smeared or broken pictures are shown."
                : "Every picture kept has its reference pictures.",
                job,
            },
        };
    }

    // Extents next to each other in the recording and in the rebuilt file are one run, not several.
    private static List<DataExtent> Merge(List<DataExtent> extents)
    {
        // Only a device extent that starts where the previous device extent ends is joined to it.
        // For example, (1000, 500) and (1500, 200) become (1000, 700). Literals and holes are
        // never joined and break a run.
        var merged = new List<DataExtent>(extents.Count);
        foreach (var e in extents)
        {
            if (merged.Count > 0 && !e.IsLiteral && !e.IsHole)
            {
                var last = merged[^1];
                if (!last.IsLiteral && !last.IsHole && last.Offset + last.Length == e.Offset)
                {
                    merged[^1] = new DataExtent(last.Offset, last.Length + e.Length);
                    continue;
                }
            }
            merged.Add(e);
        }
        return merged;
    }

    // The movie box: the video track with its index and, when there is sound, a PCM track beside it.
    private static byte[] Movie(Reference stream, IReadOnlyList<Mp4Boxes.Sample> samples, int delayFrames, Pcm pcm,
        IReadOnlyList<(long AtSample, long Samples)> sound)
    {
        // The movie and the video media share this timescale, so durations and the edit are in the
        // same units.
        uint timescale = stream.MediaTimescale;
        // The total of the frame durations, capped at the 32-bit field's maximum.
        uint duration = (uint)Math.Min((ulong)samples.Sum(s => s.Duration), uint.MaxValue);
        // The edit starts the media delay frames in, taking out the shift added to every
        // composition offset so showing begins at zero.
        uint editLength = (uint)(delayFrames * stream.FrameDuration);
        // The last field is the next track ID: 2 with video alone, 3 with sound.
        var header = Mp4Boxes.MakeFull("mvhd", 0, 0, Mp4Boxes.U32(0), Mp4Boxes.U32(0), Mp4Boxes.U32(timescale),
            Mp4Boxes.U32(duration), Mp4Boxes.U32(0x10000), Mp4Boxes.U16(0x100), new byte[10],
            Mp4Boxes.UnityMatrix(), new byte[24], Mp4Boxes.U32(pcm == null ? 2u : 3u));
        // Flags 3 mark the track enabled and in the movie; it is track 1, with width and height in
        // 16.16 fixed point.
        var tkhd = Mp4Boxes.MakeFull("tkhd", 0, 3, Mp4Boxes.U32(0), Mp4Boxes.U32(0), Mp4Boxes.U32(1),
            Mp4Boxes.U32(0), Mp4Boxes.U32(duration), new byte[8], Mp4Boxes.U16(0), Mp4Boxes.U16(0),
            Mp4Boxes.U16(0), Mp4Boxes.U16(0), Mp4Boxes.UnityMatrix(), Mp4Boxes.U32((uint)(stream.Width << 16)),
            Mp4Boxes.U32((uint)(stream.Height << 16)));
        var edts = Mp4Boxes.Make("edts", Mp4Boxes.MakeFull("elst", 0, 0, Mp4Boxes.U32(1), Mp4Boxes.U32(duration),
            Mp4Boxes.U32(editLength), Mp4Boxes.U32(0x10000)));
        var mdhd = Mp4Boxes.MakeFull("mdhd", 0, 0, Mp4Boxes.U32(0), Mp4Boxes.U32(0),
            Mp4Boxes.U32(stream.MediaTimescale), Mp4Boxes.U32(duration), Mp4Boxes.U16(0x55C4), Mp4Boxes.U16(0));
        var hdlr = Mp4Boxes.MakeFull("hdlr", 0, 0, Mp4Boxes.U32(0), Encoding.ASCII.GetBytes("vide"),
            new byte[12], Encoding.ASCII.GetBytes("VideoHandler\0"));
        var vmhd = Mp4Boxes.MakeFull("vmhd", 0, 1, new byte[8]);
        // The url entry with flag 1 says the media is in this same file; this dinf is used by both
        // tracks.
        var dinf = Mp4Boxes.Make("dinf",
            Mp4Boxes.MakeFull("dref", 0, 0, Mp4Boxes.U32(1), Mp4Boxes.MakeFull("url ", 0, 1)));
        var table = Mp4Boxes.SampleTable(stream.VideoSampleDescription, samples);
        var minf = Mp4Boxes.Make("minf", vmhd, dinf, table);
        var track = Mp4Boxes.Make("trak", tkhd, edts,
            Mp4Boxes.Make("mdia", mdhd, hdlr, minf));
        if (pcm == null)
            return Mp4Boxes.Make("moov", header, track);

        // One sample per whole sound frame in each run of sound.
        var samplesForTrack = new List<Mp4Boxes.Sample>();
        // Each run is cut into whole sound frames, each a sample of duration 1. Any tail shorter
        // than a frame gets no sample.
        foreach (var (atSample, total) in sound)
        {
            long at = 0;
            while (at + pcm.FrameBytes <= total)
            {
                samplesForTrack.Add(new Mp4Boxes.Sample(atSample + at, pcm.FrameBytes, 1));
                at += pcm.FrameBytes;
            }
        }
        ulong soundDuration = (ulong)samplesForTrack.Count;
        // Converted to movie timescale units: 48000 frames at 48000 Hz with a timescale of 90000
        // give 90000.
        uint soundMs = (uint)Math.Min(soundDuration * timescale / (ulong)pcm.Rate, uint.MaxValue);
        // 16-bit samples, little-endian ("sowt") or big-endian ("twos").
        var sampleEntry = Mp4Boxes.Make(pcm.LittleEndian ? "sowt" : "twos",
            new byte[6], Mp4Boxes.U16(1), Mp4Boxes.U16(0), Mp4Boxes.U16(0), Mp4Boxes.U32(0),
            Mp4Boxes.U16((ushort)pcm.Channels), Mp4Boxes.U16(16), Mp4Boxes.U16(0), Mp4Boxes.U16(0),
            Mp4Boxes.U32((uint)(pcm.Rate << 16)));
        var soundDescription = Mp4Boxes.MakeFull("stsd", 0, 0, Mp4Boxes.U32(1), sampleEntry);
        // The sound track is track 2, in alternate group 1, at volume 1.0, with no width or
        // height.
        var soundTrak = Mp4Boxes.MakeFull("tkhd", 0, 3, Mp4Boxes.U32(0), Mp4Boxes.U32(0), Mp4Boxes.U32(2),
            Mp4Boxes.U32(0), Mp4Boxes.U32(soundMs), new byte[8], Mp4Boxes.U16(0), Mp4Boxes.U16(1),
            Mp4Boxes.U16(0x100), Mp4Boxes.U16(0), Mp4Boxes.UnityMatrix(), Mp4Boxes.U32(0), Mp4Boxes.U32(0));
        // The sound's media timescale is its sample rate, so its duration is the frame count.
        var soundMdhd = Mp4Boxes.MakeFull("mdhd", 0, 0, Mp4Boxes.U32(0), Mp4Boxes.U32(0),
            Mp4Boxes.U32((uint)pcm.Rate), Mp4Boxes.U32((uint)Math.Min(soundDuration, uint.MaxValue)),
            Mp4Boxes.U16(0x55C4), Mp4Boxes.U16(0));
        var soundHdlr = Mp4Boxes.MakeFull("hdlr", 0, 0, Mp4Boxes.U32(0), Encoding.ASCII.GetBytes("soun"),
            new byte[12], Encoding.ASCII.GetBytes("SoundHandler\0"));
        var smhd = Mp4Boxes.MakeFull("smhd", 0, 0, Mp4Boxes.U16(0), Mp4Boxes.U16(0));
        var soundTable = Mp4Boxes.PcmSampleTable(soundDescription, samplesForTrack);
        var soundMinf = Mp4Boxes.Make("minf", smhd, dinf, soundTable);
        var soundTrack = Mp4Boxes.Make("trak", soundTrak, Mp4Boxes.Make("mdia", soundMdhd, soundHdlr, soundMinf));
        return Mp4Boxes.Make("moov", header, track, soundTrack);
    }

    // The object a rebuild can use to work out what a recording's settings were.
    internal static IStreamProbe ProbeAt(string engine) => new FfmpegProbe(engine);

    // Settings already worked out for other videos are tried first; otherwise the decoder works them out,
    // as long as the tries and the time budgeted for that last.
    private static Reference WorkedOut(Window window, long from, long end, CancellationToken cancellation)
    {
        // Known settings are used when at least two frames are usable and no more than two fail
        // within the first SettingsProbeBytes, or up to end.
        foreach (var known in Worked)
        {
            var (usable, failed) = HoldTogether(window, from, Math.Min(end, from + SettingsProbeBytes), known, cancellation);
            if (usable >= 2 && !(failed > 2))
                return known;
        }
        var probe = Probe;
        if (probe == null)
        {
            AuditLog.Debug("repair", "No decoder to work a video's settings out with (FFmpeg is not beside DRE Pro).");
            return null;
        }
        // The decrement always runs first, so every call that gets here uses up a try even when
        // the time budget is already spent. These statics are shared, so they are updated
        // atomically.
        if (Interlocked.Decrement(ref _triesLeft) < 0 || Interlocked.Read(ref _spentTicks) > BudgetTicks)
            return null;
        var t = Stopwatch.StartNew();
        // The elapsed time is added in finally, so it counts even when WorkOut throws or is
        // cancelled.
        try { return WorkOut(window, from, end, probe, t, cancellation); }
        finally { Interlocked.Add(ref _spentTicks, t.Elapsed.Ticks); }
    }
}
