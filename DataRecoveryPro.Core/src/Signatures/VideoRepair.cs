using System.Buffers.Binary;
using System.Text;
using DataRecoveryPro.Core.Devices;
using DataRecoveryPro.Core.Diagnostics;
using DataRecoveryPro.Core.Scanning;

namespace DataRecoveryPro.Core.Signatures;

/// <summary>
/// Puts back the index that makes a video usable.
///
/// A camera writes a video as frames followed by an index that says where each
/// frame is. The index is written last, when the file is closed. If the power
/// goes or the card is pulled before the file is closed, the frames are on the
/// disk and the index is not: there is no way for a player to find its way in.
///
/// An index that belongs to the frames may still be lying further along the
/// drive. This goes looking for one and, if it finds one that fits the frames,
/// writes the two out as one file.
///
/// An index has to be proved before it is believed, because the word it starts
/// with turns up by accident. Each candidate is opened as an MP4 structure and
/// only kept if its chunk positions, sample sizes and the frames it points at
/// all agree that it describes these frames. That finds the part that makes a
/// recovered video play; it does not reconstruct footage nothing on the drive
/// holds any more.
/// </summary>
public static class VideoRepair
{
    /// <summary>The note left on a file rebuilt this way, so the chain of custody can be read back.</summary>
    public const string IndexJoinedNote = "Index Found Elsewhere On The Drive";

    /// <summary>How much is read at a time while reading ahead for an index.</summary>
    private const int SearchWindow = 4 * 1024 * 1024;

    /// <summary>
    /// How far past the frames to keep looking. A cycle of footage on a busy
    /// recorder is of the order of a gigabyte; an index further away than that
    /// is somebody else's file.
    /// </summary>
    private const long DefaultSearchSpan = 1L << 30;

    /// <summary>
    /// The largest box size believed. A size field past it is taken as noise
    /// rather than as a box.
    /// </summary>
    private const int MaxMoovSize = 64 * 1024 * 1024;

    /// <summary>Worth going to look at once: its frames are here, and there is a container to put an index in.</summary>
    public static bool Applies(RecoverableFile file) =>
        file.Method == DiscoveryMethod.Signature
        && file.Confidence == RecoveryConfidence.Partial
        && file.Extension is "mp4" or "mov" or "m4v" or "3gp" or "insv" or "lrv";

    /// <summary>The video with its index put back, or null if no index that fits it was found.</summary>
    public static RecoverableFile? TryRebuild(
        ISectorReader reader, RecoverableFile video, Func<int> nextId, long searchEnd, CancellationToken cancellation) =>
        RebuildAll(reader, [video], null, null, nextId, searchEnd, null, cancellation).FirstOrDefault();

    /// <summary>
    /// Offsets that hold an index of some kind, for a scan to remember so that a
    /// later pass over the drive can tell which video belongs with which index
    /// without reading the whole of it again.
    /// </summary>
    public static void CollectIndexes(long windowOffset, byte[] window, ISet<long> into)
    {
        foreach (var offset in IndexesIn(window)) into.Add(windowOffset + offset);
    }

