/*
 * Holds the data a recovery scan runs with and the state it saves. ScanOptions carries init-only
 * settings for one run. ScanCheckpoint is the mutable record of a scan, with defaults that give a
 * freshly created one non-null lists and a new Id. ScanSummary.Of copies the listing fields out of
 * a checkpoint and reduces its file list to a count. Properties marked JsonIgnore are computed or
 * set locally and are left out of serialized JSON.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Serialization;
using DataRecoveryPro.Core.Devices;
using DataRecoveryPro.Core.Encryption;

namespace DataRecoveryPro.Core.Scanning;

/// <summary>
/// Everything the recovery scan uses.  Set <see cref="RepairMedia"/> to <c>false</c> to leave
/// the media unrepaired.
/// </summary>
public sealed class ScanOptions
{
    public ScanPauseGate Pause { get; init; }

    public ScanCheckpoint ResumeFrom { get; init; }

    /// <summary>The caller's number for this run, carried on every report (<see cref="ScanProgress.Epoch"/>).</summary>
    public int Epoch { get; init; }

    public Action<ScanCheckpoint> OnCheckpoint { get; init; }

    public IReadOnlyCollection<FileCategory> Categories { get; init; }

    public string TargetKey { get; init; }

    public string TargetTitle { get; init; }

    public RaidScanSource RaidSource { get; init; }

    public bool IncludeExistingFiles { get; init; }

    public bool CommonTypesOnly { get; init; }

    public CancellationToken StopRepairs { get; init; }

    public bool RepairInBackground { get; init; }

    public bool RepairInPlace { get; init; }

    public TimeSpan? TimeLimit { get; init; }

    public TimeSpan? GradeFor { get; init; }

    public string PathScope { get; init; }

    public BadSectorMap BadSectors { get; init; }

    public MediaStabilityMonitor Stability { get; init; }

    public bool SignaturesOnly { get; init; }

    /// <summary>
    /// Checkpoints default to every 15 seconds, and the four flags below default to true unless a
    /// caller sets them.
    /// </summary>
    public TimeSpan CheckpointInterval { get; init; } = TimeSpan.FromSeconds(15);

    public bool SectorAlignedCarving { get; init; } = true;

    public bool SkipBadAreas { get; init; } = true;

    public bool MapBadAreasInReverse { get; init; } = true;

    public bool RepairMedia { get; init; } = true;
}

public sealed class ScanCheckpoint
{
    /// <summary>
    /// Version defaults to this constant, so a checkpoint built in code is stamped with the current
    /// format number.
    /// </summary>
    public const int CurrentVersion = 1;

    public int Version { get; set; } = CurrentVersion;

    /// <summary>
    /// Each checkpoint created in code gets a fresh random Id; the setter lets a stored value
    /// replace it.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();

    public string Name { get; set; }

    public string AppVersion { get; set; }

    public string TargetKey { get; set; } = "";

    public string TargetTitle { get; set; } = "";

    public long DeviceLength { get; set; }

    public ScanMode Mode { get; set; }

    public ScanPhase Phase { get; set; }

    public string FileSystem { get; set; } = "unknown";

    public long DeepNextOffset { get; set; }

    public long DeepEndOffset { get; set; }

    public int ReadErrors { get; set; }

    /// <summary>
    /// These lists start empty rather than null, so counts such as Files.Count in ScanSummary.Of
    /// work on a fresh checkpoint; Categories alone starts null.
    /// </summary>
    public List<long> BadRegions { get; set; } = new List<long>();

    public List<FileCategory> Categories { get; set; }

    public List<RecoverableFile> Files { get; set; } = new List<RecoverableFile>();

    public List<ScannedVolume> Volumes { get; set; } = new List<ScannedVolume>();

    public List<VolumeUnlock> Unlocks { get; set; } = new List<VolumeUnlock>();

    public TimeSpan Elapsed { get; set; }

    public DateTime StartedUtc { get; set; }

    /// <summary>The progress file the checkpoint is kept in, or null where the caller did not say.</summary>
    public string StatePath { get; set; }

    public DateTime SavedUtc { get; set; }

    public bool Stopped { get; set; }

    public bool IncludeExistingFiles { get; set; }

    public bool SignaturesOnly { get; set; }

    public bool SettingsRecorded { get; set; }

    public bool CommonTypesOnly { get; set; }

    /// <summary>
    /// Defaults to true, the same as ScanOptions.SectorAlignedCarving.
    /// </summary>
    public bool SectorAlignedCarving { get; set; } = true;

    public string PathScope { get; set; }

    public string SourceFingerprint { get; set; }

    public RaidScanSource RaidSource { get; set; }

    public string DeviceIdentity { get; set; }

    public string DeviceModel { get; set; }

    /// <summary>
    /// Returns null when the serial is null or blank, so such a device gets no identity. Otherwise
    /// model and serial are trimmed, upper-cased and joined with '|', so case and surrounding
    /// spaces do not change the result. A null model leaves just '|' plus the serial.
    /// </summary>
    public static string IdentityOf(string model, string serial)
    {
        if (string.IsNullOrWhiteSpace(serial))
        {
            return null;
        }

        var text = model?.Trim().ToUpperInvariant() + "|" + serial.Trim().ToUpperInvariant();
        // Only the first 12 bytes of the SHA-256 digest are hex-encoded, giving a 24-character
        // upper-case string.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text)), 0, 12);
    }

    [JsonIgnore]
    public bool IsFinished => Phase == ScanPhase.Finished;

    [JsonIgnore]
    public double? Fraction
    {
        get
        {
            // Progress is known only when finished (1) or in the deep phase with a positive end
            // offset; every other case reports null. Example: DeepNextOffset 250 and DeepEndOffset
            // 1000 give 0.25, and a next offset past the end clamps to 1. A zero end offset yields
            // null rather than dividing by zero.
            switch (Phase)
            {
                case ScanPhase.Finished:
                    return 1d;
                case ScanPhase.Deep when DeepEndOffset > 0:
                    return Math.Clamp((double)DeepNextOffset / DeepEndOffset, 0d, 1d);
                default:
                    return null;
            }
        }
    }
}

/// <summary>
/// What the UI keeps for each saved scan: enough to list it without loading the recovery
/// entries it holds.
/// </summary>
public sealed record ScanSummary
{
    /// <summary>
    /// Defaults to 1, but Of copies the checkpoint's own Version.
    /// </summary>
    public int Version { get; init; } = 1;

    public Guid Id { get; init; }

    public string Name { get; init; }

    public string AppVersion { get; init; }

    public string TargetKey { get; init; } = "";

    public string TargetTitle { get; init; } = "";

    public long DeviceLength { get; init; }

    public ScanMode Mode { get; init; }

    public ScanPhase Phase { get; init; }

    public string FileSystem { get; init; } = "";

    public DateTime SavedUtc { get; init; }

    public TimeSpan Elapsed { get; init; }

    public bool Stopped { get; init; }

    public int FileCount { get; init; }

    /// <summary>
    /// Unlike ScanCheckpoint.Fraction, this one is not JsonIgnore, so a stored summary keeps
    /// progress without the offsets it came from.
    /// </summary>
    public double? Fraction { get; init; }

    public string DeviceIdentity { get; init; }

    public string DeviceModel { get; init; }

    [JsonIgnore]
    public bool IsFinished => Phase == ScanPhase.Finished;

    /// <summary>
    /// Left out of JSON and defaults to empty; Of leaves it at that default.
    /// </summary>
    [JsonIgnore]
    public string Path { get; init; } = "";

    /// <summary>
    /// Every field is copied from the checkpoint; FileCount reads c.Files.Count, so the
    /// checkpoint's Files list must not be null here.
    /// </summary>
    public static ScanSummary Of(ScanCheckpoint c) => new ScanSummary
    {
        Version = c.Version,
        Id = c.Id,
        Name = c.Name,
        AppVersion = c.AppVersion,
        TargetKey = c.TargetKey,
        TargetTitle = c.TargetTitle,
        DeviceLength = c.DeviceLength,
        Mode = c.Mode,
        Phase = c.Phase,
        FileSystem = c.FileSystem,
        SavedUtc = c.SavedUtc,
        Elapsed = c.Elapsed,
        Stopped = c.Stopped,
        FileCount = c.Files.Count,
        Fraction = c.Fraction,
        DeviceIdentity = c.DeviceIdentity,
        DeviceModel = c.DeviceModel,
    };
}
