using System.Diagnostics;
using System.Text;
using DataRecoveryPro.Core.Devices;
using DataRecoveryPro.Core.Diagnosis;
using DataRecoveryPro.Core.FileSystems;

namespace DataRecoveryPro.Core.Organizing.Cctv;

/// <summary>
/// The first look at a recorder's disk, before anything is recovered from it: its partitions
/// and the file system on each, any recorder's own disk-format text in the first megabytes of the
/// disk and of each partition, its Hikvision index where it has one, and which recording stream
/// formats turn up in samples spread over the whole disk.
/// </summary>
public static class CctvDiskAnalyzer
{
    /// <summary>How many samples are taken across the disk.</summary>
    public const int Samples = 64;

    /// <summary>The size of one sample.</summary>
    public const int SampleBytes = 1024 * 1024;

    /// <summary>How far into the disk and each partition recorder text is looked for.</summary>
    private const int SignatureReach = 4 * 1024 * 1024;

    // Recorder disk-format text, and whose it is.
    private static readonly (string Text, CctvRecorder Recorder)[] Marks =
    [
        ("HIKVISION@HANGZHOU", CctvRecorder.Hikvision),
        ("HIKBTREE", CctvRecorder.Hikvision),
        ("DHFS4.1", CctvRecorder.Dahua),
        ("DHFS", CctvRecorder.Dahua),
    ];

    /// <summary>
    /// Analyses the disk behind <paramref name="reader"/>, reporting the samples taken so far to
    /// <paramref name="progress"/>.
    /// </summary>
    public static CctvDiskAnalysis Analyze(ISectorReader reader, IProgress<int>? progress, CancellationToken cancellation)
    {
        ArgumentNullException.ThrowIfNull(reader);
        var clock = Stopwatch.StartNew();

        // The partitions, or the whole disk as one volume where there are none.
        var table = PartitionTable.Read(reader);
        var volumes = new List<CctvVolumeInfo>();
        var starts = new List<long> { 0 };
        if (table.Partitions.Count > 0)
        {
            foreach (var partition in table.Partitions)
            {
                cancellation.ThrowIfCancellationRequested();
                starts.Add(partition.StartOffset);
                volumes.Add(Volume(reader, partition.Index, partition.StartOffset, partition.LengthBytes, partition.TypeName));
            }
        }
        else
        {
            volumes.Add(Volume(reader, 0, 0, reader.Length, "Whole Device"));
        }

        // Recorder text near the start of the disk and of each partition.
        var hits = new List<CctvSignatureHit>();
        var structure = new List<CctvStructureSample>();
        foreach (var start in starts.Distinct())
        {
            cancellation.ThrowIfCancellationRequested();
            var head = Read(reader, start, (int)Math.Min(SignatureReach, Math.Max(0, reader.Length - start)));
            foreach (var (text, recorder) in Marks)
            {
                var at = head.AsSpan().IndexOf(Encoding.ASCII.GetBytes(text));
                // A longer text that covers this one was already counted there.
                if (at >= 0 && !hits.Any(h => h.Offset <= start + at && start + at < h.Offset + h.Text.Length))
                {
                    hits.Add(new CctvSignatureHit(text, recorder, start + at));
                    structure.Add(new CctvStructureSample($"\"{text}\"", start + at,
                        head.AsSpan(Math.Max(0, at - at % 16), Math.Min(64, head.Length - (at - at % 16))).ToArray()));
                }
            }
        }

        HikvisionIndex? index = null;
        if (HikvisionIndex.IsHikvisionDisk(reader))
        {
            try
            {
                index = HikvisionIndex.Read(reader, checkHeaders: true, cancellation);
            }
            catch (Exception e) when (e is IOException or ArgumentException or IndexOutOfRangeException)
            {
                index = null;
            }
        }

        // Samples spread evenly over the disk, each checked for recording streams.
        var counts = new Dictionary<string, int>();
        var taken = 0;
        var unreadable = 0;
        var length = reader.Length;
        var samples = length <= 0 ? 0 : (int)Math.Min(Samples, Math.Max(1, length / SampleBytes));
        for (var k = 0; k < samples; k++)
        {
            cancellation.ThrowIfCancellationRequested();
            var at = samples == 1 ? 0 : (length - SampleBytes) / (samples - 1) * k;
            at = Math.Max(0, at / 512 * 512);
            var bytes = Read(reader, at, (int)Math.Min(SampleBytes, length - at));
            taken++;
            if (bytes.Length == 0)
                unreadable++;
            else
                foreach (var format in StreamsIn(bytes))
                    counts[format] = counts.GetValueOrDefault(format) + 1;
            progress?.Report(taken);
        }

        return new CctvDiskAnalysis
        {
            Length = length,
            SectorSize = reader.SectorSize,
            Scheme = table.Scheme,
            PartitionNote = table.Note,
            Volumes = volumes,
            RecorderSignatures = hits,
            SamplesTaken = taken,
            SamplesUnreadable = unreadable,
            Streams = counts.Select(c => new CctvStreamCount(c.Key, c.Value)).OrderByDescending(c => c.Samples).ToList(),
            StructureSamples = structure,
            Took = clock.Elapsed,
            HikvisionIndex = index,
        };
    }

