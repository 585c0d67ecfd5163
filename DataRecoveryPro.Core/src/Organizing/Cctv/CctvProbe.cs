using System.Buffers.Binary;
using System.Globalization;
using System.Text.RegularExpressions;
using DataRecoveryPro.Core.Devices;
using DataRecoveryPro.Core.Scanning;
using DataRecoveryPro.Core.Signatures;

namespace DataRecoveryPro.Core.Organizing.Cctv;

/// <summary>Recognises a recorder's own video and settles the two unknowns every CCTV sort shares: which camera and when.</summary>
/// <remarks>
/// Two front ends feed the same value type. The name front end (<see cref="FromName"/>) costs nothing and runs
/// over every recorder file already named. The content front end reads the bytes: the recorder's own per-frame
/// stamps for Hikvision, the DHAV frame headers for Dahua.
/// </remarks>
public static partial class CctvProbe
{
    /// <summary>Enough for the file's opening stamps, past the container header that comes first.</summary>
    private const int HeadBytes = 1 << 20;
    /// <summary>The slice at the end of the file where its last stamps are.</summary>
    private const int TailBytes = 2 << 20;
    /// <summary>Below this rate a stamped span is longer than the file's bytes could have filled.</summary>
    public const int MinimumBytesPerSecond = 1024;
    private const int DhavHeader = 24;

    /// <summary>How far the stream's clock may stand outside the index's span for the same recording.</summary>
    public static readonly TimeSpan IndexTimeSlack = TimeSpan.FromMinutes(5);

    /// <summary>The longest span taken on the recorder's word without checking it against the file's size.</summary>
    public static readonly TimeSpan LongestUncheckedSpan = TimeSpan.FromMinutes(10);

    /// <summary>Video whose extension a recorder or its export could have written.</summary>
    public static bool IsCandidate(RecoverableFile file) => file.Category is FileCategory.Video &&
        file.Extension is
            "dav" or "264" or "265" or "mpg" or "mp4" or "avi" or "mkv" or "asf" or
            "h264" or "h265" or "hevc" or "mpeg" or "ps" or "ts";

    /// <summary>
    /// True when the whole recovery is the recorder's disk rather than a camera's card.
    /// </summary>
    /// <remarks>
    /// A volume the recorder formatted says so plainly. With no readable volume at all, the evidence is the
    /// footage itself.
    /// </remarks>
    public static bool IsRecorderDisk(IEnumerable<ScannedVolume> volumes, IEnumerable<RecoverableFile> files)
    {
        var readable = volumes.Where(v => v.Readable).ToList();
        if (readable.Any(v => { var s = v.FileSystem; return s is "DHFS" or "Hikvision"; })) return true;
        if (readable.Count > 0) return false;
        // With no readable volume, footage in a recorder's raw formats is enough on its own;
        // container formats such as mp4 or avi are left out of this check because cameras and
        // exports write them too.
        return files.Any(f => f.Category is FileCategory.Video && f.Extension is "dav" or "264" or "265" or "mpg" or "h264" or "h265" or "hevc" or "ps");
    }

    /// <summary>Reads a recovered recording's stamps from the head and tail of the file.</summary>
    /// <remarks>
    /// The tail is only read when the file runs past the head, and never overlaps it.
    /// </remarks>
    public static CctvRecording Read(ISectorReader reader, RecoverableFile file)
    {
        ArgumentNullException.ThrowIfNull(reader);
        ArgumentNullException.ThrowIfNull(file);
        byte[] head = FileContent.ReadHead(reader, file, HeadBytes);
        // The tail starts at the later of HeadBytes and size minus TailBytes, and its length is
        // capped at the bytes past the head. For a 1.5 MiB file that gives a 0.5 MiB tail starting
        // at 1 MiB.
        byte[] tail = file.SizeInBytes > HeadBytes
            ? FileContent.ReadRange(reader, file, Math.Max(HeadBytes, file.SizeInBytes - TailBytes),
                (int)Math.Min(TailBytes, file.SizeInBytes - HeadBytes))
            : [];
        // The byte-rate check runs before the name is merged, so a stream end that the bytes could
        // not have filled is dropped, and then the name's end does not replace it because the
        // stream's start still wins.
        CctvRecording from = WithinItsBytes(FromContent(head, tail), file.SizeInBytes);
        CctvRecording named = FromName(file.Name, file.OriginalPath);
        return Combine(from, named);
    }

