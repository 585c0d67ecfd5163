using DataRecoveryPro.Core.Diagnostics;
using DataRecoveryPro.Core.Sanitization;
using System.Buffers.Binary;
using System.Runtime.InteropServices;

namespace DataRecoveryPro.Core.Devices.Volumes;

/// <summary>
/// A Windows Storage Spaces pool, put together from its own database: which disks a space
/// spreads its data across, in what order, in slabs of what size, and how wide the space
/// was.
///
/// <para>Microsoft does not publish the format. A simple or mirrored space is read from its
/// slabs, a mirror from whichever copy is found; a parity space is read from its data
/// columns, and a missing column is rebuilt from parity.</para>
///
/// <para>Where a space has a write-back cache, the writes still waiting in it are laid over
/// the space.</para>
/// </summary>
internal static class StorageSpaces
{
    private const int DatabaseAt = 0x1000;        // the database header is 4 KiB from the partition's start
    private const int EntriesAt = DatabaseAt + 512;    // 64-byte entries after its 512-byte header
    private const int EntrySize = 64;
    private const int MaxEntries = 16384;
    private const long DefaultReserved = 0x2000_0000;  // 512 MiB
    private const long DefaultSlab = 0x1000_0000;      // 256 MiB

    /// <summary>
    /// One partition, judged from its first megabyte and the database header after it.
    /// <c>null</c> means it is not a pool member at all; a member with no database copy still
    /// names its pool and disk.
    /// </summary>
    public static Member? Probe(ProbeRegion partition)
    {
        // The read covers the first megabyte plus the database header, so entries that fit in that
        // window are parsed; anything beyond it is never seen.
        byte[] head = partition.Read(0, 0x10_0000 + EntriesAt);
        // A short read or a missing "SPACEDB " signature means this is not a pool member, so null
        // is returned rather than an empty member.
        if (head.Length < EntriesAt + EntrySize
            || !head.AsSpan(0, 8).SequenceEqual("SPACEDB "u8))
        {
            return null;
        }

        Guid pool = new(head.AsSpan(32, 16), bigEndian: true);   // .NET reads these GUIDs as mixed-endian
        Guid disk = new(head.AsSpan(48, 16), bigEndian: true);
        // A blank pool or disk GUID cannot group this member with others, so the partition is
        // treated as no member at all.
        if (pool == Guid.Empty || disk == Guid.Empty) return null;

        // Without the "SDBC" signature the database header is absent, and only a fully zeroed
        // header area still counts as a member.
        if (!head.AsSpan(DatabaseAt, 4).SequenceEqual("SDBC"u8))
        {
            // The pool GUID is in the header; with no database, that is all there is to tell
            // the others which pool this disk belonged to. The place of the database must be
            // blank for that.
            if (head.AsSpan(DatabaseAt, 576).IndexOfAnyExcept((byte)0) >= 0) return null;
            // Such a member has no records, so Assemble can name it but never builds a pool from
            // it alone.
            return new Member(partition, pool, disk, Changed: null, Array.Empty<Record>());
        }

        // The change time is a FILETIME, and values of zero or past the upper bound are treated as
        // unknown rather than failing FromFileTimeUtc.
        ulong changedAt = VolumeMath.U64Be(head, DatabaseAt + 0x48);
        DateTime? changed = changedAt is > 0 and < 2_650_467_744_000_000_000
            ? DateTime.FromFileTimeUtc((long)changedAt)
            : null;

        // Entries are 64 bytes each from the header's end. Bigger records span several
        // entries, numbered in a row. An entry without the "SDBB" signature ends the table;
        // one with no fragment count is skipped.
        var fragments = new Dictionary<uint, (uint Record, ushort Index, ushort Count, byte[] Body)>();
        // The scan stops at the end of the read window or after MaxEntries distinct entry numbers,
        // whichever comes first.
        for (int at = EntriesAt; at + EntrySize <= head.Length && fragments.Count < MaxEntries;
            at += EntrySize)
        {
            if (!head.AsSpan(at, 4).SequenceEqual("SDBB"u8)) break;
            ushort count = VolumeMath.U16Be(head, at + 14);
            // An entry with a fragment count of zero belongs to no record and is skipped without
            // ending the table.
            if (count == 0) continue;
            // A later entry with the same number replaces an earlier one, so only the last of any
            // duplicates is kept.
            fragments[VolumeMath.U32Be(head, at + 4)] = (
                VolumeMath.U32Be(head, at + 8), VolumeMath.U16Be(head, at + 12), count,
                head[(at + 16)..(at + EntrySize)]);
        }

        var records = new List<Record>();
        // Entries are visited in number order, and each record starts at the entry whose number
        // equals the record number and whose fragment index is zero.
        foreach (var (number, (record, index, count, body)) in fragments.OrderBy(e => e.Key))
        {
            // Continuation fragments are reached through their first fragment, so they are skipped
            // here.
            if (number != record || index != 0) continue;
            var whole = new List<byte>(count * 48);
            bool complete = true;
            for (uint k = 0; k < count; k++)
            {
                // The fragments of a record must carry consecutive entry numbers, the same record
                // number and indexes 0, 1, 2 and so on; one gap drops the whole record.
                if (!fragments.TryGetValue(number + k, out var f) || f.Record != number || f.Index != k)
                {
                    complete = false;
                    break;
                }
                whole.AddRange(f.Body);
            }
            // Fewer than 8 bytes cannot hold the type byte and the length field, so such a record
            // is dropped.
            if (!complete || whole.Count < 8) continue;

            // The record's length is the 48-bit number at bytes 2 to 7 of the assembled data;
            // the two bytes in front of it are read as zero.
            List<byte> sizeBytes = whole.GetRange(2, 6);
            // Two zero bytes are put in front of the six length bytes so that an 8-byte big-endian
            // read gives the 48-bit value.
            byte[] copy = new byte[2 + sizeBytes.Count];
            int o = 0;
            copy[o++] = 0;
            copy[o++] = 0;
            Span<byte> tail = CollectionsMarshal.AsSpan(sizeBytes);
            tail.CopyTo(copy.AsSpan(o, tail.Length));
            o += tail.Length;
            long size = (long)VolumeMath.U64Be(copy, 0);
            // The stated length must fit in what follows the 8-byte prefix; for example, a
            // 3-fragment record has 144 bytes, so at most 136 may be claimed.
            if (size > 0 && size <= whole.Count - 8)
            {
                // Byte 0 of the assembled data is the record type, and the body starts after the
                // 8-byte prefix.
                records.Add(new Record((int)record, whole[0], whole.GetRange(8, (int)size).ToArray()));
            }
        }

        // A database that yields no whole record makes the partition count as no member, unlike
        // the headerless case above.
        return records.Count == 0 ? null : new Member(partition, pool, disk, changed, records);
    }

