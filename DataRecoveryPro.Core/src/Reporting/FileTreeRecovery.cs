namespace DataRecoveryPro.Core.Reporting;

/// <summary>
/// What a file's name means about what can be brought back. Plain-English
/// values, not enum numbers shown in the listing.
/// </summary>
public enum FileTreeRecovery : byte
{
    /// <summary>
    /// These names are shown as text in the listing, so renaming one changes the report.
    /// </summary>
    Live,
    Recoverable,
    PartlyRecoverable,
    Unknown,
    Overwritten,
}
