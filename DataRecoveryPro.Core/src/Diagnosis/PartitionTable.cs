using System.Text;
using DataRecoveryPro.Core.Devices;

namespace DataRecoveryPro.Core.Diagnosis;

/// <summary>
/// Reads the partition table of a drive — its first few sectors, which say where
/// the partitions are and what formatted each of them.
/// </summary>
public static class PartitionTable
{
    /// <summary>
    /// Result of one read. Partitions is empty whenever Note explains why, and Scheme still reports
    /// the table type found even when no entries could be listed.
    /// </summary>
    public sealed record Result(
        PartitionScheme Scheme,
        IReadOnlyList<PartitionEntry> Partitions,
        string? Note);

    /// <summary>
    /// Reads the partition table off the first sectors of a drive.
    ///
    /// <para>
    /// A drive with no partition table at all comes back
    /// <see cref="PartitionScheme.None"/> with a note saying so, so the operator is
    /// told there is genuinely nothing there.
    /// </para>
    /// </summary>
    public static Result Read(ISectorReader reader)
    {
        var sector0 = reader.Read(0, 512);
        if (sector0.Length < 512)
            return new(PartitionScheme.None, Array.Empty<PartitionEntry>(),
                "The first sector of the drive could not be read.");

        // Checked before the GPT probe, but only acted on after it, so a GPT drive whose
        // protective boot record lacks the signature is still read as GPT.
        bool hasMbrSignature = sector0[510] == 0x55 && sector0[511] == 0xAA;

        // The GPT header sits one sector in: at byte 512 on a drive with 512-byte
        // sectors, at byte 4096 on one with 4K sectors. Its signature is what says GPT.
        foreach (var loc in new[] { 512L, 4096L })
        {
            // Both candidate locations are probed in order; the first one carrying the GPT
            // signature wins, and its offset becomes the sector size passed to ReadGpt.
            var header = reader.Read(loc, 512);
            if (header.Length >= 8 && Encoding.ASCII.GetString(header, 0, 8) == "EFI PART")
                return ReadGpt(reader, header, (int)loc);
        }

        // Reached only when neither GPT location matched, so a missing signature here means no
        // table of either kind.
        if (!hasMbrSignature)
            return new(PartitionScheme.None, Array.Empty<PartitionEntry>(),
                "There is no partition table on this drive. The first sector does not carry the signature Windows looks for.");

        // reader.Length may be zero or negative when the size is unknown; ReadMbr then skips every
        // end-of-drive check.
        return ReadMbr(reader, sector0, reader.Length);
    }

    // ---------- Master Boot Record ----------

