using System;
using System.Collections.Generic;

namespace DataRecoveryPro.Core.Scanning;

/// <summary>
/// A progress report from a running scan.
/// </summary>
public sealed record ScanProgress
{
    /// <summary>Description of the current stage.</summary>
    public required string Stage { get; init; }

    /// <summary>Completion fraction, or <c>null</c> for indeterminate passes.</summary>
    public double? Fraction { get; init; }

    /// <summary>Bytes consumed from the source so far (drive scans only).</summary>
    public long BytesRead { get; init; }

    /// <summary>Files identified so far.</summary>
    public int FilesFound { get; init; }

    /// <summary>Read errors encountered.</summary>
    public int ReadErrors { get; init; }

    /// <summary>Where the read head is, in bytes (drive scans only).</summary>
    public long CurrentOffset { get; init; }

    /// <summary>A sample of the bytes being read, for the hex panel.</summary>
    public byte[]? HexSample { get; init; }

    /// <summary>Total size being scanned, in bytes (0 for indeterminate work).</summary>
    public long TotalBytes { get; init; }

    /// <summary>What the scan is doing right now.</summary>
    public ScanPhase Phase { get; init; }

    /// <summary>
    /// Files that have just been identified, so they can be shown while the scan is still running.
    /// </summary>
    public IReadOnlyList<RecoverableFile> NewFiles { get; init; }

    /// <summary>Offset of a run of unreadable bytes.</summary>
    public long? BadRegionOffset { get; init; }

    /// <summary>Length of that run, in bytes.</summary>
    public int BadRegionLength { get; init; }

    /// <summary>How long the scan has been going.</summary>
    public TimeSpan Elapsed { get; init; }

    /// <summary>True when the scan is paused rather than finished.</summary>
    public bool IsPaused { get; init; }

    /// <summary>Volumes identified so far.</summary>
    public IReadOnlyList<Scanning.ScannedVolume> Volumes { get; init; }

    /// <summary>Files whose details changed during the pass.</summary>
    public IReadOnlyList<RecoverableFile> UpdatedFiles { get; init; }

    /// <summary>Ids of files that were identified earlier and are to be removed from the list.</summary>
    public IReadOnlyList<int> RemovedFileIds { get; init; }

    /// <summary>Total files queued for checking. Zero means that pass isn't running.</summary>
    public int FilesToCheck { get; init; }

    /// <summary>Files checked so far.</summary>
    public int FilesChecked { get; init; }

    /// <summary>Files found to be damaged.</summary>
    public int FilesDamaged { get; init; }

    /// <summary>Damaged files that have been repaired.</summary>
    public int FilesRepaired { get; init; }

    /// <summary>
    /// The run that made this report, as the caller numbers its runs (<see cref="ScanOptions.Epoch"/>),
    /// so a report that arrives late from an earlier run can be told apart.
    /// </summary>
    public int Epoch { get; init; }

    /// <summary>The mode of the scan that made this report.</summary>
    public ScanMode Mode { get; init; }
}
