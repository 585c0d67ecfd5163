using System.Buffers.Binary;
using System.Diagnostics;
using DataRecoveryPro.Core.Cloning;
using DataRecoveryPro.Core.Diagnostics;

namespace DataRecoveryPro.Core.Diagnosis;

/// <summary>
/// A test that writes the drive instead of reading it: fill it with data that can be recognized later,
/// read it back, and report where it reads back wrong or not at all — and detect the capacity a fake
/// drive really has.
/// </summary>
/// <remarks>
/// <para>
/// <b>Why it is dangerous.</b> Writing destroys whatever was on it. This operation is irreversible.
/// </para>
/// <para>
/// <b>The marker.</b> Every sector is filled with: a fixed 8-byte marker ⇶ an 8-byte
/// seed ⇶ the 8-byte <i>absolute offset</i> it is supposed to be written into ⇶ a pseudorandom
/// pattern derived from the seed and the offset. Two things fall out of writing the address into each sector.
/// If a sector comes back with someone else's address in it, the drive put it in the wrong place — which is
/// exactly what a firmware that lists a large capacity and works on the first few gigabytes does after
/// the write pointer wraps. And because the pattern is regenerated at read time and compared in full,
/// the test does not rely on the drive at all: what it reads back is what it should be, or it is not.
/// </para>
/// <para>
/// <b>The order.</b> Outside a full test the position is spread with a van der Corput sequence, like the
/// surface-test stage. On a real drive that makes the first minutes of a test a survey of the whole
/// surface rather than the first gigabytes. On a fake drive it makes the wrap-around happen early.
/// The blocks are read back in the order they were written.
/// </para>
/// <para>
/// <b>What it does not do:</b> it does not check that the data survives a power cut. That takes many reboots,
/// because the drive's cache can hold the answer for several seconds — power it off to check that, on purpose.
/// </para>
/// </remarks>
public static class WriteVerifyTest
{
    private const int StampLength = 24;
    private const int SpeedStretches = 16;
    private const int ClearLength = 1 * 1024 * 1024;

    #region marker

    /// <summary>
    /// The marker is the first eight bytes of every sector. It lets misplaced data be told apart
    /// from arbitrary contents.
    /// </summary>
    private static readonly ulong Marker = BinaryPrimitives.ReadUInt64LittleEndian("DRE-WT01"u8);


    /// <summary>Puts the marker pattern into <paramref name="block"/>, which starts at absolute offset <paramref name="offset"/>.</summary>
    internal static void Fill(Span<byte> block, long offset, int sector, ulong seed)
    {
        for (var at = 0; at + sector <= block.Length; at += sector)
        {
            var here = block.Slice(at, sector);
            var lba = offset + at;

            BinaryPrimitives.WriteUInt64LittleEndian(here, Marker);
            BinaryPrimitives.WriteUInt64LittleEndian(here.Slice(8), seed);
            BinaryPrimitives.WriteInt64LittleEndian(here.Slice(16), lba);

            // Each sector's generator state mixes the seed with its own offset, so two sectors
            // never share a pattern and data put in the wrong place cannot compare equal by
            // chance.
            var x = seed ^ unchecked((ulong)(lba * unchecked((long)0x9E3779B97F4A7C15UL))) ^ 0xD1B54A32D192ED03UL;
            // xorshift maps a zero state to zero forever, which would give a sector of zeros, so
            // zero is moved to one.
            if (x == 0) x = 1;

            for (var i = StampLength; i + 8 <= sector; i += 8)
            {
                // xorshift64*: enough to spread bits and never to repeat within a sector.
                x ^= x >> 12;
                x ^= x << 25;
                x ^= x >> 27;
                BinaryPrimitives.WriteUInt64LittleEndian(here.Slice(i), x * 2685821657736338717UL);
            }
        }
    }

    /// <summary>
    /// Looks at a sector that has not checked out: if it carries the marker for a <i>different</i> address
    /// with the same seed, it is a sector that was wrapped and put back in the wrong place — the giveaway
    /// of a fake drive — and the result is the block offset the data was written for.
    /// </summary>
    private static long? WrappedFrom(ReadOnlySpan<byte> data, long offset, int sector, ulong seed)
    {
        for (var at = 0; at + sector <= data.Length; at += sector)
        {
            var here = data.Slice(at, sector);
            if (BinaryPrimitives.ReadUInt64LittleEndian(here) != Marker
                || BinaryPrimitives.ReadUInt64LittleEndian(here.Slice(8)) != seed)
                continue;

            var lba = BinaryPrimitives.ReadInt64LittleEndian(here.Slice(16));
            // The stamp holds the sector's offset, so subtracting the sector's position inside the
            // block gives the block offset the data was written for: a sector at position 1,024
            // stamped 5,243,904 came from block 5,242,880.
            if (lba != offset + at) return lba - at;
        }
        return null;
    }

