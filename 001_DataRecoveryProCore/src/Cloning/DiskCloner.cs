using System.Buffers.Binary;
using System.Diagnostics;
using DataRecoveryPro.Core.Devices;
using DataRecoveryPro.Core.Diagnosis;
using DataRecoveryPro.Core.Diagnostics;
using DataRecoveryPro.Core.Integrity;

namespace DataRecoveryPro.Core.Cloning;

/// <summary>
/// Carries out a <see cref="ClonePlan"/>: every planned partition is copied to where the plan
/// puts it, the boot sector of a partition that moves is told where it now starts, and the
/// partition tables are written last — the backup table at the target's end, then the head — so
/// a clone that stops part-way leaves a target with no table pointing at half-copied data.
/// Every sector of a planned partition is copied, whatever <see cref="CloneOptions.UsedSpaceOnly"/>
/// says: nothing here reads a file system's allocation map, and copying free space too is never wrong.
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
        var written = new List<(PlannedPartition Partition, IReadOnlyList<HashValue> Hash)>();
        long done = 0, lost = 0;
        var sinceReport = Stopwatch.StartNew();

        try
        {
            target.Prepare();
            // The old table goes first, so nothing on the target describes what is being copied
            // until the new one is written at the end.
            var head = ExactCopier.Pad(ClonePlanner.BuildHead(plan), sector);
            target.Write(0, new byte[head.Length]);

            foreach (var p in plan.Partitions.OrderBy(p => p.TargetOffset))
            {
                var from = shadowFor(p) ?? new OffsetReader(disk, p.Source.StartOffset);
                using var hash = new MultiHash(HashKinds.Sha256);
                for (long at = 0; at < p.Source.LengthBytes;)
                {
                    cancellation.ThrowIfCancellationRequested();
                    options.Pause?.WaitWhilePaused(cancellation);
                    var count = (int)Math.Min(Chunk, p.Source.LengthBytes - at);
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
                written.Add((p, hash.Finish()));
            }

            var tail = ClonePlanner.BuildTail(plan, out var tailAt);
            if (tail.Length > 0) target.Write(tailAt, tail);
            target.Write(0, head);

            bool? verified = null;
            if (options.Verify)
            {
                verified = true;
                var back = new DiskTargetReader(target);
                foreach (var (p, expected) in written)
                {
                    var actual = ExactCopier.Hash(new OffsetReader(back, p.TargetOffset), p.Source.LengthBytes,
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
}
