using DataRecoveryPro.Core.Devices;
using DataRecoveryPro.Core.Repair;
using DataRecoveryPro.Core.Scanning;

namespace DataRecoveryPro.Core.Organizing.Cctv;

/// <summary>
/// Finds CCTV footage that <i>no</i> index covers, by its content.
/// </summary>
/// <remarks>
/// <para>
/// This recognises one format: a Hikvision program stream. A stream is entered
/// at a pack header whose marker bits check out, and its recordings are dated by
/// the recorder's time stamps in the program stream maps it carries.
/// </para>
/// <para>
/// A recording ends where its time stamps jump, where the pack-header clock
/// disagrees with them, where the stream is broken, or at an end code. Each one
/// is filed by the picture size its stream names, where it names one, and by
/// its day.
/// </para>
/// </remarks>
public static class CctvFootageCarver
{
    /// <summary>The folder a carve files its recordings under.</summary>
    public const string Folder = "Lost Footage";

    /// <summary>Where a pass over a whole device's raw reads keeps what it finds.</summary>
    public const string RawFolder = "CCTV Footage";

    // How much is read at a time.
    private const int Chunk = 8 * 1024 * 1024;

    // A clip shorter than this is not kept.
    private const long MinClip = 256 * 1024;

    // Longest gap between two of a recording's time stamps.
    private const double MaxGapSeconds = 30;

    // How far the pack-header clock may disagree with the time stamps before the
    // two are taken as separate recordings.
    private const double ClockSlackSeconds = 3;

    /// <summary>
    /// Enumerates every uncovered recording in the given byte regions.
    /// </summary>
    /// <param name="reader">The unit to search.</param>
    /// <param name="regions">The regions, first to last.</param>
    /// <param name="nextId">Supplies each file's identifier, contiguous with the scanner's.</param>
    /// <param name="onSwept">Reports how far, in region bytes, the pass has got.</param>
    /// <param name="folder">What to call the set in the output.</param>
    /// <returns>Each recording, as the regions are read.</returns>
    public static IEnumerable<RecoverableFile> Carve(
        ISectorReader reader,
        IReadOnlyList<(long Start, long End)> regions,
        Func<int> nextId,
        Action<long>? onSwept,
        CancellationToken cancellation,
        string folder = Folder)
    {
        ArgumentNullException.ThrowIfNull(reader);
        ArgumentNullException.ThrowIfNull(regions);
        var names = new Names(folder);
        var swept = 0L;

        foreach (var (start, end) in regions)
        {
            // Progress within a region is reported as the bytes swept by earlier regions plus how
            // far this region has got.
            var before = swept;
            foreach (var clip in Sweep(reader, start, end, cancellation,
                reached => onSwept?.Invoke(before + reached)))
                yield return names.File(clip, nextId);

            swept += end - start;
            onSwept?.Invoke(swept);
        }
    }

    internal static IEnumerable<LostClip> Sweep(
        ISectorReader reader,
        long start,
        long end,
        CancellationToken cancellation,
        Action<long>? onSwept = null)
    {
        var sweeper = new Sweeper();
        var at = start;
        while (at < end)
        {
            cancellation.ThrowIfCancellationRequested();
            var length = (int)Math.Min(Chunk, end - at);

            byte[] data;
            try
            {
                data = reader.Read(at, length);
            }
            catch (IOException)
            {
                // A patch of unreadable sectors cuts what is found rather than
                // ending the search: the next unit is where a continuation lies.
                data = [];
            }

            // An unreadable chunk is never fed to the sweeper. The next chunk then starts past the
            // buffer, which breaks the open stream there.
            foreach (var found in data.Length > 0 ? sweeper.Feed(at, data) : [])
                yield return found;

            // After a failed read the search still moves on by the requested length, so a bad
            // patch cannot stall the loop.
            at += data.Length > 0 ? data.Length : length;
            onSwept?.Invoke(at - start);
        }

        foreach (var clip in sweeper.Finish(end))
            yield return clip;
    }

