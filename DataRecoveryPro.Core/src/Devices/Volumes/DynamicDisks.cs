/*
 * Recognises Windows dynamic (LDM) disks and rebuilds their volumes as readable virtual volumes.
 * Probe runs on one disk region at a time: it tries PRIVHEAD locations and, from the header that
 * passes, follows the TOC block to the VMDB header and decodes its VBLK records into an
 * LdmDatabase of components, partitions, disks and volumes. Assemble is called afterwards with the
 * probed disks. It groups them by disk-group GUID and takes the database with the highest
 * committed sequence. It then builds a sector reader per volume by stacking striped, parity,
 * concatenated, mirrored and sliced readers over slices of the member disks.
 */
namespace DataRecoveryPro.Core.Devices.Volumes;

/// <summary>
/// Logical Disk Manager — the "dynamic disk" format of desktop Windows.
/// The header (PRIVHEAD) sits in the last sector of the table's LDM metadata
/// partition or at a fixed early offset of the disk; from it the database
/// copies, TOC block, VBLK records, components and partitions are found.
/// </summary>
internal static class DynamicDisks
{
    /// <summary>
    /// Caps how many record slots ReadVmdb walks; every slot counts, including those that do not
    /// start with VBLK.
    /// </summary>
    private const int MaxRecords = 65_536;
    /// <summary>
    /// Upper bound on the bytes of one VMDB region copied into memory, whatever the header or
    /// config size claims.
    /// </summary>
    private const int MaxDatabaseBytes = 8 * 1024 * 1024;

    /// <summary>
    /// Look for a PRIVHEAD at the places a dynamic disk keeps one, for both
    /// 512-byte and 4 KiB sectors.
    /// </summary>
    public static LdmDisk? Probe(
        ProbeRegion  whole,
        Diagnosis.PartitionTable.Result table,
        List<string> notes)
    {
        // Each candidate is a byte offset to read the header from, the sector size to assume for
        // the disk, and the byte start of the metadata partition (0 when the location is not tied
        // to a partition). The list is tried in order and the first header that parses wins.
        List<(long sector, int size, long partitionStart)> candidates = [];

        // Partitions typed as dynamic-disk data mark the disk even when no metadata partition is
        // listed.
        bool marked = table.Partitions.Any(p => p.MemberKind == Diagnosis.PartitionMemberKind.DynamicDisk);
        Diagnosis.PartitionEntry? metadataPartition = table.Partitions.FirstOrDefault(p =>
            p.MemberKind == Diagnosis.PartitionMemberKind.DynamicDiskMetadata);
        // Any reported sector size of 4096 or more is treated as 4096, anything smaller as 512.
        int wholeSectorSize = whole.Reader.SectorSize >= 4096 ? 4096 : 512;

        // Distinct drops the repeat when the disk sector size is already 512 or 4096. Example: a
        // metadata partition at byte 1,048,576 of length 1,048,576 on 512-byte sectors yields
        // candidates at 2,096,640 (512) and 2,093,056 (4096).
        if (metadataPartition is not null && metadataPartition.LengthBytes > 0)
        {
            // The PRIVHEAD copy sits in the last sector of the metadata partition.
            foreach (int size in new[] { wholeSectorSize, 512, 4096 }.Distinct())
                candidates.Add((metadataPartition.StartOffset + metadataPartition.LengthBytes - size,
                                size,
                                metadataPartition.StartOffset));
        }

        // Also reached when the table lists no metadata partition at all, so a bare disk still
        // gets the fixed early offsets tried.
        if (marked || metadataPartition is null)
        {
            // Some tables describe an LDM disk with a private-area type this
            // project does not name. The 512-byte location comes first, then
            // the 4 KiB one. Both remain guarded by the PRIVHEAD magic.
            candidates.Add((3072, 512, 0));
            // 3072 and 24576 are both six sectors in, for 512- and 4096-byte sectors; the 4 KiB
            // spot is added only when the disk itself reports large sectors.
            if (wholeSectorSize == 4096)
                candidates.Add((24576, 4096, 0));
        }

        // The end-of-disk copy is tried only for disks the table marks and that are larger than 1
        // MiB.
        if (marked && whole.Length > 1024 * 1024)
            candidates.Add((whole.Length - 512, 512, 0));

        foreach (var (privheadSector, privheadSize, metadataStart) in candidates)
        {
            // A metadata partition shorter than the assumed sector size produces a negative
            // offset, which is skipped rather than read.
            if (privheadSector < 0) continue;
            // Only 512 bytes are read even for a 4 KiB candidate; every field ParsePrivhead uses
            // lies within them.
            var ph = whole.Read(privheadSector, 512);
            if (ph.Length < 512 || VolumeMath.Ascii(ph, 0, 8) != "PRIVHEAD") continue;
            // ParsePrivhead rejects only a bad version, a missing disk GUID or bad ranges; a
            // header whose database will not read still yields a disk, so the search stops there.
            var disk = ParsePrivhead(whole, ph, privheadSize, metadataStart, notes);
            if (disk is not null) return disk;
        }

        // The note is added only when the table gave a reason to expect LDM; an unmarked disk
        // fails silently.
        if (marked || metadataPartition is not null)
            notes.Add(whole.Describe + " is marked as a dynamic disk, but no readable PRIVHEAD was found on it.");
        return null;
    }

