/*
 * Builds damaged files in memory — cut, zeroed and thumbnailed JPEGs, a cut PNG, ZIP and PDF, a
 * broken mail message, WAV, AIFC and FLAC files with bad headers. Each one goes through Repair,
 * which wraps its bytes in a TestFiles.Drive and calls FileRepairers.TryRepair. The output is then
 * read back with TestFiles.Content. Each test checks the output with a reader for its format:
 * JpegFrame, ScanDecoder and YccPicture for photos; Chunks and Inflate for PNG and PDF streams;
 * ZipArchive; or raw header fields. A file found whole yields no output at all.
 */
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;
using DataRecoveryPro.Core.Repair;
using DataRecoveryPro.Core.Scanning;

namespace DataRecoveryPro.Core.Tests.Repair;

/// <summary>
/// Damaged files handed to <see cref="FileRepairers.TryRepair"/>, as the scan's repair pass and
/// the organizer hand them: what comes back must open, and keep what was the file's own.
/// </summary>
public sealed class FileRepairTests
{
    // A picture with a gradient and a dark diagonal band, so rows differ from one another.
    private static (double Y, double Cb, double Cr) Picture(int x, int y) =>
        (Math.Abs(x - 2 * y) < 12 ? 40 : 60 + x * 0.6 + y * 0.4, 128 + (x - 128) * 0.2, 128 + (y - 64) * 0.3);

    /// <summary>
    /// The id factory returns 101, 102, … for the files TryRepair makes.
    /// </summary>
    private static IReadOnlyList<RecoverableFile> Repair(byte[] damaged, string name, out TestFiles.Drive drive)
    {
        drive = new TestFiles.Drive(damaged);
        var id = 100;
        return FileRepairers.TryRepair(drive, TestFiles.Found(name, damaged.Length), () => ++id, CancellationToken.None);
    }

    /// <summary>
    /// Plane 0 is luma, row-major with a stride of Width, rounded to a byte.
    /// </summary>
    private static byte Luma(YccPicture picture, int x, int y) => (byte)Math.Round(picture.Planes[0][y * picture.Width + x]);

    [Fact]
    public void A_cut_photo_comes_back_whole_with_its_own_part_kept_exactly()
    {
        var jpeg = TestFiles.Jpeg(256, 128, Picture);
        var cut = jpeg[..(int)(jpeg.Length * 0.6)];

        var made = Repair(cut, "holiday.jpg", out var drive);

        var repaired = Assert.Single(made);
        var bytes = TestFiles.Content(drive, repaired);
        Assert.Equal([0xFF, 0xD9], bytes[^2..]);
        var frame = JpegFrame.Parse(bytes)!;
        // The file's own picture data up to the cut is kept byte for byte.
        var kept = PhotoPicture.Inspect(cut, CancellationToken.None)!.Break!.KeepBytes;
        Assert.True(kept > frame.ScanStart);
        Assert.Equal(cut[..kept], bytes[..kept]);

        // It decodes to its last block, ending at its end marker.
        var state = new ScanState { Pos = frame.ScanStart };
        var decoder = new ScanDecoder(frame);
        Assert.Equal(ScanOutcome.Complete, decoder.Run(bytes, bytes.Length, ref state, new PhotoEdges(frame.McusWide, frame.BlocksPerMcu)));
        // The decoder stops at an end marker in the last two bytes, so no padding follows the EOI.
        Assert.Equal(bytes.Length - 2, decoder.EndMarkerAt);

        // The top shows the photo's own picture; the lost bottom is even grey.
        var picture = YccPicture.Decode(bytes)!;
        // Picture(200, 4) lies off the band, where luma is 60 + 120 + 1.6 = 181.6; the decode may
        // drift by 6.
        Assert.InRange(Luma(picture, 200, 4), Picture(200, 4).Y - 6, Picture(200, 4).Y + 6);
        // (10, 5) lies on the band (|10 − 10| = 0), where luma is 40.
        Assert.InRange(Luma(picture, 10, 5), 34, 46);
        // Row 124 is in the lost part, which the repair fills with grey near 128.
        Assert.InRange(Luma(picture, 200, 124), 122, 134);
    }

