namespace DataRecoveryPro.Core.Organizing.Cctv;

/// <summary>
/// A camera's recording identified without the disk's file system: which
/// recorder wrote it, which camera it is, and when it was recorded.
/// </summary>
public sealed record CctvRecording
{
    /// <summary>A recording about which nothing is known.</summary>
    public static CctvRecording Nothing { get; } = new();

    /// <summary>Which recorder wrote the extent's bytes.</summary>
    public CctvRecorder Recorder { get; init; }

    /// <summary>The camera, where a recording's own data says which one it is.</summary>
    public int? Channel { get; init; }

    /// <summary>What the camera was read from.</summary>
    public CctvEvidence ChannelFrom { get; init; }

    /// <summary>When the recording begins, as the recorder wrote it; null where no time evidence has been read.</summary>
    public DateTime? Start { get; init; }

    /// <summary>When the recording ends, as the recorder wrote it.</summary>
    public DateTime? End { get; init; }

    /// <summary>What the times were read from.</summary>
    public CctvEvidence TimeFrom { get; init; }

    /// <summary>
    /// Whether the end was carried past the last time stamp by the stream's own
    /// pack-header clock.
    /// </summary>
    public bool EndFromStreamClock { get; init; }

    /// <summary>
    /// Whether the recording is a camera's sub-stream rather than its main stream.
    /// </summary>
    public bool SubStream { get; init; }

    /// <summary>Length, when both ends were recovered.</summary>
    public TimeSpan? Duration => Start is { } start && End is { } end && end >= start ? end - start : null;
}