    private static LdmDisk? ParsePrivhead(
        ProbeRegion      whole,
        byte[]           ph,
        int              sectorSize,
        long             metadataStart,
        List<string>     notes)
    {
        // Fields are big-endian; a value other than 2 at byte 12 rejects this candidate.
        if (VolumeMath.U16Be(ph, 12) != 2) return null;
        // NormalizeGuid returns an empty string for anything that is not a GUID, so the check
        // below rejects a header without a usable disk GUID. The group GUID is not required.
        string diskGuid  = NormalizeGuid(VolumeMath.Ascii(ph, 48, 64));
        string groupGuid = NormalizeGuid(VolumeMath.Ascii(ph, 176, 64));
        string groupName = VolumeMath.Ascii(ph, 240, 32);
        long logicalStart  = VolumeMath.AsLong(VolumeMath.U64Be(ph, 283));
        long logicalSize   = VolumeMath.AsLong(VolumeMath.U64Be(ph, 291));
        long configStart   = VolumeMath.AsLong(VolumeMath.U64Be(ph, 299));
        long sizeSectors   = VolumeMath.AsLong(VolumeMath.U64Be(ph, 307));
        // The disk GUID is what later ties database disk records to probed disks, so a header
        // without one is useless.
        if (diskGuid.Length == 0 || logicalStart < 0 || logicalSize <= 0 || configStart < 0)
            return null;
        // A config size of zero, negative, or above 1,048,576 sectors falls back to 2048 sectors
        // rather than rejecting the header.
        if (sizeSectors <= 0 || sizeSectors > 1024 * 1024) sizeSectors = 2048;

        // The products are discarded; this only rejects sector numbers whose byte offsets would
        // overflow a long.
        if (!VolumeMath.TryMultiply(logicalStart, sectorSize, out _) ||
            !VolumeMath.TryMultiply(configStart, sectorSize, out _))
            return null;

        LdmDatabase? database = null;

        // The database start is tried as an absolute sector, relative to the
        // metadata partition, and at the partition start itself.
        foreach (long metadataBase in new[] { configStart, metadataStart / sectorSize + configStart, metadataStart / sectorSize }.Distinct())
        {
            database = ReadDatabase(whole, metadataBase, sizeSectors, sectorSize);
            if (database is not null) break;
        }

        if (database is null)
        {
            notes.Add("The LDM database on " + whole.Describe +
                      " would not read; its volumes come from another disk of the group, if any.");
        }
        // The disk is returned even without a database, so Assemble can still pair it with a
        // database read from another member of its group.
        return new LdmDisk(whole, diskGuid, groupGuid, groupName,
                           logicalStart, logicalSize, sectorSize, database);
    }