    [Fact]
    public void A_cut_photo_with_a_thumbnail_gets_its_lost_part_from_the_thumbnail()
    {
        // Dark on the left, bright on the right, all the way down.
        (double, double, double) Halves(int x, int y) => (x < 128 ? 50 : 200, 128, 128);
        // The thumbnail samples the same halves at an eighth of the scale, so it matches the full
        // picture.
        var thumbnail = TestFiles.Jpeg(32, 16, (x, y) => Halves(x * 8, y * 8));
        var jpeg = TestFiles.Jpeg(256, 128, Halves, thumbnail);
        // Removes the second half of the bytes that follow ScanStart.
        var cut = jpeg[..(jpeg.Length - (jpeg.Length - JpegFrame.Parse(jpeg)!.ScanStart) / 2)];

        var made = Repair(cut, "beach.jpg", out var drive);
        var picture = YccPicture.Decode(TestFiles.Content(drive, Assert.Single(made)))!;

        Assert.Contains("Thumbnail", made[0].RepairNote);
        // The bottom rows, lost from the file, show the thumbnail's halves rather than grey.
        Assert.InRange(Luma(picture, 30, 120), 30, 80);
        // The right half of the image is 200 in luma.
        Assert.InRange(Luma(picture, 220, 120), 170, 220);
    }

    [Fact]
    public void A_photo_with_a_zeroed_stretch_is_cut_before_it_and_the_rest_written_whole()
    {
        var jpeg = TestFiles.Jpeg(256, 128, Picture);
        var damaged = (byte[])jpeg.Clone();
        // The zeroed stretch starts at the middle rounded down to a multiple of 512 and covers
        // 1024 bytes, two such blocks.
        var from = jpeg.Length / 2 / 512 * 512;
        Array.Clear(damaged, from, 1024);

        var inspection = PhotoPicture.Inspect(damaged, CancellationToken.None)!;
        var stop = inspection.Break!;
        // The break comes from bad data inside the file, not from the file ending early.
        Assert.False(stop.Truncated);
        // The kept part must end before the zeros and keep at least a quarter of the file.
        Assert.InRange(stop.KeepBytes, jpeg.Length / 4, from);

        var made = Repair(damaged, "party.jpg", out var drive);
        var bytes = TestFiles.Content(drive, Assert.Single(made));
        Assert.Equal(damaged[..stop.KeepBytes], bytes[..stop.KeepBytes]);
        var frame = JpegFrame.Parse(bytes)!;
        var state = new ScanState { Pos = frame.ScanStart };
        Assert.Equal(ScanOutcome.Complete, new ScanDecoder(frame).Run(bytes, bytes.Length, ref state, new PhotoEdges(frame.McusWide, frame.BlocksPerMcu)));
    }

    [Fact]
    public void A_whole_photo_is_left_alone()
    {
        // TryRepair makes nothing for an undamaged file.
        Assert.Empty(Repair(TestFiles.Jpeg(64, 64, Picture), "fine.jpg", out _));
    }

    [Fact]
    public void A_cut_png_keeps_its_rows_and_opens()
    {
        // Gray levels that vary along both axes, so a misplaced row would not match.
        byte Pixel(int x, int y) => (byte)((x * 7 + y * 13) % 251);
        var png = TestFiles.Png(200, 200, Pixel);
        var cut = png[..(png.Length * 2 / 3)];

        var made = Repair(cut, "scan.png", out var drive);
        var bytes = TestFiles.Content(drive, Assert.Single(made));

        // The last chunk is a 4-byte length, the type, and a 4-byte CRC, so the type sits 8 to 4
        // bytes from the end.
        Assert.Equal("IEND"u8.ToArray(), bytes[^8..^4]);
        var rows = Inflate(Chunks(bytes).Where(c => c.Type == "IDAT").SelectMany(c => c.Data).ToArray());
        // 200 rows, each with one filter byte and 200 one-byte pixels: 40,200 bytes.
        Assert.Equal(200 * 201, rows.Length);
        // The rows that were in the file are its own.
        for (var x = 0; x < 200; x++)
            Assert.Equal(Pixel(x, 5), rows[5 * 201 + 1 + x]);
    }

