using System.Buffers.Binary;
using System.Text;
using DataRecoveryPro.Core.Devices;
using DataRecoveryPro.Core.FileSystems;
using DataRecoveryPro.Core.Sanitization;

namespace DataRecoveryPro.Core.Diagnosis;

/// <summary>
/// Single-pass partition discovery.
///
/// <para>
/// Discovery does not rely on the partition table. It has three phases:
/// </para>
/// <para>
///   1. <b>Sweep</b>: one 64 KB sample is read at least every 256 MiB. On large
///      disks the samples are spaced wider, so there are at most about 4096 of
///      them. A sample whose first sector carries a volume signature is
///      inspected directly. Every sample with data is also searched for
///      structures that name their volume's start: NTFS boot sectors, MFT
///      <c>FILE</c> records, ext superblocks, XFS superblocks and btrfs superblocks.
///   2. <b>Rejoin</b>: each derived start is read and inspected. A derivation
///      is never reported from arithmetic alone.
///   3. <b>Edges</b>: an empty sample followed by one with data marks a
///      boundary. A binary search narrows that boundary to 1 MiB. Then
///      1 MiB-aligned offsets below it are probed until a volume start is
///      found, for up to <see cref="EdgeWindow"/> or back to the previous edge.
/// </para>
/// <para>
/// The number of reads is bounded by the caller's read budget.
/// </para>
/// </summary>
public static class FastPartitionHunt
{
    private const long MiB = 1048576;

    private const long GiB = 1073741824;

    /// <summary>Bytes read per sweep sample.</summary>
    private const int Sample = 64 * 1024;

    /// <summary>Bytes read per probe.</summary>
    private const int Head = 4096;

    /// <summary>How far below a data edge the 1 MiB sweep-back looks for a volume start.</summary>
    private const long EdgeWindow = 4L * GiB;

