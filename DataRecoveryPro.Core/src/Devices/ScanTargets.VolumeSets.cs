/*
 * Finds volume sets across the attached disks and images through VirtualVolumeHost, lists each as
 * a virtual-volume scan target, and folds them into the physical device list. EnumerateVolumeSets
 * opens the host, and BuildVolumeSets turns each volume found into a target plus one membership
 * record per traced member. The host is disposed once the listing is built. WithVolumeSets uses
 * the memberships to mark the partitions and whole disks that belong to a set, then appends the
 * set targets. OpenVolumeSet reopens a set by its volume key from the recorded member disks and
 * images, or passes a configured array to OpenRaid.
 */
using DataRecoveryPro.Core.Devices.Volumes;
using DataRecoveryPro.Core.Diagnosis;
using DataRecoveryPro.Core.Diagnostics;
using System.Collections.Generic;
using System.Linq;
using System;
using DataRecoveryPro.Core.Sanitization;
using System.Threading;

namespace DataRecoveryPro.Core.Devices;

    public static partial class ScanTargets
{
    /// <summary>
    /// The volume sets found on the disks and images, assembled and listed as scan
    /// targets, together with which disks and images are members of them.
    /// </summary>
    public static VolumeSetListing EnumerateVolumeSets(IReadOnlyList<PhysicalDisk> disks,
        IReadOnlyList<string>? imagePaths = null, CancellationToken cancellation = default)
    {
        ArgumentNullException.ThrowIfNull(disks);

        try
        {
            using var host = VirtualVolumeHost.Open(disks, imagePaths, cancellation: cancellation);
            // The notes are replaced by the host's unopened entries followed by the set's notes,
            // so sources that would not open are reported first.
            return BuildVolumeSets(host, disks) with
            {
                Notes = host.Unopened.Concat(host.Set.Notes).ToList(),
            };
        }
        catch (OperationCanceledException)
        {
            // Cancellation propagates; any other failure becomes an empty listing with one note
            // giving the plain error, so Enumerate still returns the physical targets.
            throw;
        }
        catch (Exception ex)
        {
            AuditLog.Warning("volumes", "The search for RAID and volume sets stopped: " + ex.Message);
            return VolumeSetListing.Empty with { Notes = new[] { "The search for RAID and volume sets stopped: " + PlainError.For(ex) } };
        }
    }

    /// <summary>
    /// Builds the listing from an already-searched host.
    /// </summary>
    internal static VolumeSetListing BuildVolumeSets(VirtualVolumeHost host, IReadOnlyList<PhysicalDisk> disks)
    {
        var targets = new List<ScanTarget>();
        var memberships = new List<VolumeSetMembership>();

        foreach (var volume in host.Volumes)
        {
            /// Where a set's members cannot all be traced, every disk and image that was searched is counted as its member.
            var footprint = host.FootprintOf(volume);
            var (fromDisks, fromImages) = footprint.Complete ? (footprint.DiskNumbers, footprint.ImagePaths) : (host.SearchedDisks, host.SearchedImages);
            // A member disk that is not in the disks list gets a placeholder carrying only its
            // number.
            var members = fromDisks.Select(n => disks.FirstOrDefault(d => d.Number == n) ?? new PhysicalDisk { Number = n }).ToList();
            // The titles of volumes whose parent key is this volume's key, that is, the volumes
            // nested inside it; NoteFor mentions them, and VolumeSetInfo carries them.
            var holds = host.Volumes.Where(v => v.ParentKey == volume.Key).Select(v => v.Title).ToList();
            var setMembers = volume.Members.Select(m => new VolumeSetMember(m.SourceName, host.DiskNumberOf(m), m.Offset, m.Length, m.Description)).ToList();
            // A membership is recorded only for a member traced to a disk (number 0 or above) or
            // an image, with an empty image path for a disk member; WithVolumeSets matches
            // physical targets against these records.
            foreach (var member in volume.Members)
            {
                var diskNumber = host.DiskNumberOf(member);
                var image = host.ImagePathOf(member);
                if (diskNumber >= 0 || image is not null)
                {
                    memberships.Add(new VolumeSetMembership(diskNumber, image ?? "", member.Offset, member.Length, volume.Key, volume.Title, member.Description));
                }
            }
            // The volume's own size is used where it is positive, else its reader's length, else
            // 0, which lists the size as unknown.
            var length = volume.SizeInBytes > 0 ? volume.SizeInBytes : volume.Reader?.Length ?? 0;
            targets.Add(new ScanTarget
            {
                Kind        = ScanTargetKind.VirtualVolume,
                Title       = volume.Title,
                Detail      = volume.Detail,
                SizeInBytes = length > 0 ? length : null,
                Group       = VolumeSetGroup,
                LengthBytes = length,
                VolumeKey   = volume.Key,
                MemberDisks = members,
                MemberImagePaths = fromImages,
                Note        = NoteFor(volume, footprint, holds),
                VolumeSet   = new VolumeSetInfo(volume.Technology, volume.Layout, volume.Name,
                                                volume.MembersFound, volume.MembersNeeded,
                                                volume.IsDegraded, volume.CanAssemble, setMembers,
                                                volume.ConfidenceReasons, holds, footprint.Devices,
                                                volume.IsPartial, volume.PresentFraction),
            });
        }

        return new VolumeSetListing(targets, memberships, host.Set.Notes);
    }