    #endregion

    #region run

    /// <summary>Runs the test. It writes the drive: see the class summary before doing this to anything.</summary>
    /// <param name="target">The drive to test.</param>
    /// <param name="options">What to run, for how long, and how patient to be.</param>
    public static WriteTestReport Run(IDiskTarget target, WriteTestOptions options)
    {
        ArgumentNullException.ThrowIfNull(target);
        ArgumentNullException.ThrowIfNull(options);

        var clock = Stopwatch.StartNew();
        var length = target.Length;
        var sector = Math.Max(512, target.SectorSize);

        // The block is the requested size, capped at the drive length, rounded down to whole
        // sectors, and at least one sector. For a 10,000,000-byte drive with 512-byte sectors and
        // a 1 MiB request, the block is 1,048,576 bytes, there are 9 slots, and the tail is
        // 562,688 bytes.
        var blockSize = (int)Math.Max(sector, Math.Min(options.BlockSize, length) / sector * sector);
        var slots = length / blockSize;
        // The tail is rounded down to whole sectors, so up to one sector less one byte at the very
        // end is never tested.
        var tail = (length - slots * blockSize) / sector * sector;
        var positions = slots + (tail > 0 ? 1 : 0);
        // Outside a full test the sequence runs over the smallest power of two that holds every
        // position, so each value names a different one; values past the last are passed over.
        var grid = 1L;
        while (grid < positions)
            grid <<= 1;
        var steps = options.Mode == WriteTestMode.Full ? positions : grid;

        var map = new SurfaceMap.Builder(length, 128);
        var written = new List<long>();                  // the block offsets actually written, in order
        var writtenSeen = new HashSet<long>();
        var readBytes = new long[SpeedStretches];
        var readTime = new double[SpeedStretches];
        var writeBytes = new long[SpeedStretches];
        var writeTime = new double[SpeedStretches];

        long writeFailures = 0, readFailures = 0, wrong = 0, misplaced = 0, verified = 0;

        // Where a block reads back data that was written for a later offset, the distance between the
        // two is the capacity the drive really has.
        var smallestWrap = long.MaxValue;
        var badOffsets = new HashSet<long>();

        var end = WriteTestEnd.Complete;
        var consecutive = 0L;
        Ms($"Write test started on {target.Description}: {options.Mode}, {length:N0} bytes, blocks of {blockSize:N0}.");
        target.Prepare();
        var cleared = false;

        try
        {
            var page = new byte[blockSize];
            // A quick test spends at most half its budget writing, so the other half is left for
            // reading back.
            var writingBudget = options.Mode == WriteTestMode.Quick ? options.Budget / 2 : Timeout.InfiniteTimeSpan;

            for (long n = 0; n < steps; n++)
            {
                if (options.Cancellation.IsCancellationRequested) { end = WriteTestEnd.Cancelled; break; }
                if (writingBudget != Timeout.InfiniteTimeSpan && clock.Elapsed >= writingBudget)
                { end = WriteTestEnd.TimeLimit; break; }

                // Outside a full test the fraction in [0, 1) is scaled to the grid, so each n lands
                // on its own position. n is capped so the int argument cannot overflow on huge drives.
                var offset = options.Mode == WriteTestMode.Full ? n * blockSize : (long)(SurfaceCheck.VanDerCorput((int)Math.Min(n, int.MaxValue)) * grid) * blockSize;
                var here = BlockLength(offset);
                // writtenSeen makes each block be written, and later read back, only once,
                // whatever order produced it.
                if (here <= 0 || offset >= length || !writtenSeen.Add(offset)) continue;
                Fill(page.AsSpan(0, here), offset, sector, options.Seed);

                var stamp = Stopwatch.GetTimestamp();
                bool ok;
                try { target.Write(offset, page.AsSpan(0, here)); ok = true; }
                catch (IOException e)
                {
                    ok = false;
                    Once(e);
                }
                var seconds = Stopwatch.GetElapsedTime(stamp).TotalSeconds;

                written.Add(offset);
                if (ok)
                {
                    consecutive = 0;
                    var s = SpeedStretch(offset);
                    writeBytes[s] += here;
                    writeTime[s] += seconds;
                }
                else
                {
                    writeFailures++;
                    badOffsets.Add(offset);
                    map.Add(offset, here, bad: true);
                    if (++consecutive >= options.MaxConsecutiveFailures || writeFailures >= options.MaxFailures)
                    {
                        end = WriteTestEnd.TooManyErrors;
                        break;
                    }
                }

                // Progress is reported every 16 positions to keep the number of reports low.
                // Writing fills the first half of the bar and checking fills the second half.
                if (n % SpeedStretches == 0)
                {
                    // When the whole drive is being written, the work is known up front; against a time
                    // budget the fraction is whichever of the budget and the work is further along.
                    var fraction = options.Mode == WriteTestMode.Full || writingBudget == Timeout.InfiniteTimeSpan
                        ? (n + 1.0) / steps
                        : Math.Max((n + 1.0) / steps, clock.Elapsed / writingBudget);
                    Progress("Writing test data", Math.Clamp(fraction, 0, 1) / 2);
                }
            }

            consecutive = 0;
            var checking = 0;
            foreach (var offset in written)
            {
                if (options.Cancellation.IsCancellationRequested) { end = WriteTestEnd.Cancelled; break; }
                checking++;
                // Blocks whose write failed are already counted as write failures, so they are not
                // read back or counted again.
                if (badOffsets.Contains(offset)) continue;          // already a known loss; do not count it twice
                var here = BlockLength(offset);

                var stamp = Stopwatch.GetTimestamp();
                byte[]? back;
                try { back = target.Read(offset, here); }
                catch (IOException e) { back = null; Once(e); }
                var seconds = Stopwatch.GetElapsedTime(stamp).TotalSeconds;

                // A short read counts as a read failure just as an exception does, because the
                // missing bytes cannot be compared.
                if (back is null || back.Length < here)
                {
                    readFailures++;
                    badOffsets.Add(offset);
                    map.Add(offset, here, bad: true);
                    if (++consecutive >= options.MaxConsecutiveFailures
                        || writeFailures + readFailures >= options.MaxFailures)
                    { end = WriteTestEnd.TooManyErrors; break; }
                    continue;
                }

                consecutive = 0;
                verified++;
                var s = SpeedStretch(offset);
                readBytes[s] += here;
                readTime[s] += seconds;

                Fill(page.AsSpan(0, here), offset, sector, options.Seed);
                if (back.AsSpan(0, here).SequenceEqual(page.AsSpan(0, here)))
                {
                    map.Add(offset, here, bad: false);
                }
                else
                {
                    // It does not match. Either the drive wrapped it (the common case on a fake), or it is
                    // genuinely damaged. Tell them apart rather than lumping them together, because the
                    // difference between "the drive is fake" and "the drive is dying" is the whole point.
                    if (WrappedFrom(back.AsSpan(0, here), offset, sector, options.Seed) is { } source)
                    {
                        misplaced++;
                        badOffsets.Add(offset);
                        map.Add(offset, here, bad: false, misplaced: true);
                        // Only data written for a later offset gives a distance. The smallest one
                        // seen is taken as the real capacity, because the earliest wrap is where
                        // the real storage runs out.
                        if (source > offset) smallestWrap = Math.Min(smallestWrap, source - offset);
                    }
                    else
                    {
                        wrong++;
                        badOffsets.Add(offset);
                        map.Add(offset, here, bad: true);
                    }
                }

                if (checking % SpeedStretches == 0)
                    Progress("Reading it back and checking it", 0.5 + 0.5 * checking / Math.Max(1, written.Count));
            }
        }
        finally
        {
            // This runs in finally, so the ends are cleared even after a cancellation or an
            // exception. target.Complete always follows it.
            if (options.ClearWhenDone) cleared = ClearEnds();
            try { target.Complete(); }
            catch (IOException e) { AuditLog.Warning("write-test", target.Description + " could not be finished: " + e.Message); }
        }

        var (looksFake, realCapacity) = FakeCapacity(written, badOffsets, smallestWrap, misplaced, length);

        var report = new WriteTestReport
        {
            Mode = options.Mode,
            End = end,
            Capacity = length,
            BlocksWritten = written.Count,
            BlocksVerified = verified,
            WriteFailures = writeFailures,
            ReadFailures = readFailures,
            WrongData = wrong,
            Misplaced = misplaced,
            LooksFakeCapacity = looksFake,
            RealCapacity = realCapacity,
            WriteMegabytesPerSecond = Speed(writeBytes.Sum(), writeTime.Sum()),
            ReadMegabytesPerSecond = Speed(readBytes.Sum(), readTime.Sum()),
            WriteSpeeds = [.. Enumerable.Range(0, SpeedStretches).Select(s => new SpeedPoint(s / (double)SpeedStretches, Speed(writeBytes[s], writeTime[s])))],
            ReadSpeeds = [.. Enumerable.Range(0, SpeedStretches).Select(s => new SpeedPoint(s / (double)SpeedStretches, Speed(readBytes[s], readTime[s])))],
            Map = map.Build(),
            Cleared = cleared,
            Duration = clock.Elapsed,
        };

        Ms($"Write test on {target.Description} ended ({end}): {report.BlocksWritten:N0} blocks written, {report.BlocksVerified:N0} read back, {writeFailures:N0} write and {readFailures:N0} read failures, {wrong:N0} wrong, {misplaced:N0} misplaced; fake capacity: {looksFake}.");
        return report;

        // How long a block is at this position: the tail block, or the whole block size everywhere else.
        int BlockLength(long offset)
            => (int)Math.Min(blockSize, offset >= slots * blockSize ? tail : length - offset);

        int SpeedStretch(long offset)
            => (int)Math.Min(SpeedStretches - 1, offset / (double)length * SpeedStretches);

        void Progress(string stage, double fraction)
            => options.Progress?.Report(new WriteTestProgress(
                stage, fraction, clock.Elapsed, written.Count, verified,
                writeFailures + readFailures + wrong + misplaced));

        // Only the first failure is logged in full; a drive that has started losing data
        // can produce tens of thousands of them in a minute and the log must not become the problem.
        void Once(IOException e)
        { if (writeFailures + readFailures == 0) AuditLog.Warning("write-test", target.Description + ": " + e.Message); }

        void Ms(string message)
            => AuditLog.Info("write-test", message);

        // Put zeros back at the start and the end, where the signatures of common file systems
        // live: the test has overwritten things, and an empty drive is the expected state for the
        // next one. Everything in the middle is left as it is.
        bool ClearEnds()
        {
            Progress("Clearing the start and end of the drive", 1);
            // One MiB, rounded down to whole sectors. A drive smaller than one sector is left
            // untouched and reported as not cleared.
            var length1 = (int)Math.Min(ClearLength, length) / sector * sector;
            if (length1 <= 0) return false;
            var zeros = new byte[length1];
            try
            {
                target.Write(0, zeros);
                var second = length - length1;
                // The end region starts on a sector boundary. On a drive under 2 MiB it overlaps
                // the start region, which only writes zeros twice.
                if (second > 0 && second / sector * sector >= sector) target.Write(second / sector * sector, zeros);
                return true;
            }
            catch (IOException e)
            {
                AuditLog.Warning("write-test", target.Description + ": the start and end could not be cleared: " + e.Message);
                return false;
            }
        }
    }

