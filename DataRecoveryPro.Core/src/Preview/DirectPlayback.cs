using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace DataRecoveryPro.Core.Preview;

/// <summary>What FFmpeg reported about a stream.</summary>
public sealed record PlaybackInfo(
    TimeSpan? Duration,
    int Width,
    int Height,
    double FramesPerSecond,
    bool HasVideo,
    bool HasAudio);

/// <summary>
/// Playback that reads the recording's own bytes instead of a copy of it: FFmpeg is
/// given the file (or a byte offset into it) and pipes out raw frames and samples.
/// </summary>
public static class DirectPlayback
{
    /// <summary>The widest frame a panel is given; wider recordings are scaled down.</summary>
    public const int MaxWidth = 1280;
    /// <summary>
    /// Fixed output audio format; AudioBytesPerSecond depends on these two.
    /// </summary>
    public const int AudioRate = 48000;
    public const int AudioChannels = 2;
    /// <summary>One second of 16-bit stereo at the rate above — the unit positions are
    /// counted in.</summary>
    public const int AudioBytesPerSecond = AudioRate * AudioChannels * 2;
    /// <summary>
    /// A ceiling of a thousand hours, above which a reported duration is taken as noise.
    /// </summary>
    static readonly TimeSpan Implausible = TimeSpan.FromHours(1000);
    /// <summary>The input is opened leniently — a torn or damaged block is not a reason
    /// to refuse to show the rest.</summary>
    static readonly string[] Lenient =
    [
        "-fflags", "+genpts+discardcorrupt", "-err_detect", "ignore_err",
        "-analyzeduration", "20M", "-probesize", "20M"
    ];

    /// <summary>What is in a file and how long it lasts, without producing any of it.</summary>
    public static IReadOnlyList<string> ProbeArguments(string input, string? inputFormat) =>
    [
        "-hide_banner", "-nostdin", .. Lenient,
        .. inputFormat is null ? [] : new[] { "-f", inputFormat },
        "-i", input
    ];

    /// <summary>One stream's frames, sized for one panel, piped out as fixed-size BGRA
    /// images in order and with no conversion — which is what lets the position be
    /// worked out from how many of them have come through.</summary>
    public static IReadOnlyList<string> VideoArguments(
        string input, string? inputFormat, TimeSpan from, int width, int height) =>
    [
        "-hide_banner", "-nostdin", "-loglevel", "error", .. Lenient,
        // Named rather than inferred, because a raw stream has no length in its bytes.
        .. inputFormat is null ? [] : new[] { "-f", inputFormat },
        .. from <= TimeSpan.Zero ? [] : new[] { "-ss", Seconds(from) },
        "-i", input,
        "-map", "0:v:0", "-an", "-sn", "-dn",
        "-vf", $"scale={width}:{height}:flags=bilinear",
        "-pix_fmt", "bgra",
        "-fps_mode", "passthrough",
        "-f", "rawvideo",
        "pipe:1"
    ];

    /// <summary>The first audio stream as 16-bit stereo at <see cref="AudioRate"/>,
    /// starting where the video does.</summary>
    public static IReadOnlyList<string> AudioArguments(string input, string? inputFormat, TimeSpan from) =>
    [
        "-hide_banner", "-nostdin", "-loglevel", "error", .. Lenient,
        .. inputFormat is null ? [] : new[] { "-f", inputFormat },
        .. from <= TimeSpan.Zero ? [] : new[] { "-ss", Seconds(from) },
        "-i", input,
        "-map", "0:a:0", "-vn", "-sn", "-dn",
        "-ac", AudioChannels.ToString(CultureInfo.InvariantCulture),
        "-ar", AudioRate.ToString(CultureInfo.InvariantCulture),
        "-f", "s16le",
        "pipe:1"
    ];

    /// <summary>Whether a container may be sought into by bytes.</summary>
    public static bool SeeksByBytes(string? inputFormat) =>
        inputFormat is "dhav" or "h264" or "hevc";

    /// <summary>
    /// Where in the file a position begins, taken as the same proportion of the file's
    /// bytes as of its length.  Backed off by a frame's worth, so the offset lands
    /// before, never after, the position asked for.
    /// </summary>
    public static long ByteOffset(TimeSpan at, TimeSpan length, long size)
    {
        if (at <= TimeSpan.Zero || length <= TimeSpan.Zero || size <= 0)
            return 0;
        // Capped below one so the offset never reaches the file's end. For example, 30 s of a 60
        // s, 10 MB file gives 5 MB, less 512 KB, so about 4.5 MB.
        var fraction = Math.Clamp(at.TotalSeconds / length.TotalSeconds, 0, 0.999);
        // The back-off can go past the start on small files, so the result is floored at zero.
        return Math.Max(0, (long)(fraction * size) - FrameBytes);
    }

    /// <summary>
    /// A margin of 512 KB, taken to exceed one frame; the offset falls short of the position by at
    /// least this.
    /// </summary>
    const long FrameBytes = 512 * 1024;