    // One volume and the file system on it. DHFS, a recorder's own file system, is tried first;
    // a Hikvision disk is the recorder's container, whose footage is found by its content and
    // its index, not a file system that is read.
    private static CctvVolumeInfo Volume(ISectorReader reader, int index, long start, long length, string type)
    {
        ISectorReader view = start == 0 ? reader : new OffsetReader(reader, start);
        try
        {
            if (HikvisionIndex.IsHikvisionDisk(view))
                return new CctvVolumeInfo(index, start, length, type, "Hikvision", false, false);
            if (DhfsVolume.TryOpen(view) is not null)
                return new CctvVolumeInfo(index, start, length, type, "DHFS", true, false);
            var identity = VolumeProbe.Identify(view);
            return new CctvVolumeInfo(index, start, length, type, identity.FileSystem, identity.Readable, identity.IsEncrypted);
        }
        catch (Exception e) when (e is IOException or ArgumentException or IndexOutOfRangeException or InvalidDataException)
        {
            return new CctvVolumeInfo(index, start, length, type, VolumeIdentity.Unrecognised.FileSystem, false, false);
        }
    }

    // The recording stream formats that show in one sample.
    private static List<string> StreamsIn(byte[] bytes)
    {
        var span = bytes.AsSpan();
        var found = new List<string>();
        if (span.IndexOf("IMKH"u8) >= 0 || HasPackHeader(span))
            found.Add("MPEG program stream (Hikvision)");
        if (span.IndexOf("DHAV"u8) >= 0)
            found.Add("DHAV (Dahua)");
        if (span.IndexOf("ftypisom"u8) >= 0 || span.IndexOf("ftypmp4"u8) >= 0)
            found.Add("MP4");
        if (span.IndexOf("RIFF"u8) is var riff and >= 0 && riff + 12 <= span.Length && span.Slice(riff + 8, 4).SequenceEqual("AVI "u8))
            found.Add("AVI");
        return found;
    }

    // An MPEG-2 program stream pack header: its start code and the marker bits that follow it.
    private static bool HasPackHeader(ReadOnlySpan<byte> span)
    {
        ReadOnlySpan<byte> code = [0x00, 0x00, 0x01, 0xBA];
        var from = 0;
        while (from < span.Length)
        {
            var at = span[from..].IndexOf(code);
            if (at < 0)
                return false;
            at += from;
            if (at + 14 <= span.Length && (span[at + 4] & 0xC4) == 0x44 && (span[at + 6] & 0x04) == 0x04
                && (span[at + 8] & 0x04) == 0x04 && (span[at + 9] & 0x01) == 0x01 && (span[at + 12] & 0x03) == 0x03)
                return true;
            from = at + 1;
        }

        return false;
    }

    private static byte[] Read(ISectorReader reader, long at, int count)
    {
        if (count <= 0)
            return [];
        try
        {
            return reader.Read(at, count);
        }
        catch (IOException)
        {
            return [];
        }
    }
}