    /// <summary>
    /// The TOC block can sit just after the start of the region or two or
    /// three sectors from its end; the first copy that carries the magic and
    /// leads to a readable database is used.
    /// </summary>
    private static LdmDatabase? ReadDatabase(
        ProbeRegion whole, long baseSector, long configSize, int sectorSize)
    {
        // Sector positions relative to the config start; the two near-end ones go non-positive for
        // tiny regions and are skipped below.
        long[] candidates = { 1, 2, configSize - 3, configSize - 2 };
        foreach (long relative in candidates)
        {
            if (relative <= 0) continue;
            // Both the sector addition and the conversion to bytes are overflow-checked; a failing
            // candidate is skipped, not fatal.
            if (!VolumeMath.TryAdd(baseSector, relative, out long at) ||
                !VolumeMath.TryMultiply(at, sectorSize, out long byteAt))
                continue;
            var toc = whole.Read(byteAt, 512);
            if (toc.Length < 512 || VolumeMath.Ascii(toc, 0, 8) != "TOCBLOCK") continue;

            // The TOC holds two 34-byte entries starting at byte 36; only those named config are
            // followed.
            for (int i = 0; i < 2; i++)
            {
                int entry = 36 + i * 34;
                if (VolumeMath.Ascii(toc, entry, 8) != "config") continue;
                // Start and size are sectors relative to baseSector, read as big-endian 64-bit
                // values 10 and 18 bytes into the entry.
                long bitmapStart = VolumeMath.AsLong(VolumeMath.U64Be(toc, entry + 10));
                long bitmapSize  = VolumeMath.AsLong(VolumeMath.U64Be(toc, entry + 18));
                // The config area must begin inside the region; its size is clipped below.
                // Example: region 2048, start 17, size 4000 reads 2031 sectors.
                if (bitmapStart <= 0 || bitmapStart >= configSize || bitmapSize <= 0) continue;
                var db = ReadVmdb(whole, baseSector + bitmapStart,
                    Math.Min(bitmapSize, configSize - bitmapStart), sectorSize);
                if (db is not null) return db;
            }
        }
        return null;
    }

    private static LdmDatabase? ReadVmdb(
        ProbeRegion whole, long vmdbSector, long sizeSectors, int sectorSize)
    {
        if (!VolumeMath.TryMultiply(vmdbSector, sectorSize, out long at))
            return null;
        var head0 = whole.Read(at, 512);
        if (head0.Length < 512 || VolumeMath.Ascii(head0, 0, 4) != "VMDB") return null;

        uint seq = VolumeMath.U32Be(head0, 4);
        // The record size is capped at 65,536 before the checks, then must be a power of two of at
        // least 64; the bit test clears the lowest set bit and is zero only for powers of two.
        int  recordSize = (int)Math.Min(VolumeMath.U32Be(head0, 8), 65_536u);
        long firstRecord = VolumeMath.U32Be(head0, 12);
        if (VolumeMath.U16Be(head0, 18) != 4 || recordSize < 64 || (recordSize & (recordSize - 1)) != 0)
            return null;
        // The first record must sit on a record boundary, so the loop below steps cleanly through
        // whole slots.
        if (firstRecord < 0 || firstRecord % recordSize != 0) return null;

        // The last record number bounds how much of the region is read.
        long length = Math.Min(
            seq * recordSize + recordSize,
            Math.Min(sizeSectors * sectorSize, MaxDatabaseBytes));
        if (length <= firstRecord) return null;
        // A fresh array is zero-filled, so a chunk that reads short leaves zeros, which fail the
        // VBLK magic and are skipped.
        var image = new byte[length];
        int readable = 0;
        const int chunk = 64 * 1024;
        // Reading in 64 KiB chunks lets one bad area lose only its chunk; readable counts chunks
        // that returned any bytes.
        for (long base0 = 0; base0 < length; base0 += chunk)
        {
            int n = (int)Math.Min(chunk, length - base0);
            var data = whole.Read(at + base0, n);
            data.CopyTo(image, base0);
            if (data.Length > 0) readable++;
        }
        if (readable == 0) return null;   // declared but nothing came back

        // The committed sequence at byte 117 is what Assemble uses to choose the newest copy
        // within a group.
        var db = new LdmDatabase
        {
            CommittedSequence = VolumeMath.U64Be(head0, 117),
            GroupName         = VolumeMath.Ascii(head0, 22, 31),
        };
        // Records that span several slots are collected per segment number, with pieces kept in
        // order of their piece number until all have arrived.
        var splits = new Dictionary<uint, SortedDictionary<int, byte[]>>();
        int count = 0;
        // count advances on every slot, so MaxRecords bounds the loop even when most slots are
        // empty.
        for (long rec = firstRecord; rec + recordSize <= image.Length && count < MaxRecords;
             rec += recordSize, count++)
        {
            var r = image.AsSpan((int)rec, recordSize);
            if (VolumeMath.Ascii(r, 0, 4) != "VBLK") continue;
            uint seg = VolumeMath.U32Be(r, 8);
            int  number   = VolumeMath.U16Be(r, 12);
            int  total    = VolumeMath.U16Be(r, 14);
            // A piece count of zero is skipped without being counted as unparsed.
            if (total == 0) continue;

            if (total == 1) { ParseRecord(r, db); continue; }
            // More than 16 pieces, or a piece number outside the declared count, marks the record
            // unparsed.
            if (total > 16 || number >= total) { db.Unparsed++; continue; }

            if (!splits.TryGetValue(seg, out var pieces))
            {
                // Once more than 4096 segments are pending, pieces of any new segment are counted
                // unparsed instead of stored.
                if (splits.Count > 4096) { db.Unparsed++; continue; }
                splits[seg] = pieces = new SortedDictionary<int, byte[]>();
            }
            // A repeated piece number replaces the earlier copy, so it cannot push the count past
            // total.
            pieces[number] = r.ToArray();
            // Piece numbers are below total and keys are distinct, so reaching total means every
            // piece from 0 up is present.
            if (pieces.Count != total) continue;

            // The first piece keeps its own header, so ParseRecord can read flags and type there;
            // later pieces drop their 16-byte headers before being appended.
            var joined = new List<byte>(pieces[0]);
            for (int k = 1; k < total; k++) joined.AddRange(pieces[k].Skip(16));
            ParseRecord(joined.ToArray(), db);
            splits.Remove(seg);
        }
        // Each segment still incomplete when the scan ends adds one to the unparsed count.
        db.Unparsed += splits.Count;
        return db;
    }

