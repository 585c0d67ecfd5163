/*
 * Finds LVM2 physical volumes from their on-disk labels, reads each one's current volume-group
 * metadata text, and turns the logical volumes it describes into virtual volumes with readers
 * mapped onto the devices. ProbeLabel produces an LvmPhysicalVolume for each labelled region.
 * Assemble then picks one reading per PV UUID and collects metadata through ReadMetadata, ReadRing
 * and Parse. It keeps the best copy per volume group and hands that copy to a VgContext, which
 * resolves logical volumes recursively through shared Build state. PVs whose group metadata never
 * turns up are still listed as unassembled single-member volumes.
 */
using System.Text;
using System.Text.RegularExpressions;
using DataRecoveryPro.Core.Sanitization;

namespace DataRecoveryPro.Core.Devices.Volumes;

internal static class Lvm2
{
    /// <summary>CRC-32 with the polynomial 0xEDB88320 and seed 0xF597A6CF, using a 16-entry table, four bits at a time.</summary>
    internal static uint Crc(ReadOnlySpan<byte> data)
    {
        uint[] nibbles = [0x00000000, 0x1DB71064, 0x3B6E20C8, 0x26D930AC, 0x76DC4190, 0x6B6B51F4, 0x4DB26158,
            0x5005713C, 0xEDB88320, 0xF00F9344, 0xD6D6A3E8, 0xCB61B38C, 0x9B64C2B0, 0x86D3D2D4, 0xA00AE278, 0xBDBDF21C];
        // Each byte is folded in by two four-bit table steps, low nibble first, starting from the
        // non-standard seed and with no final inversion, so the result is compared with the stored
        // checksum as-is.
        uint crc = 0xF597A6CFu;
        foreach (byte b in data)
        {
            crc ^= b;
            crc = (crc >> 4) ^ nibbles[crc & 0xF];
            crc = (crc >> 4) ^ nibbles[crc & 0xF];
        }
        return crc;
    }

    /// <summary>
    /// Magic expected at bytes 4 to 19 of a metadata area header; ReadMetadata compares it as
    /// ASCII.
    /// </summary>
    private const string MdaMagic = " LVM2 x[5A%r0N*>";
    /// <summary>
    /// Limits that keep hostile or corrupt metadata bounded: the text size read, the segments per
    /// volume, stripes or mirror images per segment, the nesting depth of volumes built on volumes,
    /// and the total BuildLv calls for one volume.
    /// </summary>
    private const int MaxMetadataBytes = 16 * 1024 * 1024;
    private const int MaxSegments = 4096;
    private const int MaxStripes = 128;
    private const int MaxDepth = 8;
    private const int MaxBuildSteps = 10_000;

    public static LvmPhysicalVolume? ProbeLabel(ProbeRegion region)
    {
        // Only the first four 512-byte sectors are searched for the label; a short read that lacks
        // even one full sector gives no PV.
        byte[] head = region.Read(0, 2048);
        if (head.Length < 512) return null;
        for (int s = 0; s < 4 && (s + 1) * 512 <= head.Length; s++)
        {
            ReadOnlySpan<byte> sector = head.AsSpan(s * 512, 512);
            if (VolumeMath.Ascii(sector, 0, 8) != "LABELONE") continue;
            // The label records its own sector number at offset 8, so a copy found in sector s
            // must say s; a stray copy at the wrong position is skipped.
            if ((long)VolumeMath.U64Le(sector, 8) != s) continue;
            if (VolumeMath.Ascii(sector, 24, 8) != "LVM2 001") continue;

            // The PV header offset must leave room inside the 512-byte sector for the 32-byte
            // UUID, the 8-byte device size and the location lists. For example, an offset of 32
            // puts the UUID at 32..63, the size at 64..71 and the lists from 72.
            int off = (int)VolumeMath.U32Le(sector, 20);
            if (off < 32 || off > 456) continue;
            string uuid = Encoding.ASCII.GetString(sector.Slice(off, 32));
            // A UUID that is not purely letters and digits means this is not a real label, so the
            // next sector is tried.
            if (!uuid.All(char.IsAsciiLetterOrDigit)) continue;

            long deviceSize = VolumeMath.AsLong(VolumeMath.U64Le(sector, off + 32));
            int pos = off + 40;
            // Both lists are read from the same running position: the data-area list, including
            // its zero terminator, is consumed first, so the metadata-area list starts right after
            // it.
            var dataAreas = ReadLocations(sector, ref pos);
            var metaAreas = ReadLocations(sector, ref pos);
            // The first data area's offset is kept as a fallback data start for when the metadata
            // gives no usable pe_start.
            long dataOffset = dataAreas.Count > 0 ? dataAreas[0].Offset : 0;
            // A negative device size is clamped to zero.
            return new LvmPhysicalVolume(uuid, Math.Max(0, deviceSize), dataOffset, metaAreas, region);
        }
        return null;
    }

