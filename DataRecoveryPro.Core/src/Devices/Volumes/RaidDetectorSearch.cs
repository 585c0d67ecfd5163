using System.Buffers.Binary;
using DataRecoveryPro.Core.Diagnosis;
using DataRecoveryPro.Core.FileSystems;

namespace DataRecoveryPro.Core.Devices.Volumes;

/// <summary>
/// Finds how a set of members was put together from what is on them, with no metadata to go on.
/// </summary>
/// <remarks>
/// <para>The level comes from the members' own bytes: copies that agree are a mirror, and blocks
/// whose XOR over all members comes to zero are parity. Then every member order, stripe size and
/// parity rotation the level allows is assembled and read like a disk: the partition table at the
/// start; the volume <see cref="VolumeProbe"/> reads, or else a boot sector, at the array's start
/// or at each partition's; and the structures a file system keeps at known offsets across itself:
/// for ext, the backup superblocks in their groups and the folders from the root down; for NTFS,
/// the first records of the master file table and their copies in $MFTMirr. Each structure that
/// reads where the layout puts it is one match; a wrong order or stripe puts them on the wrong
/// member or at the wrong offset.</para>
/// <para>Nothing is written, and no member is read past the budget in the options.</para>
/// </remarks>
public static class RaidDetector
{
    private static readonly long[] Stripes =
        [4 * 1024, 8 * 1024, 16 * 1024, 32 * 1024, 64 * 1024, 128 * 1024, 256 * 1024, 512 * 1024, 1024 * 1024];

    private static readonly RaidParityRotation[] Rotations =
        [RaidParityRotation.LeftSymmetric, RaidParityRotation.LeftAsymmetric,
         RaidParityRotation.RightSymmetric, RaidParityRotation.RightAsymmetric];

    /// <summary>The most layouts assembled in one analysis.</summary>
    private const int MaxLayouts = 20000;

    /// <summary>How many candidates the result lists.</summary>
    private const int Listed = 12;

    /// <summary>The bytes compared per block when testing for mirrors and parity.</summary>
    private const int Block = 64 * 1024;

    /// <summary>Analyses <paramref name="members"/> and returns the layouts found, best first.</summary>
    public static RaidDetection Detect(IReadOnlyList<RaidMemberInput> members, RaidDetectOptions options,
        IProgress<RaidDetectProgress>? progress = null, CancellationToken cancellation = default)
    {
        ArgumentNullException.ThrowIfNull(members);
        options ??= new RaidDetectOptions();
        var findings = new List<string>();
        int present = members.Count;
        int slots = Math.Max(present, options.TotalMembers ?? present);
        if (present == 0)
            return new RaidDetection([], RaidConfidence.None, ["No members were given."]);
        if (slots - present > 2)
            return new RaidDetection([], RaidConfidence.None, [$"{slots - present} members are missing; no layout can be worked out from {present}."]);

        progress?.Report(new RaidDetectProgress("Comparing the members", 0.05));
        long sample = Math.Min(Math.Min(options.FirstPassBytes, options.ReadBudgetPerMember),
            members.Min(m => m.Reader.Length));
        var (identical, parity, checkedBlocks) = Compare(members, sample, cancellation);
        if (checkedBlocks > 0)
            findings.Add($"{checkedBlocks} blocks with data compared: {identical} identical on every member, {parity} that XOR to zero across all of them.");

        // The levels to try: the one given, or what the comparison points to.
        var levels = new List<RaidLevel>();
        if (options.Level is { } level) levels.Add(level);
        else
        {
            if (present == slots && checkedBlocks > 0 && identical * 10 >= checkedBlocks * 9) levels.Add(RaidLevel.Raid1);
            if (present == slots && checkedBlocks > 0 && parity * 10 >= checkedBlocks * 9 && identical < checkedBlocks) levels.Add(RaidLevel.Raid5);
            if (present < slots) levels.AddRange([RaidLevel.Raid5, RaidLevel.Raid6]);
            if (present == slots && levels.Count == 0) levels.Add(RaidLevel.Raid0);
        }
        if (levels.Contains(RaidLevel.Raid1)) findings.Add("The members hold the same data: a mirror.");
        else if (levels.Contains(RaidLevel.Raid5) && present == slots) findings.Add("Every stripe's blocks XOR to zero: single parity (RAID-5).");

        var layouts = Layouts(members, slots, levels, options).Take(MaxLayouts).ToList();
        var scored = new List<RaidCandidate>();
        for (int i = 0; i < layouts.Count; i++)
        {
            cancellation.ThrowIfCancellationRequested();
            if (i % 64 == 0)
                progress?.Report(new RaidDetectProgress($"Trying layouts ({i:N0} of {layouts.Count:N0})", 0.1 + 0.9 * i / Math.Max(1, layouts.Count)));
            var (definition, readers) = layouts[i];
            scored.Add(Score(definition, readers));
        }
        progress?.Report(new RaidDetectProgress("Done", 1));

        var ordered = scored
            .OrderByDescending(c => c.Score).ThenByDescending(c => c.Matched)
            .ThenBy(c => c.Definition.MissingCount)
            .Take(Listed).ToList();
        var confidence = Confidence(ordered);
        if (ordered.Count > 0 && ordered[0].Matched == 0)
            findings.Add("No partition table or file system was found at the start of any layout tried.");
        return new RaidDetection(ordered, confidence, findings);
    }