    // Whether a time stamp continues the clip being built: it may go back at most
    // a second and forward at most MaxGapSeconds.
    private static bool Continues(Building clip, DateTime time, long? clock)
    {
        var seconds = (time - clip.Last).TotalSeconds;
        // Going back up to a second is tolerated. Anything earlier, or more than MaxGapSeconds
        // later, starts a new recording.
        if (seconds < -1 || seconds > MaxGapSeconds)
            return false;

        // A frame's time stamp and its pack header's clock are the recorder's own:
        // a clock that moved without the time stamps keeping step within seconds
        // is the recording stopping and restarting.
        if (clock.HasValue && clip.LastClock is { } was)
        {
            // The clock ticks at 90 kHz, so 270,000 ticks is 3 seconds. A clock that went back
            // more than a second, or moved more than ClockSlackSeconds apart from the time stamps,
            // splits the recording.
            var movedSeconds = (clock.Value - was) / 90_000.0;
            if (movedSeconds < -1 || Math.Abs(movedSeconds - seconds) > ClockSlackSeconds)
                return false;
        }

        return true;
    }

    // The picture size named by the first H.264 or HEVC sequence parameter set in
    // the key frame's bytes: what tells a camera's main stream from its sub-stream.
    internal static string? PictureSize(ReadOnlySpan<byte> key)
    {
        for (var at = 0; at + 6 < key.Length;)
        {
            var found = key[at..].IndexOf((ReadOnlySpan<byte>)[0, 0, 1]);
            if (found < 0)
                break;
            at += found + 3;
            if (at + 2 > key.Length)
                break;

            var end = key[at..].IndexOf((ReadOnlySpan<byte>)[0, 0, 1]);
            var nal = end < 0 ? key[at..] : key[at..(at + end)];
            // An HEVC NAL header's type is in bits 6..1 of the first byte, and 33 is a sequence
            // parameter set. A second byte of 1 means layer 0, temporal id 1. For H.264 the type
            // is the low 5 bits and must be 7. The mask keeps the forbidden bit, so a set
            // forbidden bit fails the test.
            var size = (key[at] >> 1 & 0x3F) == 33 && key[at + 1] == 1
                ? HevcSize(nal)
                : (key[at] & 0x9F) == 7
                    ? H26xStream.ParseSps(nal) is { } sps ? (sps.Width, sps.Height) : default((int Width, int Height)?)
                    : null;
            // Sizes outside 64 to 16384 are taken as a misread and the search moves on to the next
            // NAL unit.
            if (size is (var width, var height) && width is >= 64 and <= 16384 && height is >= 64 and <= 16384)
                return $"{width}x{height}";
        }
        return null;
    }

    // An HEVC sequence parameter set's picture size, less its conformance window.
    private static (int Width, int Height)? HevcSize(ReadOnlySpan<byte> nal)
    {
        var raw = H26xStream.Unescape(nal);
        var bit = 16;  // past the two-byte header
        uint Read(int bits)
        {
            var value = 0u;
            for (var i = 0; i < bits; i++)
            {
                // Running past the NAL's end throws. The catch below turns that into null.
                if (bit >> 3 >= raw.Length)
                    throw new IndexOutOfRangeException();
                value = value << 1 | (uint)(raw[bit >> 3] >> 7 - (bit & 7) & 1);
                bit++;
            }
            return value;
        }
        uint Ue()
        {
            var zeros = 0;
            while (Read(1) == 0)
                if (++zeros > 31)
                    throw new IndexOutOfRangeException();
            // This is an Exp-Golomb code. Bits 00101 give zeros = 2 and a suffix of 01, so the
            // value is (1 << 2) - 1 + 1 = 4. More than 31 leading zeros cannot fit a uint and ends
            // the parse.
            return (1u << zeros) - 1 + Read(zeros);
        }
        try
        {
            Read(4);                                       // vps_id
            var subLayers = (int)Read(3);                  // max_sub_layers_minus1
            Read(1);                                       // nesting
            // profile_tier_level: the general profile and level's 96 bits, then the
            // present flags of the sub-layers, then their profiles and levels
            Read(32);
            Read(32);
            Read(24);
            Read(8);
            var present = new bool[subLayers];
            var levels = new bool[subLayers];
            for (var i = 0; i < subLayers; i++)
            {
                present[i] = Read(1) == 1;
                levels[i] = Read(1) == 1;
            }
            // Once any sub-layers exist, two reserved bits follow for each slot from subLayers up
            // to 8.
            if (subLayers > 0)
                for (var i = subLayers; i < 8; i++)
                    Read(2);
            for (var i = 0; i < subLayers; i++)
            {
                if (present[i])
                {
                    Read(32); Read(32); Read(24);
                }
                if (levels[i])
                    Read(8);
            }
            Ue();                                          // seq_parameter_set_id
            if (Ue() == 3)                                 // chroma_format
                Read(1);                                   // separate_colour_plane
            var width = (int)Ue();                         // in luma samples
            var height = (int)Ue();
            if (Read(1) == 1)                              // conformance_window_flag
            {
                var left = Ue();
                var right = Ue();
                var top = Ue();
                var bottom = Ue();
                // Each window offset is counted as two luma samples, as in 4:2:0. For example,
                // 1920x1088 with a bottom offset of 4 gives 1080.
                width -= 2 * (int)(left + right);
                height -= 2 * (int)(top + bottom);
            }
            return (width, height);
        }
        catch (IndexOutOfRangeException) { return null; }
    }

