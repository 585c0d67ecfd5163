using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Text;
using DataRecoveryPro.Core.Devices;
using DataRecoveryPro.Core.Diagnostics;
using DataRecoveryPro.Core.Scanning;

namespace DataRecoveryPro.Core.Repair;

/// <summary>
/// Rebuilds video streams: carves frames out of wherever they sit, orders them and boxes them into a
/// correct stream described by a reference taken from a working sibling file.
/// </summary>
public static partial class VideoRebuilder
{
    private static readonly double[] StandardRates =
        [23.976, 24, 25, 29.97, 30, 47.952, 48, 50, 59.94, 60, 100, 119.88, 120];

    /// <summary>The tool used to probe streams; replaceable for tests.</summary>
    internal static IStreamProbe Probe { get; set; } = FfmpegProbe.Create();

    /// <summary>The stream description taken from a working file: codec, sample description, timing, size and NAL length size.</summary>
    public sealed record Reference(VideoCodec Codec, byte[] VideoSampleDescription, uint MediaTimescale,
        uint FrameDuration, int Width, int Height, int LengthSize, string SourceName)
    {
        /// <summary>The settings were found inside the damaged file itself.</summary>
        public bool FoundInside { get; init; }

        public bool Inferred { get; init; }
    }

    private static readonly ConcurrentQueue<Reference> Worked = new();
    private static int _triesLeft = 400;
    private static readonly long BudgetTicks = TimeSpan.FromMinutes(10).Ticks;

    private static readonly (int Width, int Height)[] CommonSizes =
    [
        (1920, 1080), (3840, 2160), (1280, 720), (1440, 1080), (2704, 1520), (2560, 1440), (4096, 2160),
        (2704, 2028), (2688, 1512), (1080, 1920), (720, 1280), (2160, 3840), (640, 480), (720, 480),
        (720, 576), (848, 480), (960, 540), (1280, 960), (1920, 1440), (2048, 1080), (3840, 2880),
        (5312, 2988), (5120, 2880), (1080, 1080), (640, 360), (704, 576), (352, 288), (2880, 2880),
        (2432, 1366),
    ];

    private static readonly byte[] AccessUnitDelimiter = [0, 0, 0, 1, 9, 0xF0];

    /// <summary>
    /// Guesses whether raw bytes are 16-bit PCM, and if so its byte order and whether it is stereo,
    /// from how smoothly neighbouring samples change.
    /// </summary>
    internal static bool SniffPcm(byte[] bytes, out bool little, out bool stereo)
    {
        // Silence is reported as little-endian stereo PCM, because these defaults stay when the
        // level check below returns early.
        little = true;
        stereo = true;
        // Under 1024 bytes there are too few samples to judge, so the bytes are never called PCM.
        if (bytes.Length < 1024) return false;
        double littleRoughness = Roughness(true, 2, out double littleLevel);
        double bigRoughness = Roughness(false, 2, out double bigLevel);
        // With the wrong byte order the high and low bytes swap, so neighbouring samples jump much
        // more; the smoother order wins, and a tie goes to little-endian.
        little = littleRoughness <= bigRoughness;
        // A mean level under 4 is near silence, where the ratios say little, so it counts as PCM
        // without testing the channel count.
        if ((little ? littleLevel : bigLevel) < 4) return true;
        double best = Math.Min(littleRoughness, bigRoughness);
        // Above 0.6 even the better byte order changes too fast for sound, so the bytes are taken
        // as not PCM.
        if (best > 0.6) return false;
        double neighbour = Roughness(little, 1, out _);
        // In stereo a step of two compares one channel with itself, while a step of one crosses
        // channels, so step two is at least as smooth; mono data is smoother at step one.
        stereo = best <= neighbour * 1.05;
        return true;

        double Roughness(bool le, int step, out double level)
        {
            double change = 0;
            double sum = 0;
            // A trailing odd byte is ignored.
            int samples = bytes.Length / 2;
            for (int i = 0; i + step < samples; i++)
            {
                int current = le
                    ? (short)(bytes[2 * i] | bytes[2 * i + 1] << 8)
                    : (short)(bytes[2 * i] << 8 | bytes[2 * i + 1]);
                int next = le
                    ? (short)(bytes[2 * (i + step)] | bytes[2 * (i + step) + 1] << 8)
                    : (short)(bytes[2 * (i + step)] << 8 | bytes[2 * (i + step) + 1]);
                change += Math.Abs(next - current);
                sum += Math.Abs(current);
            }
            level = sum / samples;
            // Change relative to loudness: a total change of 300 over a total level of 1000 gives
            // 0.3. The floor of 1 keeps all-zero data from dividing by zero.
            return change / Math.Max(1, sum);
        }
    }

