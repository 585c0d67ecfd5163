/*
 * Turns a recorded RecoverySession into localized display text and a tone for a history list.
 * Every property reads the session again on each access, so nothing here is cached.
 */
using DataRecoveryPro.App.Controls;
using DataRecoveryPro.App.Localization;
using DataRecoveryPro.Core.Recovery;

namespace DataRecoveryPro.App.ViewModels;

public sealed class HistoryRow
{
    public HistoryRow(RecoverySession session) => Session = session;

    public RecoverySession Session { get; }
    /// <summary>
    /// The UTC start time is converted to local time and shown day first, on a 12-hour clock with
    /// AM/PM.
    /// </summary>
    public string WhenText => Session.StartedUtc.ToLocalTime().ToString("dd MMM yyyy, hh:mm tt");
    public string DriveText => DriveDescription.TargetTitle(Session.DriveTitle);

        /// <summary>
        /// The short and long spellings of quick and deep map to the same label, and any other scan
        /// type goes to Loc.T unchanged. The file system follows a middle dot only when it is
        /// non-empty and not "unknown".
        /// </summary>
        public string ScanText => (Session.ScanType switch
        {
            "Quick" or "Quick scan" => Loc.T("Quick Scan"),
            "Deep" or "Deep scan" => Loc.T("Deep Scan"),
            "RAW" => Loc.T("RAW Scan"),
            _ => Loc.T(Session.ScanType),
        }) + (Session.FileSystem is { Length: > 0 } fs and not "unknown"
            ? " · " + DriveDescription.FileSystemText(Session.FileSystem) : "");

    public string FoundText => Loc.F("{0:N0} found", Session.FilesFound);

    /// <summary>
    /// Counts appear only for the four statuses that follow a recovery attempt, and scan-only
    /// statuses give an empty string. The partial count is added only when it is above zero.
    /// </summary>
    public string RecoveredText => Session.Status is RecoverySessionStatus.Recovered
        or RecoverySessionStatus.PartiallyRecovered or RecoverySessionStatus.RecoveryCancelled or RecoverySessionStatus.RecoveryFailed
        ? (Session.FilesPartial > 0
            ? Loc.F("{0:N0} recovered, {1:N0} partial", Session.FilesRecovered, Session.FilesPartial)
            : Loc.F("{0:N0} recovered", Session.FilesRecovered))
        : "";

    public string DestinationText => Session.Destination ?? "";

    /// <summary>
    /// The default arm covers RecoveryFailed and any status not listed here.
    /// </summary>
    public string StatusText => Session.Status switch
    {
        RecoverySessionStatus.Scanning => Loc.T("Scanning"),
        RecoverySessionStatus.ScanCompleted => Loc.T("Scan Finished"),
        RecoverySessionStatus.NothingFound => Loc.T("Nothing Found"),
        RecoverySessionStatus.ScanCancelled => Loc.T("Scan Stopped"),
        RecoverySessionStatus.ScanFailed => Loc.T("Scan Failed"),
        RecoverySessionStatus.Recovered => Loc.T("Recovered"),
        RecoverySessionStatus.PartiallyRecovered => Loc.T("Partly Recovered"),
        RecoverySessionStatus.RecoveryCancelled => Loc.T("Recovery Stopped"),
        _ => Loc.T("Recovery Failed"),
    };

    /// <summary>
    /// Scanning, NothingFound and any other status not listed here fall to Neutral.
    /// </summary>
    public Tone StatusTone => Session.Status switch
    {
        RecoverySessionStatus.Recovered => Tone.Success,
        RecoverySessionStatus.ScanCompleted => Tone.Primary,
        RecoverySessionStatus.ScanCancelled
            or RecoverySessionStatus.PartiallyRecovered
            or RecoverySessionStatus.RecoveryCancelled => Tone.Warning,
        RecoverySessionStatus.ScanFailed or RecoverySessionStatus.RecoveryFailed => Tone.Danger,
        _ => Tone.Neutral,
    };
}
