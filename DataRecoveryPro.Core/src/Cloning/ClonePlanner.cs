using System.Buffers.Binary;
using System.Text;
using DataRecoveryPro.Core.Devices;
using DataRecoveryPro.Core.Diagnosis;
using DataRecoveryPro.Core.Safety;

namespace DataRecoveryPro.Core.Cloning;

/// <summary>
/// Reads a disk's partition layout and plans where a clone places each partition.
///
/// Two modes. A whole-disk clone reproduces the source layout exactly — the target
/// comes out looking like the original, just larger. A per-partition clone places
/// the chosen partitions contiguously at the start, moves the recovery partition to
/// the end, and leaves the rest of the target as unallocated space.
///
/// A GPT disk's first sectors carry its partition table, and the last sectors hold a
/// backup of it. Neither survives a byte-for-byte copy to a drive a different size, so
/// the head and tail are regenerated here. The backup table is placed exactly where a
/// disk of the target's size keeps it.
/// </summary>
public static class ClonePlanner
{
    /// <summary>Windows aligns partitions to 1 MiB and so does this.</summary>
    private const long Alignment = 1L << 20;

    public static readonly Guid EfiSystemType = new("C12A7328-F81F-11D2-BA4B-00A0C93EC93B");
    public static readonly Guid MsrType = new("E3C9E316-0B5C-4DB8-817D-F92DF00215AE");
    public static readonly Guid BasicDataType = new("EBD0A0A2-B9E5-4433-87C0-68B6B72699C7");
    public static readonly Guid RecoveryType = new("DE94BBA4-06D1-4D40-A16A-BFD50179D6AC");

    /// <summary>
    /// Reads the layout of a disk, or returns null when it carries none this code
    /// recognises. Located partitions are returned in the order they lie on the disk.
    /// </summary>
    public static DiskLayout? ReadLayout(ISectorReader disk, long diskLength)
    {
        // Sector 0 is read once and kept: it is the protective MBR whose bootstrap code a GPT head
        // reuses, and the MBR itself when no GPT header is found.
        byte[] first = disk.Read(0, 512);
        if (first.Length < 512) return null;

        // The GPT header sits at LBA 1, whose byte offset depends on the sector size, so 512 and
        // 4096 are each tried in turn and the first that holds a signature wins.
        foreach (int sectorSize in new[] { 512, 4096 })
        {
            byte[] header = disk.Read(sectorSize, 512);
            // 92 bytes is the defined size of a GPT header, and every field read below lies inside
            // it.
            if (header.Length < 92) continue;
            if (Encoding.ASCII.GetString(header, 0, 8) != "EFI PART") continue;

            long entriesLba = BinaryPrimitives.ReadInt64LittleEndian(header.AsSpan(72));
            int  entryCount = (int)BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(80));
            int  entrySize  = (int)BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(84));
            // These bounds cap the table at 1024 × 1024 bytes, so a damaged header cannot request
            // an unbounded read or overflow entryCount * entrySize.
            if (entrySize is < 128 or > 1024 || entryCount is < 1 or > 1024) return null;

            byte[] table = disk.Read(entriesLba * sectorSize, entryCount * entrySize);
            if (table.Length < entryCount * entrySize) return null;

