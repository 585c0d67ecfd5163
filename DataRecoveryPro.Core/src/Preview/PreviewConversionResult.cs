/*
 * Carries a preview conversion's progress (elapsed time against an optional total) and its
 * finished output bytes with coverage flags.
 */
namespace DataRecoveryPro.Core.Preview;

public readonly record struct ConversionProgress(TimeSpan Done, TimeSpan? Total)
{
    /// <summary>
    /// Null when the total is unknown or not positive; for example, 30s done of 20s clamps to 1.
    /// </summary>
    public double? Fraction => Total is { TotalSeconds: > 0 }
        ? Math.Clamp(Done.TotalSeconds / Total.Value.TotalSeconds, 0, 1)
        : null;
}

public sealed record ConvertedPreview(
    byte[] Data,
    string ContentType,
    TimeSpan Covered,
    bool ReachedLimit,
    bool StoppedEarly,
    string Encoder);
