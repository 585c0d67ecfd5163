/*
 * Builds small volumes, opens them as image files and checks that each listed file reads back byte
 * for byte. FAT images come from FatImage in memory, and the other file systems come from their
 * own Linux tools, started through Run. Each image is written into a ScratchFolder and opened with
 * ImageFileReader.Open. It is named with VolumeProbe.Identify, and its reader is picked by
 * FileSystemReaders.TryOpen and enumerated. Every file's content then comes back through
 * FileContent.ReadChunks. Contents are seeded Pattern bytes, so a wrong cluster or block yields
 * different bytes and the comparison fails.
 */
using System.Diagnostics;
using System.IO.Compression;
using DataRecoveryPro.Core.Devices;
using DataRecoveryPro.Core.FileSystems;
using DataRecoveryPro.Core.Scanning;

namespace DataRecoveryPro.Core.Tests.FileSystems;

/// <summary>
/// Reading a volume's files as a scan does: <see cref="VolumeProbe"/> names the volume,
/// <see cref="FileSystemReaders"/> picks its reader, the reader lists live and deleted files,
/// and <see cref="FileContent"/> reads each one back.
/// </summary>
public sealed class VolumeReadingTests
{
    [Fact]
    public void Lists_live_and_deleted_files_of_a_FAT_volume_and_reads_them_back()
    {
        var image = new FatImage();
        var hello = ScratchFolder.Pattern(700, 1);
        var note = ScratchFolder.Pattern(300, 2);
        var report = ScratchFolder.Pattern(1000, 3);
        // With 512-byte clusters, HELLO (700 bytes) takes clusters 2 and 3 and DOCS takes 4. NOTE
        // (300) takes 5 and REPORT (1000) takes 6 and 7. REPORT's chain is left zero in the FAT,
        // so its data can only be found from its first cluster and size.
        image.Add(null, "HELLO   TXT", hello);
        int docs = image.Add(null, "DOCS", null, directory: true);
        image.Add(docs, "NOTE    TXT", note);
        image.Add(docs, "REPORT  TXT", report, deleted: true);

        using var folder = new ScratchFolder();
        // Open returns null with a reason in refusal, which becomes the assertion message if the
        // image cannot be opened.
        using var reader = ImageFileReader.Open(folder.Write("fat.img", image.Build()), out var refusal);
        Assert.True(reader is not null, refusal);

        var identity = VolumeProbe.Identify(reader);
        Assert.True(identity.Readable);
        Assert.False(identity.IsEncrypted);
        var files = Scan(reader, expectedReader: "FAT12");

        Assert.Equal(hello, Content(reader, Single(files, "HELLO.TXT", exists: true)));
        Assert.Equal(note, Content(reader, Single(files, "NOTE.TXT", exists: true)));
        // REPORT is the only deleted file, so Assert.Single also proves no live file is reported
        // as deleted.
        var deleted = Assert.Single(files, f => !f.Exists);
        // The deleted entry's first name byte was overwritten with 0xE5, so only the rest of the
        // name is checked.
        Assert.EndsWith("EPORT.TXT", deleted.Name);
        Assert.Contains("DOCS", deleted.OriginalPath);
        // Both of REPORT's clusters must come back although the FAT no longer links cluster 6 to
        // 7.
        Assert.Equal(report, Content(reader, deleted));
    }

    [Fact]
    public void Lists_a_FAT_folder_that_reuses_the_cluster_of_a_deleted_folder_listed_before_it()
    {
        var image = new FatImage();
        var kept = ScratchFolder.Pattern(400, 10);
        // OLD is deleted and takes cluster 2 without a FAT chain, NEW takes cluster 3 and KEPT
        // takes cluster 4.
        image.Add(null, "OLD", null, deleted: true, directory: true);
        int fresh = image.Add(null, "NEW", null, directory: true);
        image.Add(fresh, "KEPT    TXT", kept);
        var bytes = image.Build();
        // The deleted folder's entry, first in the root folder, names the cluster the new folder took.
        bytes[5 * 512 + 26] = (byte)fresh;

        using var folder = new ScratchFolder();
        using var reader = ImageFileReader.Open(folder.Write("fat.img", bytes), out var refusal);
        Assert.True(reader is not null, refusal);
        // Single demands exactly one live KEPT.TXT, even though both root entries now point at
        // cluster 3. Its path must be \NEW, the live folder, and not the deleted one listed first.
        var file = Single(Scan(reader, expectedReader: "FAT12"), "KEPT.TXT", exists: true);
        Assert.Equal(@"\NEW", file.OriginalPath);
        Assert.Equal(kept, Content(reader, file));
    }

