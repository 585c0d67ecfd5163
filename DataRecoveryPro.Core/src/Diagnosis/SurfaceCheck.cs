using System.Diagnostics;
using DataRecoveryPro.Core.Devices;

namespace DataRecoveryPro.Core.Diagnosis;

/// <summary>
/// How far a surface check went, and why it was stopped when it was stopped early.
/// </summary>
public enum SurfaceCheckEnd
{
    /// <summary>The planned samples were all read.</summary>
    Complete,
    /// <summary>The time budget ran out.</summary>
    TimeLimit,
    /// <summary>The caller cancelled.</summary>
    Cancelled,
    /// <summary>The medium stopped answering. Continuing would make it worse, so it stopped.</summary>
    Unstable,
}

/// <summary>What a surface check measured, and where its samples landed.</summary>
public sealed record SurfaceReport
{
    /// <summary>The profile the check ran under.</summary>
    public required DiagnosisProfile Profile { get; init; }

    /// <summary>Why the check ended.</summary>
    public required SurfaceCheckEnd End { get; init; }

    /// <summary>Reads that were made.</summary>
    public long Reads { get; init; }

    /// <summary>Reads that failed.</summary>
    public long FailedReads { get; init; }

    /// <summary>Reads that answered, but took longer than the medium is trusted to.</summary>
    public long SlowReads { get; init; }

    /// <summary>Reads that did not come back at all within the stall limit.</summary>
    public long StalledReads { get; init; }

    /// <summary>Bytes that were actually read.</summary>
    public long BytesRead { get; init; }

    /// <summary>How long the check took, end to end.</summary>
    public required TimeSpan Duration { get; init; }

    /// <summary>Mean time per read; zero when nothing was read.</summary>
    public TimeSpan AverageRead { get; init; }

    /// <summary>The single longest read — the number that explains a disk that feels frozen.</summary>
    public TimeSpan LongestRead { get; init; }

    /// <summary>Fraction of the medium's length the samples actually covered.</summary>
    public double CoveredFraction { get; init; }

    /// <summary>
    /// Where in the medium reads failed, as fractions of its length, first few failures first.
    /// </summary>
    public IReadOnlyList<double> FailedAt { get; init; } = [];

    /// <summary>The same samples, placed: good, slow, unanswered. What the screen draws.</summary>
    public SurfaceMap Map { get; init; } = SurfaceMap.Empty;

    /// <summary>Read speed at a few places across the medium, for the curve on screen.</summary>
    public IReadOnlyList<SpeedPoint> Speeds { get; init; } = [];

    /// <summary>How the device behaved while it was asked.</summary>
    public MediaStabilityLevel Stability { get; init; }

    /// <summary>Why it stopped being stable; <see cref="InstabilityReason.None"/> otherwise.</summary>
    public InstabilityReason InstabilityReason { get; init; }

    /// <summary>The numbers behind the stability decision, for the report.</summary>
    public string StabilityDetail { get; init; } = "";
}

/// <summary>
/// Reads parts of a device and measures how it behaves while being read.
///
/// <para>A disk that is going to fail often still answers — it just answers slowly, or goes
/// quiet for stretches. A check that only asks whether a read succeeds reports such a disk as
/// perfect.</para>
///
/// <para>So the medium is watched while it is read, through <see cref="MonitoredSectorReader"/>,
/// and the check ends the moment the medium becomes unstable, the time budget runs out, or the
/// caller cancels.</para>
///
/// <para>The check is deliberately small: a number of windows at well-spread offsets, placed by
/// a low-discrepancy sequence so that a short run has already looked across the whole medium.
/// It is not a sector-by-sector surface scan.</para>
/// </summary>
public static class SurfaceCheck
{
    /// <summary>The failed offsets a report carries, first few failures first.</summary>
    private const int MaxRecordedFailures = 200;

    /// <summary>The window a speed sample reads.</summary>
    private const int SpeedChunk = 1024 * 1024;

    /// <summary>
    /// How a profile places its work. Windows are how many places are examined; each window is
    /// how much is examined there.
    /// </summary>
    public static (int Windows, int WindowSize) PlanOf(DiagnosisProfile profile) => profile switch
    {
        DiagnosisProfile.Standard => (65_536, 256 * 1024),
        DiagnosisProfile.Advanced => (262_144, 1024 * 1024),
        _ => (64, 64 * 1024),
    };

    /// <summary>
    /// How many speed samples a profile takes, and how large each one is <b>at most</b> — the
    /// size is capped to the medium by the caller, so a sample never reads past what exists.
    /// </summary>
    public static (int Count, int Maximum) SpeedPlanOf(DiagnosisProfile profile) => profile switch
    {
        DiagnosisProfile.Standard => (8, 16 * 1024 * 1024),
        DiagnosisProfile.Advanced => (16, 32 * 1024 * 1024),
        _ => (4, 8 * 1024 * 1024),
    };

