/*
 * Each test builds an image file's bytes in memory, writes them into a TempFolder, opens the file
 * with ImageFileReader.Open and compares the reader's Format, Length and Read results with the
 * bytes the image should expose. Open returns either a reader or null together with a refusal
 * text. The private builders hand back the file bytes and, through an out parameter, the expected
 * disk, in which every region the image leaves unstored is zeroed. One test instead writes the
 * image through ImageWriters and reads it back; the last tests check that unreadable images are
 * refused with a reason.
 */
using System.Buffers.Binary;
using System.Text;
using DataRecoveryPro.Core.Devices;
using DataRecoveryPro.Core.Imaging;

namespace DataRecoveryPro.Core.Tests.Devices;

/// <summary>Opening disk images the way "Open Disk Image" does, through <see cref="ImageFileReader"/>.</summary>
public sealed class DiskImageTests
{
    /// <summary>
    /// 16 KiB is four 4 KiB clusters or blocks, so each builder below loops over exactly four
    /// units.
    /// </summary>
    private const int Disk = 16 * 1024;

    [Fact]
    public void Opens_each_format_and_reads_the_disk_it_holds()
    {
        using var temp = new TempFolder();
        // The second argument seeds the fill; other tests use other seeds.
        var disk = TempFolder.Pattern(Disk, 1);

        var raw = temp.Write("disk.img", disk);
        // The split is at 5000 bytes, which is not a multiple of 512, so a read crossing the seam
        // spans both files; opening the .001 file is expected to bring in .002 as well.
        temp.Write("split.001", disk[..5000]);
        var split = temp.File("split.001");
        temp.Write("split.002", disk[5000..]);
        // A fixed VHD is the raw disk followed by the 512-byte footer; the data offset is all ones
        // and the disk type is 2.
        var fixedVhd = temp.Write("fixed.vhd", [.. disk, .. VhdFooter(Disk, diskType: 2, dataOffset: ulong.MaxValue)]);
        var dynamicVhd = temp.Write("dynamic.vhd", DynamicVhd(disk, out var vhdDisk));
        var qcow = temp.Write("disk.qcow2", Qcow2(disk, out var qcowDisk));
        var lime = temp.Write("memory.lime", Lime(disk, out var limeDisk));
        var cd = temp.Write("disc.bin", RawCd(disk));
        var vdi = temp.Write("disk.vdi", Vdi(disk, out var vdiDisk));
        // A VMDK descriptor joining two flat extents, the second starting 1 KiB into its file.
        temp.Write("part1.bin", disk[..8192]);
        // The descriptor starts part2.bin's extent at sector 2, which skips these 1024 zero bytes;
        // two extents of 16 sectors each make 2 × 8192 = 16384 bytes, the whole disk.
        temp.Write("part2.bin", [.. new byte[1024], .. disk[8192..]]);
        var vmdk = temp.Write("disk.vmdk", Encoding.ASCII.GetBytes(
            "# Disk DescriptorFile\nversion=1\nCID=12345678\nparentCID=ffffffff\ncreateType=\"monolithicFlat\"\n\n" +
            "RW 16 FLAT \"part1.bin\" 0\nRW 16 FLAT \"part2.bin\" 2\n"));
        // A CUE sheet over a raw Mode 1 track.
        var cue = temp.Write("disc.cue", Encoding.ASCII.GetBytes(
            "FILE \"disc.bin\" BINARY\n  TRACK 01 MODE1/2352\n    INDEX 01 00:00:00\n"));

        // A null format skips the name check for LiME, the raw CD and the CUE sheet; the expected
        // bytes differ from disk wherever a builder left regions unstored.
        foreach (var (path, format, expected) in new (string Path, string? Format, byte[] Expected)[]
        {
            (raw, "Raw Image", disk),
            (split, "Raw Image (2 Segments)", disk),
            (fixedVhd, "Fixed VHD", disk),
            (dynamicVhd, "Dynamic VHD", vhdDisk),
            (qcow, "QCOW2", qcowDisk),
            (lime, null, limeDisk),
            (cd, null, disk),
            (vdi, "VirtualBox VDI (Dynamic)", vdiDisk),
            (vmdk, "VMware VMDK (2 Extents)", disk),
            (cue, null, disk),
        })
        {
            // On failure reader is null and the refusal text becomes the assertion message.
            using var reader = ImageFileReader.Open(path, out var refusal);
            Assert.True(reader is not null, $"{Path.GetFileName(path)}: {refusal}");
            if (format is not null) Assert.Equal(format, reader.Format);
            Assert.Equal(expected.Length, reader.Length);
            Assert.Equal(expected, reader.Read(0, expected.Length));
            // A read that starts mid-sector and runs across the end is cut at the end.
            Assert.Equal(expected[^700..], reader.Read(expected.Length - 700, 4096));
        }
    }