    /// <summary>The chosen frames of every group, as pieces of the output.</summary>
    private static List<MediaPiece> PiecesOf(List<(Group Group, List<int> Picks)> all) =>
        all.SelectMany(k => k.Picks.Select(i =>
            new MediaPiece(k.Group.Frames[i].Offset, k.Group.Frames[i].Size, false))).ToList();

    /// <summary>
    /// Tries the candidate parameter sets against the slices and keeps those that read nearly as many of them
    /// as the best does, one per distinct way of reading them.
    /// </summary>
    private static (List<H26xStream.ParameterSets> Sets, int Valid) CandidateParameterSets(
        int pocType, int pocBits, bool mbsOnly, int frameNumBits, List<SliceUnit> slices)
    {
        // The first flag value whose best candidate reads enough slices wins, so true is preferred
        // even when false would read more.
        foreach (bool flagA in new[] { true, false })
        {
            var scored = new List<(H26xStream.ParameterSets Sets, int Valid, string Shape)>();
            foreach (bool flagB in new[] { true, false })
            foreach (uint valueA in new uint[] { 0, 1, 2, 3 })
            foreach (uint valueB in new uint[] { 0, 1 })
            foreach (bool flagC in new[] { false, true })
            foreach (uint valueC in new uint[] { 0, 1, 2 })
            {
                var sets = new H26xStream.ParameterSets(16, 16, frameNumBits, pocType, pocBits, mbsOnly, flagA,
                    valueA, valueB, flagC, valueC, flagB, true, 26, 4, 30.0, 0);
                H26xStream.SpsInfo info = sets.Info() with { PicSizeInMbs = 0 };
                int valid = 0;
                var shape = new StringBuilder();
                foreach (SliceUnit slice in slices)
                {
                    H26xStream.SliceStart? start = H26xStream.ReadSliceStart(slice.Head, info, slice.Whole, out int consumed);
                    if (start is { Valid: true }) valid++;
                    // The bytes each slice header takes form a shape; candidates with the same
                    // shape read every slice alike, so only the first of them is kept.
                    shape.Append(consumed).Append(',');
                }
                scored.Add((sets, valid, shape.ToString()));
            }

            int most = scored.Max(x => x.Valid);
            // With 50 slices the best candidate must read at least 40, or the next flag value is
            // tried.
            if (most < slices.Count * 0.8) continue;
            var seen = new HashSet<string>();
            // With a best of 45, the bar is 44.1, so only candidates that also read 45 remain.
            return (scored.Where(x => x.Valid >= most * 0.98 && seen.Add(x.Shape)).Select(x => x.Sets).ToList(), most);
        }
        return ([], 0);
    }

    /// <summary>
    /// Video settings (H.264 parameter sets) harvested from inside damaged files, kept distinct and capped in number.
    /// </summary>
    public sealed class SettingsPool
    {
        private const int MaxSettings = 64;
        private const int SearchBytes = 64 * 1024 * 1024;
        private const int Block = 4 * 1024 * 1024;

        private readonly object _gate = new();
        private readonly List<Reference> _found = [];
        private readonly HashSet<string> _seen = [];

        /// <summary>How many distinct settings have been recovered so far.</summary>
        public int Count { get { lock (_gate) return _found.Count; } }