    /// <summary>
    /// Puts back the index on every video in <paramref name="videos"/> that is
    /// otherwise unplayable, sharing one read of the drive between them.
    /// </summary>
    /// <param name="seenIndexes">
    /// Offsets a scan found an index at earlier in its pass over the drive, so
    /// one lying behind this video is not read a second time. Null asks only the
    /// drive itself.
    /// </param>
    /// <param name="readSpans">
    /// Spans the scan has already read, whose indexes are among
    /// <paramref name="seenIndexes"/>; they are not read again. Null and empty
    /// both mean the same — nothing known, and the whole span is searched.
    /// </param>
    public static IReadOnlyList<RecoverableFile> RebuildAll(
        ISectorReader reader,
        IReadOnlyList<RecoverableFile> videos,
        IReadOnlySet<long>? seenIndexes,
        IReadOnlyList<(long From, long To)>? readSpans,
        Func<int> nextId,
        long searchEnd,
        Action<double>? progress,
        CancellationToken cancellation)
    {
        // What each video's layout is and where to look for its index, looked at
        // once rather than once per pass over the drive.
        var unresolved = new List<(RecoverableFile File, VideoLayout Layout, long End)>();
        foreach (var video in videos)
        {
            cancellation.ThrowIfCancellationRequested();
            try
            {
                var layout = Layout(reader, video.DataOffset);
                if (layout is null) continue;

                // The most that is looked at for any one video: up to the end of
                // the search, but no more than a cycle of footage past its data.
                // A video with nothing left to search after it is not kept.
                var end = Math.Min(searchEnd, layout.MdatEnd + DefaultSearchSpan);
                // A reader length of zero is taken as unknown, in which case only searchEnd and
                // the span limit bound the search.
                if (reader.Length > 0) end = Math.Min(end, reader.Length);
                // If the data already runs to the end of the search, there is nothing after it to
                // look in.
                if (end > layout.MdatEnd) unresolved.Add((video, layout, end));
            }
            catch (Exception e) when (e is ArgumentException or IndexOutOfRangeException or OverflowException or InvalidDataException)
            {
                // This video is not one that can be put back; the next still might be.
                AuditLog.Debug("scan", $"Video at byte {video.DataOffset:N0} could not be read for a rebuild: {e.Message}");
            }
        }

        var rebuilt = new List<RecoverableFile>();
        if (unresolved.Count == 0) return rebuilt;

        var candidates = new SortedSet<long>(seenIndexes ?? Enumerable.Empty<long>());
        var used = new HashSet<long>();
        var tracksAt = new Dictionary<long, (byte[]? Box, List<Track>? Tracks)>();

        List<(RecoverableFile File, VideoLayout Layout, long End)>? unmatched;
        // The first pass uses only offsets the earlier scan already saw. The drive is read only
        // for the videos that are still without an index after it.
        unmatched = Attach(unresolved);

        if (unmatched.Count > 0)
        {
            // Every span behind a video still without an index that the scan
            // has not already read.
            var wanted = Subtract(
                MergeSpans(unmatched.Select(v => (v.Layout.MdatEnd, v.End))),
                readSpans ?? []);
            var total = wanted.Sum(g => g.To - g.From);
            long done = 0;
            foreach (var gap in wanted)
            {
                foreach (var at in FindIndexes(reader, gap.From, gap.To, cancellation, read =>
                {
                    done += read;
                    // If every wanted span is empty, total is zero and progress is reported as
                    // complete rather than divided by zero.
                    progress?.Invoke(total == 0 ? 1 : Math.Min(1.0, (double)done / total));
                })) candidates.Add(at);
            }

            // The leftover list from this second pass is not needed, because videos still
            // unmatched simply get no rebuilt file.
            Attach(unmatched);
        }

        progress?.Invoke(1);
        return rebuilt;

        // Gives each unmatched video whichever of what has been found closest behind it.
        List<(RecoverableFile File, VideoLayout Layout, long End)> Attach(
            List<(RecoverableFile File, VideoLayout Layout, long End)> list)
        {
            var leftover = new List<(RecoverableFile File, VideoLayout Layout, long End)>();
            foreach (var (video, layout, end) in list)
            {
                cancellation.ThrowIfCancellationRequested();
                RecoverableFile? result = null;
                // GetViewBetween takes inclusive bounds, so end - 1 stops the view at the end of
                // the search. The Math.Max keeps the upper bound from falling below the lower one,
                // which would make GetViewBetween throw.
                foreach (var offset in candidates.GetViewBetween(layout.MdatEnd, Math.Max(layout.MdatEnd, end - 1)))
                {
                    // Each index is joined to at most one video, so an index one video has claimed
                    // is never offered to the next.
                    if (used.Contains(offset)) continue;
                    try
                    {
                        // Looked at once however many videos come behind it.
                        if (!tracksAt.TryGetValue(offset, out var known))
                        {
                            // The box is read whole. An index is about a megabyte at
                            // most, and there are only a handful of them per video.
                            var whole = ReadBox(reader, offset);
                            known = (whole, whole is null ? null : Tracks(whole));
                            tracksAt[offset] = known;
                        }
                        var box = known.Box;
                        var tracks = known.Tracks;
                        // A null track list is cached for a box that could not be read, so it is
                        // skipped here on every later visit without a second read.
                        if (box is null || tracks is null) continue;

                        if (!Belongs(reader, video.DataOffset, layout, tracks)) continue;

                        // The index is claimed only after it has passed Belongs, so an index that
                        // failed for one video stays available to others.
                        used.Add(offset);
                        var extent = layout.MdatEnd - video.DataOffset;
                        var gap = offset - layout.MdatEnd;
                        AuditLog.Info("scan", $"Video at byte {video.DataOffset:N0} rebuilt with the index found {gap:N0} bytes after its data.");
                        result = video with
                        {
                            Id = nextId(),
                            Name = video.Name,
                            SizeInBytes = extent + box.Length,
                            Extents = [new(video.DataOffset, extent), new(offset, box.Length)],
                            Confidence = RecoveryConfidence.Good,
                            RepairNote = IndexJoinedNote,
                            ConfidenceReasons =
                            [
                                $"Video rebuilt: its index (the part that makes it play) was not after its data, and was found {DescribeDistance(gap)} further on the drive.",
                                "The index was checked against the video data — every chunk it lists lies inside the data, the sample sizes add up, and the frames start where it says — before the two were joined.",
                                $"Found at byte {video.DataOffset:N0} (0x{video.DataOffset:X}) of the drive.",
                            ],
                        };
                        break;
                    }
                    catch (Exception e) when (e is ArgumentException or IndexOutOfRangeException or OverflowException or InvalidDataException)
                    {
                        AuditLog.Debug("scan", $"Index at byte {offset:N0} could not be read: {e.Message}");
                        // A box that threw once is remembered as unreadable, so later videos skip
                        // it without reading it again.
                        tracksAt[offset] = (null, null);
                    }
                }

                if (result is not null) rebuilt.Add(result);
                else leftover.Add((video, layout, end));
            }
            return leftover;
        }
    }