    /// <summary>
    /// <paramref name="physical"/> with every volume set folded in: each partition member marked as the volume it is part of and each whole-disk member marked as the set it makes up, with the volumes added beside them.
    /// </summary>
    public static IReadOnlyList<ScanTarget> WithVolumeSets(IReadOnlyList<ScanTarget> physical, VolumeSetListing sets)
    {
        ArgumentNullException.ThrowIfNull(physical);
        ArgumentNullException.ThrowIfNull(sets);

        var targets = new List<ScanTarget>(physical.Count + sets.Targets.Count);
        foreach (var target in physical)
        {
            // A membership marks a target only on the same disk number and at the same offset: a
            // partition's start offset, or 0 for a whole disk. Image memberships, with disk number
            // -1, never match, and repeated descriptions collapse to one before they are joined
            // with "; ".
            var memberOf = sets.Memberships
                .Where(m => m.DiskNumber >= 0 && m.DiskNumber == target.DiskNumber &&
                            ((target.Kind == ScanTargetKind.DiskPartition && m.Offset == target.StartOffset) ||
                             (target.Kind == ScanTargetKind.WholeDisk && m.Offset == 0)))   // a whole-disk target's piece covers the disk from its start
                .Select(m => m.Describe).Distinct().ToList();
            // A match replaces the MemberOf already set from the partition's member kind; a target
            // with no match keeps its own.
            targets.Add(memberOf.Count > 0 ? target with { MemberOf = string.Join("; ", memberOf) } : target);
        }
        targets.AddRange(sets.Targets);
        return targets;
    }

    /// <summary>
    /// A member kind with no case here gives an empty string.
    /// </summary>
    public static string MemberKindText(PartitionMemberKind kind) => kind switch
    {
        PartitionMemberKind.DynamicDisk         => "Windows Dynamic Disk Member",
        PartitionMemberKind.DynamicDiskMetadata => "Dynamic Disk Database (LDM)",
        PartitionMemberKind.DynamicDiskData     => "Dynamic Disk Data Area",
        PartitionMemberKind.StorageSpaces       => "Storage Spaces Pool Member",
        PartitionMemberKind.LinuxLvm            => "LVM Physical Volume",
        PartitionMemberKind.LinuxRaid           => "Linux RAID Member",
        _ => "",
    };

    private static string NoteFor(VirtualVolume volume, VolumeFootprint footprint, IReadOnlyList<string> holds)
    {
        var notes = new List<string>();
        // The count never goes below zero: 4 needed with 2 found gives 2, and 5 found gives 0.
        var missing = Math.Max(0, volume.MembersNeeded - volume.MembersFound);
        // Exactly one state is described: cannot assemble, partial, or assemblable (degraded or
        // whole). The volume's own note comes first when the set cannot be assembled and after the
        // state in the other two cases.
        if (!volume.CanAssemble)
        {
            notes.Add(volume.Note.Length > 0 ? volume.Note :
                "This volume set cannot be put together from what was found.");
            if (missing > 0)
            {
                notes.Add("Too many members are missing for it to be rebuilt. Connect the missing disks, or open disk images of them, then refresh the drive list. " +
                          "Each member that was found can still be scanned or imaged on its own.");
            }
        }
        else if (volume.IsPartial)
        {
            notes.Add($"Partial: {missing} of {volume.MembersNeeded} members are missing, more than its redundancy covers. " +
                      $"About {volume.PresentFraction:P0} of it is on the members found; the rest reads as zeros, and every file shows how much of it is real.");
            if (volume.Note.Length > 0) notes.Add(volume.Note);
        }
        else
        {
            if (volume.IsDegraded)
            {
                // A degraded volume with nothing missing has had an out-of-date member left out,
                // hence the second wording.
                notes.Add(missing > 0
                    ? $"Degraded: {missing} of {volume.MembersNeeded} members are missing. Their data is rebuilt from the remaining redundancy; " +
                      "anything it cannot cover reads as unreadable, never as invented data."
                    : "Degraded: a member is out of date and is left out. Its data is rebuilt from the remaining redundancy.");
            }
            if (volume.Note.Length > 0) notes.Add(volume.Note);
        }
        if (holds.Count > 0)
        {
            notes.Add(holds.Count == 1
                ? "It holds " + holds[0] + ", which is listed separately — scan that for its files."
                : "It holds " + string.Join(", ", holds) + ", which are listed separately — scan those for their files.");
        }
        if (!footprint.Complete)
        {
            notes.Add("Not every member could be traced to a device, so recovery is refused onto every disk that was searched.");
        }
        notes.Add("Assembled in memory and read-only: nothing is written to any member.");
        return string.Join(" ", notes);
    }

    /// <summary>
    /// A volume set's data, assembled again from its member disks.
    /// </summary>
    private static ISectorReader? OpenVolumeSet(ScanTarget target, out IDisposable? owned, CancellationToken cancellation)
    {
        owned = null;
        // A target carrying a RAID definition is a configured array and is opened through
        // OpenRaid, not the host.
        if (target.Raid is not null)
        {
            return OpenRaid(target, out owned, cancellation);
        }
        // A set that cannot be scanned, or has no key to find it by, is refused and its note is
        // logged.
        if (!target.CanScan || target.VolumeKey.Length == 0)
        {
            var reason = target.Note;
            AuditLog.Info("volumes", "'" + target.Title + "' was not opened: it cannot be assembled. " + reason);
            return null;
        }

        // The set is found again by its key among the recorded member disks and images; null means
        // it could not be reassembled from them.
        var reader = VirtualVolumeHost.OpenVolume(target.VolumeKey, target.MemberDisks, target.MemberImagePaths, out owned, cancellation);
        if (reader is null)
        {
            AuditLog.Warning("volumes", "'" + target.Title + "' could not be assembled again from its members; a member may have been disconnected.");
        }
        return reader;
    }
}
