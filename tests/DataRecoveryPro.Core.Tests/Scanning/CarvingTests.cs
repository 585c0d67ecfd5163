using System.Buffers.Binary;
using System.Formats.Tar;
using System.IO.Compression;
using System.Text;
using DataRecoveryPro.Core.Devices;
using DataRecoveryPro.Core.Scanning;
using DataRecoveryPro.Core.Signatures;
using DataRecoveryPro.Core.Tests.Repair;

namespace DataRecoveryPro.Core.Tests.Scanning;

/// <summary>
/// The sweep by content over a stretch of free space holding files of many kinds one after
/// another: each must be found where it starts and measured to its last byte by its own structure,
/// not by where the next one begins.
/// </summary>
public sealed class CarvingTests
{
    [Fact]
    public void Each_file_in_free_space_is_carved_at_its_own_length()
    {
        var files = new (string Extension, byte[] Bytes)[]
        {
            ("jpg", Jpeg()), ("gif", Gif()), ("bmp", Bmp()), ("wav", Wav()), ("zip", Zip()),
            ("pdf", PdfWithUpdate()), ("tar", Tar()), ("mp4", Mp4()), ("mid", Midi()),
        };
        var space = new MemoryStream();
        var placed = new List<(string Extension, long Offset, int Length)>();
        foreach (var (extension, bytes) in files)
        {
            // Every file starts on a 512-byte boundary, as Alignment = 512 expects. For example, a
            // 1,000-byte file at 0 is followed by 24 zeros and 512 more, so the next file starts
            // at 1,536.
            placed.Add((extension, space.Position, bytes.Length));
            space.Write(bytes);
            // Zeros to the next sector, then a sector of zeros, as free space between files holds.
            space.Write(new byte[(512 - space.Position % 512) % 512 + 512]);
        }
        var reader = new TestFiles.Drive(space.ToArray());

        var found = new SignatureCarver(reader).Carve(() => 1, 0, reader.Length, [], _ => { }, CancellationToken.None,
            new CarveHooks { Alignment = 512 }).ToList();

        foreach (var (extension, offset, length) in placed)
        {
            // There is exactly one find at each start, so no file is reported twice.
            var file = Assert.Single(found, f => f.DataOffset == offset);
            Assert.Equal(extension, file.Extension);
            // The zeros after a file never count toward its size.
            Assert.Equal(length, file.SizeInBytes);
            Assert.Equal(RecoveryConfidence.Excellent, file.Confidence);
        }
        // Nothing else is carved, so no file is also found again from bytes inside another.
        Assert.Equal(placed.Count, found.Count);
    }

    [Fact]
    public void A_file_cut_short_by_the_end_of_the_drive_is_found_incomplete()
    {
        var zip = Zip();
        // Dropping the last 30 bytes removes the zip's end-of-central-directory record, at least
        // 22 bytes, along with part of the central directory before it.
        var reader = new TestFiles.Drive(zip[..(zip.Length - 30)]);
        var file = Assert.Single(new SignatureCarver(reader).Carve(() => 1, 0, reader.Length, [], _ => { }, CancellationToken.None,
            new CarveHooks { Alignment = 512 }));
        Assert.Equal(RecoveryConfidence.Partial, file.Confidence);
        // The size never runs past the end of the drive.
        Assert.True(file.SizeInBytes <= reader.Length);
    }

    private static byte[] Jpeg()
    {
        var s = new MemoryStream();
        s.Write([0xFF, 0xD8]);
        Segment(0xE0, [.. "JFIF\0"u8, 1, 1, 0, 0, 1, 0, 1, 0, 0]);
        Segment(0xDB, [0, .. Enumerable.Range(1, 64).Select(i => (byte)i)]);
        Segment(0xC0, [8, 0, 16, 0, 16, 1, 1, 0x11, 0]);
        Segment(0xDA, [1, 1, 0, 0, 63, 0]);
        var random = new Random(5);
        for (var i = 0; i < 1500; i++)
        {
            var b = (byte)random.Next(0, 255);
            s.WriteByte(b);
            if (b == 0xFF) s.WriteByte(0x00);                 // a stuffed zero
            // A restart marker inside the scan must not end the file; only FF D9 does.
            if (i == 700) s.Write([0xFF, 0xD0]);              // a restart marker
        }
        s.Write([0xFF, 0xD9]);
        return s.ToArray();

        void Segment(byte marker, byte[] body)
        {
            // The segment length counts its own two bytes but not the marker.
            s.Write([0xFF, marker, (byte)((body.Length + 2) >> 8), (byte)(body.Length + 2)]);
            s.Write(body);
        }
    }

    /// <summary>
    /// The GIF ends at the 0x3B trailer, after the image's data sub-blocks and their zero
    /// terminator.
    /// </summary>
    private static byte[] Gif() =>
    [
        .. "GIF89a"u8, 1, 0, 1, 0, 0x80, 0, 0,         // one pixel, a two-colour table
        0, 0, 0, 255, 255, 255,
        0x21, 0xF9, 4, 0, 0, 0, 0, 0,                   // graphic control extension
        0x2C, 0, 0, 0, 0, 1, 0, 1, 0, 0,                // the image
        2, 2, 0x4C, 0x01, 0,
        0x3B,
    ];

