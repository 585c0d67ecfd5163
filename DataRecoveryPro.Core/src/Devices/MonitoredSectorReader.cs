using System.Diagnostics;

namespace DataRecoveryPro.Core.Devices
{
    /// <summary>How bad the drive under a job has been.</summary>
    public enum MediaStabilityLevel
    {
        /// <summary>Reads are coming back as asked.</summary>
        Stable,

        /// <summary>Reads are coming back, but not the way they should.</summary>
        Degrading,

        /// <summary>The drive has answered so badly that reading on is a choice.</summary>
        Unstable
    }

    /// <summary>Why a job was stopped on purpose. None means it was not, whatever happened inside it.</summary>
    public enum InstabilityReason
    {
        /// <summary>
        /// The only value under which Judge still runs; once set, Reason stays until ContinueAnyway
        /// clears it.
        /// </summary>
        None,
        /// <summary>A run of back-to-back failures: the drive is not answering.</summary>
        ConsecutiveFailures,
        /// <summary>Too many failures recently: it had started going before the stop came.</summary>
        FailureRate,
        /// <summary>Reads that never come back.</summary>
        Stalls,
        /// <summary>Reads still succeed, but take long enough that the drive is the reason the job runs for ever.</summary>
        SlowReads
    }

    /// <summary>
    /// What a job is allowed before it concludes a drive cannot be read.
    /// </summary>
    /// <remarks>
    /// A value object so the shipping numbers and a test's small ones are
    /// the same story told at two scales: nothing in the decision is
    /// special-cased for either, and nothing reads a clock or a drive. Time
    /// reaches the monitor as a number the caller already measured.
    /// </remarks>
    public sealed record MediaStabilityLimits
    {
        /// <summary>This many failures with no success between them is the drive giving up.</summary>
        public int ConsecutiveFailures { get; init; } = 12;

        /// <summary>Reads judged over this span rather than since the job began.</summary>
        /// <remarks>Judged recently, so a drive that started well and went bad is stopped sooner than one that was bad all along.</remarks>
        public int Window { get; init; } = 64;

        /// <summary>Failures within <see cref="Window"/> that stop a job.</summary>
        public int FailuresInWindow { get; init; } = 32;

        /// <summary>A read that succeeds but takes at least this long is slow, and counted as such.</summary>
        public TimeSpan SlowRead { get; init; } = TimeSpan.FromSeconds(5);

        /// <summary>This many slow reads within <see cref="Window"/> stop a job.</summary>
        public int SlowInWindow { get; init; } = 8;

        /// <summary>A read as slow as this is a stall, and stalls are counted of their own.</summary>
        public TimeSpan Stall { get; init; } = TimeSpan.FromSeconds(20);

        /// <summary>Stalls in one run. One is unremarkable and must not stop a job that is otherwise working.</summary>
        public int Stalls { get; init; } = 3;

        /// <summary>Failures plus slow reads, in a whole run, at which the drive is described as degrading rather than stable.</summary>
        public int DegradingAfter { get; init; } = 3;

        /// <summary>
        /// The same story at twice the ceilings, for the operator who has been
        /// told the drive is unstable, understands, and wants to read on for the
        /// data that remains anyway.
        /// </summary>
        public MediaStabilityLimits Relaxed() => this with
        {
            ConsecutiveFailures = ConsecutiveFailures * 2,
            FailuresInWindow = Math.Min(Window, FailuresInWindow * 2),
            SlowInWindow = Math.Min(Window, SlowInWindow * 2),
            Stalls = Stalls * 2
        };
    }

    /// <summary>
    /// Counts what a drive does under reads and decides when it must stop.
    /// </summary>
    public sealed class MediaStabilityMonitor
    {
        private readonly object _gate = new();
        /// <summary>
        /// Holds at most Window entries; the two counters below always equal the flagged entries
        /// still in it.
        /// </summary>
        private readonly Queue<(bool Failed, bool Slow)> _recent = new();
        private int _failedInWindow;
        private int _slowInWindow;
        private int _inARow;
        /// <summary>
        /// Ensures BecameUnstable fires once per stop, not once per read after it.
        /// </summary>
        private bool _raised;

