namespace DataRecoveryPro.Core.Integrity;

using System.Threading.Tasks;
using System.IO;
using System.Diagnostics;

/// <summary>
/// One pass over a stream feeds every algorithm attached to it, with the
/// reading on one thread and the hashing on another.
/// </summary>
public static class Hasher
{
    /// <summary>The block the reading thread uses. Two of these alternate.</summary>
    private const int BlockSize = 4 * 1024 * 1024;

    /// <summary>
    /// The piece a block is read in again when the whole of it could not be
    /// read at once.
    /// </summary>
    private const int FallbackPiece = 64 * 1024;

    /// <summary>
    /// How often progress is published at most.
    /// </summary>
    private static readonly TimeSpan ReportInterval = TimeSpan.FromMilliseconds(250);

    /// <summary>Hashes a file with every algorithm named.</summary>
    /// <exception cref="FileNotFoundException">The path does not name a file.</exception>
    public static HashResult HashFile(string path, HashKinds kinds,
        IProgress<HashProgress>? progress = null, CancellationToken cancellation = default)
    {
        ArgumentException.ThrowIfNullOrEmpty(path);

        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
            FileShare.ReadWrite | FileShare.Delete, BlockSize, FileOptions.SequentialScan);

        return HashStream(stream, path, kinds, progress, cancellation);
    }

    /// <summary>
    /// Hashes a readable stream. The length reported for the progress is the
    /// number of bytes left, taken once before reading begins.
    /// </summary>
    public static HashResult HashStream(Stream input, string source, HashKinds kinds,
        IProgress<HashProgress>? progress = null, CancellationToken cancellation = default)
    {
        ArgumentNullException.ThrowIfNull(input);

        long total = input.CanSeek ? input.Length - input.Position : 0;
        DateTime started = DateTime.UtcNow;
        var clock = Stopwatch.StartNew();
        var sinceReport = Stopwatch.StartNew();

        using var hash = new MultiHash(kinds);

        byte[] reading = new byte[BlockSize];
        byte[] hashing = new byte[BlockSize];
        long done = 0L;
        var pending = Task.CompletedTask;

        while (true) {
            if (cancellation.IsCancellationRequested) {
                pending.Wait(CancellationToken.None);
                return Stopped(source, done, clock, started);
            }

            int read = ReadFull(input, reading);

            // The previous block has to be hashed before its buffer is read
            // into again and before the hash is finished.
            pending.Wait(CancellationToken.None);

            if (read == 0) {
                break;
            }

            // The buffer being hashed is the one that was being read, and they
            // swap here rather than one being copied into the other.
            (reading, hashing) = (hashing, reading);

            byte[] block = hashing;
            int count = read;

            pending = Task.Run(() => hash.Append(block, 0, count), CancellationToken.None);

            done += read;
            Report(progress, done, total, clock, sinceReport);
        }

        return new HashResult(source, done, hash.Finish(), [], false, clock.Elapsed, started);
    }

    /// <summary>
    /// Reads and hashes a device through its sector reader.
    /// </summary>
    /// <param name="reader">What the device is read through.</param>
    /// <param name="kinds">The algorithms.</param>
    /// <param name="progress">Periodic progress.</param>
    /// <param name="cancellation">Ends the pass, with what it has read kept.</param>
    /// <param name="length">
    /// The number of bytes to hash. Zero or less takes the length the reader
    /// reports.
    /// </param>
    /// <remarks>
    /// A read that fails is retried in smaller pieces and then a sector at a
    /// time, since a failing device usually loses single sectors and the rest
    /// of the block is still there. What still cannot be read is zero-filled and
    /// kept in <see cref="HashResult.Unreadable"/>, because a hash that does not
    /// say it skipped anything looks like one that covered the whole disk.
    /// </remarks>
    public static HashResult HashReader(DataRecoveryPro.Core.Devices.ISectorReader reader,
        HashKinds kinds, IProgress<HashProgress>? progress = null,
        CancellationToken cancellation = default, long length = 0)
    {
        ArgumentNullException.ThrowIfNull(reader);

        long total = length > 0 ? length : reader.Length;
        if (total <= 0) {
            throw new ArgumentException(
                "The source does not report its length, so where it ends is not known.",
                nameof(reader));
        }

        DateTime started = DateTime.UtcNow;
        var clock = Stopwatch.StartNew();
        var sinceReport = Stopwatch.StartNew();

        var unreadable = new List<ByteRegion>();
        int sector = Math.Max(reader.SectorSize, 1);

        using var hash = new MultiHash(kinds);

        long done = 0L;
        var pending = Task.CompletedTask;

        while (done < total) {
            if (cancellation.IsCancellationRequested) {
                pending.Wait(CancellationToken.None);
                return Stopped(reader.DevicePath, done, clock, started) with { Unreadable = unreadable };
            }

            int count = (int)Math.Min(BlockSize, total - done);

            byte[] block = ReadBlock(reader, done, count, sector, unreadable, cancellation);

            pending.Wait(CancellationToken.None);

            pending = Task.Run(() => hash.Append(block, 0, block.Length), CancellationToken.None);

            done += count;
            Report(progress, done, total, clock, sinceReport);
        }

        pending.Wait(CancellationToken.None);

        return new HashResult(
            reader.DevicePath, total, hash.Finish(), Merge(unreadable), false, clock.Elapsed, started);
    }

    /// <summary>Reads one block, retrying in pieces and then sectors where it failed.</summary>
    /// <remarks>
    /// A read that brings back more than was asked for is cut to the length
    /// asked for. Sectors that cannot be read stay zero in the block and are
    /// added to <paramref name="unreadable"/>.
    /// </remarks>
    private static byte[] ReadBlock(DataRecoveryPro.Core.Devices.ISectorReader reader,
        long offset, int count, int sector, List<ByteRegion> unreadable, CancellationToken cancellation)
    {
        byte[] whole = reader.Read(offset, count);

        if (whole.Length >= count) {
            return whole.Length == count ? whole : whole[..count];
        }

        var block = new byte[count];
        Array.Copy(whole, block, whole.Length);

        int filled = whole.Length;

        while (filled < count) {
            if (cancellation.IsCancellationRequested) {
                return block;
            }

            int piece = Math.Min(FallbackPiece, count - filled);
            byte[] part = reader.Read(offset + filled, piece);

            if (part.Length >= piece) {
                Array.Copy(part, 0, block, filled, piece);
                filled += piece;
                continue;
            }

            Array.Copy(part, 0, block, filled, part.Length);

            // The part that did read is kept, and the rest of the piece is
            // tried again from where it stopped.
            int pieceEnd = filled + piece;
            filled += part.Length;

            // What still cannot be read in pieces this size is read a sector at
            // a time, or the loss would be reported piece by piece rather than
            // as the sectors it actually is.
            while (filled < pieceEnd) {
                int sectorBytes = Math.Min(sector, pieceEnd - filled);
                byte[] one = reader.Read(offset + filled, sectorBytes);

                if (one.Length >= sectorBytes) {
                    Array.Copy(one, 0, block, filled, sectorBytes);
                }
                else {
                    unreadable.Add(new ByteRegion(offset + filled, sectorBytes));
                }

                filled += sectorBytes;
            }
        }

        return block;
    }

    /// <summary>Joins regions that are next to each other.</summary>
    private static List<ByteRegion> Merge(List<ByteRegion> regions)
    {
        var merged = new List<ByteRegion>();

        foreach (ByteRegion region in regions.OrderBy(r => r.Offset)) {
            if (merged.Count > 0 && merged[^1].Offset + merged[^1].Length == region.Offset) {
                merged[^1] = merged[^1] with { Length = merged[^1].Length + region.Length };
                continue;
            }

            merged.Add(region);
        }

        return merged;
    }

    /// <summary>
    /// Fills <paramref name="buffer"/> as far as the stream allows, since one
    /// read may bring back less than was asked for.
    /// </summary>
    private static int ReadFull(Stream input, byte[] buffer)
    {
        int filled = 0;

        while (filled < buffer.Length) {
            int got = input.Read(buffer, filled, buffer.Length - filled);

            if (got <= 0) {
                break;
            }

            filled += got;
        }

        return filled;
    }

    private static void Report(IProgress<HashProgress>? progress, long done, long total,
        Stopwatch clock, Stopwatch sinceReport)
    {
        if (progress is null || sinceReport.Elapsed < ReportInterval) {
            return;
        }

        double seconds = clock.Elapsed.TotalSeconds;
        double rate = seconds > 0.5 ? done / seconds : 0d;

        progress.Report(new HashProgress(done, total, rate, clock.Elapsed));
        sinceReport.Restart();
    }

    private static HashResult Stopped(string source, long done, Stopwatch clock, DateTime started) =>
        new(source, done, [], [], true, clock.Elapsed, started);
}