    /// <summary>
    /// Assembles one layout the user entered and counts the structures that read where it puts
    /// them, as the detector scores its own candidates.
    /// </summary>
    public static RaidCandidate Check(RaidDefinition definition, IReadOnlyList<ISectorReader?> readers,
        CancellationToken cancellation = default)
    {
        ArgumentNullException.ThrowIfNull(definition);
        cancellation.ThrowIfCancellationRequested();
        return Score(definition, [.. readers]);
    }

    /// <summary>How firmly the best candidate stands: by its own score, and by how far ahead of the next it is.</summary>
    private static RaidConfidence Confidence(IReadOnlyList<RaidCandidate> ordered)
    {
        if (ordered.Count == 0) return RaidConfidence.None;
        var best = ordered[0];
        if (best.Checked == 0 || best.Matched == 0)
            return best.Definition.Level == RaidLevel.Raid1 ? RaidConfidence.Medium : RaidConfidence.Low;
        bool alone = ordered.Count == 1 || ordered[1].Matched < best.Matched || ordered[1].Score < best.Score;
        if (best.Score >= 0.9 && best.Matched >= 3 && alone) return RaidConfidence.High;
        if (best.Score >= 0.6 && alone) return RaidConfidence.Medium;
        return RaidConfidence.Low;
    }

    /// <summary>Blocks with data, and how many of them are the same on every member or XOR to zero across them.</summary>
    private static (int Identical, int Parity, int Checked) Compare(IReadOnlyList<RaidMemberInput> members,
        long sample, CancellationToken cancellation)
    {
        int identical = 0, parity = 0, checkedBlocks = 0;
        for (long at = 0; at + Block <= sample; at += Block)
        {
            cancellation.ThrowIfCancellationRequested();
            var blocks = members.Select(m => m.Reader.Read(at, Block)).ToList();
            if (blocks.Any(b => b.Length < Block) || blocks.All(b => b.AsSpan().IndexOfAnyExcept((byte)0) < 0)) continue;
            checkedBlocks++;
            if (blocks.Skip(1).All(b => b.AsSpan().SequenceEqual(blocks[0]))) identical++;
            var xor = new byte[Block];
            foreach (var b in blocks) RaidGalois.MulAdd(xor, b, 1);
            if (xor.AsSpan().IndexOfAnyExcept((byte)0) < 0) parity++;
        }
        return (identical, parity, checkedBlocks);
    }

    /// <summary>Every arrangement the levels allow: member orders, missing slots, stripes and rotations.</summary>
    private static IEnumerable<(RaidDefinition Definition, ISectorReader?[] Readers)> Layouts(
        IReadOnlyList<RaidMemberInput> members, int slots, List<RaidLevel> levels, RaidDetectOptions options)
    {
        foreach (var level in levels)
        {
            int missing = slots - members.Count;
            int redundancy = level switch { RaidLevel.Raid1 => slots - 1, RaidLevel.Raid5 => 1, RaidLevel.Raid6 => 2, _ => 0 };
            if (missing > redundancy) continue;
            bool striped = level is not (RaidLevel.Raid1 or RaidLevel.Span);
            bool rotates = level is RaidLevel.Raid5 or RaidLevel.Raid6;
            // A mirror's order changes nothing; a striped set's order is searched when it is small.
            var orders = !striped ? [Enumerable.Range(0, members.Count).Cast<int?>().Concat(Enumerable.Repeat<int?>(null, missing)).ToArray()]
                : slots <= options.MaxMembersForOrderSearch ? Orders(members.Count, slots).ToList()
                : [Enumerable.Range(0, members.Count).Cast<int?>().Concat(Enumerable.Repeat<int?>(null, missing)).ToArray()];
            foreach (var order in orders)
                foreach (var stripe in striped ? Stripes : [64 * 1024L])
                    foreach (var rotation in rotates ? Rotations : [RaidParityRotation.LeftSymmetric])
                    {
                        var definition = new RaidDefinition
                        {
                            Level = level,
                            Members = order.Select(i => i is { } m ? members[m].Source : null).ToArray(),
                            StripeBytes = stripe,
                            Rotation = rotation,
                        };
                        if (definition.Problem() is not null) continue;
                        yield return (definition, order.Select(i => i is { } m ? members[m].Reader : null).ToArray());
                    }
        }
    }

    /// <summary>Every placing of the members in the slots, empty slots included.</summary>
    private static IEnumerable<int?[]> Orders(int present, int slots)
    {
        var order = new int?[slots];
        var used = new bool[present];
        IEnumerable<int?[]> Place(int slot, int empty)
        {
            if (slot == slots)
            {
                yield return (int?[])order.Clone();
                yield break;
            }
            for (int m = 0; m < present; m++)
            {
                if (used[m]) continue;
                used[m] = true;
                order[slot] = m;
                foreach (var o in Place(slot + 1, empty)) yield return o;
                used[m] = false;
            }
            if (empty > 0)
            {
                order[slot] = null;
                foreach (var o in Place(slot + 1, empty - 1)) yield return o;
            }
        }
        return Place(0, slots - present);
    }