            var specs = new List<LayoutPartition>();
            for (int i = 0; i < entryCount; i++)
            {
                Span<byte> e = table.AsSpan(i * entrySize, entrySize);
                Guid type = new(e[..16]);
                // An all-zero type GUID marks an unused slot in the entry table.
                if (type == Guid.Empty) continue;

                long firstSector = BinaryPrimitives.ReadInt64LittleEndian(e[32..]);
                long lastSector = BinaryPrimitives.ReadInt64LittleEndian(e[40..]);
                // An entry that starts at sector 0 or ends before it starts cannot describe a real
                // partition, so it is skipped.
                if (firstSector <= 0 || lastSector < firstSector) continue;

                // The name is UTF-16 at offset 56 and runs to byte 128 of the entry, however long
                // the entry is; the slot's unused characters are zero and are trimmed.
                string gptName = Encoding.Unicode.GetString(e[56..Math.Min(128, entrySize)]).TrimEnd('\0');
                PartitionRole role = type == EfiSystemType ? PartitionRole.EfiSystem
                                   : type == MsrType ? PartitionRole.MicrosoftReserved
                                   : type == RecoveryType ? PartitionRole.Recovery
                                   : type == BasicDataType ? PartitionRole.BasicData
                                   : PartitionRole.Unknown;

                specs.Add(new LayoutPartition
                {
                    Index = i,
                    StartOffset = firstSector * sectorSize,
                    LengthBytes = (lastSector - firstSector + 1) * sectorSize,
                    Role = role,
                    Description = Describe(role, gptName),
                    RawEntry = e.ToArray(),
                });
            }

