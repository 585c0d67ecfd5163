using DataRecoveryPro.Core.Preview;
using DataRecoveryPro.Core.Scanning;

namespace DataRecoveryPro.Core.Tests.Scanning;

/// <summary>Found files shown in the preview pane, read from where the scan found them.</summary>
public sealed class PreviewTests
{
    [Fact]
    public void Found_files_preview_as_picture_text_document_archive_listing_and_mail()
    {
        using var disk = new RecoverDisk();
        var reader = disk.Open(out var owned);
        using (owned)
        {
            var scan = new ScanEngine().Scan(reader, ScanMode.Deep, new ScanTests.Reports<ScanProgress>(), CancellationToken.None, ScanTests.Options(disk));
            RecoverableFile Named(string end) => scan.Files.First(f => f.Name.EndsWith(end, StringComparison.OrdinalIgnoreCase));
            var previews = new PreviewService();

            var picture = previews.Create(reader, scan.Files.Single(f => f.Method == DiscoveryMethod.Signature && f.Extension == "png"));
            Assert.Equal(PreviewKind.Image, picture.Kind);
            Assert.Equal(disk.Picture, picture.Bytes);

            var text = previews.Create(reader, Named("OTES.TXT"));
            Assert.Equal(PreviewKind.Text, text.Kind);
            Assert.Contains("Line 40 of the meeting notes that were deleted.", text.Text);

            var document = previews.Create(reader, Named("report.docx"));
            Assert.Equal(PreviewKind.Document, document.Kind);
            Assert.Contains("Quarterly figures for the board.", document.Text);

            var archive = previews.Create(reader, Named("HOTOS.ZIP"));
            Assert.Contains("beach.txt", archive.Text);
            Assert.Contains("hills.txt", archive.Text);

            var mail = previews.Create(reader, Named("UNCH.EML"));
            Assert.Equal(PreviewKind.Document, mail.Kind);
            Assert.Contains("Lunch on Friday", mail.Text);
            Assert.Contains("Shall we meet at noon by the station?", mail.Text);
        }
    }
}
