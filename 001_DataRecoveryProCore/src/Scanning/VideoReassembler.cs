using System.Buffers.Binary;
using DataRecoveryPro.Core.Devices;
using DataRecoveryPro.Core.Diagnostics;

namespace DataRecoveryPro.Core.Scanning;

/// <summary>
/// Puts back together a camera video that was found by its content but stored in two pieces:
/// the start of the file (its ftyp and the beginning of its media data) where it was found, and
/// the end of its media data with its movie box (moov) somewhere further on the drive. The
/// movie box's own sample offsets say which piece is which.
/// </summary>
public static class VideoReassembler
{
    private const int Sector = 512;

    /// <summary>The longest movie box read whole.</summary>
    private const int MaxMovieBox = 64 << 20;

    private static readonly HashSet<string> Extensions = new(StringComparer.OrdinalIgnoreCase) { "mp4", "mov", "m4v", "3gp" };

    /// <summary>
    /// Whether reassembly works for this file: an ISO media video found by its signature whose
    /// structure broke off, stored plainly on the drive, and not repaired already.
    /// </summary>
    public static bool Applies(RecoverableFile file) =>
        file.Category == FileCategory.Video && Extensions.Contains(file.Extension)
        && file.Method == DiscoveryMethod.Signature && file.Confidence == RecoveryConfidence.Partial
        && file.Compression is null && file.ResidentData is null && file.DataOffset >= 0 && file.RepairNote is null;

    /// <summary>
    /// Looks for the movie box of each video between its end and <paramref name="searchEnd"/>,
    /// and makes a file of the two pieces where the movie box's samples fit them.
    /// </summary>
    /// <returns>Each video that was put back together, with the file made of its pieces.</returns>
    public static List<(RecoverableFile Original, RecoverableFile Rebuilt)> ReassembleAll(ISectorReader reader,
        IReadOnlyList<RecoverableFile> videos, long searchEnd, Func<int> nextId, Action<double>? progress,
        CancellationToken cancellation)
    {
        ArgumentNullException.ThrowIfNull(reader);
        ArgumentNullException.ThrowIfNull(videos);
        var results = new List<(RecoverableFile, RecoverableFile)>();
        for (var i = 0; i < videos.Count; i++)
        {
            cancellation.ThrowIfCancellationRequested();
            progress?.Invoke((double)i / videos.Count);
            var video = videos[i];
            if (Reassemble(reader, video, searchEnd, nextId, cancellation) is { } rebuilt)
            {
                results.Add((video, rebuilt));
                AuditLog.Info("repair", $"'{video.Name}' was put back together from two pieces: its start at 0x{video.DataOffset:X} and its movie box at 0x{rebuilt.Extents[^1].Offset:X}.");
            }
        }
        progress?.Invoke(1);
        return results;
    }

    private static RecoverableFile? Reassemble(ISectorReader reader, RecoverableFile video, long searchEnd, Func<int> nextId, CancellationToken cancellation)
    {
        // The start must be an ftyp box and the media data box that follows it.
        var head = reader.Read(video.DataOffset, 64);
        if (head.Length < 32 || !head.AsSpan(4, 4).SequenceEqual("ftyp"u8))
            return null;
        long ftyp = BinaryPrimitives.ReadUInt32BigEndian(head);
        var box = reader.Read(video.DataOffset + ftyp, 16);
        if (ftyp < 8 || box.Length < 16 || !box.AsSpan(4, 4).SequenceEqual("mdat"u8))
            return null;
        long mdatSize = BinaryPrimitives.ReadUInt32BigEndian(box);
        var mdatHeader = 8;
        if (mdatSize == 1)
        {
            mdatSize = (long)BinaryPrimitives.ReadUInt64BigEndian(box.AsSpan(8));
            mdatHeader = 16;
        }
        var mediaEnd = ftyp + mdatSize;
        var firstPiece = video.SizeInBytes - video.SizeInBytes % Sector;
        if (mdatSize < 16 || firstPiece <= ftyp || firstPiece >= mediaEnd)
            return null;

        var missing = mediaEnd - firstPiece;
        var from = video.DataOffset + firstPiece + missing;
        var to = reader.Length > 0 ? Math.Min(reader.Length, searchEnd) : searchEnd;
        const int Window = 4 << 20;
        for (var at = from - from % Sector; at < to; at += Window - Sector)
        {
            cancellation.ThrowIfCancellationRequested();
            var data = reader.Read(at, (int)Math.Min(Window, to - at));
            if (data.Length < 16)
                break;
            for (var i = 0; i + 16 <= data.Length; i += 4)
            {
                if (data[i + 4] != 'm' || !data.AsSpan(i + 4, 4).SequenceEqual("moov"u8) || !data.AsSpan(i + 12, 4).SequenceEqual("mvhd"u8))
                    continue;
                var moovAt = at + i;
                var secondStart = moovAt - missing;
                // The second piece begins on a sector boundary past the first.
                if (secondStart % Sector != 0 || secondStart < video.DataOffset + firstPiece)
                    continue;
                var moovSize = BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(i));
                if (moovSize is < 16 or > MaxMovieBox)
                    continue;
                var moov = reader.Read(moovAt, (int)moovSize);
                if (moov.Length < moovSize || !SamplesFit(moov, ftyp + mdatHeader, mediaEnd))
                    continue;
                return video with
                {
                    Id = nextId(),
                    SizeInBytes = mediaEnd + moovSize,
                    Extents = [new DataExtent(video.DataOffset, firstPiece), new DataExtent(secondStart, missing + moovSize)],
                    Confidence = RecoveryConfidence.Good,
                    IsDamaged = false,
                    RepairNote = "Reassembled From Two Pieces",
                    ConfidenceReasons =
                    [
                        "This video was stored in two pieces; its start and the movie box that indexes it were found apart and joined.",
                        "Every sample its movie box lists lies inside its media data, so the pieces fit.",
                    ],
                };
            }
        }
        return null;
    }

    /// <summary>Whether every chunk offset of every track (stco or co64) lies inside the media data.</summary>
    private static bool SamplesFit(byte[] moov, long dataStart, long dataEnd)
    {
        var tables = 0;
        for (var i = 8; i + 16 <= moov.Length; i++)
        {
            var wide = moov[i] == 'c' && moov.AsSpan(i, 4).SequenceEqual("co64"u8);
            if (!wide && !(moov[i] == 's' && moov.AsSpan(i, 4).SequenceEqual("stco"u8)))
                continue;
            var count = BinaryPrimitives.ReadUInt32BigEndian(moov.AsSpan(i + 8));
            var unit = wide ? 8 : 4;
            if (count == 0 || i + 12 + (long)count * unit > moov.Length)
                continue;
            for (var k = 0; k < count; k++)
            {
                var at = i + 12 + k * unit;
                var offset = wide ? (long)BinaryPrimitives.ReadUInt64BigEndian(moov.AsSpan(at)) : BinaryPrimitives.ReadUInt32BigEndian(moov.AsSpan(at));
                if (offset < dataStart || offset >= dataEnd)
                    return false;
            }
            tables++;
        }
        return tables > 0;
    }
}