    /// <summary>A disk with a readable header and no readable database: it cannot be assembled.</summary>
    private static VirtualVolume WithoutDatabase(ProbeRegion partition)
        => Unreadable(partition) with
        {
            Detail = "Pool Member · No Copy Of The Pool Database · Not Assembled",
            Note   = "This partition is one disk of a Windows Storage Spaces pool. Windows keeps "
                 + "the pool's database on some of its disks only, and none of the disks found "
                 + "holds it. Scan this disk together with the pool's other disks.",
        };

    public static VirtualVolume Unreadable(ProbeRegion partition)
    {
        // Only the bytes in front of the database are read, which is enough to check the signature
        // that the message reports.
        byte[] first = partition.Read(0, DatabaseAt);
        bool signed = first.Length >= 8 && first.AsSpan(0, 8).SequenceEqual("SPACEDB "u8);
        return new VirtualVolume
        {
            Key         = $"spaces|{partition.SourceName}|{partition.Start}",
            Technology  = VolumeTechnology.StorageSpaces,
            Layout      = VolumeLayout.Other,
            Name        = "Storage Pool Member",
            Title       = "Storage Spaces Pool Member — " + partition.Describe,
            Detail      = "Pool Member · Database Unreadable · Not Assembled",
            SizeInBytes = partition.Length,
            MembersFound = 1,
            Note         = "This partition is one disk of a Windows Storage Spaces pool, but its "
                         + "pool database could not be read. Scan the other disks of the pool with "
                         + "it, or scan this partition as raw data.",
            ConfidenceReasons = new[]
            {
                "The partition's GPT type is Microsoft Storage Spaces "
                + "(E75CAF8F-F680-4CEE-AFA3-B001E56EFC2D).",
                signed
                    ? "Its first sector carries the \"SPACEDB\" signature, but the database after "
                      + "it could not be read."
                    : "The \"SPACEDB\" pool-database signature was not found at its start; the "
                      + "database may be damaged.",
            },
            Members = new[] { new VolumeMember(partition.SourceName, partition.Start, partition.Length, -1, "Pool Member") },
            ParentKey    = partition.ParentKey,
        };
    }

    /// <summary>
    /// Assemble spaces from the members that could be read. A pool is put together from the
    /// copy of its database that was changed last; a pool whose database cannot be read is
    /// listed disk by disk.
    /// </summary>
    public static List<VirtualVolume> Assemble(IReadOnlyList<Member> members, List<string> notes)
    {
        var result = new List<VirtualVolume>();
        // Members are grouped by pool GUID, so disks from different pools are never put together.
        foreach (var byPool in members.GroupBy(m => m.Pool))
        {
            // A disk can be seen from more than one partition when the same members are
            // scanned more than once; only the richest copy of each disk is kept.
            var byDisk = byPool
                .GroupBy(m => m.Disk)
                .Select(g => g.OrderByDescending(m => m.Records.Count).First())
                .ToList();
            // Only disks that hold records can supply the database for the pool.
            var present = byDisk.Where(m => m.Records.Count > 0).ToList();
            if (present.Count == 0)
            {
                // None of the disks found holds a copy of the pool's database; the disks are
                // still listed, so that they are named rather than quietly dropped.
                notes.Add($"Storage Spaces pool {byPool.Key}: none of the {byDisk.Count} disk"
                          + $"{(byDisk.Count == 1 ? "" : "s")} found holds a copy of the pool "
                          + "database.");
                // Every disk of the pool is still listed, so each one is named even though nothing
                // is assembled.
                result.AddRange(byDisk.Select(m => WithoutDatabase(m.Region)));
                continue;
            }
            // The copy with the latest change time is used, and a copy with no readable time sorts
            // last.
            var newest = present.OrderByDescending(m => m.Changed ?? DateTime.MinValue).First();
            try
            {
                // AssemblePool is lazy, so AddRange runs it inside this try, and a FormatException
                // raised during assembly is caught here.
                result.AddRange(AssemblePool(byPool.Key, newest, byDisk, notes));
            }
            catch (FormatException e)
            {
                notes.Add($"Storage Spaces pool {byPool.Key}: {PlainError.For(e)}");
                // When assembly fails, the pool is shown disk by disk instead, and its volumes are
                // not partly listed.
                result.AddRange(byDisk.Select(m => Unreadable(m.Region)));
            }
        }
        return result;
    }