    public static IReadOnlyList<FoundPartition> Run(
        ISectorReader disk,
        long diskLength,
        IReadOnlyList<PartitionEntry> knownPartitions,
        Action<FoundPartition>? onFound,
        IProgress<PartitionSearchProgress>? progress,
        CancellationToken cancellation,
        int maxReads = 40_000)
    {
        ArgumentNullException.ThrowIfNull(disk);
        long length = diskLength > 0 ? diskLength : disk.Length;
        if (length <= 0) return Array.Empty<FoundPartition>();

        int sector = disk.SectorSize > 0 ? disk.SectorSize : 512;
        var hunt = new Hunt(disk, length, sector, knownPartitions, onFound, cancellation, maxReads);

        // ---- Phase 1: sweep --------------------------------------------
        // One sample at least every 256 MiB; on large disks the step grows so
        // the pass stays at about 4096 samples.
        long sweepStep = Math.Max(256 * MiB, (length / Head + MiB - 1) / MiB * MiB);
        int sweepSamples = (int)((length + sweepStep - 1) / sweepStep);
        var hasData = new bool[sweepSamples];

        // Every start implied by the structures found in the samples. Sorted,
        // so recovery proceeds in disk order.
        var derived = new SortedSet<long>();

        for (int s = 0; s < sweepSamples; s++)
        {
            cancellation.ThrowIfCancellationRequested();
            long off = s * sweepStep;
            // The last sample is cut at the disk end, so it may be shorter than 64 KB.
            var chunk = hunt.Read(off, (int)Math.Min(Sample, length - off));

            // A failed read returns an empty buffer, which counts as no data here, so an
            // unreadable sample can open a data edge in phase 3 just like a zeroed one.
            hasData[s] = chunk.AsSpan().IndexOfAnyExcept((byte)0) >= 0;
            if (!hasData[s]) continue;

            if (LooksLikeStart(chunk))
                hunt.Try(off, chunk);

            foreach (var d in Derive(chunk, off, sector))
                if (d >= 0 && d < length && d != off) derived.Add(d);

            // Progress is reported every 64 samples. The sweep fills 0 to 0.3, the rejoin ends at
            // 0.4, and the edges share 0.4 to 1.0.
            if (s % 64 == 0)
                progress?.Report(new PartitionSearchProgress(0.3 * s / sweepSamples, off, hunt.Found.Count));
        }

        // ---- Phase 2: rejoin ---------------------------------------------
        // Each derived start is read and inspected; its arithmetic alone is
        // never trusted.
        foreach (long d in derived)
        {
            cancellation.ThrowIfCancellationRequested();
            if (hunt.Exhausted) break;
            // A start that lies inside a volume already recovered is skipped without a read.
            if (hunt.Claimed(d)) continue;
            hunt.Try(d);
        }

        progress?.Report(new PartitionSearchProgress(0.4, length, hunt.Found.Count));

        // ---- Phase 3: edges ----------------------------------------------
        var edges = Enumerable.Range(1, Math.Max(0, sweepSamples - 1))
                              .Where(i => hasData[i] && !hasData[i - 1])
                              .ToList();

        for (int e = 0; e < edges.Count && !hunt.Exhausted; e++)
        {
            cancellation.ThrowIfCancellationRequested();
            int idx = edges[e];
            // Both bounds come from sample indices, so hi always begins on a sampled offset that
            // had data.
            long chunkLow = (idx - 1) * sweepStep;   // gap edge, inside the empty chunk
            long chunkHigh = idx * sweepStep;        // data edge, in the non-empty chunk
            if (hunt.Claimed(chunkHigh)) continue;

            progress?.Report(new PartitionSearchProgress(0.4 + 0.6 * e / edges.Count, chunkHigh, hunt.Found.Count));

            // Binary-search the span below the data edge, refining the
            // boundary to 1 MiB.
            long lo = chunkLow, hi = chunkHigh;
            while (hi - lo > MiB && !hunt.Exhausted)
            {
                // The midpoint is rounded down to a MiB boundary. If rounding lands on either
                // bound, no aligned point is left between them and the search stops.
                long mid = (lo + (hi - lo) / 2) / MiB * MiB;
                if (mid <= lo || mid >= hi) break;
                var probe = hunt.Read(mid, Head);
                // Only a 4 KB head is tested here, so "data" means its first 4 KB is non-zero.
                if (probe.AsSpan().IndexOfAnyExcept((byte)0) >= 0) hi = mid; else lo = mid;
            }

            // If the boundary itself is no volume start, probe each 1 MiB
            // candidate below it, down to EdgeWindow below the edge or the
            // previous edge, stopping at a recovered volume or a found start.
            if (!hunt.Probe(hi))
            {
                // The sweep-back never goes below zero, more than EdgeWindow under the data edge,
                // or below the previous edge's data offset.
                long gapEnd = Math.Max(0, Math.Max(chunkHigh - EdgeWindow, e > 0 ? edges[e - 1] * sweepStep : 0));
                long not = hi - MiB;
                while (not >= gapEnd && !hunt.Exhausted)
                {
                    cancellation.ThrowIfCancellationRequested();
                    // Found entries include everything recovered so far, so a claimed offset means
                    // the gap below was already explained.
                    if (hunt.Claimed(not)) break;   // already recovered: everything below is done
                    if (hunt.Probe(not)) break;     // found the start below the gap
                    not -= MiB;
                }
            }
        }

        progress?.Report(new PartitionSearchProgress(1.0, length, hunt.Found.Count));
        Diagnostics.AuditLog.Info("partitions",
            $"Fast partition hunt over {disk.DevicePath}: {sweepSamples:N0} samples, " +
            $"{derived.Count:N0} derived starts, {edges.Count:N0} edges of data, {hunt.Reads:N0} reads; " +
            $"{hunt.Found.Count} volume(s) found{(hunt.Exhausted ? " (read budget reached)." : ".")}");

        return hunt.Found.OrderBy(f => f.StartOffset).ToList();
    }

    /// <summary>
    /// Whether these bytes carry a magic value worth checking for a volume
    /// start. Cheap on purpose: full structural decoding happens only for
    /// the buffers it promotes.
    /// </summary>
    internal static bool LooksLikeStart(ReadOnlySpan<byte> b)
    {
        // Every check below reads fixed offsets inside the first sector or beyond, so shorter
        // buffers cannot qualify.
        if (b.Length < 512) return false;
        // NTFS / exFAT / FAT all carry the 0x55AA boot-record signature; only
        // then is the OEM name meaningful. ReFS is recognised at byte 3 with
        // no boot signature at all.
        if (b[510] == 0x55 && b[511] == 0xAA)
        {
            string oem = Ascii(b, 3, 8);
            if (oem is "NTFS    " or "EXFAT   " or "-FVE-FS-") return true;
            if (Ascii(b, 3, 4) == "ReFS") return true;
            if (Ascii(b, 82, 5) == "FAT32" || Ascii(b, 54, 3) is "FAT") return true;
        }
        if (Ascii(b, 3, 4) == "ReFS") return true;

        string magic = Ascii(b, 0, 4);
        if (magic is "XFSB" or "LUKS") return true;
        if (b.Length >= 36 && Ascii(b, 32, 4) == "NXSB") return true;
        // Signatures at 1024 to 1081 need the buffer to reach past the ext magic at 1080.
        if (b.Length >= 1088)
        {
            if (BinaryPrimitives.ReadUInt16LittleEndian(b[1080..]) == 0xEF53) return true;
            if (b[1024] == 'H' && (b[1025] == '+' || b[1025] == 'X')) return true;
            if (BinaryPrimitives.ReadUInt32LittleEndian(b[1024..]) == 0xF2F52010u) return true;
        }
        return false;
    }

