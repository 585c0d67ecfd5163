using DataRecoveryPro.Core.FileSystems;

namespace DataRecoveryPro.Core.Devices.Volumes;

/// <summary>
/// Finds the disks of ZFS pools and puts each pool together out of the disks that make it up.
/// </summary>
internal static class ZfsPools
{
    const long LabelSize = 256L * 1024;

    const long DataStart = 4L * 1024 * 1024;

    // ZPOOL_STATE of a hot spare and of a cache device, which hold none of a pool's data.
    const ulong StateSpare = 3;
    const ulong StateL2Cache = 4;

    /// <summary>Reads a region's ZFS label, for disks that are part of a pool spread over more than one disk.</summary>
    public static DataRecoveryPro.Core.FileSystems.ZfsMemberLabel? Probe(ProbeRegion region)
    {
        var size = region.Length > 0 ? region.Length
            : region.Reader.Length > region.Start ? region.Reader.Length - region.Start : 0L;
        // Regions under 5 MiB are skipped. Such a region cannot hold the 4 MiB before the data
        // area plus labels.
        if (size < 5L * 1024 * 1024) return null;

        // The size is rounded down to a whole number of labels, as ZFS does; the last two labels
        // sit in the last 512 kilobytes of that.
        long end = size / LabelSize * LabelSize;
        bool zfsHere = false;
        // The four label copies are tried in turn, so one damaged label does not hide the disk.
        foreach (long position in new[] { 0L, LabelSize, end - 512 * 1024, end - LabelSize })
        {
            // The nvlist sits 16 KiB into each label.
            var raw = region.Read(position + 16 * 1024, 4);
            if (raw.Length != 4) continue;

            // A label's nvlist header: encoding 1, an endian byte of 0 or 1, then two zero bytes.
            if (raw[0] == 1 && raw[1] <= 1 && raw[2] == 0 && raw[3] == 0) zfsHere = true;
            if (zfsHere) break;
        }
        if (!zfsHere) return null;
        var found = DataRecoveryPro.Core.FileSystems.ZfsVolume.ReadMemberLabel(region.Slice(0, size, region.Describe + " (ZFS label)"));
        // A zero pool guid, or a spare or cache disk, cannot be placed in a pool's data, so
        // nothing is returned for it.
        if (found is null || found.PoolGuid == 0 || found.State is StateSpare or StateL2Cache) return null;

        // A pool of one top-level vdev that is neither RAID-Z nor dRAID is a single disk or a
        // mirror, and each of its disks is read on its own.
        if (found.VdevChildren <= 1 && !found.Top.IsRaidz && !found.Top.Type.StartsWith("draid", StringComparison.Ordinal)) return null;
        return found;
    }