    [Theory]
    [InlineData("ext2")]
    [InlineData("ext4")]
    public void Finds_an_ext_file_deleted_from_its_folder_and_reads_it_back(string kind)
    {
        using var folder = new ScratchFolder();
        var root = Directory.CreateDirectory(Path.Combine(folder.Path, "root"));
        Directory.CreateDirectory(Path.Combine(root.FullName, "sub"));
        var kept = ScratchFolder.Pattern(3000, 4);
        var gone = ScratchFolder.Pattern(5000, 5);
        File.WriteAllBytes(Path.Combine(root.FullName, "kept.txt"), kept);
        File.WriteAllBytes(Path.Combine(root.FullName, "sub", "gone.bin"), gone);
        var path = Path.Combine(folder.Path, kind + ".img");
        // mke2fs -d fills the new volume from the root folder, with 1024-byte blocks and 2048
        // blocks in all, which is 2 MiB. debugfs -w then deletes one file in place.
        Run("mke2fs", $"-q -F -t {kind} -b 1024 -d \"{root.FullName}\" \"{path}\" 2048");
        Run("debugfs", $"-w -R \"rm /sub/gone.bin\" \"{path}\"");

        using var reader = ImageFileReader.Open(path, out var refusal);
        Assert.True(reader is not null, refusal);
        Assert.Equal(kind, VolumeProbe.Identify(reader).FileSystem);
        var files = Scan(reader, expectedReader: kind);

        Assert.Equal(kept, Content(reader, Single(files, "kept.txt", exists: true)));
        var deleted = Single(files, "gone.bin", exists: false);
        // A deleted file still has to be placed in the folder it was removed from.
        Assert.Equal(@"\sub", deleted.OriginalPath);
        Assert.Equal(gone, Content(reader, deleted));
    }

    [Fact]
    public void Reads_resident_and_non_resident_files_of_an_NTFS_volume()
    {
        using var folder = new ScratchFolder();
        var path = Path.Combine(folder.Path, "ntfs.img");
        // SetLength makes a 16 MiB file for mkntfs to format, and ntfscp then copies host files
        // into it.
        using (var image = File.Create(path)) image.SetLength(16L * 1024 * 1024);
        Run("mkntfs", $"-q -F -f -L DATA \"{path}\"");
        var large = ScratchFolder.Pattern(20_000, 8);
        // A 26-byte file fits inside its MFT record as resident data, while 20,000 bytes need
        // clusters outside it.
        var tiny = "kept inside its MFT record"u8.ToArray();
        Run("ntfscp", $"-f \"{path}\" \"{folder.Write("large.bin", large)}\" large.bin");
        Run("ntfscp", $"-f \"{path}\" \"{folder.Write("tiny.txt", tiny)}\" tiny.txt");

        using var reader = ImageFileReader.Open(path, out var refusal);
        Assert.True(reader is not null, refusal);
        Assert.Equal("NTFS", VolumeProbe.Identify(reader).FileSystem);
        var files = Scan(reader, expectedReader: "NTFS");

        Assert.Equal(large, Content(reader, Single(files, "large.bin", exists: true)));
        Assert.Equal(tiny, Content(reader, Single(files, "tiny.txt", exists: true)));
    }

