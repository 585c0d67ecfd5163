/*
 * Lists saved RAID definitions as virtual-volume scan targets and reopens them for reading.
 * ForRaid finds each member again by serial or disk number through LocateMembers and blanks the
 * members that were not found. It then builds a target carrying the resolved definition in Raid
 * and the located one in RaidSource. PartitionsOfRaid and ForSavedScan derive partition targets
 * from such an array target, keyed as the array key plus '@' and the start offset. OpenRaid opens
 * the members through OpenRaidMembers, assembles them with the definition's Build and slices out
 * partitions. It returns the member handles in one OwnedReaders, which the caller must dispose.
 */
using DataRecoveryPro.Core.Diagnostics;
using DataRecoveryPro.Core.Devices.Volumes;
using System.Collections.Generic;
using DataRecoveryPro.Core.Diagnosis;
using System.Linq;
using DataRecoveryPro.Core.Encryption.Hardware;
using Microsoft.Win32;
using System;
using DataRecoveryPro.Core.Sanitization;
using DataRecoveryPro.Core.FileSystems;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.IO;
using System.Threading;

namespace DataRecoveryPro.Core.Devices;

    public static partial class ScanTargets
{
	    /// <summary>The saved arrays, located on the attached disks and listed as scan targets in the RAID group.</summary>
	    public static IReadOnlyList<ScanTarget> ForConfiguredRaids(IEnumerable<RaidDefinition> definitions, IReadOnlyList<PhysicalDisk> disks)
	    {
	        ArgumentNullException.ThrowIfNull(definitions);
	        ArgumentNullException.ThrowIfNull(disks);
	        var list = new List<ScanTarget>();
	        foreach (var configured in definitions)
	        {
	            // An ArgumentException or InvalidOperationException from ForRaid skips only that
	            // definition; any other exception propagates and ends the whole listing.
	            try { list.Add(ForRaid(configured, disks)); }
	            /// A definition that cannot be listed is logged and left out.
	            catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
	            {
	                AuditLog.Warning("raid", "A saved array could not be listed: " + ex.Message);
	            }
	        }
	        return list;
	    }