        public MediaStabilityMonitor(MediaStabilityLimits? limits = null)
        {
            Limits = limits ?? new MediaStabilityLimits();
        }

        public MediaStabilityLimits Limits { get; private set; }

        /// <summary>Fired on the reading thread the first time the drive is judged unstable.</summary>
        public event Action<MediaStabilityMonitor>? BecameUnstable;

        public long Reads { get; private set; }
        public long FailedReads { get; private set; }
        public long SlowReads { get; private set; }
        public long StalledReads { get; private set; }

        /// <summary>The slowest single read so far. The number that explains a job that was waiting on the drive rather than on anything done to it.</summary>
        public TimeSpan LongestRead { get; private set; }

        /// <summary>
        /// How many times the operator has overridden a stop; each override doubles the limits
        /// again.
        /// </summary>
        public int Continued { get; private set; }

        public InstabilityReason Reason { get; private set; } = InstabilityReason.None;

        /// <summary>What the drive has done so far, in a form a person reads.</summary>
        public MediaStabilityLevel Level
        {
            get
            {
                lock (_gate)
                {
                    if (Reason != InstabilityReason.None)
                        return MediaStabilityLevel.Unstable;

                    // Counted over the whole run, not the window: with the default 3, two failures
                    // and one slow read make a drive degrading.
                    return FailedReads + SlowReads >= Limits.DegradingAfter
                        ? MediaStabilityLevel.Degrading
                        : MediaStabilityLevel.Stable;
                }
            }
        }

        /// <summary>Record one read. Called by the wrapper, on the reading thread.</summary>
        public void Record(bool succeeded, TimeSpan took)
        {
            bool raiseNow;

            lock (_gate)
            {
                Reads++;
                if (took > LongestRead)
                    LongestRead = took;

                // A failed read can also be slow; both flags are kept, so it counts toward both
                // windows.
                bool slow = took >= Limits.SlowRead;

                if (!succeeded)
                {
                    FailedReads++;
                    _inARow++;
                }
                else
                {
                    _inARow = 0;
                }

                if (slow)
                    SlowReads++;

                // A stall is also slow, since Stall is above SlowRead in the defaults, so a 25 s
                // read adds to both counts.
                if (took >= Limits.Stall)
                    StalledReads++;

                // Counters are raised before trimming so the entry pushed out is subtracted from
                // the same totals it was added to.
                _recent.Enqueue((!succeeded, slow));
                if (!succeeded) _failedInWindow++;
                if (slow) _slowInWindow++;

                // A while rather than an if, so a smaller Window after Relaxed still trims to
                // size; Relaxed keeps Window itself unchanged.
                while (_recent.Count > Limits.Window)
                {
                    var gone = _recent.Dequeue();
                    if (gone.Failed) _failedInWindow--;
                    if (gone.Slow) _slowInWindow--;
                }

                // The first reason found is kept; later reads never replace it with a different
                // one.
                if (Reason == InstabilityReason.None)
                    Reason = Judge();

                raiseNow = Reason != InstabilityReason.None && !_raised;
                if (raiseNow) _raised = true;
            }

            // The log and the event run outside the lock, so a handler that reads Level or
            // Describe does not deadlock.
            if (raiseNow)
            {
                Diagnostics.AuditLog.Warning("devices",
                    $"The drive is unstable ({Reason}): {FailedReads:N0} of {Reads:N0} reads failed, {SlowReads:N0} were slow and {StalledReads:N0} stalled; the longest took {LongestRead.TotalSeconds:N1} s.");
                BecameUnstable?.Invoke(this);
            }
        }

        /// <summary>
        /// Carry on reading past a stop the caller has already decided to
        /// override, with the limits doubled and the count of reads in hand
        /// kept. One carry is enough to be told again; the stop was an
        /// observation about this drive, not a permanent ban on reading it.
        /// </summary>
        public void ContinueAnyway()
        {
            lock (_gate)
            {
                // With the defaults, 12 in a row becomes 24, 32 of 64 becomes 64, 8 slow becomes
                // 16 and 3 stalls become 6.
                Limits = Limits.Relaxed();
                _recent.Clear();
                // The window and the run are emptied, so the next stop needs fresh evidence;
                // Reads, FailedReads and SlowReads stay as run totals.
                _failedInWindow = _slowInWindow = _inARow = 0;
                // Stalls are judged per run, so the count restarts at the override.
                StalledReads = 0;
                Reason = InstabilityReason.None;
                _raised = false;
                Continued++;
            }

            Diagnostics.AuditLog.Info("devices", "Reading continues on an unstable drive at the operator's choice; the limits are doubled.");
        }