            return new DiskLayout
            {
                Scheme = PartitionScheme.Gpt,
                SectorSize = sectorSize,
                DiskLength = diskLength,
                FirstSector = first,
                DiskGuid = new Guid(header.AsSpan(56, 16)),
                EntrySize = entrySize,
                EntryCount = entryCount,
                Partitions = [.. specs.OrderBy(p => p.StartOffset)],
            };
        }

        // No GPT header at either sector size. Read an MBR from sector 0 already in hand.
        if (first[510] != 0x55 || first[511] != 0xAA) return null;

        // An extended partition is listed as the container it is, under its own description.
        var partitions = new List<LayoutPartition>();
        // Only the four primary slots are read. A logical partition inside an extended one is
        // never listed separately.
        for (int i = 0; i < 4; i++)
        {
            Span<byte> entry = first.AsSpan(446 + i * 16, 16);
            byte type = entry[4];
            long startSector = BinaryPrimitives.ReadUInt32LittleEndian(entry[8..]);
            long sectors = BinaryPrimitives.ReadUInt32LittleEndian(entry[12..]);
            if (type == 0 || sectors == 0) continue;

            PartitionRole role = type switch
            {
                0x06 or 0x07 or 0x0B or 0x0C or 0x0E => PartitionRole.BasicData,
                0x27 => PartitionRole.Recovery,
                _ => PartitionRole.Other,
            };

            partitions.Add(new LayoutPartition
            {
                Index = i,
                StartOffset = startSector * 512,
                LengthBytes = sectors * 512,
                Role = role,
                Description = type is 0x05 or 0x0F ? "Extended Partition" : Describe(role, ""),
                RawEntry = entry.ToArray(),
            });
        }

        return new DiskLayout
        {
            Scheme = PartitionScheme.Mbr,
            SectorSize = 512,
            DiskLength = diskLength,
            FirstSector = first,
            Partitions = [.. partitions.OrderBy(p => p.StartOffset)],
        };
    }

    private static string Describe(PartitionRole role, string name) => role switch
    {
        PartitionRole.EfiSystem => "EFI System Partition",
        PartitionRole.MicrosoftReserved => "Microsoft Reserved",
        PartitionRole.Recovery => "Recovery",
        _ => name.Length > 0 ? name : role == PartitionRole.BasicData ? "Basic Data" : "Partition",
    };

    /// <summary>
    /// Attaches the drive letter each mounted partition received and marks the one
    /// that holds Windows.
    /// </summary>
    public static DiskLayout WithLetters(DiskLayout layout, IReadOnlyDictionary<long, string> lettersByOffset, string? systemLetter)
    {
        var partitions = layout.Partitions.Select(p =>
        {
            // Partitions are matched to letters by their byte start offset, so the dictionary's
            // keys must use the same offsets as StartOffset.
            string letter = lettersByOffset.TryGetValue(p.StartOffset, out string? found) ? found : "";
            // Letters compare with any trailing ':' or '\' removed and case ignored, so "C", "c:"
            // and "C:\" all match each other.
            bool isSystem = letter.Length > 0 && systemLetter is { Length: > 0 }
                         && string.Equals(letter.TrimEnd(':', '\\'), systemLetter.TrimEnd(':', '\\'), StringComparison.OrdinalIgnoreCase);

            return p with
            {
                DriveLetter = letter,
                Role = isSystem ? PartitionRole.Windows : p.Role,
                Description = isSystem ? $"Windows ({letter})"
                            : letter.Length > 0 ? $"{p.Description} ({letter})"
                            : p.Description,
            };
        }).ToList();

        return layout with { Partitions = partitions };
    }

    /// <summary>The partitions a Windows installation depends on.</summary>
    public static IReadOnlyList<LayoutPartition> SystemPartitions(DiskLayout layout) =>
        [.. layout.Partitions.Where(p => p.Role is PartitionRole.EfiSystem or PartitionRole.MicrosoftReserved
                                                     or PartitionRole.Windows or PartitionRole.Recovery)];

    /// <summary>
    /// Lays out a whole-disk clone: every source partition at its source offset, on a
    /// target of the given size. Shrinking is refused when a partition would not fit.
    /// </summary>
    public static ClonePlan PlanWholeDisk(DiskLayout source, long targetLength)
    {
        var placed = source.Partitions.Select(p => new PlannedPartition(p, p.StartOffset)).ToList();
        // A GPT target also needs room for the backup table and header past the last partition. An
        // MBR needs none.
        long required = source.EndOfLastPartition + TailReserve(source);
        string? refusal = targetLength < required
            ? $"The partitions on this disk reach {Format(source.EndOfLastPartition)}, and the target holds {Format(targetLength)}. " +
              $"Choose a larger target, or clone only the system partitions — which packs them together."
            : null;

        // Slack up to one alignment unit is not mentioned, because that much is lost to rounding
        // anyway.
        string? note = targetLength > required + Alignment
            ? $"The target is larger: {Format(targetLength - required)} after the last partition will be left unallocated."
            : null;

        return new ClonePlan
        {
            Source = source,
            TargetLength = targetLength,
            Partitions = placed,
            Refusal = refusal,
            Note = note,
        };
    }

    /// <summary>
    /// Lays out a per-partition clone: the chosen partitions packed at the start in
    /// their existing order, and — when asked — the recovery partition at the end.
    /// What is left in the middle is unallocated, ready for the operating system.
    /// </summary>
    public static ClonePlan PlanPartitions(DiskLayout source, IReadOnlyList<LayoutPartition> chosen,
                                           long targetLength, bool recoveryAtEnd)
    {
        var ordered = chosen.OrderBy(p => p.StartOffset).ToList();
        if (ordered.Count == 0)
            return new ClonePlan { Source = source, TargetLength = targetLength,
                                   Partitions = Array.Empty<PlannedPartition>(),
                                   Refusal = "Choose at least one partition to copy." };

        if (source.Scheme == PartitionScheme.Mbr)
        {
            // An MBR boot loader stores the absolute sector of partitions in the
            // bootstrap code, in the boot sector of the partition and in the BCD
            // store. Packing partitions together would move them, so an MBR disk's
            // partitions keep their positions.
            var sameOffsets = ordered.Select(p => new PlannedPartition(p, p.StartOffset)).ToList();
            // Since partitions keep their source offsets, the furthest end decides the minimum
            // target size, not the sum of the lengths.
            long lastPartitionEnd = ordered.Max(p => p.End);
            string note = "MBR disk: the partitions keep the positions they have on the source.";

            return new ClonePlan
            {
                Source = source,
                TargetLength = targetLength,
                Partitions = sameOffsets,
                Refusal = targetLength < lastPartitionEnd
                    ? $"This is an MBR (legacy BIOS) disk, whose partitions cannot be moved without breaking Windows' start-up. " +
                      $"They reach {Format(lastPartitionEnd)} and the target holds {Format(targetLength)}. " +
                      $"Shrink C: in Disk Management first, or choose a larger target."
                    : null,
                Note = note,
            };
        }

        int sectorSize = source.SectorSize;
        long tail = TailReserve(source);
        // The first partition starts on the first 1 MiB boundary past the primary header and entry
        // table. With 128 entries of 128 bytes on 512-byte sectors that is 34 sectors, rounded up
        // to 1 MiB.
        long headEnd = AlignUp(HeadReserve(source), Alignment);

        // GPT's backup header sits at the disk's end, so nothing may be written past this.
        long lastUsable = (targetLength - tail) / sectorSize * sectorSize;

        List<LayoutPartition> atEnd = recoveryAtEnd
            ? ordered.Where(p => p.Role == PartitionRole.Recovery).ToList()
            : [];
        // Except removes by equality and also drops duplicates, so a partition chosen twice is
        // placed only once.
        List<LayoutPartition> up = ordered.Except(atEnd).ToList();

        var placed = new List<PlannedPartition>();
        long cursor = headEnd;
        foreach (var p in up)
        {
            placed.Add(new PlannedPartition(p, cursor));
            // Each next start is rounded up to 1 MiB, so the gap after a partition that is not a
            // whole MiB is left unused.
            cursor = AlignUp(cursor + p.LengthBytes, Alignment);
        }

        // Recovery goes to the very end of the disk, last partition first so each one
        // lands below the one after it rather than on top of it.
        long tailCursor = lastUsable;
        foreach (var p in atEnd.AsEnumerable().Reverse())
        {
            // Rounding down keeps the start aligned, and may leave up to 1 MiB free above the
            // partition before lastUsable.
            tailCursor = AlignDown(tailCursor - p.LengthBytes, Alignment);
            placed.Add(new PlannedPartition(p, tailCursor));
        }

        // This figure only appears in the refusal text; whether the plan fits is decided by the
        // placement checks below.
        long neededBytes = ordered.Sum(p => AlignUp(p.LengthBytes, Alignment)) + headEnd + tail + Alignment;

        bool fits = placed.All(p => p.TargetOffset + p.Source.LengthBytes <= lastUsable)
                 && (atEnd.Count == 0 || cursor <= tailCursor);

        // The recovery partition is placed at the very end of the disk, and the unused
        // space up to there is what Windows gains when Disk Management extends C: into
        // it. Reporting that as leftover would have the operator weighing space they
        // were about to get.
        long unusedTail = atEnd.Count > 0 ? tailCursor - cursor : lastUsable - cursor;

        return new ClonePlan
        {
            Source = source,
            TargetLength = targetLength,
            Partitions = [.. placed.OrderBy(p => p.TargetOffset)],
            Refusal = fits ? null
                : $"The chosen partitions need about {Format(neededBytes)}, and the target holds {Format(targetLength)}. " +
                  $"Shrink C: in Disk Management (Shrink Volume) to make it fit, or choose a larger target.",
            Note = fits && unusedTail > Alignment
                ? (atEnd.Count > 0
                    ? $"{Format(unusedTail)} of unallocated space will follow Windows. After the move, " +
                      $"Disk Management's Extend Volume on C: adds it to Windows."
                    : $"{Format(unusedTail)} of unallocated space will be left after the last partition.")
                : null,
        };
    }

    /// <summary>What a GPT disk keeps at its start: the protective MBR, the header, the entry table.</summary>
    public static long HeadReserve(DiskLayout layout)
    {
        // A non-GPT disk only reserves its first sector.
        if (layout.Scheme != PartitionScheme.Gpt) return layout.SectorSize;
        // Sector 0 is the protective MBR, sector 1 the header, and the entry table follows. The
        // tail has no MBR, hence one sector fewer.
        return (2 + EntrySectors(layout)) * layout.SectorSize;
    }

    /// <summary>What a GPT disk keeps at its end: the backup entry table and header.</summary>
    public static long TailReserve(DiskLayout layout)
    {
        if (layout.Scheme != PartitionScheme.Gpt) return 0;
        return (1 + EntrySectors(layout)) * layout.SectorSize;
    }

    private static long EntrySectors(DiskLayout layout) =>
        ((long)layout.EntryCount * layout.EntrySize + layout.SectorSize - 1) / layout.SectorSize;

    /// <summary>
    /// Builds everything a clone writes before any of its data: for GPT, a protective
    /// MBR, the primary header and the partition entry table at their new positions;
    /// for MBR, the first sector with the slots that are not cloned cleared.
    /// </summary>
    public static byte[] BuildHead(ClonePlan plan)
    {
        DiskLayout src = plan.Source;
        int s = src.SectorSize;
        long targetLbas = plan.TargetLength / s;

        if (src.Scheme == PartitionScheme.Mbr)
        {
            // The bootstrap program and the partition table stay as they are; a slot
            // that is not cloned is cleared rather than left describing a partition
            // the target lacks.
            byte[] head = (byte[])src.FirstSector.Clone();
            // Partitions are matched to MBR slots by their Index, which is the 0–3 slot number
            // read from sector 0.
            var slots = plan.Partitions.Select(p => p.Source.Index).ToHashSet();
            for (int i = 0; i < 4; i++)
                if (!slots.Contains(i))
                    head.AsSpan(446 + i * 16, 16).Clear();
            return head;
        }

        byte[] entries = BuildEntries(plan);
        long entrySectors = EntrySectors(src);
        // The backup header sits in the target's last whole sector, so a trailing partial sector
        // is ignored.
        long backupLba = targetLbas - 1;

        long firstUsable = 2 + entrySectors;
        // Usable space ends just below the backup entry table, which occupies the entrySectors
        // before the backup header.
        long lastUsable = backupLba - 1 - entrySectors;

        byte[] head2 = new byte[(2 + entrySectors) * s];

        // Keep as much of the original bootstrap code as still fits.
        Array.Copy(src.FirstSector, head2, Math.Min(440, src.FirstSector.Length));

        // One protective entry covers the whole disk, as the standard requires.
        head2.AsSpan(446, 64).Clear();
        var prot = head2.AsSpan(446, 16);
        prot[1] = 0x00;                                  // not bootable
        prot[2] = 0x02; prot[3] = 0x00;                 // CHS start 0/0/2
        prot[4] = 0xEE;                                  // protective
        prot[5] = 0xFF; prot[6] = 0xFF; prot[7] = 0xFF;
        BinaryPrimitives.WriteUInt32LittleEndian(prot[8..], 1);
        // A disk beyond 2^32 sectors is capped at 0xFFFFFFFF, the largest size an MBR entry can
        // express.
        BinaryPrimitives.WriteUInt32LittleEndian(prot[12..], (uint)Math.Min(targetLbas - 1, 0xFFFFFFFF));
        head2[510] = 0x55;
        head2[511] = 0xAA;

        // The primary header at LBA 1, followed by the entry table it names.
        byte[] header = GptHeader(src, myLba: 1, alternateLba: backupLba,
                                  entriesLba: 2, firstUsable, lastUsable, EntriesCrc(src, entries));
        header.CopyTo(head2, s);
        entries.CopyTo(head2, 2 * s);

        return head2;
    }

    /// <summary>
    /// Builds the backup entry table and backup header, which are written at the very
    /// end of the disk — exactly where a disk of the target's size keeps them.
    /// </summary>
    public static byte[] BuildTail(ClonePlan plan, out long offset)
    {
        DiskLayout src = plan.Source;
        offset = 0;
        if (src.Scheme != PartitionScheme.Gpt) return [];

        int s = src.SectorSize;
        long targetLbas = plan.TargetLength / s;
        long backupLba = targetLbas - 1;
        long entrySectors = EntrySectors(src);
        // The backup entry table directly precedes the backup header, so the tail is a single
        // contiguous write.
        long backupEntries = backupLba - entrySectors;

        byte[] entries = BuildEntries(plan);
        byte[] tail = new byte[(entrySectors + 1) * s];
        entries.CopyTo(tail, 0);

        // The backup header swaps myLba and alternateLba with the primary and names its own entry
        // table. Its CRC differs from the primary's because of that.
        GptHeader(src, myLba: backupLba, alternateLba: 1,
                  entriesLba: backupEntries, firstUsable: 2 + entrySectors,
                  lastUsable: backupLba - 1 - entrySectors, EntriesCrc(src, entries))
            .CopyTo(tail, entrySectors * s);

        offset = backupEntries * s;
        return tail;
    }

    private static byte[] BuildEntries(ClonePlan plan)
    {
        DiskLayout src = plan.Source;
        byte[] table = new byte[EntrySectors(src) * src.SectorSize];

        foreach (var p in plan.Partitions)
        {
            // An entry whose slot lies outside the table has nowhere to go and is left out.
            if (p.Source.Index >= src.EntryCount) continue;
            Span<byte> e = table.AsSpan(p.Source.Index * src.EntrySize, src.EntrySize);
            p.Source.RawEntry.AsSpan(0, Math.Min(p.Source.RawEntry.Length, src.EntrySize)).CopyTo(e);

            long first = p.TargetOffset / src.SectorSize;
            // The length is kept in whole sectors. A 1 MiB partition on 512-byte sectors at first
            // = 2048 ends at last = 4095.
            long last = first + p.Source.LengthBytes / src.SectorSize - 1;
            BinaryPrimitives.WriteInt64LittleEndian(e[32..], first);
            BinaryPrimitives.WriteInt64LittleEndian(e[40..], last);
        }

        return table;
    }

    private static uint EntriesCrc(DiskLayout src, byte[] entries) =>
        Crc32.Compute(entries.AsSpan(0, src.EntryCount * src.EntrySize));

    /// <summary>
    /// Builds a GPT header, with its own CRC filled in. The disk GUID and entry sizes
    /// are the source's, so a cloned drive keeps its identity.
    /// </summary>
    private static byte[] GptHeader(DiskLayout src, long myLba, long alternateLba, long entriesLba,
                                    long firstUsable, long lastUsable, uint entriesCrc)
    {
        byte[] h = new byte[src.SectorSize];
        Encoding.ASCII.GetBytes("EFI PART").CopyTo(h, 0);
        // Revision 1.0; 92 is the header size that the CRC at offset 16 covers.
        BinaryPrimitives.WriteUInt32LittleEndian(h.AsSpan(8), 0x00010000);
        BinaryPrimitives.WriteUInt32LittleEndian(h.AsSpan(12), 92);
        BinaryPrimitives.WriteInt64LittleEndian(h.AsSpan(24), myLba);
        BinaryPrimitives.WriteInt64LittleEndian(h.AsSpan(32), alternateLba);
        BinaryPrimitives.WriteInt64LittleEndian(h.AsSpan(40), firstUsable);
        BinaryPrimitives.WriteInt64LittleEndian(h.AsSpan(48), lastUsable);
        src.DiskGuid.TryWriteBytes(h.AsSpan(56, 16));
        BinaryPrimitives.WriteInt64LittleEndian(h.AsSpan(72), entriesLba);
        BinaryPrimitives.WriteUInt32LittleEndian(h.AsSpan(80), (uint)src.EntryCount);
        BinaryPrimitives.WriteUInt32LittleEndian(h.AsSpan(84), (uint)src.EntrySize);
        BinaryPrimitives.WriteUInt32LittleEndian(h.AsSpan(88), entriesCrc);
        // This is written last, while offset 16 is still zero, since the header's CRC is computed
        // with its own field zeroed.
        BinaryPrimitives.WriteUInt32LittleEndian(h.AsSpan(16), Crc32.Compute(h.AsSpan(0, 92)));
        return h;
    }

    internal static long AlignUp(long value, long alignment) => (value + alignment - 1) / alignment * alignment;
    internal static long AlignDown(long value, long alignment) => value / alignment * alignment;

    internal static string Format(long bytes) => DestinationGuard.FormatBytes(bytes);
}
