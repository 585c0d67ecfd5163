namespace DataRecoveryPro.Core.Reporting;

/// <summary>
/// One line of what the tree's source is: a label and its value. An identifying value (a
/// volume serial) is one a privacy-minded report may leave out.
/// </summary>
public sealed record FileTreeDetail(string Label, string Value, bool Identifying = false);