    private static IEnumerable<VirtualVolume> AssemblePool(
        Guid poolGuid, Member database, List<Member> present, List<string> notes)
    {
        // ----------------------------------------------------------------- database -------
        string poolName = "";
        var disks = new Dictionary<int, Guid>();                 // pool disk number -> disk GUID
        var diskRecords = new Dictionary<int, byte[]>();         // pool disk number -> its member record
        var spaces = new List<SpaceInfo>();
        var cachedSpaces = new HashSet<int>();              // spaces that have a cache space
        var unnamedParents = new Dictionary<int, int>();         // cache space id -> parent space id
        var extenders = new List<(int Id, int Space, int Resiliency, int Copies, int Columns, long Interleave)>();
        var slabs = new List<Slab>();
        var measured = new HashSet<int>();                  // spaces whose layout was read
        // Records of every type are read in one pass; the layouts they describe are fixed up only
        // after all of them are known.
        foreach (var record in database.Records)
        {
            var f = new Fields(record.Body);
            switch (record.Type)
            {
                // Type 1 is the pool record; two numbers and 16 bytes come before its name.
                case 1:
                    f.Number();
                    f.Number();
                    f.Skip(16);
                    poolName = f.Name();
                    break;

                // Type 2 maps a pool disk number to its GUID, and its body is kept for Reserved.
                case 2:
                    int diskNumber = (int)f.Number();
                    f.Number();
                    disks[diskNumber] = f.Guid();
                    diskRecords[diskNumber] = record.Body;
                    break;

                // Type 3 is a space. A named space with a plausible layout is read; an unnamed one
                // may be a cache space.
                case 3:
                    int spaceNumber = (int)f.Number();
                    f.Number();
                    Guid guid = f.Guid();
                    string name = f.Name();
                    if (name.Length > 0 && TryLayout(f, spaceNumber, guid, name, out var layout))
                    {
                        spaces.Add(layout);
                        measured.Add(spaceNumber);
                    }
                    else if (name.Length == 0 && CacheParent(record.Body) is { } parent)
                    {
                        // A space with no name is a cache space; its record names the space
                        // it serves.
                        cachedSpaces.Add(parent);
                        unnamedParents[spaceNumber] = parent;
                    }
                    break;

                // Type 6 gives the layout of a cache space, found by its shape in the record.
                case 6:
                    int helperNumber = (int)f.Number();
                    f.Number();
                    f.Guid();
                    if (!f.Failed && HelperLayout(record.Body) is { } helper)
                    {
                        extenders.Add((helperNumber, helper.Space, helper.Resiliency, helper.Copies,
                            helper.Columns, helper.Interleave));
                    }
                    break;

                // Type 4 is a slab run. Its eight numbers are count, space, row, column, copy, a
                // signed value that is not used, disk and slab number.
                case 4:
                    f.Skip(5);
                    long[] values = Enumerable.Range(0, 8).Select(i => f.Number(i == 5)).ToArray();
                    // Negative fields, and counts outside 1 to 65536, drop the run so that the
                    // casts below cannot wrap.
                    if (!f.Failed && values[1] >= 0 && values[2] >= 0 && values[3] >= 0
                        && values[4] >= 0 && values[6] >= 0 && values[7] >= 0
                        && values[0] is >= 1 and <= 65536)
                    {
                        slabs.Add(new Slab((int)values[1], values[2], (int)values[3], (int)values[4],
                            (int)values[6], values[7], values[0]));
                    }
                    break;
            }
        }
        // With no readable space there is nothing to list; only a note is added.
        if (spaces.Count == 0)
        {
            notes.Add($"Storage Spaces pool \"{poolName}\" ({poolGuid}) lists no space this "
                      + "version can read.");
            yield break;
        }

        // A space whose recorded slab size is an extent takes its slab size from its slab
        // runs, or else from the other spaces of the pool; a slab size those other spaces
        // give wins.
        long? belongingSlab = spaces.Where(s => !s.SizeIsExtent).Select(s => (long?)s.SlabSize).FirstOrDefault();
        for (int i = 0; i < spaces.Count; i++)
        {
            if (!spaces[i].SizeIsExtent) continue;
            var distinct = slabs.Where(x => x.Space == spaces[i].Id).Select(x => x.Count).Distinct().ToList();
            // For example, an extent of 1 GiB with every run 4 slabs long gives 256 MiB slabs;
            // otherwise the pool's size or 256 MiB is used.
            long best = distinct.Count == 1 && spaces[i].SlabSize % distinct[0] == 0
                ? spaces[i].SlabSize / distinct[0]
                : belongingSlab ?? DefaultSlab;

            // A slab size taken from a sibling space always overrides the size worked out from the
            // runs.
            if (belongingSlab is long b2 && best != b2) best = b2;
            spaces[i] = spaces[i] with { SlabSize = best, SizeIsExtent = false };
        }

        // This throws if two entries share a disk GUID; Assemble has already kept one member per
        // disk.
        var regionOf = present.ToDictionary(m => m.Disk, m => m.Region);

        // The cache spaces whose parent space is known, with their own layout.
        var helpers = extenders.Where(h => unnamedParents.ContainsKey(h.Space))
            .Select(h => new Helper(h.Id, unnamedParents[h.Space], h.Resiliency, h.Copies, h.Columns,
                h.Interleave)).ToList();
        // Each space is yielded as it is built, so an exception part way through comes out while
        // the caller is enumerating.
        foreach (var space in spaces)
        {
            var spaceSlabs = slabs.Where(s => s.Space == space.Id).ToList();
            var cacheSource = new CacheSource(
                helpers.Where(h => h.Parent == space.Id)
                    .Select(h => (h, slabs.Where(s => s.Space == h.Id).ToList()))
                    .ToList(),
                disks, diskRecords, regionOf);
            yield return Space(poolGuid, poolName, database, space, spaceSlabs, disks,
                               diskRecords, regionOf, cachedSpaces.Contains(space.Id), cacheSource);
        }
    }