	    /// <summary>The scan target for an array definition, with its members located on the attached disks and listed with their slots. A definition that cannot be assembled still yields a target, with the reason stated, so the product never pretends an array opened when it did not.</summary>
	    public static ScanTarget ForRaid(RaidDefinition definition, IReadOnlyList<PhysicalDisk> disks)
	    {
	        ArgumentNullException.ThrowIfNull(definition);
	        ArgumentNullException.ThrowIfNull(disks);

	        /// A saved array records its members' serials, so each is found again under whatever number its disk has now.
	        var located = LocateMembers(definition, disks, out var absent);
	        var key = located.Key;
	        // Members that were recorded but not found become null here, as if marked missing, so
	        // Problem, IsPartial, IsDegraded and VolumeLength judge the array by what can be
	        // opened; when nothing is absent, the located copy is used as it is.
	        var resolved = absent.Count == 0 ? located : located with { Members = [.. located.Members.Select((m, i) => absent.Contains(i) ? null : m)] };
	        var problem = resolved.Problem();
	        var members = resolved.Members.Where(m => m is not null).Select(m => m!).ToList();
	        // Only disk members with a non-negative number are listed as member disks; one whose
	        // number is not among the attached disks still appears, as a placeholder carrying only
	        // its number.
	        var memberDisks = members.Where(m => !m.IsImage && m.DiskNumber >= 0).Select(m => disks.FirstOrDefault(d => d.Number == m.DiskNumber) ?? new PhysicalDisk { Number = m.DiskNumber }).ToList();
	        var images = members.Where(m => m.IsImage).Select(m => m.ImagePath!).ToList();
	        // Each slot passes its recorded length, or null where the slot is empty or its length
	        // is not positive, so VolumeLength gets one entry per slot in slot order.
	        var length = resolved.VolumeLength([.. resolved.Members.Select(m => m is { Length: > 0 } ? m.Length : (long?)null)]);
	        // Slots are described from the located copy, so an absent member keeps its name and
	        // size. A slot that is null in the definition reads "Marked Missing" and one that was
	        // not found reads "Not Connected"; image and empty slots get disk number -1. With the
	        // second of three slots not connected, the labels are "Slot 1", "Slot 2 (Not
	        // Connected)" and "Slot 3".
	        var setMembers = located.Members.Select((m, i) => new VolumeSetMember(m?.Name ?? "Missing", m is { IsImage: false } ? m.DiskNumber : -1,
	            definition.DataOffset, m?.Length ?? 0, m is null ? $"Slot {i + 1} (Marked Missing)" : absent.Contains(i) ? $"Slot {i + 1} (Not Connected)" : $"Slot {i + 1}")).ToList();
	        var noteParts = new List<string>();
	        if (problem is not null) noteParts.Add(problem);
	        if (absent.Count > 0)
	        {
	            noteParts.Add(absent.Count == 1
	                ? located.Members[absent[0]].Name + " is not connected. Connect it, or open its image, then refresh the drive list."
	                : $"{absent.Count} members are not connected: {string.Join(", ", absent.Select(i => located.Members[i].Name))}. Connect them, or open their images, then refresh the drive list.");
	        }
	        /// A partial or degraded array says so plainly. A degraded one still reads; a missing member is rebuilt from the rest.
	        if (problem is null && resolved.IsPartial)
	        {
	            noteParts.Add($"Partial: {resolved.MissingCount} of {resolved.MemberCount} members are missing, more than its redundancy covers. It is opened from the chunks on the members that are here; the rest reads as zeros, and every file shows how much of it is real. Small files can come back whole, larger ones only in part.");
	        }
	        else if (problem is null && resolved.IsDegraded)
	        {
	            noteParts.Add("Degraded: the missing member's data is rebuilt from parity or its mirror; anything that cannot be rebuilt reads as unreadable, never as invented data.");
	        }
	        noteParts.Add("The layout was detected from the members' contents or entered on the RAID page, not read from RAID metadata. Check the preview before a long scan.");
	        noteParts.Add("Assembled in memory and read-only: nothing is written to any member.");
	        var title = definition.Name.Length > 0 ? definition.Name : definition.LevelText + " Array";
	        // Raid holds the resolved definition that OpenRaid assembles. RaidSource keeps the
	        // located one, so a saved scan rebuilds the array from every recorded member,
	        // including those absent now; offset and length 0 mark the whole array, as
	        // ForSavedScan reads them.
	        var target = new ScanTarget
	        {
	            Kind        = ScanTargetKind.VirtualVolume,
	            Title       = title,
	            Detail      = resolved.Summary,
	            SizeInBytes = length > 0 ? length : null,
	            Group       = VolumeSetGroup,
	            LengthBytes = length,
	            VolumeKey   = key,
	            MemberDisks = memberDisks,
	            MemberImagePaths = images,
	            Note        = string.Join(" ", noteParts),
	            Raid        = resolved,
	            RaidSource  = new RaidScanSource(located, 0, 0),
	            VolumeSet   = new VolumeSetInfo(VolumeTechnology.Configured, LayoutOf(definition.Level), title, members.Count,
	                definition.MemberCount, resolved.IsDegraded, problem is null,
	                setMembers,
	                [$"Layout: {located.Summary}."], [],
	                [.. members.Select(m => m.Name)], resolved.IsPartial,
	                resolved.IsPartial ? PartialFraction(resolved) : 1.0),
	        };
	        return target;
	    }