    private static double? Speed(long bytes, double seconds)
        => bytes > 0 && seconds > 0 ? bytes / (1024d * 1024) / seconds : null;

    #endregion

    #region capacity

    /// <summary>
    /// Whether the drive shows the signs of a fake capacity — misplaced data, or a tail that reads back
    /// nothing while the rest is good — and, if so, the capacity it really has.
    /// </summary>
    private static (bool Looks, long? RealCapacity) FakeCapacity(
        List<long> written, HashSet<long> bad, long smallestWrap, long misplaced, long length)
    {
        // Misplaced data is direct proof, and it wins over the statistical check below.
        if (misplaced > 0 && smallestWrap != long.MaxValue && smallestWrap < length)
            return (true, smallestWrap);

        // Too few blocks or too few failures give no reliable pattern.
        if (written.Count < SpeedStretches || bad.Count < 4) return (false, null);

        var sorted = written.Order().ToList();
        var cut = sorted.Count;
        while (cut > 0 && bad.Contains(sorted[cut - 1])) cut--;
        var lost = sorted.Count - cut;
        // The bad tail must be at least 4 blocks and at least one twentieth of all the blocks.
        // With 100 blocks and the last 10 bad, cut is 90 and lost is 10, which passes.
        if (cut == 0 || lost < 4 || lost < sorted.Count / 20) return (false, null);

        // The good part must really be good: if it is also full of failures, this is not a wrap, it is a
        // dying drive, and the two are not told apart by the same sign.
        var failed = 0;
        for (var i = 0; i < cut; i++) if (bad.Contains(sorted[i])) failed++;
        // At most 1% of the good part may fail, and at least one block is always allowed.
        if (failed > Math.Max(1, cut / 100)) return (false, null);

        var usable = sorted[cut];
        // The first lost block marks the real capacity. Losses only in the last 5% are not taken
        // as a sign of a fake drive.
        return usable < length * 0.95 ? (true, usable) : (false, null);
    }

    #endregion
}
