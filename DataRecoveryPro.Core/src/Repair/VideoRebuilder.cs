using System.Buffers.Binary;
using DataRecoveryPro.Core.Devices;
using DataRecoveryPro.Core.Diagnostics;
using DataRecoveryPro.Core.Scanning;

namespace DataRecoveryPro.Core.Repair;

/// <summary>
/// Makes playable a video that has lost part of how it is laid out on the disc. Two things can be off:
///
///  - Its index, the part that names each picture's place, size and whether it can be decoded alone. Lose that and a
///    player reports the file as damaged, though every picture is still on the disc, in order.
///  - Its opening, where those things are read from. Lose that and nothing in the file says what kind of video it is.
///
/// Both are worked out from the pictures themselves, read with settings taken from the video's own stream, from
/// healthy videos on the same drive, or worked out from its frames.
/// </summary>
public static partial class VideoRebuilder
{
    /// <summary>
    /// The largest index read whole into memory from a healthy video.
    /// </summary>
    private const int MaxIndexBytes  = 64 * 1024 * 1024;
    /// <summary>
    /// How far ahead a point the stream can be read from again is looked for.
    /// </summary>
    private const long ResyncWindow  = 16L * 1024 * 1024;
    /// <summary>A rebuilt clip shorter than this is not kept.</summary>
    internal const double MinPlayableSeconds = 1.0;
    /// <summary>Settings tried before deciding there are none to be had. Healthy videos from the same drive almost
    /// always repeat one another's settings, and trying every one would mean reading each whole file.</summary>
    private const int MaxSettingsTried = 12;
    /// <summary>Enough of the file to read one recording's settings from, where those settings repeat through it.</summary>
    private const long SettingsProbeBytes = 8L * 1024 * 1024;
    /// <summary>More decoding errors than this, in a recording's first group of pictures, mean the settings do not
    /// fit the recording.</summary>
    private const int DecodeTolerance = 2;
    /// <summary>How many pictures of the first group are checked for coming out grey.</summary>
    private const int GreyFrames = 6;
    /// <summary>
    /// How many frames from the first keyframe are decoded when judging settings.
    /// </summary>
    private const int FirstGroupFrames = 12;
    private const long SwallowCheckBytes = 64L * 1024;
    /// <summary>
    /// How much of the stream is walked to measure how much of it a length size lays out.
    /// </summary>
    private const long SwallowLookBytes = 4L * 1024 * 1024;
    /// <summary>A video this complete is finished.</summary>
    internal const double CompleteShare = 0.99;
    /// <summary>More groups of pictures than this are not taken for a video.</summary>
    private const int MaxGroups = 100_000;
    /// <summary>Workings-out tried per video before taking the best found.</summary>
    private const int MaxWorked = 8;
    private static long _spentTicks;
    private const int StripWidth = 64;

    // --------------------------------------------------------------------- finding a healthy sample