    /// <summary>Reads a zero-terminated list of 16-byte (offset,size) locations from a sector.</summary>
    private static List<(long Offset, long Size)> ReadLocations(ReadOnlySpan<byte> sector, ref int pos)
    {
        var list = new List<(long, long)>();
        // At most eight entries are read, and never past the end of the sector.
        for (int i = 0; i < 8 && pos + 16 <= sector.Length; i++)
        {
            long offset = VolumeMath.AsLong(VolumeMath.U64Le(sector, pos));
            long size = VolumeMath.AsLong(VolumeMath.U64Le(sector, pos + 8));
            // The position advances before the terminator check, so the caller's position ends
            // past the terminator and the next list begins there.
            pos += 16;
            if (offset == 0) break; // the zero terminator
            // Entries with a negative offset or size are dropped, but reading continues to the
            // next entry.
            if (offset > 0 && size >= 0) list.Add((offset, size));
        }
        return list;
    }

    public static List<LvmMetadata> ReadMetadata(LvmPhysicalVolume pv, List<string> notes)
    {
        var found = new List<LvmMetadata>();

        foreach ((long areaOffset, long areaSize) in pv.MetadataAreas)
        {
            // Each metadata area begins with a 512-byte header. It must carry the magic and
            // version 1, or the area is ignored.
            byte[] header = pv.Region.Read(areaOffset, 512);
            if (header.Length < 512 ||
                Encoding.ASCII.GetString(header, 4, 16) != MdaMagic ||
                VolumeMath.U32Le(header, 20) != 1) continue;

            long mdaSize = VolumeMath.AsLong(VolumeMath.U64Le(header, 32));
            // For example, a header recording 0 for an area listed as 1 MiB uses 1 MiB. If both
            // are under 1024, the area is skipped.
            if (mdaSize < 1024) mdaSize = areaSize; // an unusable recorded size falls back to the area's own
            if (mdaSize < 1024) continue;

            // Up to four raw locations; the first unignored one is the current metadata
            for (int i = 0; i < 4; i++)
            {
                // Each raw location is a 24-byte record starting at byte 40: offset, size,
                // checksum at +16 and flags at +20.
                int p = 40 + i * 24;
                long locOffset = VolumeMath.AsLong(VolumeMath.U64Le(header, p));
                long locSize = VolumeMath.AsLong(VolumeMath.U64Le(header, p + 8));
                uint flags = VolumeMath.U32Le(header, p + 20);
                uint recordedCrc = VolumeMath.U32Le(header, p + 16);
                if (locOffset == 0) break; // the zero terminator

                // Flag bit 0 marks a location to be ignored, so the next record is tried instead.
                bool ignored = (flags & 1) != 0;
                if (ignored) continue;
                // The text must lie past the area header and start inside the area, and its size
                // must be positive and at most 16 MiB; otherwise this area gives no metadata.
                if (locOffset < 512 || locOffset >= mdaSize || locSize <= 0 || locSize > MaxMetadataBytes)
                    break;

                byte[]? text = ReadRing(pv.Region, areaOffset, mdaSize, locOffset, (int)locSize);
                if (text is null) break;

                // A checksum mismatch does not reject the text; it is parsed anyway, and the
                // result is recorded on the metadata so Assemble can prefer a matching copy.
                bool crcOk = Crc(text) == recordedCrc;
                LvmMetadata? meta = Parse(text, crcOk, pv);
                if (meta is null)
                {
                    // The failure is reported in the notes instead of being thrown, so the other
                    // areas and PVs still get read.
                    notes.Add($"LVM metadata on {pv.Region.Describe} would not parse{(crcOk ? "" : " (its checksum does not match either)")}.");
                    break;
                }
                found.Add(meta);
                break; // only the current copy; older ones are history
            }
        }
        return found;
    }

    /// <summary>Reads a metadata record that may wrap around the ring, continuing past the area's 512-byte header.</summary>
    private static byte[]? ReadRing(ProbeRegion region, long areaOffset, long mdaSize, long locOffset, int size)
    {
        // An offset that overflows when added to the area start gives no text.
        if (!VolumeMath.TryAdd(areaOffset, locOffset, out long abs)) return null;
        // Text that ends within the area is read in one piece, and a short read yields null.
        if (locOffset + size <= mdaSize)
        {
            var whole = region.Read(abs, size);
            return whole.Length == size ? whole : null;
        }
        // Wrapped text is read in two parts: from its offset to the end of the area, then from
        // just past the header. Example: with a 1048576-byte area, offset 1048000 and size 1000,
        // it reads 576 bytes at the end, then 424 bytes starting at areaOffset + 512.
        int firstPart = (int)(mdaSize - locOffset);
        int secondPart = size - firstPart;
        // The wrapped remainder cannot exceed the ring space after the header.
        if (secondPart > mdaSize - 512) return null;
        var first = region.Read(abs, firstPart);
        var second = region.Read(areaOffset + 512, secondPart);
        if (first.Length != firstPart || second.Length != secondPart) return null;
        var joined = new byte[first.Length + second.Length];
        first.CopyTo(joined, 0);
        second.CopyTo(joined, first.Length);
        return joined;
    }

