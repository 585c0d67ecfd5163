/*
 * Runs the FAT16 fixture through ScanEngine and FileRecoveryWriter. It checks the recovered bytes,
 * the hashes, the report totals, the answers to a name clash and what happens on cancellation. The
 * first test maps three deleted entries and the carved PNG to the bytes the fixture placed. It
 * then recovers them three times: first a refused run with the image's own location as the source,
 * then a real run, then a rerun that must leave every file alone. The theory plants other content
 * at the planned path for each answer, and the last test stops from the progress callback. Found
 * scans the image afresh on each call.
 */
using System.Security.Cryptography;
using DataRecoveryPro.Core.Recovery;
using DataRecoveryPro.Core.Reporting;
using DataRecoveryPro.Core.Safety;
using DataRecoveryPro.Core.Scanning;

namespace DataRecoveryPro.Core.Tests.Scanning;

/// <summary>Found files written out to a folder, as the Recover page writes the ones ticked, with the recovery report.</summary>
public sealed class RecoveryTests
{
    [Fact]
    public void Recovered_files_hold_the_original_bytes_and_the_report_accounts_for_them()
    {
        using var disk = new RecoverDisk();
        var reader = disk.Open(out var owned);
        using (owned)
        {
            // A deep scan is needed, because only the sweep by content finds the unnamed PNG.
            var scan = new ScanEngine().Scan(reader, ScanMode.Deep, new ScanTests.Reports<ScanProgress>(), CancellationToken.None, ScanTests.Options(disk));
            var expected = new Dictionary<RecoverableFile, byte[]>
            {
                [scan.Files.Single(f => f.Name.EndsWith("OTES.TXT", StringComparison.OrdinalIgnoreCase))] = disk.Notes,
                [scan.Files.Single(f => f.Name.EndsWith("UNCH.EML", StringComparison.OrdinalIgnoreCase))] = disk.Mail,
                [scan.Files.Single(f => f.Name == "report.docx")] = disk.Document,
                [scan.Files.Single(f => f.Method == DiscoveryMethod.Signature && f.Extension == "png")] = disk.Picture,
            };
            // The list fixes the order in which files are recovered and counted.
            var chosen = expected.Keys.ToList();
            var destination = Path.Combine(disk.Folder, "recovered");

            // Onto the drive the image is stored on, nothing is written.
            Assert.Throws<RecoveryRefusedException>(() => new FileRecoveryWriter().Recover(reader, "card.img",
                RecoverySource.ImageFile(disk.Path), chosen, destination, null, CancellationToken.None));
            // The destination must be absent or empty, so the refused run left nothing behind.
            Assert.False(Directory.Exists(destination) && Directory.EnumerateFileSystemEntries(destination).Any());

            var progress = new ScanTests.Reports<RecoveryProgress>();
            // Giving RecoverySource.None turns off the check on where the source lives, so this
            // run writes.
            var results = new FileRecoveryWriter().Recover(reader, "card.img", RecoverySource.None, chosen, destination,
                progress, CancellationToken.None);

            Assert.Equal(chosen.Count, results.Count);
            foreach (var result in results)
            {
                Assert.Equal(RecoveryOutcome.Recovered, result.Outcome);
                var written = File.ReadAllBytes(result.OutputPath!);
                Assert.Equal(expected[result.Source], written);
                // Result.Sha256 must be the lowercase hex SHA-256 of the bytes actually on disk.
                Assert.Equal(Convert.ToHexStringLower(SHA256.HashData(written)), result.Sha256);
                Assert.StartsWith(destination, result.OutputPath);
            }
            // The picture's structure was read back off the written copy.
            Assert.Equal(VerifyOutcome.Intact, results.Single(r => r.Source.Extension == "png").Verification!.Outcome);
            // The last progress report must count every chosen file as completed.
            Assert.Equal(chosen.Count, progress.All.Last().Completed);

            // Recovered again, each is already there and is left as it is.
            var again = new FileRecoveryWriter().Recover(reader, "card.img", RecoverySource.None, chosen, destination, null, CancellationToken.None);
            Assert.All(again, r => Assert.Equal(FileRecoveryWriter.AlreadyThereNote, r.Note));

            var report = RecoveryReport.Create("card.img", null, scan.FileSystem, ScanMode.Deep, scan, results, destination);
            Assert.Equal(chosen.Count, report.FilesRecovered);
            Assert.Equal(chosen.Count, report.FilesSelected);
            // The report's byte total must equal the sum of the original lengths, for example 1960
            // for the notes.
            Assert.Equal(expected.Values.Sum(b => (long)b.Length), report.BytesWritten);
            var html = File.ReadAllText(ReportWriter.Write(report, ReportFormat.Html, Path.Combine(disk.Folder, "report")));
            Assert.Contains("report.docx", html);
            // The HTML must show at least the first 16 hex digits of a recorded hash.
            Assert.Contains(results[0].Sha256![..16], html);
        }
    }

