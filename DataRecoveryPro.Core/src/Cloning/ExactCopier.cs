using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.ExceptionServices;
using DataRecoveryPro.Core.Devices;
using DataRecoveryPro.Core.Diagnostics;
using DataRecoveryPro.Core.Imaging;
using DataRecoveryPro.Core.Integrity;

namespace DataRecoveryPro.Core.Cloning;

/// <summary>
/// Copies a byte-addressed source, sector by sector, to a target that obeys the cloning
/// contract (<see cref="IDiskTarget"/>), and fingerprints the bytes while they pass through.
///
/// <list type="number">
/// <item><description>
/// When asked, the first megabyte goes last. That is where a partition table lives, so
/// killing the process part-way leaves a target that is safer than one holding valid
/// partition tables pointing at nothing.
/// </description></item>
/// <item><description>
/// A read that comes back short falls back to smaller reads, down to single sectors,
/// instead of being padded out, so the loss stays one sector wide.
/// </description></item>
/// <item><description>
/// A sector that cannot be read either stops the copy or is counted and recorded, as the
/// options say.
/// </description></item>
/// </list>
/// </summary>
public sealed class ExactCopier
{
    internal const int Chunk = 4 * 1024 * 1024;
    internal const int HeadBytes = 1024 * 1024;
    private const int Fallback = 64 * 1024;

    private static readonly TimeSpan ReportInterval = TimeSpan.FromMilliseconds(250);

    /// <summary>
    /// True when every expected hash is present in <paramref name="actual"/> with the same value.
    /// </summary>
    internal static bool Same(IReadOnlyList<HashValue> expected, IReadOnlyList<HashValue>? actual)
        => actual is not null && expected.All(e => actual.Any(a => a.Kind == e.Kind &&
               string.Equals(a.Hex, e.Hex, StringComparison.OrdinalIgnoreCase)));

    // Round the tail up to whole sectors, so storage is never asked to write one byte short
    // of a sector.
    internal static byte[] Pad(byte[] data, int sector)
    {
        // An aligned block is returned as is, without a copy.
        if (data.Length % sector == 0) return data;
        // 1000 bytes with 512-byte sectors become 1024, the extra bytes zero.
        var padded = new byte[(data.Length + sector - 1) / sector * sector];
        data.CopyTo(padded, 0);
        return padded;
    }