    /// <summary>Takes the camera the recorder's own index put at this disk position.</summary>
    /// <remarks>
    /// A stream clock that falls outside the index entry's span is refused rather than believed.
    /// </remarks>
    public static CctvRecording WithIndex(CctvRecording recording, long diskOffset, HikvisionIndex index)
    {
        // Dahua streams carry their own channel in every frame header, so the index is consulted
        // only when the stream itself did not name the channel.
        if (index is null || recording.Recorder is CctvRecorder.Dahua || recording.ChannelFrom is CctvEvidence.RecorderStream)
            return recording;
        HikvisionBlock? block = index.BlockAt(diskOffset);
        if (block is null || !block.HoldsFootage || block.Channel is not int channel) return recording;
        // A position past the block's recorded data end lies in unwritten space inside the block,
        // so the block's channel says nothing about it.
        if (block.DataEnd > 0 && diskOffset >= block.DataEnd) return recording;
        // A stream start more than IndexTimeSlack outside the block's span means the file is
        // unlikely to be that block's recording, so the index channel is not applied.
        if (recording.Start is var first && first is not null && block.Start is var indexed0 && indexed0 is not null &&
            block.End is var indexed1 && indexed1 is not null && (first.Value < indexed0.Value - IndexTimeSlack || first.Value > indexed1.Value + IndexTimeSlack))
            return recording;
        return recording with { Recorder = DataRecoveryPro.Core.Organizing.Cctv.CctvRecorder.Hikvision, Channel = channel, ChannelFrom = CctvEvidence.RecorderIndex, SubStream = block.IsSubStream };
    }

    /// <summary>A long stamped span is kept only when the file's bytes could have filled it.</summary>
    public static CctvRecording WithinItsBytes(CctvRecording recording, long size)
    {
        // For example, a 30 MB file stamped as spanning 10 hours works out to about 833 bytes per
        // second. That is below MinimumBytesPerSecond, so the end is dropped while the start is
        // kept.
        if (recording.Duration is not { } span || span <= LongestUncheckedSpan) return recording;
        var spare = size / span.TotalSeconds;

        if (spare < MinimumBytesPerSecond)
            return recording with { End = null, EndFromStreamClock = false };
        return recording;
    }

    /// <summary>Stream-derived fields win where they exist; the name fills in the rest.</summary>
    public static CctvRecording Combine(CctvRecording stream, CctvRecording name) =>
        stream with
        {
            Recorder = stream.Recorder != CctvRecorder.Unknown ? stream.Recorder : name.Recorder,
            Channel = stream.Channel ?? name.Channel,
            ChannelFrom = stream.Channel is not null ? stream.ChannelFrom : name.ChannelFrom,
            Start = stream.Start ?? name.Start,
            End = stream.Start is not null ? stream.End : name.End,
            TimeFrom = stream.Start is not null ? stream.TimeFrom : name.TimeFrom,
            EndFromStreamClock = stream.Start is not null && stream.EndFromStreamClock,
        };

    /// <summary>
    /// The file's own words: Dahua's DHAV frame headers first, then Hikvision's per-frame stamps.
    /// </summary>
    public static CctvRecording FromContent(ReadOnlySpan<byte> head, ReadOnlySpan<byte> tail) =>
        Dahua(head, tail) is { } dahua ? dahua
            : Hikvision(head, tail) is { } stamps ? stamps
            : CctvRecording.Nothing;

