using System.Globalization;

namespace DataRecoveryPro.Core.Devices.Volumes;

/// <summary>
/// One drive that might take part in an array, with what it looks like. Opening a device is the
/// caller's business.
/// </summary>
/// <param name="Reader">Where this member's bytes come from, at its real LBAs.</param>
/// <param name="Source">What was found about it.</param>
public sealed record RaidMemberInput(ISectorReader Reader, RaidMemberSource Source);

/// <summary>
/// What to read off each member, and how hard to look.
/// </summary>
/// <param name="TotalMembers">How many members the set has, when the caller knows — taken from a
/// saved definition, or supplied by the user. Searching for an order is exponential in this.</param>
/// <param name="Level">A known RAID level, which restricts which arrangements are considered.</param>
/// <param name="FirstPassBytes">How much of each member to compare in the first pass.</param>
/// <param name="ReadBudgetPerMember">The most that is read from any one member.</param>
/// <param name="MaxMembersForOrderSearch">The largest number of members for which member orders are
/// searched.</param>
public sealed record RaidDetectOptions
{
    /// <summary>
    /// Null means the member count is unknown and has to be inferred from the inputs.
    /// </summary>
    public int? TotalMembers { get; init; }
    public RaidLevel? Level { get; init; }
    /// <summary>
    /// By default the first pass compares 64 MiB of each member, a tenth of the 640 MiB per-member
    /// read budget.
    /// </summary>
    public long FirstPassBytes { get; init; } = 64L * 1024 * 1024;
    public long ReadBudgetPerMember { get; init; } = 640L * 1024 * 1024;
    /// <summary>
    /// Past eight members, orders are no longer searched, since the number of possible orders grows
    /// exponentially with the member count.
    /// </summary>
    public int MaxMembersForOrderSearch { get; init; } = 8;
}

/// <summary>
/// One arrangement considered and how well it held up. Always available — the caller chooses
/// whether to act on it.
/// </summary>
public sealed record RaidCandidate(RaidDefinition Definition, int Matched, int Checked,
    IReadOnlyList<string> Evidence)
{
    /// <summary>
    /// Zero checks scores 0 rather than dividing by zero; 3 matched of 4 checked is 0.75, shown as
    /// "75%".
    /// </summary>
    public double Score => Checked == 0 ? 0 : (double)Matched / Checked;
    /// <summary>
    /// A dash rather than "0%" shows that nothing was checked at all, as opposed to everything
    /// failing.
    /// </summary>
    public string ScoreText => Checked == 0 ? "—" : Score.ToString("0%", CultureInfo.InvariantCulture);
}

/// <summary>
/// The outcome of an analysis. <see cref="Confidence"/> is the evidence spoken plainly; the
/// candidates are the detail.
/// </summary>
/// <param name="Findings">What was found, in plain words.</param>
public sealed record RaidDetection(IReadOnlyList<RaidCandidate> Candidates, RaidConfidence Confidence,
    IReadOnlyList<string> Findings)
{
    /// <summary>The first candidate, or null when none was found.</summary>
    public RaidCandidate? Best => Candidates.Count > 0 ? Candidates[0] : null;

    /// <summary>The confidence as a word.</summary>
    public string ConfidenceText => Confidence switch
    {
        RaidConfidence.High => "High",
        RaidConfidence.Medium => "Medium",
        RaidConfidence.Low => "Low",
        _ => "None",
    };
}

/// <summary>
/// A statement of progress, said in domain words, with the fraction done.
/// </summary>
public sealed record RaidDetectProgress(string Stage, double Fraction);