    /// <summary>
    /// Each case pairs a clash answer with the subfolder and name tag expected; a null folder means
    /// the file is skipped. PickANewName with an empty folder keeps the destination itself, since
    /// Path.Combine drops the empty part.
    /// </summary>
    [Theory]
    [InlineData(RecoveryNameClash.PickANewName, "", ".2")]
    [InlineData(RecoveryNameClash.Quarantine, FileRecoveryWriter.ToRecheckFolder, "")]
    [InlineData(RecoveryNameClash.Cancel, null, null)]
    public void A_name_taken_by_other_content_is_asked_about_and_the_file_there_is_never_touched(RecoveryNameClash answer, string? folder, string? tag)
    {
        using var disk = new RecoverDisk();
        var notes = Found(disk, "OTES.TXT");
        var destination = disk.Subfolder("recovered");
        // PlannedPath is where the writer would put the notes, so planting a file there forces a
        // clash.
        var taken = FileRecoveryWriter.PlannedPath(destination, null, notes);
        // Content other than the notes makes this a clash, not an "already there" match.
        File.WriteAllText(taken, "Another file that has this name.");

        var asked = new List<string>();
        var result = new FileRecoveryWriter().RecoverFiles(new RecoverySource { Target = disk.Target }, [notes], destination, null,
            CancellationToken.None, name: n => { asked.Add(n); return answer; }).Single();

        // The callback is asked exactly once, with the file name alone.
        Assert.Equal([Path.GetFileName(taken)], asked);
        Assert.Equal("Another file that has this name.", File.ReadAllText(taken));
        if (folder is null)
        {
            Assert.Equal(RecoveryOutcome.Skipped, result.Outcome);
            // After Cancel, the planted file is the only file anywhere under the destination.
            Assert.Single(Directory.EnumerateFiles(destination, "*", SearchOption.AllDirectories));
            return;
        }
        Assert.Equal(RecoveryOutcome.Recovered, result.Outcome);
        // For example, a taken NOTES.TXT becomes NOTES.2.TXT with PickANewName, or the same name
        // inside ToRecheckFolder with Quarantine.
        Assert.Equal(Path.Combine(destination, folder, Path.GetFileNameWithoutExtension(taken) + tag + Path.GetExtension(taken)), result.OutputPath);
        Assert.Equal(disk.Notes, File.ReadAllBytes(result.OutputPath!));
    }

    [Fact]
    public void A_stopped_run_marks_the_files_it_never_reached_cancelled_and_the_ones_already_there_skipped()
    {
        using var disk = new RecoverDisk();
        var source = new RecoverySource { Target = disk.Target };
        var destination = disk.Subfolder("recovered");
        RecoverableFile[] files = [Found(disk, "OTES.TXT"), Found(disk, "UNCH.EML"), Found(disk, "report.docx")];
        // The notes are recovered beforehand so the next run finds them already present.
        new FileRecoveryWriter().RecoverFiles(source, files[..1], destination, null, CancellationToken.None);

        // Stopped as soon as the first file is settled.
        using var stop = new CancellationTokenSource();
        // Cancelling as soon as the first Finished report arrives means the later files are never
        // reached.
        var results = new FileRecoveryWriter().RecoverFiles(source, files, destination,
            new ScanTests.Reports<RecoveryProgress>(p => { if (p.Finished is not null) stop.Cancel(); }), stop.Token, existing: ExistingFiles.Skip);

        // The notes are skipped because of ExistingFiles.Skip, and the two files after them are
        // cancelled.
        Assert.Equal([RecoveryOutcome.Skipped, RecoveryOutcome.Cancelled, RecoveryOutcome.Cancelled], results.Select(r => r.Outcome));
        Assert.Equal(FileRecoveryWriter.AlreadyThereNote, results[0].Note);
        // Only the file recovered earlier exists.
        Assert.Single(Directory.EnumerateFiles(destination));
    }

    /// <summary>The file a quick scan of the disk finds under a name ending so.</summary>
    private static RecoverableFile Found(RecoverDisk disk, string nameEnd)
    {
        // Each call opens the image and runs a quick scan, which lists the file system's entries.
        // The opened handle is disposed once the file is picked.
        var reader = disk.Open(out var owned);
        using (owned)
            return new ScanEngine().Scan(reader, ScanMode.Quick, null, CancellationToken.None, ScanTests.Options(disk))
                .Files.Single(f => f.Name.EndsWith(nameEnd, StringComparison.OrdinalIgnoreCase));
    }
}