    /// <summary>
    /// Hikvision's stamps from the head and tail, accepted only when both run forward and agree with each other.
    /// Without tail stamps the end comes from the last pack clock, or else from the head's last stamp.
    /// </summary>
    private static CctvRecording? Hikvision(ReadOnlySpan<byte> head, ReadOnlySpan<byte> tail)
    {
        List<HikStamp> early = HikStamps(head);
        if (early.Count == 0) return null;
        List<HikStamp> late = HikStamps(tail);
        if (early.Count + late.Count < 2 || !RunsForward(early) || !RunsForward(late)) return null;
        // The head's first stamp and the tail's last stamp must lie within a day and agree with
        // the pack clock; otherwise head and tail are taken to be from different recordings and
        // nothing is claimed.
        if (late.Count > 0 && !InStep(early[0], late[^1])) return null;

        HikStamp first = early[0];
        DateTime? end = null;
        bool endFromClock = false;
        if (late.Count > 0)
            end = late[^1].Time;
        else if (first.Clock is long startClock && LastClock(tail) is long endClock
            && endClock > startClock && (endClock - startClock) / 90_000d < 86_400)
        {
            end = first.Time.AddSeconds((endClock - startClock) / 90_000d);
            endFromClock = true;
        }
        else if (early.Count > 1)
            end = early[^1].Time;

        return new CctvRecording { Recorder = CctvRecorder.Hikvision, Start = first.Time, End = end, TimeFrom = CctvEvidence.RecorderStream, EndFromStreamClock = endFromClock };
    }

    /// <summary>
    /// Every stamp in order, no more than ten minutes after the one before, and in step with the pack clock where both carry one.
    /// </summary>
    private static bool RunsForward(List<HikStamp> stamps)
    {
        for (int i = 1; i < stamps.Count; i++)
        {
            double elapsed = (stamps[i].Time - stamps[i - 1].Time).TotalSeconds;
            if (elapsed < 0 || elapsed > 600) return false;
            // The check applies only when the clock has moved forward; a clock reset between packs
            // is let through instead of rejecting the file.
            if (stamps[i].Clock is long clock && stamps[i - 1].Clock is long previous && clock > previous
                && Math.Abs((clock - previous) / 90_000d - elapsed) > 2)
                return false;
        }
        return true;
    }

    /// <summary>The first and last stamps lie within a day of each other, and the pack clock agrees with the gap between them.</summary>
    private static bool InStep(HikStamp first, HikStamp last)
    {
        double elapsed = (last.Time - first.Time).TotalSeconds;
        if (elapsed < 0 || elapsed > 86_400) return false;

        if (first.Clock is long j && last.Clock is long k && k > j)
            return Math.Abs((k - j) / 90_000d - elapsed) <= Math.Max(2, elapsed * 0.02);
        return true;
    }

    /// <summary>
    /// Hikvision's own per-frame stamps, each with the pack clock last seen before it.
    /// </summary>
    private static List<HikStamp> HikStamps(ReadOnlySpan<byte> data)
    {
        List<HikStamp> stamps = [];
        long? clock = null;
        // Moves one byte at a time so a start code at any alignment is found; 40 bytes past the
        // position must remain, which covers the pack header and the container's fixed fields read
        // below.
        for (int position = 0; position + 40 < data.Length; position++)
        {
            if (data[position] is not 0 || data[position + 1] is not 0 || data[position + 2] is not 1) continue;
            // A pack header updates the clock carried into every later stamp; one that fails
            // PackClock's marker-bit checks leaves the previous clock in place.
            if (data[position + 3] == 0xBA && PackClock(data[position..]) is { } packed) clock = packed;
            if (data[position + 3] != 0xBC) continue;

            // The container: a 16-bit length at position+4, a 16-bit header length at position+8, then tagged
            // sections of a tag byte and a length byte.
            int length = (data[position + 4] << 8) | data[position + 5];
            int offset = (data[position + 8] << 8) | data[position + 9];
            // The section walk stops at the smaller of the two declared lengths and never runs
            // past the slice, so a torn container near the slice's end is read only as far as it
            // goes.
            int end = Math.Min(data.Length, position + 10 + Math.Min(offset, length));
            for (int at = position + 10; at + 2 <= end;)
            {
                byte section = data[at], sectionLength = data[at + 1];
                // A section whose declared length overruns the container ends the walk rather than
                // reading into the next structure.
                if (at + 2 + sectionLength > end) break;
                // Only a 0x40 section that begins with the bytes 0x48 0x4B and is at least 10 long
                // is taken as a stamp; the six packed time bytes start four bytes into its body.
                if (section is 0x40 && sectionLength >= 10 && data[at + 2] is 0x48 && data[at + 3] is 0x4B
                    && DecodeHikTime(data.Slice(at + 6, 6)) is { } time)
                    stamps.Add(new(time, position, clock));
                at += 2 + sectionLength;
            }
        }
        return stamps;
    }