    /// <summary>
    /// Start offsets implied by the on-disk structures found in
    /// <paramref name="b"/>, read at <paramref name="off"/>.
    /// </summary>
    /// <remarks>
    /// <para>
    /// NTFS boot sector: the sector's offset minus the volume's total sector
    /// count times the bytes per sector.
    /// </para>
    /// <para>
    /// NTFS <c>FILE</c> records: the record number times the record size
    /// places the start of $MFT, and $MFT is then assumed to begin 3 GiB,
    /// 16 KiB or 1 GiB into its volume.
    /// </para>
    /// <para>
    /// ext superblocks (primary and backups), every XFS allocation group
    /// superblock, and btrfs superblocks at 64 KiB, 64 MiB and 256 GiB.
    /// </para>
    /// <para>
    /// Only non-negative, sector-aligned offsets are returned.
    /// </para>
    /// </remarks>
    internal static IEnumerable<long> Derive(byte[] b, long off, int sector)
    {
        var result = new List<long>();
        for (int within = 0; within + 512 <= b.Length; within += 512)
        {
            long at = off + within;
            var s = b.AsSpan(within);
            if (s[510] == 0x55 && s[511] == 0xAA && Ascii(s, 3, 8) == "NTFS    ")
            {
                int bps = BinaryPrimitives.ReadUInt16LittleEndian(s[11..]);
                int spc = bps switch { 512 or 1024 or 2048 or 4096 => bps, _ => 0 };
                // The count is multiplied by bytes per sector, so a boot sector at 10,737,418,240
                // declaring 20,971,520 sectors of 512 gives start 0.
                long lba = BinaryPrimitives.ReadInt64LittleEndian(s[40..]);   // Total Sectors field
                // The upper bound keeps lba * spc from overflowing a long.
                if (spc > 0 && lba > 0 && lba < long.MaxValue / spc)
                    result.Add(at - lba * spc);
            }
            if (Ascii(s, 0, 4) == "FILE" && within + 48 <= b.Length)
            {
                uint no = BinaryPrimitives.ReadUInt32LittleEndian(s[44..]);
                int ask = BinaryPrimitives.ReadInt32LittleEndian(s[28..]);
                // Only 1 KiB and 4 KiB records are accepted, and record numbers are capped so a
                // random "FILE" match cannot push the start far off.
                if (ask is 1024 or Head && no < 64_000_000u)
                {
                    // Record 5 of 1 KiB at offset X puts $MFT at X - 5120. The three subtractions
                    // below are the assumed $MFT positions within the volume.
                    long mft = at - no * ask;
                    result.Add(mft - 3 * GiB);
                    result.Add(mft - 16384);
                    result.Add(mft - GiB);
                }
                // A record spans at least two sectors, so its second sector is not scanned as a
                // separate structure.
                within += 512;   // skip the record's second sector
            }
            else
            {
                // The ext magic sits 56 bytes into the superblock, matching 1080 in a buffer that
                // starts at the volume.
                if (within % 1024 == 0 && within + 1024 <= b.Length &&
                    BinaryPrimitives.ReadUInt16LittleEndian(s[56..]) == 0xEF53)
                {
                    uint log = BinaryPrimitives.ReadUInt32LittleEndian(s[24..]);
                    uint block = BinaryPrimitives.ReadUInt32LittleEndian(s[32..]);
                    ushort block0 = BinaryPrimitives.ReadUInt16LittleEndian(s[90..]);
                    if (log <= 6 && block > 0 && block <= 65536)
                    {
                        long bsize = 1024L << (int)log;
                        // Group 0 lies 1024 bytes into the volume. Otherwise the group number
                        // times blocks per group times block size is subtracted. With 4096-byte
                        // blocks, group 1 and 32768 blocks per group, that is 128 MiB. With 1 KiB
                        // blocks the groups start at block 1, hence the extra 1024.
                        result.Add(block0 == 0 ? at - 1024 : at - block0 * (long)block * bsize - (bsize == 1024 ? 1024 : 0));
                    }
                }
                if (Ascii(s, 0, 4) == "XFSB")
                {
                    uint bsize = BinaryPrimitives.ReadUInt32BigEndian(s[4..]);
                    uint agblocks = BinaryPrimitives.ReadUInt32BigEndian(s[84..]);
                    uint agcount = BinaryPrimitives.ReadUInt32BigEndian(s[88..]);
                    if (bsize is >= 512 and <= 65536 && agblocks > 0 && agcount > 0 && agcount <= 256)
                        for (long n = 0; n < agcount; n++)
                            result.Add(at - n * agblocks * bsize);
                }
                if (within + 72 <= b.Length && Ascii(s, 64, 8) == "_BHRfS_M")
                {
                    // The three fixed superblock copy positions each give one candidate.
                    result.Add(at - 65536);
                    result.Add(at - 64 * MiB);
                    result.Add(at - 256 * GiB);
                }
            }
        }
        // Misaligned candidates are dropped here, because Try would refuse them anyway.
        return result.Where(x => x >= 0 && x % sector == 0);
    }