    private static byte[] Bmp()
    {
        // A 54-byte header is followed by 16 rows of 48 bytes. That is a multiple of 4, so the
        // rows need no padding, giving 822 bytes in all: the size written at offset 2.
        var bmp = new byte[54 + 16 * 16 * 3];
        "BM"u8.CopyTo(bmp);
        BinaryPrimitives.WriteUInt32LittleEndian(bmp.AsSpan(2), (uint)bmp.Length);
        BinaryPrimitives.WriteUInt32LittleEndian(bmp.AsSpan(10), 54);
        BinaryPrimitives.WriteUInt32LittleEndian(bmp.AsSpan(14), 40);
        BinaryPrimitives.WriteInt32LittleEndian(bmp.AsSpan(18), 16);
        BinaryPrimitives.WriteInt32LittleEndian(bmp.AsSpan(22), 16);
        BinaryPrimitives.WriteUInt16LittleEndian(bmp.AsSpan(26), 1);
        BinaryPrimitives.WriteUInt16LittleEndian(bmp.AsSpan(28), 24);
        for (var i = 54; i < bmp.Length; i++) bmp[i] = (byte)(i * 7);
        return bmp;
    }

    private static byte[] Wav()
    {
        var samples = Enumerable.Range(0, 9000).Select(i => (byte)(128 + 60 * Math.Sin(i / 10.0))).ToArray();
        var s = new MemoryStream();
        var w = new BinaryWriter(s);
        // The RIFF size counts everything after its own field: "WAVE", the 24-byte fmt chunk, the
        // 8-byte data header and the 9,000 samples. That is 9,036 of the 9,044 bytes.
        w.Write("RIFF"u8); w.Write(4 + 8 + 16 + 8 + samples.Length); w.Write("WAVE"u8);
        w.Write("fmt "u8); w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(8000); w.Write(8000); w.Write((short)1); w.Write((short)8);
        w.Write("data"u8); w.Write(samples.Length); w.Write(samples);
        return s.ToArray();
    }

    private static byte[] Zip()
    {
        var zip = new MemoryStream();
        // Disposing the archive writes its central directory, and leaveOpen keeps the stream
        // readable for ToArray.
        using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, leaveOpen: true))
        {
            using (var w = new StreamWriter(archive.CreateEntry("readme.txt").Open())) w.Write(new string('z', 3000));
            using (var w = new StreamWriter(archive.CreateEntry("data/list.csv").Open())) w.Write("a,b\n1,2\n");
        }
        return zip.ToArray();
    }

    /// <summary>A PDF saved once and then updated in place: the update, with its own %%EOF, belongs to it.</summary>
    private static byte[] PdfWithUpdate() => Encoding.ASCII.GetBytes(
        "%PDF-1.4\n1 0 obj\n<< /Type /Catalog /Pages 2 0 R >>\nendobj\n2 0 obj\n<< /Type /Pages /Kids [] /Count 0 >>\nendobj\n"
        + "xref\n0 3\n0000000000 65535 f \n0000000009 00000 n \n0000000058 00000 n \ntrailer\n<< /Size 3 /Root 1 0 R >>\nstartxref\n110\n%%EOF\n"
        + "3 0 obj\n<< /Title (Updated) >>\nendobj\nxref\n3 1\n0000000236 00000 n \ntrailer\n<< /Size 4 /Root 1 0 R /Info 3 0 R /Prev 110 >>\nstartxref\n280\n%%EOF\n");

    private static byte[] Tar()
    {
        var tar = new MemoryStream();
        // Disposing the writer appends the end-of-archive zero blocks, which belong to the length
        // the test expects.
        using (var writer = new TarWriter(tar, TarEntryFormat.Ustar, leaveOpen: true))
        {
            var entry = new UstarTarEntry(TarEntryType.RegularFile, "notes.txt") { DataStream = new MemoryStream(Encoding.ASCII.GetBytes(new string('t', 700))) };
            writer.WriteEntry(entry);
        }
        return tar.ToArray();
    }

    private static byte[] Mp4()
    {
        var s = new MemoryStream();
        // mdat comes before moov, so the end is found only by walking every top-level box.
        Box("ftyp", [.. "isom"u8, 0, 0, 2, 0, .. "isomiso2mp41"u8]);
        Box("mdat", Enumerable.Range(0, 70000).Select(i => (byte)(i % 251)).ToArray());
        var mvhd = new byte[100];
        // This is a timescale of 1,000, at offset 12, after version, flags and the two time
        // stamps.
        BinaryPrimitives.WriteUInt32BigEndian(mvhd.AsSpan(12), 1000);
        Box("moov", [.. BoxBytes("mvhd", mvhd)]);
        return s.ToArray();

        void Box(string type, byte[] body) => s.Write(BoxBytes(type, body));
        static byte[] BoxBytes(string type, byte[] body)
        {
            var box = new byte[8 + body.Length];
            BinaryPrimitives.WriteUInt32BigEndian(box, (uint)box.Length);
            Encoding.ASCII.GetBytes(type).CopyTo(box, 4);
            body.CopyTo(box, 8);
            return box;
        }
    }

    private static byte[] Midi()
    {
        // Eight notes, each struck and let go, then the end of the track.
        byte[] events = [.. Enumerable.Range(60, 8).SelectMany(n => new byte[] { 0x00, 0x90, (byte)n, 0x40, 0x60, 0x80, (byte)n, 0x00 }), 0x00, 0xFF, 0x2F, 0x00];
        // Format 0, one track, 96 ticks per quarter note. The track length is written as a single
        // byte: the 68 event bytes fit, but more than 255 would not.
        return [.. "MThd"u8, 0, 0, 0, 6, 0, 0, 0, 1, 0, 96, .. "MTrk"u8, 0, 0, 0, (byte)events.Length, .. events];
    }
}