    private static void ParseRecord(ReadOnlySpan<byte> record, LdmDatabase db)
    {
        // Byte 18 carries flags that switch optional fields on, and byte 19 the record type;
        // shorter input reads as type 0 and falls into the default branch.
        byte flags  = record.Length > 19 ? record[18] : (byte)0;
        byte type   = record.Length > 19 ? record[19] : (byte)0;
        // Fields from byte 24 on are read in sequence; a failed read makes the record's Ok check
        // drop it instead of adding a half-read entry.
        var  cur    = new Cursor(record.ToArray(), 24);
        try
        {
            switch (type)
            {
                case 0x32: // Component
                {
                    long id = cur.Number();
                    string name = cur.Text();
                    cur.Text();                       // volume
                    int kind = cur.Byte();            // 1 = striped, 3 = RAID-5
                    cur.Skip(4);
                    cur.Number();                     // children
                    cur.Skip(16);                     // GUIDs
                    long stripe = cur.Number();
                    cur.Skip(1);
                    long rawLength = 0, volumeSectors = 0;
                    // Flag 0x10 adds two trailing numbers to a component record; without it both
                    // stay 0.
                    if ((flags & 0x10) != 0) { rawLength = cur.Number(); volumeSectors = cur.Number(); }
                    if (!cur.Ok) return;
                    db.Components.Add(new LdmComponent(id, name, kind, stripe, rawLength, volumeSectors));
                    break;
                }
                case 0x33: // Partition
                {
                    long id = cur.Number();
                    string name = cur.Text();
                    // Start and volume offset are fixed 8-byte values, while size, parent and disk
                    // id use the length-prefixed form.
                    cur.Skip(12);
                    long start = cur.U64();
                    long vstart = cur.U64();
                    long size = cur.Number();
                    long parent = cur.Number();
                    long diskId = cur.Number();
                    // Flag 0x08 adds one more number after the disk id; without it the value is 0.
                    long extra = (flags & 0x08) != 0 ? cur.Number() : 0;
                    if (!cur.Ok) return;
                    db.Partitions.Add(new LdmPartition(id, name, start, vstart, size, parent, diskId, extra));
                    break;
                }
                case 0x34: // Disk (GUID as text)
                {
                    long id = cur.Number();
                    string name = cur.Text();
                    string guid = cur.Text();
                    if (!cur.Ok) return;
                    // A GUID text that does not parse becomes empty and can never match a probed
                    // disk, since probing rejects disks without a GUID.
                    db.Disks.Add(new LdmDiskRecord(id, name, NormalizeGuid(guid)));
                    break;
                }
                case 0x44: // Disk (big-endian GUID member)
                {
                    long id = cur.Number();
                    string name = cur.Text();
                    byte[] guid = cur.Bytes(16);
                    if (!cur.Ok) return;
                    // The 16 raw bytes are rendered as hex in stored order, without the byte
                    // swapping of .NET's Guid layout.
                    db.Disks.Add(new LdmDiskRecord(id, name, GuidFromBigEndian(guid)));
                    break;
                }
                case 0x51: // Volume
                {
                    long id = cur.Number();
                    string name = cur.Text();
                    string guid = cur.Text();
                    cur.Text();                       // partition type GUID text
                    cur.Skip(21);
                    cur.Number();                     // children
                    cur.Skip(16);                     // GUIDs
                    long size = cur.Number();
                    cur.Skip(4);
                    cur.Byte();
                    byte[] layoutGuid = cur.Bytes(16);
                    if (!cur.Ok) return;
                    db.Volumes.Add(new LdmVolume(id, name, guid, size,
                                                 GuidFromBigEndian(layoutGuid)));
                    break;
                }
                // Disk-group records are skipped without adding to the unparsed count.
                case 0x35:   // Disk Group records carry nothing needed here
                case 0x45:
                    break;
                default:
                    db.Unparsed++;
                    break;
            }
        }
        catch (IndexOutOfRangeException) { db.Unparsed++; }
    }

