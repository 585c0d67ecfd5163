using System.Buffers.Binary;
using System.Text;
using DataRecoveryPro.Core.Preview;
using DataRecoveryPro.Core.Scanning;
using DataRecoveryPro.Core.Tests.Encryption;
using DataRecoveryPro.Core.Tests.Repair;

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

            // Only the PNG found by signature is taken, and it must match disk.Picture byte for
            // byte.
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

    private static FilePreview Preview(string name, byte[] bytes) =>
        new PreviewService().Create(new TestFiles.Drive(bytes), TestFiles.Found(name, bytes.Length, damaged: false));

    [Fact]
    public void A_word_document_shows_its_text_after_an_index_entry_field()
    {
        // A Word 97 document in one 8-bit piece; its index entry field (XE) has codes but no result.
        var text = "Costs rose.\u0013 XE \"Costs\" \u0015 See page \u0013 PAGE \u00143\u0015.\rThe board approved the budget.\r";
        // The piece table is a 0x02 marker, its length 16, character positions 0 and text.Length,
        // then one descriptor. Bit 30 of the descriptor's offset marks 8-bit text at half the
        // stored offset, so 4,096 / 2 = 2,048, where the text is copied.
        var table = new byte[64];
        table[16] = 0x02;
        BinaryPrimitives.WriteInt32LittleEndian(table.AsSpan(17), 16);
        BinaryPrimitives.WriteInt32LittleEndian(table.AsSpan(25), text.Length);
        BinaryPrimitives.WriteInt32LittleEndian(table.AsSpan(31), 0x40000000 | 2048 * 2);
        var word = new byte[4096];
        // 0xA5EC marks a Word document. The piece table sits at 16 in the table stream and is 21
        // bytes long: marker, length and the 16-byte table.
        BinaryPrimitives.WriteUInt16LittleEndian(word, 0xA5EC);
        BinaryPrimitives.WriteInt32LittleEndian(word.AsSpan(418), 16);
        BinaryPrimitives.WriteInt32LittleEndian(word.AsSpan(422), 21);
        Encoding.ASCII.GetBytes(text).CopyTo(word, 2048);
        var document = Preview("minutes.doc", CompoundFileBuilder.Build(("WordDocument", word), ("0Table", table)));
        // The XE field vanishes whole, and the PAGE field shows only its result, 3. Paragraph
        // marks become line breaks, with the last one dropped.
        Assert.Equal("Costs rose. See page 3.\nThe board approved the budget.", document.Text);
    }

    [Fact]
    public void A_mail_shows_the_last_bytes_of_a_padded_base64_body()
    {
        // A base64 body of 37 bytes, so its last group is padded.
        var mail = Preview("lunch.eml", Encoding.ASCII.GetBytes("From: Anna <anna@example.com>\r\nSubject: Lunch\r\nContent-Type: text/plain; charset=utf-8\r\n" +
            "Content-Transfer-Encoding: base64\r\n\r\n" + Convert.ToBase64String("Shall we meet at noon by the station?"u8) + "\r\n"));
        // 37 = 12 × 3 + 1, so the body ends in two '=' signs, and its last byte, '?', must still
        // show.
        Assert.Contains("Shall we meet at noon by the station?", mail.Text);
    }
}
