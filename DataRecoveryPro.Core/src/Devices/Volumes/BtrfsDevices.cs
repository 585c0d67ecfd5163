/*
 * Recognises Btrfs superblocks on probed regions and assembles multi-device volumes from them.
 * Probe checks one region and returns its superblock fields as a BtrfsMember. Assemble groups the
 * members by file-system UUID and assembles each group separately. Within a group, the newest
 * generation decides which devices count, and a BtrfsArrayReader built from that superblock and
 * the per-device readers serves reads through the chunk map. Each group yields a VirtualVolume,
 * even one that cannot be read, whose reasons and note explain what was found and what is lost.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using DataRecoveryPro.Core.Diagnostics;
using DataRecoveryPro.Core.FileSystems;

namespace DataRecoveryPro.Core.Devices.Volumes;

/// <summary>
/// Finds the devices of multi-device Btrfs volumes and puts each volume together through its chunk map, which maps a
/// logical address to where it lives on each device. The superblock with the newest generation is the authority;
/// devices carrying an older generation are left out as stale.
/// </summary>
internal static class BtrfsDevices
{
    /// <summary>
    /// The superblock sits at 64 KB on every device.
    /// </summary>
    internal const long SuperblockOffset = 64 * 1024;
    internal const int SuperblockSize = 4096;
    private const ulong MaxDevices = 64;

    public static BtrfsMember? Probe(ProbeRegion region)
    {
        // A length of 0 means the size is unknown, so probing goes ahead and relies on the read;
        // only a known length too short to hold the superblock is rejected.
        if (region.Length is > 0 and < SuperblockOffset + SuperblockSize)
        {
            return null;
        }
        byte[] sb = region.Read(SuperblockOffset, SuperblockSize);
        if (!IsSuperblock(sb, SuperblockOffset)) { return null; }
        ulong devices = U64(sb, 0x88);
        // Single-device file systems and counts above MaxDevices are rejected, so later code can
        // cast DeviceCount to int.
        if (devices is < 2 or > MaxDevices) { return null; }
        // The 16-byte UUID at 0x20 becomes 32 lowercase hex characters, which is the grouping key
        // in Assemble.
        return new BtrfsMember(
            Convert.ToHexString(sb, 0x20, 16).ToLowerInvariant(),
            U64(sb, 0xC9), U64(sb, 0x48), devices, Label(sb), sb);
    }

    internal static bool IsSuperblock(byte[] sb, long at)
    {
        if (sb.Length < SuperblockSize ||
            System.Text.Encoding.ASCII.GetString(sb, 0x40, 8) != "_BHRfS_M")
        {
            return false;
        }
        // The superblock records its own byte offset, so a block that does not claim the position
        // it was read from is rejected.
        if ((long)U64(sb, 0x30) != at)
        {
            return false;
        }
        // CRC32C over bytes 32..4096, compared with the first four bytes of the checksum field. A superblock whose
        // checksum type is not CRC32C is not verified here.
        return U16(sb, 0xC4) != 0 || U32(sb, 0x00) == FileSystems.BtrfsVolume.Crc32C(sb.AsSpan(32, SuperblockSize - 32));
    }

    public static List<VirtualVolume> Assemble(IEnumerable<(BtrfsMember Meta, ProbeRegion Region)> found,
        List<string> notes)
    {
        var volumes = new List<VirtualVolume>();
        // Groups are keyed by the UUID text, so members of one volume match only if the same 16
        // bytes were read from each.
        foreach (var set in found.GroupBy(m => m.Meta.Fsid))
        {
            try
            {
                volumes.Add(AssembleSet(set.ToList()));
            }
            // Assemble each volume on its own - one corrupt chunk map takes down only its own volume.
#pragma warning disable CA1031
            catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or OverflowException)
            {
                // The user note gets the plain-language error, and the audit log gets the raw
                // exception message.
                notes.Add($"Btrfs volume {set.Key} could not be put together: {PlainError.For(ex)}");
                AuditLog.Warning("volumes",
                    $"Btrfs volume {set.Key} could not be put together: {ex.Message}");
            }
#pragma warning restore CA1031
        }
        return volumes;
    }

    private static VirtualVolume AssembleSet(List<(BtrfsMember Meta, ProbeRegion Region)> members)
    {
        // The newest generation is the current set; members with an older one are stale.
        ulong newest = members.Max(m => m.Meta.Generation);
        var authority = members.First(m => m.Meta.Generation == newest).Meta;
        int needed = (int)authority.DeviceCount;
        // Falls back to the first 8 hex characters of the UUID when the superblock has no usable
        // label.
        string? name = authority.Label ?? "btrfs " + authority.Fsid[..8];
        string volumeKey = "btrfs:" + name;
        var byDevice = new SortedDictionary<ulong, ProbeRegion>();
        var stale = new List<string>();
        // Sorting puts the newest generation first and, within it, the shortest known region, so
        // when one device id turns up twice the tighter region wins; an unknown length (0) sorts
        // last.
        foreach (var m in members.OrderByDescending(m => m.Meta.Generation)
                                 .ThenBy(m => m.Region.Length > 0 ? m.Region.Length : long.MaxValue))
        {
            // This check runs before the staleness test, so an old copy of a device id that
            // already has a current member is dropped without being listed as stale.
            if (byDevice.ContainsKey(m.Meta.DevId)) { continue; }
            if (m.Meta.Generation < newest)
            {
                stale.Add($"{m.Region.Describe} (device {m.Meta.DevId})");
                continue;
            }
            byDevice[m.Meta.DevId] = m.Region;
        }
        int present = byDevice.Count;
        var reasons = new List<string>
        {
            $"Btrfs superblocks with file-system UUID {authority.Fsid}, generation {newest:N0}; the volume " +
            $"has {needed} {(needed == 1 ? "device" : "devices")}.",
        };
        if (stale.Count > 0)
        {
            reasons.Add("Left out as out of date (an older generation than the rest): " + string.Join("; ", stale) + ".");
        }
        // The member list covers every probed region, including stale and duplicate ones, and
        // device ids too large for int are clamped.
        var memberList = members.Select(m => new VolumeMember(
            m.Region.SourceName, m.Region.Start, m.Region.Length,
            (int)Math.Min(m.Meta.DevId, int.MaxValue),
            $"Btrfs Device {m.Meta.DevId}")).ToList();

        var readers = new Dictionary<ulong, ISectorReader>();
        foreach (var (devId, region) in byDevice)
        {
            // For a region of unknown length, the span from its start to the end of the underlying
            // reader is used; a start at or past that end gives 0, and the device is skipped.
            long rlen = region.Length > 0
                ? region.Length
                : (region.Reader.Length > region.Start ? region.Reader.Length - region.Start : 0);
            if (rlen <= 0)
            {
                continue;
            }
            readers[devId] = region.Slice(0, rlen, $"{volumeKey} device {devId}");
        }

        BtrfsArrayReader? array = BtrfsArrayReader.TryCreate(
            volumeKey, authority.Superblock, readers, out string? failure);
        if (array is null)
        {
            // When devices are missing, the found-versus-needed message comes before the reader's
            // own failure text.
            string why = present < needed
                ? $"{VolumeMath.NeedsFound("Btrfs", needed, present)}. {failure}"
                : failure!;
            reasons.Add(why);
            return Build(why, "", null, false);
        }
        reasons.Add(
            $"Chunk map read: {array.ChunkCount:N0} chunks; {array.ProfileText}.");

        // Report how much could not be read, in words a user can act on.
        var losses = new List<string>();
        if (array.UnreadableMetadata > 0)
        {
            losses.Add($"{VolumeMath.Size(array.UnreadableMetadata)} of metadata needs a device that is missing, so " +
                       "folders kept there cannot be listed.");
        }
        if (array.UnreadableData > 0)
        {
            losses.Add($"{VolumeMath.Size(array.UnreadableData)} of data lies in chunks that need a device that is " +
                       "missing; files there come back partial.");
        }
        reasons.AddRange(losses);
        reasons.Add("Read through the volume's own chunk map; parity is rebuilt where a device or a sector is missing.");
        // Degraded means devices are missing but no chunk is lost; for example, needed 3, present
        // 2, losses 0 gives "1 of 3 devices missing". When losses exist, the note carries them
        // instead.
        bool degraded = present < needed && losses.Count == 0;
        if (degraded)
        {
            // Redundancy rebuilds what is missing; do not present it as a failure on its own.
            reasons.Add($"{needed - present} of {needed} devices missing; the redundancy covers every chunk.");
        }
        string note = losses.Count > 0 ? string.Join(" ", losses) : "";
        return Build(note, array.ProfileText, array, degraded);

        // The local builder captures authority, name, present, needed, reasons and the member
        // list; its Key uses the UUID, whereas the reader key uses the label-based name.
        VirtualVolume Build(string note, string profile, BtrfsArrayReader? reader, bool degraded) => new()
        {
            Key = "btrfs|" + authority.Fsid,
            Technology = VolumeTechnology.Btrfs,
            Layout = reader?.DataLayout ?? VolumeLayout.Other,
            Name = name!,
            Title = $"Btrfs \"{name}\" — {profile}, {VolumeMath.Disks(needed)}",
            Detail = reader is not null
                ? $"{profile} · {present} Of {needed} Found" + (degraded ? " · Degraded" : "")
                : $"Btrfs · {present} Of {needed} Found · Not Assembled",
            SizeInBytes = reader?.Length ?? 0,
            MembersFound = present,
            MembersNeeded = needed,
            IsDegraded = degraded,
            Reader = reader,
            Note = note,
            ConfidenceReasons = reasons,
            Members = memberList,
            ParentKey = members.Select(m => m.Region.ParentKey).FirstOrDefault(k => k is not null),
        };
    }

    private static string? Label(byte[] sb)
    {
        // Looks for the first NUL within the 0x100-byte label field; when there is none, the whole
        // field is decoded.
        int end = Array.IndexOf(sb, (byte)0, 0x12B, 0x100);
        string s = System.Text.Encoding.UTF8.GetString(sb, 0x12B, (end < 0 ? 0x22B : end) - 0x12B).Trim();
        // A label that is blank or contains control characters is treated as absent.
        return s.Length == 0 || s.Any(char.IsControl) ? null : s;
    }

    /// <summary>
    /// The little-endian field readers throw ArgumentOutOfRangeException when a field runs past the
    /// buffer.
    /// </summary>
    internal static ushort U16(byte[] b, int at)
        => BinaryPrimitives.ReadUInt16LittleEndian(b.AsSpan(at, 2));
    internal static uint U32(byte[] b, int at)
        => BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(at, 4));
    internal static ulong U64(byte[] b, int at)
        => BinaryPrimitives.ReadUInt64LittleEndian(b.AsSpan(at, 8));
}