    /// <summary>
    /// Settings read from a healthy recording on the same drive, for reading other recordings' pictures with.
    /// </summary>
    public static Reference? ReadReference(ISectorReader reader, RecoverableFile healthy)
    {
        try
        {
            var file = new FileView(reader, healthy);
            var top  = Mp4Boxes.TopLevel(file, 0, healthy.SizeInBytes, StripWidth);
            // An 8-byte box has no payload. The cap bounds memory and keeps the int cast below
            // exact.
            var moovAt = top.FindIndex(h => h.Type == "moov" && h.Size is > 8 and < MaxIndexBytes);
            if (moovAt < 0) return null;
            var moov = top[moovAt];
            var bytes = file.Read(moov.Start, (int)moov.Size);
            // A short read means the index runs past what the drive gives, and it is not parsed in
            // part.
            if (bytes.Length != moov.Size) return null;
            var tree = Mp4Boxes.Parse(bytes);
            foreach (var trak in tree.All("trak"))
            {
                var media = trak.Child("mdia");
                // handler_type follows version, flags and four reserved bytes, at 8 in the hdlr
                // payload. Only video tracks are taken.
                if (media?.Child("hdlr") is not { } h || Mp4Boxes.TypeOf(h.Payload, 8) != "vide") continue;
                // The first entry's type sits at 12, after version and flags, the entry count and
                // the entry's size, so 16 bytes are needed.
                if (media.Child("minf")?.Child("stbl") is not { } st || st.Child("stsd") is not { } sd || sd.Payload.Length < 16) continue;

                var format = Mp4Boxes.TypeOf(sd.Payload, 12);
                VideoCodec? codec = format switch
                {
                    "avc1" or "avc3" => VideoCodec.H264,
                    "hvc1" or "hev1" => VideoCodec.H265,
                    _ => null,
                };
                if (codec is not { } c) continue;                     // a codec the rebuild cannot help with

                var lengthSize = LengthSizeOf(sd.Data, c);
                var timescale  = TimescaleOf(media.Child("mdhd"));
                var samples    = Mp4Boxes.Samples(st);
                // The most common sample duration is taken, so an odd first or last sample does
                // not set the frame rate. For example, 299 samples of 1001 and one of 500 give
                // 1001.
                var duration   = samples.Count > 0 ? (int)samples.GroupBy(s => s.Duration).OrderByDescending(g => g.Count()).First().Key : 0;

                // The healthy recording's whole sample description is kept as it was written.
                if (timescale != 0 && duration != 0)
                {
                    var (width, height) = SizeOf(trak.Child("tkhd"));
                    // The first video track with a known codec and nonzero timing is the one
                    // returned.
                    return new Reference(c, sd.Data, timescale, (uint)duration, width, height, lengthSize, healthy.Name);
                }
            }
        }
        catch (Exception ex) when (ex is ArgumentException or IndexOutOfRangeException or OverflowException)
        {
            AuditLog.Debug("repair", $"'{healthy.Name}' could not serve as a reference: {ex.Message}");
        }
        return null;
    }

    /// <summary>How many bytes each nal length field takes, as the codec configuration says; four where it
    /// cannot be read.</summary>
    internal static int LengthSizeOf(byte[] stsd, VideoCodec codec)
    {
        var box = codec == VideoCodec.H264 ? "avcC" : "hvcC";
        var at  = IndexOf(stsd, box);
        if (at < 0) return 4;
        // lengthSizeMinusOne sits in the low two bits of the byte 4 bytes into avcC's payload, or
        // 21 bytes into hvcC's. IndexOf gives the box start, hence the 8 for its header. A byte of
        // 0xFF gives 4.
        var offset = codec == VideoCodec.H264 ? at + 8 + 4 : at + 8 + 21;   // lengthSizeMinusOne
        if (offset >= stsd.Length) return 4;
        return (stsd[offset] & 3) + 1;
    }

    /// <summary>A track's time units per second: the divisor its lengths count in.</summary>
    internal static uint TimescaleOf(Box? mdhd)
    {
        if (mdhd is null) return 0;
        var payload = mdhd.Payload;
        // Version 1 of mdhd carries 64-bit creation and modification times, which moves the
        // timescale from 12 to 20 bytes into the payload.
        return payload[0] == 1 ? BinaryPrimitives.ReadUInt32BigEndian(payload[20..]) : BinaryPrimitives.ReadUInt32BigEndian(payload[12..]);
    }

    private static (int width, int height) SizeOf(Box? tkhd)
    {
        // Fewer than 8 bytes would put the reads before the payload.
        if (tkhd is null || tkhd.Payload.Length < 8) return (0, 0);
        var payload = tkhd.Payload;
        // Width and height sit in 16.16 fixed point at the end of the box.
        var w = BinaryPrimitives.ReadUInt32BigEndian(payload[(payload.Length - 8)..]) >>> 16;
        var h = BinaryPrimitives.ReadUInt32BigEndian(payload[(payload.Length - 4)..]) >>> 16;
        return ((int)w, (int)h);
    }

    private static int IndexOf(byte[] data, string type)
    {
        // Starting at 4 keeps the returned box start, four bytes before the type, from going
        // negative.
        for (var i = 4; i + 4 <= data.Length; i++)
            if (data[i] == type[0] && data[i + 1] == type[1] && data[i + 2] == type[2] && data[i + 3] == type[3])
                return i - 4;
        return -1;
    }