    private static VirtualVolume Space(
        Guid poolGuid, string poolName, Member database, SpaceInfo space, List<Slab> slabs,
        Dictionary<int, Guid> disks, Dictionary<int, byte[]> diskRecords,
        Dictionary<Guid, ProbeRegion> regionOf, bool cached, CacheSource cacheSource)
    {
        string layoutName = space.Resiliency switch
        {
            1 => "Simple (No Resiliency)",
            2 => space.Copies == 3 ? "Three-Way Mirror" : "Two-Way Mirror",
            3 => space.Redundancy >= 2 ? "Dual Parity" : "Parity",
            _ => "Unknown Layout",
        };
        var layout = space.Resiliency switch
        {
            1 => space.Columns > 1 ? VolumeLayout.Striped : VolumeLayout.JBOD,
            2 => VolumeLayout.Mirrored,
            3 => VolumeLayout.Raid5,
            _ => VolumeLayout.Other,
        };

        // Disks are taken in the order their slabs first appear, and that order sets the member
        // list and the found counts.
        var diskOrder = slabs.Select(s => s.Disk).Distinct().ToList();
        int needed = diskOrder.Count;
        int found = diskOrder.Count(d => disks.TryGetValue(d, out var g) && regionOf.ContainsKey(g));
        var members = diskOrder.Select(d =>
            disks.TryGetValue(d, out var g) && regionOf.TryGetValue(g, out var region)
                ? new VolumeMember(region.SourceName, region.Start, region.Length, d, $"Pool Disk {d}")
                : new VolumeMember("(missing)", 0, 0, d, $"Pool Disk {d} — Not Found"))
            .ToList();

        var reasons = new List<string>
        {
            $"Pool \"{poolName}\" ({poolGuid}); database read from {database.Region.Describe}"
            + (database.Changed is { } c ? $", last changed {c:yyyy-MM-dd HH:mm} UTC" : "") + ".",
            $"{layoutName}: {space.Columns} column{(space.Columns == 1 ? "" : "s")}, "
            + $"{space.Copies} cop{(space.Copies == 1 ? "y" : "ies")}, "
            + (space.Resiliency == 3 && space.Groups > 1 ? $"{space.Groups} parity groups (Local Reconstruction Codes), " : "")
            + $"{space.Interleave / 1024:N0} KB interleave, {space.SlabSize >> 20:N0} MB slabs, "
            + $"{slabs.Sum(s => s.Count):N0} slab{(slabs.Sum(s => s.Count) == 1 ? "" : "s")} allocated.",
            "Best effort: Microsoft does not publish the Storage Spaces format; this reading of it "
            + "was checked against pools Windows 11 made.",
        };

        string? problem = null;
        ISectorReader? reader = null;
        bool degraded = false;
        string label = $"Storage Space \"{space.Name}\"";
        bool parity = space.Resiliency == 3;
        // Only single and dual parity are supported; any other redundancy is reported rather than
        // read.
        if (parity && space.Redundancy is not 1 and not 2)
        {
            problem = "This parity space's layout is not one this version can read.";
        }
        else if (parity)
        {
            (reader, degraded, problem) = BuildParity(space, slabs, disks, diskRecords, regionOf, label);
        }
        else if (space.Resiliency is not 1 and not 2)
        {
            problem = "This space's layout is not one this version can read.";
        }
        else if (!Agrees(space.Columns, space.Copies, slabs))
        {
            problem = "The slab map does not agree with the space's own layout; it was not put "
                      + "together, rather than risk reading the wrong data.";
        }
        else
        {
            (reader, degraded, problem) = Build(space, slabs, disks, diskRecords, regionOf, label);
        }

        string? cacheNote = null;
        // A cache is looked for when the space has a cache record or a helper whose layout is
        // known.
        if (reader is not null && (cached || cacheSource.Any))
        {
            var (cache, written, cachePath) = cacheSource.Open(space, label);
            if (cache is not null && written is not null)
            {
                // The writes still waiting in the cache are laid over the space.
                if (written.Lines.Count > 0) reader = new CachedSpaceReader(label, reader, cache, written, reader.Length);
                reasons.Add(written.Lines.Count == 0
                    ? "Its write-back cache was read: it holds no writes waiting to be copied into "
                      + "the space."
                    : $"Its write-back cache was read and laid over the space, as Windows reads "
                      + $"it: {VolumeMath.Size(written.HeldBytes)} of writes still waiting there, "
                      + $"in {written.Lines.Count:N0} stretch{(written.Lines.Count == 1 ? "" : "es")}.");
                if (written.DamagedPages > 0)
                {
                    reasons.Add($"{written.DamagedPages:N0} page{(written.DamagedPages == 1 ? "" : "s")} of the write-back cache's index {(written.DamagedPages == 1 ? "is" : "are")} damaged; writes listed there are not applied.");
                    cacheNote = "Part of this space's write-back cache index is damaged; the "
                                + "files written last may be older copies.";
                }
            }
            else
            {
                reasons.Add("Windows keeps a write-back cache for this space, and it could not be "
                            + $"read ({cachePath}). Writes still waiting in it are not applied, so "
                            + "the files written last before the disks were removed may be older "
                            + "copies or have stretches of zeros.");
                cacheNote = space.Resiliency == 3
                    ? "This parity space's write-back cache could not be read, and a parity "
                      + "space keeps much of what was written last there: files written last "
                      + "may be older copies or zeros."
                    : "Writes still in this space's write-back cache are not applied; the files "
                      + "written last may be incomplete.";
            }
        }

        // A problem message replaces every other note; a degraded note adds the cache note after
        // it.
        string note = problem
                      ?? (degraded
                            ? "A pool disk is missing; the space is read from the copies that remain."
                              + (cacheNote is null ? "" : " " + cacheNote)
                            : cacheNote ?? "");

        return new VirtualVolume
        {
            Key          = $"spaces|{poolGuid}|{space.Guid}",
            Technology   = VolumeTechnology.StorageSpaces,
            Layout       = layout,
            Name         = space.Name,
            Title        = $"Storage Space \"{space.Name}\" — {layoutName}, {VolumeMath.Disks(needed)}",
            Detail       = reader is not null
                ? $"{layoutName} · {found} Of {needed} Found{(degraded ? " · Degraded" : "")}"
                : $"{layoutName} · {found} Of {needed} Found · Not Assembled",
            SizeInBytes  = space.Size,
            MembersFound = found,
            MembersNeeded = needed,
            IsDegraded   = degraded && reader is not null,
            Reader       = reader,
            Note         = note,
            ConfidenceReasons = reasons,
            Members      = members,
        };
    }

