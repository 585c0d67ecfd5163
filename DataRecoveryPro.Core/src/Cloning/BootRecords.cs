using System.Buffers.Binary;
using System.Text;

using DataRecoveryPro.Core.Devices;
using DataRecoveryPro.Core.Diagnosis;

namespace DataRecoveryPro.Core.Cloning;

/// <summary>
/// Where the part of a disk that makes it bootable lives, and whether an image
/// of it holds more than just that. When the table puts the first partition a
/// mebibyte in, sector 0 through that point is all a boot can be made of.
/// </summary>
public static class BootRecords
{
    private const long MiB = 1024L * 1024;

    /// <summary>
    /// The length that holds everything a bootable disk is made of: from sector 0
    /// up to where the first partition starts, or a mebibyte when there is no
    /// table. It is at least one sector, at most 256 MiB and never more than the
    /// disk, rounded down to whole sectors.
    /// </summary>
    public static long BootAreaLength(ISectorReader disk, long length)
    {
        var layout = ClonePlanner.ReadLayout(disk, length);
        // Partitions at offset 0 are skipped, since they would make the boot area empty; with none
        // left, one mebibyte is used.
        long first = layout?.Partitions.Where(p => p.StartOffset > 0).Select(p => p.StartOffset).DefaultIfEmpty(MiB).Min() ?? MiB;
        // Never under 512 bytes, so a reader that reports a smaller or zero sector size still
        // yields a whole number of real sectors.
        int sector = Math.Max(512, layout?.SectorSize ?? disk.SectorSize);
        // Clamped first, then cut to the disk, then rounded down: a first partition at 2048
        // sectors of 512 gives 1 MiB, and a 1,000,000-byte image gives 999,936.
        return Math.Min(Math.Clamp(first, sector, 256L * 1024 * 1024), length) / sector * sector;
    }

    /// <summary>What this image is: a whole disk, the records, or a cut-off disk.</summary>
    public static ImageShape ShapeOf(DiskLayout? layout, long length)
    {
        // With no partitions there is nothing to compare the length against, so an empty table
        // counts the same as none.
        if (layout is null || layout.Partitions.Count == 0) return ImageShape.NoTable;
        // Every partition starting at or past the end means the image stops before any data, as a
        // boot-area copy made from BootAreaLength does.
        if (layout.Partitions.All(p => p.StartOffset >= length)) return ImageShape.BootRecordsOnly;
        // Checked only after the records-only case, so an image counts as truncated only when at
        // least one partition starts inside it.
        if (layout.Partitions.Any(p => p.End > length)) return ImageShape.Truncated;
        return ImageShape.WholeDisk;
    }

