using System.Buffers.Binary;
using System.Text;

namespace DataRecoveryPro.Core.Devices.Volumes;

/// <summary>
/// Intel Matrix Storage (IMSM) metadata, as written by Rapid Storage arrays. Reads the
/// metadata at the end of a region and assembles one or more members into volumes.
/// </summary>
internal static class IntelRaid
{
    private const string Signature = "Intel Raid ISM Cfg Sig. ";

    // IMSM_DISK: a 16-byte serial, then the size in blocks split at offsets 16 and 32.
    private const int DiskEntry = 48;

    // The disk table starts 216 bytes in; the volumes follow it.
    private const int DiskTable = 216;

    // IMSM_DEV: 80 bytes before the volume part, whose map starts 32 bytes into it.
    // A map is 48 bytes before its member ordinals.
    private const int DevFixed = 80;
    private const int MapFixed = 48;

    public static ImsmMember? Probe(ProbeRegion region, string serial)
    {
        // Try both sector sizes; the anchor sits two sectors before the end of the member.
        foreach (var sector in new[] { 512, 4096 })
        {
            // This is a floor of 64 sectors (32 KiB at 512, 256 KiB at 4096). It keeps the anchor
            // offset and the backward read for the extra sectors from going below the region
            // start.
            if (region.Length < sector * 64L)
                continue;

            // This rounds the length down to a whole sector before stepping back two sectors. With
            // a 1,000,000-byte region and 512-byte sectors, 1,000,000 / 512 * 512 = 999,936, and
            // the anchor is read at 998,912.
            long at = region.Length / sector * sector - 2L * sector;
            var first = region.Read(at, sector);
            if (first.Length < 512 ||
                Encoding.ASCII.GetString(first, 0, Signature.Length) != Signature)
                continue;

            uint size = BinaryPrimitives.ReadUInt32LittleEndian(first.AsSpan(36));
            // The metadata block can be no smaller than 264 bytes or larger than 2210 sectors. A
            // value outside that range means the signature matched by chance, so this sector size
            // is passed over.
            if (size < 264 || size > 2210L * sector)
                continue;

            // The block may be larger than one sector; the rest of it lies in the
            // sectors before the anchor.
            byte[] mpb;
            if (size <= sector)
            {
                mpb = first;
            }
            else
            {
                // These are the sectors beyond the anchor, rounded up. A size of 1,300 with
                // 512-byte sectors needs 3 sectors in all, so 2 extra are read just before the
                // anchor and appended after it.
                int extra = (int)((size + sector - 1L) / sector) - 1;
                var rest = region.Read(at - (long)extra * sector, extra * sector);
                if (rest.Length < extra * sector)
                    continue;
                // Appending rest after first puts the anchor sector at the start of the byte
                // array, so all fixed offsets count from the signature.
                mpb = [.. first, .. rest];
            }

            if (Parse(mpb, (int)size, region, serial, sector) is { } member)
                return member;
        }
        return null;
    }