    [Theory]
    [InlineData(ImageFormat.Ewf, "E01")]
    [InlineData(ImageFormat.Vhdx, "VHDX")]
    [InlineData(ImageFormat.Vmdk, "VMDK")]
    [InlineData(ImageFormat.Vdi, "VDI")]
    [InlineData(ImageFormat.Vhd, "VHD")]
    public void An_image_the_imager_wrote_opens_and_reads_back_the_drive(ImageFormat format, string named)
    {
        using var temp = new TempFolder();
        // Two megabytes and a bit: more than one EWF chunk and one VHDX block, with a short tail.
        var drive = TempFolder.Pattern(2 * 1024 * 1024 + 3 * 512, 9);
        // Only the format is changed from the default layout, and its Extension supplies the file
        // suffix.
        var layout = ImageLayout.Default with { Format = format };
        var path = temp.File("drive" + layout.Extension);
        IReadOnlyList<string> files;
        // The drive is 2,098,688 bytes, so this loop makes eight 256 KiB writes and a ninth of
        // 1,536 bytes.
        using (var writer = ImageWriters.Create(layout, path, drive.Length, 512, resume: false, "test drive"))
        {
            for (int at = 0; at < drive.Length; at += 256 * 1024)
                writer.Write(at, drive[at..Math.Min(drive.Length, at + 256 * 1024)]);
            // Files is read inside the using block, before the writer is disposed; the renaming
            // below needs that list.
            writer.Finish([], [], name => name);
            files = writer.Files;
        }
        // As the imager does at the end: each file takes its final name.
        foreach (var file in files)
            if (File.Exists(ImageWriters.Working(file))) File.Move(ImageWriters.Working(file), file, overwrite: true);

        // After the renaming, the first listed file is the one Open is given.
        using var reader = ImageFileReader.Open(files[0], out var refusal);
        Assert.True(reader is not null, refusal);
        Assert.Contains(named, reader.Format, StringComparison.OrdinalIgnoreCase);
        Assert.Equal(drive.Length, reader.Length);
        Assert.Equal(drive, reader.Read(0, drive.Length));
    }

    [Fact]
    public void A_raw_image_of_520_byte_sectors_is_read_as_the_plain_disk_inside_it()
    {
        using var temp = new TempFolder();
        // A plain disk with a GPT header at sector 1, then each 512-byte sector stored with 8
        // protection bytes after it, as a SAS drive's whole sectors are imaged.
        var plain = TempFolder.Pattern(64 * 512, 2);
        // The boot signature at the end of sector 0 and "EFI PART" at the start of sector 1 give
        // the disk inside recognisable structures at their 512-byte positions.
        plain[510] = 0x55; plain[511] = 0xAA;
        "EFI PART"u8.CopyTo(plain.AsSpan(512));
        var whole = new byte[64 * 520];
        // Each 512-byte sector is copied to s × 520, which leaves 8 zero bytes after it; the file
        // is 33,280 bytes, but the reader must report 32,768.
        for (int s = 0; s < 64; s++) plain.AsSpan(s * 512, 512).CopyTo(whole.AsSpan(s * 520));
        var path = temp.Write("sas.img", whole);

        using var reader = ImageFileReader.Open(path, out var refusal);
        Assert.NotNull(reader);
        Assert.Equal(plain.Length, reader.Length);
        Assert.Equal(plain, reader.Read(0, plain.Length));
        Assert.Contains("520", reader.Format);
    }