    /// <summary>
    /// Puts together the pools whose disks have been found, then brings what is amiss to light.
    /// </summary>
    public static List<VirtualVolume> Assemble(IEnumerable<(DataRecoveryPro.Core.FileSystems.ZfsMemberLabel Label, ProbeRegion Region)> found, List<string> notes)
    {
        var volumes = new List<VirtualVolume>();
        // Disks are grouped by pool guid, so each pool is assembled separately and one pool's
        // failure does not stop the others.
        foreach (var pool in found.GroupBy(m => m.Label.PoolGuid))
        {
            try { volumes.Add(AssemblePool(pool.ToList())); }
            // A label that does not hold together or a vdev count too large to read makes this
            // pool fail; the other pools go on.
            catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or OverflowException)
            {
                var name = pool.First().Label.PoolName ?? "?";
                notes.Add($"ZFS pool {name} could not be put together: " +
                    Diagnostics.PlainError.For(ex));
                Diagnostics.AuditLog.Warning("volumes", $"ZFS pool {pool.Key:x16} could not be put together: {ex.Message}");
            }
        }
        return volumes;
    }

    static VirtualVolume AssemblePool(List<(DataRecoveryPro.Core.FileSystems.ZfsMemberLabel Label, ProbeRegion Region)> found)
    {
        // The same disk can be found more than once; each is kept once, the smallest region of a
        // known length first. The label written last describes the pool.
        var disks = found
            .OrderBy(m => m.Region.Length > 0 ? m.Region.Length : long.MaxValue)
            .GroupBy(m => m.Label.Guid).Select(g => g.First())
            .ToList();
        // Several disks can carry labels of different ages; the one with the highest transaction
        // group is taken as the pool's current description, and its name and vdev count govern the
        // whole assembly.
        var newest = disks.OrderByDescending(m => m.Label.NewestTxg).First().Label;
        string poolName = newest.PoolName ?? $"pool {newest.PoolGuid >> 32:x8}";

        // How many top-level vdevs the label says there were.
        int vdevs = (int)Math.Min(newest.VdevChildren, 1024);
        // A pool with more than 1024 vdevs is not put together.
        if (newest.VdevChildren > 1024)
            throw new InvalidOperationException($"its label says it has {newest.VdevChildren:N0} top-level vdevs, more than this version puts together");

        var notes = new List<string> { $"ZFS labels of pool \"{poolName}\", newest transaction group {newest.NewestTxg:N0}; the pool has {vdevs} top-level {(vdevs == 1 ? "vdev" : "vdevs")}." };
        var problems = new List<string>();
        var intact = new List<string>();
        var left = new List<string>();
        var members = new List<VolumeMember>();
        var usable = new List<(ZfsTopVdev, ISectorReader[])>();
        var seen = new List<DataRecoveryPro.Core.FileSystems.ZfsMemberLabel>();
        int needed = 0, have = 0, offset = 0;

        // Each vdev apart: the nodes of the pool's tree as they describe it, and the disks found
        // for it as each one puts itself, matched by guid. Going node by node is what reads a
        // pool out of its disks without asking which order they show up in.
        for (ulong id = 0; id < (ulong)vdevs; id++)
        {
            var onIt = disks.Where(m => m.Label.Top.Id == id).OrderByDescending(m => m.Label.NewestTxg).ToList();
            // A vdev with no disk found adds one to needed, because its width is unknown.
            if (onIt.Count == 0)
            {
                needed++;
                problems.Add($"no disk of vdev {id} was found");
                continue;
            }

            // The vdev's tree as the most of its disks' labels find themselves in it.
            var t = onIt.Select(m => m.Label.Top).OrderByDescending(t => onIt.Count(m => m.Label.Top.Guid == t.Guid && t.ColumnOf(m.Label.Guid) >= 0)).First();
            var devices = new ISectorReader[t.Width];
            foreach (var (label, disk) in onIt)
            {
                // A disk whose label names a different tree guid, or which is not a child of the
                // chosen tree, gets column -1 and is left out rather than placed in a guessed
                // column.
                int col = label.Top.Guid == t.Guid ? t.ColumnOf(label.Guid) : -1;
                if (col < 0)
                {
                    left.Add($"{disk.Describe}: its label puts it in vdev {id}, but it is not one of that vdev's disks");
                    continue;
                }
                // Disks are ordered newest label first, so when two disks claim the same column
                // the one with the newer transaction group keeps it.
                if (devices[col] is not null) continue;
                seen.Add(label);
                long len = disk.Length > 0 ? disk.Length : disk.Reader.Length > disk.Start ? disk.Reader.Length - disk.Start : 0L;
                devices[col] = disk.Slice(0, len, $"zfs:{poolName} vdev {id} disk {col + 1}");
                // The member index adds offset, the total width of earlier vdevs, so members stay
                // numbered in one sequence across the pool. For example, with vdevs of widths 3
                // and 2, disk 2 of vdev 1 gets index 3 + 1 = 4.
                members.Add(new VolumeMember(disk.SourceName, disk.Start, disk.Length, offset + col,
                    vdevs <= 1 ? $"ZFS {Title(t.Name)} Disk {col + 1}" : $"ZFS Vdev {id}, {Title(t.Name)} Disk {col + 1}"));
            }
            offset += t.Width;

            int present = devices.Count(d => d is not null);
            needed += t.Width;
            have += present;

            // What the pool's own children list says: RAID-Z rebuilds what is missing from parity;
            // a mirror that still has one copy reads from that copy; a stripe has no copy to read.
            string what = vdevs <= 1 && t.IsRaidz ? $"the {t.Width}-disk {t.Name} vdev" : $"vdev {id} ({t.Name}{(t.Width > 1 ? $", {t.Width} disks" : "")})";
            // The number of disks a vdev can lose. RAID-Z loses up to its parity count, and a
            // mirror of width w loses w - 1 and still has one copy. Any other kind, a plain stripe
            // member, loses none.
            int parity = t.IsRaidz ? t.Nparity : t.IsMirror ? t.Width - 1 : 0;
            var missingCols = Enumerable.Range(0, t.Width).Where(c => devices[c] is null)
                .Select(c => $"disk {c + 1}").ToList();

            // What OpenZFS's own pool opener refuses to open is not put together here either,
            // because handing these back would give a different pool from the one the labels say
            // there was: which disk is in which column decides all that is written on that pool.
            if (t.Type.StartsWith("draid", StringComparison.Ordinal)) problems.Add($"{what} is dRAID, which this version does not read");
            else if (t.IsRaidz && t.Expanded) problems.Add($"{what} has been widened by RAID-Z expansion, which this version does not read");
            else if (!t.IsRaidz && !t.IsMirror && t.Type is not ("disk" or "file")) problems.Add($"{what} is a kind of vdev this version does not read");
            else if (t.IsRaidz && t.Width <= t.Nparity) problems.Add($"{what} has a configuration that does not hold together");
            else if (missingCols.Count > parity) problems.Add($"{what} has {present} of its {t.Width} disks: {JoinAnd(missingCols)} {(missingCols.Count == 1 ? "is" : "are")} missing{(parity > 0 ? $", and it needs at least {t.Width - parity}" : "")}");
            else if (missingCols.Count > 0) intact.Add($"{what}: {JoinAnd(missingCols)} {(missingCols.Count == 1 ? "is" : "are")} missing, so {(t.IsRaidz ? "the missing columns are rebuilt from parity" : "it is read from the other disk of the mirror")}");
            usable.Add((t, devices));
        }

        if (newest.BigEndian) problems.Add("it was written by a big-endian machine (SPARC or POWER), which this version does not read");

        // A trailing "?" shows that some vdevs had no disk and so have no name to list.
        string kind = vdevs == 1 && usable.Count == 1 ? Title(usable[0].Item1.Name) : $"Stripe Of {vdevs} Vdevs ({string.Join(", ", usable.Select(v => Title(v.Item1.Name)))}{(usable.Count < vdevs ? ", ?" : "")})";

        // The RAID 5 and RAID 6 layouts are used only for a pool of a single RAID-Z vdev. A pool
        // made only of mirrors is reported as a mirror, and everything else as Other.
        var layout = vdevs == 1 && usable.Count == 1 && usable[0].Item1.IsRaidz
            ? usable[0].Item1.Nparity switch { 1 => VolumeLayout.Raid5, 2 => VolumeLayout.Raid6, _ => VolumeLayout.Other }
            : usable.Count > 0 && usable.All(v => v.Item1.IsMirror) ? VolumeLayout.Mirrored : VolumeLayout.Other;

        if (left.Count > 0) notes.Add($"Left out: {string.Join("; ", left)}.");
        ZfsPoolReader? reader = null;
        string note;
        if (problems.Count > 0)
        {
            note = $"Not put together: {JoinAnd(problems)}. A Deep Scan of the disks that were found finds files by content.";
            notes.Add(note);
        }
        else
        {
            // The pool is read as the newest label of the disks taken describes it.
            var saved = seen.OrderByDescending(l => l.NewestTxg).First();
            reader = new ZfsPoolReader($"zfs:{poolName}", saved.Label, usable);
            notes.Add("Read through the pool's own layout: each block found by its vdev and offset, RAID-Z columns placed as OpenZFS places them, and a block that fails its checksum rebuilt from parity or the other side of a mirror where that gives one that matches.");
            notes.AddRange(intact.Select(r => char.ToUpperInvariant(r[0]) + r[1..] + "."));
            note = intact.Count > 0 ? string.Join(" ", intact.Select(r => char.ToUpperInvariant(r[0]) + r[1..] + ".")) : "";
        }
        // have and needed count every vdev's width, so a pool read through parity or a mirror with
        // any disk absent is reported as degraded even though it was put together.
        bool isDegraded = reader is not null && have < needed;
        return new VirtualVolume
        {
            Key = $"zfs|{newest.PoolGuid:x16}",
            Technology = VolumeTechnology.Zfs,
            Layout = reader is null ? VolumeLayout.Other : layout,
            Name = poolName,
            Title = $"ZFS \"{poolName}\" — {kind}, {VolumeMath.Disks(needed)}",
            Detail = reader is null ? $"ZFS · {have} Of {needed} Found · Not Assembled" : $"{kind} · {have} Of {needed} Found{(isDegraded ? " · Degraded" : "")}",
            SizeInBytes = reader?.Length ?? 0,
            MembersFound = have,
            MembersNeeded = needed,
            IsDegraded = isDegraded,
            Reader = reader,
            Note = note,
            ConfidenceReasons = notes,
            Members = members,
            // The pool sits under the volume its disks were found in, where there is one.
            ParentKey = disks.Select(m => m.Region.ParentKey).FirstOrDefault(k => k is not null),
        };
    }

    /// <summary>
    /// Only a lowercase first letter is upper-cased. An empty name is returned as it is.
    /// </summary>
    static string Title(string vdev) => vdev.Length == 0 || !char.IsLower(vdev[0]) ? vdev : char.ToUpperInvariant(vdev[0]) + vdev[1..];

    /// <summary>
    /// For example, ["a", "b", "c"] gives "a, b and c", and an empty list gives an empty string.
    /// </summary>
    static string JoinAnd(IReadOnlyList<string> items) => items.Count switch
    {
        0 => "",
        1 => items[0],
        _ => string.Join(", ", items.Take(items.Count - 1)) + " and " + items[^1]
    };
}
