namespace DataRecoveryPro.App;

/// <summary>One line in the "What The Drive Reports About Itself" table.</summary>
public sealed record DiagnosisStat(string Label, string Value, bool IsConcern = false);
