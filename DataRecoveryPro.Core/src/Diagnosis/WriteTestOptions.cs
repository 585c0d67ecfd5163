namespace DataRecoveryPro.Core.Diagnosis;

/// <summary>What a <see cref="WriteVerifyTest"/> runs, for how long, and how patient it is.</summary>
public sealed record WriteTestOptions
{
    /// <summary>A spread sample, or every sector.</summary>
    public WriteTestMode Mode { get; init; } = WriteTestMode.Quick;

    /// <summary>How long a <see cref="WriteTestMode.Quick"/> test may take, writing and reading together.</summary>
    public TimeSpan Budget { get; init; } = TimeSpan.FromMinutes(5);

    /// <summary>The size of one test block in bytes; it is cut to whole sectors and to the drive.</summary>
    public int BlockSize { get; init; } = 1024 * 1024;

    /// <summary>
    /// Mixed into every sector's pattern, so what this run wrote is told apart from what an
    /// earlier run left on the drive.
    /// </summary>
    public ulong Seed { get; init; } = (ulong)Random.Shared.NextInt64();

    /// <summary>Failures in a row after which the test stops.</summary>
    public int MaxConsecutiveFailures { get; init; } = 16;

    /// <summary>Failures in all after which the test stops.</summary>
    public long MaxFailures { get; init; } = 1024;

    /// <summary>Write zeros over the drive's first and last megabyte once the test is done.</summary>
    public bool ClearWhenDone { get; init; } = true;

    /// <summary>Progress, for an operator watching it happen.</summary>
    public IProgress<WriteTestProgress>? Progress { get; init; }

    /// <summary>An operator's stop.</summary>
    public CancellationToken Cancellation { get; init; }
}