    internal static ImsmMember? Parse(byte[] mpb, int size, ProbeRegion region, string serial, int sector)
    {
        // The declared size can exceed the bytes actually read, so parsing is limited to what is
        // present. Every bounds check below compares against this span.
        var span = mpb.AsSpan(0, Math.Min(size, mpb.Length));
        int num = span[56];
        int numRaid = span[57];
        if (num == 0 || numRaid == 0 || DiskTable + num * DiskEntry > span.Length)
            return null;

        var disks = new List<ImsmDisk>(num);
        for (int i = 0; i < num; i++)
        {
            var e = span.Slice(DiskTable + i * DiskEntry, DiskEntry);
            string name = Encoding.ASCII.GetString(e[..16]).TrimEnd('\0', ' ');
            long total = BinaryPrimitives.ReadUInt32LittleEndian(e[16..])
                       | ((long)BinaryPrimitives.ReadUInt32LittleEndian(e[32..]) << 32);
            uint disk = BinaryPrimitives.ReadUInt32LittleEndian(e[24..]);
            disks.Add(new ImsmDisk(name, total, disk));
        }

        // IMSM_DEV is variable-sized: a fixed part, 4 bytes per member, then a
        // second map when a migration is running. Walk them in order.
        var volumes = new List<ImsmVolume>(numRaid);
        int at = DiskTable + num * DiskEntry;
        for (int n = 0; n < numRaid; n++)
        {
            // The fixed part, the map header and at least one ordinal must fit before any field of
            // this volume is read. Otherwise the whole member is dropped, not just this volume.
            if (at + DevFixed + 32 + MapFixed + 4 > span.Length)
                return null;

            var dev = span[at..];
            string volName = Encoding.ASCII.GetString(dev[..16]).TrimEnd('\0', ' ');
            long sizeLow = BinaryPrimitives.ReadUInt32LittleEndian(dev[16..])
                         | ((long)BinaryPrimitives.ReadUInt32LittleEndian(dev[20..]) << 32);
            var volState = dev[DevFixed..];
            bool dirty = volState[8] != 0;

            // The current (normal or migrating-to) map.
            var map = volState[32..];
            int memberCount = map[16];
            if (memberCount == 0 || DevFixed + memberCount * 4 > volState.Length)
                return null;

            long lba0 = BinaryPrimitives.ReadUInt32LittleEndian(map[..])
                      | ((long)BinaryPrimitives.ReadUInt32LittleEndian(map[20..]) << 32);
            long stripes = BinaryPrimitives.ReadUInt32LittleEndian(map[4..])
                         | ((long)BinaryPrimitives.ReadUInt32LittleEndian(map[24..]) << 32);
            int blocksPerStrip = BinaryPrimitives.ReadUInt16LittleEndian(map[12..]);

            var order = new int[memberCount];
            for (int m = 0; m < memberCount; m++)
                order[m] = (int)BinaryPrimitives.ReadUInt32LittleEndian(map[(48 + m * 4)..]) & 0x00FFFFFF;

            volumes.Add(new ImsmVolume(volName, sizeLow, map[15], memberCount,
                lba0, stripes, blocksPerStrip, map[14], order, dirty));

            // A migration adds a second map after this one; step over it too.
            int mapSize = 48 + memberCount * 4;
            int afterThisMap = 112 + mapSize;
            // A second map is only looked for when the byte at offset 8 of the volume state is
            // set. If that map would run past the span, it is not skipped, and the next volume is
            // read from the wrong place.
            if (dirty && at + afterThisMap + MapFixed <= span.Length)
            {
                int migrMembers = span[at + afterThisMap + 16];
                // A zero member count is still given one ordinal so that the walk always moves
                // forward.
                afterThisMap += MapFixed + Math.Max(1, migrMembers) * 4;
            }
            at += afterThisMap;
        }

        // The checksum is the sum of every word of the struct except itself.
        uint recorded = BinaryPrimitives.ReadUInt32LittleEndian(span[32..]);
        uint sum = 0;
        for (int i = 0; i + 4 <= size && i + 4 <= mpb.Length; i += 4)
            sum += BinaryPrimitives.ReadUInt32LittleEndian(mpb.AsSpan(i));
        // Each word is summed once, so the stored checksum is counted too; subtracting it once
        // gives the sum of every other word. The result is only reported and never rejects the
        // member.
        bool ok = sum - recorded == recorded;

        return new ImsmMember(region, serial,
            BinaryPrimitives.ReadUInt32LittleEndian(span[40..]),
            BinaryPrimitives.ReadUInt32LittleEndian(span[44..]),
            sector, ok, disks, volumes);
    }

