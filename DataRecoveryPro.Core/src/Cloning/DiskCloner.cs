using System.Buffers.Binary;
using System.Diagnostics;
using DataRecoveryPro.Core.Devices;
using DataRecoveryPro.Core.Diagnosis;
using DataRecoveryPro.Core.Diagnostics;
using DataRecoveryPro.Core.FileSystems;
using DataRecoveryPro.Core.Integrity;

namespace DataRecoveryPro.Core.Cloning;

/// <summary>
/// Carries out a <see cref="ClonePlan"/>: every planned partition is copied to where the plan
/// puts it, the boot sector of a partition that moves is told where it now starts, and the
/// partition tables are written last — the backup table at the target's end, then the head — so
/// a clone that stops part-way leaves a target with no table pointing at half-copied data.
/// With <see cref="CloneOptions.UsedSpaceOnly"/>, an NTFS partition whose allocation map reads gets
/// only the clusters the map marks in use and its backup boot sector; every other partition is
/// copied whole.
/// </summary>
public sealed class DiskCloner
{
    private const int Chunk = 4 * 1024 * 1024;

    private static readonly TimeSpan ReportInterval = TimeSpan.FromMilliseconds(250);

    /// <summary>
    /// Copies the plan's partitions from <paramref name="source"/> (or, for a partition
    /// <paramref name="shadowFor"/> names a reader for, from that reader, which starts at the
    /// partition's first byte) to <paramref name="target"/>.
    /// </summary>
    public CloneResult Run(ClonePlan plan, ISectorReader source, Func<PlannedPartition, ISectorReader?> shadowFor,
        IDiskTarget target, CloneOptions options, IProgress<CloneProgress>? progress, CancellationToken cancellation)
    {
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(target);
        var clock = Stopwatch.StartNew();
        var total = plan.PartitionBytes;
        if (plan.Refusal is { } refusal)
            return new CloneResult(false, false, 0, total, refusal, clock.Elapsed);
        if (target.Length < plan.TargetEnd + ClonePlanner.TailReserve(plan.Source))
            return new CloneResult(false, false, 0, total,
                $"The target holds {ClonePlanner.Format(target.Length)}, and the plan needs {ClonePlanner.Format(plan.TargetEnd + ClonePlanner.TailReserve(plan.Source))}.",
                clock.Elapsed);

        var disk = options.Stability is { } stability ? new MonitoredSectorReader(source, stability) : source;
        var sector = Math.Max(512, plan.Source.SectorSize);
        var unreadable = new List<(long Offset, long Length)>();
        var written = new List<(PlannedPartition Partition, List<(long Offset, long Length)> Ranges, IReadOnlyList<HashValue> Hash)>();
        long done = 0, lost = 0;
        var sinceReport = Stopwatch.StartNew();

        try
        {
            var parts = plan.Partitions.OrderBy(p => p.TargetOffset).Select(p =>
            {
                var from = shadowFor(p) ?? new OffsetReader(disk, p.Source.StartOffset);
                return (p, from, Ranges: RangesOf(from, p.Source.LengthBytes, options.UsedSpaceOnly));
            }).ToList();
            total = parts.Sum(x => x.Ranges.Sum(r => r.Length));
            target.Prepare();
            // The old table goes first, so nothing on the target describes what is being copied
            // until the new one is written at the end.
            var head = ExactCopier.Pad(ClonePlanner.BuildHead(plan), sector);
            target.Write(0, new byte[head.Length]);

            foreach (var (p, from, ranges) in parts)
            {
                using var hash = new MultiHash(HashKinds.Sha256);
                foreach (var (start, length) in ranges)
                for (long at = start; at < start + length;)
                {
                    cancellation.ThrowIfCancellationRequested();
                    options.Pause?.WaitWhilePaused(cancellation);
                    var count = (int)Math.Min(Chunk, start + length - at);
                    var block = ReadBlock(from, at, count, sector, p.TargetOffset, unreadable, ref lost);
                    if (p.Moves) PatchWithin(block, at, p, sector);
                    target.Write(p.TargetOffset + at, ExactCopier.Pad(block, sector));
                    hash.Append(block);
                    at += count;
                    done += count;
                    if (progress is not null && (sinceReport.Elapsed >= ReportInterval || done >= total))
                    {
                        sinceReport.Restart();
                        var seconds = clock.Elapsed.TotalSeconds;
                        progress.Report(new CloneProgress(done, total, "Copying " + p.Source.Description,
                            (int)Math.Min(int.MaxValue, lost), seconds > 1 ? done / seconds : 0, clock.Elapsed, false));
                    }
                }
                written.Add((p, ranges, hash.Finish()));
            }

            var tail = ClonePlanner.BuildTail(plan, out var tailAt);
            if (tail.Length > 0) target.Write(tailAt, tail);
            target.Write(0, head);

            bool? verified = null;
            if (options.Verify)
            {
                verified = true;
                var back = new DiskTargetReader(target);
                foreach (var (p, ranges, expected) in written)
                {
                    var actual = ExactCopier.Hash(new RangesReader(new OffsetReader(back, p.TargetOffset), ranges), ranges.Sum(r => r.Length),
                        HashKinds.Sha256, progress, cancellation, "Verifying " + p.Source.Description);
                    if (actual is null && cancellation.IsCancellationRequested) { verified = null; break; }
                    if (!ExactCopier.Same(expected, actual)) { verified = false; break; }
                }
            }

            target.Complete();
            AuditLog.Info("clone", $"Clone to {target.Description}: {plan.Partitions.Count} partition(s), {done:N0} bytes, {lost:N0} unreadable sector(s).");
            return new CloneResult(true, false, done, total, null, clock.Elapsed)
                { UnreadableRegions = lost, Unreadable = unreadable, Verified = verified };
        }
        catch (OperationCanceledException)
        {
            AuditLog.Warning("clone", $"Clone to {target.Description} stopped by the operator at {done:N0} of {total:N0} bytes.");
            return new CloneResult(false, true, done, total, null, clock.Elapsed)
                { UnreadableRegions = lost, Unreadable = unreadable };
        }
        catch (Exception failure) when (failure is IOException or UnauthorizedAccessException)
        {
            AuditLog.Error("clone", $"Clone to {target.Description} failed at {done:N0} bytes: {failure.Message}");
            return new CloneResult(false, false, done, total,
                $"Writing stopped after {ClonePlanner.Format(done)}: {PlainError.For(failure)}", clock.Elapsed)
                { UnreadableRegions = lost, Unreadable = unreadable };
        }
    }