    public ExactCopyResult Copy(
        ISectorReader source,
        long length,
        IDiskTarget target,
        ExactCopyOptions options,
        IProgress<CloneProgress>? progress,
        CancellationToken cancellation,
        string stage = "Copying Every Sector")
    {
        ArgumentNullException.ThrowIfNull(source);

        // At least 512 even when the target reports a smaller or zero sector size.
        var granule = Math.Max(512, target.SectorSize);
        if (options.Stability is { } stability) source = new MonitoredSectorReader(source, stability);
        var clock = Stopwatch.StartNew();
        var sinceReport = Stopwatch.StartNew();
        var unreadableAt = new List<ValueTuple<long, long>>();
        var unreadable = 0L;
        long done = 0;

        // The hash is made while the data passes through, so every byte is read exactly once.
        using var hash = new MultiHash(options.Hashes == HashKinds.None ? HashKinds.Sha256 : options.Hashes);

        using var stop = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        // Bounded to four blocks, so at most about 16 MiB waits between reader and writer; Add
        // blocks when the queue is full and gives up when stop is cancelled.
        using var queue = new BlockingCollection<ValueTuple<long, byte[]>>(4);

        Exception? readFailure = null;
        var producer = Task.Run(() =>
        {
            try
            {
                long offset = 0;
                while (offset < length)
                {
                    // Checked on both sides of the pause, so a cancel given while paused does not
                    // start another read.
                    stop.Token.ThrowIfCancellationRequested();
                    options.Pause?.WaitWhilePaused(stop.Token);
                    stop.Token.ThrowIfCancellationRequested();
                    // The first block is exactly HeadBytes long, so the held-back head is the
                    // whole first megabyte and nothing more; later blocks are Chunk long from
                    // there. For a 10 MiB source the blocks start at 0 (1 MiB), 1 MiB (4 MiB), 5
                    // MiB (4 MiB) and 9 MiB (1 MiB).
                    var count = (int)Math.Min(offset == 0 ? HeadBytes : Chunk, length - offset);
                    queue.Add(ValueTuple.Create(offset, ReadSectors(offset, count)), stop.Token);
                    offset += count;
                }
            }
            catch (Exception failure)
            {
                readFailure = failure;
            }
            finally { queue.CompleteAdding(); }
        });

        byte[]? headBlock = null;
        try
        {
           foreach (var (offset, raw) in queue.GetConsumingEnumerable(stop.Token))
            {
                // Hashed before padding, so the fingerprint covers exactly length bytes and not
                // the rounding added for the target.
                hash.Append(raw);
                var block = Pad(raw, granule);
                if (options.HeadLast && offset == 0) headBlock = block;
                else target.Write(offset, block);
                done += raw.Length;
                Report(done);
            }

            // The consuming loop also ends when the producer fails, since CompleteAdding runs in
            // its finally; waiting here makes readFailure final before it is inspected.
            producer.Wait(CancellationToken.None);
            if (readFailure is not null)
            {
                // Rethrown with its original stack, so the handlers below see the producer's
                // own exception.
                ExceptionDispatchInfo.Capture(readFailure).Throw();
            }

            // Checked before the head is written, so a cancelled copy never gets its first
            // megabyte written at all.
            cancellation.ThrowIfCancellationRequested();
            // Only after every sector has been written, so position zero still carries its
            // old contents until the final instant.
            if (headBlock is not null) target.Write(0, headBlock);

            clock.Stop();
            AuditLog.Info("clone",
                $"Exact copy of {source.DevicePath} to {target.Description}: {length:N0} bytes, {unreadable:N0} unreadable sector(s), {clock.Elapsed.TotalMinutes:N1} min.");
            return new ExactCopyResult(true, false, done, length, unreadable, unreadableAt, hash.Finish(), null, null, clock.Elapsed, null) { SectorSize = granule };
        }
        catch (Exception failure) when (failure is OperationCanceledException ||
                                        (readFailure is OperationCanceledException && cancellation.IsCancellationRequested))
        {
            // The producer must have finished before returning, because the using declarations
            // dispose the queue and the linked token source on the way out.
            stop.Cancel();
            producer.Wait(CancellationToken.None);
            // Nothing is hashed for a copy that was stopped.
            AuditLog.Warning("clone",
                $"Exact copy to {target.Description} stopped by the operator at {done:N0} of {length:N0} bytes.");
            return new ExactCopyResult(false, true, done, length, unreadable, unreadableAt, null, null, null, clock.Elapsed, null) { SectorSize = granule };
        }
        catch (UnreadableSectorException sector)
        {
            stop.Cancel();
            producer.Wait(CancellationToken.None);
            // Retries + 1 matches the attempt loop, which runs from 0 to Retries inclusive.
            var result = new ExactCopyResult(false, false, done, length, unreadable, unreadableAt, null, null, null, clock.Elapsed, sector.Sector) { SectorSize = granule }.Because(
                "Sector {0:N0} of the source could not be read after {1} tries. The copy was stopped there so that no sector is skipped.",
                sector.Sector, options.Retries + 1);
            AuditLog.Error("clone", result.Failure);
            return result;
        }
        catch (Exception failure) when (failure is IOException or UnauthorizedAccessException or ArgumentException or InvalidDataException)
        {
            stop.Cancel();
            producer.Wait(CancellationToken.None);
            var result = new ExactCopyResult(false, false, done, length, unreadable, unreadableAt, null, null, null, clock.Elapsed, null) { SectorSize = granule }.Because(
                "Writing stopped at byte {0:N0} (sector {1:N0}): {2}", done, done / granule, PlainError.For(failure));
            AuditLog.Error("clone", result.Failure);
            return result;
        }
        catch
        {
            // The producer is asked to stop and waited for before the failure is passed on.
            stop.Cancel();
            producer.Wait(CancellationToken.None);
            throw;
        }

        byte[] ReadSectors(long offset, int count)
        {
            // A read that comes back short is retried in 64 KiB bites, and a bite that still
            // fails in sector-sized pieces, each tried up to Retries + 1 times.
            var data = source.Read(offset, count);
            if (data.Length == count) return data;

            // Starts zeroed, so a sector that is recorded as unreadable stays zeros and every good
            // sector keeps its offset in the block.
            var intact = new byte[count];
            var step = Math.Max(512, source.SectorSize);
            for (int bite = 0; bite < count; bite += Fallback)
            {
                var wanted = Math.Min(Fallback, count - bite);
                var chunk = source.Read(offset + bite, wanted);
                // Whole 64 KiB bites get one attempt; only the sector-sized pieces below are
                // retried.
                if (chunk.Length == wanted) { chunk.CopyTo(intact, bite); continue; }

                for (int at = 0; at < wanted; at += step)
                {
                    var size = Math.Min(step, wanted - at);
                    byte[]? recovered = null;
                    for (int attempt = 0; attempt <= options.Retries && recovered is null; attempt++)
                    {
                        stop.Token.ThrowIfCancellationRequested();
                        options.Pause?.WaitWhilePaused(stop.Token);
                        var piece = source.Read(offset + bite + at, size);
                        if (piece.Length == size) recovered = piece;
                    }
                    if (recovered is not null) recovered.CopyTo(intact, bite + at);
                    else
                    {
                        var location = offset + bite + at;
                        if (options.OnUnreadable == UnreadableSectorPolicy.Stop)
                        {
                            // The sector number uses the source's sector size, which may differ
                            // from the target's granule; with 512-byte sectors, byte 1,048,576 is
                            // sector 2048.
                            throw new UnreadableSectorException(location / step);
                        }
                        // Interlocked because Report reads this count from the consumer thread.
                        Interlocked.Increment(ref unreadable);
                        lock (unreadableAt)
                        {
                            // Adjacent runs merge into one region.
                            if (unreadableAt.Count > 0 && unreadableAt[^1].Item1 + unreadableAt[^1].Item2 == location)
                                unreadableAt[^1] = (unreadableAt[^1].Item1, unreadableAt[^1].Item2 + size);
                            else
                                unreadableAt.Add((location, size));
                        }
                    }
                }
            }
            return intact;
        }

        void Report(long bytes)
        {
            // && binds tighter than ||, so the final report, where bytes reach length, is never
            // throttled.
            if (progress is null || sinceReport.Elapsed < ReportInterval && bytes < length) return;
            sinceReport.Restart();
            var seconds = clock.Elapsed.TotalSeconds;
            // No rate is reported during the first second, when it would swing wildly.
            var rate = seconds > 1 ? bytes / seconds : 0;
            // Clamped so a very large count does not overflow the int field.
            int possible = (int)Math.Min(int.MaxValue, Interlocked.Read(ref unreadable));
            progress.Report(new CloneProgress(bytes, length, stage, possible, rate, clock.Elapsed, false));
        }
    }