        /// <summary>What has been shown so far, as a copy: the settings are reported while the work runs,
        /// before the run is over, so the caller cannot be handed the list that is still being filled.</summary>
        public IReadOnlyList<Reference> Snapshot() { lock (_gate) return [.. _found]; }

        /// <summary>Looks for settings written inside a damaged file and remembers what it holds.</summary>
        public void Harvest(ISectorReader reader, RecoverableFile file, CancellationToken cancellation)
        {
            if (file.ResidentData is not null || file.Compression is not null
                || file.Literals.Count > 0 || Count >= MaxSettings) return;
            var view = new FileView(reader, file);
            long scan = Math.Min(file.SizeInBytes, SearchBytes);
            for (long at = 0; at < scan; at += Block)
            {
                cancellation.ThrowIfCancellationRequested();
                // Each look runs a little past the block, so a record that starts near its end is still whole.
                byte[] window = view.Read(at, (int)Math.Min((long)Block + 1024, scan - at));
                // The four bytes before a marker hold its box length, so the search starts past them.
                for (int start = 4; start + 4 <= window.Length;)
                {
                    int found = window.AsSpan(start).IndexOf("avcC"u8);
                    if (found < 0) break;
                    int type = start + found;
                    start = type + 4;
                    // A marker in the overrun is left to the next block, so no box is read twice.
                    if (type < Block && ParameterSets(window, type) is { } parameters)
                        Add(parameters.Sps, parameters.Pps, file.Name);
                }
            }
        }

        private void Add(byte[] sps, byte[] pps, string source)
        {
            var key = Convert.ToHexString(sps) + Convert.ToHexString(pps);
            Reference? reference;
            // The key is remembered even when parsing then fails, so a pair that cannot be read is
            // not tried again; parsing runs outside the lock.
            lock (_gate) if (_found.Count >= MaxSettings || !_seen.Add(key)) return;
            reference = FromParameterSets(sps, pps, source);
            if (reference is null) return;
            lock (_gate)
                _found.Add(reference with { FoundInside = true });
            AuditLog.Debug("repair", $"Video settings ({reference.Width}x{reference.Height}) found inside '{source}'.");
        }

        /// <summary>A length-prefixed run under a file's sample description that starts like an H.264 SPS followed by a PPS.</summary>
        internal static (byte[] Sps, byte[] Pps)? ParameterSets(byte[] data, int type)
        {
            if (type < 4 || type + 4 + 7 > data.Length) return null;
            // The length covers the whole box from its length field: a marker at 100 with length
            // 40 spans 96 to 135.
            uint length = BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(type - 4));
            if (length < 16 || length > 1024 || type - 4 + length > data.Length) return null;
            int at = type + 4, end = type - 4 + (int)length;
            // Only the first SPS and the first PPS are taken.
            if (data[at] != 1 || (data[at + 5] & 0x1F) == 0) return null;        // version, and one SPS at least
            at += 6;
            int spsLength = (data[at] << 8) | data[at + 1];
            at += 2;
            // The three extra bytes keep the PPS count and PPS length inside the box.
            if (spsLength < 4 || at + spsLength + 3 > end || (data[at] & 0x1F) != 7) return null;  // SPS NAL
            byte[] sps = data.AsSpan(at, spsLength).ToArray();
            at += spsLength;
            if (data[at] == 0) return null;                                                         // one PPS at least
            int ppsLength = (data[at + 1] << 8) | data[at + 2];
            at += 3;
            if (ppsLength < 1 || at + ppsLength > end || (data[at] & 0x1F) != 8) return null;     // PPS NAL
            return (sps, data.AsSpan(at, ppsLength).ToArray());
        }
    }

    /// <summary>One picture as far as the wire says: where it is, how large, whether it can start one.</summary>
    private readonly record struct Frame(long Offset, long Size, bool Key, int Slices,
        H26xStream.SliceStart? First = null, bool Interrupted = false);
}