    /// <summary>Takes the volume group from the first top-level section that has the metadata's shape.</summary>
    internal static LvmMetadata? Parse(byte[] text, bool checksumOk, LvmPhysicalVolume from)
    {
        // The text is cut at its first zero byte, if any, before decoding it as UTF-8.
        int nul = Array.IndexOf(text, (byte)0);
        string document = Encoding.UTF8.GetString(text, 0, nul < 0 ? text.Length : nul);
        var config = LvmConfig.Parse(document);
        // Text that LvmConfig cannot parse yields null, which ReadMetadata reports as a note.
        if (config is null) return null;

        foreach ((string name, LvmSection section) in config.Sections())
        {
            // A top-level section counts as the volume group if it has a physical_volumes
            // subsection or an extent_size number. Other top-level entries, such as ones without
            // either, are passed over.
            if (section.Section("physical_volumes") is null && section.Number("extent_size") is null) continue;
            // The group id falls back to the section name, and the sequence number falls back to
            // 0.
            string id = section.String("id") ?? name;
            long seqNo = section.Number("seqno") ?? 0;
            return new LvmMetadata(name, id, seqNo, checksumOk, section, from);
        }
        return null;
    }

    public static List<VirtualVolume> Assemble(IReadOnlyList<LvmPhysicalVolume> labels, List<string> notes)
    {
        var volumes = new List<VirtualVolume>();

        // A PV named twice (seen through two layers) resolves to the deeper, then the smaller, reading.
        var byUuid = labels
            .GroupBy(p => p.Uuid, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(
                g => g.Key,
                g => g.OrderByDescending(p => p.Region.Depth).ThenBy(p => p.Region.Length > 0 ? p.Region.Length : long.MaxValue).First(),
                StringComparer.OrdinalIgnoreCase);

        // Metadata is read once per chosen PV. Each group usually has a copy on several PVs, and
        // all of them are gathered here.
        var allMetadata = byUuid.Values.SelectMany(pv => ReadMetadata(pv, notes)).ToList();
        var claimed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Each volume group's newest copy, preferring one whose checksum matches.
        foreach (var group in allMetadata.GroupBy(c => c.VgId))
        {
            // Checksum-valid copies sort ahead of invalid ones, then the highest seqno wins.
            // Example: a bad-checksum copy at seqno 7 loses to a good one at seqno 5.
            var meta = group.OrderByDescending(c => c.ChecksumOk).ThenByDescending(c => c.SeqNo).First();
            // The number of copies read for the group is passed on and shown in the confidence
            // reasons.
            var ctx = new VgContext(meta, byUuid, group.Count());
            // Every PV the chosen metadata names is claimed, whether or not it was found, so it is
            // not also listed below as an orphan.
            foreach (string pv in ctx.PvUuids) claimed.Add(pv);
            // BuildVolumes is lazy, so the volumes are actually built while AddRange enumerates
            // them. That keeps build exceptions inside this try, where they become a note for the
            // group.
            try { volumes.AddRange(ctx.BuildVolumes()); }
            catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or OverflowException or KeyNotFoundException)
            {
                notes.Add($"Volume group \"{meta.VgName}\" could not be assembled: {Diagnostics.PlainError.For(ex)}");
            }
        }

        // A physical volume whose group's metadata is nowhere to be found
        foreach (LvmPhysicalVolume pv in byUuid.Values.Where(p => !claimed.Contains(p.Uuid)))
        {
            // An unclaimed PV is listed on its own with its device size and no reader.
            volumes.Add(new VirtualVolume
            {
                Key = "lvm-pv|" + pv.Uuid,
                Technology = VolumeTechnology.LinuxLvm,
                Layout = VolumeLayout.Other,
                Name = pv.Uuid,
                Title = "LVM Physical Volume On " + pv.Region.Describe,
                Detail = "Volume Group Metadata Not Found · Not Assembled",
                SizeInBytes = pv.DeviceSize,
                MembersFound = 1,
                Note = "This is an LVM physical volume, but no copy of its volume group's metadata was found on it or on any other device attached. Attach the group's other disks so its layout can be read.",
                ConfidenceReasons = [$"LVM2 label with PV UUID {pv.Uuid}."],
                Members = [new VolumeMember(pv.Region.SourceName, pv.Region.Start, pv.Region.Length, -1, "Physical Volume")],
                ParentKey = pv.Region.ParentKey,
            });
        }
        return volumes;
    }

