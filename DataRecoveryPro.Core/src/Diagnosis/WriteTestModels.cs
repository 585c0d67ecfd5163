using System;
using System.Collections.Generic;

namespace DataRecoveryPro.Core.Diagnosis;

/// <summary>
///     A progress update from a running write-test.
/// </summary>
/// <param name="Stage">What is happening — "Writing", "Verifying", "Reading".</param>
/// <param name="Fraction">0..1 across the whole pass.</param>
/// <param name="Elapsed">Time since the test began.</param>
/// <param name="BlocksWritten">Test blocks written so far.</param>
/// <param name="BlocksVerified">Test blocks checked so far.</param>
/// <param name="Problems">Bad blocks seen so far — failures and wrong data together.</param>
public sealed record WriteTestProgress(
    string Stage,
    double Fraction,
    TimeSpan Elapsed,
    long BlocksWritten,
    long BlocksVerified,
    long Problems
);

/// <summary>
///     The result of a write-test.
/// </summary>
/// <remarks>
///     <para>
///     The numbers are in <b>blocks</b>, which is how the drive is tested. A block of each
///     colour is written and read back, so a reading of <b>Wrong</b> is a block that came
///     back holding a <i>different</i> block's data — a fault that no error code ever
///     reports.
///     </para>
/// </remarks>
public sealed record WriteTestReport
{
    /// <summary>The mode that ran.</summary>
    public required WriteTestMode Mode { get; init; }

    /// <summary>How it ended.</summary>
    public required WriteTestEnd End { get; init; }

    /// <summary>The capacity the drive <i>claims</i>, in bytes.</summary>
    public required long Capacity { get; init; }

    /// <summary>Test blocks written.</summary>
    public required long BlocksWritten { get; init; }

    /// <summary>Test blocks checked.</summary>
    public required long BlocksVerified { get; init; }

    /// <summary>Blocks that could not be <i>written</i> — the drive refused.</summary>
    public long WriteFailures { get; init; }

    /// <summary>Blocks that could not be <i>read back</i> — the drive would not say what it held.</summary>
    public long ReadFailures { get; init; }

    /// <summary>
    ///     Blocks that read back <i>the wrong data</i> — some other block's colour. The drive
    ///     answered with no error at all, in the wrong place.
    /// </summary>
    public long WrongData { get; init; }

    /// <summary>
    ///     Blocks whose colour was right but <i>not the offset they were written at</i>.
    /// </summary>
    public long Misplaced { get; init; }

    /// <summary>Bad blocks seen — failures and wrong data together.</summary>
    public long Problems => WriteFailures + ReadFailures + WrongData + Misplaced;

    /// <summary>True when the drive claims more than it could actually hold.</summary>
    public bool LooksFakeCapacity { get; init; }

    /// <summary>
    ///     The most that would read back correctly — the drive's real capacity, when there is
    ///     a clear boundary.
    /// </summary>
    public long? RealCapacity { get; init; }

    /// <summary>The write speed, in MB/s.</summary>
    public double? WriteMegabytesPerSecond { get; init; }

    /// <summary>The read speed, in MB/s.</summary>
    public double? ReadMegabytesPerSecond { get; init; }

    /// <summary>The speed across the whole drive on writing.</summary>
    public IReadOnlyList<SpeedPoint> WriteSpeeds { get; init; } = Array.Empty<SpeedPoint>();

    /// <summary>The speed across the whole drive on reading.</summary>
    public IReadOnlyList<SpeedPoint> ReadSpeeds { get; init; } = Array.Empty<SpeedPoint>();

    /// <summary>
    ///     The picture of the drive — its precise fault offsets and its speed across its whole
    ///     extent. Empty when there were no faults and no speed curve.
    /// </summary>
    public SurfaceMap Map { get; init; } = SurfaceMap.Empty;

    /// <summary>True when every test block was restored to zero.</summary>
    public bool Cleared { get; init; }

    /// <summary>How long the pass took.</summary>
    public TimeSpan Duration { get; init; }
}