    private static String Ascii(ReadOnlySpan<byte> b, int at, int count)
        => at + count > b.Length ? "" : Encoding.ASCII.GetString(b.Slice(at, count));

    private sealed class Hunt(ISectorReader disk, long length, int sector,
        IReadOnlyList<PartitionEntry> known, Action<FoundPartition>? onFound,
        CancellationToken cancellation, int maxReads)
    {
        public readonly List<FoundPartition> Found = [];
        private readonly HashSet<long> _tried = [];

        /// <summary>
        /// Reads actually issued; <see cref="Exhausted"/> bounds the pass so a
        /// damaged disk cannot turn it into an hours-long hunt.
        /// </summary>
        public int Reads;

        public bool Exhausted => Reads >= maxReads;

        public byte[] Read(long at, int count)
        {
            Reads++;
            // Only IOException is treated as unreadable. Every attempt counts against the budget,
            // failed or not.
            try { return disk.Read(at, count); }
            catch (IOException) { return []; }
        }

        public bool Claimed(long at)
            => Found.Any(f => at >= f.StartOffset && at < f.StartOffset + f.LengthBytes);

        /// <summary>
        /// Read an offset not tried before and inspect it if it carries a
        /// volume signature.
        /// </summary>
        public bool Probe(long at)
        {
            // Unlike Try, a probe of an offset already tried costs no read.
            if (_tried.Contains(at)) return false;
            var head = Read(at, Head);
            return head.Length >= 512 && LooksLikeStart(head) && Try(at, head);
        }

        /// <summary>
        /// Inspect a candidate start once. A volume is recorded when either
        /// the boot-sector inspection or the filesystem probe recognises it.
        /// </summary>
        public bool Try(long at, byte[]? head = null)
        {
            cancellation.ThrowIfCancellationRequested();
            // An offset is marked tried before the alignment check, so a misaligned one is refused
            // for good.
            if (!_tried.Add(at) || at % sector != 0) return false;
            head ??= Read(at, Head);
            if (head.Length < 512) return false;

            // The boot-sector inspection is given exactly one sector, even when a 64 KB sample was
            // passed in.
            var found = LostPartitionFinder.Inspect(disk, head.Length > 512 ? head[..512] : head, at, length, sector);
            if (found is null)
            {
                VolumeIdentity identity;
                try
                {
                    identity = VolumeProbe.Identify(new SlicedSectorReader(disk, at, length - at, $"{disk.DevicePath} at {at:N0}"));
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    return false;
                }
                // Unreadable volumes are kept only when they look encrypted by a real scheme.
                // RandomData alone is not enough.
                if (!identity.Readable && (!identity.IsEncrypted || identity.Encryption == EncryptionScheme.RandomData))
                    return false;
                // The length is clamped to the disk end, so a declared size larger than the
                // remaining space cannot overrun.
                long size = identity.DeclaredLength is long declared && declared > 0
                    ? Math.Min(declared, length - at)
                    : length - at;
                found = new FoundPartition(at, size, identity.FileSystem, identity.Label, sector, false, false);
            }

            // A table entry within one sector of this start counts as the same volume.
            found = found with { InPartitionTable = known.Any(p => Math.Abs(p.StartOffset - at) < sector) };
            Found.Add(found);
            Diagnostics.AuditLog.Info("partitions", $"{found.FileSystem} volume found at byte {at:N0} ({found.LengthBytes / 1e9:N1} GB).");
            onFound?.Invoke(found);
            return true;
        }
    }
}

public sealed record FoundPartition(
    long StartOffset,
    long LengthBytes,
    string FileSystem,
    string Label,
    int SectorSize,
    bool InPartitionTable,
    bool BackupConfirmed)
{
    public long StartSector => StartOffset / Math.Max(SectorSize, 1);
    /// <summary>
    /// The end is inclusive. A start of 1 MiB with a length of 1 MiB and 512-byte sectors gives
    /// sectors 2048 to 4095.
    /// </summary>
    public long EndSector => (StartOffset + LengthBytes) / Math.Max(SectorSize, 1) - 1;
}

public sealed record PartitionSearchProgress(double Fraction, long Offset, int Found);