    /// <summary>
    /// The byte ranges of a partition to copy: with <paramref name="usedOnly"/> and an NTFS volume
    /// whose allocation map reads, the clusters it marks in use and the backup boot sector in the
    /// volume's last sector, which lies past them; else the whole partition.
    /// </summary>
    private static List<(long Offset, long Length)> RangesOf(ISectorReader from, long length, bool usedOnly)
    {
        List<(long Offset, long Length)> ranges = [(0, length)];
        if (usedOnly && NtfsVolume.TryOpen(from) is { } ntfs && ntfs.UsedRanges() is { } used)
            ranges = [.. used, (ntfs.TotalSectors * ntfs.BytesPerSector, ntfs.BytesPerSector)];
        return ranges.Where(r => r.Offset < length).Select(r => (r.Offset, Math.Min(r.Length, length - r.Offset))).ToList();
    }

    /// <summary>
    /// Reads <paramref name="count"/> bytes; a short read is read again a sector at a time, and a
    /// sector that will not read stays zeros and is recorded at its place on the target.
    /// </summary>
    private static byte[] ReadBlock(ISectorReader from, long at, int count, int sector, long targetOffset,
        List<(long Offset, long Length)> unreadable, ref long lost)
    {
        var data = from.Read(at, count);
        if (data.Length >= count) return data.Length == count ? data : data[..count];
        var block = new byte[count];
        for (var piece = 0; piece < count; piece += sector)
        {
            var size = Math.Min(sector, count - piece);
            var one = from.Read(at + piece, size);
            if (one.Length >= size) { Array.Copy(one, 0, block, piece, size); continue; }
            lost++;
            var where = targetOffset + at + piece;
            if (unreadable.Count > 0 && unreadable[^1].Offset + unreadable[^1].Length == where)
                unreadable[^1] = (unreadable[^1].Offset, unreadable[^1].Length + size);
            else unreadable.Add((where, size));
        }
        return block;
    }

