using System.Diagnostics;
using System.Globalization;
using System.Text.RegularExpressions;

namespace DataRecoveryPro.Core.Preview;

/// <summary>
/// The outside media engine (ffmpeg) the preview hands what Windows cannot play or draw: where
/// it is, which containers need it, the input format to name for a raw stream, and the
/// durations and pictures it gives back.
/// </summary>
public static partial class PreviewConverter
{
    /// <summary>Containers and streams Media Foundation has no decoder for, so they are converted to play.</summary>
    private static readonly HashSet<string> NotPlayable = new(StringComparer.OrdinalIgnoreCase)
    {
        "flv", "f4v", "webm", "ogv", "ogg", "oga", "opus", "rm", "rmvb", "ra", "vob", "mpg", "mpeg", "m2v", "mxf",
        "dav", "h264", "h265", "264", "265", "hevc", "amr", "ape", "dts", "caf", "braw", "r3d", "insv", "lrv",
    };

    /// <summary>Still-picture formats Windows cannot draw without a codec pack, which the engine turns into a PNG.</summary>
    private static readonly HashSet<string> StillImages = new(StringComparer.OrdinalIgnoreCase)
    {
        "heic", "heif", "avif", "jxl", "jp2", "j2k", "psd", "tga", "pcx", "xcf", "dds", "exr", "hdr",
    };

    /// <summary>Whether a file of this extension is one Windows cannot play, so it is converted first.</summary>
    public static bool WindowsCannotPlay(string extension) => NotPlayable.Contains(extension.TrimStart('.'));

    /// <summary>Whether a file of this extension is a still picture the engine converts for the preview.</summary>
    public static bool IsStillImageFormat(string extension) => StillImages.Contains(extension.TrimStart('.'));

    /// <summary>
    /// The input format to name to the engine for a stream it cannot recognise by itself (a raw
    /// H.264 or H.265 stream, a DHAV recording, an MPEG stream carved without its name), or
    /// <see langword="null"/> to let it probe.
    /// </summary>
    public static string? InputFormat(string extension, ReadOnlySpan<byte> head)
    {
        if (head.Length >= 4 && head.StartsWith("DHAV"u8))
            return "dhav";
        var start = head.IndexOf((ReadOnlySpan<byte>)[0, 0, 1]);
        if (start >= 0 && start + 3 < head.Length && start <= 1 && head[..start].IndexOfAnyExcept((byte)0) < 0)
        {
            var unit = head[start + 3];
            if (unit == 0xBA)
                return "mpeg";
            // An H.265 unit header names its type in bits 1-6 (32-34 are its parameter sets); an H.264 one in bits 0-4.
            if (((unit >> 1) & 0x3F) is 32 or 33 or 34 && (unit & 0x81) == 0)
                return "hevc";
            if ((unit & 0x1F) is 7 or 8 or 9 && (unit & 0x80) == 0)
                return "h264";
        }
        return extension.TrimStart('.').ToLowerInvariant() switch
        {
            "h264" or "264" => "h264",
            "h265" or "265" or "hevc" => "hevc",
            "dav" => "dhav",
            "ts" or "mts" or "m2ts" => "mpegts",
            "mpg" or "mpeg" or "vob" or "m2v" => "mpeg",
            "amr" => "amr",
            "aac" => "aac",
            _ => null,
        };
    }

    /// <summary>
    /// The media engine's path: ffmpeg beside the program or in its tools folder, else on the
    /// PATH. <see langword="null"/> when there is none.
    /// </summary>
    public static string? FindEngine()
    {
        var name = OperatingSystem.IsWindows() ? "ffmpeg.exe" : "ffmpeg";
        var beside = AppContext.BaseDirectory;
        foreach (var candidate in new[] { Path.Combine(beside, name), Path.Combine(beside, "tools", name), Path.Combine(beside, "ffmpeg", name) })
        {
            if (File.Exists(candidate))
                return candidate;
        }
        foreach (var folder in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
        {
            try
            {
                var candidate = Path.Combine(folder.Trim('"'), name);
                if (File.Exists(candidate))
                    return candidate;
            }
            catch (ArgumentException)
            {
                // A PATH entry with characters no path may hold is passed over.
            }
        }
        return null;
    }

    [GeneratedRegex(@"(?:Duration:|time=)\s*(\d+):(\d{2}):(\d{2}(?:\.\d+)?)")]
    private static partial Regex DurationPattern();

    /// <summary>The duration an engine line states ("Duration: 00:01:23.45" or "time=00:00:05.00"), or <see langword="null"/>.</summary>
    public static TimeSpan? ParseDuration(string line)
    {
        if (string.IsNullOrEmpty(line))
            return null;
        var match = DurationPattern().Match(line);
        if (!match.Success)
            return null;
        var hours = int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture);
        var minutes = int.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture);
        var seconds = double.Parse(match.Groups[3].Value, CultureInfo.InvariantCulture);
        return TimeSpan.FromHours(hours) + TimeSpan.FromMinutes(minutes) + TimeSpan.FromSeconds(seconds);
    }

    /// <summary>
    /// A still picture turned into a PNG no larger than <paramref name="maxSide"/> on its longer
    /// side, by the engine; <see langword="null"/> when there is no engine or it cannot read the picture.
    /// </summary>
    public static async Task<byte[]?> StillImageAsync(byte[] image, string extension, int maxSide, CancellationToken cancellation)
    {
        ArgumentNullException.ThrowIfNull(image);
        if (FindEngine() is not { } engine)
            return null;
        var input = Path.Combine(Path.GetTempPath(), "drp-still-" + Guid.NewGuid().ToString("N") + "." + extension.TrimStart('.'));
        try
        {
            await File.WriteAllBytesAsync(input, image, cancellation).ConfigureAwait(false);
            var start = new ProcessStartInfo(engine)
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            foreach (var argument in new[] { "-hide_banner", "-loglevel", "error", "-i", input, "-frames:v", "1",
                "-vf", $"scale='min({maxSide},iw)':'min({maxSide},ih)':force_original_aspect_ratio=decrease", "-f", "image2pipe", "-c:v", "png", "-" })
                start.ArgumentList.Add(argument);
            using var process = Process.Start(start);
            if (process is null)
                return null;
            using var output = new MemoryStream();
            var copy = process.StandardOutput.BaseStream.CopyToAsync(output, cancellation);
            var errors = process.StandardError.ReadToEndAsync(cancellation);
            try
            {
                await copy.ConfigureAwait(false);
                await errors.ConfigureAwait(false);
                await process.WaitForExitAsync(cancellation).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                try { process.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
                throw;
            }
            return process.ExitCode == 0 && output.Length > 0 ? output.ToArray() : null;
        }
        finally
        {
            try { File.Delete(input); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }
}
