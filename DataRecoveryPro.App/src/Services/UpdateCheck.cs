namespace DataRecoveryPro.App.Services;

/// <summary>
/// One published release.
/// </summary>
/// <param name="SizeBytes">The size of the download, when it is known.</param>
/// <param name="Sha256">The file's SHA-256 hash, when it is known.</param>
public sealed record ReleaseInfo(
    Version Version,
    string VersionText,
    string Name,
    string Notes,
    string DownloadUrl,
    string FileName,
    long? SizeBytes,
    string? Sha256,
    DateTime? PublishedUtc);

/// <summary>
/// Message goes with every outcome, and Latest is nullable, so a result can carry a message without
/// a release.
/// </summary>
public sealed record UpdateCheckResult(UpdateCheckOutcome Outcome, ReleaseInfo? Latest, string Message);
