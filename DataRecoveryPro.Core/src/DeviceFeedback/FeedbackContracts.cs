using System;
using System.Text.Json.Serialization;

namespace DataRecoveryPro.Core.DeviceFeedback;

/// <summary>Progress of the on-device collection: what is being looked at, and how far along we are.</summary>
public sealed record CollectionProgress(string Step, int Percent);

/// <summary>Progress of the upload: how many chunks are done.</summary>
public sealed record UploadProgress(int ChunksDone, int ChunkCount, string Step)
{
    /// <summary>
    /// Zero chunks gives 0 rather than dividing by zero; the long cast keeps ChunksDone * 100 from
    /// overflowing, e.g. 3 of 8 chunks gives 300 / 8 = 37.
    /// </summary>
    public int Percent => ChunkCount == 0 ? 0 : (int)((long)ChunksDone * 100 / ChunkCount);
}

/// <summary>One report as this computer remembers having sent it.</summary>
public sealed record FeedbackHistoryItem(
    [property: JsonPropertyName("ref")] string Ref,
    [property: JsonPropertyName("category")] string Category,
    [property: JsonPropertyName("filesystem")] string FileSystem,
    [property: JsonPropertyName("device")] string Device,
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("note")] string Note,
    [property: JsonPropertyName("sentAt")] DateTime SentAt);