    // --------------------------------------------------------------------- the rebuild

    /// <summary>
    /// Rebuilds the index of a video that still has its opening and its picture data but no index. The pictures
    /// are kept at the offsets they were found at, with a new picture data header and a new index written for
    /// them; sound is not rebuilt.
    /// </summary>
    public static RecoverableFile? RebuildWithoutIndex(
        ISectorReader reader, RecoverableFile video, IReadOnlyList<Reference> references,
        Func<int> nextId, CancellationToken cancellation)
    {
        // A reader length of zero or less is taken as unknown, and the video's own extent bounds
        // the search.
        var end  = reader.Length > 0 ? reader.Length : video.DataOffset + video.SizeInBytes;
        var top = Mp4Boxes.TopLevel(reader, video.DataOffset, end, StripWidth);
        // Only files that still open with ftyp are handled here.
        if (top.Count == 0 || top[0].Type != "ftyp") return null;
        if (top.Any(b => b.Type == "moov")) return null;                // still has its index: nothing to do
        var mdatAt = top.FindIndex(b => b.Type == "mdat");
        if (mdatAt < 0) return null;
        var mdat = top[mdatAt];
        var from = mdat.PayloadStart;
        // An mdat claiming to run past the drive is cut at the drive's end.
        var to   = Math.Min(mdat.End, end);

        var window       = new Window(reader, cancellation);
        var stream       = Settings(window, from, to, references, cancellation, out var settingsFrom);
        if (stream is null) return null;

        // Only H.264 settings give a sequence parameter set. H.265 frames are walked without slice
        // checks.
        var sps    = stream.Codec == VideoCodec.H264 ? H26xStream.SpsFromSampleDescription(stream.VideoSampleDescription) : null;
        var walked = Walk(window, from, to, stream.Codec, stream.LengthSize, sps, cancellation);
        // Only the whole frames of this recording are kept.
        var frames = Whole(walked, sps);
        if (frames.Count < walked.Count)
            AuditLog.Debug("repair",
                $"Video at byte {video.DataOffset:N0}: the stream stops being this recording after {frames.Count:N0} whole frames " +
                $"({walked.Count - frames.Count:N0} more that follow are another recording's, or cut short).");
        // Without a keyframe nothing decodes from the start, so two frames and at least one
        // keyframe are needed.
        if (frames.Count < 2 || !frames.Any(f => f.Key)) return null;

        // Settings whose first group of pictures decodes to errors and mostly grey are not used.
        var restFrames = frames.Skip(frames.FindIndex(f => f.Key)).Take(FirstGroupFrames).ToList();
        // Errors alone do not reject the settings; they must also leave at least half the checked
        // pictures grey. A null count skips the check.
        if (DecodeErrors(window, restFrames, stream, cancellation) is { } errors && errors > DecodeTolerance)
        {
            var greys = GreyShare(window, restFrames.Take(GreyFrames).ToList(), stream, cancellation);
            if (greys is >= 0.5)
            {
                AuditLog.Info("repair",
                    $"Video at byte {video.DataOffset:N0}: its frames decode to errors and grey under {settingsFrom} ({errors:N0} errors, {greys:P0} of pictures grey); not rebuilt.");
                return null;
            }
        }

        // Math.Max keeps a zero timescale from dividing by zero. Thirty frames of 1001 at 30,000
        // make 1.001 s, just enough to keep.
        var seconds    = frames.Count * (double)stream.FrameDuration / Math.Max(1u, stream.MediaTimescale);
        if (seconds < MinPlayableSeconds)
        {
            AuditLog.Debug("repair", $"Video at byte {video.DataOffset:N0}: only {frames.Count:N0} whole frames ({seconds:0.00} s) before the stream breaks; not rebuilt.");
            return null;
        }

        var last         = frames[frames.Count - 1];
        // Bytes after the last whole frame are left out of the new mdat.
        var size         = last.Offset + last.Size - from;
        var head         = mdat.Start - video.DataOffset;
        // The 64-bit size form is used once the payload plus an 8-byte header no longer fits in 32
        // bits.
        var mdatHeader   = Mp4Boxes.MdatHeader(size, size + 8 > uint.MaxValue);
        // Shifts a frame's drive offset to its offset in the rebuilt file, which holds the copied
        // head, then the new mdat header, then the payload from `from` on. With the video at
        // 1,000,000, mdat at 1,000,032, an 8-byte header and `from` at 1,000,040, base_ is
        // -1,000,000 and the first frame lands at 40.
        var base_        = head + mdatHeader.Length - from;
        // Every frame gets the one frame duration, so the timing comes out even whatever the
        // recording's was.
        var rebuilt = frames
            .Select(f => new Mp4Boxes.Sample(
                f.Offset + base_, (int)f.Size, stream.FrameDuration, 0, f.Key))
            .ToList();
        var movie = VideoOnlyMovie(stream, rebuilt);

        // The extents must stay in this order, since the sample offsets above assume head, header,
        // pictures, index. The literal numbers 0 and 1 index Literals, which lists the header and
        // then the index.
        var extents = new List<DataExtent>();
        if (head > 0) extents.Add(new DataExtent(video.DataOffset, head));
        extents.Add(DataExtent.Literal(0, mdatHeader.Length));
        extents.Add(new DataExtent(from, size));                          // the pictures, where they lie
        extents.Add(DataExtent.Literal(1, movie.Length));

        // This is the length in seconds reported to the user.
        var offset = (rebuilt.Count * (double)stream.FrameDuration) / stream.MediaTimescale;
        AuditLog.Info("repair", $"Video at byte {video.DataOffset:N0}: index rebuilt from {frames.Count:N0} frames using {settingsFrom}.");

        return video with
        {
            Id               = nextId(),
            Name             = RepairedName(video.Name),
            SizeInBytes      = head + mdatHeader.Length + size + movie.Length,
            Extents          = extents,
            Literals         = [mdatHeader, movie],
            Confidence       = frames.Count == walked.Count ? RecoveryConfidence.Good : RecoveryConfidence.Partial,
            RepairNote       = "Index Rebuilt",
            ConfidenceReasons =
            [
                $"Reconstructed: this video had lost its index, the part that tells a player where each frame is. A new one was written from its {frames.Count:N0} frames " +
                $"({offset:0.#} seconds, {frames.Count(f => f.Key):N0} keyframes), using {settingsFrom}.",
                "Picture only: sound stored between the frames is not rebuilt.",
                $"Found at byte {video.DataOffset:N0} (0x{video.DataOffset:X}) of the drive.",
            ],
        };
    }