    [Fact]
    public void Compressed_qcow2_clusters_read_as_their_data_with_deflate_and_with_zstd()
    {
        using var temp = new TempFolder();
        var cluster = ClusterText();
        var deflated = new MemoryStream();
        // Disposing the DeflateStream writes the final compressed block, and leaveOpen keeps the
        // MemoryStream usable for ToArray.
        using (var deflate = new System.IO.Compression.DeflateStream(deflated, System.IO.Compression.CompressionLevel.Optimal, leaveOpen: true))
            deflate.Write(cluster);
        // The same cluster as one Zstandard frame, as qemu-img writes it with compression_type=zstd.
        var zstd = Convert.FromBase64String(ZstdCluster);

        // The third value is written at header offset 104, where 0 selects deflate and 1 selects
        // Zstandard.
        foreach (var (name, packed, compressionType) in new[] { ("deflate.qcow2", deflated.ToArray(), (byte)0), ("zstd.qcow2", zstd, (byte)1) })
        {
            var path = temp.Write(name, CompressedQcow2(packed, compressionType));
            using var reader = ImageFileReader.Open(path, out var refusal);
            Assert.True(reader is not null, refusal);
            Assert.Equal(cluster, reader.Read(0, 4096));
            // The second cluster has no L2 entry, so it must read as zeros.
            Assert.Equal(new byte[4096], reader.Read(4096, 4096));
        }
    }

    /// <summary>4 KiB of words picked by a fixed linear congruential sequence.</summary>
    private static byte[] ClusterText()
    {
        string[] words = ["sector ", "cluster ", "image ", "qcow2 ", "disk ", "zstd "];
        var text = new StringBuilder();
        long x = 1;
        while (text.Length < 4096)
        {
            // Each step keeps x below 2^31. From x = 1, x becomes 1103527590; shifting it right by
            // 16 gives 16838, and 16838 % 6 = 2, so the first word is "image ".
            x = (x * 1103515245 + 12345) % (1L << 31);
            text.Append(words[(x >> 16) % 6]);
        }
        // The last word is cut off so that exactly 4096 ASCII bytes remain.
        return Encoding.ASCII.GetBytes(text.ToString(0, 4096));
    }

    private const string ZstdCluster = "KLUv/WQAD00PADQCaW1hZ2UgZGlzayBxY293MiBjbHVzdGVyenN0ZCBzZWN0b3KA66jx68e+ASBEQIxSdeYBEkAQQDEEDEOAJ4AIeATEEVYgNsFpYTVjsWfXyiIvKRorHNKxTjGY/J+xnPOhVdefObNC3HSESqmKQhpRxiSpAPbkynoA6XVxflSbYjttwKR7XBJlRRE80KBNveqmZYtRvKh0TqjCQh/MgxSr19gC2q9fkO0T0E1BwdkjiVHYVJYEGZM9VZOdckH3FiFPlUvA+FYTCSzObti97mqJpV/lcXDYLSoWqVSWWLA9B9pGFjl/QsWYsFYQrgN3CdncP6EQ4SuM/+wtPo622tTisqxQp2tUMPQQFuBGAMlYnDPwBTof3+JOuRapStTlLN6I6BZPhgHXDNLZixagJTCnKjMmJcQ3U/2+9+5xiZvEbgRJ/+JzqQi7YbQ/mAFOCLz7he8RWW8tE6BYERV87LbjxyJDf3Hj8BGpxSqts3eKstFzl8Lc5lOEXRNt/PyddRmqrU22S3nNH7qEUuVsUDHkLH4Er+ilp9I6+cLWiHki6ctpM1KEu8WIBy51g63hOYdlbxxRHwRj24g4Gt0MRtlITPv+Z6QTHa8sEq/VdAlBwm9Mk2CKUcXF1cPRCoIrlHyCOlGCqfJ2qzqQbC0=";