	    /// <summary>The fraction of a partial array's stripe units that lie on members that are present.</summary>
	    private static double PartialFraction(RaidDefinition definition)
	    {
	        var count = definition.MemberCount;
	        var expected = definition.ParityCount;
	        var data = count - expected;
	        var layout = RaidDefinition.ToParityLayout(definition.Rotation);
	        // Walks count × data stripe units and counts those whose slot holds a member. Without
	        // parity, a unit's slot is its index modulo count: 4 members with slot 2 empty give 16
	        // units, 12 of them present, so 0.75. With parity, ParityReader.Map places data chunk
	        // (unit mod data) of row (unit ÷ data), and the first item of its result is taken as
	        // the slot.
	        var stripes = (long)count * data;
	        var present = 0L;
	        for (var stripe = 0L; stripe < stripes; stripe++)
	        {
	            var slot = expected == 0 ? (int)(stripe % count) : ParityReader.Map(stripe / data, (int)(stripe % data), count, expected, layout).Item1;
	            if (definition.Members[slot] is not null) present++;
	        }
	        return (double)present / stripes;
	    }

	    /// <summary>The partitions of an assembled array, read from its own partition table, each listed as a scan target of its own and captioned with its file system and label.</summary>
	    public static IReadOnlyList<ScanTarget> PartitionsOfRaid(ScanTarget array, CancellationToken cancellation = default)
	    {
	        ArgumentNullException.ThrowIfNull(array);
	        // Only an assembled, scannable array is split; a target with no definition, or one
	        // that is already a partition of an array, yields no partitions.
	        if (array.Raid is null || array.IsArrayPartition || !array.CanScan)
	        {
	            return Array.Empty<ScanTarget>();
	        }
	        // owned receives the member handles from OpenRaid and is disposed in the finally block
	        // on every path, including when reading the partition table throws.
	        IDisposable? owned = null;
	        try
	        {
	            var volume = OpenRaid(array, out owned, cancellation);
	            if (volume is null)
	            {
	                return Array.Empty<ScanTarget>();
	            }
	            var table = PartitionTable.Read(volume);
	            var arrayTitle = array.Title;
	            var partitions = new List<ScanTarget>();
	            foreach (var partition in table.Partitions)
	            {
	                cancellation.ThrowIfCancellationRequested();
	                // A partition is kept only where it looks valid, starts after byte 0 and
	                // inside the volume, and has a positive length. Its length is then clamped to
	                // the volume's end: a 10 GiB entry that starts 2 GiB before the end is listed
	                // as 2 GiB.
	                if (partition.LooksValid && partition.StartOffset > 0 && partition.LengthBytes > 0 && partition.StartOffset < volume.Length)
	                {
	                    var length = Math.Min(partition.LengthBytes, volume.Length - partition.StartOffset);
	                    var part = VolumeProbe.Identify(new SlicedSectorReader(volume, partition.StartOffset, length, arrayTitle));
	                    // The file system probed inside the slice names the entry where it is
	                    // recognised; otherwise the table's type name is used, in both the title
	                    // and the detail.
	                    var recognised = part.FileSystem != VolumeIdentity.Unrecognised.FileSystem;
	                    var named = recognised ? part.FileSystem : partition.TypeName;
	                    // Each entry is a copy of the array target, so the members, notes and Raid
	                    // definition carry over. RaidSource records the same offset and length, so
	                    // a saved scan reopens this slice.
	                    partitions.Add(array with
	                    {
	                        Title = $"Partition {partition.Index} ({named}) — On {arrayTitle}",
	                        Detail = recognised ? part.FileSystem + (part.Label is { Length: > 0 } l ? " · " + l : "") : partition.TypeName,
	                        SizeInBytes = length,
	                        StartOffset = partition.StartOffset,
	                        LengthBytes = length,
	                        VolumeKey = PartitionKey(array.VolumeKey, partition.StartOffset),
	                        PartitionOf = array.VolumeKey,
	                        RaidSource = array.RaidSource with { StartOffset = partition.StartOffset, LengthBytes = length },
	                    });
	                }
	            }
	            if (partitions.Count > 0)
	            {
	                AuditLog.Info("raid", $"'{arrayTitle}' holds {partitions.Count} partition(s), each listed for scanning: " +
	                    string.Join("; ", partitions.Select(p => $"{p.Title} at {p.StartOffset:N0}")));
	            }
	            return partitions;
	        }
	        catch (OperationCanceledException) { throw; }
	        catch (Exception ex) when (ex is IOException or InvalidOperationException or ArgumentException or UnauthorizedAccessException)
	        {
	            AuditLog.Warning("raid", $"The partitions of '{array.Title}' could not be read: {ex.Message}");
	            return Array.Empty<ScanTarget>();
	        }
	        finally
	        {
	            owned?.Dispose();
	        }
	    }

