using System.Buffers.Binary;

namespace DataRecoveryPro.Core.Devices.Volumes;

/// <summary>
/// Software RAID by Linux md. The array's shape lives in a superblock written on every member —
/// at the very start (v1.1), 4 KB in (v1.2) or near its end (v1.0, v0.90) — so a disk taken out
/// of a NAS or a server is identified by its own bytes, without the rest of the array present.
/// The array is then assembled here in user space, for RAID 0/1/4/5/6/10 and linear.
/// </summary>
internal static class MdRaid
{
    /// <summary>The superblock magic; v1 stores it little-endian, v0.90 in either byte order.</summary>
    private const uint Magic = 0xA92B4EFCu;
    private const int MaxDisks = 256;
    private const int MaxDevRoles = 1920;

    public static List<MdSuperblock> Probe(ProbeRegion region)
    {
        var found = new List<MdSuperblock>();
        foreach (long at in new long[] { 0, 4096 })
        {
            if (TryVersion1(region, at, out MdSuperblock one)) found.Add(one);
        }
        // Both end positions need at least 128 KB. Below that, the v0.90 position would be zero or
        // negative.
        if (region.Length >= 2 * 65536L)
        {
            // The v1.0 superblock sits 8 KB before the end of the member, rounded down to a 4 KB
            // boundary. C# binds the subtraction before the mask, so the sector count minus 16 is
            // rounded down to a multiple of 8 sectors. For example, 1,000,000 sectors gives
            // 999,984 sectors, which is byte 511,991,808.
            long where = (region.Length / 512 - 16 & ~7L) * 512;
            // On a small region the end position can land on 0 or 4096, which the loop above has
            // already read. Requiring it to lie past 4096 keeps the same superblock from being
            // found twice.
            if (where > 4096 && TryVersion1(region, where, out MdSuperblock v12)) found.Add(v12);
            // The v0.90 superblock sits in the last whole 64 KB block. For example, a
            // 1,000,000,000 byte region rounds down to 999,948,288 bytes, and one block back is
            // 999,882,752.
            long aligned = (region.Length & ~65535L) - 65536;
            if (aligned > 0 && TryVersion090(region, aligned, out MdSuperblock v90)) found.Add(v90);
        }
        return found;
    }

