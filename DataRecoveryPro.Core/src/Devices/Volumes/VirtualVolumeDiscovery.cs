using DataRecoveryPro.Core.Diagnosis;
using DataRecoveryPro.Core.Diagnostics;
using DataRecoveryPro.Core.FileSystems;
using DataRecoveryPro.Core.Sanitization;

namespace DataRecoveryPro.Core.Devices.Volumes;

/// <summary>
/// Scans every device for RAID / LVM physical volumes, groups them into volume sets and
/// assembles each into one virtual reader.
///
/// Superblocks can only be matched by reading the data sectors, so this must run on ALL
/// devices of a job at once (UI layer materialises the image readers first, then calls
/// here) — that is the whole point: members are on <em>different</em> devices.
/// </summary>
public static class VirtualVolumeDiscovery
{
    /// <summary>Bound on md RAID → md RAID stacking depth.</summary>
    private const int MaxStackDepth = 2;

    /// <summary>A partitioned disk yields at most this many probe regions — the per-source
    /// discovery work is bounded.</summary>
    private const int MaxPartitionsPerSource = 128;

    /// <summary>
    /// Propagate an array's partial state onto the volumes built on top of it: a volume
    /// inside a partially opened array is just as short as the array it sits on.
    /// Readers that report their own coverage are marked from it; for the rest an
    /// inherited partial reader carries the coverage of the reader beneath.
    /// </summary>
    private static void MarkPartialChildren(List<VirtualVolume> volumes)
    {
        // Volumes are replaced in place by index because VirtualVolume is a record changed through
        // with-expressions.
        for (var i = 0; i < volumes.Count; i++)
        {
            var v = volumes[i];
            // Volumes already marked partial are skipped, so a second call does not append another
            // "Partial" to the detail or repeat the note.
            if (v.IsPartial || v.Reader is null)
                continue;
            if (v.Reader is IPartialCoverage own)
            {
                volumes[i] = v with
                {
                    IsPartial = true,
                    PresentFraction = own.PresentFraction,
                    Detail = $"{v.Detail} · Partial",
                };
                continue;
            }
            // A volume that is neither partial itself nor reports its own coverage is marked only
            // when a partial reader lies beneath its reader.
            var src = InheritedPartialReader.Beneath(v.Reader);
            if (src is null)
                continue;
            // A volume whose parent key matches no listed volume is still marked, using the
            // generic "an array" in the note.
            var from = volumes.FirstOrDefault(p => p.Key == v.ParentKey)?.Title ?? "an array";
            var line = $"It lies on {from}, which is opened partially: about {src.PresentFraction:P0} " +
                       $"of it is on the members found, the rest reads as zeros, and every file shows how much of it is real.";
            volumes[i] = v with
            {
                IsPartial = true,
                PresentFraction = src.PresentFraction,
                Reader = new InheritedPartialReader(v.Reader, src),
                Detail = $"{v.Detail} · Partial",
                Note = v.Note.Length > 0 ? $"{line} {v.Note}" : line,
                ConfidenceReasons = [.. v.ConfidenceReasons, line],
            };
        }
    }
    public static VirtualVolumeSet Discover(
        IReadOnlyList<VolumeSource> sources, CancellationToken cancellation = default)
    {
        ArgumentNullException.ThrowIfNull(sources);
        var notes = new List<string>();
        var whole = new List<VirtualVolume>();
        var mdMembers = new List<(MdSuperblock Sb, ProbeRegion Region)>();
        var pvs = new List<LvmPhysicalVolume>();
        var ldmDisks = new List<LdmDisk>();
        var btrfsDevices = new List<(BtrfsMember Sb, ProbeRegion Region)>();
        var zfsDisks = new List<(ZfsMemberLabel Label, ProbeRegion Region)>();
        var poolMembers = new List<StorageSpaces.Member>();
        var ddfMembers = new List<DdfMember>();
        var imsmMembers = new List<ImsmMember>();

        foreach (var source in sources)
        {
            cancellation.ThrowIfCancellationRequested();
            // A null source or a source without a reader is skipped without adding a note.
            if (source?.Reader == null) continue;
            var reader = Prepare(source);
            var whole0 = new ProbeRegion(reader, 0, reader.Length, source.Name, "");

            // If the partition table cannot be read, an empty table is used, so the whole device
            // is still probed as one region.
            var table = Fenced(() => PartitionTable.Read(reader), notes, "Partition table of " + source.Name)
                        ?? new PartitionTable.Result(PartitionScheme.None,
                            Array.Empty<PartitionEntry>(), null);

            var regions = new List<ProbeRegion> { whole0 };
            // Partitions starting at offset 0 are left out because whole0 already covers that
            // range.
            foreach (var p in table.Partitions
                .Where(p => p.LooksValid && p.StartOffset > 0 && p.LengthBytes > 0)
                .Take(MaxPartitionsPerSource))
            {
                // Clamp the length to the end of the device: a 100 MiB partition at offset 90 MiB
                // on a 150 MiB device becomes 60 MiB long. With an unknown device length (0 or
                // less), the length from the table is used as it is.
                var len = reader.Length > 0
                    ? Math.Min(p.LengthBytes, reader.Length - p.StartOffset)
                    : p.LengthBytes;
                // A partition that starts at or past the end of the device is dropped.
                if (len <= 0) continue;
                var region = new ProbeRegion(reader, p.StartOffset, len, source.Name,
                    $"Partition {p.Index}");
                regions.Add(region);

                // Storage Spaces member partition: probed directly, and an unreadable one
                // is still reported rather than dropped.
                if (p.MemberKind == PartitionMemberKind.StorageSpaces)
                {
                    var ss = Fenced(() => StorageSpaces.Probe(region), notes,
                        "Storage Spaces member on " + region.Describe);
                    // A member that cannot be probed is still listed as a volume, so it shows up
                    // in the result instead of vanishing.
                    if (ss != null) poolMembers.Add(ss);
                    else whole.Add(StorageSpaces.Unreadable(region));
                }
            }

            // Windows dynamic disks.
            var ldm = Fenced(() => DynamicDisks.Probe(whole0, table, notes),
                notes, "Dynamic disk header on " + source.Name);
            if (ldm != null) ldmDisks.Add(ldm);

            // DDF RAID metadata.
            var ddf = Fenced(() => DdfRaid.Probe(whole0), notes,
                "DDF RAID metadata on " + source.Name);
            if (ddf != null) ddfMembers.Add(ddf);

            // Intel RST/RAID (IMSM) metadata.
            var imsm = Fenced(() => IntelRaid.Probe(whole0, source.Serial), notes,
                "Intel RST metadata on " + source.Name);
            if (imsm != null) imsmMembers.Add(imsm);

            foreach (var region in regions)
            {
                var bt = Fenced(() => BtrfsDevices.Probe(region), notes,
                    "Btrfs superblock on " + region.Describe);
                if (bt != null)
                    btrfsDevices.Add((bt, region));
            }

            // The ZFS label of each region.
            foreach (var region in regions)
            {
                var zfs = Fenced(() => ZfsPools.Probe(region), notes,
                    "ZFS label on " + region.Describe);
                if (zfs != null)
                    zfsDisks.Add((zfs, region));
            }

            ProbeStackable(regions, mdMembers, pvs, notes, cancellation);
        }

        whole.AddRange(Fenced(() => DynamicDisks.Assemble(ldmDisks), notes,
                          "Dynamic disk assembly") ?? new List<VirtualVolume>());

        // Storage Spaces pools.
        whole.AddRange(Fenced(() => StorageSpaces.Assemble(poolMembers, notes),
                          notes, "Storage Spaces assembly") ?? new List<VirtualVolume>());

        // DDF RAID.
        whole.AddRange(Fenced(() => DdfRaid.Assemble(ddfMembers, notes),
                          notes, "DDF RAID assembly") ?? new List<VirtualVolume>());

        // Intel RST/RAID (IMSM).
        whole.AddRange(Fenced(() => IntelRaid.Assemble(imsmMembers, notes),
                          notes, "Intel RST assembly") ?? new List<VirtualVolume>());

        // md arrays: an assembled array may itself hold md members (or LVM labels), so
        // after each pass the newly assembled arrays are probed again, bounded by the
        // stack depth.
        var batch = mdMembers;
        var seen = new HashSet<string>(StringComparer.Ordinal);
        // The loop runs at most MaxStackDepth + 1 passes (depth 0, 1, 2) and stops early once a
        // pass finds no new md members, so a self-referencing stack cannot loop forever.
        for (var depth = 0; depth <= MaxStackDepth && batch.Count > 0; depth++)
        {
            cancellation.ThrowIfCancellationRequested();
            // The same superblock can be seen through the whole-device window and through a
            // partition window, so each pass is deduplicated before assembly.
            var deduplicated = Deduplicate(batch);
            var assembled = Fenced(() => MdRaid.Assemble(deduplicated), notes,
                "md RAID assembly") ?? new List<VirtualVolume>();
            batch = new List<(MdSuperblock, ProbeRegion)>();
            foreach (var v in assembled)
            {
                // An array assembled again in a later pass keeps its first entry; skipping it also
                // stops its members from being probed a second time.
                if (!seen.Add(v.Key))
                    continue;
                whole.Add(v);
                // Only arrays below the depth bound are probed again, so arrays assembled in the
                // last pass are reported but not searched for further md or LVM members.
                if (v.Reader is { } r && depth < MaxStackDepth)
                    ProbeStackable(new[] { new ProbeRegion(r, 0, r.Length, v.Title, "", v.Key, depth + 1) },
                        batch, pvs, notes, cancellation);
            }
        }

        // LVM is assembled after all md passes, because ProbeStackable adds physical volumes found
        // inside assembled md arrays to the same list.
        whole.AddRange(Fenced(() => Lvm2.Assemble(pvs, notes), notes,
                          "LVM assembly") ?? new List<VirtualVolume>());

        // Btrfs multi-device volumes.
        whole.AddRange(Fenced(() => BtrfsDevices.Assemble(btrfsDevices, notes), notes,
                          "Btrfs assembly") ?? new List<VirtualVolume>());

        // ZFS pools.
        whole.AddRange(Fenced(() => ZfsPools.Assemble(zfsDisks, notes), notes,
                          "ZFS pool assembly") ?? new List<VirtualVolume>());

        // This has to run after every assembler has added its volumes, so that each volume's
        // parent is already in the list when its partial state is looked up.
        MarkPartialChildren(whole);

        foreach (var v in whole)
            AuditLog.Info("volumes",
                $"{v.Title}: {v.Detail}" + (v.Note.Length > 0 ? " — " + v.Note : ""));
        foreach (var n in notes)
            AuditLog.Debug("volumes", n);
        return new VirtualVolumeSet(whole, notes);
    }