    /// <summary>
    /// Removes the dashes from a metadata PV id so it can be looked up against the label UUIDs,
    /// which ProbeLabel only accepts as letters and digits.
    /// </summary>
    private static string Bare(string id) => id.Replace("-", "", StringComparison.Ordinal);

    /// <summary>
    /// One volume group, resolved against the physical volumes found for it.
    /// </summary>
    private sealed class VgContext
    {
        private readonly LvmMetadata _meta;
        /// <summary>
        /// Keyed by the PV's section name in the metadata. Each value holds its dash-free id, the
        /// byte offset where its extents begin, and the matching device, or null if none was found.
        /// </summary>
        private readonly Dictionary<string, (string Bare, long DataStart, LvmPhysicalVolume? Found)> _pvs =
            new(StringComparer.Ordinal);
        /// <summary>
        /// Logical volume sections keyed by name, as segments and areas refer to them.
        /// </summary>
        private readonly Dictionary<string, LvmSection> _lvs = new(StringComparer.Ordinal);
        /// <summary>
        /// The extent size in bytes. It is 0 when the metadata's value is missing, not positive, or
        /// above 2^32 sectors, and 0 stops any volume from being assembled.
        /// </summary>
        private readonly long _extentBytes;
        private readonly int _copies;

        public VgContext(LvmMetadata meta,
            Dictionary<string, LvmPhysicalVolume> found, int copies)
        {
            _meta = meta;
            _copies = copies;
            // extent_size is counted in 512-byte sectors, so 8192 gives 4194304 bytes (4 MiB).
            _extentBytes = meta.Vg.Number("extent_size") is > 0 and var e && e <= 1L << 32 ? e * 512 : 0;

            foreach ((string name, LvmSection pvSection) in meta.Vg.Section("physical_volumes")?.Sections() ?? [])
            {
                string bare = Bare(pvSection.String("id") ?? "");
                long pe = pvSection.Number("pe_start") ?? -1;
                // The found-PV dictionary compares keys ignoring case, so the bare id matches a
                // label UUID regardless of letter case.
                found.TryGetValue(bare, out LvmPhysicalVolume? fromDevice);
                // pe_start is in sectors and becomes bytes if it is non-negative and cannot
                // overflow. Otherwise the label's data area offset is used, or 0 if the PV was not
                // found.
                long dataStart = pe is >= 0 and <= long.MaxValue / 512
                    ? pe * 512
                    : fromDevice?.DataAreaOffset ?? 0;
                _pvs[name] = (bare, dataStart, fromDevice);
            }

            foreach ((string name, LvmSection lv) in meta.Vg.Section("logical_volumes")?.Sections() ?? [])
                _lvs[name] = lv;
        }

        public IEnumerable<string> PvUuids => _pvs.Values.Select(p => p.Bare);

        public IEnumerable<VirtualVolume> BuildVolumes()
        {
            // A snapshot segment names its copy-on-write store; that volume is listed as a snapshot.
            var cowStores = new HashSet<string>(StringComparer.Ordinal);
            // Cow stores are collected from every logical volume before any volume is built, so a
            // store is recognised even when its snapshot is not visible.
            foreach (LvmSection lv in _lvs.Values)
                foreach (var (_, seg) in Segments(lv))
                    if (seg.String("type") == "snapshot" && seg.String("cow_store") is { } cow)
                        cowStores.Add(cow);

            // Visible LVs only
            foreach ((string name, LvmSection lv) in _lvs)
            {
                // Only volumes whose status list contains VISIBLE are produced; hidden sub-volumes
                // are reached only through the volumes that use them.
                if (!lv.HasFlag("status", "VISIBLE")) continue;
                yield return BuildVolume(name, lv, cowStores.Contains(name));
            }
        }