    /// <summary>
    /// Patches the partition's first sector and its last (where NTFS keeps its backup boot
    /// sector) when either falls inside the block read at <paramref name="at"/>.
    /// </summary>
    private static void PatchWithin(byte[] block, long at, PlannedPartition p, int sector)
    {
        foreach (var place in new[] { 0L, p.Source.LengthBytes - sector })
        {
            if (place < at || place + sector > at + block.Length) continue;
            var one = block.AsSpan((int)(place - at), sector).ToArray();
            PatchHiddenSectors(one, p, sector);
            one.CopyTo(block, (int)(place - at));
        }
    }

    /// <summary>
    /// Tells a FAT or NTFS boot sector where its partition now starts: the "hidden sectors"
    /// field at byte 28 holds the partition's first sector, and Windows' boot code reads the
    /// volume through it. A sector that is not such a boot sector is left as it is.
    /// </summary>
    internal static void PatchHiddenSectors(byte[] bootSector, PlannedPartition p, int sector)
    {
        if (bootSector.Length < 512 || bootSector[510] != 0x55 || bootSector[511] != 0xAA) return;
        if (bootSector[0] is not (0xEB or 0xE9)) return;
        var oem = System.Text.Encoding.ASCII.GetString(bootSector, 3, 8);
        var isNtfs = oem == "NTFS    ";
        var isFat = System.Text.Encoding.ASCII.GetString(bootSector, 54, 3) == "FAT"
                    || System.Text.Encoding.ASCII.GetString(bootSector, 82, 5) == "FAT32";
        if (!isNtfs && !isFat) return;
        BinaryPrimitives.WriteUInt32LittleEndian(bootSector.AsSpan(28),
            (uint)Math.Min(uint.MaxValue, p.TargetOffset / sector));
    }

    /// <summary>The copied ranges of a partition read one after another, so the read-back hashes as the copy did.</summary>
    private sealed class RangesReader : ISectorReader
    {
        private readonly ISectorReader _inner;
        private readonly List<(long Offset, long Length)> _ranges;
        private readonly long[] _starts;

        public RangesReader(ISectorReader inner, List<(long Offset, long Length)> ranges)
        {
            _inner = inner;
            _ranges = ranges;
            // Where each range begins in the joined stream; the last entry is the whole length.
            _starts = new long[ranges.Count + 1];
            for (var i = 0; i < ranges.Count; i++) _starts[i + 1] = _starts[i] + ranges[i].Length;
        }

        public int SectorSize => _inner.SectorSize;
        public long Length => _starts[^1];
        public string DevicePath => _inner.DevicePath;

        public byte[] Read(long offset, int count)
        {
            var data = new MemoryStream();
            var i = Array.BinarySearch(_starts, offset);
            for (i = i < 0 ? ~i - 1 : i; i >= 0 && i < _ranges.Count && data.Length < count; i++)
            {
                var within = offset + data.Length - _starts[i];
                var want = (int)Math.Min(count - data.Length, _ranges[i].Length - within);
                var piece = _inner.Read(_ranges[i].Offset + within, want);
                data.Write(piece);
                if (piece.Length < want) break;
            }
            return data.ToArray();
        }
    }
}