    /// <summary>
    /// What that part holds, as the records themselves.
    /// Read-only, and nothing in the rest of the disk is touched.
    /// </summary>
    public static BootRecordReport Inspect(ISectorReader disk, long length)
    {
        var checks = new List<BootCheck>();
        byte[] first = disk.Read(0, 512);
        // A short read means there is no sector 0 to judge, so the report stops here with no
        // scheme and no loader.
        if (first.Length < 512)
            return new BootRecordReport("None", "No Boot Loader", [new(BootCheckState.Bad, "Sector 0 could not be read.")]);

        // Sector 0: the boot signature, and whether there is any code behind it.
        bool signed = first[510] == 0x55 && first[511] == 0xAA;
        checks.Add(signed
            ? new(BootCheckState.Good, "Boot signature 55 AA in sector 0")
            : new(BootCheckState.Bad, "No boot signature in sector 0 (55 AA missing)"));

        var layout = ClonePlanner.ReadLayout(disk, length);
        string loader = MbrLoader(first);
        // Missing boot code is only worth a note; it counts against a BIOS start only when the
        // table is MBR.
        checks.Add(loader.Length > 0 ? new(BootCheckState.Good, "Boot code in sector 0: {0}", loader)
            : layout is { Scheme: PartitionScheme.Mbr }
                ? new(BootCheckState.Info, "No boot code in sector 0, so this disk cannot start a BIOS PC")
                : new(BootCheckState.Info, "No boot code in sector 0 (normal for UEFI-only disks)"));

        string scheme = layout is null ? "None" : layout.Scheme == PartitionScheme.Gpt ? "GPT" : "MBR";
        bool uefi = false;
        bool bios = false;

        if (layout is { Scheme: PartitionScheme.Gpt } gpt)
        {
            int sector = gpt.SectorSize;
            // The primary GPT header is in LBA 1, so its byte offset is one sector size.
            byte[] header = disk.Read(sector, sector);
            // 92 bytes is the smallest GPT header, and HeaderCrcOk reads that far.
            bool good = header.Length >= 92 && HeaderCrcOk(header);
            checks.Add(good ? new(BootCheckState.Good, "GPT header valid ({0} partitions, {1}-byte sectors)", gpt.Partitions.Count, sector)
                : new(BootCheckState.Bad, "GPT header checksum is wrong"));
            if (good)
            {
                // Offset 32 of the header holds the LBA of the backup header.
                long backup = BinaryPrimitives.ReadInt64LittleEndian(header.AsSpan(32));
                // The backup is read only when it lies past LBA 1 and wholly inside the image;
                // otherwise it is taken as missing.
                byte[] alt = backup > 1 && (backup + 1) * sector <= length ? disk.Read(backup * sector, sector) : [];
                checks.Add(alt.Length >= 92 && Encoding.ASCII.GetString(alt, 0, 8) == "EFI PART" && HeaderCrcOk(alt)
                    ? new(BootCheckState.Good, "Backup GPT found at sector {0}", backup)
                    : new(BootCheckState.Warning, "Backup GPT not found at sector {0} (rebuilt when the disk is restored)", backup));
            }

            // Firmware starts from the EFI system partition's boot file.
            var esp = gpt.Partitions.FirstOrDefault(p => p.Role == PartitionRole.EfiSystem);
            if (esp is not null)
            {
                // An ESP that starts past the end of the image is not read, and the empty result
                // marks it as out of reach rather than broken.
                byte[] efi = esp.StartOffset < length ? disk.Read(esp.StartOffset, 512) : [];
                bool intact = efi.Length == 512 && efi[510] == 0x55 && efi[511] == 0xAA;
                checks.Add(intact ? new(BootCheckState.Good, "EFI system partition with a FAT boot sector")
                    : efi.Length == 0 ? new(BootCheckState.Info, "EFI system partition (outside this image)")
                    : new(BootCheckState.Bad, "EFI system partition has no valid boot sector"));
                // An ESP outside the image still counts as UEFI, since nothing there shows it to
                // be bad.
                uefi = intact || efi.Length == 0;
            }
            else checks.Add(new(BootCheckState.Warning, "No EFI system partition: this disk cannot start in UEFI mode"));

            // GPT boot code sits in a "BIOS boot" partition.
            bios = loader.Length > 0 && gpt.Partitions.Any(p => p.Role == PartitionRole.Other);
        }
        else if (layout is { Scheme: PartitionScheme.Mbr } mbr)
        {
            // The four MBR entries are 16 bytes each from offset 446, and 0x80 in their first byte
            // marks the active one.
            int active = Enumerable.Range(0, 4).Count(i => first[446 + (i * 16)] == 0x80);
            checks.Add(new BootCheck(BootCheckState.Good, "MBR partition table ({0} partitions)", mbr.Partitions.Count));
            checks.Add(active == 1 ? new(BootCheckState.Good, "One active (boot) partition")
                : active == 0 ? new(loader.Length > 0 ? BootCheckState.Warning : BootCheckState.Info, "No active partition marked")
                : new(BootCheckState.Bad, "More than one active partition"));
            bios = loader.Length > 0;
        }
        else checks.Add(new(BootCheckState.Info, "No partition table"));

        // The file system on the partition a BIOS boots is the other half of it.
        if (layout is not null)
        {
            // Only partitions that start inside the image are probed, and at most 16, to keep the
            // number of reads bounded.
            foreach (var p in layout.Partitions.Where(p => p.StartOffset < length).Take(16))
            {
                string fs = FileSystemAt(disk, p.StartOffset);
                if (fs.Length > 0) checks.Add(new(BootCheckState.Good, "Partition at {0}: {1} boot sector", Safety.DestinationGuard.FormatBytes(p.StartOffset), fs));
            }
        }

        // What kind of image this is.
        var shape = ShapeOf(layout, length);
        if (shape == ImageShape.BootRecordsOnly) checks.Add(new(BootCheckState.Info, "Holds the boot records only; the partitions are not in it"));
        if (shape == ImageShape.Truncated) checks.Add(new(BootCheckState.Bad, "Ends before its last partition does: incomplete"));

        // UEFI wins when both are found.
        string style = uefi ? "UEFI" : bios ? "BIOS (Legacy)" : "No Boot Loader";
        return new BootRecordReport(scheme, style, checks);
    }