        private VirtualVolume BuildVolume(string name, LvmSection lv, bool isCowStore)
        {
            string fullName = _meta.VgName + "/" + name;
            string key = "lvm|" + _meta.VgId + "|" + (lv.String("id") ?? name);
            var pvNames = new HashSet<string>(StringComparer.Ordinal);
            // The PVs counted here come from every name the volume's segments mention, followed
            // through the volumes it rests on; they are not limited to the areas BuildLv maps.
            CollectPvs(name, pvNames, 0, new HashSet<string>(StringComparer.Ordinal));
            int foundCount = pvNames.Count(p => _pvs[p].Found is not null);

            List<string> reasons =
            [
                $"LVM2 metadata for volume group \"{_meta.VgName}\" (seqno {_meta.SeqNo}) from {_meta.From.Region.Describe}; {_copies} {(_copies == 1 ? "copy" : "copies")} read.",
            ];
            if (!_meta.ChecksumOk) reasons.Add("The metadata's checksum does not match; it parsed cleanly and was used.");

            var segments = Segments(lv).ToList();
            VolumeLayout layout = LayoutOf(segments);
            // A cow store is reported as a snapshot whatever its own segments say.
            if (isCowStore) layout = VolumeLayout.Snapshot;
            string layoutName = LayoutName(layout, segments);

            var members = pvNames
                .Select(p => _pvs[p])
                .Where(p => p.Found is not null)
                .Select(p => new VolumeMember(p.Found!.Region.SourceName, p.Found.Region.Start, p.Found.Region.Length, -1, "PV " + p.Bare.Substring(0, 6)))
                .ToList();

            // One Build object is shared by the whole recursive assembly of this volume, so a
            // problem found in any nested volume stops all of it.
            var build = new Build();
            ISectorReader? reader = null;
            long size = 0;
            string note;
            if (isCowStore)
                note = "This is a snapshot's copy-on-write store: it holds the blocks that changed, not a file system. Scan the origin volume.";
            else if (_extentBytes == 0)
                note = "The volume group's extent size is missing or not credible.";
            else
            {
                reader = BuildLv(name, 0, build, out size);
                // An unsupported reason, from any depth, discards even a partly built reader and
                // becomes the note.
                if (build.Unsupported is { } unsupported)
                {
                    reader = null;
                    note = unsupported;
                }
                else if (reader is null)
                    note = VolumeMath.NeedsFound(layoutName, pvNames.Count, foundCount) + ".";
                else if (build.Missing.Count > 0)
                    note = $"{pvNames.Count - foundCount} of its {VolumeMath.Disks(pvNames.Count).ToLowerInvariant()} not found; " +
                           "the parts of the volume on them read as unreadable.";
                else
                    note = "";
            }
            // Without a reader, the size is the one the segments claim, as computed by SizeOf.
            if (reader is null) size = SizeOf(segments);

            return new VirtualVolume
            {
                Key = key,
                Technology = VolumeTechnology.LinuxLvm,
                Layout = layout,
                Name = fullName,
                Title = $"LVM Volume \"{fullName}\" — {layoutName}, {VolumeMath.Disks(pvNames.Count)}",
                Detail = reader is not null
                    ? $"{layoutName} · {foundCount} Of {pvNames.Count} Found{(build.Missing.Count > 0 ? " · Incomplete" : "")}"
                    : $"{layoutName} · {foundCount} Of {pvNames.Count} Found · Not Assembled",
                SizeInBytes = size,
                MembersFound = foundCount,
                MembersNeeded = pvNames.Count,
                IsDegraded = build.Degraded,
                Reader = reader,
                Note = note,
                ConfidenceReasons = reasons,
                Members = members,
                ParentKey = members.Count > 0
                    ? pvNames.Select(p => _pvs[p].Found?.Region.ParentKey).FirstOrDefault(k => k is not null)
                    : null,
            };
        }

        /// <summary>The size the segments claim, for a volume that could not be assembled.</summary>
        private long SizeOf(List<(string Key, LvmSection Seg)> segments)
        {
            // The claimed size is the furthest segment end times the extent size. Example:
            // segments 0+100 and 100+50 with 4 MiB extents give 150 × 4194304 = 629145600 bytes.
            long extents = 0;
            foreach (var (_, seg) in segments)
            {
                long start = seg.Number("start_extent") ?? 0;
                long count = seg.Number("extent_count") ?? 0;
                // Segments with negative or overflowing numbers are skipped, and an overflowing
                // product gives 0.
                if (start >= 0 && count >= 0 && start <= long.MaxValue - count)
                    extents = Math.Max(extents, start + count);
            }
            return VolumeMath.TryMultiply(extents, _extentBytes, out long bytes) ? bytes : 0;
        }

        /// <summary>
        /// Segments are the subsections whose names start with "segment", taken in section order
        /// and capped at MaxSegments.
        /// </summary>
        private static IEnumerable<(string Key, LvmSection Seg)> Segments(LvmSection lv)
            => lv.Sections()
                .Where(s => s.Key.StartsWith("segment", StringComparison.Ordinal))
                .Take(MaxSegments)
                .Select(s => (s.Key, s.Value));