	    /// <summary>
	    /// Array key K and offset 1048576 give "K@1048576"; ForSavedScan builds the same form, so a
	    /// saved partition scan matches the key listed here.
	    /// </summary>
	    private static string PartitionKey(string arrayKey, long startOffset) => $"{arrayKey}@{startOffset}";

	    /// <summary>The list entry a saved recovery's scan source lines up with: the array, or the partition at the source's offset inside it; null where its key does not match <paramref name="targetKey"/>.</summary>
	    public static ScanTarget? ForSavedScan(RaidScanSource source, string targetKey, string title, IReadOnlyList<PhysicalDisk> disks)
	    {
	        ArgumentNullException.ThrowIfNull(source);
	        ArgumentNullException.ThrowIfNull(disks);
	        if (source.Definition?.Members is null) return null;
	        var array = ScanTargets.ForRaid(source.Definition, disks);
	        // A positive start offset means the saved scan covered a partition. The rebuilt array
	        // is narrowed to that partition, using the saved title where one is given and a null
	        // size where the saved length is not positive; otherwise the whole array is the
	        // candidate.
	        var target = source.StartOffset > 0
	            ? array with { Title = title.Length > 0 ? title : array.Title, SizeInBytes = source.LengthBytes > 0 ? source.LengthBytes : null, StartOffset = source.StartOffset, LengthBytes = source.LengthBytes, VolumeKey = PartitionKey(array.VolumeKey, source.StartOffset), PartitionOf = array.VolumeKey, RaidSource = source }
	            : array;
	        // The candidate is returned only when the key KeyFor gives it equals targetKey,
	        // compared without regard to case.
	        return string.Equals(ScanTargets.KeyFor(target), targetKey, StringComparison.OrdinalIgnoreCase) ? target : null;
	    }

	    /// <summary>A copy of the definition whose members carry their disks' current numbers, and the indices of members that were not found. A member is found by its serial where it has one, else by its disk number, and in either case only at its recorded size.</summary>
	    internal static RaidDefinition LocateMembers(RaidDefinition definition, IReadOnlyList<PhysicalDisk> disks, out List<int> absent)
	    {
	        // Members is read at positions 0 to MemberCount-1, so the definition must hold at
	        // least that many entries; the result keeps exactly MemberCount entries in slot order.
	        absent = new List<int>();
	        var members = new List<RaidMemberSource?>(definition.MemberCount);
	        for (var i = 0; i < definition.MemberCount; i++)
	        {
	            var member = definition.Members[i];
	            if (member is null)
	            {
	                members.Add(null);   // a genuinely absent member, per the sparse form
	                continue;
	            }
	            if (member.IsImage)
	            {
	                if (!File.Exists(member.ImagePath))
	                {
	                    absent.Add(i);   // a recorded image file that has gone
	                }
	                members.Add(member);
	                continue;
	            }
	            var serial = member.Serial;
	            // With a recorded serial, disks are matched by serial, both sides trimmed and
	            // compared without regard to case, and by size; without one, by the recorded disk
	            // number and size. The first match wins, and a member with a serial never falls
	            // back to its old number.
	            var onDisk = serial is { Length: > 0 }
	                ? disks.FirstOrDefault(d => string.Equals(d.SerialNumber?.Trim(), serial.Trim(), StringComparison.OrdinalIgnoreCase) && SameSize(d, member))
	                : disks.FirstOrDefault(d => d.Number == member.DiskNumber && SameSize(d, member));
	            // A disk member that is not found keeps its old disk number and is reported
	            // absent, so ForRaid blanks it rather than opening whatever disk now carries that
	            // number.
	            if (onDisk is null)
	            {
	                absent.Add(i);
	                members.Add(member);
	            }
	            else
	            {
	                members.Add(member with { DiskNumber = onDisk.Number });
	            }
	        }
	        return definition with { Members = members };
	    }