    [Fact]
    public void Reads_the_NTFS_records_past_a_bad_sector_in_the_record_table()
    {
        using var folder = new ScratchFolder();
        var path = Path.Combine(folder.Path, "ntfs.img");
        using (var image = File.Create(path)) image.SetLength(16L * 1024 * 1024);
        Run("mkntfs", $"-q -F -f -L DATA \"{path}\"");
        var large = ScratchFolder.Pattern(20_000, 11);
        Run("ntfscp", $"-f \"{path}\" \"{folder.Write("large.bin", large)}\" large.bin");

        using var disk = ImageFileReader.Open(path, out var refusal);
        Assert.True(disk is not null, refusal);
        var boot = disk.Read(0, 512);
        // The MFT starts at the cluster number stored at 0x30, times bytes per sector at 0x0B,
        // times sectors per cluster at 0x0D.
        long table = BitConverter.ToInt64(boot, 0x30) * BitConverter.ToUInt16(boot, 0x0B) * boot[0x0D];
        // The second sector of record 13, reserved and empty, cannot be read.
        var reader = new BadSectorReader(disk, table + 13 * 1024 + 512);
        var files = Scan(reader, expectedReader: "NTFS");

        Assert.Equal(large, Content(reader, Single(files, "large.bin", exists: true)));
    }

    /// <summary>A drive with one bad sector: a read across it returns only the bytes before it.</summary>
    private sealed class BadSectorReader(ISectorReader drive, long bad) : ISectorReader
    {
        public int SectorSize => drive.SectorSize;
        public long Length => drive.Length;
        public string DevicePath => drive.DevicePath;

        /// <summary>
        /// A read wholly before or after the 512-byte bad sector passes through. A read starting
        /// inside it returns nothing, and one starting before it stops at it. For example, with bad
        /// at 4096, Read(3584, 1024) returns 512 bytes and Read(4096, 512) returns none.
        /// </summary>
        public byte[] Read(long offset, int count) =>
            offset >= bad + 512 || offset + count <= bad ? drive.Read(offset, count)
            : offset >= bad ? [] : drive.Read(offset, (int)(bad - offset));
    }

    [Fact]
    public void Names_an_ext_volume_whose_start_is_gone_from_its_backup_superblock()
    {
        using var folder = new ScratchFolder();
        var path = Path.Combine(folder.Path, "damaged.img");
        Run("mke2fs", $"-q -F -t ext4 -b 1024 -L RESCUE \"{path}\" 16384");
        // OpenWrite starts at position 0 without truncating, so only the first 64 KiB are zeroed.
        // That wipes the primary superblock at 1024 and the early group data, while the group 1
        // backup stays in place.
        using (var image = File.OpenWrite(path)) image.Write(new byte[64 * 1024]);

        using var reader = ImageFileReader.Open(path, out var refusal);
        Assert.True(reader is not null, refusal);
        var identity = VolumeProbe.Identify(reader);
        Assert.Equal("ext4", identity.FileSystem);
        Assert.Equal("RESCUE", identity.Label);
        // The declared length comes from the superblock, 16,384 blocks of 1024 bytes, not from the
        // image file's size.
        Assert.Equal(16384L * 1024, identity.DeclaredLength);
        Assert.Contains("backup superblock in group 1", identity.Detail);
    }

