namespace DataRecoveryPro.Core.Preview;

/// <summary>
/// How a video stream records detail - what <c>VideoPreviewDecoder</c>
/// passes down so deinterlacing is skipped for coding that has none.
/// </summary>
public enum VideoCoding
{
    /// <summary>
    /// Unknown is the zero value, so a decoder given no coding gets Unknown rather than a specific
    /// codec.
    /// </summary>
    Unknown,
    Mpeg1Or2,
    Mpeg4Part2,
    H264,
    H265,
}