    /// <summary>
    /// Hikvision's packed stamp, most significant first: year - 2000, month, day, hour, minute, second, millisecond.
    /// </summary>
    public static DateTime? DecodeHikTime(ReadOnlySpan<byte> six)
    {
        if (six.Length < 6) return null;
        ulong bits = 0;
        // The six bytes are packed into the low 48 bits, so the shifts below count from the least
        // significant end: the year is in the top byte and the millisecond in the ten bits above
        // the low four.
        foreach (byte b in six[..6]) bits = bits << 8 | b;
        int year = 2000 + (int)(bits >> 40 & 255), month = (int)(bits >> 36 & 15), day = (int)(bits >> 31 & 31),
            hour = (int)(bits >> 26 & 31), minute = (int)(bits >> 20 & 63), second = (int)(bits >> 14 & 63),
            millisecond = (int)(bits >> 4 & 1023);
        // A millisecond field can hold up to 1023, so values of 1000 and above are refused along
        // with impossible dates.
        if (!Plausible(year, month, day, hour, minute, second) || millisecond >= 1000) return null;
        return new DateTime(year, month, day, hour, minute, second, millisecond, DateTimeKind.Unspecified);
    }

    /// <summary>The last pack clock in the slice.</summary>
    private static long? LastClock(ReadOnlySpan<byte> data)
    {
        // The scan goes backwards from the last position that still leaves 14 bytes, which is the
        // most PackClock reads, so the first match found is the last pack in the slice.
        for (int at = data.Length - 14; at >= 0; at--)
        {
            if (data[at] == 0 && data[at + 1] == 0 && data[at + 2] == 1 && data[at + 3] == 0xBA
                && PackClock(data[at..]) is { } clock)
                return clock;
        }
        return null;
    }

    /// <summary>
    /// The system clock reference a pack header carries, in 90 kHz ticks.
    /// </summary>
    private static long? PackClock(ReadOnlySpan<byte> p) => p.Length >= 14 && (p[4] & 0xC4) is 0x44 && (p[6] & 4) is not 0 && (p[8] & 4) is not 0 && (p[9] & 1) is not 0
        ? (long)(p[4] & 0x38) << 27 | (long)(p[4] & 3) << 28 | (long)p[5] << 20
          | (long)(p[6] & 0xF8) << 12 | (long)(p[6] & 3) << 13 | (long)p[7] << 5 | (long)(p[8] >> 3)
        : null;

    /// <summary>A camera said what it was filming and when it meant it, or the file has no claim to either.</summary>
    private static CctvRecording? Dahua(ReadOnlySpan<byte> head, ReadOnlySpan<byte> tail)
    {
        if (FirstDhav(head) is not { } first) return null;
        (int Channel, DateTime Time)? last = LastDhav(tail) ?? LastDhav(head);
        // An end is taken only from a frame on the same channel that is not earlier than the
        // start; otherwise the clip's end is left unknown.
        DateTime? end = last is { } final && final.Channel == first.Channel && final.Time >= first.Time ? final.Time : null;
        return new CctvRecording { Recorder = CctvRecorder.Dahua, Channel = first.Channel, ChannelFrom = CctvEvidence.RecorderStream, Start = first.Time, End = end, TimeFrom = CctvEvidence.RecorderStream };
    }