    private static Result ReadMbr(ISectorReader reader, byte[] sector0, long deviceLength)
    {
        var partitions = new List<PartitionEntry>();
        var bsdSlices = new List<(long Offset, long Length, string Label)>();
        int entriesRead = 0;

        // Where the extended partition starts, so its logical partitions can be
        // walked after the primary table.
        long extendedStart = 0;

        // The four primary entries are 16 bytes each starting at byte 446, so entry 3 ends at 510,
        // just before the signature.
        for (int i = 0; i < 4; i++)
        {
            int e = 446 + i * 16;
            byte boot = sector0[e];
            byte type = sector0[e + 4];
            uint startLba = BitConverter.ToUInt32(sector0, e + 8);
            uint sectorCount = BitConverter.ToUInt32(sector0, e + 12);

            // An all-zero entry counts as empty. Only empty entries are counted, and the count
            // decides the all-empty result at the end.
            if (type == 0 && startLba == 0 && sectorCount == 0) { entriesRead++; continue; }

            // Multiplied as long so a large uint LBA cannot overflow: 0xFFFFFFFF sectors is about
            // 2 TiB in bytes.
            long offset = startLba * 512L;
            long length = sectorCount * 512L;

            // An entry may overrun the drive by up to 512 MiB (512 << 20) and still count as
            // usable, so a slightly short size report does not reject it. Offset zero would
            // overlap the boot record itself.
            bool usable = sectorCount > 0 && offset > 0
                          && (deviceLength <= 0 || offset < deviceLength)
                          && (deviceLength <= 0 || offset + length <= deviceLength + (512L << 20));

            string? note = null;
            if (!usable)
                note = deviceLength > 0 && offset >= deviceLength
                    ? "This entry points past the end of the drive."
                    : "This entry does not describe a usable area.";
            else if (boot != 0 && boot != 0x80)
                // 0x00 and 0x80 are the only values a boot flag normally takes.
                note = $"The boot flag is unusual (0x{boot:X2}).";

            // Only the first usable extended entry is followed; a second one is listed as an
            // ordinary entry by the final else branch.
            if (type is 0x05 or 0x0F or 0x85 && usable)
            {
                // Extended container — the entries inside it are listed further down.
                if (extendedStart == 0)
                    extendedStart = offset;
            }
            else if (type is 0xA5 or 0xA6 or 0xA9 && usable)
            {
                // FreeBSD, OpenBSD and NetBSD slices carry a BSD disklabel naming
                // the partitions inside them. A slice without a readable label is
                // listed as it stands.
                var slice = ReadBsdLabel(reader, offset, length, i + 1, MbrTypeName(type));
                // A slice whose label yields no partitions falls back to a single entry for the
                // whole slice.
                if (slice is { Count: > 0 })
                    bsdSlices.AddRange(slice);
                else
                    partitions.Add(new PartitionEntry(i + 1, offset, length, MbrTypeName(type), usable, note)
                    {
                        MemberKind = MbrMemberKind(type),
                    });
            }
            else
            {
                // Unusable entries are still listed, with their note, so the operator sees the
                // damaged entry.
                partitions.Add(new PartitionEntry(i + 1, offset, length, MbrTypeName(type), usable, note)
                {
                    MemberKind = MbrMemberKind(type)
                });
            }
        }

        // Logical partitions take indices from 5, after the four primary slots, matching the usual
        // numbering.
        if (extendedStart > 0)
            partitions.AddRange(ReadLogicalPartitions(reader, extendedStart, deviceLength));

        // Entries on a BSD slice carry numbers that restart at 1 inside the
        // slice, so they are renumbered past the primary table here rather
        // than left to collide with the Nth primary/logical entry.
        int bsdIndex = Math.Max(5, partitions.Count == 0 ? 0 : partitions.Max(p => p.Index) + 1);
        foreach (var bp in bsdSlices)
            partitions.Add(new PartitionEntry(bsdIndex++, bp.Offset, bp.Length, bp.Label, true, null));

        // Checked after the loops, but with all four entries empty nothing was added, so only the
        // note is returned.
        if (entriesRead == 4)
            return new Result(PartitionScheme.Mbr, Array.Empty<PartitionEntry>(),
                "The drive has a partition table, but every entry in it is empty. This is what a drive looks like after its partition has been deleted.");

        return new Result(PartitionScheme.Mbr, partitions, null);
    }

    private static IEnumerable<PartitionEntry> ReadLogicalPartitions(ISectorReader reader, long extendedStart, long deviceLength)
    {
        // Stops a chain whose next-pointer leads back to an already visited boot record.
        var seen = new HashSet<long>();
        long ebr = extendedStart;

        // The bound allows at most 128 logical entries, indices 5 to 132.
        for (int index = 5; index < 133 && seen.Add(ebr); index++) // bounded, and a chain that loops back stops
        {
            var sector = reader.Read(ebr, 512);
            if (sector.Length < 512 || sector[510] != 0x55 || sector[511] != 0xAA)
                yield break;

            byte type = sector[450];
            // The logical partition's start is relative to its own extended boot record.
            long offset = ebr + BitConverter.ToUInt32(sector, 454) * 512L;
            long length = BitConverter.ToUInt32(sector, 458) * 512L;

            if (type != 0 && length > 0)
            {
                bool usable = deviceLength <= 0 || offset + length <= deviceLength + (512L << 20);
                yield return new PartitionEntry(index, offset, length, MbrTypeName(type) + " (Logical)", usable,
                    usable ? null : "This entry points past the end of the drive.")
                {
                    // A logical partition can carry the same member types a
                    // primary one can.
                    MemberKind = MbrMemberKind(type),
                };
            }

            // The link's offset is relative to the start of the outer extended partition, not to
            // the current record; zero ends the chain.
            uint nextOffset = BitConverter.ToUInt32(sector, 470);
            if (nextOffset == 0) break;

            byte nextType = sector[466];
            // Any link type other than an extended type also ends the chain.
            if (nextType is not (0x05 or 0x0F or 0x85)) break;

            ebr = extendedStart + nextOffset * 512L;
        }
    }