    private static (ISectorReader? Reader, bool Degraded, string? Problem) Build(
        SpaceInfo space, List<Slab> slabs, Dictionary<int, Guid> disks,
        Dictionary<int, byte[]> diskRecords, Dictionary<Guid, ProbeRegion> regionOf, string label)
    {
        // This is the number of slab rows each column needs; for example, 10 GiB over 2 columns
        // with 256 MiB slabs gives 20 rows.
        long rows = ((space.Size + space.Columns - 1) / space.Columns + space.SlabSize - 1) / space.SlabSize;
        bool degraded = false;
        var zero = new ZeroReader(label);

        ISectorReader? Slice(Slab s)
        {
            if (!disks.TryGetValue(s.Disk, out var guid) || !regionOf.TryGetValue(guid, out var region)) return null;
            long reserved = Reserved(region, diskRecords.GetValueOrDefault(s.Disk));
            // A slab number times the slab size plus the reserved area gives its offset; an
            // overflow, or a slab past the region's end, counts as missing.
            if (!VolumeMath.TryMultiply(s.Number, space.SlabSize, out long at)
                || !VolumeMath.TryAdd(at, reserved, out at)
                || (region.Length > 0 && at + space.SlabSize > region.Length))
            {
                return null;
            }
            return region.Slice(at, space.SlabSize, $"{label}, slab {s.Number} of pool disk {s.Disk}");
        }

        var columns = new List<ISectorReader>();
        for (int column = 0; column < space.Columns; column++)
        {
            var extents = new List<VolumeExtent>();
            for (long row = 0; row < rows; row++)
            {
                // Slab rows count all columns, so column rows step by the column count.
                long slabRow = row * space.Columns;
                var copies = slabs.Where(s => s.Row == slabRow && s.Column == column)
                    .OrderBy(s => s.Copy).ToList();
                ISectorReader? cell;
                if (copies.Count == 0)
                {
                    // A row no slab names at all reads as zeros; a row that other columns fill but
                    // this column lacks is a gap.
                    cell = slabs.Any(s => s.Row == slabRow) ? null : zero;   // a row with no slab at all
                }
                else
                {
                    var readers = copies.Select(Slice).ToList();
                    // A missing copy, or fewer copies than the layout says, makes the space
                    // degraded, though it can still be read.
                    if (readers.Any(c => c is null) || copies.Count < space.Copies) degraded = true;
                    // If every copy of a cell is missing, the whole space fails rather than read
                    // zeros in its place.
                    if (readers.All(c => c is null))
                        return (null, false, space.Resiliency == 1
                            ? VolumeMath.NeedsFound("This simple space",
                                DisksOf(slabs).Count,
                                DisksOf(slabs).Count(d => disks.TryGetValue(d, out var g) && regionOf.ContainsKey(g)))
                              + "; a simple space has no redundancy."
                            : "Every copy of part of this space is on a disk that was not found.");
                    // A single reader is used as it is; two or more are wrapped in a mirror of the
                    // same slab size.
                    cell = readers.Count == 1
                        ? readers[0]!
                        : new MirroredReader($"{label}, slab row {slabRow}", readers, space.SlabSize);
                }
                if (cell is null)
                    return (null, false, "Part of this space has no slab in the pool database; it "
                                        + "was not put together, rather than read a gap as data.");
                extents.Add(new VolumeExtent(row * space.SlabSize, space.SlabSize, cell));
            }
            columns.Add(new ConcatenatedReader($"{label}, column {column + 1}", extents, rows * space.SlabSize));
        }

        ISectorReader reader = space.Columns == 1
            ? columns[0]
            : new StripedReader(label, columns, space.Interleave, rows * space.SlabSize * space.Columns);

        // Columns cover whole slabs, so the reader is cut back to the space's own size.
        if (reader.Length > space.Size) reader = new SlicedSectorReader(reader, 0, space.Size, label);
        // Only a mirror can be degraded; a simple space with a missing slab has already failed.
        return (reader, degraded && space.Copies > 1, null);
    }

    private static List<int> DisksOf(List<Slab> slabs) => slabs.Select(s => s.Disk).Distinct().ToList();

    /// <summary>
    /// Whether the slab map has the shape every space to date has: one slab per row, in
    /// columns and copies by simple arithmetic. A space that does not — a different space
    /// version, a layout fragmented differently — is left unassembled rather than assembled
    /// on an assumption that may not hold for it.
    /// </summary>
    private static bool Agrees(int columns, int copies, List<Slab> slabs)
        => slabs.All(s => s.Column < columns && s.Copy < copies && s.Row % columns == 0 && s.Count == 1);

