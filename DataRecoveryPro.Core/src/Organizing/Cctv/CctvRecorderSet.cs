namespace DataRecoveryPro.Core.Organizing.Cctv;

/// <summary>One file the organizer classified as CCTV, with the facts about it the timeline
/// needs.</summary>
/// <remarks>
/// <paramref name="VolumeKey"/> identifies the disk the file was found on. It keeps files with
/// the same names on two different disks apart. <paramref name="Damaged"/> is whether the file
/// was found damaged. It is carried so that screens can say so.
/// </remarks>
public sealed record CctvItem(
    int Id,
    CctvRecording Recording,
    long Size,
    bool Damaged,
    string VolumeKey);

/// <summary>A run of recordings laid end to end: the channel was recording from
/// <paramref name="Start"/> to <paramref name="End"/>.</summary>
/// <remarks>
/// <paramref name="TimesFromNames"/> is whether the times came from the file names rather than
/// from each file's own embedded clock.
/// </remarks>
public sealed record CctvSession(
    DateTime Start,
    DateTime End,
    IReadOnlyList<int> FileIds,
    bool TimesFromNames);

/// <summary>The sessions of one day of a camera's timeline, plus the files with no readable
/// clock.</summary>
public sealed record CctvDay(
    DateOnly? Day,
    IReadOnlyList<CctvSession> Sessions,
    IReadOnlyList<int> Untimed);

/// <summary>One camera's recordings, grouped into days.</summary>
/// <remarks>
/// <paramref name="Recorder"/> is the recorder the files came from. <paramref name="Channel"/>
/// is the camera number, and <paramref name="ChannelFrom"/> is the evidence that number came
/// from. <paramref name="SubStream"/> is whether these recordings are the camera's lower-detail
/// stream.
/// </remarks>
public sealed record CctvCamera(
    CctvRecorder Recorder,
    int? Channel,
    CctvEvidence ChannelFrom,
    IReadOnlyList<CctvDay> Days,
    bool SubStream = false);