    /// <summary>
    /// The settings to read a recording's pictures with: its own, repeated in its stream, when they decode it;
    /// otherwise the best of the healthy videos' settings that fit its stream, or settings worked out from its
    /// frames. Null where none decode its first group of pictures.
    /// </summary>
    private static Reference? Settings(
        Window window, long from, long end, IReadOnlyList<Reference> references,
        CancellationToken cancellation, out string settingsFrom)
    {
        settingsFrom = "its own settings, repeated in the stream";

        var own = FromInBand(window, from, end);
        // HoldTogether forgives errors in groups that are not mostly grey, so the stream's own
        // settings are passed over only where they give both errors and grey pictures.
        if (own is not null && HoldTogether(window, from, Math.Min(end, from + SettingsProbeBytes), own, cancellation).errors is { } ownErrors && ownErrors > DecodeTolerance)
            AuditLog.Debug("repair", $"Video at byte {from:N0}: the settings repeated in its stream do not decode its pictures ({ownErrors:N0} errors, grey); other settings are tried.");
        else if (own is not null)
            return own;

        // Healthy videos' settings are tried only where their length fields lay out enough of the stream.
        var coverage   = new Dictionary<(VideoCodec, int), double>();
        var distinct   = new List<Reference>();
        var described  = new HashSet<string>();
        foreach (var reference in references)
        {
            cancellation.ThrowIfCancellationRequested();
            // Byte arrays compare by reference, so each sample description is keyed by its hex
            // text. Healthy videos with identical settings are tried once.
            if (!described.Add(Convert.ToHexString(reference.VideoSampleDescription))) continue;
            // The share depends only on the codec and the length size, so it is measured once per
            // pair.
            if (!coverage.TryGetValue((reference.Codec, reference.LengthSize), out var share))
                coverage[(reference.Codec, reference.LengthSize)] =
                    share = Coverage(window, from, Math.Min(end, from + SwallowLookBytes), reference.Codec, reference.LengthSize);
            // Less than this and the stream is not laid out the way these settings say.
            if (share <= 0.25) continue;
            distinct.Add(reference);
            // Only the first MaxSettingsTried that pass the coverage test go on to be decoded.
            if (distinct.Count == MaxSettingsTried) break;
        }

        Reference? best = null;
        var bestFrames = -1;
        int? bestErrors = null;
        var givesAHand = Math.Min(end, from + SettingsProbeBytes);
        foreach (var reference in distinct)
        {
            var (frames, errors) = HoldTogether(window, from, givesAHand, reference, cancellation);
            AuditLog.Debug("repair", $"Settings of '{reference.SourceName}' ({reference.Width}x{reference.Height}): {frames:N0} whole frames from the first keyframe" +
                (errors is { } e ? $", {e:N0} decoding errors in its first group of pictures." : "."));
            if (Better(frames, errors, bestFrames, bestErrors)) { best = reference; bestFrames = frames; bestErrors = errors; }
        }

        // Working settings out from the frames is tried only where nothing found holds two frames
        // or decodes within tolerance.
        if ((bestFrames < 2 || bestErrors is > DecodeTolerance) && WorkedOut(window, from, end, cancellation) is { } worked)
        {
            // Settings worked out from the frames replace the best found unless the best decodes fewer errors.
            var workedErrors = HoldTogether(window, from,
                    givesAHand, worked, cancellation).errors;
            // The worked-out settings take over where the best gave under two frames, where their
            // own errors could not be counted, or where they give strictly fewer errors.
            if (bestFrames < 2 || workedErrors is not { } we || (bestErrors is { } be && we < be))
            {
                settingsFrom = "settings worked out from the video's own frames";
                // Once chosen, worked-out settings that still fail end the attempt. The best
                // healthy video's settings are not gone back to.
                if (workedErrors is > DecodeTolerance)
                {
                    AuditLog.Info("repair", $"Video at byte {from:N0}: no settings found decode its pictures ({workedErrors:N0} errors in its first group even with settings worked out from its frames); not rebuilt.");
                    return null;
                }
                return worked;
            }
        }

        if (best is null) return null;
        if (bestErrors is > DecodeTolerance)
        {
            AuditLog.Info("repair", $"Video at byte {from:N0}: no settings found decode its pictures (best: '{best.SourceName}', {bestErrors:N0} errors in its first group); not rebuilt.");
            return null;
        }
        settingsFrom = best.FoundInside
            ? $"the settings of another recording from the same drive, whose start was found inside '{best.SourceName}'"
            : $"the settings of '{best.SourceName}', a healthy video of the same kind on this drive";
        return best;
    }