    /// <summary>
    /// Reads a BSD disklabel off an MBR slice and returns the slice's own
    /// partitions. Returns an empty list if the slice carries no valid label.
    /// </summary>
    private static List<(long Offset, long Length, string Label)> ReadBsdLabel(
        ISectorReader reader, long sliceStart, long sliceLength, int slice, string system)
    {
        var result = new List<(long, long, string)>();
        // The label sits in the slice's second 512-byte sector.
        var sector = reader.Read(sliceStart + 512L, 512);
        if (sector.Length < 512) return result;

        // The label's magic number appears twice, at offset 0 and at offset 132;
        // both must match.
        if (BitConverter.ToUInt32(sector, 0) != 0x82564557u
            || BitConverter.ToUInt32(sector, 132) != 0x82564557u)
            return result;

        // Any other sector size rejects the label, which also keeps the divisions below away from
        // zero.
        uint sectorSize = BitConverter.ToUInt32(sector, 40);
        if (sectorSize is not (512 or 4096)) return result;

        // At most 22 entries fit: 148 + 22 × 16 is 500, inside the sector.
        int count = Math.Min((int)BitConverter.ToUInt16(sector, 138), 22);
        long sectorsPerSlice = sliceStart / sectorSize;
        long sectorsInSlice = sliceLength / sectorSize;
        for (int p = 0; p < count; p++)
        {
            int entry = 148 + p * 16;
            long size = BitConverter.ToUInt32(sector, entry);
            long offset = BitConverter.ToUInt32(sector, entry + 4);
            byte type = sector[entry + 12];
            if (p == 2 || size == 0 || type == 0) continue; // 'c' is the whole slice

            // Label offsets may be absolute on the drive or relative to the slice. Absolute is
            // tried first, then relative. An entry that fits neither way is skipped.
            long rel = offset >= sectorsPerSlice && offset - sectorsPerSlice + size <= sectorsInSlice
                ? offset - sectorsPerSlice
                : offset + size <= sectorsInSlice ? offset : -1;
            if (rel < 0) continue;

            string typeName = type switch
            {
                1 => "Swap",
                7 => "UFS",
                27 => "ZFS",
                _ => "Partition",
            };

            // Entry letters follow position: p = 0 is 'a', p = 3 is 'd'.
            result.Add((sliceStart + rel * sectorSize, size * sectorSize,
                $"{system} {typeName} (Slice {slice}, {(char)('a' + p)})"));
        }

        return result;
    }

    /// <summary>
    /// Maps an MBR type octet to the member kind it marks: dynamic disk,
    /// Linux LVM or Linux RAID.
    /// </summary>
    public static PartitionMemberKind MbrMemberKind(byte type) => type switch
    {
        0x42 => PartitionMemberKind.DynamicDisk,
        0x8E => PartitionMemberKind.LinuxLvm,
        0xFD => PartitionMemberKind.LinuxRaid,
        _ => PartitionMemberKind.None,
    };

    /// <summary>
    /// The same mapping by GPT type GUID.
    /// </summary>
    public static PartitionMemberKind GptMemberKind(Guid type) => type.ToString().ToLowerInvariant() switch
    {
        "5808c8aa-7e8f-42e0-85d2-e1e90434cfb3" => PartitionMemberKind.DynamicDiskMetadata,
        "af9b60a0-1431-4f62-bc68-3311714a69ad" => PartitionMemberKind.DynamicDiskData,
        "e75caf8f-f680-4cee-afa3-b001e56efc2d" => PartitionMemberKind.StorageSpaces,
        "e6d6d379-f507-44c2-a23c-238f2a3df928" => PartitionMemberKind.LinuxLvm,
        "a19d880f-05fc-4d3b-a006-743f0f84911e" => PartitionMemberKind.LinuxRaid,
        _ => PartitionMemberKind.None,
    };