    /// <summary>The first header that starts a whole frame, else the first header that decodes at all.</summary>
    private static (int Channel, DateTime Time)? FirstDhav(ReadOnlySpan<byte> data)
    {
        (int Channel, DateTime Time)? fallback = null;
        int next;
        for (int at = data.IndexOf("DHAV"u8); at >= 0 && at + DhavHeader <= data.Length; at = next)
        {
            if (DhavAt(data[at..]) is { } found)
            {
                if (Whole(data[at..])) return found;
                fallback ??= found;
            }
            // Searching again from one byte on lets overlapping or false matches be passed over
            // without skipping a real header just after them.
            int later = data[(at + 1)..].IndexOf("DHAV"u8);
            next = later < 0 ? -1 : at + 1 + later;
        }
        return fallback;
    }

    /// <summary>The last header that starts a whole frame, else the last header that decodes at all.</summary>
    private static (int Channel, DateTime Time)? LastDhav(ReadOnlySpan<byte> data)
    {
        (int Channel, DateTime Time)? fallback = null;
        int next;
        for (int at = data.LastIndexOf("DHAV"u8); at >= 0; at = next)
        {
            if (at + DhavHeader <= data.Length && DhavAt(data[at..]) is { } found)
            {
                if (Whole(data[at..])) return found;
                fallback ??= found;
            }
            next = at == 0 ? -1 : data[..at].LastIndexOf("DHAV"u8);
        }
        return fallback;
    }

    /// <summary>The frame's own length says where it ends, and the trailer there repeats that length.</summary>
    private static bool Whole(ReadOnlySpan<byte> frame) => BinaryPrimitives.ReadUInt32LittleEndian(frame[12..]) is var length && length >= 32
        && length <= frame.Length && frame[((int)length - 8)..].StartsWith("dhav"u8)
        && BinaryPrimitives.ReadUInt32LittleEndian(frame[((int)length - 4)..]) == length;

    private static (int Channel, DateTime Time)? DhavAt(ReadOnlySpan<byte> h)
    {
        if (!FormatWalkers.DhavHeaderHolds(h)) return null;

        // A header with 241 in this byte is passed over and does not give a channel or time.
        if (h[4] is 241) return null;
        if (DecodeDhavTime(BinaryPrimitives.ReadUInt32LittleEndian(h[16..])) is not { } time) return null;
        return (h[6], time);
    }

    /// <summary>
    /// Dahua's packed timecode, least significant first: second, minute, hour, day, month, then year - 2000.
    /// </summary>
    public static DateTime? DecodeDhavTime(uint t)
    {
        int second = (int)(t & 63), minute = (int)(t >> 6 & 63), hour = (int)(t >> 12 & 31), day = (int)(t >> 17 & 31),
            month = (int)(t >> 22 & 15), year = 2000 + (int)(t >> 26 & 63);
        return Plausible(year, month, day, hour, minute, second)
            ? new DateTime(year, month, day, hour, minute, second, DateTimeKind.Unspecified) : null;
    }

    private static bool Plausible(int year, int month, int day, int hour, int minute, int second) =>
        year >= 2000 && year <= 2099 && month is >= 1 and <= 12 && day >= 1 && day <= DateTime.DaysInMonth(year, month)
        && hour <= 23 && minute <= 59 && second <= 59;

    /// <summary>The recorder's own directory tree: date, channel, dav, hour, then the clip's start and end.</summary>
    [GeneratedRegex(@"(?<date>\d{4}-\d{2}-\d{2})[\\/](?<ch>\d{3})[\\/]dav[\\/]\d{2}[\\/](?<from>\d{2}\.\d{2}\.\d{2})-(?<to>\d{2}\.\d{2}\.\d{2})", RegexOptions.IgnoreCase)]
    private static partial Regex DahuaPath();

    /// <summary>An exported clip's name: channel, stream, start and end.</summary>
    [GeneratedRegex(@"ch(?<ch>\d{1,3})_(?:main|sub|extra)?_?(?<from>\d{14})_(?<to>\d{14})", RegexOptions.IgnoreCase)]
    private static partial Regex DahuaExport();

