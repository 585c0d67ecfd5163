using System.Buffers.Binary;
using System.Text;
using DataRecoveryPro.Core.Repair;
using DataRecoveryPro.Core.Scanning;

namespace DataRecoveryPro.Core.Tests.Repair;

/// <summary>
/// A damaged MP4 handed to <see cref="MediaRepairer.RepairInPlace"/>, as the scan engine hands it:
/// its index still lists frames whose bytes were overwritten, and what comes back lists only the
/// frames that are still there, each where the new index says.
/// </summary>
public sealed class VideoRepairTests
{
    private const int Frames = 90;
    private const int FrameBytes = 2000;
    private const int SoundSamples = 20;
    private const int SoundBytes = 300;

    [Fact]
    public void A_video_cut_short_gets_an_index_of_the_frames_still_there()
    {
        var (repaired, reader) = CutShort(Mp4());

        Assert.NotNull(repaired);
        var bytes = TestFiles.Content(reader, repaired);
        var top = Boxes(bytes, 0, bytes.Length).ToList();
        Assert.Equal(["ftyp", "moov", "mdat"], top.Select(b => b.Type));
        Assert.Equal(bytes.Length, top[^1].Start + top[^1].Size);

        var stbl = Find(bytes, top[1], "trak", "mdia", "minf", "stbl");
        var sizes = Entries(bytes, Find(bytes, stbl, "stsz"), skip: 8);
        var offsets = Entries(bytes, Find(bytes, stbl, "stco"), skip: 4);
        // Only whole frames that lie before the cut are listed, and each one is where its entry says.
        Assert.InRange(sizes.Count, 30, Frames * 6 / 10);
        Assert.Equal(sizes.Count, offsets.Count);
        for (var i = 0; i < sizes.Count; i++)
        {
            Assert.Equal(FrameBytes, sizes[i]);
            Assert.True(offsets[i] + sizes[i] <= bytes.Length);
            Assert.Equal(FrameBytes - 4, BinaryPrimitives.ReadInt32BigEndian(bytes.AsSpan((int)offsets[i])));
            Assert.Equal(i == 0 ? 0x65 : 0x41, bytes[offsets[i] + 4]);
            Assert.Equal((byte)i, bytes[offsets[i] + 5]);
        }
    }

    /// <summary>
    /// A deleted MP4 the file system still lists, in two pieces on the drive, whose later part was
    /// written over: the index is cut back over the file's own extents, so the frames of its second
    /// piece are kept.
    /// </summary>
    [Fact]
    public void A_listed_video_in_two_pieces_is_cut_back_over_its_own_extents()
    {
        var mp4 = Mp4();
        var first = mp4.Length * 4 / 10 / 512 * 512;
        var gap = 64 * 1024;
        var over = mp4.Length * 6 / 10;
        // The drive: the first piece, another file's data, then the second piece, of which the
        // part past 60 % of the video was written over.
        var drive = Enumerable.Repeat((byte)0xA7, mp4.Length + gap).ToArray();
        mp4.AsSpan(0, first).CopyTo(drive);
        mp4.AsSpan(first, over - first).CopyTo(drive.AsSpan(first + gap));
        var reader = new TestFiles.Drive(drive);
        var listed = TestFiles.Found("clip.mp4", mp4.Length) with
        {
            Method = DiscoveryMethod.FileSystemRecord,
            Extents = [new DataExtent(0, first), new DataExtent(first + gap, mp4.Length - first)],
        };
        var id = 10;

        var repaired = MediaRepairer.RepairInPlace(reader, listed, [], () => ++id, CancellationToken.None);

        Assert.NotNull(repaired);
        var bytes = TestFiles.Content(reader, repaired);
        var top = Boxes(bytes, 0, bytes.Length).ToList();
        var stbl = Find(bytes, top.First(b => b.Type == "moov"), "trak", "mdia", "minf", "stbl");
        var sizes = Entries(bytes, Find(bytes, stbl, "stsz"), skip: 8);
        var offsets = Entries(bytes, Find(bytes, stbl, "stco"), skip: 4);
        // More frames than the first piece holds: those of the second piece count too.
        Assert.InRange(sizes.Count, Frames / 2 + 1, Frames * 6 / 10);
        for (var i = 0; i < sizes.Count; i++)
        {
            Assert.Equal(FrameBytes - 4, BinaryPrimitives.ReadInt32BigEndian(bytes.AsSpan((int)offsets[i])));
            Assert.Equal((byte)i, bytes[offsets[i] + 5]);
        }
    }

