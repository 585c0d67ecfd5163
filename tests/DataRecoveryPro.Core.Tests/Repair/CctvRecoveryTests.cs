using System.Buffers.Binary;
using DataRecoveryPro.Core.Organizing.Cctv;
using DataRecoveryPro.Core.Repair;
using DataRecoveryPro.Core.Scanning;

namespace DataRecoveryPro.Core.Tests.Repair;

/// <summary>
/// A Hikvision recorder's disk, written by the test in the recorder's layout: the master sector,
/// one HIKBTREE index copy, and two 1 MiB footage blocks, each holding one camera's program
/// stream with the recorder's time in its stream maps. The CCTV screen's first look reads it,
/// and its recordings come back by camera and time.
/// </summary>
public sealed class CctvRecoveryTests
{
    private const int Mib = 1 << 20;
    private const long VideoStart = Mib;
    private static readonly DateTime First = new(2024, 5, 6, 10, 0, 0);
    private static readonly DateTime Second = new(2024, 5, 6, 10, 20, 0);

    [Fact]
    public void A_recorder_disk_gives_each_cameras_recordings_with_their_times()
    {
        var disk = new TestFiles.Drive(RecorderDisk(), "nvr.img");

        var analysis = CctvDiskAnalyzer.Analyze(disk, null, CancellationToken.None);

        Assert.Equal(CctvLayout.RecorderFormat, analysis.Layout);
        Assert.Equal(CctvRecorder.Hikvision, analysis.Recorder);
        var index = Assert.IsType<HikvisionIndex>(analysis.HikvisionIndex);
        Assert.Equal([1, 2], index.Channels);
        Assert.Equal(First, index.FootageStart);
        Assert.Contains(analysis.Streams, s => s.Format.Contains("program stream") && s.Samples == 2);

        var id = 0;
        var recordings = CctvFootageCarver.Carve(disk, [(VideoStart, disk.Length)], () => ++id, null, CancellationToken.None).ToList();

        Assert.Equal(2, recordings.Count);
        Assert.Equal("10.00.00-10.00.47.mpg", recordings[0].Name);
        Assert.Equal(First, recordings[0].Modified);
        Assert.Equal(VideoStart, recordings[0].DataOffset);
        Assert.Equal("10.20.00-10.20.47.mpg", recordings[1].Name);
        Assert.Equal(VideoStart + Mib, recordings[1].DataOffset);

        // Each recording's camera is the one the recorder's own index put at its place.
        var cameras = recordings.Select(r => CctvProbe.WithIndex(CctvProbe.Read(disk, r), r.DataOffset, index)).ToList();
        Assert.Equal([1, 2], cameras.Select(c => c.Channel));
        Assert.Equal(First, cameras[0].Start);
        Assert.Equal(Second, cameras[1].Start);
    }

    [Fact]
    public void A_disk_without_a_recorder_format_is_reported_unrecognised()
    {
        var analysis = CctvDiskAnalyzer.Analyze(new TestFiles.Drive(new byte[3 * Mib]), null, CancellationToken.None);

        Assert.Equal(CctvLayout.Unrecognised, analysis.Layout);
        Assert.Null(analysis.HikvisionIndex);
        Assert.Empty(analysis.RecorderSignatures);
    }

    /// <summary>
    /// A Dahua recording the recorder went on writing into cleared clusters lower on the disk: its
    /// two pieces are joined, and the joined recording still gives its first and last picture's times.
    /// </summary>
    [Fact]
    public void A_dahua_recording_whose_second_piece_lies_lower_on_the_disk_keeps_its_times()
    {
        const int frame = 1000;
        var disk = new byte[Mib];
        for (var n = 0; n < 20; n++)
        {
            // Frames 0-9 at 512 KiB, frames 10-19 at the disk's start, one second apart.
            var at = disk.AsSpan((n < 10 ? Mib / 2 : 0) + n % 10 * frame, frame);
            "DHAV"u8.CopyTo(at);
            at[4] = 0xFD;
            at[6] = 3;
            BinaryPrimitives.WriteUInt32LittleEndian(at[8..], (uint)n);
            BinaryPrimitives.WriteUInt32LittleEndian(at[12..], frame);
            var time = First.AddSeconds(n);
            BinaryPrimitives.WriteUInt32LittleEndian(at[16..], (uint)(time.Second | time.Minute << 6 | time.Hour << 12 | time.Day << 17 | time.Month << 22 | (time.Year - 2000) << 26));
            "dhav"u8.CopyTo(at[^8..]);
            BinaryPrimitives.WriteUInt32LittleEndian(at[^4..], frame);
        }
        var reader = new TestFiles.Drive(disk);
        RecoverableFile Piece(long offset) => TestFiles.Found("piece.dav", 10 * frame, damaged: false) with { DataOffset = offset, Extents = [] };
        var id = 0;

        var joined = Assert.Single(DhavJoiner.JoinAll(reader, [Piece(Mib / 2), Piece(0)], () => ++id, null, CancellationToken.None));

        Assert.Equal((3, First, First.AddSeconds(19)), DhavJoiner.Times(reader, joined.Recording));
    }

