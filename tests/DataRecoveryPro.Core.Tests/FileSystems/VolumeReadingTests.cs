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
        image.Add(null, "HELLO   TXT", hello);
        int docs = image.Add(null, "DOCS", null, directory: true);
        image.Add(docs, "NOTE    TXT", note);
        image.Add(docs, "REPORT  TXT", report, deleted: true);

        using var folder = new ScratchFolder();
        using var reader = ImageFileReader.Open(folder.Write("fat.img", image.Build()), out var refusal);
        Assert.True(reader is not null, refusal);

        var identity = VolumeProbe.Identify(reader);
        Assert.True(identity.Readable);
        Assert.False(identity.IsEncrypted);
        var files = Scan(reader, expectedReader: "FAT12");

        Assert.Equal(hello, Content(reader, Single(files, "HELLO.TXT", exists: true)));
        Assert.Equal(note, Content(reader, Single(files, "NOTE.TXT", exists: true)));
        var deleted = Assert.Single(files, f => !f.Exists);
        Assert.EndsWith("EPORT.TXT", deleted.Name);
        Assert.Contains("DOCS", deleted.OriginalPath);
        Assert.Equal(report, Content(reader, deleted));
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
        Run("mke2fs", $"-q -F -t {kind} -b 1024 -d \"{root.FullName}\" \"{path}\" 2048");
        Run("debugfs", $"-w -R \"rm /sub/gone.bin\" \"{path}\"");

        using var reader = ImageFileReader.Open(path, out var refusal);
        Assert.True(reader is not null, refusal);
        Assert.Equal(kind, VolumeProbe.Identify(reader).FileSystem);
        var files = Scan(reader, expectedReader: kind);

        Assert.Equal(kept, Content(reader, Single(files, "kept.txt", exists: true)));
        var deleted = Single(files, "gone.bin", exists: false);
        Assert.Equal(@"\sub\gone.bin", deleted.OriginalPath);
        Assert.Equal(gone, Content(reader, deleted));
    }

    [Fact]
    public void Reads_the_files_of_a_ZIP_archive_opened_as_a_volume_decoded()
    {
        var stored = ScratchFolder.Pattern(2000, 6);
        var text = System.Text.Encoding.UTF8.GetBytes(string.Concat(Enumerable.Repeat("compressible line\n", 400)));
        var zip = new MemoryStream();
        using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, leaveOpen: true))
        {
            using (var s = archive.CreateEntry("raw/stored.bin", CompressionLevel.NoCompression).Open()) s.Write(stored);
            using (var s = archive.CreateEntry("notes/text.txt", CompressionLevel.Optimal).Open()) s.Write(text);
        }

        using var folder = new ScratchFolder();
        using var reader = ImageFileReader.Open(folder.Write("files.zip", zip.ToArray()), out var refusal);
        Assert.True(reader is not null, refusal);
        var files = Scan(reader, expectedReader: "ZIP Archive");

        Assert.Equal(stored, Content(reader, Single(files, "stored.bin", exists: true)));
        var deflated = Single(files, "text.txt", exists: true);
        Assert.Equal(@"\notes\text.txt", deflated.OriginalPath);
        Assert.Equal(text, Content(reader, deflated));
    }

    /// <summary>Opens the reader the scan would pick and lists every file, live ones included.</summary>
    internal static List<RecoverableFile> Scan(ISectorReader reader, string expectedReader)
    {
        var fs = FileSystemReaders.TryOpen(reader);
        Assert.NotNull(fs);
        Assert.Equal(expectedReader, fs.Name);
        int id = 0;
        return fs.Enumerate(() => ++id, (_, _) => { }, CancellationToken.None, includeExisting: true).ToList();
    }

    internal static RecoverableFile Single(List<RecoverableFile> files, string name, bool exists) =>
        Assert.Single(files, f => f.Name == name && f.Exists == exists);

    internal static byte[] Content(ISectorReader reader, RecoverableFile file) =>
        FileContent.ReadChunks(reader, file, 4096).SelectMany(c => c).ToArray();

    private static void Run(string tool, string arguments)
    {
        // e2fsprogs installs into /sbin, which a non-root PATH may leave out.
        var exe = new[] { "/usr/sbin/", "/sbin/", "/usr/bin/" }.Select(d => d + tool).FirstOrDefault(File.Exists) ?? tool;
        var start = new ProcessStartInfo(exe, arguments) { RedirectStandardError = true, RedirectStandardOutput = true };
        using var process = Process.Start(start)!;
        var error = process.StandardError.ReadToEnd();
        process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        Assert.True(process.ExitCode == 0, $"{tool} {arguments}: {error}");
    }
}