    /// <summary>
    /// Whether one set of settings beats the best so far. Where both get past a second frame and their decoding
    /// errors in the first group differ, fewer errors win; otherwise more whole frames do.
    /// </summary>
    private static bool Better(int frames, int? errors, int bestFrames, int? bestErrors)
    {
        if (bestFrames < 0) return true;
        if (frames >= 2 && bestFrames >= 2 && errors is { } e && bestErrors is { } b && e != b)
            return e < b && (e <= DecodeTolerance || b > DecodeTolerance);
        // With equal or missing error counts the longer run wins. An equal frame count keeps the
        // earlier candidate.
        return frames > bestFrames;
    }

    /// <summary>
    /// How many whole frames a recording gives under some settings from its first keyframe, and how many
    /// decoding errors its first group of pictures shows. Errors in a group that does not come out mostly grey
    /// are counted as tolerable.
    /// </summary>
    private static (int frames, int? errors) HoldTogether(Window window, long from, long end, Reference r, CancellationToken cancellation)
    {
        var sps    = r.Codec == VideoCodec.H264 ? H26xStream.SpsFromSampleDescription(r.VideoSampleDescription) : null;
        var walked = Walk(window, from, end, r.Codec, r.LengthSize, sps, cancellation);
        // Frames before the first keyframe cannot decode, so counting starts there.
        var key    = FirstKey(walked, sps);
        if (key < 0) return (0, null);
        var frames = Whole(walked.GetRange(key, walked.Count - key), sps);
        if (frames.Count < 2) return (frames.Count, null);
        var group  = frames.Take(FirstGroupFrames).ToList();
        var errors = DecodeErrors(window, group, r, cancellation);

        // Errors in a group that is under half grey are brought down to exactly the tolerance, so
        // they pass. Among such settings the error counts then tie, and frame counts decide.
        if (errors is > DecodeTolerance && GreyShare(window, group.Take(GreyFrames).ToList(), r, cancellation) is { } share && share < 0.5)
            errors = DecodeTolerance;
        return (frames.Count, errors);
    }