    // MBR type octets, from the published partition type list.
    private static string MbrTypeName(byte type) => type switch
    {
        0x00 => "empty",
        0x01 or 0x11 => "FAT12",
        0x04 or 0x06 or 0x0E or 0x14 or 0x16 or 0x1E => "FAT16",
        0x05 or 0x0F or 0x85 => "extended",
        0x07 or 0x17 => "NTFS / exFAT",
        0x0B or 0x0C or 0x1B or 0x1C => "FAT32",
        0x12 => "Vendor Diagnostics",
        0x27 => "Windows Recovery",
        0x42 => "Dynamic Disk",
        0x63 => "Unix System V",
        0x82 => "Linux Swap / Solaris",
        0x83 => "Linux",
        0x86 or 0x87 => "NTFS Volume Set",
        0x8E => "Linux LVM",
        0xA5 => "FreeBSD",
        0xA6 => "OpenBSD",
        0xA8 => "Apple UFS",
        0xA9 => "NetBSD",
        0xAB => "Apple Boot",
        0xAF => "Apple HFS / HFS+",
        0xBE or 0xBF => "Solaris",
        0xDA => "Non-File-System Data",
        0xEE => "GPT Protective",
        0xEF => "EFI System",
        0xFB => "VMware VMFS",
        0xFC => "VMware Swap",
        0xFD => "Linux RAID",
        _ => $"Type 0x{type:X2}",
    };

    // ---------- GUID Partition Table ----------

    private static Result ReadGpt(ISectorReader reader, byte[] header, int sectorSize)
    {
        long tableLba = BitConverter.ToInt64(header, 72);
        uint entryCount = BitConverter.ToUInt32(header, 80);
        uint entrySize = BitConverter.ToUInt32(header, 84);

        // Bounds the read to at most 512 × 4096 bytes, 2 MiB, and rejects entries smaller than the
        // 128 bytes whose fields are read below.
        if (entrySize < 128 || entrySize > 4096 || entryCount > 512 || entryCount == 0)
            return new Result(PartitionScheme.Gpt, Array.Empty<PartitionEntry>(),
                "The drive uses a GPT partition table, but its header does not make sense. The table itself is damaged.");

        long offset = tableLba * sectorSize;
        // Cannot overflow: 512 × 4096 fits in an int.
        int length = (int)(entryCount * entrySize);
        var table = reader.Read(offset, length);

        // A short read still lists every entry that arrived complete; the loop condition stops at
        // the first partial one.
        if (table.Length < entrySize)
            return new Result(PartitionScheme.Gpt, Array.Empty<PartitionEntry>(),
                "The drive uses a GPT partition table, but the table could not be read.");

        var partitions = new List<PartitionEntry>();
        for (int i = 0; i < entryCount && (i + 1) * entrySize <= table.Length; i++)
        {
            int e = (int)(i * entrySize);
            // An all-zero type GUID marks an unused slot, which is skipped without taking an
            // index.
            var typeGuid = new Guid(table.AsSpan(e, 16));
            if (typeGuid == Guid.Empty) continue;

            long first = BitConverter.ToInt64(table, e + 32);
            long last = BitConverter.ToInt64(table, e + 40);
            string name = DecodePartitionName(table, e + 56, 72);

            // Bounds both ends so multiplying by the sector size cannot overflow.
            bool validRange = first >= 0 && first < long.MaxValue / sectorSize
                              && last >= 0 && last < long.MaxValue / sectorSize;
            long byteOffset = validRange ? first * sectorSize : 0;
            long byteLength = validRange ? (last - first + 1) * sectorSize : 0;

            // Offset zero would overlap the protective boot record.
            bool usable = validRange && last >= first && first > 0;

            // Indices count only the listed entries, so they can differ from the entries' slot
            // numbers in the table.
            partitions.Add(new PartitionEntry(
                partitions.Count + 1,
                byteOffset,
                byteLength,
                GptTypeName(typeGuid, name),
                usable,
                usable ? null : "This entry does not describe a usable area.")
            {
                MemberKind = GptMemberKind(typeGuid),
            });
        }

        return new Result(PartitionScheme.Gpt, partitions,
            partitions.Count == 0 ? "The GPT table is present but contains no partitions." : null);
    }

