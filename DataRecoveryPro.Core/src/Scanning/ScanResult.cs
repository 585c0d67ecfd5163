using DataRecoveryPro.Core.Encryption;

namespace DataRecoveryPro.Core.Scanning;

/// <summary>
/// What one scan came to: the files it found, the file system and volumes it read, how long it
/// took, and how it ended.
/// </summary>
public sealed record ScanResult
{
    /// <summary>Every file found, in the order the scan found them.</summary>
    public required IReadOnlyList<RecoverableFile> Files { get; init; }

    /// <summary>How long the scan ran, pauses left out.</summary>
    public required TimeSpan Duration { get; init; }

    /// <summary>The file system read, "unreadable" when the source could not be opened.</summary>
    public required string FileSystem { get; init; }

    /// <summary>The length of the source.</summary>
    public long BytesScanned { get; init; }

    /// <summary>Regions of the source that could not be read.</summary>
    public int ReadErrors { get; init; }

    /// <summary>Whether the scan was stopped before it finished.</summary>
    public bool Cancelled { get; init; }

    /// <summary>Whether the drive went away during the scan and did not come back.</summary>
    public bool DriveDisconnected { get; init; }

    /// <summary>Whether a Standard scan ended at its time limit.</summary>
    public bool StoppedAtTimeLimit { get; init; }

    /// <summary>The offsets of the unreadable regions recorded.</summary>
    public IReadOnlyList<long> BadRegions { get; init; } = [];

    /// <summary>The partitions and volumes found on the source, by where they start.</summary>
    public IReadOnlyList<ScannedVolume> Volumes { get; init; } = [];

    /// <summary>Locked partitions that were unlocked for the scan, with what opened each.</summary>
    public IReadOnlyList<VolumeUnlock> Unlocks { get; init; } = [];

    /// <summary>The saved scan this one was checkpointed under, when it was saved.</summary>
    public Guid? CheckpointId { get; init; }

    /// <summary>The stage the scan had reached.</summary>
    public ScanPhase Phase { get; init; }

    /// <summary>Files whose content the drive itself erased (TRIM).</summary>
    public int ErasedByDrive { get; init; }

    /// <summary>Whether a resumed scan's live device had changed since the scan was saved.</summary>
    public bool SourceChangedSinceSave { get; init; }

    /// <summary>The settings in which a resumed scan followed the saved one rather than the request.</summary>
    public IReadOnlyList<ResumeDifference> ResumeDifferences { get; init; } = [];

    /// <summary>What the list of finds comes to, counted once.</summary>
    public FindTally Tally => FindTally.Of(Files);

    /// <summary>The result in one sentence.</summary>
    public string Summary
    {
        get
        {
            var tally = Tally;
            return tally.Total == 0
                ? "No files were found."
                : $"{tally.Total:N0} {(tally.Total == 1 ? "file" : "files")} found, {tally.Recoverable:N0} recoverable.";
        }
    }
}