    [Fact]
    public void A_zip_cut_inside_an_entry_keeps_its_other_entries_and_the_entry_up_to_the_cut()
    {
        // 20,000 varied lines make report.txt long, so a cut at two thirds of the archive falls
        // inside it.
        var text = Encoding.ASCII.GetBytes(string.Join("\n", Enumerable.Range(0, 20000).Select(i => $"line {i} of the long report {i * 7919 % 10007}")));
        var zip = new MemoryStream();
        // leaveOpen keeps the stream usable after the archive is disposed, which writes the
        // central directory.
        using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, leaveOpen: true))
        {
            using (var s = archive.CreateEntry("readme.txt").Open()) s.Write("Hello from the first entry."u8);
            using (var s = archive.CreateEntry("report.txt").Open()) s.Write(text);
        }

        var whole = zip.ToArray();
        // The cut drops the end of report.txt and the central directory at the archive's end.
        var cut = whole[..(whole.Length * 2 / 3)];

        var made = Repair(cut, "papers.zip", out var drive);
        var bytes = TestFiles.Content(drive, Assert.Single(made));

        using var repaired = new ZipArchive(new MemoryStream(bytes), ZipArchiveMode.Read);
        Assert.Equal("Hello from the first entry.", new StreamReader(repaired.GetEntry("readme.txt")!.Open()).ReadToEnd());
        var report = repaired.GetEntry("report.txt")!;
        var kept = new MemoryStream();
        // Reading it to the end checks its CRC against what was written for the cut.
        using (var s = report.Open()) s.CopyTo(kept);
        // Some of the entry, but not all of it, survives.
        Assert.InRange(kept.Length, 1, text.Length - 1);
        Assert.Equal(text[..(int)kept.Length], kept.ToArray());
    }

    [Fact]
    public void A_mail_message_loses_its_damaged_header_lines_and_keeps_the_rest()
    {
        // Latin-1 maps each char to one byte, so the NUL and control bytes reach the file as
        // written.
        var eml = Encoding.Latin1.GetBytes(
            "From: Ann <ann@example.com>\r\n" +
            "X-Junk: \0\0\u0001\0garbage\r\n" +
            "Subject: =?UTF-8?B?U3VtbWVyIHBsYW5z?=\r\n" +
            "To: Bob <bob@example.com>\r\n" +
            "\r\n" +
            "See you at the lake.\r\n");

        var made = Repair(eml, "message.eml", out var drive);
        var text = Encoding.Latin1.GetString(TestFiles.Content(drive, Assert.Single(made)));

        Assert.DoesNotContain("X-Junk", text);
        Assert.DoesNotContain('\0', text);
        // The junk line is gone, so Subject follows From directly.
        Assert.StartsWith("From: Ann <ann@example.com>\r\nSubject:", text);
        Assert.EndsWith("\r\n\r\nSee you at the lake.\r\n", text);
        // The encoded-word subject appears decoded among the confidence reasons.
        Assert.Contains("Subject: Summer plans", made[0].ConfidenceReasons);
    }

    [Fact]
    public void A_pdf_cut_inside_its_last_stream_gets_a_new_index_and_the_stream_closed()
    {
        // Three pages, the last with a long compressed content stream that the cut runs into.
        var text = string.Concat(Enumerable.Range(0, 4000).Select(i => $"BT /F1 12 Tf 72 {i % 700} Td (Line {i * 7919 % 10007}) Tj ET\n"));
        var packed = new MemoryStream();
        // FlateDecode streams are zlib-wrapped, which ZLibStream produces.
        using (var z = new ZLibStream(packed, CompressionLevel.Optimal, leaveOpen: true)) z.Write(Encoding.ASCII.GetBytes(text));
        var pdf = new MemoryStream();
        void Write(string s) => pdf.Write(Encoding.Latin1.GetBytes(s));
        Write("%PDF-1.4\n");
        Write("1 0 obj\n<< /Type /Catalog /Pages 2 0 R >>\nendobj\n");
        Write("2 0 obj\n<< /Type /Pages /Kids [3 0 R 4 0 R 5 0 R] /Count 3 >>\nendobj\n");
        for (var page = 3; page <= 5; page++)
            Write($"{page} 0 obj\n<< /Type /Page /Parent 2 0 R /MediaBox [0 0 612 792] /Contents {page + 3} 0 R >>\nendobj\n");
        Write("6 0 obj\n<< /Length 44 >>\nstream\nBT /F1 24 Tf 72 700 Td (First page) Tj ET\n\nendstream\nendobj\n");
        Write("7 0 obj\n<< /Length 45 >>\nstream\nBT /F1 24 Tf 72 700 Td (Second page) Tj ET\n\nendstream\nendobj\n");
        // Object 8 declares the full compressed length, which the cut file no longer has.
        Write($"8 0 obj\n<< /Length {packed.Length} /Filter /FlateDecode >>\nstream\n");
        var streamAt = (int)pdf.Length;
        pdf.Write(packed.ToArray());
        // Everything from here on is lost, since the cut ends inside the stream.
        Write("\nendstream\nendobj\nxref\n0 9\n");
        var whole = pdf.ToArray();
        // Cut halfway through object 8's compressed data.
        var cut = whole[..(streamAt + (int)packed.Length / 2)];

        var made = Repair(cut, "report.pdf", out var drive);
        var bytes = TestFiles.Content(drive, Assert.Single(made));
        var latin = Encoding.Latin1.GetString(bytes);

        // The index lists every object where it now stands.
        var xref = latin.LastIndexOf("\nxref", StringComparison.Ordinal) + 1;
        Assert.True(xref > 0);
        var startxref = latin.LastIndexOf("startxref", StringComparison.Ordinal);
        // Skips "startxref" (9 characters) and the one line break after it, then compares the
        // offset with the xref's position.
        Assert.Equal(xref, int.Parse(latin[(startxref + 10)..].Split('\n', '\r')[0].Trim()));
        Assert.EndsWith("%%EOF\n", latin.Replace("\r\n", "\n"));
        foreach (var number in Enumerable.Range(1, 7))
            Assert.Contains($"{number} 0 obj", latin);

        // In-use xref entries: a 10-digit offset, a 5-digit generation, then n.
        var offsets = Regex.Matches(latin[xref..], @"(\d{10}) (\d{5}) n").Select(m => int.Parse(m.Groups[1].Value)).ToList();
        Assert.True(offsets.Count >= 8);
        // Each listed offset must point at an "N G obj" header.
        Assert.All(offsets, at => Assert.Matches(@"^\d+ \d+ obj", latin[at..Math.Min(latin.Length, at + 12)]));

        // The cut stream is closed after its last whole block, so it inflates to a prefix of the text.
        var at8 = latin.IndexOf("8 0 obj", StringComparison.Ordinal);
        // Seven characters skip "stream\n".
        var start = latin.IndexOf("stream\n", at8, StringComparison.Ordinal) + 7;
        var end = latin.IndexOf("endstream", start, StringComparison.Ordinal);
        // TrimEnd removes any trailing CR and LF bytes before endstream.
        var inflated = Inflate(bytes[start..end].AsSpan().TrimEnd("\r\n"u8).ToArray());
        Assert.InRange(inflated.Length, 1, text.Length - 1);
        // The inflated stream must match the start of the original text.
        Assert.Equal(text[..inflated.Length], Encoding.ASCII.GetString(inflated));
    }

    [Fact]
    public void A_recording_never_closed_gets_sizes_for_the_sound_that_is_there()
    {
        // 16-bit stereo at 44.1 kHz whose RIFF and data sizes were never written, and whose last
        // sample frame is cut in half.
        var sound = Enumerable.Range(0, 44100).SelectMany(i =>
        {
            var v = (short)(8000 * Math.Sin(i * 2 * Math.PI * 440 / 44100));
            // The same sample goes to both channels, low byte first.
            return new[] { (byte)v, (byte)(v >> 8), (byte)v, (byte)(v >> 8) };
        }).ToArray();
        var wav = new MemoryStream();
        void U32(uint v) => wav.Write(BitConverter.GetBytes(v));
        // RIFF size 0 and an fmt chunk of 16 bytes.
        wav.Write("RIFF"u8); U32(0); wav.Write("WAVEfmt "u8); U32(16);
        // PCM (1), 2 channels, 44,100 Hz, 176,400 bytes per second, block align 4, 16 bits.
        wav.Write([1, 0, 2, 0]); U32(44100); U32(44100 * 4); wav.Write([4, 0, 16, 0]);
        wav.Write("data"u8); U32(0);
        // Drops the last 2 bytes, half of a 4-byte frame.
        wav.Write(sound.AsSpan(0, sound.Length - 2));
        var damaged = wav.ToArray();

        var made = Repair(damaged, "interview.wav", out var drive);
        var bytes = TestFiles.Content(drive, Assert.Single(made));

        Assert.Equal((uint)(bytes.Length - 8), BitConverter.ToUInt32(bytes, 4));
        // 12 bytes of RIFF header and 24 of fmt chunk put the data chunk at 36.
        Assert.Equal("data"u8.ToArray(), bytes[36..40]);
        var data = BitConverter.ToUInt32(bytes, 40);
        // 176,398 bytes remain; rounded down to whole 4-byte frames gives 176,396, which is
        // sound.Length − 4.
        Assert.Equal((uint)(sound.Length - 4), data);
        Assert.Equal(sound[..(int)data], bytes[44..(44 + (int)data)]);
    }

    // One second of a 440 Hz tone, 16-bit stereo, little-endian.
    private static readonly byte[] Tone = Enumerable.Range(0, 44100).SelectMany(i =>
    {
        // The same one-second tone as the previous test's.
        var v = (short)(8000 * Math.Sin(i * 2 * Math.PI * 440 / 44100));
        return new[] { (byte)v, (byte)(v >> 8), (byte)v, (byte)(v >> 8) };
    }).ToArray();

    [Fact]
    public void A_recording_that_lost_its_format_chunk_gets_a_size_counting_the_new_one()
    {
        var wav = new MemoryStream();
        // The data chunk follows WAVE directly, and both sizes are zero.
        wav.Write("RIFF"u8); wav.Write(BitConverter.GetBytes(0)); wav.Write("WAVEdata"u8); wav.Write(BitConverter.GetBytes(0));
        wav.Write(Tone);
        var damaged = wav.ToArray();

        var made = Repair(damaged, "interview.wav", out var drive);
        var bytes = TestFiles.Content(drive, Assert.Single(made));

        // The new fmt chunk is placed right after "WAVE".
        Assert.Equal("fmt "u8.ToArray(), bytes[12..16]);
        Assert.Equal((uint)(bytes.Length - 8), BitConverter.ToUInt32(bytes, 4));
    }

    [Fact]
    public void A_little_endian_aifc_that_lost_its_rate_keeps_its_byte_order()
    {
        // AIFC with sowt (little-endian) samples, whose COMM rate was zeroed.
        var aifc = new MemoryStream();
        // AIFF fields are big-endian.
        void U32(int v) => aifc.Write([(byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v]);
        // FORM size is 4 for the AIFC tag, 12 for FVER, 32 for COMM, 16 for SSND's header and
        // offsets, plus the samples.
        aifc.Write("FORM"u8); U32(4 + 12 + 32 + 16 + Tone.Length); aifc.Write("AIFCFVER"u8); U32(4); U32(unchecked((int)0xA2805140));
        // COMM data: 2 channels, frame count, 16-bit samples, a 10-byte rate left all zero, sowt,
        // and an empty name padded to 2 bytes — 24 bytes.
        aifc.Write("COMM"u8); U32(24); aifc.Write([0, 2]); U32(Tone.Length / 4); aifc.Write([0, 16]); aifc.Write(new byte[10]); aifc.Write("sowt"u8); aifc.Write([0, 0]);
        // SSND with offset 0 and block size 0.
        aifc.Write("SSND"u8); U32(8 + Tone.Length); U32(0); U32(0); aifc.Write(Tone);
        var damaged = aifc.ToArray();

        var made = Repair(damaged, "take.aifc", out var drive);
        var bytes = TestFiles.Content(drive, Assert.Single(made));

        var comm = bytes.AsSpan().IndexOf("COMM"u8) + 8;
        // Compression type sits 18 bytes into COMM data, after 2 + 4 + 2 + 10.
        Assert.Equal("sowt"u8.ToArray(), bytes[(comm + 18)..(comm + 22)]);
        // The samples come out unchanged, not byte-swapped.
        Assert.Equal(damaged[^Tone.Length..], bytes[^Tone.Length..]);
    }

    [Fact]
    public void A_flac_that_lost_its_first_frame_does_not_keep_the_checksum_of_the_whole_sound()
    {
        // Five frames of 4,096 16-bit mono samples at 44.1 kHz, stored verbatim; the first frame is overwritten with zeros.
        var samples = Enumerable.Range(0, 5 * 4096).Select(i => (short)(8000 * Math.Sin(i * 2 * Math.PI * 440 / 44100))).ToArray();
        var flac = new MemoryStream();
        // STREAMINFO: last-block flag with type 0 and length 34. Block sizes are both 4096, and
        // the minimum and maximum frame sizes are both 8201. That is 5 header bytes, a CRC-8, one
        // subframe byte, 8192 sample bytes and a CRC-16.
        flac.Write("fLaC"u8); flac.Write([0x80, 0, 0, 34, 0x10, 0, 0x10, 0, 0, 0x20, 0x09, 0, 0x20, 0x09]);
        var packed = new byte[8];
        // 20-bit rate, 3-bit channels − 1 (0, mono), 5-bit bits − 1 (15), and a 36-bit total of
        // 20,480 samples.
        System.Buffers.Binary.BinaryPrimitives.WriteUInt64BigEndian(packed, 44100UL << 44 | 15UL << 36 | 5 * 4096);
        flac.Write(packed);
        // The MD5 signature over all 20,480 samples.
        flac.Write(System.Security.Cryptography.MD5.HashData(samples.SelectMany(v => BitConverter.GetBytes(v)).ToArray()));
        for (var n = 0; n < 5; n++)
        {
            // Sync FF F8, then C9 for 4096 samples at 44.1 kHz, then 08 for mono 16-bit, then
            // frame number n in one byte.
            byte[] head = [0xFF, 0xF8, 0xC9, 0x08, (byte)n];
            // Header CRC-8, then subframe header 0x02 for a verbatim subframe, then big-endian
            // samples.
            byte[] frame = [.. head, DataRecoveryPro.Core.Repair.Video.MediaCrc.Crc8(head), 0x02,
                .. samples.Skip(n * 4096).Take(4096).SelectMany(v => new[] { (byte)(v >> 8), (byte)v })];
            var crc = DataRecoveryPro.Core.Repair.Video.MediaCrc.Crc16(frame);
            // Frame 0 and its CRC become zeros of the same length.
            flac.Write(n == 0 ? new byte[frame.Length + 2] : [.. frame, (byte)(crc >> 8), (byte)crc]);
        }
        var damaged = flac.ToArray();

        var made = Repair(damaged, "song.flac", out var drive);
        var bytes = TestFiles.Content(drive, Assert.Single(made));

        // The low 36 bits at offset 18 are the total samples, now the four frames that survive.
        Assert.Equal(4 * 4096, (int)(System.Buffers.Binary.BinaryPrimitives.ReadUInt64BigEndian(bytes.AsSpan(18)) & 0xF_FFFF_FFFF));
        // An all-zero signature marks the MD5 as unknown.
        Assert.Equal(new byte[16], bytes[26..42]);
    }

    /// <summary>
    /// Walks PNG chunks after the 8-byte signature. Each chunk adds 12 bytes of length, type and
    /// CRC to its data, and the walk stops when fewer than 12 bytes remain. CRCs are not checked.
    /// </summary>
    private static IEnumerable<(string Type, byte[] Data)> Chunks(byte[] png)
    {
        for (var at = 8; at + 12 <= png.Length;)
        {
            var length = System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(at));
            yield return (Encoding.ASCII.GetString(png, at + 4, 4), png.AsSpan(at + 8, length).ToArray());
            at += 12 + length;
        }
    }

    /// <summary>
    /// Decompresses zlib data to the end of the stream.
    /// </summary>
    private static byte[] Inflate(byte[] zlib)
    {
        var output = new MemoryStream();
        using (var z = new ZLibStream(new MemoryStream(zlib), CompressionMode.Decompress)) z.CopyTo(output);
        return output.ToArray();
    }
}