        private InstabilityReason Judge()
        {
            // Checked in this order, so a drive matching several limits is reported by the first
            // one reached.
            if (_inARow >= Limits.ConsecutiveFailures) return InstabilityReason.ConsecutiveFailures;

            if (_failedInWindow >= Limits.FailuresInWindow) return InstabilityReason.FailureRate;

            if (StalledReads >= Limits.Stalls) return InstabilityReason.Stalls;

            if (_slowInWindow >= Limits.SlowInWindow) return InstabilityReason.SlowReads;

            return InstabilityReason.None;
        }

        /// <summary>One sentence, in the GUI's words, on what the drive has done.</summary>
        public string Describe()
        {
            lock (_gate)
            {
                // A stopped job is described by why it stopped; otherwise by the run totals.
                return Reason switch
                {
                    InstabilityReason.ConsecutiveFailures or InstabilityReason.FailureRate =>
                        $"{FailedReads:N0} of {Reads:N0} reads failed, many of them one after another.",
                    InstabilityReason.Stalls =>
                        $"Reads stopped answering for {Limits.Stall.TotalSeconds:N0} seconds or more, {StalledReads:N0} times.",
                    InstabilityReason.SlowReads =>
                        $"{SlowReads:N0} reads took {Limits.SlowRead.TotalSeconds:N0} seconds or more each.",
                    _ when FailedReads + SlowReads == 0 =>
                        $"All {Reads:N0} reads succeeded.",
                    _ =>
                        $"{FailedReads:N0} of {Reads:N0} reads failed and {SlowReads:N0} were slow.",
                };
            }
        }
    }

    /// <summary>
    /// Feeds what a sector reader does into a <see cref="MediaStabilityMonitor"/>,
    /// and changes nothing.
    /// </summary>
    /// <remarks>
    /// The bytes that come back are returned exactly as asked -- the wrapper
    /// neither retries nor substitutes -- so every byte that is readable is
    /// still recovered. The only thing it does is count, and count the failing
    /// read the same way it counts a fast one.
    /// </remarks>
    public sealed class MonitoredSectorReader : ISectorReader
    {
        /// <summary>
        /// Each read is timed around this reader, so the times include everything it does
        /// underneath.
        /// </summary>
        private ISectorReader _inner;

        public MonitoredSectorReader(ISectorReader inner, MediaStabilityMonitor monitor)
        {
            _inner = inner;
            Monitor = monitor;
        }

        public MediaStabilityMonitor Monitor { get; }

        /// <summary>The reader underneath, so a caller holding the wrapper can still reach the access the rest of the job keyed its state to.</summary>
        public ISectorReader Inner => _inner;

        public int SectorSize => _inner.SectorSize;

        public long Length => _inner.Length;

        public string DevicePath => _inner.DevicePath;

        public byte[] Read(long offset, int count)
        {
            // Validate parameters BEFORE the stopwatch, the inner read, and the
            // Monitor's metrics: an impossible request returns empty and is not
            // counted as a device read at all.
            if (offset < 0 || count <= 0)
                return System.Array.Empty<byte>();
            // A Length of 0 means unknown size, so the end check is skipped rather than refusing
            // every read.
            if (Length > 0 && offset >= Length)
                return System.Array.Empty<byte>();

            // Only reads that reach the drive are timed and recorded.
            long started = Stopwatch.GetTimestamp();
            byte[] got = _inner.Read(offset, count);
            // An empty result is the failure signal; a short but non-empty read counts as a
            // success.
            Monitor.Record(got.Length > 0, Stopwatch.GetElapsedTime(started));
            return got;
        }
    }
}