    private static (ISectorReader? Reader, bool Degraded, string? Problem) BuildParity(
        SpaceInfo space, List<Slab> slabs, Dictionary<int, Guid> disks,
        Dictionary<int, byte[]> diskRecords, Dictionary<Guid, ProbeRegion> regionOf, string label)
    {
        int redundancy = space.Redundancy;
        int columns = space.Columns;
        int groups = space.Groups;
        // For example, 8 columns with 2 groups and dual parity leave 8 - 2 - 1 = 5 data columns.
        int data = columns - groups - (redundancy - 1);
        // Fewer than two data columns, or fewer than the group count, or single parity with more
        // than one group, cannot be read.
        if (data < Math.Max(2, groups) || (redundancy == 1 && groups != 1))
        {
            return (null, false, "The slab map does not agree with the space's own layout; it "
                                + "was not put together, rather than risk reading the wrong data.");
        }
        // Two missing columns of a dual-parity space are rebuilt only where the weights of its
        // second parity are known.
        bool dual = redundancy == 2 && SpacesParity.Weights(columns, groups) is not null;
        var zero = new ZeroReader(label);
        var extents = new List<VolumeExtent>();
        bool degraded = false;
        long slabsAt = 0;
        foreach (var runsOf in slabs.GroupBy(s => s.Row).OrderBy(g => g.Key))
        {
            var runs = runsOf.ToList();
            long row = runsOf.Key;
            long run = runs[0].Count;
            // Runs of a row must come after the previous extent, start on a data-column multiple,
            // have copy 0, a column in range, one shared count and no repeated column.
            if (row < slabsAt || row % data != 0 || runs.Any(s => s.Copy != 0 || s.Column >= columns || s.Count != run)
                || runs.Select(s => s.Column).Distinct().Count() != runs.Count)
            {
                return (null, false, "The slab map does not agree with the space's own layout; it "
                                    + "was not put together, rather than risk reading the wrong data.");
            }
            long stripe;
            // Stripe is the length of each column's run; length is the data it carries, and dataAt
            // is where that data starts in the space.
            if (!VolumeMath.TryMultiply(run, space.SlabSize, out stripe)
                || !VolumeMath.TryMultiply(stripe, data, out long length)
                || !VolumeMath.TryMultiply(row, space.SlabSize, out long dataAt))
            {
                return (null, false, "The slab map does not agree with the space's own layout; it "
                                    + "was not put together, rather than risk reading the wrong data.");
            }
            // A gap between one extent and the next reads as zeros.
            if (row > slabsAt) extents.Add(new VolumeExtent(slabsAt * space.SlabSize, dataAt - slabsAt * space.SlabSize, zero));

            var unit = new ISectorReader?[columns];
            foreach (var s in runs)
            {
                if (!disks.TryGetValue(s.Disk, out var guid) || !regionOf.TryGetValue(guid, out var region)) continue;
                long diskStart = Reserved(region, diskRecords.GetValueOrDefault(s.Disk));
                if (!VolumeMath.TryMultiply(s.Number, space.SlabSize, out long at)
                    || !VolumeMath.TryAdd(at, diskStart, out at))
                    continue;
                // A region of unknown length accepts any slab; otherwise a run that would go past
                // the end counts as missing.
                if (region.Length <= 0 || at + stripe <= region.Length)
                    unit[s.Column] = region.Slice(at, stripe,
                        $"{label}, slabs {s.Number}-{s.Number + run - 1} of pool disk {s.Disk}");
            }
            int absent = unit.Count(m => m is null);
            // Single parity covers one missing column, and dual parity two only when its weights
            // are known.
            if (absent > (dual ? 2 : 1))
            {
                var found = DisksOf(slabs);
                return (null, false, VolumeMath.NeedsFound("This parity space", found.Count,
                    found.Count(d => disks.TryGetValue(d, out var g) && regionOf.ContainsKey(g)))
                    + (redundancy == 1
                       ? "; single parity covers one missing disk."
                         : absent > 2 || dual
                            ? "; dual parity covers two missing disks."
                              : $"; this version rebuilds two missing disks of a dual-parity "
                                + $"space only over 7 to 17 columns: how Windows weights the "
                                + $"second parity over {columns} columns is not known yet."));
            }
            if (absent >= 1) degraded = true;
            extents.Add(new VolumeExtent(dataAt, length,
                new SpacesParityReader($"{label}, extent at row {row}", unit, space.Interleave,
                    groups, redundancy == 2, length)));
            // The next row is expected right after this extent's data; for example, row 0, a run
            // of 4 and 5 data columns give 20.
            slabsAt = row + run * data;
        }
        if (extents.Count == 0) return (null, false, "This space has no slab in the pool database.");
        // Any part of the space past the last extent reads as zeros, up to the space's size.
        if (slabsAt * space.SlabSize < space.Size)
            extents.Add(new VolumeExtent(slabsAt * space.SlabSize, space.Size - slabsAt * space.SlabSize, zero));
        return (new ConcatenatedReader(label, extents, space.Size), degraded, null);
    }

    /// <summary>
    /// The layout of a cache space, found in its record by shape: a resiliency of 1 or 2,
    /// then copies, columns, an interleave exponent, a zero byte and the id of the space it
    /// belongs to.
    /// </summary>
    private static (int Resiliency, int Copies, int Columns, long Interleave, int Space)? HelperLayout(byte[] body)
    {
        // The search starts at byte 20 and tries each offset until the fields there pass every
        // range check.
        for (int at = 20; at + 10 < body.Length; at++)
        {
            int resiliency = body[at];
            if (resiliency is < 1 or > 2) continue;
            var f = new Fields(body[(at + 1)..]);
            f.Number();
            long copies = f.Number();
            f.Number();
            long columns = f.Number();
            int interleaveExponent = f.Byte();
            int zero = f.Byte();
            long space = f.Number();
            if (f.Failed || copies is < 1 or > 3 || columns is < 1 or > 64
                || interleaveExponent is < 12 or > 30 || zero != 0
                || space is <= 0 or > int.MaxValue)
            {
                continue;
            }
            // The interleave is stored as a power of two; for example, an exponent of 16 gives 64
            // KiB.
            return (resiliency, (int)copies, (int)columns, 1L << interleaveExponent, (int)space);
        }
        return null;
    }

