using System.Text.Json;
using DataRecoveryPro.Core.Recovery;
using DataRecoveryPro.Core.Reporting;
using DataRecoveryPro.Core.Safety;
using DataRecoveryPro.Core.Scanning;

namespace DataRecoveryPro.Core.Tests.Scanning;

/// <summary>The scan report, the folder-tree report and the recovery report, exported as the Recover page exports them.</summary>
public sealed class ReportTests
{
    [Fact]
    public void The_scan_the_file_tree_and_the_recovery_export_in_every_report_format()
    {
        using var disk = new RecoverDisk();
        var reader = disk.Open(out var owned);
        using (owned)
        {
            var scan = new ScanEngine().Scan(reader, ScanMode.Deep, new ScanTests.Reports<ScanProgress>(), CancellationToken.None, ScanTests.Options(disk));
            var reports = disk.Subfolder("reports");

            // The scan report: every find in its folder, the carved picture under Found By Content.
            var scanPage = Path.Combine(reports, "scan.html");
            var check = ScanReport.Export(scan, ScanMode.Deep, "card.img", scanPage, RecoverySource.None);
            Assert.False(check.IsBlocked);
            var page = File.ReadAllText(scanPage);
            Assert.Contains("report.docx", page);
            Assert.Contains(ScanReport.FoundByContent, page);
            var tree = ScanReport.BuildTree(scan, "card.img");
            Assert.Equal(scan.Files.Count, tree.Root.FileCount);
            Assert.Equal(scan.Files.Count(f => !f.Exists), tree.Root.DeletedCount);

            // The folder tree of the card as its file system holds it, deleted entries included.
            var fileTree = FileTreeBuilder.Read(reader, "card.img");
            Assert.NotNull(fileTree);
            var deleted = fileTree.Walk().Single(n => n.Name == "report.docx");
            Assert.True(deleted.IsDeleted);
            Assert.Equal(FileTreeRecovery.Recoverable, deleted.Recovery);
            var treePage = Path.Combine(reports, "tree.html");
            Assert.False(FileTreeHtmlWriter.Export(fileTree, treePage, RecoverySource.None).IsBlocked);
            Assert.Contains("KEEP.TXT", File.ReadAllText(treePage));

            // The recovery report in each format the reports are written in.
            var picture = scan.Files.Single(f => f.Method == DiscoveryMethod.Signature && f.Extension == "png");
            var results = new FileRecoveryWriter().Recover(reader, "card.img", RecoverySource.None, [picture],
                disk.Subfolder("recovered"), null, CancellationToken.None);
            var report = RecoveryReport.Create("card.img", null, scan.FileSystem, ScanMode.Deep, scan, results, disk.Subfolder("recovered"));
            foreach (var format in Enum.GetValues<ReportFormat>())
            {
                var written = File.ReadAllText(ReportWriter.Write(report, format, reports));
                Assert.Contains(picture.Name, written);
                switch (format)
                {
                    case ReportFormat.Json:
                        using (var json = JsonDocument.Parse(written))
                            Assert.Equal(report.CaseId, json.RootElement.GetProperty("caseId").GetString());
                        break;
                    case ReportFormat.Csv:
                        Assert.Contains("Name,Original folder,Size (bytes)", written);
                        // The confidence by its own name, whatever other names the grade goes by.
                        Assert.Contains(",Excellent,", written);
                        break;
                    case ReportFormat.Html:
                        Assert.Contains("<html", written, StringComparison.OrdinalIgnoreCase);
                        break;
                }
            }
        }
    }
}