    private static byte[] RecorderDisk()
    {
        var disk = new byte[3 * Mib];
        var master = disk.AsSpan(512, 512);
        "HIKVISION@HANGZHOU"u8.CopyTo(master[16..]);
        BinaryPrimitives.WriteInt64LittleEndian(master[120..], VideoStart);
        BinaryPrimitives.WriteInt64LittleEndian(master[136..], Mib);
        BinaryPrimitives.WriteInt64LittleEndian(master[144..], 2);
        // One index copy, 64 KiB at 64 KiB.
        BinaryPrimitives.WriteInt64LittleEndian(master[152..], 64 * 1024);
        BinaryPrimitives.WriteInt64LittleEndian(master[160..], 64 * 1024);

        var root = disk.AsSpan(64 * 1024, 4096);
        "HIKBTREE"u8.CopyTo(root[16..]);
        BinaryPrimitives.WriteUInt32LittleEndian(root[52..], 4096);
        BinaryPrimitives.WriteInt64LittleEndian(root[96..], 2);

        var page = disk.AsSpan(64 * 1024 + 4096, 4096);
        BinaryPrimitives.WriteUInt32LittleEndian(page, 2);
        BinaryPrimitives.WriteUInt32LittleEndian(page[16..], 2);
        BinaryPrimitives.WriteUInt32LittleEndian(page[20..], 96 + 2 * 72);
        Entry(page.Slice(96, 72), channel: 1, VideoStart, First);
        Entry(page.Slice(96 + 72, 72), channel: 2, VideoStart + Mib, Second);

        Stream(First, 90_000).CopyTo(disk, (int)VideoStart);
        Stream(Second, 50 * 90_000).CopyTo(disk, (int)VideoStart + Mib);
        return disk;
    }

    private static void Entry(Span<byte> entry, int channel, long offset, DateTime start)
    {
        entry[..8].Fill(0xFF);
        BinaryPrimitives.WriteUInt64LittleEndian(entry[16..], (ulong)channel << 8);
        var seconds = (uint)(start - DateTime.UnixEpoch).TotalSeconds;
        BinaryPrimitives.WriteUInt32LittleEndian(entry[24..], seconds);
        BinaryPrimitives.WriteUInt32LittleEndian(entry[28..], seconds + 47);
        BinaryPrimitives.WriteInt64LittleEndian(entry[32..], offset);
        BinaryPrimitives.WriteUInt32LittleEndian(entry[40..], 0x20);
        BinaryPrimitives.WriteUInt32LittleEndian(entry[44..], 1);
    }

    // 48 seconds of one camera: each second a pack header, a stream map with the time and two
    // video packets, then the program end code.
    private static byte[] Stream(DateTime start, long clock)
    {
        var output = new MemoryStream();
        for (var second = 0; second < 48; second++)
        {
            output.Write(Pack(clock + second * 90_000L));
            output.Write(Map(start.AddSeconds(second)));
            for (var packet = 0; packet < 2; packet++)
            {
                output.Write([0, 0, 1, 0xE0, 3500 >> 8, 3500 & 0xFF]);
                output.Write(Enumerable.Repeat((byte)0x55, 3500).ToArray());
            }
        }

        output.Write([0, 0, 1, 0xB9]);
        return output.ToArray();
    }

    private static byte[] Pack(long scr) =>
    [
        0, 0, 1, 0xBA,
        (byte)(0x44 | (scr >> 27 & 0x38) | (scr >> 28 & 0x03)),
        (byte)(scr >> 20),
        (byte)((scr >> 12 & 0xF8) | 0x04 | (scr >> 13 & 0x03)),
        (byte)(scr >> 5),
        (byte)((scr << 3 & 0xF8) | 0x04),
        0x01, 0x01, 0x89, 0xC3, 0xF8,
    ];

    private static byte[] Map(DateTime time)
    {
        ulong bits = (ulong)(time.Year - 2000) << 40 | (ulong)time.Month << 36 | (ulong)time.Day << 31
                     | (ulong)time.Hour << 26 | (ulong)time.Minute << 20 | (ulong)time.Second << 14;
        var stamp = new byte[6];
        for (var i = 0; i < 6; i++) stamp[i] = (byte)(bits >> (40 - 8 * i));
        byte[] descriptor = [0x40, 14, (byte)'H', (byte)'K', 0, 0, .. stamp, 0, 0, 0, 0];
        byte[] body = [0x80, 0xFF, 0, (byte)descriptor.Length, .. descriptor, 0, 0, 0, 0, 0, 0];
        return [0, 0, 1, 0xBC, (byte)(body.Length >> 8), (byte)body.Length, .. body];
    }
}