    /// <summary>A channel and a timecode in whatever order a renamer left them.</summary>
    [GeneratedRegex(@"(?:^|[^a-z])ch(?<ch>\d{1,3})[_-](?<from>\d{14})(?:[_-](?<to>\d{14}))?", RegexOptions.IgnoreCase)]
    private static partial Regex ChannelAndTime();

    /// <summary>yyyyMMdd_HHmmss with the date meaning something, so version strings and serial numbers stay out.</summary>
    [GeneratedRegex(@"(?<!\d)(?<d>20\d{6})[_-]?(?<t>\d{6})(?!\d)")]
    private static partial Regex TimeOnly();

    /// <param name="name">The bare file name.</param>
    /// <param name="path">The recovered path, where the recorder's directory names are and the bare name usually isn't.</param>
    public static CctvRecording FromName(string name, string path)
    {
        var whole = path is { Length: > 0 } ? path.TrimEnd('\\', '/') : name;
        // The path usually holds only the directories, so the name is added after them for the
        // directory pattern to match a full tree.
        if (!whole.EndsWith(name, StringComparison.OrdinalIgnoreCase)) whole = $"{whole}\\{name}";
        if (DahuaPath().Match(whole) is { Success: true } tree
            && DateTime.TryParseExact($"{tree.Groups["date"].Value} {tree.Groups["from"].Value}",
                "yyyy-MM-dd HH.mm.ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out var fromTime)
            && DateTime.TryParseExact($"{tree.Groups["date"].Value} {tree.Groups["to"].Value}",
                "yyyy-MM-dd HH.mm.ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out var toTime))
        {
            // A clip that crosses midnight has an end time earlier than its start on the same
            // date, so one day is added to it.
            if (toTime < fromTime) toTime = toTime.AddDays(1);
            return File(CctvRecorder.Dahua, int.Parse(tree.Groups["ch"].Value, CultureInfo.InvariantCulture), fromTime, toTime);
        }
        if (DahuaExport().Match(name) is { Success: true } export
            && Stamp(export.Groups["from"].Value) is { } exportedFrom
            && Stamp(export.Groups["to"].Value) is { } exportedTo && exportedTo >= exportedFrom)
            return File(CctvRecorder.Dahua, int.Parse(export.Groups["ch"].Value, CultureInfo.InvariantCulture), exportedFrom, exportedTo);

        if (ChannelAndTime().Match(name) is { Success: true } stamped && Stamp(stamped.Groups["from"].Value) is { } start)
        {
            var end = stamped.Groups["to"].Success ? Stamp(stamped.Groups["to"].Value) : null;
            return File(CctvRecorder.Unknown, int.Parse(stamped.Groups["ch"].Value, CultureInfo.InvariantCulture), start, end is not null && end >= start ? end : null);
        }

        if (TimeOnly().Match(name) is { Success: true } dated && Stamp(dated.Groups["d"].Value + dated.Groups["t"].Value) is { } time)
            return new CctvRecording { Start = time, TimeFrom = CctvEvidence.FileName };
        return CctvRecording.Nothing;
    }

    /// <summary>A stamp that names a plausible year; a 14-digit run in a file name that didn't is somebody's numbering.</summary>
    private static DateTime? Stamp(string fourteen) => DateTime.TryParseExact(fourteen, "yyyyMMddHHmmss", CultureInfo.InvariantCulture, DateTimeStyles.None, out var result)
        && result.Year is >= 2000 and <= 2099 ? result : null;

    /// <summary>A recording whose camera and times were read from its name.</summary>
    internal static CctvRecording File(CctvRecorder recorder, int channel, DateTime start, DateTime? end) =>
        new() { Recorder = recorder, Channel = channel, ChannelFrom = CctvEvidence.FileName, Start = start, End = end, TimeFrom = CctvEvidence.FileName };

    private readonly record struct HikStamp(DateTime Time, long Offset, long? Clock);
}
