using DataRecoveryPro.Core.Diagnosis;

namespace DataRecoveryPro.Core.Organizing.Cctv;

/// <summary>
/// A deliberate or incidental occurrence of a recorder's own name in the
/// surface. Log lines and debug strings that recorders write to their disks do
/// come out of recoveries, so this identifies the recorder for free whenever
/// it happens to be there.
/// </summary>
public sealed record CctvSignatureHit(string Text, CctvRecorder Recorder, long Offset);

/// <summary>How many recording streams turned up in each container format.</summary>
public sealed record CctvStreamCount(string Format, int Samples);

/// <summary>What is present at a structurally significant offset.</summary>
public sealed record CctvStructureSample(string What, long Offset, byte[] Bytes);

/// <summary>
/// Everything the analyser could say about a disk image.
/// </summary>
public sealed record CctvDiskAnalysis
{
    public required long Length { get; init; }
    public required int SectorSize { get; init; }

    public required PartitionScheme Scheme { get; init; }
    public string? PartitionNote { get; init; }

    public required IReadOnlyList<CctvVolumeInfo> Volumes { get; init; }
    public required IReadOnlyList<CctvSignatureHit> RecorderSignatures { get; init; }

    public required int SamplesTaken { get; init; }
    public required int SamplesUnreadable { get; init; }
    public required IReadOnlyList<CctvStreamCount> Streams { get; init; }
    public required IReadOnlyList<CctvStructureSample> StructureSamples { get; init; }

    public required TimeSpan Took { get; init; }

    /// <summary>
    /// Set when the image carries a Hikvision index container.
    /// </summary>
    public HikvisionIndex? HikvisionIndex { get; init; }

    /// <summary>
    /// The recorder, agreed across every signature that named one. When the
    /// signatures name different recorders the answer is <c>Unknown</c>.
    /// </summary>
    public CctvRecorder Recorder {
        get
        {
            List<CctvRecorder> identified = RecorderSignatures
                .Select(s => s.Recorder)
                .Distinct()
                .ToList();

            // One distinct recorder across all hits gives that recorder; no hits or two or more
            // distinct recorders give Unknown, so a single conflicting hit outweighs any number of
            // agreeing ones.
            return identified is [var only] ? only : CctvRecorder.Unknown;
        }
    }

    public bool HasReadableFileSystem =>
        Volumes.Any(v => v.Readable);

    public bool HasRecordingStreams =>
        Streams.Any(s => s.Samples > 0);

    /// <summary>
    /// Taken as zero means no errors rather than a divide by zero. The threshold is strict: 25
    /// unreadable of 100 is not many, 26 is.
    /// </summary>
    public bool ManyReadErrors =>
        SamplesTaken > 0 && (double)SamplesUnreadable / SamplesTaken > 0.25;

    /// <summary>
    /// Which of the three places a disk's recordings might be.
    /// </summary>
    public CctvLayout Layout =>

        HasReadableFileSystem ? CctvLayout.FileSystem :

        RecorderSignatures.Count > 0 || HasRecordingStreams ? CctvLayout.RecorderFormat :

        CctvLayout.Unrecognised;
}
