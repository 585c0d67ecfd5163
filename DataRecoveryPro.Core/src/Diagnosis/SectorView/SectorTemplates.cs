/*
 * Matches a raw sector buffer against known on-disk layouts (MBR and GPT partition tables, NTFS,
 * exFAT, FAT and BitLocker boot sectors, NTFS MFT records, LUKS, ext, HFS+ and APFS headers) and
 * turns each match into a TemplateSection of labelled fields, each with its byte offset and
 * length. Describe runs every signature test and calls the matching decoders. The decoders read
 * fixed offsets with BinaryPrimitives and share the formatting helpers at the end. GPT entry
 * decoding also needs a caller-supplied SectorContext giving where the entry array starts, how
 * many entries it has and their size. No state is kept between calls.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;

namespace DataRecoveryPro.Core.Diagnosis.SectorView;

/// <summary>
/// Known on-disk structures, decoded field by field with offset, size, and consequence.
/// </summary>
public static class SectorTemplates
{
    /// <summary>
    /// Every template that matches this sector's data. The sector can match several at once.
    /// </summary>
    public static IReadOnlyList<TemplateSection> Describe(ReadOnlySpan<byte> data, long lba, SectorContext? context = null)
    {
        var sections = new List<TemplateSection>();
        // Buffers shorter than 16 bytes return an empty list without trying any template. Each
        // later test also checks the length it needs.
        if (data.Length < 16) return sections;
        // With no context, a default is used. Entry decoding below runs only when GptEntriesLba is
        // zero or more.
        context ??= new SectorContext(-1, 0, 128);

        if (IsGptHeader(data)) sections.Add(GptHeader(data));
        // The sector must be at or after the start of the entry array and hold at least one entry.
        // Sectors past the end of the array are filtered inside GptEntries, which returns null for
        // them.
        if (context.GptEntriesLba >= 0 && lba >= context.GptEntriesLba && data.Length >= context.GptEntrySize)
        {
            var entries = GptEntries(data, lba, context);
            if (entries != null) sections.Add(entries);
        }
        // Boot-sector layouts need the full 512 bytes because they read up to the 55 AA signature
        // at 510–511. The else-if chain reports only the first match. The MBR test comes last, so
        // a sector recognised as a boot sector, which also ends in 55 AA, is never reported as an
        // MBR too.
        if (data.Length >= 512)
        {
            if (Ascii(data, 3, 8) == "NTFS    ") sections.Add(NtfsBoot(data));
            else if (Ascii(data, 3, 8) == "EXFAT   ") sections.Add(ExfatBoot(data));
            else if (Ascii(data, 82, 8) == "FAT32   ") sections.Add(Fat32Boot(data));
            else if (Ascii(data, 54, 5) is "FAT12" or "FAT16" or "FAT  ") sections.Add(Fat16Boot(data));
            else if (Ascii(data, 3, 8) == "-FVE-FS-") sections.Add(BitLocker(data));
            else if (IsMbr(data)) sections.Add(Mbr(data));
        }
        // Tested on its own, outside the 512-byte block, so a short buffer that starts with a
        // record header still decodes.
        if (Ascii(data, 0, 4) is "FILE" or "BAAD") sections.Add(MftRecord(data));
        // The six bytes are the same LUKS magic that the Luks decoder labels.
        if (data.Length >= 6 && data[0] == 0x4C && data[1] == 0x55 && data[2] == 0x4B && data[3] == 0x53 &&
            data[4] == 0xBA && data[5] == 0xBE) sections.Add(Luks(data));
        // Offsets are relative to the start of the ext superblock. The two-byte magic alone
        // matches too much random data, so the state and block-size checks below add plausibility.
        if (data.Length >= 96 && BinaryPrimitives.ReadUInt16LittleEndian(data[56..]) == 0xEF53)
        {
            byte state = data[58];
            // A state of 1 to 4 and a block-size exponent of at most 6 are required. An exponent
            // of 6 gives 1024 << 6 = 65,536-byte blocks.
            if (state >= 1 && state <= 4 && BinaryPrimitives.ReadUInt32LittleEndian(data[24..]) <= 6)
                sections.Add(ExtSuperblock(data));
        }
        // 'H' followed by '+' or 'X', then a big-endian version of 4 or 5.
        if (data.Length >= 128 && data[0] == 0x48 && (data[1] == 0x2B || data[1] == 0x58) &&
            BinaryPrimitives.ReadUInt16BigEndian(data[2..]) is 4 or 5) sections.Add(HfsPlus(data));
        if (data.Length >= 128 && Ascii(data, 32, 4) == "NXSB") sections.Add(Apfs(data));
        return sections;
    }

    // ------------------------------ MBR and GPT ------------------------------

    private static bool IsMbr(ReadOnlySpan<byte> d)
    {
        // Without the 55 AA signature, the sector is not an MBR.
        if (d[510] != 0x55 || d[511] != 0xAA) return false;
        // Each of the four status bytes must be 0 or 0x80. This rejects most non-MBR sectors that
        // happen to end in 55 AA.
        for (int i = 0; i < 4; i++) if (d[446 + i * 16] is not (0 or 0x80)) return false;
        return true;
    }

    private static TemplateSection Mbr(ReadOnlySpan<byte> d)
    {
        var fields = new List<TemplateField>
        {
            new("Disk Signature", Hex32(BinaryPrimitives.ReadUInt32LittleEndian(d[440..])), 440, 4),
        };
        for (int i = 0; i < 4; i++)
        {
            // The four 16-byte entries start at 446. For example, partition 3 starts at 446 + 2 ×
            // 16 = 478.
            int at = 446 + i * 16;
            byte type = d[at + 4];
            uint start = BinaryPrimitives.ReadUInt32LittleEndian(d[(at + 8)..]);
            uint count = BinaryPrimitives.ReadUInt32LittleEndian(d[(at + 12)..]);
            string text = type == 0
                ? "Empty"
                : $"{MbrTypeName(type)} (0x{type:X2}){(d[at] == 0x80 ? ", active" : "")} · start sector {N(start)} · {N(count)} sectors ({Bytes(count * 512L)})";
            fields.Add(new TemplateField($"Partition {i + 1}", text, at, 16));
        }
        fields.Add(new TemplateField("Boot Signature", $"{d[510]:X2} {d[511]:X2}", 510, 2));
        // Byte 450 is the type byte of the first entry only (446 + 4).
        bool protective = d[450] == 0xEE;
        return new TemplateSection("Master Boot Record (MBR)", fields,
            protective ? "Protective MBR: the real partition table is the GPT in sector 1." : null);
    }

    /// <summary>
    /// Any type byte not listed maps to "Other".
    /// </summary>
    public static string MbrTypeName(byte type) => type switch
    {
        0x01 => "FAT12",
        0x04 or 0x06 or 0x0E => "FAT16",
        0x05 or 0x0F => "Extended",
        0x07 => "NTFS / exFAT",
        0x0B or 0x0C => "FAT32",
        0x11 or 0x14 or 0x16 or 0x17 or 0x1B or 0x1C => "Hidden",
        0x27 => "Windows Recovery",
        0x42 => "Dynamic Disk",
        0x82 => "Linux Swap",
        0x83 => "Linux",
        0x8E => "Linux LVM",
        0xA5 => "FreeBSD",
        0xAF => "HFS / HFS+",
        0xEE => "GPT Protective",
        0xEF => "EFI System",
        0xFB => "VMware VMFS",
        0xFD => "Linux RAID",
        _ => "Other",
    };

    /// <summary>
    /// 92 bytes cover the last header field read, the entries CRC at 88–91.
    /// </summary>
    private static bool IsGptHeader(ReadOnlySpan<byte> d) => d.Length >= 92 && Ascii(d, 0, 8) == "EFI PART";

    private static TemplateSection GptHeader(ReadOnlySpan<byte> d)
    {
        // The high 16 bits are the major number and the low 16 bits the minor, so 0x00010000 shows
        // as "1.0".
        uint revision = BinaryPrimitives.ReadUInt32LittleEndian(d[8..]);
        var fields = new List<TemplateField>
        {
            new("Signature", "EFI PART", 0, 8),
            new("Revision", $"{revision >> 16}.{revision & 0xFFFF}", 8, 4),
            new("Header Size", N(BinaryPrimitives.ReadUInt32LittleEndian(d[12..])) + " bytes", 12, 4),
            new("Header CRC32", Hex32(BinaryPrimitives.ReadUInt32LittleEndian(d[16..])), 16, 4),
            new("This Header At Sector", N(BinaryPrimitives.ReadInt64LittleEndian(d[24..])), 24, 8),
            new("Backup Header At Sector", N(BinaryPrimitives.ReadInt64LittleEndian(d[32..])), 32, 8),
            new("First Usable Sector", N(BinaryPrimitives.ReadInt64LittleEndian(d[40..])), 40, 8),
            new("Last Usable Sector", N(BinaryPrimitives.ReadInt64LittleEndian(d[48..])), 48, 8),
            new("Disk GUID", GuidText(d[56..]), 56, 16),
            new("Partition Entries At Sector", N(BinaryPrimitives.ReadInt64LittleEndian(d[72..])), 72, 8),
            new("Number Of Entries", N(BinaryPrimitives.ReadUInt32LittleEndian(d[80..])), 80, 4),
            new("Size Of Each Entry", N(BinaryPrimitives.ReadUInt32LittleEndian(d[84..])) + " bytes", 84, 4),
            new("Entries CRC32", Hex32(BinaryPrimitives.ReadUInt32LittleEndian(d[88..])), 88, 4),
        };
        return new TemplateSection("GPT Header", fields, null);
    }

    private static TemplateSection? GptEntries(ReadOnlySpan<byte> d, long lba, SectorContext c)
    {
        // The size is floored at 128 because each entry's name is read from bytes 56 to 128. A
        // smaller context value would make that slice overrun the entry.
        int entrySize = Math.Max(c.GptEntrySize, 128);
        // The whole buffer is treated as one sector when working out which entries it holds.
        int perSector = d.Length;
        // Index of the first entry in this buffer. For example, two sectors past the array start,
        // with 512-byte buffers and 128-byte entries: 2 × 512 / 128 = 8, so entries 9 to 12 are
        // shown.
        long first = (lba - c.GptEntriesLba) * perSector / entrySize;
        // A sector past the last entry gets no section at all.
        if (first >= c.GptEntryCount) return null;

        var fields = new List<TemplateField>();
        // Stops at the end of the buffer or at the entry count, whichever comes first.
        for (int at = 0; at + entrySize <= d.Length && first + at / entrySize < c.GptEntryCount; at += entrySize)
        {
            var e = d.Slice(at, entrySize);
            Guid type = new(e[..16]);
            // An all-zero type GUID marks an unused slot. It is skipped, so entry numbers can have
            // gaps.
            if (type == Guid.Empty) continue;
            long first2 = BinaryPrimitives.ReadInt64LittleEndian(e[32..]);
            long last = BinaryPrimitives.ReadInt64LittleEndian(e[40..]);
            // The name is 72 bytes of UTF-16LE, which is 36 characters, padded with NULs that are
            // trimmed.
            string name = Encoding.Unicode.GetString(e[56..128]).TrimEnd('\0');
            // Ranges are inclusive and sized with 512-byte sectors. For example, sectors 2,048 to
            // 4,095 give 2,048 × 512 = 1 MB.
            fields.Add(new TemplateField($"Entry {first + at / entrySize + 1}",
                $"{GptTypeName(type)}{(name.Length > 0 ? " \"" + name + "\"" : "")} · sectors {N(first2)} to {N(last)} ({Bytes((last - first2 + 1) * 512)})",
                at, entrySize));
        }
        // When every slot was empty, a section with a note is still returned, so the user sees
        // that the sector is part of the table.
        return fields.Count == 0
            ? new TemplateSection("GPT Partition Entries", fields, "Every entry in this sector is empty.")
            : new TemplateSection("GPT Partition Entries", fields, null);
    }

    /// <summary>
    /// Guid.ToString gives lowercase hex, so it is upper-cased to match the table. Unknown GUIDs
    /// are returned in the lowercase form.
    /// </summary>
    public static string GptTypeName(Guid type) => type.ToString().ToUpperInvariant() switch
    {
        "C12A7328-F81F-11D2-BA4B-00A0C93EC93B" => "EFI System",
        "E3C9E316-0B5C-4DB8-817D-F92DF00215AE" => "Microsoft Reserved",
        "EBD0A0A2-B9E5-4433-87C0-68B6B72699C7" => "Basic Data (NTFS, FAT, exFAT)",
        "DE94BBA4-06D1-4D40-A16A-BFD50179D6AC" => "Windows Recovery",
        "5808C8AA-7E8F-42E0-85D2-E1E90434CFB3" => "LDM Metadata",
        "AF9B60A0-1431-4F62-BC68-3311714A69AD" => "LDM Data",
        "E75CAF8F-F680-4CEE-AFA3-B001E56EFC2D" => "Storage Spaces",
        "0FC63DAF-8483-4772-8E79-3D69D8477DE4" => "Linux Filesystem",
        "A19D880F-05FC-4D3B-A006-743F0F84911E" => "Linux RAID",
        "E6D6D379-F507-44C2-A23C-238F2A3DF928" => "Linux LVM",
        "0657FD6D-A4AB-43C4-84E5-0933C84B4F4F" => "Linux Swap",
        "48465300-0000-11AA-AA11-00306543ECAC" => "Apple HFS+",
        "7C3457EF-0000-11AA-AA11-00306543ECAC" => "Apple APFS",
        "6A898CC3-1DD2-11B2-99A6-080020736631" => "ZFS",
        "516E7CB6-6ECF-11D6-8FF8-00022D09712B" => "FreeBSD UFS",
        "21686148-6449-6E6F-744E-656564454649" => "BIOS Boot",
        _ => type.ToString(),
    };

    // ------------------------------ Filesystems ------------------------------

    private static TemplateSection NtfsBoot(ReadOnlySpan<byte> d)
    {
        // The cluster size and record size below are derived from these boot-sector values rather
        // than assumed.
        int bps = BinaryPrimitives.ReadUInt16LittleEndian(d[11..]);
        // Values above 128 are powers of two. For example, 244 gives 1 << 12 = 4,096 sectors.
        int spc = Cluster(d[13]);
        long cluster = (long)bps * spc;
        sbyte mftRecord = (sbyte)d[64];
        // A negative signed byte means 2^-value bytes, and a positive one means that many
        // clusters. For example, 0xF6 is -10, giving 1,024 bytes.
        long recordSize = mftRecord < 0 ? 1L << -mftRecord : mftRecord * cluster;
        long totalSectors = BinaryPrimitives.ReadInt64LittleEndian(d[40..]);
        // Converting to a sector multiplies by sectors per cluster. The result counts from the
        // partition start, not the disk.
        long mftCluster = BinaryPrimitives.ReadInt64LittleEndian(d[48..]);
        return new TemplateSection("NTFS Boot Sector", new List<TemplateField>
        {
            new("OEM ID", "NTFS", 3, 8),
            new("Bytes Per Sector", N(bps), 11, 2),
            new("Sectors Per Cluster", N(spc) + " (" + Bytes(cluster) + " clusters)", 13, 1),
            new("Hidden Sectors (Partition Start)", N(BinaryPrimitives.ReadUInt32LittleEndian(d[28..])), 28, 4),
            new("Total Sectors", N(totalSectors) + " (" + Bytes(totalSectors * bps) + ")", 40, 8),
            new("$MFT Cluster", N(mftCluster) + " (sector " + N(mftCluster * spc) + " of the partition)", 48, 8),
            new("$MFTMirr Cluster", N(BinaryPrimitives.ReadInt64LittleEndian(d[56..])), 56, 8),
            new("MFT Record Size", Bytes(recordSize), 64, 1),
            new("Index Block Size", Bytes((sbyte)d[68] < 0 ? 1L << -(sbyte)d[68] : (sbyte)d[68] * cluster), 68, 1),
            new("Volume Serial", BinaryPrimitives.ReadUInt64LittleEndian(d[72..]).ToString("X16", CultureInfo.InvariantCulture), 72, 8),
            new("Boot Signature", $"{d[510]:X2} {d[511]:X2}", 510, 2),
        }, "The backup copy of this sector is the last sector of the partition.");
    }

    private static TemplateSection ExfatBoot(ReadOnlySpan<byte> d)
    {
        // Both are stored as exponents. For example, 9 and 3 give 512-byte sectors and 8 sectors
        // per cluster, which is 4 KB clusters.
        int perSector = 1 << d[108];
        int perCluster = 1 << d[109];
        return new TemplateSection("exFAT Boot Sector", new List<TemplateField>
        {
            new("Partition Offset (Sectors)", N(BinaryPrimitives.ReadInt64LittleEndian(d[64..])), 64, 8),
            new("Volume Length (Sectors)", N(BinaryPrimitives.ReadInt64LittleEndian(d[72..])), 72, 8),
            new("FAT Offset (Sectors)", N(BinaryPrimitives.ReadUInt32LittleEndian(d[80..])), 80, 4),
            new("FAT Length (Sectors)", N(BinaryPrimitives.ReadUInt32LittleEndian(d[84..])), 84, 4),
            new("Cluster Heap Offset (Sectors)", N(BinaryPrimitives.ReadUInt32LittleEndian(d[88..])), 88, 4),
            new("Cluster Count", N(BinaryPrimitives.ReadUInt32LittleEndian(d[92..])), 92, 4),
            new("Root Directory Cluster", N(BinaryPrimitives.ReadUInt32LittleEndian(d[96..])), 96, 4),
            new("Volume Serial", Hex32(BinaryPrimitives.ReadUInt32LittleEndian(d[100..])), 100, 4),
            new("Bytes Per Sector", N(perSector), 108, 1),
            new("Sectors Per Cluster", N(perCluster) + " (" + Bytes((long)perSector * perCluster) + " clusters)", 109, 1),
            new("Number Of FATs", N(d[110]), 110, 1),
            new("Percent In Use", d[112] == 0xFF ? "Not known" : $"{d[112]}%", 112, 1),
        }, null);
    }

    private static TemplateSection Fat32Boot(ReadOnlySpan<byte> d)
    {
        // The BIOS parameter block fields are the same for FAT12, FAT16 and FAT32. Only the
        // extended fields differ.
        var fields = FatCommon(d);
        fields.Add(new("Sectors Per FAT", N(BinaryPrimitives.ReadUInt32LittleEndian(d[36..])), 36, 4));
        fields.Add(new("Root Directory Cluster", N(BinaryPrimitives.ReadUInt32LittleEndian(d[44..])), 44, 4));
        fields.Add(new("FSInfo Sector", N(BinaryPrimitives.ReadUInt16LittleEndian(d[48..])), 48, 2));
        fields.Add(new("Backup Boot Sector", N(BinaryPrimitives.ReadUInt16LittleEndian(d[50..])), 50, 2));
        // In the FAT32 layout, the serial and label sit 28 bytes later than in FAT12/16 (67 and 71
        // versus 39 and 43).
        fields.Add(new("Volume Serial", Hex32(BinaryPrimitives.ReadUInt32LittleEndian(d[67..])), 67, 4));
        fields.Add(new("Volume Label", Ascii(d, 71, 11).Trim(), 71, 11));
        return new TemplateSection("FAT32 Boot Sector", fields, null);
    }

    /// <summary>
    /// Serves FAT12, FAT16 and the plain "FAT" label alike. The title comes from the label at 54,
    /// for example "FAT16 Boot Sector".
    /// </summary>
    private static TemplateSection Fat16Boot(ReadOnlySpan<byte> d)
    {
        var fields = FatCommon(d);
        fields.Add(new("Sectors Per FAT", N(BinaryPrimitives.ReadUInt16LittleEndian(d[22..])), 22, 2));
        fields.Add(new("Root Directory Entries", N(BinaryPrimitives.ReadUInt16LittleEndian(d[17..])), 17, 2));
        fields.Add(new("Volume Serial", Hex32(BinaryPrimitives.ReadUInt32LittleEndian(d[39..])), 39, 4));
        fields.Add(new("Volume Label", Ascii(d, 43, 11).Trim(), 43, 11));
        // Trimming turns the label "FAT  " into the title "FAT Boot Sector".
        return new TemplateSection(Ascii(d, 54, 5).Trim() + " Boot Sector", fields, null);
    }

    private static List<TemplateField> FatCommon(ReadOnlySpan<byte> d)
    {
        // The 16-bit total at offset 19 is zero when the volume is too large for it. In that case
        // the 32-bit total at offset 32 is used.
        uint sectors = BinaryPrimitives.ReadUInt16LittleEndian(d[19..]);
        if (sectors == 0) sectors = BinaryPrimitives.ReadUInt32LittleEndian(d[32..]);
        int perSector = BinaryPrimitives.ReadUInt16LittleEndian(d[11..]);
        return new List<TemplateField>
        {
            new("OEM ID", Ascii(d, 3, 8).Trim(), 3, 8),
            new("Bytes Per Sector", N(perSector), 11, 2),
            new("Sectors Per Cluster", N(d[13]) + " (" + Bytes((long)perSector * d[13]) + " clusters)", 13, 1),
            new("Reserved Sectors", N(BinaryPrimitives.ReadUInt16LittleEndian(d[14..])), 14, 2),
            new("Number Of FATs", N(d[16]), 16, 1),
            new("Media Descriptor", $"0x{d[21]:X2}", 21, 1),
            new("Hidden Sectors (Partition Start)", N(BinaryPrimitives.ReadUInt32LittleEndian(d[28..])), 28, 4),
            new("Total Sectors", N(sectors) + " (" + Bytes(sectors * perSector) + ")", 32, 4),
        };
    }

    /// <summary>
    /// The three values are byte positions, not sectors, and are shown unconverted.
    /// </summary>
    private static TemplateSection BitLocker(ReadOnlySpan<byte> d) => new("BitLocker Volume Header", new List<TemplateField>
    {
        new("Signature", "-FVE-FS-", 3, 8),
        new("Bytes Per Sector", N(BinaryPrimitives.ReadUInt16LittleEndian(d[11..])), 11, 2),
        new("Metadata Block 1 At Byte", N(BinaryPrimitives.ReadInt64LittleEndian(d[176..])), 176, 8),
        new("Metadata Block 2 At Byte", N(BinaryPrimitives.ReadInt64LittleEndian(d[184..])), 184, 8),
        new("Metadata Block 3 At Byte", N(BinaryPrimitives.ReadInt64LittleEndian(d[192..])), 192, 8),
    }, "Encrypted: the files are read after the volume is unlocked with its password or recovery key.");

    // ------------------------------ File system metadata ------------------------------

    private static TemplateSection MftRecord(ReadOnlySpan<byte> d)
    {
        var fields = new List<TemplateField>();
        // Below 48 bytes, an empty section with only the title is returned.
        if (d.Length < 48) return new TemplateSection("NTFS MFT Record", fields, null);

        // Bit 0 marks the record in use and bit 1 a directory. Clear bit 0 means the record is
        // free, which is how deleted files appear.
        ushort flags = BinaryPrimitives.ReadUInt16LittleEndian(d[22..]);
        string text = (flags & 1) != 0 ? "In use" : "Deleted (free record)";
        if ((flags & 2) != 0) text += ", directory";
        fields.Add(new TemplateField("Signature", Ascii(d, 0, 4) == "BAAD" ? "BAAD (damaged record)" : "FILE", 0, 4));
        fields.Add(new TemplateField("Log Sequence Number", N(BinaryPrimitives.ReadInt64LittleEndian(d[8..])), 8, 8));
        fields.Add(new TemplateField("Sequence Number", N(BinaryPrimitives.ReadUInt16LittleEndian(d[16..])), 16, 2));
        fields.Add(new TemplateField("Hard Links", N(BinaryPrimitives.ReadUInt16LittleEndian(d[18..])), 18, 2));
        fields.Add(new TemplateField("First Attribute At", N(BinaryPrimitives.ReadUInt16LittleEndian(d[20..])), 20, 2));
        fields.Add(new TemplateField("Flags", text, 22, 2));
        fields.Add(new TemplateField("Used Size", N(BinaryPrimitives.ReadUInt32LittleEndian(d[24..])) + " bytes", 24, 4));
        fields.Add(new TemplateField("Allocated Size", N(BinaryPrimitives.ReadUInt32LittleEndian(d[28..])) + " bytes", 28, 4));
        // The low 48 bits hold the record number. The upper 16 bits, a sequence number, are masked
        // off.
        long parent = BinaryPrimitives.ReadInt64LittleEndian(d[32..]) & 0xFFFFFFFFFFFFL;
        fields.Add(new TemplateField("Base Record", parent == 0 ? "This is a base record" : "Extension of record " + N(parent), 32, 8));
        if (d.Length >= 48) fields.Add(new TemplateField("Record Number", N(BinaryPrimitives.ReadUInt32LittleEndian(d[44..])), 44, 4));

        // The attribute walk starts at the first-attribute offset read from the header.
        int at = BinaryPrimitives.ReadUInt16LittleEndian(d[20..]);
        // The walk is capped at 64 attributes. It also needs an offset of at least 24 and a whole
        // 16-byte header in the buffer, so a corrupt chain cannot loop or read out of range.
        for (int count = 0; count < 64 && at >= 24 && at + 16 <= d.Length; count++)
        {
            uint type = BinaryPrimitives.ReadUInt32LittleEndian(d[at..]);
            // 0xFFFFFFFF marks the end of the attribute list.
            if (type == 0xFFFFFFFF)
            {
                fields.Add(new TemplateField("End Of Attributes", "0xFFFFFFFF", at, 4));
                break;
            }
            int length = (int)BinaryPrimitives.ReadUInt32LittleEndian(d[(at + 4)..]);
            // A length under 16 would stall or rewind the walk. An attribute may run up to 512
            // bytes past the buffer, so a record split across sectors still lists it, with its
            // field length clipped below.
            if (length < 16 || at + length > d.Length + 512) break;
            // The byte at offset 8 is zero for resident attributes.
            bool resident = d[at + 8] == 0;
            int nameLength = d[at + 9];
            int nameAt = BinaryPrimitives.ReadUInt16LittleEndian(d[(at + 10)..]);
            // The name is UTF-16 at an offset relative to the attribute. It is shown only if it
            // fits in the buffer.
            string name = nameLength > 0 && at + nameAt + nameLength * 2 <= d.Length
                ? " \"" + Encoding.Unicode.GetString(d.Slice(at + nameAt, nameLength * 2)) + "\""
                : "";
            string summary = resident ? "resident" : "non-resident";
            if (type == 0x30 && resident && at + 24 <= d.Length)
            {
                // A resident file name: the parent directory and the name itself.
                int file = at + BinaryPrimitives.ReadUInt16LittleEndian(d[(at + 20)..]);
                // In the file-name content, the first 8 bytes are the parent reference, byte 64 is
                // the name length in characters and the name starts at byte 66.
                if (file + 66 <= d.Length)
                {
                    int len = d[file + 64];
                    if (file + 66 + len * 2 <= d.Length)
                        summary += " · \"" + Encoding.Unicode.GetString(d.Slice(file + 66, len * 2)) + "\"" +
                            " in record " + N(BinaryPrimitives.ReadInt64LittleEndian(d[file..]) & 0xFFFFFFFFFFFFL);
                }
            }
            else if (!resident && at + 56 <= d.Length)
                summary += " · " + Bytes(BinaryPrimitives.ReadInt64LittleEndian(d[(at + 48)..]));
            // The field length is clipped to the buffer end so the highlighted span stays inside
            // the data.
            fields.Add(new TemplateField($"Attribute 0x{type:X2} {AttributeName(type)}{name}",
                summary, at, Math.Min(length, d.Length - at)));
            // Advancing by the declared length reaches the next attribute header.
            at += length;
        }
        return new TemplateSection("NTFS MFT Record", fields,
            "Shown as stored: the update sequence fix-up is not applied.");
    }

    /// <summary>
    /// Unknown types get an empty name, so the label shows only the hex code.
    /// </summary>
    private static string AttributeName(uint type) => type switch
    {
        0x10 => "$STANDARD_INFORMATION",
        0x20 => "$ATTRIBUTE_LIST",
        0x30 => "$FILE_NAME",
        0x40 => "$OBJECT_ID",
        0x50 => "$SECURITY_DESCRIPTOR",
        0x60 => "$VOLUME_NAME",
        0x70 => "$VOLUME_INFORMATION",
        0x80 => "$DATA",
        0x90 => "$INDEX_ROOT",
        0xA0 => "$INDEX_ALLOCATION",
        0xB0 => "$BITMAP",
        0xC0 => "$REPARSE_POINT",
        0xD0 => "$EA_INFORMATION",
        0xE0 => "$EA",
        0x100 => "$LOGGED_UTILITY_STREAM",
        _ => "",
    };

    private static TemplateSection ExtSuperblock(ReadOnlySpan<byte> d)
    {
        // The stored value is an exponent on 1,024. For example, 2 gives 4,096-byte blocks.
        long block = 1024L << (int)BinaryPrimitives.ReadUInt32LittleEndian(d[24..]);
        long blocks = BinaryPrimitives.ReadUInt32LittleEndian(d[4..]);
        // When the 96-byte word is absent, it is read as 0.
        uint compat = d.Length >= 100 ? BinaryPrimitives.ReadUInt32LittleEndian(d[96..]) : 0;
        // When bit 0x80 of that word is set, offset 336 holds the high 32 bits of the block count.
        if ((compat & 0x80) != 0 && d.Length >= 340)
            blocks |= (long)BinaryPrimitives.ReadUInt32LittleEndian(d[336..]) << 32;
        // Either bit 0x40 or bit 0x80 of the word at 96 gives ext4. Otherwise, bit 0x4 of the word
        // at 92 gives ext3, and anything else is ext2.
        string generation = (compat & 0x40) != 0 || (compat & 0x80) != 0
            ? "ext4"
            : (d.Length >= 96 && (BinaryPrimitives.ReadUInt32LittleEndian(d[92..]) & 0x4) != 0 ? "ext3" : "ext2");
        var fields = new List<TemplateField>
        {
            new("Inodes", N(BinaryPrimitives.ReadUInt32LittleEndian(d[0..])), 0, 4),
            new("Blocks", N(blocks) + " (" + Bytes(blocks * block) + ")", 4, 4),
            new("Free Blocks", N(BinaryPrimitives.ReadUInt32LittleEndian(d[12..])), 12, 4),
            new("Free Inodes", N(BinaryPrimitives.ReadUInt32LittleEndian(d[16..])), 16, 4),
            new("Block Size", Bytes(block), 24, 4),
            new("Blocks Per Group", N(BinaryPrimitives.ReadUInt32LittleEndian(d[32..])), 32, 4),
            new("Inodes Per Group", N(BinaryPrimitives.ReadUInt32LittleEndian(d[40..])), 40, 4),
            new("Last Written", Unix(BinaryPrimitives.ReadUInt32LittleEndian(d[48..])), 48, 4),
            new("Magic", "0xEF53", 56, 2),
            new("State", (BinaryPrimitives.ReadUInt16LittleEndian(d[58..]) & 1) != 0 ? "Cleanly unmounted" : "Not cleanly unmounted", 58, 2),
        };
        // UUID bytes are taken in stored order, big-endian, rather than the mixed layout used for
        // GPT.
        if (d.Length >= 120) fields.Add(new TemplateField("UUID", GuidText(d[104..], true), 104, 16));
        if (d.Length >= 136) fields.Add(new TemplateField("Volume Name", Ascii(d, 120, 16).TrimEnd('\0'), 120, 16));
        return new TemplateSection(generation + " Superblock", fields,
            "The superblock lies 1,024 bytes into the partition; backups are at the start of some block groups.");
    }

    /// <summary>
    /// All HFS+ fields are big-endian. The title says HFSX when the second byte is 'X'.
    /// </summary>
    private static TemplateSection HfsPlus(ReadOnlySpan<byte> d) => new(
        d[1] == 0x58 ? "HFSX Volume Header" : "HFS+ Volume Header", new List<TemplateField>
        {
            new("Signature", Ascii(d, 0, 2), 0, 2),
            new("Version", N(BinaryPrimitives.ReadUInt16BigEndian(d[2..])), 2, 2),
            new("Files", N(BinaryPrimitives.ReadUInt32BigEndian(d[32..])), 32, 4),
            new("Folders", N(BinaryPrimitives.ReadUInt32BigEndian(d[36..])), 36, 4),
            new("Block Size", Bytes(BinaryPrimitives.ReadUInt32BigEndian(d[40..])), 40, 4),
            new("Total Blocks", N(BinaryPrimitives.ReadUInt32BigEndian(d[44..])), 44, 4),
            new("Free Blocks", N(BinaryPrimitives.ReadUInt32BigEndian(d[48..])), 48, 4),
        }, "The volume header lies 1,024 bytes into the partition.");

    /// <summary>
    /// The values are little-endian, but the UUID is read big-endian.
    /// </summary>
    private static TemplateSection Apfs(ReadOnlySpan<byte> d) => new("APFS Container Superblock", new List<TemplateField>
    {
        new("Magic", "NXSB", 32, 4),
        new("Block Size", Bytes(BinaryPrimitives.ReadUInt32LittleEndian(d[36..])), 36, 4),
        new("Block Count", N(BinaryPrimitives.ReadInt64LittleEndian(d[40..])), 40, 8),
        new("Container UUID", GuidText(d[72..], true), 72, 16),
        new("Transaction ID", N(BinaryPrimitives.ReadInt64LittleEndian(d[16..])), 16, 8),
    }, null);

    private static TemplateSection Luks(ReadOnlySpan<byte> d)
    {
        // LUKS stores its fields big-endian. The version decides which further fields are decoded.
        int version = BinaryPrimitives.ReadUInt16BigEndian(d[6..]);
        var fields = new List<TemplateField>
        {
            new("Magic", "LUKS\\xBA\\xBE", 0, 6),
            new("Version", N(version), 6, 2),
        };
        // Version 1 text fields are fixed-width, NUL-padded ASCII. Ascii returns an empty string
        // for any range past the buffer end.
        if (version == 1 && d.Length >= 168)
        {
            fields.Add(new("Cipher", Ascii(d, 8, 32).TrimEnd('\0'), 8, 32));
            fields.Add(new("Cipher Mode", Ascii(d, 40, 32).TrimEnd('\0'), 40, 32));
            fields.Add(new("Hash", Ascii(d, 72, 32).TrimEnd('\0'), 72, 32));
            fields.Add(new("Data Starts At Sector", N(BinaryPrimitives.ReadUInt32BigEndian(d[104..])), 104, 4));
            fields.Add(new("UUID", Ascii(d, 168, 40).TrimEnd('\0'), 168, 40));
        }
        else if (version == 2 && d.Length >= 256)
        {
            // Version 2 stores the header size as an 8-byte big-endian byte count.
            fields.Add(new("Header Size", Bytes(BinaryPrimitives.ReadInt64BigEndian(d[8..])), 8, 8));
            fields.Add(new("Label", Ascii(d, 24, 48).TrimEnd('\0'), 24, 48));
            fields.Add(new("UUID", Ascii(d, 168, 40).TrimEnd('\0'), 168, 40));
        }
        return new TemplateSection("LUKS Header", fields, "Encrypted: the files are read after the volume is unlocked with its passphrase.");
    }

    // ------------------------------ Helpers ------------------------------

    private static int Cluster(byte raw) => raw > 128 ? 1 << (256 - raw) : raw;

    private static string Ascii(ReadOnlySpan<byte> d, int at, int length)
    {
        // A range past the buffer end gives an empty string, which fails every signature
        // comparison.
        if (at + length > d.Length) return "";
        var chars = new char[length];
        // Printable ASCII (32 to 126) and NUL are kept as-is, and every other byte becomes '.'.
        // Keeping NUL lets callers trim padding with TrimEnd('\0').
        for (int i = 0; i < length; i++) chars[i] = d[at + i] is >= 32 and < 127 or 0 ? (char)d[at + i] : '.';
        return new string(chars);
    }

    /// <summary>
    /// By default the first three groups are read little-endian, as GPT stores them. With
    /// bigEndian, the bytes are taken in order.
    /// </summary>
    private static string GuidText(ReadOnlySpan<byte> d, bool bigEndian = false) =>
        (bigEndian ? new Guid(d[..16], bigEndian: true) : new Guid(d[..16])).ToString().ToUpperInvariant();

    private static string Hex32(uint v) => "0x" + v.ToString("X8", CultureInfo.InvariantCulture);
    /// <summary>
    /// Grouped with commas in every locale, for example 1234567 becomes "1,234,567".
    /// </summary>
    private static string N(long v) => v.ToString("N0", CultureInfo.InvariantCulture);
    /// <summary>
    /// A zero timestamp shows as a dash instead of 1970.
    /// </summary>
    private static string Unix(uint seconds) => seconds == 0 ? "—" :
        DateTimeOffset.FromUnixTimeSeconds(seconds).UtcDateTime.ToString("yyyy-MM-dd HH:mm 'UTC'", CultureInfo.InvariantCulture);
    public static string Bytes(long bytes)
    {
        // Negative counts, such as an inverted range, show as a dash.
        if (bytes < 0) return "—";
        string[] unit = { "bytes", "KB", "MB", "GB", "TB", "PB" };
        double v = bytes;
        int u = 0;
        // Divides by 1,024 until the value is under 1,024 or the unit reaches PB.
        while (v >= 1024 && u < unit.Length - 1) { v /= 1024; u++; }
        // Under 1,024, the exact count is shown. At 100 or more there are no decimals, and below
        // that one decimal is shown: 1,536 gives "1.5 KB" and 153,600 gives "150 KB".
        return u == 0 ? bytes.ToString("N0", CultureInfo.InvariantCulture) + " bytes" : v.ToString(v >= 100 ? "0" : "0.#", CultureInfo.InvariantCulture) + " " + unit[u];
    }
}
