/*
 * Lays out a 4 MiB FAT16 image in memory and writes it as card.img in a new temporary folder. It
 * also keeps the plain bytes of each file, so recovered copies can be compared against them. Build
 * fills the boot sector, then Put places each file at the next cluster with its root entry.
 * Deleted entries start with 0xE5 and have no FAT chain, while the live file is chained. After
 * that, both FAT copies are written and the PNG is placed at PictureCluster with no entry naming
 * it. The fill byte changes both the volume serial and the picture's pixels, and Dispose removes
 * the folder.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Text;
using DataRecoveryPro.Core.Devices;

namespace DataRecoveryPro.Core.Tests.Scanning;

/// <summary>
/// A small FAT16 disk image written byte by byte, as a memory card looks after some of its files
/// were deleted: one live file, deleted files whose directory entries still name them (a text
/// note, a ZIP archive and an e-mail), and a PNG picture in free space that no entry names any
/// more, so only its content can find it.
/// </summary>
internal sealed class RecoverDisk : IDisposable
{
    /// <summary>
    /// The layout is sector 0 for boot, sectors 1–32 and 33–64 for the two FATs, and 65–96 for the
    /// root, so data begins at sector 97 (1 + 2·32 + 32), which is cluster 2.
    /// </summary>
    public const int Sector = 512;
    public const int Sectors = 8192;            // 4 MiB
    private const int FatSectors = 32;
    private const int RootSectors = 32;         // 512 entries
    private const int FirstData = 1 + 2 * FatSectors + RootSectors;

    /// <summary>The cluster the PNG lies at, named by nothing.</summary>
    public const int PictureCluster = 300;

    /// <summary>
    /// Two disks built with different fill values differ in both the serial and the PNG.
    /// </summary>
    public RecoverDisk(byte fill = 0)
    {
        // Each instance gets its own folder, so tests running in parallel share no files.
        Folder = Directory.CreateTempSubdirectory("drp-scanning-").FullName;
        // Each line is 49 bytes, so the notes are 1960 bytes and take four one-sector clusters.
        Notes = Encoding.ASCII.GetBytes(string.Concat(Enumerable.Range(1, 40).Select(i => $"Line {i:00} of the meeting notes that were deleted.\r\n")));
        Archive = MakeZip(("holiday/beach.txt", "Sand and sea."), ("holiday/hills.txt", "Green hills."));
        // The package holds a content-types part and word/document.xml, so it has the shape of a
        // .docx.
        Document = MakeZip(
            ("[Content_Types].xml", "<?xml version=\"1.0\"?><Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\">"
                + "<Override PartName=\"/word/document.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.wordprocessingml.document.main+xml\"/></Types>"),
            ("word/document.xml", "<?xml version=\"1.0\"?><w:document xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\">"
                + "<w:body><w:p><w:r><w:t>Quarterly figures for the board.</w:t></w:r></w:p></w:body></w:document>"));
        // The message is a set of header lines, a blank line, and then a plain-text body.
        Mail = Encoding.ASCII.GetBytes(
            "From: Anna <anna@example.org>\r\nTo: Ben <ben@example.org>\r\nSubject: Lunch on Friday\r\n"
            + "Date: Fri, 3 Jan 2025 10:00:00 +0000\r\nContent-Type: text/plain; charset=us-ascii\r\n\r\n"
            + "Shall we meet at noon by the station?\r\n");
        // Picture must be set before Build, because Build copies it onto the disk.
        Picture = MakePng(fill);
        Image = Build(fill);
        // System.IO.Path is written in full because the Path property hides the type name here.
        Path = System.IO.Path.Combine(Folder, "card.img");
        File.WriteAllBytes(Path, Image);
    }

    public string Folder { get; }
    public string Path { get; }
    public byte[] Image { get; }
    public byte[] Notes { get; }
    public byte[] Archive { get; }
    public byte[] Mail { get; }
    public byte[] Document { get; }
    public byte[] Picture { get; }

    /// <summary>Where the PNG begins on the disk.</summary>
    public static long PictureOffset => ((long)FirstData + PictureCluster - 2) * Sector;

    /// <summary>The image as the Recover page lists it.</summary>
    public ScanTarget Target => new()
    {
        Kind = ScanTargetKind.ImageFile, Title = "card.img", Group = "Disk Images",
        ImagePath = Path, SizeInBytes = Image.Length,
    };

    /// <summary>The image opened the way the Recover page opens a disk image.</summary>
    public ISectorReader Open(out IDisposable? owned)
        => ScanTargets.Open(Target, out owned) ?? throw new InvalidOperationException("The test image did not open.");

    /// <summary>
    /// The folder is created inside Folder, so Dispose removes it too.
    /// </summary>
    public string Subfolder(string name) => Directory.CreateDirectory(System.IO.Path.Combine(Folder, name)).FullName;

    public void Dispose()
    {
        // Only IOException is swallowed, so a file still in use doesn't fail a test; any other
        // exception propagates.
        try { Directory.Delete(Folder, recursive: true); } catch (IOException) { }
    }

    private byte[] Build(byte fill)
    {
        var disk = new byte[Sectors * Sector];
        var boot = disk.AsSpan(0, Sector);
        // These are the jump bytes and the OEM name every FAT boot sector begins with.
        boot[0] = 0xEB; boot[1] = 0x3C; boot[2] = 0x90;
        Encoding.ASCII.GetBytes("MSDOS5.0").CopyTo(boot[3..]);
        BinaryPrimitives.WriteUInt16LittleEndian(boot[0x0B..], Sector);
        boot[0x0D] = 1;                                                     // sectors per cluster
        BinaryPrimitives.WriteUInt16LittleEndian(boot[0x0E..], 1);          // reserved sectors
        boot[0x10] = 2;                                                     // FATs
        // The root holds 32 · 512 / 32 = 512 entries.
        BinaryPrimitives.WriteUInt16LittleEndian(boot[0x11..], RootSectors * Sector / 32);
        // The 16-bit total-sectors field is enough, since 8192 < 65536.
        BinaryPrimitives.WriteUInt16LittleEndian(boot[0x13..], Sectors);
        // The media descriptor is 0xF8, and fat[0] below repeats it in its low byte.
        boot[0x15] = 0xF8;
        BinaryPrimitives.WriteUInt16LittleEndian(boot[0x16..], FatSectors);
        // These two fields give the geometry: 32 sectors per track and 2 heads.
        BinaryPrimitives.WriteUInt16LittleEndian(boot[0x18..], 32);
        BinaryPrimitives.WriteUInt16LittleEndian(boot[0x1A..], 2);
        // Drive number 0x80, and the extended boot signature 0x29 that validates the serial, label
        // and type fields after it.
        boot[0x24] = 0x80; boot[0x26] = 0x29;
        BinaryPrimitives.WriteUInt32LittleEndian(boot[0x27..], 0x1234ABCDu + fill);
        // The string is an 11-byte label at 0x2B followed by the 8-byte type at 0x36.
        Encoding.ASCII.GetBytes("CARD       FAT16   ").CopyTo(boot[0x2B..]);
        boot[510] = 0x55; boot[511] = 0xAA;

        // This gives 8192 entries, one per cluster, which is more than the disk has.
        var fat = new ushort[FatSectors * Sector / 2];
        fat[0] = 0xFFF8; fat[1] = 0xFFFF;
        // The root directory starts at sector 65, which is byte 33280.
        const int root = (1 + 2 * FatSectors) * Sector;
        // The next free root entry and the next free cluster are shared by every Put call, in
        // order.
        var entry = 0;
        var cluster = 2;

        void Put(string name, byte[] content, bool deleted, string? longName = null)
        {
            // The count rounds up to whole clusters, with at least one even for empty content; the
            // notes' 1960 bytes take 4.
            var clusters = Math.Max(1, (content.Length + Sector - 1) / Sector);
            content.CopyTo(disk.AsSpan((FirstData + cluster - 2) * Sector));
            if (longName is not null)
            {
                // One long-name entry (up to 13 characters) before the short one, with the short name's checksum.
                byte sum = 0;
                // This is the long-name checksum over the 11-byte short name: rotate the sum right
                // by one bit, then add the character.
                foreach (var c in Encoding.ASCII.GetBytes(name))
                    sum = unchecked((byte)(((sum & 1) << 7) + (sum >> 1) + c));
                // Unused slots hold 0xFFFF, with a 0 terminator right after a shorter name;
                // "report.docx" has 11 chars, so slot 11 gets 0 and slot 12 gets 0xFFFF.
                var chars = longName.PadRight(13, '\uffff').ToCharArray();
                if (longName.Length < 13) chars[longName.Length] = '\0';
                var l = disk.AsSpan(root + entry++ * 32, 32);
                // 0x41 is sequence 1 with the last-entry flag 0x40; a deleted entry loses it to
                // 0xE5.
                l[0] = deleted ? (byte)0xE5 : (byte)0x41;
                // Attribute 0x0F marks this as a long-name entry.
                l[11] = 0x0F;
                l[13] = sum;
                // These are the byte offsets of the entry's 13 UTF-16 characters: five start at 1,
                // six at 14, and two at 28.
                int[] at = [1, 3, 5, 7, 9, 14, 16, 18, 20, 22, 24, 28, 30];
                for (var k = 0; k < 13; k++)
                    BinaryPrimitives.WriteUInt16LittleEndian(l[at[k]..], chars[k]);
            }
            var e = disk.AsSpan(root + entry++ * 32, 32);
            // The short name is written space-padded with no dot. Marking it deleted overwrites
            // its first character, so scans see only the rest of the name.
            Encoding.ASCII.GetBytes(name).CopyTo(e);
            if (deleted) e[0] = 0xE5;
            e[11] = 0x20;
            // The hour goes in bits 11–15 (12 << 11 = 0x6000). The date packs the year offset from
            // 1980 in bits 9–15, the month in bits 5–8 and the day in bits 0–4.
            BinaryPrimitives.WriteUInt16LittleEndian(e[14..], 0x6000);            // 12:00
            BinaryPrimitives.WriteUInt16LittleEndian(e[16..], (45 << 9) | (1 << 5) | 3);   // 3 Jan 2025
            BinaryPrimitives.WriteUInt16LittleEndian(e[22..], 0x6000);
            BinaryPrimitives.WriteUInt16LittleEndian(e[24..], (45 << 9) | (1 << 5) | 3);
            BinaryPrimitives.WriteUInt16LittleEndian(e[26..], (ushort)cluster);
            // A deleted file has no chain, so its start cluster and this size are all that locate
            // it, and its clusters are contiguous.
            BinaryPrimitives.WriteUInt32LittleEndian(e[28..], (uint)content.Length);
            if (!deleted)
            {
                for (var k = 0; k < clusters; k++)
                    fat[cluster + k] = k == clusters - 1 ? (ushort)0xFFFF : (ushort)(cluster + k + 1);
            }
            // A deleted file's clusters are free again; a gap after each file keeps them apart.
            cluster += clusters + 4;
        }

        // The order fixes each file's cluster, and all of them must end before PictureCluster, or
        // the PNG would overwrite them.
        Put("KEEP    TXT", Encoding.ASCII.GetBytes("This file is still on the card.\r\n"), deleted: false);
        Put("NOTES   TXT", Notes, deleted: true);
        Put("PHOTOS  ZIP", Archive, deleted: true);
        Put("LUNCH   EML", Mail, deleted: true);
        Put("REPORT~1DOC", Document, deleted: true, longName: "report.docx");

        // The two identical FAT copies start at sectors 1 and 33.
        for (var copy = 0; copy < 2; copy++)
        {
            var at = (1 + copy * FatSectors) * Sector;
            for (var i = 0; i < fat.Length; i++)
                BinaryPrimitives.WriteUInt16LittleEndian(disk.AsSpan(at + 2 * i), fat[i]);
        }

        // Cluster 300 lies at sector 395, byte 202240. It is free in the FAT and no entry names
        // it.
        Picture.CopyTo(disk.AsSpan((int)PictureOffset));
        return disk;
    }

    /// <summary>A 16 by 16 PNG, its pixels taken from <paramref name="fill"/> so two disks can hold different pictures.</summary>
    private static byte[] MakePng(byte fill)
    {
        var raw = new MemoryStream();
        for (var y = 0; y < 16; y++)
        {
            // Each row is filter type 0 (None) followed by 16 RGB pixels, 49 bytes in all.
            raw.WriteByte(0);
            for (var x = 0; x < 16; x++)
            {
                raw.WriteByte((byte)(x * 16 + fill));
                raw.WriteByte((byte)(y * 16));
                raw.WriteByte((byte)(128 + fill));
            }
        }
        var compressed = new MemoryStream();
        // ZLibStream adds the zlib header and checksum that IDAT requires. Disposing it before
        // ToArray flushes the last block.
        using (var z = new ZLibStream(compressed, CompressionLevel.Optimal, leaveOpen: true))
            z.Write(raw.ToArray());

        var png = new MemoryStream();
        png.Write([0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A]);
        var header = new byte[13];
        BinaryPrimitives.WriteUInt32BigEndian(header, 16);
        BinaryPrimitives.WriteUInt32BigEndian(header.AsSpan(4), 16);
        // Bit depth 8 with colour type 2 (RGB); the compression, filter and interlace bytes stay
        // 0.
        header[8] = 8; header[9] = 2;
        Chunk(png, "IHDR", header);
        Chunk(png, "IDAT", compressed.ToArray());
        Chunk(png, "IEND", []);
        return png.ToArray();

        static void Chunk(Stream s, string type, byte[] data)
        {
            var length = new byte[4];
            BinaryPrimitives.WriteUInt32BigEndian(length, (uint)data.Length);
            s.Write(length);
            // The CRC covers the type and the data but not the length.
            var body = Encoding.ASCII.GetBytes(type).Concat(data).ToArray();
            s.Write(body);
            var crc = new byte[4];
            BinaryPrimitives.WriteUInt32BigEndian(crc, Crc(body));
            s.Write(crc);
        }
    }

    /// <summary>The CRC-32 a PNG chunk ends with.</summary>
    private static uint Crc(byte[] data)
    {
        // This is the reflected CRC-32 with polynomial 0xEDB88320, an all-ones start value and a
        // final inversion.
        var crc = 0xFFFFFFFFu;
        foreach (var b in data)
        {
            crc ^= b;
            for (var k = 0; k < 8; k++)
                crc = (crc & 1) != 0 ? 0xEDB88320u ^ (crc >> 1) : crc >> 1;
        }
        return ~crc;
    }

    private static byte[] MakeZip(params (string Name, string Text)[] entries)
    {
        var zip = new MemoryStream();
        // The archive is disposed before ToArray so that its central directory is written.
        using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, leaveOpen: true))
        {
            foreach (var (name, text) in entries)
            {
                // Disposing the writer closes each entry before the next CreateEntry, because
                // Create mode allows only one open entry at a time.
                using var w = new StreamWriter(archive.CreateEntry(name).Open());
                w.Write(text);
            }
        }
        return zip.ToArray();
    }
}