        private ISectorReader? BuildLv(string name, int depth, Build build, out long length)
        {
            length = 0;
            // The step count is shared across the whole recursion, so wide fan-out is bounded even
            // where depth stays small.
            if (++build.Steps > MaxBuildSteps)
            {
                build.Unsupported ??= "The volume's metadata is too intricate to map.";
                return null;
            }
            // Building holds the volumes on the current recursion path, so a volume reached again
            // while it is still being built is reported as a loop.
            if (depth > MaxDepth || !build.Building.Add(name))
            {
                build.Unsupported ??= "The volume's metadata refers to itself in a loop.";
                return null;
            }
            try
            {
                if (!_lvs.TryGetValue(name, out LvmSection? lv))
                {
                    build.Unsupported ??= "The metadata names a volume \"" + name + "\" it does not describe.";
                    return null;
                }

                var extents = new List<VolumeExtent>();
                foreach (var (_, seg) in Segments(lv))
                {
                    long start = seg.Number("start_extent") ?? -1;
                    long count = seg.Number("extent_count") ?? -1;
                    // Each segment's start and length are given in extents and turned into bytes
                    // with overflow checks; a zero-length segment is also rejected.
                    if (start < 0 || count <= 0 ||
                        !VolumeMath.TryMultiply(start, _extentBytes, out long startBytes) ||
                        !VolumeMath.TryMultiply(count, _extentBytes, out long bytes) ||
                        !VolumeMath.TryAdd(startBytes, bytes, out long end))
                    {
                        build.Unsupported ??= "A segment's extents are not credible.";
                        return null;
                    }
                    ISectorReader? source = BuildSegment(seg, count, bytes, depth, build);
                    // An unsupported reason recorded anywhere below aborts this volume too.
                    if (build.Unsupported is not null) return null;
                    // A segment whose source is null is still kept, so its range reads as
                    // unreadable inside the concatenation instead of shifting later data.
                    extents.Add(new VolumeExtent(startBytes, bytes, source, 0));
                    // The volume length is the furthest segment end, not the sum of the lengths,
                    // so gaps between segments count toward it.
                    length = Math.Max(length, end);
                }

                // A volume with no segments, or with no readable segment, has no reader.
                if (extents.Count == 0 || extents.All(e => e.Source is null)) return null;
                // A single segment starting at byte 0 is returned directly, without a
                // concatenating wrapper.
                if (extents.Count == 1 && extents[0].LogicalStart == 0 && extents[0].Source is { } only) return only;
                return new ConcatenatedReader("lvm:" + _meta.VgName + "/" + name, extents, length);
            }
            finally
            {
                // The name is removed on every exit, so another area may reuse the same volume
                // later without being taken for a loop.
                build.Building.Remove(name);
            }
        }

        private ISectorReader? BuildSegment(LvmSection seg, long count, long bytes, int depth, Build build)
        {
            // A segment without a type is treated as striped.
            string type = seg.String("type") ?? "striped";
            switch (type)
            {
                case "striped":
                case "linear":
                {
                    // The stripes list alternates a PV or volume name with a starting extent, so
                    // it must hold two entries per stripe. The extent count must also split evenly
                    // among the stripes.
                    long stripeCount = seg.Number("stripe_count") ?? 1;
                    List<object>? stripes = seg.List("stripes");
                    if (stripeCount < 1 || stripeCount > MaxStripes || stripes is null ||
                        stripes.Count < stripeCount * 2 || count % stripeCount != 0)
                    {
                        build.Unsupported ??= "A striped segment's stripe list does not match its stripe count.";
                        return null;
                    }
                    // Each column holds an equal share. Example: 300 extents of 4 MiB over 3
                    // stripes gives 419430400 bytes per column.
                    long columnBytes = bytes / stripeCount;
                    var columns = new List<ISectorReader?>();
                    for (int i = 0; i < stripeCount; i++)
                        columns.Add(Area(stripes[i * 2], stripes[i * 2 + 1], columnBytes, depth, build));
                    // With one stripe the segment is linear, and its column is returned even if
                    // null, which makes the range unreadable rather than failing the volume.
                    if (stripeCount == 1) return columns[0];

                    long stripeSize = seg.Number("stripe_size") ?? 0;
                    // stripe_size is in sectors, at most 4194304, and is converted to bytes for
                    // StripedReader.
                    if (stripeSize <= 0 || stripeSize > 4194304)
                    {
                        build.Unsupported ??= "A striped segment gives no credible stripe size.";
                        return null;
                    }
                    // A stripe set with any column missing cannot be read, so it yields null.
                    if (columns.Any(c => c is null)) return null;
                    return new StripedReader("lvm:" + _meta.VgName + " stripe", columns!, stripeSize * 512, bytes);
                }
                case "mirror":
                {
                    List<object>? mirrors = seg.List("mirrors");
                    if (mirrors is null || mirrors.Count < 2 || mirrors.Count % 2 != 0)
                    {
                        build.Unsupported ??= "A mirror segment lists no images.";
                        return null;
                    }
                    var images = new List<ISectorReader?>();
                    // Each image gets the full segment length. Images are optional, so a missing
                    // one does not count as a missing PV, and at most MaxStripes images are used.
                    for (int i = 0; i + 1 < mirrors.Count && images.Count < MaxStripes; i += 2)
                        images.Add(Area(mirrors[i], mirrors[i + 1], bytes, depth, build, optional: true));
                    return Mirror(images, bytes, build);
                }
                case "raid1":
                {
                    List<string>? names = RaidImages(seg, build);
                    if (names is null) return null;
                    // raid1 images are sub-volumes named without extents, so each is read from its
                    // start, at extent 0.
                    return Mirror([.. names.Select(n => Area(n, 0L, bytes, depth, build, optional: true))], bytes, build);
                }
                case "raid0":
                case "raid0_meta":
                {
                    List<string>? names = RaidImages(seg, build);
                    long stripeSize = seg.Number("stripe_size") ?? 0;
                    if (names is null) return null;
                    // The data images must split the extent count evenly, and the stripe size
                    // follows the same limits as a striped segment.
                    if (names.Count == 0 || count % names.Count != 0 || stripeSize <= 0 || stripeSize > 4194304)
                    {
                        build.Unsupported ??= "A raid0 segment's images or stripe size are not credible.";
                        return null;
                    }
                    long columnBytes = bytes / names.Count;
                    // Unlike mirror images, these areas are not optional, so a missing PV under a
                    // raid0 image is counted as missing.
                    List<ISectorReader?> columns = [.. names.Select(n => Area(n, 0L, columnBytes, depth, build))];
                    if (columns.Any(c => c is null)) return null;
                    if (names.Count == 1) return columns[0];
                    return new StripedReader("lvm:" + _meta.VgName + " raid0", columns!, stripeSize * 512, bytes);
                }
                case "thin":
                case "thin-pool":
                    build.Unsupported ??= "Thin-provisioned volumes keep their own block map inside the pool; this version lists them but does not assemble them.";
                    return null;
                case "snapshot":
                    build.Unsupported ??= "Snapshots are listed but not assembled. Scan the origin volume.";
                    return null;
                default:
                    build.Unsupported ??= "LVM segment type \"" + type + "\" is not supported; it is listed but not assembled.";
                    return null;
            }
        }