    private static int NextPack(ReadOnlySpan<byte> span)
    {
        for (var at = 0; ;)
        {
            var found = span[at..].IndexOf((ReadOnlySpan<byte>)[0, 0, 1, 0xBA]);
            if (found < 0)
                return -1;
            at += found;
            if (span.Length - at < 14)
                return -1;
            if (PackClock(span[at..]) is not null)
                return at;
            at++;
        }
    }

    // The Hikvision descriptor of a program stream map: one tagged "HK" holds the
    // recorder's time, which CctvProbe decodes.
    private static DateTime? MapTime(ReadOnlySpan<byte> map)
    {
        if (map.Length < 12)
            return null;

        // Bytes 8 and 9 hold program_stream_info_length. The descriptors start at byte 10 and end
        // there or at the map's end, whichever comes first.
        var length = map[8] << 8 | map[9];
        var end = Math.Min(map.Length, 10 + length);
        for (var at = 10; at + 2 <= end;)
        {
            var id = map[at];
            var caption = map[at + 1];
            // A descriptor that claims more bytes than remain ends the search with no time.
            if (at + 2 + caption > end)
                return null;

            // The six time bytes sit at offsets 4 to 9 of the descriptor's body. A body length of
            // at least 10 keeps that read inside the descriptor.
            if (id == 0x40 && caption >= 10
                && map[at + 2] == (byte)'H' && map[at + 3] == (byte)'K'
                && CctvProbe.DecodeHikTime(map.Slice(at + 6, 6)) is { } time)
                return time;

            at += 2 + caption;
        }

        return null;
    }

    // pack_header() from ISO 13818-1: the system_clock_reference_base, 33 bits in
    // 90 kHz — the recorder's own clock. Checking the marker bits is what keeps
    // this from firing on a "000001ba" that is not one.
    private static long? PackClock(ReadOnlySpan<byte> pack)
    {
        // The leading '01' in byte 4 marks an ISO 13818-1 pack header. The marker bits at bytes 4,
        // 6, 8, 9 and 12 must all be set. A random "000001ba" rarely passes all of these checks.
        if (pack.Length < 14
            || (pack[4] & 0b1100_0100) != 0b0100_0100
            || (pack[6] & 0b100) == 0
            || (pack[8] & 0b100) == 0
            || (pack[9] & 0b1) == 0
            || (pack[12] & 0b11) != 0b11)
            return null;

        // This assembles the 33-bit system clock reference base from its three pieces. pack[4]
        // bits 5..3 become bits 32..30 and bits 1..0 become bits 29..28. pack[5] gives bits
        // 27..20. pack[6] bits 7..3 give bits 19..15 and bits 1..0 give bits 14..13. pack[7] gives
        // bits 12..5 and the top five bits of pack[8] give bits 4..0.
        return (long)(pack[4] & 0b0011_1000) << 27
            | (long)(pack[4] & 0b11) << 28
            | (long)pack[5] << 20
            | (long)(pack[6] & 0b1111_1000) << 12
            | (long)(pack[6] & 0b11) << 13
            | (long)pack[7] << 5
            | (long)(pack[8] >> 3);
    }