    [Fact]
    public void Reads_the_files_of_an_F2FS_volume_through_its_checkpoint_and_node_table()
    {
        using var folder = new ScratchFolder();
        var root = Directory.CreateDirectory(Path.Combine(folder.Path, "root"));
        Directory.CreateDirectory(Path.Combine(root.FullName, "sub"));
        var big = ScratchFolder.Pattern(9000, 7);
        var small = "a few bytes, kept inline in the inode"u8.ToArray();
        File.WriteAllBytes(Path.Combine(root.FullName, "big.bin"), big);
        File.WriteAllBytes(Path.Combine(root.FullName, "sub", "small.txt"), small);
        var path = Path.Combine(folder.Path, "f2fs.img");
        // mkfs.f2fs formats the 64 MiB file with the label PHONE, then sload.f2fs copies the
        // folder into it.
        using (var image = File.Create(path)) image.SetLength(64L * 1024 * 1024);
        Run("mkfs.f2fs", $"-q -l PHONE \"{path}\"");
        Run("sload.f2fs", $"-f \"{root.FullName}\" \"{path}\"");

        using var reader = ImageFileReader.Open(path, out var refusal);
        Assert.True(reader is not null, refusal);
        var identity = VolumeProbe.Identify(reader);
        Assert.Equal("F2FS", identity.FileSystem);
        Assert.Equal("PHONE", identity.Label);
        var files = Scan(reader, expectedReader: "F2FS");

        Assert.Equal(big, Content(reader, Single(files, "big.bin", exists: true)));
        var inline = Single(files, "small.txt", exists: true);
        Assert.Equal(@"\sub", inline.OriginalPath);
        Assert.Equal(small, Content(reader, inline));
    }

    /// <summary>Volumes made by each file system's own Linux tool from a folder, read back file by file.</summary>
    [Theory]
    [InlineData("squashfs", "SquashFS")]
    [InlineData("erofs", "EROFS")]
    [InlineData("btrfs", "Btrfs")]
    [InlineData("xfs", "XFS")]
    [InlineData("iso", "ISO 9660")]
    [InlineData("udf", "UDF")]
    public void Reads_the_files_of_a_volume_made_by_its_own_tool(string kind, string expected)
    {
        using var folder = new ScratchFolder();
        var root = Directory.CreateDirectory(Path.Combine(folder.Path, "root"));
        Directory.CreateDirectory(Path.Combine(root.FullName, "sub"));
        var big = ScratchFolder.Pattern(70_000, 9);
        var small = "the second file, in a folder"u8.ToArray();
        var bigPath = Path.Combine(root.FullName, "big.bin");
        var smallPath = Path.Combine(root.FullName, "sub", "small.txt");
        File.WriteAllBytes(bigPath, big);
        File.WriteAllBytes(smallPath, small);
        var path = Path.Combine(folder.Path, kind + ".img");
        var at = $"\"{root.FullName}\"";
        switch (kind)
        {
            case "squashfs": Run("mksquashfs", $"{at} \"{path}\" -noappend -quiet"); break;
            case "erofs": Run("mkfs.erofs", $"\"{path}\" {at}"); break;
            case "btrfs":
                using (var image = File.Create(path)) image.SetLength(128L * 1024 * 1024);
                Run("mkfs.btrfs", $"-q -f --rootdir {at} \"{path}\"");
                break;
            case "xfs":
                using (var image = File.Create(path)) image.SetLength(320L * 1024 * 1024);
                var proto = Path.Combine(folder.Path, "proto");
                // The mkfs.xfs proto file gives a boot image name and two counts, then the root's
                // mode and owner. Each entry follows with its mode, owner and source file. The
                // first $ closes sub and the second closes the root.
                File.WriteAllText(proto, $"boot\n0 0\nd--755 0 0\nbig.bin ---644 0 0 {bigPath}\nsub d--755 0 0\nsmall.txt ---644 0 0 {smallPath}\n$\n$\n");
                Run("mkfs.xfs", $"-q -f -p \"{proto}\" \"{path}\"");
                break;
            // genisoimage adds Rock Ridge and Joliet names, and with -udf a UDF tree beside the
            // ISO 9660 one.
            case "udf": Run("genisoimage", $"-quiet -udf -R -J -o \"{path}\" {at}"); break;
            default: Run("genisoimage", $"-quiet -R -J -o \"{path}\" {at}"); break;
        }

        using var reader = ImageFileReader.Open(path, out var refusal);
        Assert.True(reader is not null, refusal);
        var fs = FileSystemReaders.TryOpen(reader);
        Assert.NotNull(fs);
        // Unlike Scan, the reader's name only has to contain the expected text, ignoring case.
        Assert.Contains(expected, fs.Name, StringComparison.OrdinalIgnoreCase);
        int id = 0;
        // Each enumerated file draws the next id from the counter, and progress reports are
        // dropped.
        var files = fs.Enumerate(() => ++id, (_, _) => { }, CancellationToken.None, includeExisting: true).ToList();

        Assert.Equal(big, Content(reader, Single(files, "big.bin", exists: true)));
        var inFolder = Single(files, "small.txt", exists: true);
        Assert.Equal(@"\sub", inFolder.OriginalPath);
        Assert.Equal(small, Content(reader, inFolder));
    }

