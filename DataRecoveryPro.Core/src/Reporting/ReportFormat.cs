namespace DataRecoveryPro.Core.Reporting;

/// <summary>
/// What shape a file tree report is written in. Each is a faithful rendering
/// of the same session (no recomputation, and the same named-not-invented
/// rule the rest of the tool follows), arranged for a different audience:
/// HTML for a person reading a file (expand/collapse, sortable columns), JSON
/// for another tool, CSV for a spreadsheet.
/// </summary>
public enum ReportFormat
{
    /// <summary>
    /// All three render the same session data; a new format must recompute nothing.
    /// </summary>
    Html,
    Json,
    Csv,
}