    private static RecoverableFile File(LostClip clip, string root, HashSet<string> names,
        Func<int> nextId)
    {
        // Filed by the picture size the stream names, where it names one, and then
        // by day, so two cameras' recordings on the same day do not mix.
        var day = $"{root}\\{clip.Picture ?? "Picture size unknown"}\\{clip.First:yyyy-MM-dd}";
        var name = $"{clip.First:HH.mm.ss}-{clip.Last:HH.mm.ss}";

        // Two clips can open on the same second: the folder keeps the first and
        // numbers the rest.
        var file = name + ".mpg";
        // Names are compared ignoring case against the full folder path. The second clip with the
        // same name becomes "(2)", the next "(3)", and so on.
        for (var copy = 2; !names.Add(day + "\\" + file); copy++)
            file = $"{name} ({copy}).mpg";
        var reasons = new List<string>
        {
            root == RawFolder
                ? "Found by its content in a RAW scan, which reads no file system: whether the recorder still listed it is not known."
                : "Found by its content where no file the disk's index or file system lists lies: older or deleted footage, from before this part of the disk was written again.",
            $"A Hikvision program stream that starts at a key frame, so it plays from its first second; {clip.KeyFrames:N0} key frame(s) with the recorder's time.",
        };
        if (clip.StartLost)
            reasons.Add("Its beginning was overwritten: it is kept from the first whole key frame that is left.");
        if (clip.EndLost)
            reasons.Add("Its end was overwritten: it stops where the newer data begins.");
        if (clip.KeyFrames == 1)
            reasons.Add("Only one key frame is left: it shows that moment, with little or no motion after it.");
        reasons.Add("Times are the recorder's clock as it was set, from the stream's own time stamps. The stream does not name its camera: "
            + (clip.Picture is null
                ? "it is listed by date."
                : $"it is listed by its picture size ({clip.Picture}), which tells a camera's main stream from its sub-stream, and date."));

        return new RecoverableFile
        {
            Id = nextId(),
            Name = file,
            OriginalPath = $"\\{day}",
            SizeInBytes = clip.End - clip.Start,
            DataOffset = clip.Start,
            Extents = [new DataExtent(clip.Start, clip.End - clip.Start)],
            Modified = clip.First,
            Exists = false,
            Method = DiscoveryMethod.Signature,
            Confidence = clip.StartLost || clip.EndLost
                ? RecoveryConfidence.Good
                : RecoveryConfidence.Excellent,
            ConfidenceReasons = reasons,
        };
    }

    // Names a run's recordings: where two of them open on the same day and time,
    // the folder keeps one file apiece.
    internal sealed class Names(string folder)
    {
        private readonly HashSet<string> taken = new(StringComparer.OrdinalIgnoreCase);
        private string root = folder;

        public string Folder => root;

        public RecoverableFile File(LostClip clip, Func<int> nextId)
            => CctvFootageCarver.File(clip, root, taken, nextId);

        // A recording filed by the camera channel its frames carry and the times
        // of its first and last pictures.
        public RecoverableFile Dated(RecoverableFile recording, int channel, DateTime first, DateTime last)
        {
            var day = $"{root}\\Channel {channel}\\{first:yyyy-MM-dd}";
            var name = $"{first:HH.mm.ss}-{last:HH.mm.ss}";
            var file = $"{name}.{recording.Extension}";
            // Channel-dated files share the same taken set, so they cannot collide with names
            // given by File.
            for (var copy = 2; !taken.Add(day + "\\" + file); copy++)
                file = $"{name} ({copy}).{recording.Extension}";

            var result = recording with
            {
                Name = file,
                OriginalPath = "\\" + day,
                Modified = first,
            };
            result.ConfidenceReasons =
            [
                .. recording.ConfidenceReasons.Where(r =>
                    !r.StartsWith("The original name, folder, and date", StringComparison.Ordinal)),
                root == RawFolder
                    ? "Found by its frames in a RAW scan, which reads no file system: whether the recorder still listed it is not known."
                    : "Found by its frames where no recording the recorder's file system lists lies: older or deleted footage.",
                $"Listed by the camera channel its frames carry ({channel}) and the times of its first and last pictures, from the recorder's own time stamps in them.",
            ];
            return result;
        }
    }

    // The clip being read: where it starts, its first and latest time stamps, and
    // the clocks read with them.
    private sealed class Building(long start, DateTime first, long? clock, bool startLost, string? picture)
    {
        public string? Picture { get; } = picture;

        public long Start { get; } = start;