    /// <summary>
    /// The superblock is checked before it is believed, because it is one aligned 4 KB window the
    /// probe decides an array exists from, including when only fragments of a disk survive. The
    /// magic, the version field, the level, the chunk size, the array size, the member count
    /// and their roles are all size-checked against each other and against the member they are
    /// read from; md's own checksum is carried on the superblock and a mismatch is reported, but
    /// a plausible one is not rejected, because a damaged member is the common case for a
    /// superblock that was read in the first place.
    /// </summary>
    private static bool TryVersion1(ProbeRegion region, long at, out MdSuperblock? sb)
    {
        sb = null;
        byte[] data = region.Read(at, 4096);
        if (data.Length < 512) return false;
        if (BinaryPrimitives.ReadUInt32LittleEndian(data) != Magic) return false;
        if (VolumeMath.U32Le(data, 4) != 1) return false;
        var featureMap = VolumeMath.U32Le(data, 8);
        int level = (int)VolumeMath.U32Le(data, 72);
        var layout = (int)VolumeMath.U32Le(data, 76);
        long size = VolumeMath.AsLong(VolumeMath.U64Le(data, 80));
        long chunkSectors = VolumeMath.U32Le(data, 88);
        long disks = VolumeMath.U32Le(data, 92);
        long dataOffset = VolumeMath.AsLong(VolumeMath.U64Le(data, 128));
        long dataSize = VolumeMath.AsLong(VolumeMath.U64Le(data, 136));
        long superOffset = VolumeMath.AsLong(VolumeMath.U64Le(data, 144));
        var devNumber = VolumeMath.U32Le(data, 160);
        var events = VolumeMath.U64Le(data, 200);
        var maxDev = VolumeMath.U32Le(data, 220);

        if (level != -1 && level != 0 && level != 1 && level != 4 && level != 5 && level != 6 &&
            level != 10) return false;
        if (disks is < 1 or > MaxDisks) return false;
        // 2^30 / 512 sectors is the 1 GB chunk ceiling.
        if (chunkSectors > (1L << 30) / 512) return false; // a 1 GB chunk
        if (dataOffset < 0 || dataSize < 0 || size < 0 || superOffset < 0) return false;
        // The superblock's own offset, in sectors, is what it is here to anchor.
        if (!VolumeMath.TryMultiply(superOffset, 512, out long expectedAt) || expectedAt != at)
            return false;
        // The device number indexes dev_roles, so it must be below maxDev, or the role would be
        // read from outside the table.
        if (maxDev > MaxDevRoles || devNumber >= maxDev) return false;
        // The dev_roles table starts at byte 256 with two bytes per device. It must lie inside the
        // bytes actually read, both for the role lookup and for the checksum.
        if (256L + maxDev * 2L > data.Length) return false;

        if (!VolumeMath.TryMultiply(dataOffset, 512, out long offset)) return false;
        if (!VolumeMath.TryMultiply(dataSize, 512, out long memberData)) return false;
        if (!VolumeMath.TryMultiply(size, 512, out long usedSize)) return false;
        if (region.Length > 0 && offset >= region.Length) return false;

        // Role values of 0xFF00 and above are not slots. They, and any role past the member count,
        // become -1, which the member list shows as a spare.
        int role = VolumeMath.U16Le(data, 256 + (int)devNumber * 2) is var raw && raw < 0xFF00
            ? raw
            : -1;
        if (role >= disks) role = -1;

        // The version is inferred from where the superblock was found. Offset 0 is 1.1, offset
        // 4096 is 1.2, and anything else is the end-of-disk 1.0.
        string format = at == 0 ? "1.1" : at == 4096 ? "1.2" : "1.0";
        string setUuid = FormatUuid(data.AsSpan(16, 16));
        string name = VolumeMath.Ascii(data, 32, 32);
        // A zero data size is taken to run up to the superblock when it lies after the data, as in
        // v1.0, and otherwise to the end of the region. It is never negative.
        if (memberData == 0) memberData = Math.Max(0, (at > offset ? at : region.Length) - offset);
        sb = new MdSuperblock(
            format, setUuid, name, level, layout, chunkSectors * 512, (int)disks, role, offset,
            memberData, usedSize, events, VolumeMath.U32Le(data, 216) == Version1Checksum(data, (int)maxDev),
            (featureMap & 4) != 0, at);
        return true;
    }