    /// <summary>
    /// Where the slabs of a pool disk start. The disk's member record holds the size of the
    /// open disk followed by another count-prefixed number; what the partition has beyond
    /// that number, when it is a whole number of megabytes, is the space reserved in front
    /// of the slabs. Otherwise the default is assumed.
    /// </summary>
    internal static long Reserved(ProbeRegion region, byte[]? diskRecord)
    {
        // The size of the opened disk, not of the partition, is what the member record is matched
        // against.
        long open = region.Reader.Length;
        if (diskRecord is null || open <= 0 || region.Length <= 0)
            return DefaultReserved;
        // The record is searched for any count-prefixed number equal to that size, followed by
        // another count-prefixed number.
        for (int i = 0; i + 2 < diskRecord.Length; i++)
        {
            int count = diskRecord[i];
            if (count is < 1 or > 8 || i + 1 + count >= diskRecord.Length) continue;
            long size = 0;
            for (int k = 0; k < count; k++) size = size << 8 | diskRecord[i + 1 + k];
            if (size != open) continue;
            int who = diskRecord[i + 1 + count];
            if (who is < 1 or > 8 || i + 2 + count + who > diskRecord.Length) continue;
            long identifier = 0;
            for (int k = 0; k < who; k++) identifier = identifier << 8 | diskRecord[i + 2 + count + k];
            long reserved = region.Length - identifier;
            // The reserved area must be at least 1 MiB and a whole number of MiB; otherwise the
            // search goes on, and 512 MiB is used at the end.
            if (identifier > 0 && reserved >= 0x10_0000 && reserved % 0x10_0000 == 0)
                return reserved;
        }
        return DefaultReserved;
    }

    private static bool TryLayout(Fields f, int id, Guid guid, string name, out SpaceInfo space)
    {
        space = null!;
        f.Skip(4);
        // Only records with a 2 at this place carry a layout this reader knows.
        if (f.Byte() != 2) return false;
        long size = f.Number();
        f.Number();
        int layout = f.Byte();
        // Layout 2 means the slab size field holds an extent, which is fixed up later from the
        // slab runs.
        if (layout is not (1 or 2)) return false;
        long slabSize = f.Number();
        f.Skip(6);
        int resiliency = f.Byte();
        int redundancy = (int)f.Number();
        int copies = (int)f.Number();
        long groups = f.Number();
        int columns = (int)f.Number();
        int interleaveExponent = f.Byte();
        bool plausible = !f.Failed && size > 0
            && resiliency is >= 1 and <= 3 && copies is >= 1 and <= 3
            && columns is >= 1 and <= 64 && groups is >= 0 and <= 64
            && interleaveExponent is >= 12 and <= 30
            && slabSize is >= 0x10_0000 and <= 0x1_0000_0000 && (slabSize & slabSize - 1) == 0;
        if (!plausible) return false;

        space = new SpaceInfo(id, guid, name, size, resiliency, redundancy, copies, columns,
                              1L << interleaveExponent, slabSize, layout == 2,
                              Math.Max(1, (int)groups));
        return true;
    }

    /// <summary>
    /// The parent of a cache space: a number with a one-byte width in front of it, just before
    /// the four zero bytes that end its record.
    /// </summary>
    private static int? CacheParent(byte[] body)
    {
        int last = body.Length - 4;
        // The record must end in four zero bytes and have at least two bytes in front of them.
        if (last < 2 || body.AsSpan(last).IndexOfAnyExcept((byte)0) >= 0) return null;
        // The narrowest width that matches its own prefix byte wins, so a one-byte parent is tried
        // first.
        for (int width = 1; width <= 4 && last - width - 1 >= 0; width++)
        {
            if (body[last - width - 1] != width) continue;
            long value = 0;
            for (int i = last - width; i < last; i++) value = value << 8 | body[i];
            // A 4-byte value of 0x80000000 or more becomes negative when cast.
            return (int)value;
        }
        return null;
    }

    internal sealed record Member(
        ProbeRegion Region, Guid Pool, Guid Disk, DateTime? Changed, IReadOnlyList<Record> Records);

    internal sealed record Record(int Number, int Type, byte[] Body);

    private sealed record SpaceInfo(
        int Id, Guid Guid, string Name, long Size, int Resiliency, int Redundancy,
        int Copies, int Columns, long Interleave, long SlabSize, bool SizeIsExtent = false,
        int Groups = 1);

    /// <summary>One run of slabs: where in its disk's slab store it sits, and where it belongs.</summary>
    private sealed record Slab(int Space, long Row, int Column, int Copy, int Disk, long Number,
                               long Count = 1);

    /// <summary>One cache space: the space it serves and its own layout.</summary>
    private sealed record Helper(int Id, int Parent, int Resiliency, int Copies, int Columns,
                                 long Interleave);

    /// <summary>
    /// The cache spaces of one space, tried in turn until one yields a readable write-back
    /// cache.
    /// </summary>
    private sealed class CacheSource
    {
        public CacheSource(List<(Helper Helper, List<Slab> Slabs)> helpers,
            Dictionary<int, Guid> disks, Dictionary<int, byte[]> diskRecords,
            Dictionary<Guid, ProbeRegion> regionOf)
        {
            _helpers     = helpers;
            _disks       = disks;
            _diskRecords = diskRecords;
            _regionOf    = regionOf;
        }