        /// <summary>The data images a raid segment lists; its metadata images are left out.</summary>
        private static List<string>? RaidImages(LvmSection seg, Build build)
        {
            // At most 256 raid entries are accepted.
            List<object>? raids = seg.List("raids");
            if (raids is null || raids.Count == 0 || raids.Count > 256)
            {
                build.Unsupported ??= "A raid segment lists no images.";
                return null;
            }
            // Entries that are not strings are dropped along with the metadata images, so the
            // result can be empty.
            return [.. raids.OfType<string>().Where(n => !n.Contains("_rmeta_", StringComparison.Ordinal))];
        }

        private static ISectorReader? Mirror(List<ISectorReader?> images, long bytes, Build build)
        {
            // The mirror is readable if at least one image is present; any absent image marks the
            // volume as degraded.
            int present = images.Count(i => i is not null);
            if (present == 0) return null;
            if (present < images.Count) build.Degraded = true;
            // A one-image list returns that image directly.
            if (images.Count == 1) return images[0];
            return new MirroredReader("lvm mirror", images!, bytes);
        }

        private ISectorReader? Area(object nameValue, object extentValue, long bytes, int depth, Build build, bool optional = false)
        {
            // An area must be a name followed by a non-negative extent number.
            if (nameValue is not string name || extentValue is not long extent || extent < 0)
            {
                build.Unsupported ??= "A segment's area list is not a list of names and extents.";
                return null;
            }
            if (!VolumeMath.TryMultiply(extent, _extentBytes, out long offset))
            {
                build.Unsupported ??= "An area's extent is not credible.";
                return null;
            }

            // A name matching a PV section maps directly to a slice of that device, starting at
            // the PV's data start plus the area's extent offset.
            if (_pvs.TryGetValue(name, out var pv))
            {
                if (pv.Found is null)
                {
                    // Optional areas, the mirror and raid1 images, are not recorded as missing.
                    if (!optional) build.Missing.Add(name);
                    return null;
                }
                if (!VolumeMath.TryAdd(pv.DataStart, offset, out long start)) return null;
                return pv.Found.Region.Slice(start, bytes, "lvm:" + _meta.VgName + " " + name);
            }

            // A name matching another logical volume is built recursively one level deeper, then
            // sliced.
            if (_lvs.ContainsKey(name))
            {
                ISectorReader? inner = BuildLv(name, depth + 1, build, out long innerLength);
                if (inner is null) return null;
                // The slice is cut to what the inner volume holds past the offset. Example: an
                // inner length of 100 MiB, an offset of 40 MiB and 80 MiB requested give 60 MiB;
                // an offset past the end gives length 0.
                return new SlicedSectorReader(inner, offset, Math.Min(bytes, Math.Max(0, innerLength - offset)), "lvm:" + _meta.VgName + "/" + name);
            }

            build.Unsupported ??= "A segment names \"" + name + "\", which is neither a PV nor a volume in the group.";
            return null;
        }