    // --------------------------------------------------------------------- rebuilding the opening when nothing of one survives

    /// <summary>
    /// Rebuilds a recording whose file no longer starts with any of its opening boxes: only its pictures survive.
    /// The settings to read them with are found as for a lost index, and the groups of pictures are rebuilt from
    /// them.
    /// </summary>
    public static RecoverableFile? RebuildWithoutStart(
        ISectorReader reader, RecoverableFile video, IReadOnlyList<Reference> references,
        Func<int> nextId, CancellationToken cancellation)
    {
        // Files already rebuilt, held in memory, compressed or too small are not attempted.
        if (video.Literals.Count > 0 || video.ResidentData is not null || video.Compression is not null || video.SizeInBytes < 1024) return null;
        var file = new FileView(reader, video);
        var end  = video.SizeInBytes;
        Mp4Boxes.Header first = default;
        // Only a lone header read at offset 0 is looked at.
        if (Mp4Boxes.TopLevel(file, 0, end, 1) is [{ } h])
            first = h;
        // An `is` pattern binds tighter than &&, so the size check applies to every listed type. A
        // known box type that fits the file means the opening is there. The default header's type
        // matches none of them.
        if (first.Type is "ftyp" or "moov" or "mdat" or "free" or "skip" or "wide" or "uuid" or "pnot" && first.Size <= end)
            return null;                                                // its opening is present: nothing to do

        var window   = new Window(file, cancellation);
        var stream   = Settings(window, 0, end, references, cancellation, out var settingsFrom);
        if (stream is null)
        {
            AuditLog.Debug("repair", $"'{video.Name}': start lost, and neither its stream nor any of the {references.Count} healthy videos gives the settings to read it.");
            return null;
        }

        var sps = stream.Codec == VideoCodec.H264 ? H26xStream.SpsFromSampleDescription(stream.VideoSampleDescription) : null;
        return RebuildGroups(window, video, stream, sps, settingsFrom, nextId, cancellation);
    }

    // --------------------------------------------------------------------- what the pictures say about themselves

    private static int FirstKey(List<Frame> frames, H26xStream.SpsInfo? sps) =>
        // Where the settings carry a picture parameter set, a keyframe counts only if its first slice reads validly.
        frames.FindIndex(f => f.Key && (sps?.Pps is null || f.First is { Valid: true }));

    /// <summary>
    /// Where a part of a file actually lies on the device. A file with no extents lies in one piece at its data
    /// offset; one with them is laid out as they say, holes staying holes.
    /// </summary>
    private static IEnumerable<DataExtent> DeviceRuns(RecoverableFile file, long from, long length)
    {
        if (file.Extents.Count == 0)
        {
            yield return new DataExtent(file.DataOffset + from, length);
            yield break;
        }
        // pos is the file offset where each extent starts. Holes advance it like data.
        var pos = 0L;
        var stop = from + length;
        foreach (var e in file.Extents)
        {
            // With extents of 100 bytes at 5000, a 50-byte hole and 200 bytes at 9000, asking for
            // 100 bytes from 120 yields a 30-byte hole and then 70 bytes at 9000.
            var a = Math.Max(from, pos);
            var b = Math.Min(stop, pos + e.Length);
            if (a < b)
                yield return e.IsHole ? DataExtent.Hole(b - a) : new DataExtent(e.Offset + (a - pos), b - a);
            pos += e.Length;
            if (pos >= stop) yield break;
        }
    }

