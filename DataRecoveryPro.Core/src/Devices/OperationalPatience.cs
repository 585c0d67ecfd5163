namespace DataRecoveryPro.Core.Devices;

/// <summary>
/// How long a drive is given to answer before the operator is asked whether to keep waiting for
/// it: a destination that has not finished a write, or a source that has not answered a read.
/// </summary>
/// <param name="Wait">The time given.</param>
public sealed record OperationalPatience(TimeSpan Wait)
{
    /// <summary>
    /// Long enough for a USB drive emptying its cache to finish a write, short enough that a
    /// destination that has gone is noticed while the operator is still there.
    /// </summary>
    public static TimeSpan WriteWait { get; } = TimeSpan.FromSeconds(30);

    /// <summary>The time given to the destination (true) or, as a stalled read, to the source (false).</summary>
    public static OperationalPatience DebounceFor(bool destination)
        => new(destination ? WriteWait : new MediaStabilityLimits().Stall);

    /// <summary>The time in words: "30 seconds", "5 minutes".</summary>
    public string Describe() => Wait.TotalSeconds < 120
        ? $"{Wait.TotalSeconds:N0} seconds"
        : $"{Wait.TotalMinutes:N0} minutes";
}