    /// <summary>A QCOW2 v3 disk of two 4 KiB clusters: the first compressed, the second unallocated.</summary>
    private static byte[] CompressedQcow2(byte[] packed, byte compressionType)
    {
        const int cluster = 4096;
        // Three clusters hold the header, the L1 table and the L2 table; the 1000-byte gap after
        // them puts the packed data mid-sector.
        var file = new byte[cluster * 3 + 1000 + packed.Length];
        "QFI"u8.CopyTo(file);
        file[3] = 0xFB;
        BinaryPrimitives.WriteUInt32BigEndian(file.AsSpan(4), 3);
        BinaryPrimitives.WriteUInt32BigEndian(file.AsSpan(20), 12);
        // The virtual size is two clusters, the L1 table has one entry and sits at the second
        // cluster, and the header is 112 bytes long.
        BinaryPrimitives.WriteUInt64BigEndian(file.AsSpan(24), 2 * cluster);
        BinaryPrimitives.WriteUInt32BigEndian(file.AsSpan(36), 1);
        BinaryPrimitives.WriteUInt64BigEndian(file.AsSpan(40), cluster);
        BinaryPrimitives.WriteUInt32BigEndian(file.AsSpan(100), 112);         // header length
        file[104] = compressionType;
        // The single L1 entry points at the L2 table in the third cluster, with the top bit set.
        BinaryPrimitives.WriteUInt64BigEndian(file.AsSpan(cluster), (1UL << 63) | 2 * cluster);
        // The compressed bytes start mid-sector; the entry gives their offset and the count of
        // further 512-byte sectors they reach into.
        long at = 3 * cluster + 1000;
        packed.CopyTo(file, at);
        // Example: at = 13288, so at % 512 = 488; with 600 packed bytes, (488 + 600 + 511) / 512 −
        // 1 = 2, because the data touches three sectors and the entry counts the two beyond the
        // first.
        ulong sectors = (ulong)((at % 512 + packed.Length + 511) / 512 - 1);
        // Bit 62 marks the entry compressed, the further-sector count starts at bit 58, and the
        // byte offset fills the bits below.
        BinaryPrimitives.WriteUInt64BigEndian(file.AsSpan(2 * cluster), (1UL << 62) | (sectors << 58) | (ulong)at);
        return file;
    }

    [Fact]
    public void Images_that_cannot_be_read_are_refused_with_the_reason()
    {
        using var temp = new TempFolder();
        var encrypted = Qcow2(TempFolder.Pattern(Disk, 3), out _);
        BinaryPrimitives.WriteUInt32BigEndian(encrypted.AsSpan(32), 1);   // crypt_method: AES
        var avml = new byte[64];
        // Only a four-byte marker is set in an otherwise zero 64-byte file; the refusal is
        // expected to name AVML.
        BinaryPrimitives.WriteUInt32LittleEndian(avml, 0x4C4D5641);

        Assert.Null(ImageFileReader.Open(temp.Write("locked.qcow2", encrypted), out var qcowRefusal));
        Assert.Contains("encrypted", qcowRefusal);
        Assert.Null(ImageFileReader.Open(temp.Write("memory.avml", avml), out var avmlRefusal));
        Assert.Contains("AVML", avmlRefusal);
        // This file is never written, and a missing file must still yield a refusal text.
        Assert.Null(ImageFileReader.Open(temp.File("absent.img"), out var missing));
        Assert.NotNull(missing);
    }

    [Fact]
    public void A_qcow2_with_extended_l2_entries_is_refused_rather_than_misread()
    {
        using var temp = new TempFolder();
        // The payload is 64 zero bytes; with the feature bit set below, the image must be refused
        // before any cluster is decoded.
        var image = CompressedQcow2(new byte[64], 0);
        BinaryPrimitives.WriteUInt64BigEndian(image.AsSpan(72), 1UL << 4);   // incompatible: extended L2 entries

        Assert.Null(ImageFileReader.Open(temp.Write("subclusters.qcow2", image), out var refusal));
        Assert.Contains("extended L2", refusal);
    }

    // ------------------------------------------------------------------ image builders

    private static byte[] VhdFooter(long size, uint diskType, ulong dataOffset)
    {
        var footer = new byte[512];
        "conectix"u8.CopyTo(footer);
        BinaryPrimitives.WriteUInt32BigEndian(footer.AsSpan(8), 2);
        BinaryPrimitives.WriteUInt32BigEndian(footer.AsSpan(12), 0x00010000);
        // The data offset is written at byte 16 and the size twice, at 40 and 48.
        BinaryPrimitives.WriteUInt64BigEndian(footer.AsSpan(16), dataOffset);
        BinaryPrimitives.WriteUInt64BigEndian(footer.AsSpan(40), (ulong)size);
        BinaryPrimitives.WriteUInt64BigEndian(footer.AsSpan(48), (ulong)size);
        BinaryPrimitives.WriteUInt32BigEndian(footer.AsSpan(60), diskType);
        return footer;
    }