    /// <summary>
    /// Settings repeated in the stream itself: the first H.264 sequence and picture parameter sets found near
    /// its start.
    /// </summary>
    private static Reference? FromInBand(Window window, long from, long end)
    {
        byte[]? spsBytes = null, ppsBytes = null;
        var pos = from;
        var bound = Math.Min(end, from + SettingsProbeBytes);
        // The search ends as soon as one of each is found.
        while (pos + 5 <= bound && (spsBytes is null || ppsBytes is null))
        {
            // In-band settings are looked for with four-byte length fields only.
            if (!TryNal(window, pos, end, VideoCodec.H264, 4, out var length))
            {
                var seek = Resync(window, pos + 1, Math.Min(bound, pos + ResyncWindow), end, VideoCodec.H264, 4);
                if (seek < 0) break;
                pos = seek;
                continue;
            }

            // The low five bits of the nal header give its type: 7 is a sequence parameter set and
            // 8 a picture parameter set. Only the first of each under 1024 bytes is kept.
            var type = window.Byte(pos + 4) & 0x1F;
            if (type == 7 && spsBytes is null && length < 1024) spsBytes = window.Bytes(pos + 4, (int)length);
            if (type == 8 && ppsBytes is null && length < 1024) ppsBytes = window.Bytes(pos + 4, (int)length);
            pos += 4 + length;
        }

        return spsBytes is not null && ppsBytes is not null ? FromParameterSets(spsBytes, ppsBytes, "") : null;
    }

    private static Reference? FromParameterSets(byte[] sps, byte[] pps, string source)
    {
        var info = H26xStream.ParseSps(sps);
        if (info is null) return null;

        // Timing from the frame rate the settings give, 30 where they give none; the common NTSC rates are kept exact.
        var fps = info.FrameRate ?? 30;
        // 29.97 becomes 30000/1001, and 25 becomes 25000/1000.
        var (timescale, duration) = Math.Abs(fps - 29.97) < 0.01 ? (30_000u, 1001u)
                                  : Math.Abs(fps - 59.94) < 0.01 ? (60_000u, 1001u)
                                  : Math.Abs(fps - 23.976) < 0.01 ? (24_000u, 1001u)
                                  : ((uint)Math.Round(fps * 1000), 1000u);

        // The fields of a visual sample entry, in order, are: reserved bytes, data reference index
        // 1, reserved, width and height, 72 dpi each way in 16.16, a frame count of 1, a blank
        // compressor name, depth 24, and -1.
        var entry = Mp4Boxes.Make("avc1",
        [
            new byte[6], Mp4Boxes.U16(1), new byte[16],
            Mp4Boxes.U16((ushort)info.Width), Mp4Boxes.U16((ushort)info.Height), Mp4Boxes.U32(0x0048_0000), Mp4Boxes.U32(0x0048_0000),
            Mp4Boxes.U32(0), Mp4Boxes.U16(1), new byte[32], Mp4Boxes.U16(0x0018), Mp4Boxes.U16(0xFFFF),
            H26xStream.AvcC(sps, pps),
        ]);
        var sampleDescription = Mp4Boxes.MakeFull("stsd", 0, 0, [Mp4Boxes.U32(1), entry]);
        // Four-byte length fields, matching how the parameter sets were found.
        return new Reference(VideoCodec.H264, sampleDescription, timescale, duration, info.Width, info.Height, 4, source);
    }