    private static bool TryVersion090(ProbeRegion region, long at, out MdSuperblock? sb)
    {
        sb = null;
        byte[] data = region.Read(at, 4096);
        if (data.Length < 4096) return false;
        // The byte order is detected from the magic. Every field is read through Word in that
        // order.
        bool little = BinaryPrimitives.ReadUInt32LittleEndian(data) == Magic;
        uint Word(int index) => little
            ? BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(index * 4))
            : BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(index * 4));
        bool big = BinaryPrimitives.ReadUInt32BigEndian(data) == Magic;
        if (!little && !big) return false;
        // Words 1 and 2 are the major and minor version, which must be 0 and 90.
        if (Word(1) != 0 || Word(2) != 90) return false;
        int level = (int)Word(7);
        long sizeKb = Word(8);
        long disks = Word(10);
        int layout = (int)Word(64);
        long chunkBytes = Word(65);
        int dev = (int)Word(995);
        uint flags = Word(996);
        if (level != -1 && level != 0 && level != 1 && level != 4 && level != 5 && level != 6 &&
            level != 10) return false;
        // A v0.90 superblock has a fixed table of device slots, so at most 27 members are
        // accepted.
        if (disks is < 1 or > 27) return false;
        if (chunkBytes > 0x40000000) return false; // a 1 GB chunk
        // A role is given only when flag bit 0 is clear and bit 1 or bit 2 is set. Any other
        // combination, or a device number outside the array, makes the member a spare.
        int role = (flags & 1) == 0 && (flags & 6) != 0 && dev >= 0 && dev < disks ? dev : -1;
        string uuid = $"{Word(5):x8}:{Word(13):x8}:{Word(14):x8}:{Word(15):x8}";
        // The 64-bit event count is split across two words whose order follows the byte order.
        // Each order needs its own high and low word.
        ulong events = little
            ? (ulong)Word(40) << 32 | Word(39)
            : (ulong)Word(39) << 32 | Word(40);
        // The data starts at byte 0 and ends where the superblock begins. The used size is capped
        // there, because the size field is in KB and can exceed what the member holds.
        sb = new MdSuperblock(
            "0.90", uuid, "", level, layout, chunkBytes, (int)disks, role, 0, at,
            Math.Min(sizeKb * 1024, at), events, Word(38) == Version090Checksum(data, little),
            false, at);
        return true;
    }

    /// <summary>The v1 superblock's checksum, over everything through dev_roles, its own field left out.</summary>
    internal static uint Version1Checksum(ReadOnlySpan<byte> sb, int maxDev)
    {
        int bytes = Math.Min(256 + maxDev * 2, sb.Length);
        ulong sum = 0;
        int index = 0;
        for (; index + 4 <= bytes; index += 4)
            sum += index == 0xD8 ? 0 : BinaryPrimitives.ReadUInt32LittleEndian(sb[index..]);
        // A table with an odd number of entries leaves a trailing two-byte word, which is added on
        // its own.
        if (bytes - index == 2) sum += BinaryPrimitives.ReadUInt16LittleEndian(sb[index..]);
        // The 64-bit sum is folded once. For example, 0x1_FFFFFFFF gives 0xFFFFFFFF + 1, which
        // truncates to 0.
        return (uint)((sum & 0xFFFFFFFF) + (sum >> 32));
    }

    /// <summary>The v0.90 superblock's checksum: all of the 4 KB with its own word left out.</summary>
    internal static uint Version090Checksum(ReadOnlySpan<byte> sb, bool little)
    {
        ulong sum = 0;
        for (int index = 0; index + 4 <= 4096 && index + 4 <= sb.Length; index += 4)
            if (index != 0x98) sum += little
                ? BinaryPrimitives.ReadUInt32LittleEndian(sb[index..])
                : BinaryPrimitives.ReadUInt32BigEndian(sb[index..]);
        return (uint)((sum & 0xFFFFFFFF) + (sum >> 32));
    }

    private static string FormatUuid(ReadOnlySpan<byte> bytes)
    {
        string hex = VolumeMath.Hex(bytes);
        return $"{hex[..8]}:{hex[8..16]}:{hex[16..24]}:{hex[24..32]}";
    }

    public static List<VirtualVolume> Assemble(IEnumerable<(MdSuperblock Sb, ProbeRegion Region)> found)
    {
        var volumes = new List<VirtualVolume>();
        // Members belong together only by array UUID. Members whose superblocks have different
        // formats but the same UUID still form one set.
        foreach (var set in found.GroupBy(m => m.Sb.SetUuid))
        {
            var members = set.ToList();
            // The members lead with different roles, and with different update counts when they
            // left the array unequally; the one written last is taken as the authority for what
            // the array is, preferring one whose checksum matches.
            ulong newest = members.Max(m => m.Sb.Events);
            // Among the members tied at the newest event count, one with a matching checksum is
            // preferred. When none matches, the first of them is used.
            MdSuperblock authority = members
                .Where(m => m.Sb.Events == newest)
                .OrderBy(m => m.Sb.ChecksumOk ? 0 : 1)
                .First()
                .Sb;
            // Size and layout errors from the readers only skip this array, so the other arrays
            // found are still returned.
            try { volumes.Add(WithNasHint(AssembleSet(authority, members, newest))); }
            catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or OverflowException)
            {
                Diagnostics.AuditLog.Warning("volumes",
                    $"md array {authority.SetUuid} could not be assembled: {ex.Message}");
            }
        }
        return volumes;
    }

    private static VirtualVolume AssembleSet(
        MdSuperblock authority, List<(MdSuperblock Sb, ProbeRegion Region)> members, ulong newest)
    {
        int n = authority.RaidDisks;
        string levelName = LevelName(authority.Level);
        string key = "md|" + authority.SetUuid;
        string name = authority.Name.Length > 0 ? authority.Name : "md " + authority.SetUuid[..8];
        var reasons = new List<string>
        {
            $"md superblock {authority.Format}, array UUID {authority.SetUuid}, {levelName} of {n} {(n == 1 ? "member" : "members")}.",
        };
        // Despite its name, this is true for every redundant level, mirrors and RAID 10 included,
        // not only for parity levels.
        bool parity = authority.Level is 1 or 4 or 5 or 6 or 10;

        // One slot per role; among disks claiming it, the newest superblock wins.
        var slots = new (MdSuperblock Sb, ProbeRegion Region)?[n];
        var stale = new List<string>();
        foreach (var m in members.Where(m => m.Sb.Role >= 0 && m.Sb.Role < n)
                                  .OrderByDescending(m => m.Sb.Events))
        {
            var existing = slots[m.Sb.Role];
            // Members are visited newest first, so the first claimant of a slot is the newest.
            if (existing is not null) continue;
            // In a redundant array a member more than one update behind the newest was failed
            // out and holds old data; it is left out, and the other members stand in for it.
            // RAID 0 and linear need every member, so none of theirs is left out.
            if (parity && m.Sb.Events + 1 < newest) { stale.Add(m.Region.Describe); continue; }
            slots[m.Sb.Role] = m;
        }
        int present = slots.Count(s => s is not null);
        var memberList = members.Select(m => new VolumeMember(
            m.Region.SourceName, m.Region.Start, m.Region.Length, m.Sb.Role,
            m.Sb.Role >= 0 ? $"RAID Slot {m.Sb.Role}" : "Spare")).ToList();
        if (members.Any(m => !m.Sb.ChecksumOk))
            reasons.Add("A superblock's checksum does not match; its fields passed every range check and were used.");
        if (stale.Count > 0)
            reasons.Add("Left out as out of date (fewer updates than the rest): " +
                        string.Join("; ", stale) + ".");
        if (!authority.ChecksumOk)
            reasons.Add("The newest superblock's checksum does not match.");

        VirtualVolume Fail(string note, ISectorReader? reader = null, long size = 0, bool degraded = false) =>
            new VirtualVolume
            {
                Key = key,
                Technology = VolumeTechnology.LinuxMdRaid,
                Layout = LayoutOf(authority.Level),
                Name = name,
                Title = $"Linux RAID \"{name}\" — {levelName}, {VolumeMath.Disks(n)}",
                Detail = $"{levelName} · {present} Of {n} Found" +
                         (reader is null
                             ? " · Not Assembled"
                             : reader is IPartialCoverage partial
                                 ? $" · Partial ({partial.PresentFraction:P0} Readable)"
                                 : degraded ? " · Degraded" : ""),
                SizeInBytes = size,
                MembersFound = present,
                MembersNeeded = n,
                IsDegraded = degraded,
                IsPartial = reader is IPartialCoverage,
                PresentFraction = reader is IPartialCoverage q ? q.PresentFraction : 1,
                Reader = reader,
                Note = note,
                ConfidenceReasons = reasons,
                Members = memberList,
                ParentKey = members.Select(m => m.Region.ParentKey).FirstOrDefault(k => k is not null),
            };
        // The reshape check comes before any geometry is used.
        if (authority.Reshaping)
            return Fail("The array was being reshaped when it stopped; its layout is half old, half new, and is not assembled.");

        string label = "md:" + name;
        long chunk = authority.ChunkBytes;
        string needs = VolumeMath.NeedsFound(levelName, n, present);

        // The member in a slot, cut to at most the given length; an empty slot gives none.
        ISectorReader? Slot(int slot, long bytes)
        {
            if (slots[slot] is not { } taken) return null;
            var (sb, region) = taken;
            return region.Slice(sb.DataOffset, Math.Min(bytes, sb.DataSize), $"{label} slot {slot}");
        }

        switch (authority.Level)
        {
            case -1: // linear: teams up the members in role order
            {
                if (present < n)
                    return Fail(needs + ". A linear array cannot be read past a missing member.");
                var extents = new List<VolumeExtent>();
                long cursor = 0;
                for (int i = 0; i < n; i++)
                {
                    var (sb, region) = slots[i]!.Value;
                    // Each linear member is cut to whole chunks when a chunk size is given. The
                    // extents follow one another in role order.
                    long length = chunk > 0 ? sb.DataSize / chunk * chunk : sb.DataSize;
                    extents.Add(new VolumeExtent(cursor, length, region.Slice(sb.DataOffset, length, $"{label} slot {i}"), 0));
                    cursor += length;
                }
                return Fail("", new ConcatenatedReader(label, extents, cursor), cursor);
            }
            case 0: // RAID 0
            {
                if (chunk <= 0) return Fail("The superblock gives no chunk size.");
                if (present == 0) return Fail(levelName + ": no member is readable.");
                // An absent disk leaves chunks with nothing; they read as zeros, and the part
                // held is opened as what it is rather than withheld.
                if (present < n)
                {
                    // Every member is cut to the smallest present member, rounded down to whole
                    // chunks. The array is that length times n.
                    long have = slots.Where(s => s is not null).Min(s => s!.Value.Sb.DataSize) / chunk * chunk;
                    if (!VolumeMath.TryMultiply(have, n, out long partialSize))
                        return Fail("The array's size does not fit.");
                    var partialDisks = Enumerable.Range(0, n).Select(s => Slot(s, have)).ToList();
                    var part = new PartialArrayReader(
                        new StripedReader(label, partialDisks, chunk, partialSize), chunk,
                        c => slots[(int)(c % n)] is not null,
                        (double)present / n, $"{n - present} of the {n} {levelName} members are missing");
                    reasons.Add(PartialReason(levelName, n, present, part.PresentFraction, chunk));
                    return Fail(needs + ". " + PartialNote(part.PresentFraction, chunk), part, partialSize);
                }
                // The array uses the whole-chunk length of the smallest member. The largest member
                // is computed only to tell the user that size was left over.
                long perDisk = slots.Min(s => s!.Value.Sb.DataSize) / chunk * chunk;
                long arrayData = slots.Max(s => s!.Value.Sb.DataSize) / chunk * chunk;
                string notice = "";
                if (arrayData > perDisk)
                {
                    notice = "The members differ in size; only the part striped across all of them is assembled.";
                    reasons.Add(notice);
                }
                if (!VolumeMath.TryMultiply(perDisk, n, out long raid0Bytes))
                    return Fail("The array's size does not fit.");
                var disks = Enumerable.Range(0, n).Select(s => Slot(s, perDisk)).ToList();
                return Fail(notice, new StripedReader(label, disks, chunk, raid0Bytes), raid0Bytes);
            }
            case 1: // RAID 1
            {
                if (present == 0) return Fail(levelName + ": no member is readable.");
                // The recorded used size wins. Without one, the smallest present copy bounds what
                // every copy can serve.
                long size = authority.UsedSize > 0
                    ? authority.UsedSize
                    : slots.Where(s => s is not null).Min(s => s!.Value.Sb.DataSize);
                var disks = Enumerable.Range(0, n).Select(s => Slot(s, size)).ToList();
                return Fail(present < n ? $"{present} of {n} copies found; one copy is enough to read the array." : "",
                    new MirroredReader(label, disks, size), size, present < n);
            }
            case 4 or 5 or 6: // RAID 4/5/6
            {
                int parityDisks = authority.Level == 6 ? 2 : 1;
                if (n < parityDisks + 2) return Fail("There are too few members for this RAID level.");
                if (chunk <= 0) return Fail("The superblock gives no chunk size.");
                ParityLayout layout;
                if (authority.Level == 4) layout = ParityLayout.ParityLast;
                else if (authority.Layout is >= 0 and <= 5) layout = (ParityLayout)authority.Layout;
                else return Fail($"Parity layout {authority.Layout} is not supported.");
                if (present == 0) return Fail(levelName + ": no member is readable.");
                // With at least n minus parityDisks members present, every stripe can still be
                // rebuilt, so only a larger loss takes the partial path.
                if (present < n - parityDisks)
                {
                    // Past the redundancy: no column set assembles a complete stripe, but each
                    // chunk held whole is read, and the rest are zeros said about.
                    long have = (authority.UsedSize > 0 ? authority.UsedSize
                        : slots.Where(s => s is not null).Min(s => s!.Value.Sb.DataSize)) / chunk * chunk;
                    if (!VolumeMath.TryMultiply(have, n - parityDisks, out long partialData))
                        return Fail("The array's size does not fit.");
                    var partialDisks2 = Enumerable.Range(0, n).Select(s => Slot(s, have)).ToList();
                    int dataDisks = n - parityDisks;
                    bool Held(long c)
                    {
                        long stripe = c / dataDisks;
                        // A data chunk is read only if both its own column and its stripe's parity
                        // member are present.
                        var (column, parity, _) = ParityReader.Map(stripe, (int)(c % dataDisks), n, parityDisks, layout);
                        return slots[parity] is not null
                            && slots[column] is not null;
                    }
                    // The chunks of n consecutive stripes are counted, which covers one full
                    // rotation of the parity layouts, to estimate the readable fraction.
                    long stripes = (long)n * dataDisks;
                    long have2 = 0;
                    for (long s = 0; s < stripes; s++)
                        if (Held(s))
                            have2++;
                    var parityPart = new PartialArrayReader(
                        new ParityReader(label, partialDisks2, chunk, layout, parityDisks, partialData),
                        chunk,
                        Held,
                        (double)have2 / stripes, $"{n - present} of the {n} {levelName} members are missing");
                    reasons.Add($"Parity layout {layout}, chunk {chunk / 1024} KB.");
                    reasons.Add(PartialReason(levelName, n, present, parityPart.PresentFraction, chunk));
                    return Fail(needs + $". Parity can rebuild {(parityDisks == 2 ? "two missing members" : "one missing member")}, not {n - present}. "
                        + PartialNote(parityPart.PresentFraction, chunk), parityPart, partialData);
                }
                // Each member contributes whole chunks, and the parity members hold no data. For
                // example, 4 members at 1 GB each in RAID 5 give 3 GB.
                long perDisk = (authority.UsedSize > 0 ? authority.UsedSize
                    : slots.Where(s => s is not null).Min(s => s!.Value.Sb.DataSize)) / chunk * chunk;
                if (!VolumeMath.TryMultiply(perDisk, n - parityDisks, out long parityBytes))
                    return Fail("The array's size does not fit.");
                var parityDisks2 = Enumerable.Range(0, n).Select(s => Slot(s, perDisk)).ToList();
                reasons.Add($"Parity layout {layout}, chunk {chunk / 1024} KB.");
                return Fail(present == n ? "" : present == n - 1
                        ? "One member is missing; its chunks are rebuilt from parity as they are read."
                        : "Two members are missing; their chunks are rebuilt from the P and Q parity as they are read.",
                    new ParityReader(label, parityDisks2, chunk, layout, parityDisks, parityBytes),
                    parityBytes, present < n);
            }
            case 10: // RAID 10 with the near layout
            {
                // The low byte of the layout is the near copy count, the next byte the far count,
                // and bit 16 the offset variant. Only far = 1 without offset is assembled here.
                int copies = authority.Layout & 0xFF;
                int far = (authority.Layout >> 8) & 0xFF;
                bool offset2 = (authority.Layout & 0x10000) != 0;
                if (far != 1 || offset2 || copies < 1 || copies > n)
                    return Fail($"RAID-10 layout {(far > 1 ? $"far-{far}" : offset2 ? "offset" : $"0x{authority.Layout:X}")} is not supported; only near layouts are assembled.");
                if (chunk <= 0) return Fail("The superblock gives no chunk size.");
                // In the near layout, each group of copies sits on consecutive members starting at
                // first × copies mod n. For example, with n = 4 and copies = 2, the pairs are
                // members 0 and 1, then 2 and 3. A group with no present member makes the array
                // unreadable.
                for (int first = 0; first < n; first++)
                    if (!Enumerable.Range(0, copies).Any(k => slots[(first * copies + k) % n] is not null))
                        return Fail(needs + ". Both copies of some chunks are on missing members.");
                long perDisk = (authority.UsedSize > 0 ? authority.UsedSize
                    : slots.Where(s => s is not null).Min(s => s!.Value.Sb.DataSize)) / chunk;
                if (!VolumeMath.TryMultiply(perDisk, n, out long chunks) ||
                    !VolumeMath.TryMultiply(chunks / copies, chunk, out long stripedBytes))
                    return Fail("The array's size does not fit.");
                var disks = Enumerable.Range(0, n).Select(s => Slot(s, perDisk * chunk)).ToList();
                return Fail(present < n ? "Some members are missing; their chunks are read from the other copy." : "",
                    new Raid10NearReader(label, disks, chunk, copies, stripedBytes), stripedBytes,
                    present < n);
            }
            default:
                return Fail(levelName + " is not supported.");
        }
    }

    private static string PartialReason(
        string levelName, int n, int present, double fraction, long chunk) =>
        $"Opened partially: {present} of {n} {levelName} members found, more missing than its redundancy covers. " +
        $"About {fraction:P0} of the array's data is on the members found, in {chunk / 1024} KB chunks; the rest reads as zeros and is counted as missing.";

    private static string PartialNote(double fraction, long chunk) =>
        $"It is opened partially from the members found: about {fraction:P0} of its data is here. " +
        $"The file system's surviving records are listed, files no larger than a {chunk / 1024} KB chunk can come back whole, " +
        "and larger files only in part; each file shows how much of it is on the members found. Connect or image the missing members for a full recovery.";

    /// <summary>
    /// A volume assembled from NAS members is shown as a generic Linux RAID unless something in
    /// the data names what made it. The ext superblock's last-mounted path does: a ReadyNAS
    /// writes /data, a WD My Cloud /mnt/HD/HD_a2, a Synology /volume1, a QNAP /share/. The path is
    /// noted whenever the volume holds an ext file system, and the appliance is named only when
    /// the path is one of these.
    /// </summary>
    private static VirtualVolume WithNasHint(VirtualVolume volume)
    {
        ISectorReader? reader = volume.Reader;
        if (reader is null) return volume;
        try
        {
            byte[] super = reader.Read(0, 2048);
            // The ext superblock starts 1024 bytes in, and its magic 0xEF53 is stored
            // little-endian at offset 0x38 within it.
            if (super.Length < 2048 || super[0x438] != 0x53 || super[0x439] != 0xEF) return volume;
            // The last-mounted path is at offset 0x88 within the ext superblock and is at most 64
            // bytes long.
            string mount = VolumeMath.Ascii(super, 0x488, 64);
            string? appliance = NasFromMountPath(mount);
            // An empty path adds nothing, even though NasFromMountPath has already been called on
            // it.
            if (mount.Length == 0) return volume;
            string finding = appliance is null
                ? $"It holds an ext file system last mounted at {mount}."
                : $"It holds an ext file system last mounted at {mount}: the data volume of a {appliance}.";
            return volume with
            {
                ConfidenceReasons = [.. volume.ConfidenceReasons, finding],
                Note = volume.Note.Length > 0 ? finding + " " + volume.Note : finding,
            };
        }
        catch (Exception ex) when (ex is IOException or ArgumentException)
        {
            return volume;
        }
    }

    /// <summary>
    /// The order matters only for overlapping prefixes. "/data" matches exactly or with a slash, so
    /// a path like "/database" names nothing.
    /// </summary>
    internal static string? NasFromMountPath(string mount) => mount switch
    {
        _ when mount.StartsWith("/mnt/HD/HD_", StringComparison.Ordinal)
            || mount.StartsWith("/mnt/HD_", StringComparison.Ordinal) => "WD My Cloud NAS",
        _ when mount.StartsWith("/volume", StringComparison.Ordinal) => "Synology or Asustor NAS",
        _ when mount.StartsWith("/share/", StringComparison.Ordinal) => "QNAP NAS",
        _ when mount == "/data" || mount.StartsWith("/data/", StringComparison.Ordinal) => "Netgear ReadyNAS",
        _ when mount.StartsWith("/mnt/array", StringComparison.Ordinal) => "Buffalo NAS",
        _ => null,
    };

    private static string LevelName(int level) =>
        level == -1 ? "Linear" : level == 10 ? "RAID-10" : $"RAID-{level}";

    private static VolumeLayout LayoutOf(int level) => level switch
    {
        -1 => VolumeLayout.Linear,
        0 => VolumeLayout.Striped,
        1 => VolumeLayout.Mirrored,
        4 or 5 => VolumeLayout.Raid5,
        6 => VolumeLayout.Raid6,
        10 => VolumeLayout.Raid10,
        _ => VolumeLayout.Other,
    };
}