        /// <summary>Gathers the physical volumes a logical volume rests on, following the volumes it names.</summary>
        private void CollectPvs(string lvName, HashSet<string> into, int depth, HashSet<string> seen)
        {
            // Recursion stops at MaxDepth, at a volume already visited and at a name that is not a
            // logical volume.
            if (depth > MaxDepth || !seen.Add(lvName) || !_lvs.TryGetValue(lvName, out LvmSection? lv)) return;

            foreach (var (_, seg) in Segments(lv))
            {
                // Every item of every segment is scanned. Each string inside a list counts, which
                // filters the extent numbers out of area lists; single strings count only under
                // the listed keys that name other volumes.
                foreach ((string key, object value) in seg.Items)
                {
                    IEnumerable<string> names = value switch
                    {
                        List<object> list => list.OfType<string>(),
                        string single when key is "origin" or "cow_store" or "thin_pool" or "pool" or "metadata" => [single],
                        _ => [],
                    };
                    foreach (string n in names)
                    {
                        // Names that match neither a PV nor a volume are ignored.
                        if (_pvs.ContainsKey(n)) into.Add(n);
                        else if (_lvs.ContainsKey(n)) CollectPvs(n, into, depth + 1, seen);
                    }
                }
            }
        }

        /// <summary>
        /// Classifies the volume from its segments, most capable role first: a thin volume is
        /// thin no matter how its pool is laid out inside.
        /// </summary>
        private static VolumeLayout LayoutOf(List<(string Key, LvmSection Seg)> segments)
        {
            // Untyped segments count as striped, matching BuildSegment.
            List<string> types = [.. segments.Select(s => s.Seg.String("type") ?? "striped")];
            // Checks run in a fixed order and the first match decides. Example: a volume with
            // striped and raid1 segments is Mirrored, and any thin segment makes it Thin.
            if (types.Any(t => t.StartsWith("thin", StringComparison.Ordinal))) return VolumeLayout.Thin;
            if (types.Contains("snapshot")) return VolumeLayout.Snapshot;
            if (types.Any(t => t == "mirror" || t == "raid1")) return VolumeLayout.Mirrored;
            if (types.Any(t => t.StartsWith("raid0", StringComparison.Ordinal))) return VolumeLayout.Striped;
            if (types.Any(t => t.StartsWith("raid4", StringComparison.Ordinal) || t.StartsWith("raid5", StringComparison.Ordinal))) return VolumeLayout.Raid5;
            if (types.Any(t => t.StartsWith("raid6", StringComparison.Ordinal))) return VolumeLayout.Raid6;
            if (types.Contains("raid10")) return VolumeLayout.Raid10;
            if (types.All(t => t == "striped" || t == "linear"))
                return segments.Any(s => s.Seg.Number("stripe_count") > 1) ? VolumeLayout.Striped : VolumeLayout.Linear;
            return VolumeLayout.Other;
        }

        private static string LayoutName(VolumeLayout layout, List<(string Key, LvmSection Seg)> segments)
            => layout switch
            {
                VolumeLayout.Linear => "Linear",
                VolumeLayout.Striped => "Striped",
                VolumeLayout.Mirrored => "Mirrored",
                VolumeLayout.Thin => "Thin",
                VolumeLayout.Snapshot => "Snapshot",
                VolumeLayout.Raid5 => "RAID-5",
                VolumeLayout.Raid6 => "RAID-6",
                VolumeLayout.Raid10 => "RAID-10",
                _ => segments.Select(s => s.Seg.String("type")).FirstOrDefault(t => t is not null) ?? "Other",
            };

        /// <summary>The state of one volume's assembly, shared down the volumes it rests on.</summary>
        private sealed class Build
        {
            /// <summary>
            /// The first reason assembly failed; later failures keep it because every writer uses
            /// ??=.
            /// </summary>
            public string? Unsupported;
            /// <summary>
            /// The total BuildLv calls so far, checked against MaxBuildSteps.
            /// </summary>
            public int Steps;
            /// <summary>
            /// Set when a mirror is missing some, but not all, of its images.
            /// </summary>
            public bool Degraded;
            /// <summary>
            /// Names of PVs that a non-optional area needed but that were not found.
            /// </summary>
            public HashSet<string> Missing { get; } = new(StringComparer.Ordinal);
            /// <summary>
            /// Names of the volumes on the current BuildLv path, used to detect loops.
            /// </summary>
            public HashSet<string> Building { get; } = new(StringComparer.Ordinal);
        }
    }
}
