namespace DataRecoveryPro.Core.Repair;

using System.Diagnostics;

using DataRecoveryPro.Core.Preview;

/// <summary>
/// Rebuilds damaged videos, judging a stream by decoding it instead of
/// trusting how many frames its header still claims.
/// </summary>
public static partial class VideoRebuilder
{
    /// <summary>The layout of raw 16-bit PCM audio.</summary>
    private sealed partial record Pcm
    {
        public int FrameBytes => Channels * 2;

        /// <summary>
        /// 48000 Hz stereo gives 4-byte frames and 192000 bytes per second.
        /// </summary>
        public double BytesPerSecond => Rate * FrameBytes;
    }

    /// <summary>One span of assembled output: original bytes or filled silence.</summary>
    private readonly record struct MediaPiece(long Offset, long Length, bool Silence = false);

    /// <summary>The outcome of decoding one stream.</summary>
    internal sealed record ProbeResult(int Errors, byte[] Luma);

    private sealed record HeaderSettings(int Log2MaxFrameNum, int PocType, int Log2MaxPocLsb, bool FrameMbsOnly,
        List<H26xStream.ParameterSets> Readings);

    /// <summary>One unit of the stream: its place, span and a short head.</summary>
    private sealed record SliceUnit(long Offset, long Length, int Type, bool Reference, byte[] Head)
    {
        public bool Whole => Length <= 320;
    }

    /// <summary>Decodes H.264 streams with the FFmpeg engine.</summary>
    private sealed class FfmpegProbe : IStreamProbe
    {
        private readonly string enginePath;

        public FfmpegProbe(string engine)
        {
            enginePath = engine;
        }

        /// <summary>
        /// Returns null when no engine is found or the lookup fails, so repair can go on without
        /// decoding.
        /// </summary>
        public static IStreamProbe? Create()
        {
            try
            {
                string? found = PreviewConverter.FindEngine();
                return found == null ? null : new FfmpegProbe(found);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
            {
                return null;
            }
        }

        /// <summary>Counts the decoder's error lines and, when asked, returns luma pixels.</summary>
        public ProbeResult? Decode(byte[] annexB, bool luma, CancellationToken cancellation, int strip = 0)
        {
            ProcessStartInfo spec = new(enginePath)
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            };

            // "-v error" leaves only error messages on stderr, and the banner and progress flags
            // keep other text out, so each stderr line counts as one error.
            string[] flags = ["-hide_banner", "-nostats", "-v", "error", "-threads", "1"];
            foreach (string flag in flags)
            {
                spec.ArgumentList.Add(flag);
            }

            // A stripped decode runs with error concealment turned off.
            if (strip > 0)
            {
                foreach (string flag in new[] { "-ec", "0" })
                {
                    spec.ArgumentList.Add(flag);
                }
            }

            foreach (string flag in new[] { "-f", "h264", "-i", "-" })
            {
                spec.ArgumentList.Add(flag);
            }

            // Only the leftmost strip of the picture is kept.
            if (strip > 0)
            {
                // Keeps a strip-wide, full-height column from the left edge. Gray output has one
                // byte per pixel, so strip 16 at height 1080 gives 17280 bytes per frame.
                foreach (string flag in new[] { "-vf", $"crop={strip}:ih:0:0" })
                {
                    spec.ArgumentList.Add(flag);
                }
            }

            string[] sink = luma
                ? ["-f", "rawvideo", "-pix_fmt", "gray", "-"]
                : ["-f", "null", "-"];
            foreach (string flag in sink)
            {
                spec.ArgumentList.Add(flag);
            }

            try
            {
                using Process? process = Process.Start(spec);
                if (process == null) return null;

                using CancellationTokenRegistration stop = cancellation.Register(() =>
                {
                    // Kill throws if the process has already exited; that case is ignored.
                    try { process.Kill(entireProcessTree: true); }
                    catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception) { }
                });

                using MemoryStream picture = new();
                // Both output pipes are drained before input is written, so the engine never
                // blocks on a full pipe while this side is still writing.
                Task copying = process.StandardOutput.BaseStream.CopyToAsync(picture, cancellation);
                Task<string> notes = process.StandardError.ReadToEndAsync(cancellation);

                try
                {
                    process.StandardInput.BaseStream.Write(annexB);
                    process.StandardInput.Close();
                }
                catch (IOException)
                {
                    // A reader that stopped early closes its end too.
                }

                // A decode that runs past 30 seconds is killed and gives no result.
                if (!process.WaitForExit(30000))
                {
                    process.Kill(entireProcessTree: true);
                    return null;
                }
                copying.Wait(cancellation);

                // Blank lines are dropped, so a clean decode yields zero errors.
                string[] lines = notes.Result.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                // The null sink writes nothing, so without luma the pixels are empty.
                byte[] pixels = luma ? picture.ToArray() : [];
                return new(lines.Length, pixels);
            }
            catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or IOException
                or InvalidOperationException or AggregateException)
            {
                Diagnostics.AuditLog.Debug("repair", $"FFmpeg could not be run to judge a video's settings: {ex.Message}");
                return null;
            }
        }
    }
}