    /// <summary>
    /// Reads <paramref name="device"/> and checks <paramref name="length"/> bytes of it, watching
    /// the medium through <paramref name="monitor"/>.
    /// </summary>
    public static SurfaceReport Run(
        ISectorReader device, long length, DiagnosisOptions options, MediaStabilityMonitor monitor)
    {
        ArgumentNullException.ThrowIfNull(device);
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(monitor);

        var clock = Stopwatch.StartNew();
        var reader = new MonitoredSectorReader(device, monitor);

        var budget = options.Budget;
        var (plannedWindows, plannedWindowSize) = PlanOf(options.Profile);

        // Reads that are not a whole number of sectors are rejected by a raw device, so windows
        // are sector-aligned.
        var sector = Math.Max(512, device.SectorSize);
        // Rounds the planned window down to whole sectors, and never below one sector. With
        // 4096-byte sectors, 256 KiB stays 65,536 × 4 = 64 sectors, while a 1,000-byte plan would
        // become one 4096-byte sector.
        var windowSize = Math.Max(sector, plannedWindowSize / sector * sector);

        var failedAt = new List<double>();
        var speeds = new List<SpeedPoint>();
        var map = new SurfaceMap.Builder(length);
        long bytes = 0;
        // Bytes the speed samples read, and how many of them the windows read again.
        var speedRanges = new List<(long From, long To)>();
        long repeated = 0;
        long reads = 0;
        var end = SurfaceCheckEnd.Complete;
        var reading = TimeSpan.Zero;

        void Checkpoint(string stage, double planFraction)
        {
            // The bar shows whichever is further along, the plan or the time budget, so a check
            // cut short by time still reaches 1. With a 60 s budget and 15 s elapsed, time alone
            // gives 0.25. A zero budget counts as fully used.
            var active = budget > TimeSpan.Zero ? clock.Elapsed / budget : 1;
            options.Progress?.Report(new DiagnosisProgress(
                stage,
                Math.Clamp(Math.Max(planFraction, active), 0, 1),
                clock.Elapsed,
                budget,
                monitor.Reads,
                monitor.FailedReads,
                monitor.SlowReads));
        }

        // The order sets which reason is recorded when several hold at once: cancellation first,
        // then instability, then time. With a zero budget this stops at the very first check.
        bool ShouldStop()
        {
            if (options.Cancellation.IsCancellationRequested)
            {
                end = SurfaceCheckEnd.Cancelled;
                return true;
            }
            if (monitor.Level == MediaStabilityLevel.Unstable)
            {
                end = SurfaceCheckEnd.Unstable;
                return true;
            }
            if (clock.Elapsed >= budget)
            {
                end = SurfaceCheckEnd.TimeLimit;
                return true;
            }
            return false;
        }

        // Reads one window and folds the answer in.
        bool ReadWindow(long offset, int count)
        {
            var before = Stopwatch.GetTimestamp();
            var buffer = reader.Read(offset, count);
            var took = Stopwatch.GetElapsedTime(before);
            reading += took;
            reads++;
            // An empty buffer is how a failed read comes back. A short but non-empty buffer still
            // counts as a success.
            var ok = buffer.Length > 0;

            // A read is marked slow only when it succeeded. A failed read is marked failed, never
            // slow.
            map.Add(offset, count, !ok, ok && took >= monitor.Limits.SlowRead);

            if (ok)
            {
                bytes += buffer.Length;
                return true;
            }
            if (failedAt.Count < MaxRecordedFailures)
                failedAt.Add((double)offset / length);
            return false;
        }

        // The speed the device is read at, measured across one contiguous sample so the number is
        // about throughput and not about the seek. The speed is null when a read failed or
        // nothing was read.
        SpeedPoint MeasureSpeed(long from, int count, int index, int of)
        {
            Checkpoint($"Measuring read speed, place {index + 1} of {of}", 0);

            var beforeBytes = Stopwatch.GetTimestamp();
            long readBytes = 0;
            long offset;
            int attempt;
            for (offset = from; offset < from + count && offset < length; offset += SpeedChunk)
            {
                if (ShouldStop())
                    break;

                // The last chunk is shortened so it ends at the sample's end or the medium's end,
                // whichever comes first.
                attempt = (int)Math.Min(SpeedChunk, Math.Min(from + count, length) - offset);
                var readSoFar = bytes;
                if (!ReadWindow(offset, attempt))
                    return new SpeedPoint((double)from / length, null);
                speedRanges.Add((offset, offset + bytes - readSoFar));
                readBytes += attempt;
            }

            var seconds = Stopwatch.GetElapsedTime(beforeBytes).TotalSeconds;
            return new SpeedPoint(
                (double)from / length,
                readBytes == 0 || seconds <= 0 ? null : readBytes / 1048576.0 / seconds);
        }

        // A medium shorter than one window gets a report with no reads, no speed points and
        // nothing covered.
        if (length < windowSize)
            return Build();

        var slots = length / windowSize;
        var windows = (int)Math.Min(plannedWindows, slots);
        // The sequence runs over the smallest power of two that holds every slot, so each value
        // names a different slot; values past the last slot are passed over.
        var grid = 1L;
        while (grid < slots)
            grid <<= 1;
        var (speedSamples, maximumWindow) = SpeedPlanOf(options.Profile);
        // Each speed sample takes an equal share of the medium, capped at the profile maximum and
        // rounded down to whole sectors. For example, 64 MiB with 8 samples and a 16 MiB cap gives
        // 8 MiB per sample.
        var speedWindow = (int)Math.Max(
            sector,
            Math.Min(maximumWindow, length / Math.Max(1, speedSamples)) / sector * sector);

        // The speed samples first, evenly spaced along the medium.
        for (var s = 0; s < speedSamples; s++)
        {
            if (ShouldStop()) break;
            // The fractions run from 0 to 1 inclusive, so the first sample starts at offset 0 and
            // the last one ends at the end of the medium.
            var fraction = speedSamples == 1 ? 0 : (double)s / (speedSamples - 1);
            // When a sector is larger than the medium's share, length minus speedWindow can be
            // negative, which is why the clamp to zero follows.
            var at = (long)((length - speedWindow) * fraction) / sector * sector;
            if (at < 0)
                at = 0;

            speeds.Add(MeasureSpeed(at, speedWindow, s, speedSamples));
        }

        // When the speed phase already stopped, `end` is no longer Complete, so no windows are
        // read.
        for (int i = 0, n = 0; i < windows && end == SurfaceCheckEnd.Complete; i++, n++)
        {
            if (ShouldStop()) break;

            // Offsets come from a low-discrepancy sequence over the slot grid, which stays
            // evenly spread however early the check stops.
            var slot = (long)(VanDerCorput(n) * grid);
            while (slot >= slots)
                slot = (long)(VanDerCorput(++n) * grid);
            // The clamp keeps the last window inside the medium, and the rounding keeps it on a
            // sector boundary.
            var offset = Math.Min(slot * windowSize, length - windowSize) / sector * sector;
            var had = bytes;
            ReadWindow(offset, windowSize);
            repeated += Overlap(offset, offset + bytes - had, speedRanges);

            // Progress is reported every eighth window, starting with the first one, so the bar
            // moves without reporting on every read.
            if (i % 8 == 0)
                Checkpoint($"Reading sample {i + 1:N0} of up to {windows:N0}", (double)(i + 1) / windows);
        }

        return Build();

        // Unstable overrides the recorded end, because the monitor can turn unstable during the
        // final read, after the last ShouldStop check.
        SurfaceReport Build() => new()
        {
            Profile = options.Profile,
            End = monitor.Level == MediaStabilityLevel.Unstable ? SurfaceCheckEnd.Unstable : end,
            Reads = reads,
            FailedReads = monitor.FailedReads,
            SlowReads = monitor.SlowReads,
            StalledReads = monitor.StalledReads,
            BytesRead = bytes,
            Duration = clock.Elapsed,
            AverageRead = reads == 0 ? TimeSpan.Zero : reading / reads,
            LongestRead = monitor.LongestRead,
            CoveredFraction = length <= 0 ? 0 : Math.Min(1, (double)(bytes - repeated) / length),
            FailedAt = failedAt,
            Map = map.Build(),
            Speeds = speeds,
            Stability = monitor.Level,
            InstabilityReason = monitor.Reason,
            StabilityDetail = monitor.Describe(),
        };
    }

    /// <summary>How many bytes of [from, to) fall inside the given ranges.</summary>
    private static long Overlap(long from, long to, List<(long From, long To)> ranges)
    {
        long total = 0;
        foreach (var (start, stop) in ranges)
            total += Math.Max(0L, Math.Min(to, stop) - Math.Max(from, start));
        return total;
    }

    /// <summary>
    /// The van der Corput sequence in base 2: deterministic, covers [0, 1) evenly, and no two
    /// early values are near each other. This is what makes a small window budget still look at
    /// the whole medium instead of the first bytes of it.
    /// </summary>
    internal static double VanDerCorput(int index)
    {
        // This mirrors the index's bits around the binary point. For example, 6 is 110 in binary,
        // which becomes 0.011 in binary, or 0.375. An index of 0 gives 0.
        double result = 0, fraction = 0.5;
        var value = (uint)index;
        while (value > 0)
        {
            if ((value & 1) != 0)
                result += fraction;
            value >>= 1;
            fraction /= 2;
        }
        return result;
    }
}