    /// <summary>
    /// GUIDs arrive in one of two byte orders. The text form is the
    /// lower-case GUID that matches between a disk's PRIVHEAD and its
    /// database record.
    /// </summary>
    internal static string NormalizeGuid(string text)
    {
        // Braces and surrounding whitespace are removed and the text is lower-cased, then checked
        // against the hyphenated 8-4-4-4-12 form; anything else yields an empty string.
        string t = text.Trim().Trim('{', '}').ToLowerInvariant();
        return Guid.TryParseExact(t, "D", out _) ? t : "";
    }

    internal static string GuidFromBigEndian(byte[] raw)
    {
        string h = VolumeMath.Hex(raw);
        // Splits the hex string into the 8-4-4-4-12 groups of the hyphenated form.
        return $"{h[..8]}-{h[8..12]}-{h[12..16]}-{h[16..20]}-{h[20..]}";
    }

    // ---- Assembly ----

    public static List<VirtualVolume> Assemble(IReadOnlyList<LdmDisk> disks)
    {
        var volumes = new List<VirtualVolume>();
        // A group key that matches across disks pools their databases; disks in different groups
        // never share one.
        foreach (var group in disks.GroupBy(d => d.GroupGuid))
        {
            var withDb = group.Where(d => d.Database is not null).ToList();
            if (withDb.Count == 0)
            {
                // A group without any readable database: say so once per disk
                // rather than inventing volumes out of table rows.
                foreach (var disk in group)
                    volumes.Add(Unreadable(disk));
                continue;
            }

            // Highest committed sequence wins.
            var newest = withDb.OrderByDescending(d => d.Database!.CommittedSequence).First();
            var db = newest.Database!;
            // When two probed regions report the same disk GUID, the first one is used as that
            // member.
            var byGuid = group.GroupBy(d => d.DiskGuid).ToDictionary(g => g.Key, g => g.First());

            // At most 1024 volumes per group are built.
            foreach (var volume in db.Volumes.Take(1024))
            {
                try
                {
                    // One volume that fails with these exception types is logged and skipped, so
                    // the rest of the group still assembles.
                    volumes.Add(AssembleVolume(volume, db, byGuid, newest, group.Count(), withDb.Count));
                }
                catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or OverflowException)
                {
                    Diagnostics.AuditLog.Warning("volumes", $"Dynamic volume \"{volume.Name}\" could not be assembled: {ex.Message}");
                }
            }
        }
        return volumes;
    }

    private static VirtualVolume Unreadable(LdmDisk disk) => new()
    {
        Key        = "ldm-disk|" + disk.DiskGuid,
        Technology = VolumeTechnology.DynamicDisk,
        Layout     = VolumeLayout.Other,
        Name       = disk.GroupName,
        Title      = "Dynamic Disk On " + disk.Region.Describe,
        Detail     = "Database Unreadable · Not Assembled",
        SizeInBytes = VolumeMath.TryMultiply(disk.LogicalDiskSize, disk.SectorSize, out long diskBytes) ? diskBytes : 0,
        MembersFound = 1,
        Note        = "This disk's LDM database could not be read, and no other disk of its group was found to read it from.",
        ConfidenceReasons = [$"PRIVHEAD for disk {disk.DiskGuid} in group \"{disk.GroupName}\"."],
        Members     = [new VolumeMember(disk.Region.SourceName, 0, disk.Region.Length, -1, "Dynamic Disk")],
    };

    private static VirtualVolume AssembleVolume(
        LdmVolume volume, LdmDatabase db,
        Dictionary<string, LdmDisk> byGuid, LdmDisk source,
        int disksFound, int databases)
    {
        // Components are tied to a volume by parent id, capped at 32 per volume.
        var comps = db.Components.Where(c => c.ParentId == volume.Id).Take(32).ToList();
        // Duplicate disk ids in the database keep their first record.
        var diskRecords = db.Disks.GroupBy(d => d.Id).ToDictionary(g => g.Key, g => g.First());
        int sectorSize = source.SectorSize;
        string label = "ldm:" + volume.Name;

        // Resolves a database disk id to a probed disk through the disk record's GUID; null means
        // that member was not found.
        LdmDisk? DiskOf(long diskId) =>
            diskRecords.TryGetValue(diskId, out var rec) && byGuid.TryGetValue(rec.Guid, out var d) ? d : null;

        var needed = new HashSet<long>();
        var parts = new Dictionary<long, List<LdmPartition>>();
        foreach (var comp in comps)
        {
            var members = db.Partitions.Where(p => p.ParentId == comp.Id).Take(256).ToList();
            parts[comp.Id] = members;
            foreach (var p in members) needed.Add(p.DiskId);
        }
        // total counts distinct disks referenced by any partition of the volume, and found how
        // many of them were probed.
        int total = needed.Count;
        int found = needed.Count(id => DiskOf(id) is not null);

        // One member entry per found disk, covering the whole region rather than just the
        // partition used.
        var memberList = needed.Select(id => (id, DiskOf(id), DiskRecord: diskRecords.GetValueOrDefault(id)))
                               .Where(m => m.Item2 is not null).ToList()
                         .Select(m => new VolumeMember(m.Item2!.Region.SourceName, 0, m.Item2.Region.Length, -1,
                                                       (m.DiskRecord?.Name ?? "Disk") + " (Dynamic)"))
                         .ToList();

        // More than one component means mirror copies; a single component takes its layout from
        // its kind, and none gives Other.
        VolumeLayout layout = comps.Count > 1 ? VolumeLayout.Mirrored
                            : comps.Count == 0 ? VolumeLayout.Other
                            : comps[0].Type switch
                            {
                                1 => VolumeLayout.Striped,
                                3 => VolumeLayout.Raid5,
                                // Kind 2 is a plain component: the spanned and
                                // simple volumes of desktop Windows. Two or more
                                // data partitions in one component is how its
                                // logical members show.
                                _ => parts[comps[0].Id].Count > 1 ? VolumeLayout.Spanned : VolumeLayout.Simple,
                            };

        string kindName = layout switch
        {
            VolumeLayout.Striped  => "Striped (RAID-0)",
            VolumeLayout.Mirrored => "Mirrored (RAID-1)",
            VolumeLayout.Raid5    => "RAID-5",
            VolumeLayout.Spanned  => "Spanned",
            VolumeLayout.Simple   => "Simple",
            _                     => "Unknown Layout",
        };

        // Records which database copy was used and how many disks in the group had a readable one.
        var reasons = new List<string>
        {
            $"LDM database of disk group \"{(db.GroupName.Length > 0 ? db.GroupName : source.GroupName)}\" " +
            $"(committed sequence {db.CommittedSequence}) " +
            $"from {source.Region.Describe}; {databases} of {disksFound} " +
            $"{(disksFound == 1 ? "disk" : "disks")} found had a readable copy.",
        };
        if (db.Unparsed > 0)
            reasons.Add(db.Unparsed == 1
                ? "1 database record was not understood and was skipped."
                : $"{db.Unparsed} database records were not understood and were skipped.");

        bool degraded = false;
        string? refusal = null;
        ISectorReader? reader = null;
        long size = 0;

        if (comps.Count == 0) refusal = "The database lists this volume without any component.";

        // Each component is a logical disk: a concatenation of its own
        // physical partitions (a mirror of mirrors nests the same way).
        var compReaders = comps.Select((ISectorReader? Reader, long Length) (comp) =>
        {
            var members = parts[comp.Id];
            if (members.Count == 0)
            {
                refusal ??= "A component of the volume has no partitions in the database.";
                return (Reader: null, Length: 0L);
            }

            ISectorReader? MemberReader(LdmPartition p)
            {
                var d = DiskOf(p.DiskId);
                if (d is null) return null;
                // Member byte offset is (disk logical start + partition start) times that disk's
                // sector size. Example: 63 + 2048 sectors at 512 bytes gives byte 1,080,832.
                if (!VolumeMath.TryAdd(d.LogicalDiskStart, p.Start, out long diskByte) ||
                    !VolumeMath.TryMultiply(diskByte, d.SectorSize, out long memberByte) ||
                    !VolumeMath.TryMultiply(p.Size, d.SectorSize, out long memberLength))
                    return null;
                return d.Region.Slice(memberByte, memberLength, label + " " + p.Name);
            }

            if (comp.Type is 1 or 3)
            {
                // Stripe columns are ordered by partition index; two partitions with one index
                // would make the column order ambiguous.
                var sorted = members.OrderBy(p => p.Index).ToList();
                if (sorted.Select(p => p.Index).Distinct().Count() != sorted.Count)
                {
                    refusal ??= "Two partitions claim the same stripe column.";
                    return (Reader: null, Length: 0L);
                }
                // The stripe must convert to between 1 byte and 1 GiB.
                if (!VolumeMath.TryMultiply(comp.StripeSectors, sectorSize, out long stripe) ||
                    stripe <= 0 || stripe > 1024L * 1024 * 1024)
                {
                    refusal ??= "The stripe size in the database is not credible.";
                    return (Reader: null, Length: 0L);
                }
                if (!VolumeMath.TryMultiply(sorted.Min(p => p.Size), sectorSize, out long unitByteSize))
                {
                    refusal ??= "A partition record's size is not credible.";
                    return (Reader: null, Length: 0L);
                }
                // Each column contributes only whole stripes of the smallest member. Example:
                // 1,000,000 sectors of 512 bytes with a 128-sector stripe gives 512,000,000 /
                // 65,536 = 7812 stripes, so 511,967,232 bytes.
                long unit = unitByteSize / stripe * stripe;
                var sourcesByColumn = sorted.Select(MemberReader).ToList();
                int missingColumns = sourcesByColumn.Count(r => r is null);

                if (comp.Type == 1)
                {
                    // A striped set has no redundancy, so any missing column leaves it
                    // unassembled, without a refusal message.
                    if (missingColumns > 0) return (null, 0);
                    if (!VolumeMath.TryMultiply(unit, sorted.Count, out long stripedLength)) return (null, 0);
                    return (new StripedReader(label, sourcesByColumn!, stripe, stripedLength), stripedLength);
                }

                // RAID-5: any single missing column is recoverable from parity.
                if (sorted.Count < 3)
                {
                    refusal ??= "A RAID-5 volume needs at least three columns.";
                    return (Reader: null, Length: 0L);
                }
                // With one column missing the volume is still readable but marked degraded; two or
                // more missing leave it unassembled.
                if (missingColumns > 1) return (null, 0);
                if (missingColumns == 1) degraded = true;
                // One column's worth per stripe row holds parity, so the data length is unit times
                // (columns - 1).
                if (!VolumeMath.TryMultiply(unit, sorted.Count - 1, out long parityLength)) return (null, 0);
                return (new ParityReader(label, sourcesByColumn!, stripe,
                                         ParityLayout.LeftAsymmetric, 1, parityLength), parityLength);
            }

            // Plain components: concatenation, with an all-or-nothing rule for
            // spanned sets (a missing member leaves its range unreadable).
            var ordered = members.OrderBy(p => p.VolumeOffset).ToList();
            var extents = new List<VolumeExtent>();
            long componentLength = 0;
            foreach (var p in ordered)
            {
                if (!VolumeMath.TryMultiply(p.VolumeOffset, sectorSize, out long logical) ||
                    !VolumeMath.TryMultiply(p.Size, sectorSize, out long extentLength) ||
                    !VolumeMath.TryAdd(logical, extentLength, out long end))
                {
                    refusal ??= "A partition record's offsets are not credible.";
                    return (Reader: null, Length: 0L);
                }
                extents.Add(new VolumeExtent(logical, extentLength, MemberReader(p), 0));
                componentLength = Math.Max(componentLength, end);
            }
            // A component with no extent readable gives no reader; with only some readable it is
            // degraded and the missing ranges read as unreadable.
            if (extents.All(e => e.Source is null)) return (null, 0);
            if (extents.Any(e => e.Source is null)) degraded = true;
            // A single extent starting at byte 0 is returned directly, with no concatenation
            // layer.
            if (extents.Count == 1 && extents[0].LogicalStart == 0)
                return (extents[0].Source, componentLength);
            return (new ConcatenatedReader(label, extents, componentLength), componentLength);
        }).ToList();

        if (refusal is null)
        {
            var usable = compReaders.Where(b => b.Reader is not null).ToList();
            // With one component its reader and length are used as-is, even when the reader is
            // null.
            if (comps.Count == 1)
            {
                (reader, size) = compReaders[0];
            }
            else if (usable.Count > 0)
            {
                // Mirror copies are read up to the shortest usable copy; fewer usable copies than
                // components marks the volume degraded.
                size = usable.Min(b => b.Length);
                if (usable.Count < compReaders.Count) degraded = true;
                reader = new MirroredReader(label, usable.Select(b => b.Reader!).ToList(), size);
            }
        }
        // Any refusal discards a reader built before it was recorded.
        if (refusal is not null) reader = null;

        // The volume record's own size caps what the components provide.
        if (VolumeMath.TryMultiply(volume.Size, sectorSize, out long volBytes) && volBytes > 0)
        {
            // Components longer than the volume record are cut back to it. Example: components of
            // 2,147,483,648 bytes against 4,000,000 sectors of 512 bytes are sliced to
            // 2,048,000,000. When there is no reader, the volume record's size is reported
            // instead.
            if (reader is not null && volBytes < size)
            {
                reader = new Sanitization.SlicedSectorReader(reader, 0, volBytes, label);
                size = volBytes;
            }
            else if (reader is null) size = volBytes;
        }

        // Note priority: a refusal first, then a needs/found message when nothing was assembled,
        // then the degraded wording, else empty.
        string note = refusal ?? (reader is null
            ? VolumeMath.NeedsFound(kindName, total, found) + "."
            : degraded
                ? (layout == VolumeLayout.Spanned
                    ? "A disk of this spanned volume is missing; its part of the volume reads as unreadable."
                    : "A member is missing; the volume is read from the redundancy that remains.")
                : "");

        // The key combines group GUID, volume id and name, so volumes with the same name in
        // different groups stay distinct.
        return new VirtualVolume
        {
            Key          = $"ldm|{source.GroupGuid}|{volume.Id}|{volume.Name}",
            Technology   = VolumeTechnology.DynamicDisk,
            Layout       = layout,
            Name         = volume.Name,
            Title        = $"Dynamic Volume \"{volume.Name}\" — {kindName}, {VolumeMath.Disks(total)}",
            Detail       = $"{kindName} · {found} Of {total} Found{(degraded && reader is not null ? " · Degraded" : "")}{(reader is null ? " · Not Assembled" : "")}",
            SizeInBytes  = size,
            MembersFound = found,
            MembersNeeded= total,
            IsDegraded   = degraded && reader is not null,
            Reader       = reader,
            Note         = note,
            ConfidenceReasons = reasons,
            Members      = memberList,
        };
    }

    /// <summary>
    /// Bounds-checked reader over the decoded database bytes. Every failed
    /// read flags the cursor; callers check <see cref="Ok"/> once per
    /// record and discard the rest.
    /// </summary>
    private sealed class Cursor
    {
        /// <summary>
        /// Once Ok turns false every later read fails at once and returns a default value, so one
        /// check after a record's reads covers all of them.
        /// </summary>
        private readonly byte[] _d;
        private int _pos;

        public Cursor(byte[] data, int position) { _d = data; _pos = position; Ok = true; }
        public bool Ok { get; private set; }

        public long Number()
        {
            // Numbers are a one-byte width of 1 to 8 followed by that many big-endian bytes.
            // Example: bytes 02 01 00 give 256.
            int width = Byte();
            if (!Ok || width < 1 || width > 8 || _pos + width > _d.Length) { Ok = false; return 0; }
            long value = 0;
            for (int i = 0; i < width; i++) value = (value << 8) | _d[_pos + i];
            _pos += width;
            // Only a full 8-byte value with its top bit set comes out negative, and it is refused.
            if (value < 0) Ok = false;
            return value;
        }

        public string Text()
        {
            // Text is a one-byte length followed by that many ASCII bytes, so it can hold at most
            // 255 characters.
            int length = Byte();
            if (!Ok || _pos + length > _d.Length) { Ok = false; return ""; }
            string s = VolumeMath.Ascii(_d, _pos, length);
            _pos += length;
            return s;
        }

        public int Byte() { if (!Ok || _pos >= _d.Length) { Ok = false; return 0; } return _d[_pos++]; }
        public long U64()
        {
            if (!Ok || _pos + 8 > _d.Length) { Ok = false; return 0; }
            long v = VolumeMath.AsLong(VolumeMath.U64Be(_d, _pos));
            _pos += 8;
            if (v < 0) Ok = false;
            return v;
        }
        public byte[] Bytes(int count)
        {
            // On failure a zeroed array of the requested size is returned, so callers never get
            // null before checking Ok.
            if (!Ok || _pos + count > _d.Length) { Ok = false; return new byte[count]; }
            var result = _d.AsSpan(_pos, count).ToArray();
            _pos += count;
            return result;
        }
        public void Skip(int count)
        {
            if (!Ok || _pos + count > _d.Length) { Ok = false; return; }
            _pos += count;
        }
    }
}
