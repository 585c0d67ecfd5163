namespace DataRecoveryPro.Core.Organizing.Cctv;

/// <summary>
/// Immutable snapshot of a CCTV category scan.
/// </summary>
public sealed record CctvScanSummary(
    string Mode,
    string FileSystemReported,
    int FilesFound,
    int VideoFiles,
    int RecordingsWithCameraOrTime,
    int ReadErrors,
    bool Cancelled,
    TimeSpan Duration);

/// <summary>
/// Environment metadata for a CCTV report, with an optional scan summary.
/// </summary>
public sealed record CctvReportContext(
    string AppVersion,
    string WindowsVersion,
    string SourceKind,
    CctvScanSummary? Scan = null);
