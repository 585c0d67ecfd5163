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
            var scan = new ScanEngine().Scan(reader, ScanMode.Deep, new ScanTests.Reports<ScanProgress>(), CancellationToken.None, ScanTests.Options(disk));
            var expected = new Dictionary<RecoverableFile, byte[]>
            {
                [scan.Files.Single(f => f.Name.EndsWith("OTES.TXT", StringComparison.OrdinalIgnoreCase))] = disk.Notes,
                [scan.Files.Single(f => f.Name.EndsWith("UNCH.EML", StringComparison.OrdinalIgnoreCase))] = disk.Mail,
                [scan.Files.Single(f => f.Name == "report.docx")] = disk.Document,
                [scan.Files.Single(f => f.Method == DiscoveryMethod.Signature && f.Extension == "png")] = disk.Picture,
            };
            var chosen = expected.Keys.ToList();
            var destination = Path.Combine(disk.Folder, "recovered");

            // Onto the drive the image is stored on, nothing is written.
            Assert.Throws<RecoveryRefusedException>(() => new FileRecoveryWriter().Recover(reader, "card.img",
                RecoverySource.ImageFile(disk.Path), chosen, destination, null, CancellationToken.None));
            Assert.False(Directory.Exists(destination) && Directory.EnumerateFileSystemEntries(destination).Any());

            var progress = new ScanTests.Reports<RecoveryProgress>();
            var results = new FileRecoveryWriter().Recover(reader, "card.img", RecoverySource.None, chosen, destination,
                progress, CancellationToken.None);

            Assert.Equal(chosen.Count, results.Count);
            foreach (var result in results)
            {
                Assert.Equal(RecoveryOutcome.Recovered, result.Outcome);
                var written = File.ReadAllBytes(result.OutputPath!);
                Assert.Equal(expected[result.Source], written);
                Assert.Equal(Convert.ToHexStringLower(SHA256.HashData(written)), result.Sha256);
                Assert.StartsWith(destination, result.OutputPath);
            }
            // The picture's structure was read back off the written copy.
            Assert.Equal(VerifyOutcome.Intact, results.Single(r => r.Source.Extension == "png").Verification!.Outcome);
            Assert.Equal(chosen.Count, progress.All.Last().Completed);

            // Recovered again, each is already there and is left as it is.
            var again = new FileRecoveryWriter().Recover(reader, "card.img", RecoverySource.None, chosen, destination, null, CancellationToken.None);
            Assert.All(again, r => Assert.Equal(FileRecoveryWriter.AlreadyThereNote, r.Note));

            var report = RecoveryReport.Create("card.img", null, scan.FileSystem, ScanMode.Deep, scan, results, destination);
            Assert.Equal(chosen.Count, report.FilesRecovered);
            Assert.Equal(chosen.Count, report.FilesSelected);
            Assert.Equal(expected.Values.Sum(b => (long)b.Length), report.BytesWritten);
            var html = File.ReadAllText(ReportWriter.Write(report, ReportFormat.Html, Path.Combine(disk.Folder, "report")));
            Assert.Contains("report.docx", html);
            Assert.Contains(results[0].Sha256![..16], html);
        }
    }
}