    /// <summary>A dynamic VHD with 4 KiB blocks, every block allocated but the second.</summary>
    private static byte[] DynamicVhd(byte[] source, out byte[] disk)
    {
        disk = (byte[])source.Clone();
        const int block = 4096, blocks = Disk / block;
        // Data offset 512 points at the sparse header that follows the leading footer copy.
        var footer = VhdFooter(Disk, diskType: 3, dataOffset: 512);
        var header = new byte[1024];
        "cxsparse"u8.CopyTo(header);
        BinaryPrimitives.WriteUInt64BigEndian(header.AsSpan(8), ulong.MaxValue);
        // The block table begins at 1536, which is 512 bytes of footer plus the 1024-byte header.
        BinaryPrimitives.WriteUInt64BigEndian(header.AsSpan(16), 1536);
        BinaryPrimitives.WriteUInt32BigEndian(header.AsSpan(24), 0x00010000);
        BinaryPrimitives.WriteUInt32BigEndian(header.AsSpan(28), blocks);
        BinaryPrimitives.WriteUInt32BigEndian(header.AsSpan(32), block);
        var bat = new byte[512];
        var data = new List<byte>();
        // Sector 4 is byte 2048: footer 512, header 1024 and table 512.
        long sector = 4;   // after footer copy, header and table
        for (int b = 0; b < blocks; b++)
        {
            if (b == 1)
            {
                // All-ones in the table leaves block 1 unstored, and its expected bytes become
                // zeros.
                BinaryPrimitives.WriteUInt32BigEndian(bat.AsSpan(b * 4), 0xFFFFFFFF);
                Array.Clear(disk, block, block);   // never written: reads as zeros
                continue;
            }
            BinaryPrimitives.WriteUInt32BigEndian(bat.AsSpan(b * 4), (uint)sector);
            data.AddRange(Enumerable.Repeat((byte)0xFF, 512));   // sector bitmap
            data.AddRange(disk.AsSpan(b * block, block).ToArray());
            // Each stored block is a 512-byte bitmap of 0xFF followed by 4096 data bytes, nine
            // sectors in all, so blocks 0, 2 and 3 start at sectors 4, 13 and 22.
            sector += (512 + block) / 512;
        }
        // The footer appears both at the start and at the end of the file.
        return [.. footer, .. header, .. bat, .. data, .. footer];
    }

    /// <summary>A QCOW2 v2 image with 4 KiB clusters, clusters 0 and 2 allocated, 1 and 3 not.</summary>
    private static byte[] Qcow2(byte[] source, out byte[] disk)
    {
        const int cluster = 4096;
        disk = (byte[])source.Clone();
        // Five clusters hold the header, L1, L2 and two data clusters.
        var file = new byte[cluster * 5];
        "QFI"u8.CopyTo(file);
        file[3] = 0xFB;
        BinaryPrimitives.WriteUInt32BigEndian(file.AsSpan(4), 2);
        BinaryPrimitives.WriteUInt32BigEndian(file.AsSpan(20), 12);
        BinaryPrimitives.WriteUInt64BigEndian(file.AsSpan(24), Disk);
        BinaryPrimitives.WriteUInt32BigEndian(file.AsSpan(36), 1);
        BinaryPrimitives.WriteUInt64BigEndian(file.AsSpan(40), cluster);       // L1 table
        BinaryPrimitives.WriteUInt64BigEndian(file.AsSpan(cluster), (1UL << 63) | 2 * cluster);
        // Disk clusters 0 and 2 go to file clusters 3 and 4; a −1 leaves the L2 entry zero and
        // zeroes the expected bytes.
        int[] placed = [0, -1, 1, -1];
        for (int c = 0; c < 4; c++)
        {
            if (placed[c] < 0) { Array.Clear(disk, c * cluster, cluster); continue; }
            long at = (3 + placed[c]) * (long)cluster;
            // L2 entries are 8 bytes each, starting at the third cluster.
            BinaryPrimitives.WriteUInt64BigEndian(file.AsSpan(2 * cluster + c * 8), (1UL << 63) | (ulong)at);
            disk.AsSpan(c * cluster, cluster).CopyTo(file.AsSpan((int)at));
        }
        return file;
    }

