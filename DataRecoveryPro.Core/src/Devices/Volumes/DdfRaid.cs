/*
 * Recognizes DDF RAID metadata on a disk region and turns it into volumes that can be assembled.
 * Probe looks for the anchor header in the region's last block at 512- or 4096-byte block sizes,
 * then follows it to a primary or secondary header. Read parses that header's controller data,
 * virtual disk names and configuration records into a DdfMember. Layouts merges the records of all
 * members by virtual disk GUID into DdfLayouts, and Assemble turns each layout into a reader
 * through Definition, recording unsupported or failing ones as unassembled entries.
 */
using System.Buffers.Binary;
using System.Text;
using DataRecoveryPro.Core.Cloning;

namespace DataRecoveryPro.Core.Devices.Volumes;

/// <summary>DDF — SNIA's Common RAID Disk Data Format. Read-only.</summary>
internal static class DdfRaid
{
    /// <summary>
    /// Each magic is compared big-endian against the first four bytes of a header, the controller
    /// data section, the virtual disk name section and a configuration record.
    /// </summary>
    private const uint HeaderMagic = 0xDE11DE11, DataMagic = 0x33333333;
    private const uint VirtualMagic = 0xDDDDDDDD, ConfigMagic = 0xEEEEEEEE;

    public static DdfMember? Probe(ProbeRegion region)
    {
        // The first block size that yields a usable member wins, so 512 is tried before 4096.
        foreach (int block in new[] { 512, 4096 })
        {
            // The region must hold at least 64 blocks and a whole number of them; at 512-byte
            // blocks that is at least 32768 bytes.
            if (region.Length < block * 64L || region.Length % block != 0) continue;
            // Index of the final block; a 1 MiB region at 512 bytes has 2048 blocks, so last is
            // 2047 and the anchor is read at byte 1,047,552.
            long last = region.Length / block - 1;
            byte[] header = region.Read(last * block, 512);
            // Byte 112 separates this anchor (0x00) from the copies it points to, which must carry
            // 0x01 or 0x02.
            if (header.Length < 512 || BinaryPrimitives.ReadUInt32BigEndian(header) != HeaderMagic
                || header[112] != 0x00) continue;
            long pri = BinaryPrimitives.ReadInt64BigEndian(header.AsSpan(96));
            long sec = BinaryPrimitives.ReadInt64BigEndian(header.AsSpan(104));
            // The primary pointer is tried before the secondary one.
            foreach (long lba in new[] { pri, sec })
            {
                // A pointer must fall strictly between block 0 and the anchor; zero, negative or
                // out-of-range values are skipped.
                if (lba <= 0 || lba >= last) continue;
                byte[] h = region.Read(lba * block, 512);
                if (h.Length < 512 || BinaryPrimitives.ReadUInt32BigEndian(h) != HeaderMagic
                    || h[112] is not (0x01 or 0x02)) continue;
                // If Read rejects the primary copy, the secondary copy still gets its chance.
                var m = Read(region, block, lba, h);
                if (m != null) return m;
            }
        }
        return null;
    }