	    /// <summary>
	    /// Sizes are compared only where both are known: a member length of 0 or less, or a null
	    /// disk size, matches any disk; otherwise the two must be equal to the byte.
	    /// </summary>
	    private static bool SameSize(PhysicalDisk disk, RaidMemberSource member)
	        => member.Length <= 0 || disk.SizeInBytes is not { } size || size == member.Length;   // a member or disk with no recorded size matches on the rest

	    private static VolumeLayout LayoutOf(RaidLevel level) => level switch
	    {
	        RaidLevel.Span => VolumeLayout.Spanned,
	        RaidLevel.Raid0 => VolumeLayout.Striped,
	        RaidLevel.Raid1 => VolumeLayout.Mirrored,
	        RaidLevel.Raid5 => VolumeLayout.Raid5,
	        RaidLevel.Raid6 => VolumeLayout.Raid6,
	        RaidLevel.Raid10 => VolumeLayout.Raid10,
	        RaidLevel.Raid1E => VolumeLayout.Raid1E,
	        RaidLevel.Raid5E => VolumeLayout.Raid5E,
	        RaidLevel.Raid5EE => VolumeLayout.Raid5EE,
	        RaidLevel.Raid50 => VolumeLayout.Raid50,
	        RaidLevel.Raid60 => VolumeLayout.Raid60,
	        _ => VolumeLayout.Other,
	    };