        public DateTime First { get; } = first;
        public DateTime Last { get; set; } = first;
        public long? LastClock { get; set; } = clock;
        public long? PackClock { get; set; } = clock;
        public long? PriorPackClock { get; set; }
        public int KeyFrames { get; set; } = 1;
        public bool StartLost { get; } = startLost;
    }

    // The search itself: synchronous, and fed what the carver read, so a test can
    // drive it directly.
    private const int Keep = 65536; // how much is kept behind the search, and searched for a picture size

    // How far past a held clip the search reads before releasing it, and how near
    // a new stream must start to continue it.
    private const int Between = 1024 * 1024;

    internal sealed class Sweeper
    {
        private byte[] buffer = [];
        private long bufferAt;
        private long pos = -1;                // where the next unread byte is; -1 until the first arrives

        private bool inStream;
        private long entered = -1;
        private long lastPack = -1;
        private long? packClock;
        private long nextRecording = -1;      // where the last recording was stopped by a new one
        private Building? clip;
        private LostClip? lastFound;
        private LostClip? held;

        // Clips found in a call, handed back at its end. A clip whose end was cut
        // is held until what follows shows whether it continues.
        private readonly List<LostClip> ready = [];

        private long BufferEnd => bufferAt + buffer.Length;

        // Whether the offset lies in the clip being read or the last one found.
        public bool Covers(long offset)
            => clip is { } c && offset >= c.Start && offset < Math.Max(pos, c.Start + 1)
               || lastFound is { } last && offset >= last.Start && offset < last.End;

        // Hands back the held clip.
        private void Release()
        {
            if (held is not null)
                ready.Add(held);
            held = null;
        }

        public List<LostClip> Feed(long offset, ReadOnlySpan<byte> data)
        {
            ready.Clear();
            if (data.Length == 0)
                return [];

            var end = offset + data.Length;

            // A chunk that lies wholly behind what has been read has nothing new.
            if (pos >= 0 && end <= Math.Max(pos, BufferEnd))
                return [];

            // A chunk that does not continue the buffer breaks the stream being
            // read and starts the buffer afresh.
            if (pos < 0 || offset > Math.Max(pos, BufferEnd))
            {
                if (pos >= 0)
                    Break(Math.Min(pos, BufferEnd));
                buffer = data.ToArray();
                bufferAt = offset;
                pos = offset;
            }
            else if (pos >= BufferEnd)
            {
                buffer = data.ToArray();
                bufferAt = offset;
            }
            else
            {
                // What has not been read yet is kept, and at most Keep bytes
                // behind the end of the buffer.
                var keepFrom = Math.Min(pos, BufferEnd - Keep);
                keepFrom = Math.Max(keepFrom, bufferAt);
                var kept = new byte[BufferEnd - keepFrom + (end - BufferEnd)];
                buffer.AsSpan((int)(keepFrom - bufferAt)).CopyTo(kept);
                // Only the part of the chunk past the buffer's end is appended. Bytes that overlap
                // what is already held are skipped.
                data.Slice((int)(BufferEnd - offset)).CopyTo(kept.AsSpan((int)(BufferEnd - keepFrom)));
                buffer = kept;
                bufferAt = keepFrom;
            }

            Run(final: false);
            return ready.ToList();
        }

        public List<LostClip> Finish(long end)
        {
            ready.Clear();
            if (inStream)
                Close(Math.Min(Math.Max(pos, bufferAt), Math.Min(end, BufferEnd)), endLost: true);
            inStream = false;
            Release();
            return ready.ToList();
        }

        private ReadOnlySpan<byte> At(long at, int need)
        {
            // An offset outside the buffer yields an empty span, which callers treat as too short
            // to read.
            if (at < bufferAt || at >= BufferEnd)
                return default;
            var start = (int)(at - bufferAt);
            return buffer.AsSpan(start, Math.Min(need, buffer.Length - start));
        }

        private void Break(long at)
        {
            if (inStream)
                Close(at, endLost: true);
            inStream = false;
        }