    /// <summary>The read spans merged into one ordered, non-overlapping cover.</summary>
    internal static List<(long From, long To)> MergeSpans(IEnumerable<(long From, long To)> spans)
    {
        var merged = new List<(long From, long To)>();
        foreach (var (from, to) in spans.Where(s => s.To > s.From).OrderBy(s => s.From))
        {
            // Spans that touch (from equals the previous To) are merged as well as those that
            // overlap.
            if (merged.Count > 0 && from <= merged[^1].To)
                merged[^1] = (merged[^1].From, Math.Max(merged[^1].To, to));
            else
                merged.Add((from, to));
        }
        return merged;
    }

    /// <summary>What of <paramref name="wanted"/> is not covered by <paramref name="done"/>. Both must be merged first.</summary>
    internal static List<(long From, long To)> Subtract(
        IReadOnlyList<(long From, long To)> wanted, IReadOnlyList<(long From, long To)> done)
    {
        var missing = new List<(long From, long To)>();
        int d = 0;
        foreach (var (from, to) in wanted)
        {
            var pos = from;
            // Skip ahead, rather than rescan from the start of the list each time:
            // both are sorted, so the list is crossed once.
            while (d < done.Count && done[d].To <= pos) d++;
            var i = d;
            while (pos < to)
            {
                // When no remaining done span starts before to, the rest of this wanted span is
                // missing, from pos to its end.
                if (i >= done.Count || done[i].From >= to) { missing.Add((pos, to)); break; }
                if (done[i].From > pos) missing.Add((pos, done[i].From));
                // i moves on, but d stays put, because a done span can also cover part of the next
                // wanted span.
                pos = Math.Max(pos, done[i].To);
                i++;
            }
        }
        return missing;
    }