    /// <summary>
    /// Hashes a byte-addressed source in large, sequential blocks. Returns nothing when
    /// cancelled or when a read comes back short, which callers treat as "not yet known"
    /// rather than a checksum of a truncated stream.
    /// </summary>
    public static IReadOnlyList<HashValue>? Hash(
        ISectorReader reader,
        long length,
        HashKinds kinds,
        IProgress<CloneProgress>? progress,
        CancellationToken cancellation,
        string stage = "Verifying Every Sector")
    {
        using var hash = new MultiHash(kinds);
        var clock = Stopwatch.StartNew();
        var sinceReport = Stopwatch.StartNew();
        long done = 0;

        while (done < length)
        {
            // Cancellation yields null rather than an exception, the same as a short read.
            if (cancellation.IsCancellationRequested) return null;
            var count = (int)Math.Min(Chunk, length - done);
            var data = reader.Read(done, count);
            if (data.Length != count)
            {
                // A short read cannot be checksummed.
                return null;
            }
            hash.Append(data);
            done += count;
            if (progress is not null && (sinceReport.Elapsed >= ReportInterval || done >= length))
            {
                sinceReport.Restart();
                var seconds = clock.Elapsed.TotalSeconds;
                progress.Report(new CloneProgress(done, length, stage, 0,
                    seconds > 1 ? done / seconds : 0, clock.Elapsed, true));
            }
        }
        return hash.Finish();
    }
}

/// <summary>
/// Reads a disk through a cloning target, so the bytes written can be hashed back.
/// </summary>
public sealed class DiskTargetReader : ISectorReader
{
    IDiskTarget target;

    public DiskTargetReader(IDiskTarget target) => this.target = target;

    public int SectorSize => Math.Max(512, target.SectorSize);
    public long Length => target.Length;
    public string DevicePath => target.Description;