    /// <summary>
    /// The same cut in a video whose sound track is listed before its picture track: the index is
    /// cut back to the pictures still there, and the sound before the cut is kept.
    /// </summary>
    [Fact]
    public void A_video_cut_short_whose_sound_track_comes_first_is_cut_to_its_pictures()
    {
        var (repaired, reader) = CutShort(Mp4(sound: true));

        Assert.NotNull(repaired);
        Assert.Equal("Cut To The Frames Still There", repaired.RepairNote);
        var bytes = TestFiles.Content(reader, repaired);
        var moov = Boxes(bytes, 0, bytes.Length).First(b => b.Type == "moov");
        var traks = Boxes(bytes, moov.Start + 8, moov.Start + moov.Size).Where(b => b.Type == "trak").ToList();
        Assert.Equal(SoundSamples, Entries(bytes, Find(bytes, traks[0], "mdia", "minf", "stbl", "stsz"), skip: 8).Count);
        Assert.InRange(Entries(bytes, Find(bytes, traks[1], "mdia", "minf", "stbl", "stsz"), skip: 8).Count, 30, Frames * 6 / 10);
    }

    /// <summary>The video cut at six tenths of its length, past which the drive holds other data, repaired in place.</summary>
    private static (RecoverableFile Repaired, TestFiles.Drive Reader) CutShort(byte[] mp4)
    {
        var cut = mp4.Length * 6 / 10;
        var reader = new TestFiles.Drive(mp4[..cut].Concat(Enumerable.Repeat((byte)0xA7, mp4.Length - cut)).ToArray());
        var id = 10;
        return (MediaRepairer.RepairInPlace(reader, TestFiles.Found("clip.mp4", mp4.Length), [], () => ++id, CancellationToken.None), reader);
    }

    // ---------------------------------------------------------------- an MP4 of H.264 frames