    private static double Coverage(Window window, long from, long end, VideoCodec codec, int lengthSize)
    {
        var pos = from;
        long covered = 0;
        while (pos + lengthSize + 2 <= end)
        {
            // A length may run past the probed range and still counts in full, so the share can
            // exceed 1.
            if (TryNal(window, pos, long.MaxValue, codec, lengthSize, out var length))
            {
                covered += lengthSize + length;
                pos += lengthSize + length;
                continue;
            }

            var seek = Resync(window, pos + 1, Math.Min(end, pos + 2 * 1024 * 1024), long.MaxValue, codec, lengthSize);
            if (seek < 0) break;
            pos = seek;
        }
        // Math.Max keeps an empty range from dividing by zero.
        return covered / (double)Math.Max(1, end - from);
    }

    /// <summary>
    /// Walks the stream, cutting it into frames where a new picture opens. Where a nal length cannot be read, or
    /// would swallow what follows, the frame so far is closed and the walk resumes at the next point the stream
    /// can be read from again.
    /// </summary>
    private static List<Frame> Walk(
        Window window, long from, long end, VideoCodec codec, int lengthSize, H26xStream.SpsInfo? sps, CancellationToken cancellation)
    {
        var frames   = new List<Frame>();
        var continuity = new Continuity(sps);
        var broken   = false;
        long start   = -1, size = 0;
        var key      = false;
        var picture  = false;            // current frame already holds a picture: a new one opens at the next one
        var slices   = 0;
        H26xStream.SliceStart? first = null;

        void Close()
        {
            // A frame whose first slice was read is kept only if it continues the sequence. Frames
            // without a read slice are always kept.
            var frame = new Frame(start, size, key, slices, first);
            if (start >= 0 && (first is null || continuity.Add(frame) is null))
                frames.Add(frame);
            start = -1;
            size  = 0;
            key   = false;
            picture = false;
            slices = 0;
            first  = null;
        }

        // A point the walk can pick up again at: a unit that is not a picture slice, or a slice
        // that opens a picture, so the walk never resumes in the middle of one.
        bool ResyncTo(long at)
        {
            var head = window.Span(at + lengthSize, 3, out var p);
            if (head.Length - p < 2) return false;
            var t = H26xStream.TypeOf(head, p, codec);
            return !H26xStream.IsVcl(t, codec) || H26xStream.OpensFrame(head, p, t, codec);
        }

        var pos   = from;
        var steps = 0;
        while (pos + lengthSize + 2 <= end)
        {
            // Cancellation is checked periodically, not every step.
            if ((++steps & 0xFFF) == 0) cancellation.ThrowIfCancellationRequested();
            if (broken) return frames;
            if (!TryNal(window, pos, end, codec, lengthSize, out var length) ||
                Swallows(window, pos, length, end, codec, lengthSize, cancellation))
            {
                Close();
                var bound = Math.Min(end, pos + ResyncWindow);
                var seek  = Resync(window, pos + 1, bound, end, codec, lengthSize);
                // Each point found is offered to ResyncTo, and the search goes on past those it
                // turns down, within the same bound.
                while (seek >= 0 && !ResyncTo(seek))
                    seek = Resync(window, seek + 1, bound, end, codec, lengthSize);
                if (seek < 0) break;
                pos = seek;
                continue;
            }

            var prefix = 0;
            var span   = window.Span(pos + lengthSize, 3, out prefix);
            var type   = H26xStream.TypeOf(span, prefix, codec);
            // A slice that starts a new picture ends a frame already holding one.
            var newPicture = H26xStream.OpensFrame(span, prefix, type, codec);
            if (picture && newPicture) Close();

            if (start < 0) start = pos;
            size += lengthSize + length;
            key |= H26xStream.IsKey(type, codec);
            if (H26xStream.IsVcl(type, codec))
            {
                // Only the first slice of an H.264 frame is read, from at most 320 bytes. The last
                // argument says whether that was the whole slice.
                if (slices == 0 && sps is not null && codec == VideoCodec.H264)
                    first = H26xStream.ReadSliceStart(window.Bytes(pos + lengthSize, (int)Math.Min(length, 320)), sps, length <= 320);
                slices++;
            }
            picture |= H26xStream.IsVcl(type, codec);

            pos += lengthSize + length;
        }

        // Closes the frame still open when the stream ends.
        Close();
        return frames;
    }
}