    /// <summary>The address of the file read from a byte offset on; a DHAV read also
    /// asks to be synchronised onto the next frame.</summary>
    public static string StartingAt(string address, long offset, string? inputFormat = null) =>
        offset > 0
            ? address + "?from=" + offset.ToString(CultureInfo.InvariantCulture)
                + (inputFormat == "dhav" ? "&sync=dhav" : "")
            : address;

    /// <summary>The first whole frame at or after a point in a DHAV recording, preferring
    /// one tagged 0xFD.  A frame's header says where it ends, and only the closing
    /// marker there (or the end of the bytes read) says the frame is real.  Returns the
    /// point itself when no frame is found.</summary>
    public static long DhavFrameAt(Func<long, int, byte[]> read, long from, long length)
    {
        // At most eight megabytes are read, and never past the end; a start at or past the end
        // reads nothing, and the point itself is returned.
        var bytes = read(from, (int)Math.Min(8L * 1024 * 1024, Math.Max(0, length - from)));
        long fallback = -1;
        // Each next search starts one byte past the last match, so overlapping or rejected headers
        // never stop the scan. A header needs 24 bytes, so a match closer than that to the end
        // ends the loop.
        for (var at = bytes.AsSpan().IndexOf("DHAV"u8); at >= 0 && at + 24 <= bytes.Length;
             at = bytes.AsSpan(at + 1).IndexOf("DHAV"u8) is var next and >= 0 ? at + 1 + next : -1)
        {
            var tag = bytes[at + 4];
            var size = BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(at + 12));
            // A header is only trusted with a tag of 0xF0, 0xFC or 0xFD and a size from 32 up to
            // under four megabytes. The closing "dhav" sits eight bytes before the frame's end, so
            // a frame running past the bytes read is accepted on its header alone.
            if ((tag == 0xF0 || tag is >= 0xFC and <= 0xFD) && size is >= 32 and < 4194304
                && (at + size > bytes.Length || bytes.AsSpan((int)(at + size - 8), 4).SequenceEqual("dhav"u8)))
            {
                if (tag == 0xFD)
                    return from + at;
                // Only the first acceptable frame is kept as the fallback; a later 0xFD frame
                // still wins over it.
                fallback = fallback < 0 ? from + at : fallback;
            }
        }
        return fallback < 0 ? from : fallback;
    }

    /// <summary>The largest size the overlay's image can take — the recording's own
    /// shape, no wider than <see cref="MaxWidth"/> and on even edges.  (0, 0) when there
    /// is nothing to fit to.</summary>
    public static (int Width, int Height) Fit(int width, int height)
    {
        if (width <= 0 || height <= 0)
            return (0, 0);
        // Only ever scales down; narrower recordings keep their size. 1920x1080 becomes 1280x720.
        var scale = Math.Min(1.0, MaxWidth / (double)width);
        // Rounds to the nearest even number, never below 2, since odd edges are refused by common
        // pixel formats.
        static int Even(double v) => Math.Max(2, (int)Math.Round(v / 2) * 2);
        return (Even(width * scale), Even(height * scale));
    }

    /// <summary>Reads a probe's diagnostic output for the duration, the picture size and
    /// the frame rate, and stops at the output mapping.  A duration at or past the
    /// plausible ceiling is ignored.  Null when there is neither video nor audio.</summary>
    public static PlaybackInfo? ParseInfo(IEnumerable<string> lines)
    {
        TimeSpan? duration = null;
        int width = 0, height = 0;
        double fps = 0;
        bool video = false, audio = false;
        foreach (var line in lines)
        {
            // The output mapping repeats "Stream #" lines for the outputs, which would otherwise
            // be read as inputs.
            if (line.StartsWith("Output", StringComparison.Ordinal))
                break;
            // Only the first plausible duration is kept.
            if (duration is null)
            {
                var found = PreviewConverter.ParseDuration(line);
                // Anything at or past the ceiling is noise rather than a length.
                if (found is { } d && d > TimeSpan.Zero && d < Implausible)
                    duration = d;
            }
            if (line.TrimStart().StartsWith("Stream #", StringComparison.Ordinal))
            {
                // Only the first video stream with a readable size counts; cover art shows as a
                // video stream and is skipped.
                if (line.Contains(": Video:", StringComparison.Ordinal) && !video
                    && !line.Contains("attached pic", StringComparison.Ordinal))
                {
                    var size = VideoSize.Match(line);
                    if (size.Success)
                    {
                        video = true;
                        width = int.Parse(size.Groups[1].Value, CultureInfo.InvariantCulture);
                        height = int.Parse(size.Groups[2].Value, CultureInfo.InvariantCulture);
                        // The first rate from 0.5 to 240 is taken, whether reported as fps or tbr.
                        foreach (Match rate in Rate.Matches(line))
                            if (double.TryParse(rate.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var r)
                                && r is > 0.5 and <= 240) { fps = r; break; }
                    }
                }
                else if (line.Contains(": Audio:", StringComparison.Ordinal))
                    audio = true;
            }
        }
        // A missing frame rate falls back to 25 so frame counts can still be turned into time.
        return !video && !audio ? null
            : new(duration, width, height, fps > 0 ? fps : 25, video, audio);
    }

    public static async Task<PlaybackInfo?> ProbeAsync(
        string engine, string input, string? inputFormat, CancellationToken cancellationToken)
    {
        // Standard output is not redirected, as a probe produces none.
        using var process = Process.Start(Start(engine, ProbeArguments(input, inputFormat), false))
            ?? throw new InvalidOperationException("FFmpeg could not be started.");
        var lines = new List<string>();
        try
        {
            // FFmpeg writes its stream report to standard error; it is read to the end before
            // waiting, so a full pipe cannot stall the exit.
            while (await process.StandardError.ReadLineAsync(cancellationToken).ConfigureAwait(false) is { } line)
                lines.Add(line);
            await process.WaitForExitAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // A cancelled probe would otherwise leave FFmpeg running after the caller has gone.
            Kill(process);
            throw;
        }
        return ParseInfo(lines);
    }

    public static ProcessStartInfo Start(string engine, IReadOnlyList<string> arguments, bool output = true)
    {
        var start = new ProcessStartInfo(engine)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardOutput = output,
            RedirectStandardError = true,
            RedirectStandardInput = false
        };
        foreach (var argument in arguments)
            start.ArgumentList.Add(argument);
        return start;
    }

    /// <summary>Ends the whole FFmpeg process tree, or leaves it gone.  A process that
    /// has already exited is nothing to kill, and one that cannot be reached from here
    /// is not something its owner can act on either.</summary>
    public static void Kill(Process process)
    {
        try
        {
            if (!process.HasExited)
                process.Kill(entireProcessTree: true);
        }
        catch (InvalidOperationException) { }
        catch (System.ComponentModel.Win32Exception) { }
    }

    /// <summary>A recording's span from its own bytes: the timestamp of the first frame
    /// in its first two megabytes and of the last frame in its last two, plus a second.
    /// Null when either is missing or the span is not between zero and 48 hours.</summary>
    public static TimeSpan? DhavLength(Func<long, int, byte[]> read, long length)
    {
        if (length <= 0)
            return null;
        // Reads of two megabytes from each end; a null read counts as empty and so as no frame
        // found.
        var first = read(0, (int)Math.Min(2L << 20, length)) ?? [];
        var tailFrom = Math.Max(0, length - (2L << 20));
        var tail = read(tailFrom, (int)Math.Min(2L << 20, length - tailFrom)) ?? [];
        static int LastIndex(byte[] block, int from) =>
            block.AsSpan(0, Math.Min(block.Length, from + 4)).LastIndexOf("DHAV"u8);
        DateTime? FrameTime(byte[] block, bool last)
        {
            // Searching backwards, each step moves one byte before the last match, so a rejected
            // header is never found again.
            for (var at = last ? block.Length - 24 : 0; last ? at >= 0 : at + 24 <= block.Length;)
            {
                var next = last ? LastIndex(block, at)
                    : block.AsSpan(at) is var span && span.IndexOf("DHAV"u8) is var i && i >= 0 ? at + i : -1;
                at = next;
                if (at < 0 || at + 24 > block.Length)
                    return null;
                // The timestamp field sits sixteen bytes into the header, read little-endian; a
                // header whose time cannot be read is skipped.
                if (block[at + 4] is 0xF0 or >= 0xFC and <= 0xFD
                    && DataRecoveryPro.Core.Signatures.FormatWalkers.DhavTime(
                        BinaryPrimitives.ReadUInt32LittleEndian(block.AsSpan(at + 16))) is { } time)
                    return time;
                at += last ? -1 : 1;
            }
            return null;
        }
        var start = FrameTime(first, false);
        var end = FrameTime(tail, true);
        if (start is not { } a || end is not { } z)
            return null;
        // A second is added so that a recording whose first and last frames share a timestamp
        // still has a length.
        var duration = z - a + TimeSpan.FromSeconds(1);
        return duration > TimeSpan.Zero && duration < TimeSpan.FromHours(48) ? duration : null;
    }

    /// <summary>
    /// Invariant culture keeps the decimal point a dot whatever the machine's locale, with at most
    /// millisecond precision.
    /// </summary>
    static string Seconds(TimeSpan t) => t.TotalSeconds.ToString("0.###", CultureInfo.InvariantCulture);

    /// <summary>A picture size such as "1920x1080" in a stream line.</summary>
    static readonly System.Text.RegularExpressions.Regex VideoSize = new(
        @"\b(\d{2,5})x(\d{2,5})\b", System.Text.RegularExpressions.RegexOptions.CultureInvariant);
    /// <summary>
    /// Matches rates such as "29.97 fps" or "25 tbr" in a stream line.
    /// </summary>
    static readonly System.Text.RegularExpressions.Regex Rate = new(
        @"([\d.]+)\s+(fps|tbr)\b", System.Text.RegularExpressions.RegexOptions.CultureInvariant);
}