    private static byte[] Mp4(bool sound = false)
    {
        var ftyp = Box("ftyp", Encoding.ASCII.GetBytes("isom"), U32(0x200), Encoding.ASCII.GetBytes("isomavc1"));
        byte[] Moov(long firstFrame)
        {
            var entry = Box("avc1", new byte[6], U16(1), new byte[16], U16(320), U16(240), U32(0x480000), U32(0x480000),
                U32(0), U16(1), new byte[32], U16(0x18), U16(0xFFFF));
            var stbl = Box("stbl",
                Full("stsd", U32(1), entry),
                Full("stts", U32(1), U32(Frames), U32(1001)),
                Full("stss", U32(1), U32(1)),
                Full("stsz", [U32(0), U32(Frames), .. Enumerable.Repeat(U32(FrameBytes), Frames)]),
                Full("stsc", U32(1), U32(1), U32(1), U32(1)),
                Full("stco", [U32(Frames), .. Enumerable.Range(0, Frames).Select(i => U32((uint)(firstFrame + i * FrameBytes)))]));
            var duration = (uint)(Frames * 1001);
            // An AAC sound track, listed first, whose samples lie before the pictures.
            var soundTrak = Box("trak",
                Full("tkhd", U32(0), U32(0), U32(2), U32(0), U32(duration), new byte[8], U16(0), U16(0), U16(0x100), U16(0), Matrix(), U32(0), U32(0)),
                Box("mdia",
                    Full("mdhd", U32(0), U32(0), U32(48000), U32(SoundSamples * 7200), U16(0x55C4), U16(0)),
                    Full("hdlr", U32(0), Encoding.ASCII.GetBytes("soun"), new byte[12], Encoding.ASCII.GetBytes("Sound\0")),
                    Box("minf", Full("smhd", new byte[4]), Box("stbl",
                        Full("stsd", U32(1), Box("mp4a", new byte[6], U16(1), new byte[8], U16(2), U16(16), new byte[4], U32(48000u << 16))),
                        Full("stts", U32(1), U32(SoundSamples), U32(7200)),
                        Full("stsz", [U32(0), U32(SoundSamples), .. Enumerable.Repeat(U32(SoundBytes), SoundSamples)]),
                        Full("stsc", U32(1), U32(1), U32(SoundSamples), U32(1)),
                        Full("stco", U32(1), U32((uint)(firstFrame - SoundSamples * SoundBytes)))))));
            return Box("moov",
                Full("mvhd", U32(0), U32(0), U32(30000), U32(duration), U32(0x10000), U16(0x100), new byte[10], Matrix(), new byte[24], U32(2)),
                sound ? soundTrak : [],
                Box("trak",
                    Full("tkhd", U32(0), U32(0), U32(1), U32(0), U32(duration), new byte[8], U16(0), U16(0), U16(0), U16(0), Matrix(), U32(320 << 16), U32(240 << 16)),
                    Box("mdia",
                        Full("mdhd", U32(0), U32(0), U32(30000), U32(duration), U16(0x55C4), U16(0)),
                        Full("hdlr", U32(0), Encoding.ASCII.GetBytes("vide"), new byte[12], Encoding.ASCII.GetBytes("Video\0")),
                        Box("minf", Full("vmhd", new byte[8]), stbl))));
        }

        var size = Moov(0).Length;
        var soundBytes = sound ? SoundSamples * SoundBytes : 0;
        var moov = Moov(ftyp.Length + size + 8 + soundBytes);
        var frames = new MemoryStream();
        // AAC frames open with a channel element: 0x21, then coded sound.
        for (var i = 0; i < soundBytes; i++)
            frames.WriteByte(i % SoundBytes == 0 ? (byte)0x21 : (byte)(i * 13 | 1));
        for (var i = 0; i < Frames; i++)
        {
            frames.Write(U32(FrameBytes - 4));
            frames.WriteByte(i == 0 ? (byte)0x65 : (byte)0x41);
            frames.WriteByte((byte)i);
            frames.Write(Enumerable.Range(0, FrameBytes - 6).Select(k => (byte)(k * 31 + i | 0x10)).ToArray());
        }

        return [.. ftyp, .. moov, .. Box("mdat", frames.ToArray())];
    }

    private static byte[] Box(string type, params byte[][] parts)
    {
        var body = parts.SelectMany(p => p).ToArray();
        return [.. U32((uint)(body.Length + 8)), .. Encoding.ASCII.GetBytes(type), .. body];
    }

    private static byte[] Full(string type, params byte[][] parts) => Box(type, [U32(0), .. parts]);

    private static byte[] Matrix() => [.. U32(0x10000), .. new byte[12], .. U32(0x10000), .. new byte[12], .. U32(0x40000000)];

    private static byte[] U32(uint v)
    {
        var b = new byte[4];
        BinaryPrimitives.WriteUInt32BigEndian(b, v);
        return b;
    }

    private static byte[] U16(ushort v) => [(byte)(v >> 8), (byte)v];

    // ---------------------------------------------------------------- reading it back

    private static IEnumerable<(string Type, int Start, int Size)> Boxes(byte[] data, int from, int end)
    {
        for (var at = from; at + 8 <= end;)
        {
            var size = (int)BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(at));
            yield return (Encoding.ASCII.GetString(data, at + 4, 4), at, size);
            if (size < 8) yield break;
            at += size;
        }
    }

    private static (string Type, int Start, int Size) Find(byte[] data, (string Type, int Start, int Size) box, params string[] path)
    {
        foreach (var type in path)
            box = Boxes(data, box.Start + 8, box.Start + box.Size).First(b => b.Type == type);
        return box;
    }

    private static List<long> Entries(byte[] data, (string Type, int Start, int Size) box, int skip)
    {
        var count = (int)BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(box.Start + 8 + skip));
        return Enumerable.Range(0, count)
            .Select(i => (long)BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(box.Start + 8 + skip + 4 + 4 * i))).ToList();
    }
}
