using System.Buffers.Binary;
using System.Text;
using DataRecoveryPro.Core.Devices;
using DataRecoveryPro.Core.Scanning;
using DataRecoveryPro.Core.Tests.Repair;

namespace DataRecoveryPro.Core.Tests.Scanning;

/// <summary>
/// A camera video stored in two pieces, other data between them: the deep scan finds its start
/// by content, and the reassembly puts its pictures and movie box back behind it.
/// </summary>
public sealed class ReassemblyTests
{
    [Fact]
    public void A_video_in_two_pieces_is_joined_where_its_pictures_say()
    {
        var (video, cut) = Video();
        const int start = 64 * 1024, shift = 1024 * 1024;
        var disk = new byte[2 * 1024 * 1024];
        new Random(3).NextBytes(disk);
        video.AsSpan(0, cut).CopyTo(disk.AsSpan(start));
        video.AsSpan(cut).CopyTo(disk.AsSpan(shift + cut));
        var reader = new TestFiles.Drive(disk);

        // As the sweep by content lists its start: its media data runs on past what is there.
        var found = new RecoverableFile
        {
            Id = 1, Name = "carved_10000.mp4", DataOffset = start, SizeInBytes = video.Length - 2000,
            Method = DiscoveryMethod.Signature, Confidence = RecoveryConfidence.Partial,
        };
        Assert.True(VideoReassembler.Applies(found));
        var id = 1;
        var (original, rebuilt) = Assert.Single(VideoReassembler.ReassembleAll(reader, [found], reader.Length, () => ++id, null, CancellationToken.None));

        Assert.Same(found, original);
        Assert.Equal(video, FileContent.ReadChunks(reader, rebuilt, 4096).SelectMany(c => c).ToArray());
        Assert.Equal([new DataExtent(start, cut), new DataExtent(shift + cut, video.Length - cut)], rebuilt.Extents);

        // Without its second piece there is nothing to join it to.
        new Random(4).NextBytes(disk.AsSpan(shift, disk.Length - shift));
        Assert.Empty(VideoReassembler.ReassembleAll(new TestFiles.Drive(disk), [found], disk.Length, () => ++id, null, CancellationToken.None));
    }

    /// <summary>
    /// An MP4 of 80 pictures, each one length-prefixed H.264 unit, with the movie box after its
    /// media data; and a sector boundary that falls inside one of its pictures, where it is cut.
    /// </summary>
    private static (byte[] Video, int Cut) Video()
    {
        var random = new Random(9);
        var sizes = Enumerable.Range(0, 80).Select(_ => random.Next(200, 480)).ToArray();
        var ftyp = Box("ftyp", [.. "isom"u8, 0, 0, 2, 0, .. "isomavc1"u8]);
        var media = new MemoryStream();
        foreach (var size in sizes)
        {
            var sample = new byte[size];
            random.NextBytes(sample);
            BinaryPrimitives.WriteUInt32BigEndian(sample, (uint)(size - 4));
            sample[4] = 0x41;
            media.Write(sample);
        }
        var mdat = Box("mdat", media.ToArray());
        var first = ftyp.Length + 8;

        // One chunk per picture, each at its own offset.
        var stco = new byte[8 + 4 * sizes.Length];
        BinaryPrimitives.WriteUInt32BigEndian(stco.AsSpan(4), (uint)sizes.Length);
        var stsz = new byte[12 + 4 * sizes.Length];
        BinaryPrimitives.WriteUInt32BigEndian(stsz.AsSpan(8), (uint)sizes.Length);
        long offset = first;
        for (var i = 0; i < sizes.Length; i++)
        {
            BinaryPrimitives.WriteUInt32BigEndian(stco.AsSpan(8 + 4 * i), (uint)offset);
            BinaryPrimitives.WriteUInt32BigEndian(stsz.AsSpan(12 + 4 * i), (uint)sizes[i]);
            offset += sizes[i];
        }
        byte[] stsc = [0, 0, 0, 0, 0, 0, 0, 1, 0, 0, 0, 1, 0, 0, 0, 1, 0, 0, 0, 1];
        var hdlr = (byte[])[0, 0, 0, 0, 0, 0, 0, 0, .. "vide"u8, .. new byte[13]];
        var mvhd = new byte[100];
        var moov = Box("moov", [.. Box("mvhd", mvhd),
            .. Box("trak", Box("mdia", [.. Box("hdlr", hdlr),
                .. Box("minf", Box("stbl", [.. Box("stsc", stsc), .. Box("stsz", stsz), .. Box("stco", stco)]))]))]);
        var video = (byte[])[.. ftyp, .. mdat, .. moov];

        // The first sector boundary past the start of the forty-first picture.
        var at = first + sizes.Take(40).Sum();
        var cut = (at / 512 + 1) * 512;
        return (video, cut);

        static byte[] Box(string type, byte[] body)
        {
            var box = new byte[8 + body.Length];
            BinaryPrimitives.WriteUInt32BigEndian(box, (uint)box.Length);
            Encoding.ASCII.GetBytes(type).CopyTo(box, 4);
            body.CopyTo(box, 8);
            return box;
        }
    }
}
