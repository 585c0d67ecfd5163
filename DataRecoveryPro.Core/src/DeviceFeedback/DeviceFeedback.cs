/*
 * Defines the plain data shapes a diagnostic collection fills: size and count caps, disk
 * descriptions, partitions, signature markers and raw byte samples, all gathered into one mutable
 * CollectedDiagnostics. Disk, partition and marker records set explicit camelCase JSON names, so
 * System.Text.Json output keeps those keys even if the properties are renamed.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace DataRecoveryPro.Core.DeviceFeedback;

/// <summary>Platform-neutral diagnostic data. No filesystem, registry, WMI, network, or UI APIs.</summary>
public sealed record CollectionLimits
{
    /// <summary>
    /// 1024 * 1024 is 1,048,576 bytes. With the 16,384-byte per-sample size below, that total fits
    /// 64 full-size samples.
    /// </summary>
    public int MaxSampleBytes { get; init; } = 1024 * 1024;
    public int MaxSampleSize { get; init; } = 16 * 1024;
    public int MaxPartitionsPerDisk { get; init; } = 16;
    public int MaxReadErrorsPerDisk { get; init; } = 4;
    public bool AnalyseRecorder { get; init; } = true;

    /// <summary>
    /// One shared instance. Its properties are init-only, so callers make variants with a with
    /// expression instead of changing it.
    /// </summary>
    public static CollectionLimits Default { get; } = new();
}

public sealed record FeedbackMarker(
    [property: JsonPropertyName("diskIndex")] int DiskIndex,
    [property: JsonPropertyName("offset")] long Offset,
    [property: JsonPropertyName("sig")] string Sig,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("note")] string Note = "");

/// <summary>
/// Data is an array, so the record's value equality compares it by reference, not by content.
/// </summary>
public sealed record FeedbackSample(int DiskIndex, long Offset, string Label, byte[] Data);

public sealed record FeedbackPartition(
    [property: JsonPropertyName("diskIndex")] int DiskIndex,
    [property: JsonPropertyName("index")] int Index,
    [property: JsonPropertyName("start")] long Start,
    [property: JsonPropertyName("length")] long Length,
    [property: JsonPropertyName("type")] string Type,
    [property: JsonPropertyName("filesystem")] string FileSystem,
    [property: JsonPropertyName("readable")] bool Readable,
    [property: JsonPropertyName("encrypted")] bool Encrypted);

public sealed record FeedbackDisk(
    [property: JsonPropertyName("index")] int Index,
    [property: JsonPropertyName("capacityBytes")] long CapacityBytes,
    [property: JsonPropertyName("sectorSize")] int SectorSize,
    [property: JsonPropertyName("partitionStyle")] string PartitionStyle);

public sealed class CollectedDiagnostics
{
    public SupportLevel Support { get; set; }
    public int ClusterSize { get; set; }
    public string DetectedFileSystem { get; set; } = "";
    public Dictionary<string, object>? RaidDetected { get; set; }
    public Dictionary<string, object>? CctvDetected { get; set; }
    /// <summary>
    /// Collections are get-only and created with the object, so they are never null and collectors
    /// append to them in place.
    /// </summary>
    public List<FeedbackDisk> Disks { get; } = new();
    public List<FeedbackPartition> Partitions { get; } = new();
    public List<FeedbackMarker> Markers { get; } = new();
    public List<FeedbackMarker> UnknownMarkers { get; } = new();
    public List<FeedbackSample> Samples { get; } = new();
    public List<string> Errors { get; } = new();
    public List<string> Notes { get; } = new();
    public List<string> KnownByDefinitions { get; } = new();
    /// <summary>
    /// Recomputed on every read by summing sample lengths. An empty list gives 0.
    /// </summary>
    public int SampleBytes => Samples.Sum(s => s.Data.Length);
    public bool StoppedOnReadErrors { get; set; }
}
