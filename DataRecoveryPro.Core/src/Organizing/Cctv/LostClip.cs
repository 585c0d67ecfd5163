namespace DataRecoveryPro.Core.Organizing.Cctv;

/// <summary>
/// One recording that <see cref="CctvFootageCarver"/> found by its content: the bytes it spans,
/// the recorder's times of its first and last pictures, how many key frames carried a time,
/// whether its start or end was cut, and the picture size its stream names, where it names one.
/// </summary>
internal sealed record LostClip(
    long Start,
    long End,
    DateTime First,
    DateTime Last,
    int KeyFrames,
    bool StartLost,
    bool EndLost,
    string? Picture);