        private readonly List<(Helper Helper, List<Slab> Slabs)> _helpers;
        private readonly Dictionary<int, Guid> _disks;
        private readonly Dictionary<int, byte[]> _diskRecords;
        private readonly Dictionary<Guid, ProbeRegion> _regionOf;

        public bool Any => _helpers.Count > 0;

        public (ISectorReader? Cache, SpacesWriteCache? Written, string Problem) Open(
            SpaceInfo parent, string label)
        {
            // A missing helper gives one message, and a helper with no header found gives another;
            // any more specific failure replaces it.
            var worst = _helpers.Count == 0
                ? "its cache space is not in the pool database"
                : "no cache header was found";
            foreach (var (helper, slabs) in _helpers)
            {
                // Cache helpers with no slabs, a parity layout or an irregular slab map are
                // skipped.
                if (slabs.Count == 0 || helper.Resiliency is not (1 or 2)
                    || !Agrees(helper.Columns, helper.Copies, slabs)) continue;
                // The cache size is the highest slab row found, rounded up to whole rows.
                long rows = slabs.Max(s => s.Row) / helper.Columns + 1;
                var space = new SpaceInfo(helper.Id, Guid.Empty, "",
                    rows * helper.Columns * parent.SlabSize, helper.Resiliency, helper.Copies - 1,
                    helper.Copies, helper.Columns, helper.Interleave, parent.SlabSize);
                var (cache, _, problem) = Build(space, slabs, _disks, _diskRecords, _regionOf,
                    label + ", write-back cache");
                if (cache is null) { worst = problem ?? worst; continue; }

                // A cache header may name a length beyond the slabs found; the cache is then
                // built again at that length, rounded up to whole rows, up to 64 GiB.
                long lengthOf = SpacesWriteCache.Span(cache.Read(0, StorageSpaces.DatabaseAt));
                long step = helper.Columns * parent.SlabSize;
                // The cache is rebuilt only if the header asks for more than was found and for no
                // more than 64 GiB.
                if (lengthOf > cache.Length && lengthOf <= 68_719_476_736L)
                {
                    (cache, _, problem) = Build(
                        space with { Size = (lengthOf + step - 1) / step * step },
                        slabs, _disks, _diskRecords, _regionOf, label + ", write-back cache");
                    if (cache is null) { worst = problem ?? worst; continue; }
                }
                var written = SpacesWriteCache.Read(cache, parent.Size,
                    out string? cacheProblem);
                if (written is not null) return (cache, written, "");
                // A missing header does not replace a more specific failure from an earlier
                // helper.
                if (cacheProblem != "no cache header") worst = cacheProblem ?? worst;
            }
            return (null, null, worst);
        }
    }

    private sealed class Fields
    {
        private byte[] bytes;
        private int at;

        public Fields(byte[] data) => bytes = data;

        public bool Failed { get; private set; }

        public void Skip(int count)
        {
            // Going past the end marks the fields as failed and pins the position at the end, so
            // every later read also fails.
            if (at + count > bytes.Length) { Failed = true; at = bytes.Length; return; }
            at += count;
        }

        /// <summary>A byte, or <c>0</c> at or past the end (the caller checks <see cref="Failed"/>).</summary>
        public int Byte()
        {
            if (at >= bytes.Length) { Failed = true; return 0; }
            return bytes[at++];
        }

        /// <summary>
        /// A number with a one-byte length in front of it, most significant byte first; a
        /// signed one is sign-extended.
        /// </summary>
        public long Number(bool signed = false)
        {
            int length = Byte();
            // A length over 8 or past the end fails; a length of zero gives 0 without failing.
            if (length > 8 || at + length > bytes.Length) { Failed = true; at = bytes.Length; return 0; }
            long value = 0;
            for (int i = 0; i < length; i++) value = value << 8 | bytes[at + i];
            // For example, a 1-byte 0xFF becomes 255 - 256 = -1; an 8-byte value is already
            // signed.
            if (signed && length is > 0 and < 8 && (bytes[at] & 0x80) != 0)
                value -= 1L << 8 * length;
            at += length;
            return value;
        }

        /// <summary>A big-endian GUID.</summary>
        public System.Guid Guid()
        {
            if (at + 16 > bytes.Length) { Failed = true; at = bytes.Length; return System.Guid.Empty; }
            var value = new System.Guid(bytes.AsSpan(at, 16), bigEndian: true);
            at += 16;
            return value;
        }

        public string Name()
        {
            // The name is a count of UTF-16 units, big-endian, and a short body fails without
            // throwing.
            int count = VolumeMath.U16Be(bytes, at);
            if (at + 2 + count * 2 > bytes.Length) { Failed = true; at = bytes.Length; return ""; }
            string value = System.Text.Encoding.BigEndianUnicode.GetString(bytes, at + 2, count * 2)
                                   .TrimEnd('\0');
            at += 2 + count * 2;
            return value;
        }
    }

    /// <summary>Zeros, for the stretches of a space that no slab backs.</summary>
    private sealed class ZeroReader(string label) : ISectorReader
    {
        public int SectorSize => 512;
        /// <summary>
        /// The reader reports no end, so it can back a gap of any length.
        /// </summary>
        public long Length => long.MaxValue;
        public string DevicePath => label;
        /// <summary>
        /// Every read returns a new zeroed array, and a count of zero or less returns an empty one.
        /// </summary>
        public byte[] Read(long offset, int count) => count <= 0 ? Array.Empty<byte>() : new byte[count];
    }
}