    [Fact]
    public void Reads_the_files_of_a_ZIP_archive_opened_as_a_volume_decoded()
    {
        var stored = ScratchFolder.Pattern(2000, 6);
        // 400 copies of an 18-byte line make 7,200 bytes that Deflate shrinks, while stored.bin is
        // kept uncompressed. Both ZIP methods must therefore decode.
        var text = System.Text.Encoding.UTF8.GetBytes(string.Concat(Enumerable.Repeat("compressible line\n", 400)));
        var zip = new MemoryStream();
        using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, leaveOpen: true))
        {
            // Entry names carry their folder, which the reader turns into an original path such as
            // \notes.
            using (var s = archive.CreateEntry("raw/stored.bin", CompressionLevel.NoCompression).Open()) s.Write(stored);
            using (var s = archive.CreateEntry("notes/text.txt", CompressionLevel.Optimal).Open()) s.Write(text);
        }

        using var folder = new ScratchFolder();
        using var reader = ImageFileReader.Open(folder.Write("files.zip", zip.ToArray()), out var refusal);
        Assert.True(reader is not null, refusal);
        var files = Scan(reader, expectedReader: "ZIP Archive");

        Assert.Equal(stored, Content(reader, Single(files, "stored.bin", exists: true)));
        var deflated = Single(files, "text.txt", exists: true);
        Assert.Equal(@"\notes", deflated.OriginalPath);
        Assert.Equal(text, Content(reader, deflated));
    }

    /// <summary>Opens the reader the scan would pick and lists every file, live ones included.</summary>
    internal static List<RecoverableFile> Scan(ISectorReader reader, string expectedReader)
    {
        // TryOpen must find a reader and its name must equal expectedReader exactly.
        var fs = FileSystemReaders.TryOpen(reader);
        Assert.NotNull(fs);
        Assert.Equal(expectedReader, fs.Name);
        int id = 0;
        // includeExisting brings live files into the list along with deleted ones, and ToList runs
        // the enumeration to its end.
        return fs.Enumerate(() => ++id, (_, _) => { }, CancellationToken.None, includeExisting: true).ToList();
    }

    /// <summary>
    /// Fails when no file or more than one matches both the name and the live or deleted state.
    /// </summary>
    internal static RecoverableFile Single(List<RecoverableFile> files, string name, bool exists) =>
        Assert.Single(files, f => f.Name == name && f.Exists == exists);

    /// <summary>
    /// Content is read in 4096-byte chunks and joined, so files larger than one chunk test the
    /// chunk boundaries.
    /// </summary>
    internal static byte[] Content(ISectorReader reader, RecoverableFile file) =>
        FileContent.ReadChunks(reader, file, 4096).SelectMany(c => c).ToArray();

    internal static void Run(string tool, string arguments)
    {
        // e2fsprogs installs into /sbin, which a non-root PATH may leave out.
        var exe = new[] { "/usr/sbin/", "/sbin/", "/usr/bin/" }.Select(d => d + tool).FirstOrDefault(File.Exists) ?? tool;
        // Both streams are captured, so a failing tool's error text goes into the assertion
        // message.
        var start = new ProcessStartInfo(exe, arguments) { RedirectStandardError = true, RedirectStandardOutput = true };
        using var process = Process.Start(start)!;
        var error = process.StandardError.ReadToEnd();
        process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        // A nonzero exit code fails the test with the tool, its arguments and its error output.
        Assert.True(process.ExitCode == 0, $"{tool} {arguments}: {error}");
    }
}