    /// <summary>Assembles one layout and counts the structures that read where it puts them.</summary>
    private static RaidCandidate Score(RaidDefinition definition, ISectorReader?[] readers)
    {
        var evidence = new List<string>();
        int matched = 0, checkedCount = 0;
        ISectorReader array;
        try { array = definition.Build(readers, "detect"); }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
        {
            return new RaidCandidate(definition, 0, 0, [ex.Message]);
        }

        var zero = array.Read(0, 512);
        if (zero.Length < 512) return new RaidCandidate(definition, 0, 0, evidence);
        var starts = new List<long>();
        if (zero[510] == 0x55 && zero[511] == 0xAA)
        {
            var gpt = array.Read(512, 512);
            if (gpt.Length >= 92 && gpt.AsSpan(0, 8).SequenceEqual("EFI PART"u8))
            {
                matched++; checkedCount++;
                evidence.Add("GPT header at sector 1");
                long entriesAt = (long)BinaryPrimitives.ReadUInt64LittleEndian(gpt.AsSpan(72)) * 512;
                int size = (int)BinaryPrimitives.ReadUInt32LittleEndian(gpt.AsSpan(84));
                var entries = size is >= 128 and <= 1024 ? array.Read(entriesAt, size * 8) : [];
                for (int e = 0; e + size <= entries.Length; e += size)
                {
                    checkedCount++;
                    bool used = entries.AsSpan(e, 16).IndexOfAnyExcept((byte)0) >= 0;
                    if (!used) { checkedCount--; continue; }
                    long first = (long)BinaryPrimitives.ReadUInt64LittleEndian(entries.AsSpan(e + 32));
                    if (first > 0 && first * 512 < array.Length) { matched++; starts.Add(first * 512); }
                }
            }
            else
            {
                for (int p = 0; p < 4; p++)
                {
                    var entry = zero.AsSpan(446 + 16 * p, 16);
                    uint first = BinaryPrimitives.ReadUInt32LittleEndian(entry[8..]);
                    if (entry[4] is 0 or 0xEE or 0x05 or 0x0F || first == 0) continue;
                    starts.Add(first * 512L);
                }
                if (starts.Count == 0) starts.Add(0);   // a volume without a partition table
            }
        }
        else starts.Add(0);   // a file system with no boot sector at its start: ext, XFS, btrfs

        foreach (var start in starts.Take(8))
        {
            var boot = array.Read(start, 512);
            checkedCount++;
            if (boot.Length < 512) continue;
            // A volume the Core reads from here, or else a boot sector.
            var volume = new OffsetReader(array, start);
            var identity = VolumeProbe.Identify(volume);
            var ext = ExtVolume.TryOpen(volume);
            // An ext volume counts only where it opens from its own superblock; one named only from
            // a backup superblock has lost its start under this layout: checked, not matched.
            if (identity.Readable && ext is null && identity.FileSystem is "ext2" or "ext3" or "ext4") continue;
            if (!identity.Readable && (boot[510] != 0x55 || boot[511] != 0xAA)) continue;
            matched++;
            evidence.Add(identity.Readable ? $"{identity.FileSystem} at {start:N0}" : $"Boot sector at {start:N0}");
            // ext: the backup superblocks, one in each group that keeps one, and the folders from
            // the root down.
            if (ext is not null)
            {
                var (backups, copies) = ext.CountBackups(8);
                var (folders, read) = ext.CountFolderBlocks(32);
                checkedCount += backups + folders;
                matched += copies + read;
                evidence.Add($"{copies} of {backups} backup superblocks in their groups; {read} of {folders} folder inodes and blocks");
            }
            // NTFS: the master file table's first records, each "FILE", a kilobyte apart, and the
            // copies of the first four in $MFTMirr, which lies far from them.
            if (boot.AsSpan(3, 8).SequenceEqual("NTFS    "u8))
            {
                int bytesPerSector = BinaryPrimitives.ReadUInt16LittleEndian(boot.AsSpan(11));
                int cluster = bytesPerSector * boot[13];
                long mft = (long)BinaryPrimitives.ReadUInt64LittleEndian(boot.AsSpan(48)) * cluster;
                long mirror = (long)BinaryPrimitives.ReadUInt64LittleEndian(boot.AsSpan(56)) * cluster;
                if (cluster <= 0 || mft <= 0) continue;
                Records(start + mft, 16);
                if (mirror > 0 && mirror < volume.Length) Records(start + mirror, 4);
                evidence.Add("NTFS master file table and its mirror checked");
            }
        }
        return new RaidCandidate(definition, matched, checkedCount, evidence);

        void Records(long at, int count)
        {
            var records = array.Read(at, count * 1024);
            for (int r = 0; r + 4 <= records.Length; r += 1024)
            {
                checkedCount++;
                if (records.AsSpan(r, 4).SequenceEqual("FILE"u8)) matched++;
            }
        }
    }
}
