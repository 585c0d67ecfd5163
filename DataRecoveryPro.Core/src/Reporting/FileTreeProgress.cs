namespace DataRecoveryPro.Core.Reporting;

/// <summary>How far the reading of a tree has got: <paramref name="Done"/> of <paramref name="Total"/>, at <paramref name="Stage"/>.</summary>
public readonly record struct FileTreeProgress(long Done, long Total, string Stage)
{
    /// <summary>From 0 to 1; 0 when the total is unknown.</summary>
    public double Fraction => Total > 0 ? Math.Clamp((double)Done / Total, 0, 1) : 0;
}