    /// <summary>Assemble over plain readers, each taken as a whole source.</summary>
    public static VirtualVolumeSet Discover(
        IEnumerable<ISectorReader> readers, CancellationToken cancellation = default)
        => Discover(readers.Select(r => new VolumeSource(r, r.DevicePath, 0, -1)).ToList(), cancellation);

    /// <summary>
    /// Probe each region for md superblocks; a region without any is probed for an LVM
    /// label instead. Cancellation is checked per region.
    /// </summary>
    private static void ProbeStackable(
        IEnumerable<ProbeRegion> regions,
        List<(MdSuperblock, ProbeRegion)> mdMembers,
        List<LvmPhysicalVolume> pvs,
        List<string> notes,
        CancellationToken cancellation)
    {
        foreach (var region in regions)
        {
            cancellation.ThrowIfCancellationRequested();
            var regionSbs = Fenced(() => MdRaid.Probe(region), notes,
                "md superblock on " + region.Describe) ?? new List<MdSuperblock>();
            foreach (var sb in regionSbs)
                mdMembers.Add((sb, region));
            // LVM is tried only where no md superblock was found, so a region that is an md member
            // is never also counted as a physical volume.
            if (regionSbs.Count <= 0)
            {
                var pv = Fenced(() => Lvm2.ProbeLabel(region), notes,
                    "LVM label on " + region.Describe);
                if (pv != null) pvs.Add(pv);
            }
        }
    }

