namespace DataRecoveryPro.Core.Recovery;

/// <summary>
/// The plain-English status a recovery session shows on screen - the values
/// are the exact strings the screen displays (see docs/UI_CONTRACT.md).
///
/// This is deliberately NOT <c>DataRecoveryPro.Core.Scanning.ScanStatus</c>:
/// that enum's values ("Scanning", "CompletedWithFindings", "Cancelled",
/// "Failed") never appear on screen. The differences are not cosmetic -
/// "Nothing found" and "Scan completed" are different promises, only the
/// first one (<see cref="NothingFound"/>) lets the app react by trying harder.
/// </summary>
public enum RecoverySessionStatus
{
    Scanning,
    ScanCompleted,
    NothingFound,
    ScanCancelled,
    ScanFailed,
    Recovered,
    PartiallyRecovered,
    RecoveryCancelled,
    RecoveryFailed,
}