    private static string DecodePartitionName(byte[] table, int offset, int length)
    {
        // UTF-16LE in a 36-character field, read up to the first two-byte
        // terminator. A name that decodes to control characters or characters
        // far outside the Latin ranges is treated as noise.
        int end = 0;
        // Stops at the first aligned-or-not pair of zero bytes, or at the end of the 72-byte
        // field.
        while (end < length && (table[offset + end] != 0
                                || (end + 1 >= length || table[offset + end + 1] != 0))) end++;
        if (end == 0) return "";

        // Taken as UTF-16 only when every high byte is zero and at least two characters are
        // present; otherwise the bytes are decoded as UTF-8.
        bool ascii = end >= 4;
        for (int i = 1; i < end && ascii; i += 2)
            if (table[offset + i] != 0) ascii = false;

        var name = ascii
            ? Encoding.Unicode.GetString(table, offset, end + (end % 2))
            : Encoding.UTF8.GetString(table, offset, end);

        name = name.Trim('\0').Trim();
        if (name.Length == 0) return "";
        foreach (char c in name)
            if (char.IsControl(c) || c > 0x2FF) return "";
        return name;
    }

    private static string GptTypeName(Guid type, string label)
    {
        var kind = type.ToString().ToLowerInvariant() switch
        {
            "ebd0a0a2-b9e5-4433-87c0-68b6b72699c7" => "Basic Data (NTFS / exFAT / FAT)",
            "c12a7328-f81f-11d2-ba4b-00a0c93ec93b" => "EFI System",
            "e3c9e316-0b5c-4db8-817d-f92df00215ae" => "Microsoft Reserved",
            "de94bba4-06d1-4d40-a16a-bfd50179d6ac" => "Windows Recovery",
            "0fc63daf-8483-4772-8e79-3d69d8477de4" => "Linux File System",
            "0657fd6d-a4ab-43c4-84e5-0933c84b4f4f" => "Linux Swap",
            "4f68bce3-e8cd-4db1-96e7-fbcaf984b709" => "Linux Root (x86-64)",
            "b921b045-1df0-41c3-af44-4c6f280d3fae" => "Linux Root (ARM64)",
            "933ac7e1-2eb4-4f13-b844-0e14e2aef915" => "Linux Home",
            "bc13c2ff-59e6-4262-a352-b275fd6f7172" => "Linux Boot",
            "e6d6d379-f507-44c2-a23c-238f2a3df928" => "Linux LVM",
            "a19d880f-05fc-4d3b-a006-743f0f84911e" => "Linux RAID",
            "ca7d7ccb-63ed-4c53-861c-1742536059cc" => "Linux LUKS (Encrypted)",
            "21686148-6449-6e6f-744e-656564454649" => "BIOS Boot",
            "7c3457ef-0000-11aa-aa11-00306543ecac" => "Apple APFS",
            "48465300-0000-11aa-aa11-00306543ecac" => "Apple HFS+",
            "426f6f74-0000-11aa-aa11-00306543ecac" => "Apple Boot",
            "53746f72-6167-11aa-aa11-00306543ecac" => "Apple Core Storage",
            "52414944-0000-11aa-aa11-00306543ecac" => "Apple RAID",
            "6a898cc3-1dd2-11b2-99a6-080020736631" => "ZFS",
            "516e7cb6-6ecf-11d6-8ff8-00022d09712b" => "FreeBSD UFS",
            "516e7cba-6ecf-11d6-8ff8-00022d09712b" => "FreeBSD ZFS",
            "e75caf8f-f680-4cee-afa3-b001e56efc2d" => "Windows Storage Spaces",
            "5808c8aa-7e8f-42e0-85d2-e1e90434cfb3" => "Windows Dynamic Disk Metadata",
            "af9b60a0-1431-4f62-bc68-3311714a69ad" => "Windows Dynamic Disk Data",
            "aa31e02a-400f-11db-9590-000c2911d1b8" => "VMware VMFS",
            "fe3a2a5d-4f32-41a7-b725-accc3285a309" => "ChromeOS Kernel",
            "3cb8e202-3b7e-47dd-8a3c-7ff2a13cfcec" => "ChromeOS Root",
            _ => "Unrecognised Type",
        };

        // The name is appended only when non-blank, so a name rejected as noise leaves the type
        // alone.
        return string.IsNullOrWhiteSpace(label) ? kind : $"{kind} — \"{label}\"";
    }
}