    private static string DescribeDistance(long bytes) =>
        bytes >= 1 << 20 ? $"{bytes / 1048576.0:0.#} MB" : $"{bytes / 1024.0:0.#} KB";

    private sealed record VideoLayout(long PayloadStart, long MdatEnd, long FileOffsetOfPayload);

    private sealed record Track(string Handler, string Codec, List<(long Offset, long Length)> Chunks, long SampleBytes);

    /// <summary>
    /// Where the footage's frames are: the start of its media data, and how far
    /// it runs. Only ever read from the top — the point of this is that what is
    /// written last is the thing that is not there.
    /// </summary>
    private static VideoLayout? Layout(ISectorReader reader, long start)
    {
        var at = start;
        for (int i = 0; i < 32; i++)
        {
            var head = reader.Read(at, 16);
            if (head.Length < 8) return null;
            long size = BinaryPrimitives.ReadUInt32BigEndian(head);
            var type = Encoding.ASCII.GetString(head, 4, 4);
            int header = 8;
            if (size == 1)
            {
                if (head.Length < 16) return null;
                size = (long)BinaryPrimitives.ReadUInt64BigEndian(head.AsSpan(8));
                header = 16;
            }
            // A file that does not open with ftyp is not one this can place an index in.
            if (i == 0 && type != "ftyp") return null;
            if (type == "moov") return null; // already whole
            if (type == "mdat")
            {
                // An mdat with no payload beyond its header has no frames to match an index
                // against.
                if (size < header + 8) return null;
                // FileOffsetOfPayload is where the frames start, counted from the start of the
                // file, which is the base the index's chunk offsets use.
                return new(at + header, at + size, at + header - start);
            }
            // Sizes below eight would stop the walk from moving forward. The cap on the box size
            // also caps the 32 steps at a bounded distance.
            if (size < 8 || size > MaxMoovSize) return null;
            at += size;
        }
        return null;
    }

    /// <summary>
    /// Every plausible 'moov' start in the span. The word is only four letters,
    /// so the scan asks for the size and first child of a proper one rather
    /// than trusting the word.
    /// </summary>
    private static IEnumerable<long> FindIndexes(
        ISectorReader reader, long from, long to, CancellationToken cancellation, Action<long>? onRead = null)
    {
        // A word at the very end of a window can be the start of one that is read
        // next time, so the windows overlap by the sixteen bytes one needs.
        var window = from;
        while (window < to)
        {
            cancellation.ThrowIfCancellationRequested();
            var want = (int)Math.Min(SearchWindow, to - window);
            // A remainder shorter than sixteen bytes cannot hold a size, the word, and a first
            // child type, so reading it would find nothing.
            if (want < 16) break;
            var data = reader.Read(window, want);
            // Progress counts each step of the window as SearchWindow - 16 bytes, the amount the
            // window advances, so the sixteen overlapping bytes are not counted twice.
            onRead?.Invoke(Math.Min(want, SearchWindow - 16));
            if (data.Length >= 16)
            {
                foreach (var at in IndexesIn(data)) yield return window + at;
            }
            // The window advances by 16 bytes less than it read, so a header of up to sixteen
            // bytes that straddles a window boundary is still whole in the next read.
            window += SearchWindow - 16;
        }
    }