    public byte[] Read(long offset, int count)
    {
        if (offset < 0 || count <= 0 || offset >= Length) return [];
        count = (int)Math.Min(count, Length - offset);
        // Reads are widened to whole sectors and trimmed back. With 512-byte sectors, offset 700
        // and count 100 read 512..1024 and return the 100 bytes from position 188.
        var start = offset / SectorSize * SectorSize;
        var end = Math.Min(Length, (offset + count + SectorSize - 1) / SectorSize * SectorSize);
        var block = target.Read(start, (int)(end - start));
        var at = (int)(offset - start);
        if (block.Length <= at) return [];
        return block.AsSpan(at, Math.Min(count, block.Length - at)).ToArray();
    }
}

/// <summary>
/// A source reader in which a list of overlays takes precedence over the underlying
/// device.
/// </summary>
public sealed class ShadowOverlayReader : ISectorReader
{
    ISectorReader disk;
    IReadOnlyList<(long Start, long Length, ISectorReader? Content)> overlays;

    public ShadowOverlayReader(ISectorReader disk, IReadOnlyList<(long Start, long Length, ISectorReader? Content)> overlays)
    {
        this.disk = disk;
        this.overlays = overlays;
    }

    public int SectorSize => disk.SectorSize;
    // The overlays stand inside the disk, so the disk's own extent is the reader's extent.
    public long Length => disk.Length;
    public string DevicePath => disk.DevicePath;

    public byte[] Read(long offset, int count)
    {
        if (overlays.Count == 0) return disk.Read(offset, count);
        var outBuffer = new byte[count];
        int at = 0;
        while (at < count)
        {
            var position = offset + at;
            // When no overlay covers the position, the default tuple has no content and the disk
            // is read. Overlays with no content also read from the disk, and where overlays
            // overlap the first in the list wins.
            var cover = overlays.FirstOrDefault(o => position >= o.Start && position < o.Start + o.Length);
            int take;
            byte[] source;
            if (cover.Content is not null)
            {
                var into = position - cover.Start;
                // The run also stops where any other overlay starts, so an overlay listed earlier
                // takes over from its own start.
                var bound = overlays.Where(o => o.Start > position).Select(o => o.Start).DefaultIfEmpty(long.MaxValue).Min();
                // A content length of zero is taken to fill the whole overlay.
                var limit = cover.Content.Length > 0 ? Math.Min(cover.Length, cover.Content.Length) : cover.Length;
                if (into < limit)
                {
                    // Within an overlay, bytes up to the content's length come from the
                    // content and the rest from the disk.
                    take = (int)Math.Min(Math.Min(count - at, limit - into), bound - position);
                    source = cover.Content.Read(into, take);
                }
                else
                {
                    take = (int)Math.Min(Math.Min(count - at, cover.Length - into), bound - position);
                    source = disk.Read(position, take);
                }
            }
            else
            {
                // With no later overlay the run is bounded only by the bytes still wanted.
                var next = overlays.Where(o => o.Start > position).Select(o => o.Start).DefaultIfEmpty(long.MaxValue).Min();
                take = (int)Math.Min(count - at, next - position);
                source = disk.Read(position, take);
            }
            source.CopyTo(outBuffer, at);
            // The result ends at the first short piece, so callers see a short read rather than
            // zeros.
            if (source.Length < take) return outBuffer[..(at + source.Length)];
            at += take;
        }
        return outBuffer;
    }
}

/// <summary>
/// A cloning target backed by an image writer.
/// </summary>
internal sealed class ImageWriterTarget : IDiskTarget, IDisposable
{
    IImageWriter writer;
    long bytes;
    int step;
    string label;

    public ImageWriterTarget(IImageWriter writer, long length, int sectorSize, string description)
    {
        this.writer = writer;
        bytes = length;
        step = sectorSize;
        label = description;
    }

    public string Description => label;
    /// <summary>
    /// Rounded up to whole sectors so the aligned read above can cover the final partial sector;
    /// 1000 bytes with 512-byte sectors report 1024.
    /// </summary>
    public long Length => (bytes + step - 1) / step * step;
    public int SectorSize => step;

    public void Prepare() { }

    public void Write(long offset, ReadOnlySpan<byte> data)
    {
        // The image ends where the disk does; the padding the copier adds to its final
        // block exists only to satisfy raw devices and is dropped here.
        var keep = (int)Math.Min(data.Length, Math.Max(0, bytes - offset));
        if (keep > 0) writer.Write(offset, data.Slice(0, keep).ToArray());
    }

    public byte[] Read(long offset, int count)
    {
        var buffer = new byte[count];
        writer.ReadBack(offset, buffer, count);
        return buffer;
    }

    public void Complete() { }
    public void Dispose() { }
}