    private static List<(MdSuperblock Sb, ProbeRegion Region)> Deduplicate(
        List<(MdSuperblock, ProbeRegion)> members)
    {
        // Exact double-reads only — the same sectors seen through two windows. Never
        // collapse genuinely distinct members (equal seq = mirrors).
        var groups = members
            .GroupBy(m => (m.Item2.Reader, Off: m.Item2.Start + m.Item1.SuperblockOffset))
            .Select(g => g.OrderBy(m => m.Item2.Length > 0 ? m.Item2.Length : long.MaxValue).First())
            .ToList();
        return groups;
    }

    /// <summary>Apply the length hint where the reader reports no length, and serialise access.</summary>
    private static ISectorReader Prepare(VolumeSource source)
    {
        var reader = source.Reader;
        // A sliced wrapper is added only when the reader reports no length and a positive hint is
        // given. It is always wrapped in a serialised reader, since the same reader is shared by
        // many probe regions.
        if (reader.Length <= 0 && source.LengthHint > 0)
            reader = new SlicedSectorReader(reader, 0, source.LengthHint, reader.DevicePath);
        return new SerializedSectorReader(reader);
    }

    /// <summary>
    /// A format module's defect must not blind the whole discovery:
    /// run it, and on failure record a note and continue. Cancellation is never
    /// swallowed — it still propagates to the caller.
    /// </summary>
    private static T? Fenced<T>(Func<T?> work, List<string> notes, string what) where T : class
    {
        try
        {
            return work();
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown before the general handler, so a cancelled job stops
            // instead of being logged as a failed read.
            throw;
        }
        catch (Exception ex)
        {
            // The note gets a plain message, and the audit log gets the full exception.
            notes.Add(what + " could not be read: " + PlainError.For(ex));
            AuditLog.Warning("volumes", $"{what} could not be read: {ex}");
            return null;
        }
    }
}