    internal static bool SameSerial(string device, string recorded)
    {
        if (string.IsNullOrWhiteSpace(device) || recorded.Length == 0)
            return false;
        string a = device.Trim().Replace(" ", "");
        string b = recorded.Trim().Replace(" ", "");
        // Serial numbers are compared with spaces removed and ignoring case. A suffix match is
        // also accepted either way, because one side may carry a longer, prefixed form of the same
        // serial.
        return a.Equals(b, StringComparison.OrdinalIgnoreCase)
            || a.Length > b.Length && a.EndsWith(b, StringComparison.OrdinalIgnoreCase)
            || b.Length > a.Length && b.EndsWith(a, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Groups the members into candidate volumes, one per set and volume named in the
    /// newest metadata.
    /// </summary>
    public static List<ImsmLayout> Layouts(IReadOnlyList<ImsmMember> members)
    {
        var layouts = new List<ImsmLayout>();
        foreach (var set in members.GroupBy(m => m.Family))
        {
            var newest = set.MaxBy(m => m.Generation)!;
            var group = set.ToList();

            // Which member holds which metadata disk, by serial — and only then by
            // size, since two equal-size drives are not enough to say which is which.
            var diskOf = new Dictionary<ImsmMember, int>();
            for (int i = 0; i < newest.Disks.Count; i++)
            {
                // Each member is claimed at most once, so two entries with suffix-matching serials
                // cannot both land on the same drive.
                var m = group.FirstOrDefault(m => !diskOf.ContainsKey(m) && SameSerial(m.Serial, newest.Disks[i].Serial));
                if (m is not null)
                    diskOf[m] = i;
            }
            // A member no serial matched takes the one unclaimed disk entry of its exact
            // size, as long as no other member of the set has that size.
            foreach (var m in group.Where(m => !diskOf.ContainsKey(m)).ToList())
            {
                // Member sizes are measured in 512-byte blocks to match TotalBlocks, whatever the
                // member's own sector size.
                long blocks = m.Region.Length / 512L;
                var unseen = Enumerable.Range(0, newest.Disks.Count)
                    .Where(i => newest.Disks[i].TotalBlocks == blocks && !diskOf.ContainsValue(i)).ToList();
                // Matching by size is refused when two members of the set share that size. It is
                // also refused when more than one unclaimed entry has it, because either would be
                // a guess.
                if (unseen.Count == 1 && group.Count(o => o.Region.Length / 512L == blocks) == 1)
                    diskOf[m] = unseen[0];
            }

            for (int v = 0; v < newest.Volumes.Count; v++)
            {
                var vol = newest.Volumes[v];
                var notes = new List<string>();
                if (group.Any(m => !m.ChecksumOk))
                    notes.Add("An Intel RST metadata checksum does not match; its fields passed every range check and were used.");
                if (group.Any(m => m.Generation != newest.Generation))
                    notes.Add("Some members carry an older copy of the metadata; the newest was used.");

                // Level 1 with two members is a mirror; with an even number of four or
                // more it is RAID 10.
                bool twoDiskMirror = vol.Level == 1 && vol.MemberCount == 2;
                RaidLevel? level = vol.Level switch
                {
                    0 => RaidLevel.Raid0,
                    1 when twoDiskMirror => RaidLevel.Raid1,
                    1 or 10 when vol.MemberCount % 2 == 0 && vol.MemberCount >= 4 => RaidLevel.Raid10,
                    5 => RaidLevel.Raid5,
                    _ => null,
                };
                string levelText = level is RaidLevel v1 ? RaidDefinition.LevelName(v1) : $"RAID level {vol.Level}";

                var slots = new ImsmMember?[vol.MemberCount];
                var spare = group.Where(m => !diskOf.ContainsKey(m)).ToList();
                for (int s = 0; s < vol.MemberCount; s++)
                    slots[s] = diskOf.FirstOrDefault(p => p.Value == vol.Order[s]).Key;
                // A mirror does not care which disk is which; hand the spare to a hole.
                if (twoDiskMirror)
                    for (int s = 0; s < slots.Length && spare.Count > 0; s++)
                        if (slots[s] is null) { slots[s] = spare[0]; spare.RemoveAt(0); }
                // One unplaced drive, one empty slot and no member recorded as failed:
                // the drive belongs in that slot.
                if (spare.Count == 1 && slots.Count(s => s is null) == 1
                    && vol.Order.Count(o => newest.Disks.ElementAtOrDefault(o) is { } disk && !disk.IsFailed) == vol.MemberCount)
                    slots[Array.IndexOf(slots, null)] = spare[0];

                string? refusal = null;
                if (level is null)
                    refusal = $"Intel RST level {vol.Level} with {vol.MemberCount} members is not a layout read here.";
                else if (vol.Migrating)
                    refusal = "The volume was being changed (migrated to another level or size) when it stopped; two layouts are in force and it is not put together here.";
                else if (newest.SectorSize != 512)
                    refusal = "Members with 4,096-byte sectors are listed but not put together here yet.";
                else if (group.Any(m => !diskOf.ContainsKey(m) && !slots.Contains(m)))
                {
                    // A drive is left over while slots are still empty: its place cannot be told.
                    if (slots.Any(s => s is null) && !twoDiskMirror)
                        refusal ??= "The members' order could not be told from their serial numbers or sizes. Build it on the RAID page with Auto Build RAID, which finds the order from the contents.";
                }

                // Mirrors have no stripe in the metadata that matters, so 64 KiB is used. Other
                // levels use blocks per strip times 512, with at least one block.
                long strip = level == RaidLevel.Raid1 ? 64 * 1024L : Math.Max(1, vol.BlocksPerStrip) * 512L;
                long dataDisks = level switch
                {
                    RaidLevel.Raid1 => 1,
                    RaidLevel.Raid10 => vol.MemberCount / 2,
                    RaidLevel.Raid5 => vol.MemberCount - 1,
                    _ => vol.MemberCount,
                };
                long perMemberBytes = vol.SizeBlocks * 512L;
                // Stripes need not divide the volume exactly; round up and let the
                // volume size say where it really ends.
                long memberLength = dataDisks > 0 ? (perMemberBytes + dataDisks - 1) / dataDisks : 0;
                if (level != RaidLevel.Raid1 && strip > 0)
                    memberLength = (memberLength + strip - 1) / strip * strip;
                if (vol.BlocksPerMember > 0)
                    memberLength = Math.Min(memberLength, vol.BlocksPerMember * 512L);

                string name = vol.Name.Length > 0 ? vol.Name : $"Volume {v}";
                layouts.Add(new ImsmLayout($"imsm|{newest.Family:x8}|{v}", name, levelText,
                    level, strip, vol.Lba0 * 512L, memberLength, vol.SizeBlocks * 512L,
                    slots, refusal, notes));
            }
        }
        return layouts;
    }

    public static List<VirtualVolume> Assemble(IReadOnlyList<ImsmMember> members, List<string> notes)
    {
        var found = new List<VirtualVolume>();
        foreach (var layout in Layouts(members))
        {
            int n = layout.Slots.Count;
            int present = layout.Slots.Count(s => s is not null);
            string title = $"Intel RST \"{layout.Name}\" — {layout.LevelText}, {VolumeMath.Disks(Math.Max(n, 1))}";

            var memberList = layout.Slots
                .Select((m, i) => (m, i))
                .Where(x => x.m is not null)
                .Select(x => new VolumeMember(x.m!.Region.SourceName,
                    x.m.Region.Start + layout.DataOffset, layout.MemberDataLength, x.i, $"RST Slot {x.i}"))
                .ToList();

            var reasons = new List<string>
            {
                $"Intel RST (IMSM) metadata: volume \"{layout.Name}\", {layout.LevelText}, {present} of {n} members found.",
            };
            reasons.AddRange(layout.Notes);

            // Refused or unknown layouts are still listed, with no reader, so the user sees what
            // was found and why it was not assembled.
            if (layout.Unsupported is not null || layout.Level is null)
            {
                found.Add(Coming(layout.Unsupported ?? "This level is not supported."));
                continue;
            }

            try
            {
                var definition = Definition(layout,
                    (_, i) => new RaidMemberSource($"rst slot {i}", i));
                if (definition.Problem() is { } problem)
                {
                    found.Add(Coming(problem));
                    continue;
                }

                var sources = layout.Slots.Select(Reader).ToList();
                var whole = definition.Build(sources, title);
                // The built array can be longer than the volume because of strip rounding. It is
                // cut to the recorded volume size so the tail padding is never exposed.
                ISectorReader reader = whole.Length > layout.VolumeBytes && layout.VolumeBytes > 0
                    ? new Sanitization.SlicedSectorReader(whole, 0, layout.VolumeBytes, title)
                    : whole;
                found.Add(Coming(present == n ? "" : whole is IPartialCoverage partial ? partial.MissingText ?? ""
                    : "Members are missing; their data is rebuilt from parity or the mirror as it is read.", reader, reader.Length));
            }
            catch (Exception ex) when (ex is InvalidOperationException or ArgumentException)
            {
                notes.Add($"Intel RST volume \"{layout.Name}\" could not be assembled: " + Diagnostics.PlainError.For(ex));
                found.Add(Coming(Diagnostics.PlainError.For(ex)));
            }

            ISectorReader? Reader(ImsmMember? m)
                => m?.Region.Slice(0, m.Region.Length, $"rst:{layout.Name}");

            VirtualVolume Coming(string note, ISectorReader? reader = null, long size = 0) => new()
            {
                Key = layout.Key,
                Technology = VolumeTechnology.IntelRst,
                Layout = layout.Level switch
                {
                    RaidLevel.Raid0 => VolumeLayout.Striped,
                    RaidLevel.Raid1 => VolumeLayout.Mirrored,
                    RaidLevel.Raid5 => VolumeLayout.Raid5,
                    RaidLevel.Raid10 => VolumeLayout.Raid10,
                    _ => VolumeLayout.Other,
                },
                Name = layout.Name,
                Title = title,
                Detail = reader is null
                    ? $"{layout.LevelText} · {present} Of {n} Found · Not Assembled"
                    : $"{layout.LevelText} · {present} Of {n} Found{(present < n ? " · Degraded" : "")}",
                SizeInBytes = size > 0 ? size : layout.VolumeBytes,
                MembersFound = present,
                MembersNeeded = n,
                IsDegraded = present < n,
                Reader = reader,
                Note = note,
                ConfidenceReasons = reasons,
                Members = memberList,
            };
        }
        return found;
    }

    /// <summary>The array definition a layout describes.</summary>
    public static RaidDefinition Definition(ImsmLayout layout, Func<ImsmMember, int, RaidMemberSource> source)
    {
        if (layout.Level is not { } level)
            throw new InvalidOperationException(layout.Unsupported ?? "Not supported.");

        return new RaidDefinition
        {
            Level = level,
            // An empty slot (degraded or not size-checked in) is a missing disk.
            Members = [.. layout.Slots.Select((m, i) => m is null ? null! : source(m, i))],
            StripeBytes = layout.StripeBytes is >= 512 and <= 16 * 1024 * 1024
                ? layout.StripeBytes
                : 65536L,
            Rotation = RaidParityRotation.LeftAsymmetric,
            DataOffset = layout.DataOffset,
            MemberDataLength = layout.MemberDataLength,
            Name = layout.Name,
        };
    }
}