    /// <summary>What the code in sector 0 is, named after the text it carries.</summary>
    internal static string MbrLoader(byte[] first)
    {
        // 440 bytes of code come before the disk signature; all zeros means there is no code at
        // all.
        if (first.AsSpan(0, 440).IndexOfAnyExcept((byte)0) < 0) return "";
        string text = Encoding.ASCII.GetString(first, 0, 440);
        if (text.Contains("GRUB")) return "GRUB";
        if (text.Contains("Invalid partition table") || text.Contains("Missing operating system")) return "Windows";
        if (text.Contains("SYSLINUX") || text.Contains("isolinux")) return "SYSLINUX";
        if (text.Contains("LILO")) return "LILO";
        return "Present";
    }

    /// <summary>The file system, by its boot sector. Empty where it is not one this reads.</summary>
    private static string FileSystemAt(ISectorReader disk, long offset)
    {
        // 4096 bytes are read because the ext superblock magic sits at 1080, past the first
        // sector.
        byte[] sector = disk.Read(offset, 4096);
        if (sector.Length < 512) return "";
        // Bytes 3 to 10 hold the OEM name, which is space-padded to eight characters.
        string oem = Encoding.ASCII.GetString(sector, 3, 8);
        if (oem == "NTFS    ") return "NTFS";
        if (oem == "EXFAT   ") return "exFAT";
        // FAT32 is checked before FAT because its type label sits at 82, while FAT12/16 keep
        // theirs at 54.
        if (Encoding.ASCII.GetString(sector, 82, 5) == "FAT32") return "FAT32";
        if (Encoding.ASCII.GetString(sector, 54, 3) == "FAT") return "FAT";
        if (oem.StartsWith("-FVE-FS-", StringComparison.Ordinal)) return "BitLocker";
        if (Encoding.ASCII.GetString(sector, 0, 4) == "ReFS" || Encoding.ASCII.GetString(sector, 3, 4) == "ReFS") return "ReFS";
        if (sector.Length >= 1082 && sector[1080] == 0x53 && sector[1081] == 0xEF) return "ext2/3/4";
        if (sector.Length >= 36 && Encoding.ASCII.GetString(sector, 32, 4) == "NXSB") return "APFS";
        return "";
    }

    /// <summary>The CRC at the head of a GPT header, zeroed for the check, as UEFI reads it.</summary>
    private static bool HeaderCrcOk(byte[] header)
    {
        // The size the header gives is clamped between 92 and the bytes read, so a bad size field
        // can neither go out of range nor leave out required fields.
        int size = (int)Math.Clamp(BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(12)), 92u, (uint)header.Length);
        uint stored = BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(16));
        var copy = header.AsSpan(0, size).ToArray();
        // The CRC field itself is zeroed before hashing, since the stored value was computed that
        // way.
        copy.AsSpan(16, 4).Clear();
        return Crc32.Compute(copy) == stored;
    }
}