	    /// <summary>
	    /// Returns the assembled volume, or a slice of it for an array partition, with owned set to
	    /// an OwnedReaders over every member handle. On each null return, owned stays null and any
	    /// handles already opened have been disposed.
	    /// </summary>
	    private static ISectorReader? OpenRaid(ScanTarget target, out IDisposable? owned, CancellationToken cancellation)
	    {
	        owned = null;
	        var definition = target.Raid!;
	        var problem = definition.Problem();
	        if (problem is not null)
	        {
	            AuditLog.Info("raid", $"'{target.Title}' was not opened: {problem}");
	            return null;
	        }
	        var members = OpenRaidMembers(definition, out var opened, cancellation);
	        if (members is null)
	        {
	            return null;
	        }
	        try
	        {
	            var volume = definition.Build(members, target.Title);
	            // A partition target must start inside the assembled volume. Its length is clamped
	            // to what remains, and a length of 0 or less reads to the end: a 100 GiB volume
	            // with a partition at 60 GiB and no length gives a 40 GiB slice.
	            if (target.IsArrayPartition)
	            {
	                if (target.StartOffset <= 0 || target.StartOffset >= volume.Length)
	                {
	                    foreach (var handle in opened) handle.Dispose();
	                    AuditLog.Warning("raid", $"'{target.Title}' was not opened: it starts at {target.StartOffset:N0}, outside the {volume.Length:N0}-byte array.");
	                    return null;
	                }
	                var remaining = volume.Length - target.StartOffset;
	                volume = new SlicedSectorReader(volume, target.StartOffset, target.LengthBytes > 0 ? Math.Min(target.LengthBytes, remaining) : remaining, target.Title);
	            }
	            // Only the member handles are owned; the built volume and any slice over it are
	            // not in owned, and disposing owned closes the members they read from.
	            owned = new OwnedReaders(opened);
	            AuditLog.Info("raid", $"'{target.Title}' assembled read-only: {definition.Summary}, {volume.Length:N0} bytes.");
	            return volume;
	        }
	        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException)
	        {
	            foreach (var handle in opened) handle.Dispose();
	            AuditLog.Warning("raid", $"'{target.Title}' could not be assembled: {ex.Message}");
	            return null;
	        }
	    }

	    /// <summary>
	    /// The member readers behind an array, open whole in the array's member order: disk members read directly, image members through the reader that understands their format. The caller disposes everything it is returned. Null when a member cannot be opened (with the reason audited); the partially opened members are disposed before returning.
	    /// </summary>
	    public static IReadOnlyList<ISectorReader>? OpenRaidMembers(RaidDefinition definition, out List<IDisposable> opened, CancellationToken cancellation = default)
	    {
	        // Readers come back in slot order, with null kept for empty slots so positions match
	        // the definition. opened lists only the raw disk and image readers, not the slices or
	        // SAS wrappers built on them.
	        ArgumentNullException.ThrowIfNull(definition);
	        opened = new List<IDisposable>();
	        var members = new List<ISectorReader?>(definition.MemberCount);
	        foreach (var source in definition.Members)
	        {
	            // Cancellation is checked before each member. Everything opened so far is disposed
	            // and opened is cleared before the exception is thrown, so the caller holds no
	            // handles.
	            if (cancellation.IsCancellationRequested)
	            {
	                foreach (var handle in opened) handle.Dispose();
	                opened.Clear();
	                cancellation.ThrowIfCancellationRequested();
	            }
	            if (source is null)
	            {
	                members.Add(null);
	                continue;
	            }
	            ISectorReader? member = null;
	            if (source.IsImage)
	            {
	                /// An image member is opened with its recorded sector format.
	                if (ImageFileReader.Open(source.ImagePath!, out var failure, 512, source.SingleFile, source.SectorFormat) is { } reader)
	                {
	                    opened.Add(reader);
	                    member = reader;
	                }
	                else
	                {
	                    AuditLog.Warning("raid", source.Name + " could not be opened: " + (failure ?? "the image could not be read") + ".");
	                }
	            }
	            else if (RawVolumeReader.OpenPhysicalDisk(source.DiskNumber, 0) is { } disk)
	            {
	                opened.Add(disk);
	                // A disk that reports no length is read through a slice of the member's
	                // recorded length; one that reports a length, or a member with no recorded
	                // length, is read as it is.
	                var readable = disk.Length > 0 || source.Length <= 0
	                    ? (ISectorReader)disk
	                    : new SlicedSectorReader(disk, 0, source.Length, disk.DevicePath);
	                member = readable;
	                // A recorded sector format takes precedence. Otherwise 512- and 4096-byte
	                // sectors count as plain, and any other size is detected from the contents; a
	                // layout that is not plain wraps the member so its protection bytes are left
	                // out.
	                var layout = SasSectorLayout.FromId(source.SectorFormat)
	                    ?? (disk.SectorSize is 512 or 4096 ? SasSectorLayout.Plain : SasSectorDetector.Detect(readable).Layout);
	                if (!layout.IsPlain)
	                {
	                    AuditLog.Info("raid", source.Name + " is read as " + layout.Name + ", without the protection bytes.");
	                    member = new SasSectorReader(readable, layout);
	                }
	            }
	            else
	            {
	                AuditLog.Warning("raid", source.Name + " could not be opened. Opening a disk needs administrator rights.");
	            }
	            // A member that cannot be opened disposes every handle opened so far and makes the
	            // whole call return null, so the array opens whole or not at all.
	            if (member is null)
	            {
	                foreach (var handle in opened) handle.Dispose();
	                opened.Clear();
	                return null;
	            }
	            members.Add(member);
	        }
	        return members;
	    }
}