        private void Run(bool final)
        {
            while (pos < BufferEnd)
            {
                // Far enough past the held clip that nothing can continue it.
                if (held is { } proven && pos - proven.End > Between)
                    Release();

                if (!inStream)
                {
                    // Outside a stream the only thing of interest is a pack
                    // header whose marker bits check out.
                    var packAt = NextPack(At(pos, int.MaxValue));
                    if (packAt < 0)
                    {
                        // The last 13 bytes are left unread so that a 14-byte header straddling
                        // this chunk's end is found once the next chunk arrives.
                        pos = Math.Max(pos, BufferEnd - 13);
                        return;
                    }

                    pos += packAt;
                    inStream = true;
                    entered = pos;
                    lastPack = -1;
                    packClock = null;
                    continue;
                }

                var span = At(pos, 64);
                if (span.Length < 14 && !final)
                    return;               // a header could straddle the buffer's end
                if (span.Length < 6 || span[0] != 0 || span[1] != 0 || span[2] != 1)
                {
                    Break(pos);
                    pos++;
                    continue;
                }

                var code = span[3];
                if (code == 0xBA)
                {
                    if (PackClock(span) is not { } checkedClock)
                    {
                        Break(pos);
                        pos++;
                        continue;
                    }
                    lastPack = pos;
                    packClock = checkedClock;
                    if (clip is not null)
                    {
                        clip.PriorPackClock = clip.PackClock;
                        clip.PackClock = checkedClock;
                    }
                    // A pack header is 14 bytes plus the stuffing count held in the low 3 bits of
                    // byte 13. A byte 13 of 0xFF makes it 21 bytes.
                    pos += 14 + (span[13] & 0b111);
                    continue;
                }

                if (code == 0xB9)
                {
                    Close(pos + 4, endLost: false);
                    inStream = false;
                    pos += 4;
                    continue;
                }

                // Start codes below 0xBB, other than the pack header and end code handled above,
                // carry no length field here. The stream is taken as broken.
                if (code < 0xBB)
                {
                    Break(pos);
                    pos++;
                    continue;
                }

                var length = span[4] << 8 | span[5];
                // A program stream map is where Hikvision puts a picture's time.
                if (code == 0xBC)
                {
                    var map = At(pos, 6 + length);
                    if (map.Length < 6 + length && !final)
                        return;           // the map could straddle the buffer's end
                    // A time read close behind a pack header is placed at that
                    // header.
                    if (MapTime(map) is { } time)
                        Mark(lastPack >= 0 && pos - lastPack < 256 ? lastPack : pos, time, packClock);
                }
                // Every other packet is skipped by its 16-bit length field. A length of 0x1000
                // moves on 4,102 bytes.
                pos += 6 + length;
            }
        }

        private void Close(long at, bool endLost)
        {
            // A clip shorter than MinClip is dropped, but the clip being built is cleared either
            // way.
            if (clip is { } found && at - found.Start >= MinClip)
            {
                var last = found.Last;
                // Time stamps are sparse: where the stream ran on past its last
                // time stamp, the pack-header clock carries the end on. A clip
                // closed at a pack header leaves that header to what follows.
                if ((at == lastPack ? found.PriorPackClock : found.PackClock) is { } readTo
                    && found.LastClock is { } written
                    && readTo > written
                    && (readTo - written) / 90_000.0 < 600)
                    last = last.AddMilliseconds(Math.Round((readTo - written) / 90.0));

                var result = new LostClip(found.Start, at, found.First, last,
                    found.KeyFrames, found.StartLost, endLost, found.Picture);

                Release();
                // A clip cut by a break is held, not handed back, until what follows shows whether
                // it continues.
                if (endLost)
                    held = result;
                else
                    ready.Add(result);
                lastFound = result;
            }

            clip = null;
        }

        private void Mark(long at, DateTime time, long? clock)
        {
            // A time stamp that does not continue the clip starts a new recording.
            if (clip is { } current && !Continues(current, time, clock))
            {
                Close(at, endLost: false);
                nextRecording = at;
            }

            if (clip is null)
            {
                // A clip that opens neither where the stream was entered nor
                // where the last recording stopped has lost its beginning. One
                // that does continues a held clip close before it, whose end is
                // then not lost.
                var truncated = at != entered && at != nextRecording;
                if (!truncated)
                    if (held is { } previous && at - previous.End <= Between)
                        held = previous with { EndLost = false };
                Release();
                clip = new Building(at, time, clock, truncated, PictureSize(At(at, Keep)));
            }
            else
            {
                clip.Last = time;
                clip.LastClock = clock;
                clip.KeyFrames++;
            }
        }
    }
}