    private static IEnumerable<int> IndexesIn(byte[] data)
    {
        for (int at = 0; ;)
        {
            int word = data.AsSpan(at).IndexOf("moov"u8);
            if (word < 0) yield break;
            at += word + "moov".Length;
            int start = at - 4;
            // The size word sits four bytes before the letters and the first child's type eight
            // bytes after them, so a match too near either end of the buffer is skipped rather
            // than read past it. The loop continues because later matches may still fit.
            if (start < 4 || start + 12 > data.Length) continue;

            // A 'moov' nobody's size field reaches, or one whose first children
            // are not the ones an index has, is four letters in the middle of a
            // file about something else.
            long size = BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(start - 4));
            // The lower bound of 100 bytes rules out a size field too small to hold a movie header
            // and a track, and MaxMoovSize bounds how much ReadBox will allocate.
            if (size is < 100 or > MaxMoovSize) continue;
            var child = data.AsSpan(start + 8, 4);
            if (!child.SequenceEqual("mvhd"u8) && !child.SequenceEqual("trak"u8)
                && !child.SequenceEqual("udta"u8) && !child.SequenceEqual("meta"u8)
                && !child.SequenceEqual("iods"u8)) continue;

            // The offset returned is the start of the box, i.e. the size field four bytes before
            // the letters.
            yield return start - 4;
        }
    }

    /// <summary>The whole of the box found at a place, without going past <see cref="MaxMoovSize"/>.</summary>
    private static byte[]? ReadBox(ISectorReader reader, long at)
    {
        var head = reader.Read(at, 8);
        if (head.Length < 8) return null;
        long size = BinaryPrimitives.ReadUInt32BigEndian(head);
        // This applies the same size bounds as IndexesIn, so an offset passed in from elsewhere
        // cannot make this allocate more than MaxMoovSize.
        if (size is < 100 or > MaxMoovSize) return null;
        var box = reader.Read(at, (int)size);
        // A short read near the end of the drive gives a truncated box, which is discarded rather
        // than parsed.
        return box.Length == size ? box : null;
    }

    /// <summary>
    /// The acceptance test. An index writes where each frame lives as addresses
    /// in the file it belongs to, so a box that was not written about <paramref name="videoStart"/>
    /// has to fail somewhere — a chunk will lie outside the media bytes, the sample
    /// sizes will not add to their length, or the frames will not read as frames.
    /// </summary>
    private static bool Belongs(ISectorReader reader, long videoStart, VideoLayout layout, List<Track> tracks)
    {
        if (tracks.Count == 0 || tracks.All(t => t.Chunks.Count == 0)) return false;

        // Chunk offsets in an index are file-relative, so the earliest any chunk may start is the
        // payload's offset from the start of the file, not from the start of the drive.
        var payload = layout.FileOffsetOfPayload; // 'mdat' at the end of the list until the index is in place
        var total = layout.MdatEnd - videoStart;
        long samples = 0;
        foreach (var track in tracks)
        {
            foreach (var (offset, length) in track.Chunks)
            {
                // The check is written as length > total - offset rather than offset + length >
                // total so that a huge length read from the box cannot overflow the sum.
                if (offset < payload || length > total - offset) return false;
            }
            samples += track.SampleBytes;
        }

        var available = total - payload;
        // An index to these frames cannot list more than is on hand, and one
        // listing far less is an index to something shorter.
        if (samples > available || samples < available * 0.6) return false;

        // Where it says frames start there has to be what a camera writes: a
        // length prefix that fits inside the chunk, and a NAL header with the
        // forbidden bit clear and a type that exists. That is what keeps a real
        // index about a torn file from joining to somebody else's video.
        foreach (var track in tracks.Where(t => t.Handler == "vide" && t.Chunks.Count > 0))
        {
            bool h264 = track.Codec is "avc1" or "avc3";
            bool hevc = track.Codec is "hvc1" or "hev1";
            if (!h264 && !hevc) continue;
            // The first chunk, the middle one and the last — checking near the
            // start alone would only prove the first part of an index that is
            // otherwise about something else.
            foreach (var at in new[] { 0, track.Chunks.Count / 2, track.Chunks.Count - 1 }.Distinct())
            {
                var (offset, length) = track.Chunks[at];
                // Chunk offsets are file-relative, so videoStart turns them into drive positions.
                // Only the first eight bytes are read, enough for the four-byte length prefix and
                // the NAL header bytes.
                var first = reader.Read(videoStart + offset, 8);
                // Six bytes covers the length prefix plus the two-byte HEVC NAL header.
                if (first.Length < 6) return false;
                long sampleLength = BinaryPrimitives.ReadUInt32BigEndian(first);
                if (sampleLength <= 0 || sampleLength > length) return false;
                byte head = first[4];
                if ((head & 0x80) != 0) return false;                 // forbidden zero bit
                if (h264)
                {
                    int type = head & 0x1F;
                    // For example, a header byte of 0x65 gives type 5, which is accepted; types 0
                    // and 24 and above are rejected.
                    if (type is > 23 or 0) return false;              // not a h.264 nal at all
                }
                else if ((head >> 1 & 0x3F) > 40) return false;       // no hevc nal is this high
            }
        }
        return true;
    }

    // ---------------------------------------------------------------------
    //  MP4 structure. Small, read-only, and only as much of it as the index
    //  itself is made of: boxes, sample sizes and chunk offsets.
    // ---------------------------------------------------------------------

    private static (int At, int Length)? Find(byte[] m, int parent, int parentLength, string type)
    {
        foreach (var (at, length) in Children(m, parent + 8, parentLength - 8))
        {
            if (Type(m, at) == type) return (at, length);
        }
        return null;
    }

    private static string Type(byte[] m, int at) => Encoding.ASCII.GetString(m, at + 4, 4);

    /// <summary>Each child of a container, by where its box starts and how long it is.</summary>
    private static IEnumerable<(int At, int Length)> Children(byte[] m, int from, int length)
    {
        int pos = from, end = Math.Min(m.Length, from + length);
        while (pos + 8 <= end)
        {
            long size = BinaryPrimitives.ReadUInt32BigEndian(m.AsSpan(pos));
            // A child that runs past its parent stops the walk, so every returned box lies inside
            // the buffer and the casts to int hold.
            if (size < 8 || pos + size > end) yield break;
            yield return (pos, (int)size);
            pos += (int)size;
        }
    }

    private static List<Track> Tracks(byte[] moov)
    {
        var tracks = new List<Track>();
        foreach (var (at, length) in Children(moov, 8, moov.Length - 8))
        {
            if (Type(moov, at) != "trak") continue;
            if (Find(moov, at, length, "mdia") is not { } mdia) continue;
            // hdlr: version and flags and a reserved word, then a 4-byte type the player dispatches on.
            var handler = Find(moov, mdia.At, mdia.Length, "hdlr") is { Length: >= 24 } hdlr
                ? Encoding.ASCII.GetString(moov, hdlr.At + 16, 4)
                : "";
            if (Find(moov, mdia.At, mdia.Length, "minf") is not { } minf) continue;
            if (Find(moov, minf.At, minf.Length, "stbl") is not { } stbl) continue;
            var codec = Find(moov, stbl.At, stbl.Length, "stsd") is { Length: >= 24 } stsd
                ? Encoding.ASCII.GetString(moov, stsd.At + 20, 4)
                : "";

            var sizes = SampleSizes(moov, stbl);
            var offsets = ChunkOffsets(moov, stbl);
            // How many samples each chunk was written with — stsc says so, as
            // run-length pairs, rather than growing a word for every chunk.
            var spc = SamplesPerChunk(moov, stbl, offsets.Count);
            if (sizes is not { } s || offsets.Count == 0 || spc is null) continue;
            var (sampleSize, count, table) = s;

            // Per-chunk sizes, rather than an average, because each chunk is
            // checked against the media data on its own.
            var chunks = new List<(long Offset, long Length)>(offsets.Count);
            long size2 = 0;
            int sample = 0;
            for (int i = 0; i < offsets.Count; i++)
            {
                long chunkLength = 0;
                // The sample < count guard stops a chunk table that lists more samples than stsz
                // has from reading past the size table. Such chunks get a length of zero.
                for (int s2 = 0; s2 < spc[i] && sample < count; s2++, sample++)
                    chunkLength += table?[sample] ?? sampleSize;
                chunks.Add((offsets[i], chunkLength));
                size2 += chunkLength;
            }
            tracks.Add(new Track(handler, codec, chunks, size2));
        }
        return tracks;
    }

    /// <summary>
    /// Every sample's size, either one size for all of them or a box with one per
    /// sample — <c>sample_size</c> zero means the latter.
    /// </summary>
    private static (long SampleSize, int Count, List<long>? Table)? SampleSizes(byte[] m, (int At, int Length) stbl)
    {
        if (Find(m, stbl.At, stbl.Length, "stsz") is not ({ Length: >= 20 } stsz)) return null;
        var sampleSize = BinaryPrimitives.ReadUInt32BigEndian(m.AsSpan(stsz.At + 12));
        // The caps on the sample and chunk counts keep a corrupt count from allocating or looping
        // without end. The table loop also stops at the box's end.
        var count = (int)Math.Min(BinaryPrimitives.ReadUInt32BigEndian(m.AsSpan(stsz.At + 16)), 50_000_000);
        if (sampleSize != 0) return (sampleSize, count, null);

        var table = new List<long>(Math.Min(count, 1_000_000));
        for (int i = 0; i < count; i++)
        {
            int at = stsz.At + 20 + i * 4;
            if (at + 4 > stsz.At + stsz.Length) return null;
            table.Add(BinaryPrimitives.ReadUInt32BigEndian(m.AsSpan(at)));
        }
        return (0, count, table);
    }

    private static List<long> ChunkOffsets(byte[] m, (int At, int Length) stbl)
    {
        var offsets = new List<long>();
        bool wide = false;
        var box = Find(m, stbl.At, stbl.Length, "stco");
        // Only when there is no stco is co64 tried, and its entries are eight bytes rather than
        // four.
        if (box is null) { box = Find(m, stbl.At, stbl.Length, "co64"); wide = true; }
        if (box is not ({ Length: >= 16 } found)) return offsets;
        var count = (int)Math.Min(BinaryPrimitives.ReadUInt32BigEndian(m.AsSpan(found.At + 12)), 10_000_000);
        for (int i = 0; i < count; i++)
        {
            int at = found.At + 16 + i * (wide ? 8 : 4);
            if (at + (wide ? 8 : 4) > found.At + found.Length) break;
            offsets.Add(wide ? (long)BinaryPrimitives.ReadUInt64BigEndian(m.AsSpan(at))
                             : BinaryPrimitives.ReadUInt32BigEndian(m.AsSpan(at)));
        }
        return offsets;
    }

    /// <summary>How many samples each chunk holds, from the run-length pairs <c>stsc</c> is made of.</summary>
    private static int[]? SamplesPerChunk(byte[] m, (int At, int Length) stbl, int chunks)
    {
        if (Find(m, stbl.At, stbl.Length, "stsc") is not ({ Length: >= 16 } stsc)) return null;
        var entries = (int)BinaryPrimitives.ReadUInt32BigEndian(m.AsSpan(stsc.At + 12));
        var runs = new List<(int FirstChunk, int PerChunk)>();
        for (int i = 0; i < entries; i++)
        {
            int at = stsc.At + 16 + i * 12;
            if (at + 12 > stsc.At + stsc.Length) break;
            runs.Add((
                (int)BinaryPrimitives.ReadUInt32BigEndian(m.AsSpan(at)),
                (int)BinaryPrimitives.ReadUInt32BigEndian(m.AsSpan(at + 4))));
        }
        if (runs.Count == 0) return null;

        // Chunks that no run reaches keep zero samples.
        var per = new int[chunks];
        int last = 0;
        for (int r = 0; r < runs.Count; r++)
        {
            // Chunks are numbered from one, runs must not run backwards, and a
            // run is as long as the one after it says it is.
            int first = Math.Max(Math.Max(1, runs[r].FirstChunk), last + 1);
            // For example, runs (1,30) and (5,12) over 8 chunks give chunks 1 to 4 thirty samples
            // each and chunks 5 to 8 twelve each.
            int until = r + 1 < runs.Count ? runs[r + 1].FirstChunk - 1 : chunks;
            for (int c = first; c <= until && c <= chunks; c++) { per[c - 1] = runs[r].PerChunk; last = c; }
        }
        return per;
    }
}