    /// <summary>A dynamic VDI of 4 KiB blocks: block 0 stored second, block 1 free, block 2 first, block 3 zero.</summary>
    private static byte[] Vdi(byte[] source, out byte[] disk)
    {
        const int block = 4096;
        disk = (byte[])source.Clone();
        Array.Clear(disk, block, block);
        Array.Clear(disk, 3 * block, block);
        // 1024 bytes hold the header and the block map, followed by two 4 KiB data slots.
        var file = new byte[1024 + 2 * block];
        BinaryPrimitives.WriteUInt32LittleEndian(file.AsSpan(0x40), 0xBEDA107F);
        BinaryPrimitives.WriteUInt32LittleEndian(file.AsSpan(0x44), 0x00010001);
        BinaryPrimitives.WriteUInt32LittleEndian(file.AsSpan(0x4C), 1);
        BinaryPrimitives.WriteUInt32LittleEndian(file.AsSpan(0x154), 512);     // block map
        BinaryPrimitives.WriteUInt32LittleEndian(file.AsSpan(0x158), 1024);    // data
        BinaryPrimitives.WriteUInt64LittleEndian(file.AsSpan(0x170), Disk);
        BinaryPrimitives.WriteUInt32LittleEndian(file.AsSpan(0x178), block);
        BinaryPrimitives.WriteUInt32LittleEndian(file.AsSpan(0x180), 4);
        // Block 0 maps to slot 1 and block 2 to slot 0, so the stored order is reversed; the two
        // high values leave blocks 1 and 3 without data, which is why they were cleared above.
        uint[] map = [1, 0xFFFFFFFF, 0, 0xFFFFFFFE];
        for (int b = 0; b < 4; b++) BinaryPrimitives.WriteUInt32LittleEndian(file.AsSpan(512 + 4 * b), map[b]);
        source.AsSpan(0, block).CopyTo(file.AsSpan(1024 + block));
        source.AsSpan(2 * block, block).CopyTo(file.AsSpan(1024));
        return file;
    }

    /// <summary>A LiME capture of two ranges with a gap between them, which reads as zeros.</summary>
    private static byte[] Lime(byte[] source, out byte[] memory)
    {
        memory = (byte[])source.Clone();
        // The bytes from 8192 to 12287 lie between the two captured ranges.
        Array.Clear(memory, 8192, 4096);
        var file = new List<byte>();
        // Range ends are inclusive, so each range copies end − start + 1 bytes: 8192 for the first
        // and 4096 for the second.
        foreach (var (start, end) in new[] { (0L, 8191L), (12288L, Disk - 1L) })
        {
            var header = new byte[32];
            BinaryPrimitives.WriteUInt32LittleEndian(header, 0x4C694D45);
            BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(4), 1);
            BinaryPrimitives.WriteUInt64LittleEndian(header.AsSpan(8), (ulong)start);
            BinaryPrimitives.WriteUInt64LittleEndian(header.AsSpan(16), (ulong)end);
            file.AddRange(header);
            file.AddRange(source.AsSpan((int)start, (int)(end - start + 1)).ToArray());
        }
        return [.. file];
    }

    /// <summary>A raw CD image: 2,352-byte Mode 1 sectors, each a sync pattern, a header and 2,048 bytes of data.</summary>
    private static byte[] RawCd(byte[] disk)
    {
        // 16384 / 2048 gives 8 sectors and a file of 8 × 2352 = 18,816 bytes.
        int sectors = disk.Length / 2048;
        var file = new byte[sectors * 2352];
        for (int s = 0; s < sectors; s++)
        {
            var sector = file.AsSpan(s * 2352, 2352);
            // The sync pattern is 12 bytes: a zero, ten 0xFF and a zero; the address bytes 12 to
            // 14 stay zero.
            sector[0] = 0;
            sector[1..11].Fill(0xFF);
            sector[11] = 0;
            sector[15] = 1;   // mode 1
            // Data starts at byte 16, and the 288 bytes after it stay zero.
            disk.AsSpan(s * 2048, 2048).CopyTo(sector[16..]);
        }
        return file;
    }
}