    /// <summary>
    /// Every section LBA in the header counts from the header's own LBA and is scaled by the block
    /// size.
    /// </summary>
    private static DdfMember? Read(ProbeRegion region, int block, long headerLba, byte[] header)
    {
        uint U32(int o) => BinaryPrimitives.ReadUInt32BigEndian(header.AsSpan(o));
        // These counts size the configuration records: each record spans childEntries blocks, and
        // its reference and offset tables hold primaryEntries slots. Out-of-range values reject
        // the header.
        int primaryEntries = BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(136));
        int childEntries = BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(134));
        if (primaryEntries < 1 || primaryEntries > 4096 || childEntries < 1 || childEntries > 128) return null;
        // The result is only reported; a checksum mismatch does not reject the header.
        bool checksumOk = ChecksumOk(header);
        uint dataLba = U32(224);
        if (U32(228) == 0) return null;

        // The big-endian word at offset 32 of the controller data becomes this member's reference,
        // which configuration records list in their Refs.
        byte[] data = region.Read((headerLba + dataLba) * block, 512);
        if (data.Length < 36 || BinaryPrimitives.ReadUInt32BigEndian(data) != DataMagic) return null;
        uint own = BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(32));

        var names = new Dictionary<string, string>(StringComparer.Ordinal);
        // pdEntry is a length in blocks, capped at 2048, so the read stays at most 1 MiB at
        // 512-byte blocks or 8 MiB at 4096.
        uint pdLba = U32(208), pdEntry = U32(212);
        if (pdEntry is > 0 and <= 2048)
        {
            byte[] pd = region.Read((headerLba + pdLba) * block, (int)pdEntry * block);
            if (pd.Length >= 64 && BinaryPrimitives.ReadUInt32BigEndian(pd) == VirtualMagic)
            {
                int entries = BinaryPrimitives.ReadUInt16BigEndian(pd.AsSpan(8));
                // Entries are 64 bytes after a 64-byte header, and the loop stops at the listed
                // count or the buffer's end; a one-block section at 512 bytes fits 7 entries.
                for (int i = 0; i < entries && 64 + (i + 1) * 64 <= pd.Length; i++)
                {
                    var e = pd.AsSpan(64 + i * 64, 64);
                    // The 24 GUID bytes become an uppercase hex key, the same form as each
                    // config's VdGuid, so names can be matched to layouts.
                    string guid = Convert.ToHexString(e[..24]);
                    string name = Encoding.ASCII.GetString(e.Slice(48, 16))
                        .TrimEnd('\0', ' ', (char)0xFF);
                    // A name with any non-printable character is dropped to empty, so Layouts
                    // looks to another member for it.
                    if (name.Any(c => c is < (char)0x20 or > (char)0x7E)) name = "";
                    // On a duplicate GUID the first entry's name is kept.
                    names.TryAdd(guid, name);
                }
            }
        }

        var configs = new List<DdfConfig>();
        uint cfgLba = U32(216), cfgEntry = U32(220);
        if (cfgEntry is > 0 and <= 65536)
        {
            // The number of records is what fits in the allotted space.
            int maxPrimary = (int)(cfgEntry / (long)(uint)childEntries);
            for (int r = 0; r < maxPrimary && r < 1024; r++)
            {
                // Record r starts r × childEntries blocks after the section start.
                byte[] rr = region.Read((headerLba + cfgLba + r * childEntries) * block, childEntries * block);
                // A record needs its 512-byte header plus 4 reference and 8 offset bytes per slot;
                // primaryEntries 16 needs 704 bytes.
                if (rr.Length < 512 + 12 * primaryEntries || BinaryPrimitives.ReadUInt32BigEndian(rr) != ConfigMagic)
                    continue;
                var s = rr.AsSpan();
                int listed = BinaryPrimitives.ReadUInt16BigEndian(s[64..]);
                if (listed < 1 || listed > primaryEntries) continue;
                var refs = new uint[listed];
                var offsets = new long[listed];
                for (int i = 0; i < listed; i++)
                {
                    refs[i] = BinaryPrimitives.ReadUInt32BigEndian(s.Slice(512 + 4 * i, 4));
                    // The offset table starts after the full reference table, sized by
                    // primaryEntries, not by the listed count.
                    offsets[i] = BinaryPrimitives.ReadInt64BigEndian(s.Slice(512 + 4 * primaryEntries + 8 * i));
                }
                configs.Add(new DdfConfig(
                    Convert.ToHexString(s.Slice(8, 24)),
                    BinaryPrimitives.ReadUInt32BigEndian(s[36..]),
                    listed, s[66], s[67], s[68], s[69], s[70], s[71],
                    BinaryPrimitives.ReadInt64BigEndian(s[72..]),
                    BinaryPrimitives.ReadInt64BigEndian(s[80..]),
                    refs, offsets));
            }
        }
        // A header without any valid record yields no member, so Probe moves on to the next
        // candidate.
        if (configs.Count == 0) return null;
        return new DdfMember(region, block, own, U32(40), checksumOk, configs, names);
    }

    /// <summary>
    /// The standard CRC-32, computed over a copy of the header with its own
    /// Crc32 field forced to 0xFFFFFFFF.
    /// </summary>
    internal static bool ChecksumOk(byte[] header)
    {
        // The clone keeps the caller's buffer unchanged when the checksum field is overwritten.
        var copy = (byte[])header.Clone();
        BinaryPrimitives.WriteUInt32BigEndian(copy.AsSpan(4), 0xFFFFFFFF);
        return Crc32.Compute(copy) == BinaryPrimitives.ReadUInt32BigEndian(header.AsSpan(4));
    }

    /// <summary>One layout per virtual disk, keyed on its GUID.</summary>
    public static List<DdfLayout> Layouts(IReadOnlyList<DdfMember> members)
    {
        // Records point at members through these references; if two members share a reference, the
        // first one is kept.
        var byRef = new Dictionary<uint, DdfMember>();
        foreach (var m in members) byRef.TryAdd(m.OwnRef, m);

        var layouts = new List<DdfLayout>();
        // Records for the same GUID from every member are merged, so a record copied onto several
        // disks counts once per sequence.
        foreach (var vd in members.SelectMany(m => m.Configs).GroupBy(c => c.VdGuid))
        {
            // One record per secondary element sequence; within a sequence
            // the higher sequence number was written last.
            var parts = vd.GroupBy(c => c.SecondarySeq)
                .Select(g => g.MaxBy(c => c.Sequence)!)
                .OrderBy(c => c.SecondarySeq).ToList();
            // A group is never empty, so parts has an element; the lowest secondary sequence
            // decides level, chunk and size.
            var first = parts[0];
            // The first non-empty name any member holds for this GUID is used.
            string name = members.Select(m => m.VdNames.GetValueOrDefault(vd.Key)).FirstOrDefault(n => n is { Length: > 0 }) ?? "";
            int block = members.First(m => m.Configs.Contains(first)).BlockSize;
            // For example, 512 << 7 gives 65536; a shift above 16 yields 0, which Definition
            // replaces with its default.
            long chunk = first.ChunkShift <= 16 ? (long)block << first.ChunkShift : 0;

            // Slots follow Refs[] in virtual-element order, each at its own data start.
            ValueTuple<DdfMember?, long> Slot(DdfConfig c, int i) =>
                (byRef.GetValueOrDefault(c.Refs[i]), c.Offsets[i] * block);
            DdfLayout Describe(string levelText, RaidLevel? level, RaidParityRotation rotation,
                               IEnumerable<(DdfMember?, long)> slots, string? why = null, int groups = 1)
                => new(vd.Key, name, levelText, level, rotation, chunk,
                    [.. slots],
                    first.Blocks * block, why, groups);

            // Several secondary sets mean a span of sets, handled apart from the single-set switch
            // below.
            if (first.SecondaryCount > 1)
            {
                // Complete means every set was found and all have the same member count.
                bool complete = parts.Count == first.SecondaryCount && parts.All(p => p.PrimaryCount == first.PrimaryCount);
                var sp = parts.SelectMany(p => Enumerable.Range(0, p.PrimaryCount).Select(i => Slot(p, i)));
                if (first.Prl == 1 && first.Srl == 0)
                {
                    // RAID-10 needs every set to be a two-way mirror and all sets present;
                    // otherwise control falls through to the tests below.
                    if (parts.All(p => p.PrimaryCount == 2) && parts.Count == first.SecondaryCount)
                    {
                        layouts.Add(Describe("RAID-10", RaidLevel.Raid10, RaidParityRotation.LeftSymmetric,
                            parts.SelectMany(p => new[] { Slot(p, 0), Slot(p, 1) })));
                        continue;
                    }
                }
                // Sets with one member each form RAID-0; a missing sequence number leaves an empty
                // slot so the stripe order holds.
                if (first.Prl == 0 && first.Srl == 0
                    && parts.All(p => p.PrimaryCount == 1 && p.SecondaryCount == first.SecondaryCount)
                    && first.SecondaryCount <= 32)
                    layouts.Add(Describe("RAID-0", RaidLevel.Raid0, RaidParityRotation.LeftSymmetric,
                        Enumerable.Range(0, first.SecondaryCount)
                            .Select(seq => parts.FirstOrDefault(p => p.SecondarySeq == seq) is { } q
                                ? Slot(q, 0) : (null, 0L))));
                else if (complete && first.Srl == 0 && first.Prl == 5 && first.Rlq is 0 or 2 or 3)
                    layouts.Add(Describe("RAID-50", RaidLevel.Raid50,
                        Raid5Rotation(first.Rlq), sp, null, parts.Count));
                else if (complete && first.Srl == 0 && first.Prl == 6 && first.Rlq <= 3)
                    layouts.Add(Describe("RAID-60", RaidLevel.Raid60,
                        Raid6Rotation(first.Rlq), sp, null, parts.Count));
                else layouts.Add(Describe(
                    $"Spanned RAID (level 0x{first.Prl:X2} over {first.SecondaryCount} sets)", null,
                    RaidParityRotation.LeftSymmetric, [],
                    parts.Count < first.SecondaryCount
                        ? $"Only {parts.Count} of its {first.SecondaryCount} member sets were found."
                        : "Spans of sets other than RAID-10, RAID-50 and RAID-60 are listed but not assembled here."));
                // A span never reaches the single-set switch.
                continue;
            }

            var slots = Enumerable.Range(0, first.PrimaryCount).Select(i => Slot(first, i)).ToList();
            // Guarded arms come before the 0x05/0x06 fallback, so only unsupported qualifiers
            // reach it. Level 0x11 with qualifier 0 uses the RAID-10 level, which Assemble tells
            // apart by its level text.
            layouts.Add(first.Prl switch
            {
                0x00 => Describe("RAID-0", RaidLevel.Raid0, RaidParityRotation.LeftSymmetric, slots),
                0x01 => Describe("RAID-1", RaidLevel.Raid1, RaidParityRotation.LeftSymmetric, slots),
                // RAID 4: parity on a fixed member, read through the RAID 5 path.
                0x04 => Describe("RAID-4", RaidLevel.Raid5, first.Rlq == 0 ? RaidParityRotation.ParityFirst : RaidParityRotation.ParityLast, slots),
                0x05 when first.Rlq is 0 or 2 or 3 => Describe("RAID-5", RaidLevel.Raid5, Raid5Rotation(first.Rlq), slots),
                0x06 when first.Rlq <= 3 => Describe("RAID-6", RaidLevel.Raid6, Raid6Rotation(first.Rlq), slots),
                0x11 when first.Rlq == 0 => Describe("RAID-1E", RaidLevel.Raid10, RaidParityRotation.LeftSymmetric, slots),
                0x11 when first.Rlq == 1 => Describe("RAID-1E", RaidLevel.Raid1E, RaidParityRotation.LeftSymmetric, slots),
                0x15 when first.Rlq is 0 or 2 or 3 => Describe("RAID-5E", RaidLevel.Raid5E, Raid5Rotation(first.Rlq), slots),
                0x0F or 0x1F => Describe("Concatenated (JBOD)", RaidLevel.Span, RaidParityRotation.LeftSymmetric, slots),
                0x05 or 0x06 => Describe($"RAID-{first.Prl}", null, RaidParityRotation.LeftSymmetric, slots, $"Parity layout qualifier {first.Rlq} is not supported."),
                _ => Describe(first.Prl switch
                    {
                        0x03 => "RAID-3", 0x11 => "RAID-1E", 0x15 => "RAID-5E", 0x25 => "RAID-5EE",
                        _ => $"RAID level 0x{first.Prl:X2}",
                    }, null, RaidParityRotation.LeftSymmetric, slots, "This level is listed but not assembled here."),
            });
        }
        return layouts;

        // Callers pass only 0, 2 or 3, so qualifier 3 lands on the default arm.
        static RaidParityRotation Raid5Rotation(int rlq) => rlq switch
        {
            0 => RaidParityRotation.RightAsymmetric,
            2 => RaidParityRotation.LeftAsymmetric,
            _ => RaidParityRotation.LeftSymmetric,
        };

        // Callers pass only qualifiers 0 to 3.
        static RaidParityRotation Raid6Rotation(int rlq) => rlq switch
        {
            0 or 1 => RaidParityRotation.DdfParityZeroRestart,
            2 => RaidParityRotation.DdfParityNRestart,
            _ => RaidParityRotation.DdfParityNContinue,
        };
    }

    /// <summary>Assembles every layout found, including mirrors as mirrors.</summary>
    public static List<VirtualVolume> Assemble(IReadOnlyList<DdfMember> members, List<string> notes)
    {
        var volumes = new List<VirtualVolume>();
        foreach (var layout in Layouts(members))
        {
            // n counts missing slots too, so present < n marks the volume as degraded.
            int n = layout.Slots.Count;
            int present = layout.Slots.Count(s => s.Member is not null);
            // Without a name, the first 8 characters of the GUID identify the volume.
            string title = $"Hardware RAID \"{(layout.Name.Length > 0 ? layout.Name : layout.Guid[..8])}\" — {layout.LevelText}, {VolumeMath.Disks(Math.Max(n, 1))}";
            // Indices are taken after filtering, so members are numbered 0, 1, 2… over the present
            // ones only, even past a gap.
            var memberList = layout.Slots.Where(s => s.Member is not null)
                .Select((s, i) => new VolumeMember(s.Member!.Region.SourceName, s.Member.Region.Start + s.Offset,
                    layout.BytesPerMember, i, $"DDF Slot {i}")).ToList();
            var reasons = new List<string>
            {
                $"DDF metadata (SNIA), virtual disk {layout.Guid[..16]}: {layout.LevelText}, {present} of {n} members found.",
            };
            // A bad checksum on any member adds this reason to every layout.
            if (members.Any(m => !m.ChecksumOk))
                reasons.Add("A DDF header's checksum does not match; its fields passed every range check and were used.");

            // With no reader, the entry reports size 0 and is marked as not assembled.
            VirtualVolume MakeEntry(string note, ISectorReader? reader = null, long size = 0) => new()
            {
                Key = "ddf|" + layout.Guid,
                Technology = VolumeTechnology.HardwareRaid,
                Layout = layout.Level switch
                {
                    RaidLevel.Raid0 => VolumeLayout.Striped,
                    RaidLevel.Raid1 => VolumeLayout.Mirrored,
                    RaidLevel.Raid5 => VolumeLayout.Raid5,
                    RaidLevel.Raid6 => VolumeLayout.Raid6,
                    RaidLevel.Raid10 => layout.LevelText == "RAID-1E" ? VolumeLayout.Raid1ENear : VolumeLayout.Raid10,
                    RaidLevel.Raid1E => VolumeLayout.Raid1E,
                    RaidLevel.Raid5E => VolumeLayout.Raid5E,
                    RaidLevel.Raid50 => VolumeLayout.Raid50,
                    RaidLevel.Raid60 => VolumeLayout.Raid60,
                    RaidLevel.Span => VolumeLayout.Spanned,
                    _ => VolumeLayout.Other,
                },
                Name = layout.Name,
                Title = title,
                Detail = reader is not null
                    ? $"{layout.LevelText} · {present} Of {n} Found{(present < n ? " · Degraded" : "")}"
                    : $"{layout.LevelText} · {present} Of {n} Found · Not Assembled",
                SizeInBytes = size,
                MembersFound = present,
                MembersNeeded = n,
                IsDegraded = present < n,
                IsPartial = reader is IPartialCoverage,
                PresentFraction = reader is IPartialCoverage pc ? pc.PresentFraction : 1,
                Reader = reader,
                Note = note,
                ConfidenceReasons = reasons,
                Members = memberList,
            };

            // Levels without a mapping are listed with their reason and never built.
            if (layout.Unsupported is not null || layout.Level is null)
            {
                volumes.Add(MakeEntry(layout.Unsupported ?? "This level is not supported."));
                continue;
            }

            try
            {
                // Without per-member offsets, each slot's own start is applied by slicing its
                // region below rather than through the definition.
                var def = Definition(layout, (_, i) => new RaidMemberSource($"ddf slot {i}", i), false);
                string? problem = def.Problem();
                if (problem is not null) { volumes.Add(MakeEntry(problem)); continue; }
                // A member length of 0 takes the rest of the region from the slot's offset.
                var slotReaders = layout.Slots.Select(s => s.Member is { } m
                    ? m.Region.Slice(s.Offset, layout.BytesPerMember > 0 ? layout.BytesPerMember : m.Region.Length - s.Offset, "ddf:" + layout.Guid[..8])
                    : null).ToList();
                var reader = def.Build(slotReaders, title);
                // A reader with partial coverage supplies its own text about what is missing.
                string note = present == n ? "" : reader is IPartialCoverage partial ? partial.MissingText
                    : "Members are missing; their data is rebuilt from parity or the mirror as it is read.";
                volumes.Add(MakeEntry(note, reader, reader.Length));
            }
            catch (Exception ex) when (ex is InvalidOperationException or ArgumentException)
            {
                // The failure goes both to the shared notes and onto the volume's own entry.
                notes.Add("DDF virtual disk " + layout.Guid[..8] + " could not be assembled: " + Diagnostics.PlainError.For(ex));
                volumes.Add(MakeEntry(Diagnostics.PlainError.For(ex)));
            }
        }
        return volumes;
    }

    public static RaidDefinition Definition(DdfLayout layout, Func<DdfMember, int, RaidMemberSource> source, bool perMemberOffsets)
    {
        long offset = 0;
        // With per-member offsets, every present member must start its data at the same absolute
        // position, which becomes the single DataOffset.
        if (perMemberOffsets)
        {
            var distinct = layout.Slots.Where(s => s.Member is not null)
                .Select(s => s.Member!.Region.Start + s.Offset).Distinct().ToList();
            if (distinct.Count != 1)
                throw new InvalidOperationException("The members start their data at different places.");
            offset = distinct[0];
        }
        return new RaidDefinition
        {
            Level = layout.Level ?? throw new InvalidOperationException(layout.Unsupported ?? "Not supported."),
            Members = [.. layout.Slots.Select((s, i) => s.Member is { } m ? source(m, i) : null)],
            StripeBytes = layout.ChunkBytes is >= 512 and <= 16 * 1024 * 1024 ? layout.ChunkBytes : 65536,
            Rotation = layout.Rotation,
            DataOffset = offset,
            MemberDataLength = layout.Level == RaidLevel.Span ? 0 : layout.BytesPerMember,
            Name = layout.Name,
            Groups = layout.Groups > 1 ? layout.Groups : 2,
        };
    }
}
